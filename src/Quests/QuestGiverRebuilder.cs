using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Rebuilds the quest dialogue of <see cref="Owner"/> from <see cref="Template"/>,
    /// once through the NPC build queue on start and once more a couple of frames later.
    /// </summary>
    public class QuestGiverRebuilder : MonoBehaviour
    {
        public SL_QuestGiver Template;
        public Character Owner;

        /// <summary>
        /// Runs once on start; each pass is handed to the shared queue under a name for its log.
        /// </summary>
        private void Start()
        {
            // Queued rather than called directly.
            Champions_of_Elatt.NPCs.NpcBuildQueue.Enqueue(
                "quest-dialogue:" + (Owner != null ? Owner.Name : "?"), Rebuild);

            // A second pass, deferred by two frames.
            StartCoroutine(DeferredRebuild());
        }

        private System.Collections.IEnumerator DeferredRebuild()
        {
            // Two null yields wait two frames before queuing the recheck.
            yield return null;
            yield return null;
            Champions_of_Elatt.NPCs.NpcBuildQueue.Enqueue(
                "quest-dialogue-recheck:" + (Owner != null ? Owner.Name : "?"), Rebuild);
        }

        private void Rebuild()
        {
            // Both passes hit this check, so an unwired rebuilder logs the warning twice.
            if (Template == null || Owner == null)
            {
                Plugin.Log?.LogWarning("[QuestDlg] Rebuilder not wired up - Template=" + (Template != null) + " Owner=" + (Owner != null) + ". The conversation will never be built.");
                return;
            }
            Template.RebuildQuestDialogue(Owner);
        }
        /// <summary>
        /// Runs immediately, outside the build queue.
        /// </summary>
        public void ForceRebuild() => Rebuild();
    }
}
