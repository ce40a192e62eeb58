using Champions_of_Elatt.NPCs;
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Watches for the player closing in on Caber's body and has it speak.
    /// </summary>
    public class ConfluxAftermathWatcher : MonoBehaviour
    {
        /// <summary>Not every frame — just a periodic proximity check.</summary>
        private const float CheckIntervalSeconds = 0.5f;

        /// <summary>
        /// Time.time scales with timeScale, so checks slow down while the game is paused or slowed.
        /// </summary>
        private float _nextCheck;

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;

            // Runs Check through CoopGate.Guard under this watcher's name.
            CoopGate.Guard("ConfluxAftermathWatcher", Check);
        }

        private void Check()
        {
            var player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (!ConfluxAftermath.ShouldSpeak(player)) return;
            // A second run started during the dialogue returns at once, held off by _speaking.
            QuestDirector.Run(ConfluxAftermath.SpeakRoutine());
        }
    }
}
