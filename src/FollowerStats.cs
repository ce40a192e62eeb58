using System;
using UnityEngine;
using SideLoader;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Writes a summoned creature's vitals onto its CharacterStats directly,
    /// then fills its pools and makes sure it can deal damage.
    /// </summary>
    public static class FollowerStats
    {
        /// <summary>
        /// Mana points given to a companion that has mana, so that it can cast.
        /// </summary>
        private const int ManaPointsToUnlockCasting = 1;

        /// <summary>
        /// Every target of 0 or less leaves that pool's maximum unchanged. The pools are still
        /// refilled afterwards.
        /// </summary>
        public static void Apply(Character character, float health, float stamina, float mana, string label)
        {
            if (character == null)
            {
                return;
            }

            CharacterStats stats = character.Stats;
            if (stats == null)
            {
                Plugin.Log?.LogWarning("[Stats] '" + label + "' has no CharacterStats - nothing applied.");
                return;
            }

            if (mana > 0f)
            {
                // This happens only when a mana target is set, so a companion without one gets no
                // mana point.
                stats.SetManaPoint(ManaPointsToUnlockCasting);
            }

            // Converge each pool on its target.
            if (health > 0f)  Converge(stats, "m_maxHealthStat",  health,  () => stats.MaxHealth,  label, "health");
            if (mana   > 0f)  Converge(stats, "m_maxManaStat",    mana,    () => stats.MaxMana,    label, "mana");
            if (stamina > 0f) Converge(stats, "m_maxStamina",     stamina, () => stats.MaxStamina, label, "stamina");

            // Pools are refilled after the maxima change, so each one starts at its new maximum.
            stats.FullHealth();
            stats.FullMana();
            stats.FullStamina();

            NormaliseDamageOutput(stats, label);
            // The multipliers are repaired before the damage keeper is attached.
            CompanionDamageKeeper.Attach(character, label);

            Plugin.Log?.LogMessage("[Stats] '" + label + "': health=" + stats.CurrentHealth.ToString("0") + "/" + stats.ActiveMaxHealth.ToString("0")
                + " stamina=" + stats.CurrentStamina.ToString("0") + "/" + stats.MaxStamina.ToString("0")
                + " mana=" + stats.CurrentMana.ToString("0") + "/" + stats.ActiveMaxMana.ToString("0"));

            if (stats.ActiveMaxHealth <= 0f)
            {
                Plugin.Log?.LogError("[Stats] '" + label + "' ended up with " + stats.ActiveMaxHealth
                    + " max health - it will die instantly and cannot be revived. Check the modifiers.");
            }
        }

        /// <summary>
        /// True when the value that will be DEALT is zero, not merely when a raw
        /// stat-asset multiplier is zero.
        /// </summary>
        public static bool DamageOutputIsBroken(CharacterStats stats)
        {
            if (stats == null) return false;

            try
            {
                float[] totals = SideLoader.At.GetField<CharacterStats>(stats, "m_totalDamageAttack") as float[];
                if (totals == null) return false;

                foreach (float v in totals)
                {
                    if (v > 0f) return false;
                }
                // An empty array counts as not broken. The result is true only when there is at
                // least one entry and none is above zero.
                return totals.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resets damage-type multipliers that are at zero back to 100%.
        /// </summary>
        /// <returns>True when a multiplier had to be repaired.</returns>
        public static bool NormaliseDamageOutput(CharacterStats stats, string label)
        {
            try
            {
                Stat[] multipliers = SideLoader.At.GetField<CharacterStats>(stats, "m_damageTypesModifier") as Stat[];
                if (multipliers == null)
                {
                    Plugin.Log?.LogWarning("[Stats] '" + label + "' has no m_damageTypesModifier - its damage multiplier cannot be checked, and if it is zero it will hit for nothing.");
                    return false;
                }

                int repaired = 0;
                for (int i = 0; i < multipliers.Length; i++)
                {
                    Stat m = multipliers[i];
                    // Only multipliers whose current value is zero or less are reset. Base 1 means
                    // a 100% multiplier.
                    if (m == null || m.CurrentValue > 0f) continue;
                    m.BaseValue = 1f;
                    m.Update();
                    repaired++;
                }
                if (repaired == 0) return false;

                // The totals are recomputed only when something was repaired.
                stats.UpdateStats();

                Plugin.Log?.LogMessage("[Stats] '" + label + "' had " + repaired + " of " + multipliers.Length
                    + " damage-type multiplier(s) at zero - set to 100%. Left alone, every hit it landed would have been multiplied by zero.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Stats] Could not normalise '" + label + "' damage output: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes a character damage-capable, and reports how.
        ///
        /// Returns how the write was made, or null when nothing could be set.
        /// </summary>
        public static string ForceDamageOutput(CharacterStats stats, string label)
        {
            if (stats == null) return null;

            try
            {
                // Cheapest path first: repairing the multipliers may be enough.
                string how = null;
                if (NormaliseDamageOutput(stats, label))
                {
                    how = "stats reset";
                }
                else
                {
                    // If nothing needed repair, the stats are still recomputed in case the totals
                    // were stale.
                    try { stats.UpdateStats(); how = "recomputed"; } catch { }
                }

                if (!DamageOutputIsBroken(stats)) return how;

                float[] totals = SideLoader.At.GetField<CharacterStats>(stats, "m_totalDamageAttack") as float[];
                if (totals == null) return how;

                // As a last resort, each damage type's total is forced to 1.
                for (int i = 0; i < totals.Length; i++) totals[i] = 1f;
                SideLoader.At.SetField<CharacterStats>(stats, "m_totalDamageAttack", totals);

                return (how == null ? "" : how + ", then ") + "array written directly";
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Stats] Could not force damage output: " + e.Message);
                return null;
            }
        }

        private static void Converge(CharacterStats stats, string fieldName, float target,
                                     Func<float> read, string label, string what)
        {
            // Only fields that hold a Stat are used. Any other result is treated as missing.
            Stat stat = SideLoader.At.GetField<CharacterStats>(stats, fieldName) as Stat;
            if (stat == null)
            {
                Plugin.Log?.LogWarning("[Stats] '" + label + "' has no '" + fieldName + "' - " + what + " not set.");
                return;
            }

            stat.BaseValue = target;
            stat.Update();

            // The maximum is read back through the stats property, which includes modifiers, not
            // the raw base.
            float got = read();

            // Within a rounding step is not a shortfall.
            if (Mathf.Abs(got - target) <= 0.01f) return;

            // Make up for whatever the modifiers took off.
            stat.BaseValue = target + (target - got);
            stat.Update();
        }
    }
}
