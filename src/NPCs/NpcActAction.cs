/*
 * A NodeCanvas action that finds the character registered under NpcUID and, when What is PlayPose,
 * force-casts Pose on that character while immobilized, logging each outcome before ending the
 * task.
 */
using System;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Makes a NAMED npc do something right now, e.g. play a pose during a dialogue.
    /// </summary>
    public class NpcActAction : ActionTask
    {
        public enum Act { PlayPose = 0 }

        public string NpcUID = null;
        /// <summary>PlayPose: play a SpellCastType as a pose.</summary>
        public Act What;
        public Character.SpellCastType Pose;

        public override void OnExecute()
        {
            try
            {
                // A missing CharacterManager is handled the same way as an absent NPC.
                Character npc = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(NpcUID) : null;
                if (npc == null)
                {
                    Plugin.Log?.LogMessage("[NpcAct] '" + NpcUID + "' is not here - " + What + " skipped.");
                    EndAction();
                    // The return keeps EndAction from being called a second time at the bottom.
                    return;
                }

                if (What == Act.PlayPose)
                    npc.ForceCastSpell(Pose, npc.gameObject, Character.SpellCastModifier.Immobilized, 0, -1f);

                Plugin.Log?.LogMessage("[NpcAct] '" + npc.Name + "': " + What + (What == Act.PlayPose ? " (" + Pose + ")" : "") + ".");
            }
            catch (Exception ex)
            {
                // The error is logged but not rethrown, so the dialogue still continues through
                // the EndAction below.
                Plugin.Log?.LogMessage("[NpcAct] '" + NpcUID + "' could not " + What + ": " + ex.Message);
            }
            EndAction();
        }
    }
}
