using System;
using System.IO;
using System.Text;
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

        public static void Gone(params Character[] cs)
        {
            foreach (Character c in cs) if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            UnityEngine.Engine.Frame();
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Booted>
    {
    }
}
