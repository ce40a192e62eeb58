/*
 * Runs the trainer template's dialogue rebuild for its owner twice through NpcBuildQueue: the
 * first job is queued in Start, and the coroutine queues a second one two frames later. Each
 * rebuild clears and rewires the graph again. Rebuild does nothing while Template or Owner is
 * null. ForceRebuild runs it at once, bypassing the queue.
 */
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    public class TrainerDialogueRebuilder : MonoBehaviour
    {
        public SL_DialogueTrainer Template;
        public Character Owner;

        private void Start()
        {
            NpcBuildQueue.Enqueue($"trainer-dialogue:{(Owner != null ? Owner.Name : "?")}", Rebuild);
            StartCoroutine(DeferredRebuild());
        }

        private System.Collections.IEnumerator DeferredRebuild()
        {
            yield return null;
            yield return null;
            NpcBuildQueue.Enqueue($"trainer-dialogue-recheck:{(Owner != null ? Owner.Name : "?")}", Rebuild);
        }

        private void Rebuild()
        {
            if (Template == null || Owner == null)
            {
                return;
            }
            Template.RebuildDialogueWithChoices(Owner);
        }

        public void ForceRebuild()
        {
            Rebuild();
        }
    }
}
