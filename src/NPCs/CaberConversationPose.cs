/*
 * When a conversation opens with the NPC whose UID matches, this picks one of two poses at random,
 * forces it as an immobilizing cast, and waits through the dialogue with
 * NpcDialogue.WaitWhileTalking before handing the pose to NpcPoseRelease. _posing keeps a second
 * routine from starting, and scenes that NpcTurnToSpeaker reports as scripted are left alone.
 */
using System;
using System.Collections;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Holds Caber in a pose (kneeling or arms folded) for the length of a conversation and
    /// releases it once the talking is over.
    /// </summary>
    public static class CaberConversationPose
    {
        public const Character.SpellCastType Relaxed = (Character.SpellCastType)42;
        public const Character.SpellCastType Kneel = (Character.SpellCastType)55;

        public const float ExitDelaySeconds = 0f;

        /// <summary>How long the pose gets to settle before the conversation is watched.</summary>
        private const float SettleSeconds = 0.4f;

        /// <summary>
        /// Set before the routine starts and cleared only at its end, so a conversation opened
        /// while a pose is held is ignored.
        /// </summary>
        private static bool _posing;

        public static void NoticeConversationOpened(Character npc, GraphOwner controller)
        {
            if (npc == null)
            {
                return;
            }
            // Only the NPC with this UID is posed; any other character returns here.
            if (npc.UID != (UID)"ChampionsOfElatt_CandleKnight")
            {
                return;
            }
            if (_posing)
            {
                return;
            }
            if (NpcTurnToSpeaker.ScriptedSceneOwns((string)npc.UID))
            {
                return;
            }

            _posing = true;
            Champions_of_Elatt.Quests.QuestDirector.Run(PoseRoutine(npc, controller));
        }

        private static IEnumerator PoseRoutine(Character caber, GraphOwner controller)
        {
            // The integer overload of Range excludes its upper bound, so the result is 0 or 1 and
            // each pose has an even chance.
            bool kneels = UnityEngine.Random.Range(0, 2) == 0;
            Character.SpellCastType pose = kneels ? Kneel : Relaxed;
            Play(caber, pose);
            Plugin.Log?.LogMessage("[CaberPose] " + (kneels ? "kneels" : "folds his arms") + " for the conversation.");

            // The pause gives the forced cast time to take hold before the conversation state is
            // polled.
            yield return new WaitForSeconds(SettleSeconds);

            Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            yield return NpcDialogue.WaitWhileTalking(player, controller, 5f, -1f);

            // Caber may have been destroyed during the conversation; the flag is cleared
            // regardless so a later conversation can pose again.
            if (caber != null)
            {
                Clear(caber, pose);
            }
            _posing = false;
        }

        private static void Clear(Character caber, Character.SpellCastType held)
        {
            NpcPoseRelease.Release(caber, held);
            Plugin.Log?.LogMessage("[CaberPose] Conversation over - back to a normal stance.");
        }

        private static void Play(Character caber, Character.SpellCastType pose)
        {
            try
            {
                // The pose is forced as a cast on Caber's own GameObject with the Immobilized
                // modifier; a throw is only logged, and the routine carries on to wait and
                // release.
                caber.ForceCastSpell(pose, caber.gameObject, Character.SpellCastModifier.Immobilized, 0, -1f);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogMessage("[CaberPose] '" + pose + "' would not play: " + exception.Message);
            }
        }
    }
}
