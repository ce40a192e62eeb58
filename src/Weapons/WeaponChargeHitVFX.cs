/*
 * Plays a charge config's hit visual effects on a group of victims on this client, then sends the
 * victim UIDs to the other co-op players. Those players' handlers call PlayLocal, not Play, so the
 * effects are not sent on again. PlayLocal schedules every named entry for every target through
 * WeaponChargeDriver.RunDelayed. PlayOne then spawns the effect and logs any exception.
 */
using System;
using System.Collections.Generic;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    internal static class WeaponChargeHitVFX
    {
        // Entry point. Takes the full victim list so one network message covers the whole burst.
        public static void Play(WeaponChargeConfig cfg, IList<Character> targets)
        {
            if (cfg == null || cfg.HitVFX == null || cfg.HitVFX.Length == 0) { return; }
            if (targets == null || targets.Count == 0) { return; }
            // Plays locally first. The network send then reaches only the other players, so this
            // client never sees the effect twice.
            PlayLocal(cfg, targets);
            string[] uids = new string[targets.Count];
            // A null target becomes an empty string so positions stay aligned; receivers resolve
            // "" to no character and skip it.
            for (int i = 0; i < targets.Count; i++) { uids[i] = targets[i] != null ? targets[i].UID.ToString() : ""; }
            WeaponChargeNetwork.BroadcastHitVFX(cfg, uids);
        }

        // Single-victim convenience.
        public static void PlayOn(WeaponChargeConfig cfg, Character target)
        {
            if (target == null) { return; }
            Play(cfg, new Character[] { target });
        }

        // Applies the VFX list to every target, respecting each entry's delay.
        public static void PlayLocal(WeaponChargeConfig cfg, IList<Character> targets)
        {
            if (cfg == null || cfg.HitVFX == null || targets == null) { return; }
            for (int i = 0; i < cfg.HitVFX.Length; i++)
            {
                ChargeVFX entry = cfg.HitVFX[i];
                // Unnamed entries are skipped for every target.
                if (string.IsNullOrEmpty(entry.Name)) { continue; }
                for (int t = 0; t < targets.Count; t++)
                {
                    Character target = targets[t];
                    if (target == null) { continue; }
                    // A negative Delay is clamped to 0, so it runs on the next RunDelayed tick
                    // rather than being rejected. target and entry are declared inside the loops,
                    // so each closure keeps its own pair.
                    WeaponChargeDriver.RunDelayed(Mathf.Max(0f, entry.Delay), () =>
                        PlayOne(cfg, target, entry));
                }
            }
        }

        private static void PlayOne(WeaponChargeConfig cfg, Character target, ChargeVFX entry)
        {
            // Checked again because the target may have been destroyed during the delay.
            if (target == null) { return; }
            try
            {
                // Uses the target's position when the delay ends, not when the hit happened.
                VFXPlayer.Play(entry.Name,
                    target.transform.position,
                    target,
                    entry.Lifetime,
                    entry.Tint,
                    null,
                    null,
                    false, false, false,
                    1f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": could not play hit VFX '" +
                    entry.Name + "': " + ex.Message);
            }
        }
    }
}
