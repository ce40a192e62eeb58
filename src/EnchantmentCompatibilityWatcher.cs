using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Re-applies the compatibility lists until the items and enchantments have
    /// loaded, then stops.
    ///
    /// This retries once a second for ninety seconds; when nothing is missing it
    /// stops at once.
    /// </summary>
    public class EnchantmentCompatibilityWatcher : MonoBehaviour
    {
        private const float RetryIntervalSeconds = 1f;
        private const float GiveUpSeconds = 90f;

        private float _nextTry;
        private float _giveUpAt;
        private bool _done;

        private void Start()
        {
            // The deadline uses real time, so it runs out even while game time is paused or
            // scaled.
            _giveUpAt = Time.realtimeSinceStartup + GiveUpSeconds;

            // A first pass runs right away. If everything applies, Update never retries.
            if (EnchantmentCompatibility.Apply() == 0)
            {
                _done = true;
            }
        }

        private void Update()
        {
            if (_done) return;
            // _nextTry starts at 0, so the first Update after Start retries at once. The retry
            // spacing follows game time, unlike the deadline.
            if (Time.time < _nextTry) return;
            _nextTry = Time.time + RetryIntervalSeconds;

            CoopGate.Guard("EnchantmentCompatibility", () =>
            {
                int missing = EnchantmentCompatibility.Apply();
                if (missing == 0)
                {
                    _done = true;
                    return;
                }

                // The watcher keeps retrying until the real-time deadline, then logs once how many
                // pairs were never applied.
                if (Time.realtimeSinceStartup < _giveUpAt) return;

                _done = true;
                Plugin.Log?.LogWarning("[Enchant] Gave up after " + GiveUpSeconds + "s with " + missing
                    + " pairing(s) unapplied - either the enchantment recipe id is wrong or the item "
                    + "template never loaded. Those weapons will not be offered their enchantment.");
            });
        }
    }
}
