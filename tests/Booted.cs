using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    // Boots the plug-in once through the host's own code, with the console captured, for every
    // test in the "game" collection.
    public sealed class Booted : IDisposable
    {
        private readonly StringBuilder log = new StringBuilder();

        public Champions_of_Elatt.Plugin Plugin { get; }
        public Character Player { get; }
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "elatt-tests-" + Guid.NewGuid().ToString("N"));

        public Booted()
        {
            Console.SetOut(new Tee(Console.Out, log));
            Plugin = Host.Game.Boot(Root);
            Host.Game.LoadMainMenu();
            Player = Host.Game.EnterGameplay("AntiqueField");
        }

        public string Log
        {
            get { lock (log) { return log.ToString(); } }
        }

        public void Dispose()
        {
            Host.Game.Shutdown();
        }

        // The game's scene change with the player carried over: loading, then done, then a few
        // seconds of play so the arrival routines and the NPC builds finish.
        public void Visit(string scene)
        {
            UnityEngine.Object.DontDestroyOnLoad(Player.gameObject);
            NetworkLevelLoader.Instance.SetLoading(true);
            SceneManager.LoadScene(scene);
            Engine.Frame();
            NetworkLevelLoader.Instance.SetLoading(false);
            Engine.Tick(5f);
        }

        // Talks to an NPC for a while, picking the named options in turn (each must be offered);
        // returns the lines heard.
        public List<string> Talk(Character npc, float seconds, params string[] picks)
        {
            var queue = new Queue<string>(picks);
            Action<MultipleChoiceRequestInfo> onMenu = info =>
            {
                string pick = queue.Dequeue();
                info.SelectOption(info.options.Single(o => o.Key.text == pick).Value);
            };
            DialogueTree.OnMultipleChoiceRequest += onMenu;
            try
            {
                return World.Listen(() =>
                {
                    npc.GetComponentInChildren<NPCInteraction>().Activate(Player);
                    Engine.Tick(seconds);
                });
            }
            finally
            {
                DialogueTree.OnMultipleChoiceRequest -= onMenu;
                Assert.Empty(queue);
            }
        }

        public void Discard(params int[] itemIDs)
        {
            foreach (int id in itemIDs)
                foreach (Item item in Player.Inventory.GetOwnedItems(id))
                    ItemManager.Instance.DestroyItem(item.UID);
            Engine.Frame();
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter inner;
            private readonly StringBuilder copy;

            public Tee(TextWriter inner, StringBuilder copy)
            {
                this.inner = inner;
                this.copy = copy;
            }

            public override Encoding Encoding => inner.Encoding;

            public override void Write(char value)
            {
                lock (copy) { copy.Append(value); }
                inner.Write(value);
            }

            public override void Write(string value)
            {
                lock (copy) { copy.Append(value); }
                inner.Write(value);
            }
        }
    }

    // What the tests do as the game: teach a skill as a trainer's reward does, and remove characters.
    public static class World
    {
        public static Skill Learn(Character c, int skillID)
        {
            c.Inventory.ReceiveSkillReward(skillID);
            return (Skill)c.Inventory.SkillKnowledge.GetItemFromItemID(skillID);
        }

        public static Character Npc(string uid) => CharacterManager.Instance.GetCharacter(uid);

        // Every line the dialogues speak while the action runs, each read and continued on the
        // next frame, as a player would.
        public static List<string> Listen(Action act)
        {
            var lines = new List<string>();
            Action<SubtitlesRequestInfo> onLine = info => { lines.Add(info.statement.text); Engine.nextFrame.Add(info.Continue); };
            DialogueTree.OnSubtitlesRequest += onLine;
            try { act(); }
            finally { DialogueTree.OnSubtitlesRequest -= onLine; }
            return lines;
        }

        public static void Gone(params Character[] cs)
        {
            foreach (Character c in cs) if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            Engine.Frame();
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Booted>
    {
    }
}
