/*
 * Polls twice a second and starts the Conflux confrontation when the side with host authority
 * finds that ConfluxConfrontation.ShouldTrigger allows it for the first local character.
 */
using UnityEngine;

namespace Champions_of_Elatt.Quests
{
    /// <summary>Checks twice a second whether the confrontation should begin.</summary>
    public class ConfluxConfrontationWatcher : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 0.5f;

        private float _nextCheck;

        private void Update()
        {
            // _nextCheck starts at zero, so the first Update checks at once. Later checks run at
            // most every half second of game time.
            if (Time.time < _nextCheck) return;

            _nextCheck = Time.time + CheckIntervalSeconds;

            CoopGate.Guard("ConfluxConfrontationWatcher", () =>
            {
                if (!CoopGate.HasHostAuthority()) return;

                Character player = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;

                if (!ConfluxConfrontation.ShouldTrigger(player)) return;

                ConfluxConfrontation.Begin(player);
            });
        }
    }
}
