using System.Collections;
using System.Collections.Generic;
using Champions_of_Elatt.Quests;
using NodeCanvas.Framework;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Turns an NPC round to face the player who opens a conversation with it, unless a scripted
    /// scene is using that NPC and has it standing the way its story needs.
    /// </summary>
    public static class NpcTurnToSpeaker
    {
        /// <summary>One turn per NPC at a time; reopening mid-turn does nothing.</summary>
        private static readonly HashSet<string> _turning = new HashSet<string>();

        public static void NoticeConversationOpened(Character npc, GraphOwner controller)
        {
            if (npc == null) return;
            string uid = npc.UID.ToString();
            if (ScriptedSceneOwns(uid)) return;
            // The NPC's facing is the host's to sync; a guest turning it would fight that.
            if (!CoopGate.HasHostAuthority()) return;

            Character speaker = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (speaker == null) return;
            if (!_turning.Add(uid)) return;
            QuestDirector.Run(Turn(npc, speaker, uid));
        }

        private static IEnumerator Turn(Character npc, Character speaker, string uid)
        {
            try
            {
                yield return NpcFacing.TurnToFace(npc, speaker);
            }
            finally
            {
                _turning.Remove(uid);
            }
        }

        /// <summary>
        /// True while one of the quest's scenes is using this story NPC: the confrontation, the
        /// battle, the laid-out aftermath or farewell, Caber's body after a lost battle, her life
        /// in Monsoon, or any hold of the Conflux stasis.
        /// </summary>
        public static bool ScriptedSceneOwns(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return false;

            Character npc = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(uid) : null;
            if (npc != null && ConfluxStasis.IsHolding(npc)) return true;

            if (!CoopDialogueRelay.StoryUIDs.Contains(uid)) return false;
            if (ConfluxConfrontation.Phase != ConfluxConfrontation.ScriptedPhase.None) return true;
            if (ConfluxBattle.Fighting) return true;
            // Standing is never cleared once a closing scene is laid out, so it only counts at the
            // sacrifice stage: a finished or reset questline leaves nobody owned by it.
            if ((SacrificeScene.Standing && RelicHunterQuest.Stage == 6) || SacrificeScene.FarewellRunning) return true;

            if (uid != CandleKnightNpc.UID) return false;
            return ConfluxBattle.WasLost || MonsoonScene.Owns;
        }
    }
}
