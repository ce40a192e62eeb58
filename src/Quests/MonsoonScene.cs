/*
 * Places the NPC in Monsoon once the relic quest has reached stage 7 and the player has performed
 * the ritual; before that, PlacementForStage assigns her to no scene. After she spawns, a
 * coroutine waits WanderStartDelay and starts her wandering around CaberPosition. Opening a
 * conversation ends the wander, turns her toward the first local character, waits for the talk to
 * finish and then resumes wandering. TryBuildDialogue rebuilds the graph as a greeting, followed
 * by one player choice that leads to her voiced answer. _talking blocks a second conversation
 * coroutine until the first one finishes or Reset runs.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using SideLoader;
using NodeCanvas;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;
using Champions_of_Elatt.NPCs;

namespace Champions_of_Elatt.Quests
{
    public static class MonsoonScene
    {
        public const string Scene = "Monsoon";

        public static readonly Vector3 CaberPosition = new Vector3(73.505f, -4.902f, 185.054f);
        public static readonly Vector3 CaberRotation = new Vector3(0f, 0f, 0f);

        public const float WanderRadius = 6f;
        public const float WanderSpeed = 0.35f;
        private const float WanderStartDelay = 2.5f;

        public const string Greeting =
            "Friend... it's good to see you again. Monsoon feels brighter with you walking its streets.";

        public const string PlayerQuestion = "How are you?";

        // Her reply to the player's question, spoken as one voiced run.
        public static readonly string[] Answer = new[]
        {
            "I'm well. Better than I've been in a long time. It's good to be back in Monsoon. The air here carries peace... something I nearly forgot existed.",
            "After all we've faced, standing here again feels like a blessing. Discipline keeps me steady... but seeing you safe helps more than you know.",
        };

        public const string Nowhere = "(nowhere - Caber is dead)";

        /// <summary>
        /// Both conditions are needed: stage 6 with the ritual performed, or stage 7 without it,
        /// still gives no placement.
        /// </summary>
        public static bool Owns { get { return RelicHunterQuest.Stage >= 7 && RitualPerformer.PlayerPerformed; } }

        public static NpcPlacement.Placement PlacementForStage()
        {
            if (!Owns)
                return new NpcPlacement.Placement(Nowhere, CaberPosition, CaberRotation);
            return new NpcPlacement.Placement(Scene, CaberPosition, CaberRotation);
        }

        /// <summary>Starts her wandering once she has settled after spawning.</summary>
        public static void NoticeCaberSpawned(Character caber)
        {
            if (caber == null) return;
            if (!Owns) return;
            if (!CoopGate.HasHostAuthority()) return;
            // Wandering is started only where CoopGate grants host authority.
            QuestDirector.Run(StartWanderingWhenSettled(caber));
        }

        private static IEnumerator StartWanderingWhenSettled(Character caber)
        {
            yield return new WaitForSeconds(WanderStartDelay);
            // She may be destroyed, or Owns may no longer hold, during the delay, so both are
            // checked again.
            if (caber == null) yield break;
            if (!Owns) yield break;
            QuestEscort.BeginWander("ChampionsOfElatt_CandleKnight", CaberPosition, WanderRadius, WanderSpeed);
        }

        /// <summary>
        /// Stops her wandering while the player talks to her, and resumes it when the
        /// conversation ends.
        /// </summary>
        public static void NoticeConversationOpened(Character caber, GraphOwner controller)
        {
            if (caber == null) return;
            if (!Owns) return;
            // A second open while the coroutine is still running is ignored.
            if (_talking) return;
            if (!CoopGate.HasHostAuthority()) return;
            _talking = true;
            QuestDirector.Run(HoldStillForConversation(caber, controller));
        }

        private static bool _talking;

        private static IEnumerator HoldStillForConversation(Character caber, GraphOwner controller)
        {
            QuestEscort.EndWander("ChampionsOfElatt_CandleKnight");

            // Without a CharacterManager, the player is null and is passed on as it is.
            Character player = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            yield return NpcFacing.TurnToFace(caber, player, 0.9f);

            yield return NpcDialogue.WaitWhileTalking(player, controller, 5f, -1f);
            // Cleared before the null check on the NPC, so a vanished NPC does not leave the guard
            // set.
            _talking = false;

            // If she is already gone, there is nothing to resume.
            if (caber == null) yield break;
            QuestEscort.BeginWander("ChampionsOfElatt_CandleKnight", CaberPosition, WanderRadius, WanderSpeed);
            Plugin.Log?.LogMessage("[Monsoon] The conversation is over - Caber is walking again.");
        }

        public static bool TryBuildDialogue(Graph graph, string speaker)
        {
            if (graph == null) return false;
            if (!Owns) return false;

            NpcDialogue.Voiced greeting = NpcDialogue.MakeVoicedLine(
                graph, speaker, Greeting, "friend its good to see you again monsoon", 1.1f);
            // The two Answer lines play back as a single voiced run.
            NpcDialogue.Voiced reply = NpcDialogue.MakeVoicedRun(
                graph, speaker, Answer, CaberVoice.MonsoonAnswer, 1.1f);

            MultipleChoiceNodeExt choices = NpcDialogue.MakeMultipleChoiceNode(
                graph, new[] { PlayerQuestion });
            // The single choice leads only to the reply's entry node.
            NpcDialogue.ConnectMultipleChoices(graph, choices, new Node[] { reply.Entry });

            NpcDialogue.ChainNodes(graph, new Node[] { greeting.Tail, choices });
            // Making the greeting the prime node starts the conversation there, with the choice
            // following its tail.
            graph.primeNode = greeting.Entry;
            return true;
        }

        /// <summary>Drops the re-entry guard.</summary>
        public static void Reset() { _talking = false; }
    }
}
