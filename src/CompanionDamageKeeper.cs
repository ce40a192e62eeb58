using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Keeps one spawned companion's CharacterStats sane for as long as it lives.
    ///
    /// Once a second it checks whether the damage multipliers have dropped to zero and, if so,
    /// repairs them, noting whether the stats component is still the one seen before.
    /// </summary>
    public class CompanionDamageKeeper : MonoBehaviour
    {
        public Character Owner;
        public string Label = "?";

        private const float CheckSeconds = 1f;
        private float _nextCheck;
        private int _repairs;
        private int _lastStatsId;

        private void Update()
        {
            // Owner is looked up again when unset or destroyed, so a keeper added without Attach
            // still finds its Character.
            if (Owner == null) Owner = GetComponent<Character>();
            if (Owner == null) return;
            if (Time.time < _nextCheck) return;
            // The next check is scheduled before running, so a Check that throws is not retried
            // every frame.
            _nextCheck = Time.time + CheckSeconds;

            CoopGate.Guard("CompanionDamageKeeper", Check);
        }

        private void Check()
        {
            var stats = Owner.Stats;
            if (stats == null) return;

            // Instance ids tell whether Owner.Stats is still the same component object as the one
            // seen on the last check.
            int statsId = stats.GetInstanceID();

            if (!FollowerStats.DamageOutputIsBroken(stats))
            {
                // A healthy check records the current component, so a later break can be compared
                // against it.
                _lastStatsId = statsId;
                return;
            }

            // Zero means no healthy component has been seen yet, so no replacement is claimed.
            bool replaced = _lastStatsId != 0 && _lastStatsId != statsId;
            var how = FollowerStats.ForceDamageOutput(stats, Label);

            if (FollowerStats.DamageOutputIsBroken(stats))
            {
                // Still broken: reported only once, so a repair that keeps failing does not fill
                // the log.
                if (_repairs == 0)
                    Plugin.Log?.LogError($"[Stats] {Label} damage multipliers are zero and COULD NOT be repaired ({how ?? "no route worked"}) - it will hit for nothing and this is now the thing to chase.");
                // Failed repairs still count, so the first-repair warning is not logged after a
                // failure has been reported.
                _repairs++;
                _lastStatsId = statsId;
                return;
            }

            _repairs++;

            // First repair is always reported; after that only every 20th repair.
            if (_repairs == 1)
            {
                Plugin.Log?.LogWarning($"[Stats] '{Label}' had its damage multipliers back at ZERO after spawn - repaired by {how ?? "?"}. CharacterStats instance {statsId}" +
                    (replaced
                        ? $" is NOT the one normalised at spawn ({_lastStatsId}) - the component was REPLACED, so the spawn-time fix was applied to a corpse."
                        : " is the same one normalised at spawn - so nothing replaced it and something recomputed the values in place.") +
                    " Without this repair every hit it lands is multiplied by zero.");
            }
            else if (_repairs % 20 == 0)
            {
                // With 1-second checks, a steady reset shows up here about every 20 seconds.
                Plugin.Log?.LogWarning($"[Stats] '{Label}' has needed its damage multipliers repaired {_repairs} times - something is actively resetting them, and the keeper is the only thing making it able to fight at all.");
            }

            _lastStatsId = statsId;
        }

        public static void Attach(Character character, string label)
        {
            if (character == null) return;
            try
            {
                var keeper = character.gameObject.GetComponent<CompanionDamageKeeper>();
                if (keeper == null) keeper = character.gameObject.AddComponent<CompanionDamageKeeper>();
                // Attaching twice reuses the existing keeper and only updates Owner and Label.
                keeper.Owner = character;
                keeper.Label = label;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[Stats] Could not attach the damage keeper to '{label}': {ex.Message}");
            }
        }
    }
}
