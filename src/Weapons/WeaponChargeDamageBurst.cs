using System;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    // Radial lightning burst around the wielder. Only valid, living hostile targets are hit; each gets the damage and the
    // charge's hit statuses, and the hit VFX plays once over the whole set.
    public static class WeaponChargeDamageBurst
    {
        public static void Trigger(Character wielder, WeaponChargeConfig cfg)
        {
            if (wielder == null || cfg == null) return;
            var list = new List<Character>();
            // Range is measured from the wielder's centre, so the radius is a sphere around the
            // torso.
            CharacterManager.Instance.FindCharactersInRange(wielder.CenterPosition, cfg.BurstRadius, ref list);
            var hit = new List<Character>();
            foreach (Character target in list)
            {
                // The wielder and any dead or undying-dead characters are skipped before the
                // hostility check.
                if (target == null || target == wielder || !target.Alive || target.IsDead || target.IsUndyingDead) continue;
                if (!CombatTargeting.IsValidHostileTarget(wielder, target)) continue;
                HitOne(target, wielder, cfg);
                hit.Add(target);
            }
            // Runs even when nothing was hit, with an empty list.
            WeaponChargeHitVFX.Play(cfg, hit);
        }

        private static void HitOne(Character target, Character wielder, WeaponChargeConfig cfg)
        {
            try
            {
                var list = new DamageList(DamageType.Types.Electric, cfg.BurstDamage);
                // The hit is pushed away from the wielder; a zero direction falls back to the wielder's forward.
                Vector3 dir = (target.CenterPosition - wielder.CenterPosition).normalized;
                // A target at the wielder's exact centre would normalise to zero, giving no push
                // direction.
                if (dir == Vector3.zero) dir = wielder.transform.forward;
                // Each target is wrapped in its own try, so one failing target does not stop the
                // rest of the burst.
                target.ReceiveHit(null, list, dir, target.CenterPosition, 45f, 1f, wielder, cfg.BurstImpact, true);
                WeaponChargeHitStatus.ApplyAll(cfg, target, wielder);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": could not hit " + target.Name + ": " + e.Message);
            }
        }
    }
}
