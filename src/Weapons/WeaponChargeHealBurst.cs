/*
 * Heals, or only shows the healed look on, the wielder and living allied non-summon characters
 * within HealRadius of the wielder's centre. Trigger and PlayHealedVFX share one sweep that
 * differs only in whether stats change, so both reach the same set of characters.
 */
using System;
using System.Collections.Generic;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;

namespace Champions_of_Elatt.Weapons
{
    // Heals the wielder and living allies in range; summons are left out.
    public static class WeaponChargeHealBurst
    {
        public static void Trigger(Character wielder, WeaponChargeConfig cfg)
        {
            if (wielder == null || cfg == null) return;
            Sweep(wielder, cfg, applyHeal: true);
        }

        // Plays the healed look on the same characters without healing them.
        public static void PlayHealedVFX(Character wielder, WeaponChargeConfig cfg)
        {
            if (wielder == null || cfg == null) return;
            Sweep(wielder, cfg, applyHeal: false);
        }

        private static void Sweep(Character wielder, WeaponChargeConfig cfg, bool applyHeal)
        {
            // The wielder is handled first and skipped inside the loop, so it is never affected
            // twice even when the range search returns it.
            Affect(wielder, cfg, applyHeal);
            var list = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(wielder.CenterPosition, cfg.HealRadius, ref list);
            foreach (Character target in list)
            {
                if (target == null || target == wielder || !target.Alive) continue;
                if (!target.IsAlly(wielder)) continue;
                // Summons count as allies, so they are excluded after the ally check.
                if (SpiritualWeaponManager.IsSummon(target)) continue;
                Affect(target, cfg, applyHeal);
            }
        }

        private static void Affect(Character target, WeaponChargeConfig cfg, bool applyHeal)
        {
            if (target == null || !target.Alive || target.Stats == null) return;
            if (applyHeal)
            {
                // A failed heal is logged and the healed VFX is still attempted for that target,
                // and the sweep goes on.
                try
                {
                    // Only positive amounts are applied; zero or negative settings skip that stat.
                    if (cfg.HealHealth > 0f) target.Stats.AffectHealth(cfg.HealHealth);
                    if (cfg.HealStamina > 0f) target.Stats.AffectStamina(cfg.HealStamina);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": could not heal " + target.Name + ": " + e.Message);
                }
            }
            // No healed VFX set means no per-target look.
            if (string.IsNullOrEmpty(cfg.HealedVFX)) return;
            try
            {
                // Plays at the target's feet with a fixed 6-second lifetime.
                VFXPlayer.Play(cfg.HealedVFX, target.transform.position, target, 6f, null, null, null, false, false, false, 1f);
            }
            catch (Exception e) { Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": could not play heal VFX on " + target.Name + ": " + e.Message); }
        }
    }
}
