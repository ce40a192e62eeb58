using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt.Quests
{
    // Puts the journal back in step with the story stage once per scene, after the load has
    // completed, and stands down the notifications of the restored entries.
    public class QuestJournalReconciler : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 1f;

        // Total watching time per scene before giving up.
        private const float ReadyTimeoutSeconds = 120f;

        private float _nextCheck;
        private float _giveUpAt;

        // Set once the reconcile for the current scene is done or abandoned.
        private bool _doneForThisScene;

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            CoopGate.Guard("QuestJournalReconciler.OnSceneLoaded", () =>
            {
                // Background loads are ignored so they neither reset the per-scene state nor drop
                // the cached entries.
                if (CoopGate.BackgroundSceneLoad) return;

                _doneForThisScene = false;
                // Real time is used so the timeout still runs out while the game is paused or time
                // is scaled.
                _giveUpAt = Time.realtimeSinceStartup + ReadyTimeoutSeconds;

                // Cached journal items may belong to the old character.
                RelicHunterQuest.ReclaimedJournal.Forget();
                RelicHunterQuest.RelicHuntJournal.Forget();
                RelicHunterQuest.ExaltedBladeJournal.Forget();
            });
        }

        private void Update()
        {
            if (_doneForThisScene) return;
            // Checks are paced on scaled time, so they stop while time scale is zero but the
            // real-time timeout keeps counting.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;

            CoopGate.Guard("QuestJournalReconciler", Reconcile);
        }

        private void Reconcile()
        {
            if (Time.realtimeSinceStartup > _giveUpAt)
            {
                _doneForThisScene = true;
                return;
            }

            if (!CoopGate.IsLoadComplete())
            {
                return;
            }

            Character character = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter()
                : null;
            if (character == null || character.Inventory == null || character.Inventory.QuestKnowledge == null)
            {
                // Not ready yet - try again next tick.
                return;
            }

            if (RelicHunterQuest.Stage <= 0)
            {
                // No quest running - nothing to do in this scene.
                _doneForThisScene = true;
                return;
            }

            // Set before the refresh so a throw inside it cannot make the reconcile run again
            // every second.
            _doneForThisScene = true;
            RelicHunterQuest.RefreshJournal();

            // Runs after RefreshJournal so the notifications raised by the restored lines are the
            // ones stood down.
            RelicHunterQuest.ReclaimedJournal.SuppressPendingNotification();
            RelicHunterQuest.RelicHuntJournal.SuppressPendingNotification();
            RelicHunterQuest.ExaltedBladeJournal.SuppressPendingNotification();

            Plugin.Log?.LogMessage("[Quest] Journal reconciled against stage " + RelicHunterQuest.Stage + " on entering '" + SceneManagerHelper.ActiveSceneName + "' (silently - the lines are restored, not new).");
        }
    }
}
