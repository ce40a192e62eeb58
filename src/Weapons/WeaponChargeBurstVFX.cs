using System;
using System.Collections.Generic;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    // One place that schedules a charge's burst look and sound. The VFX playing is independent of the payload firing, so a burst with
    // no VFX set still does its full effect.
    internal static class WeaponChargeBurstVFX
    {
        // Plays the burst locally and broadcasts it to the other players.
        public static void ScheduleLocal(Character wielder, WeaponChargeConfig cfg)
        {
            if (wielder == null || cfg == null) return;
            WeaponChargeBurstVFX.ScheduleVFX(wielder, cfg);

            // Only a burst that actually has VFX set gets put on the wire.
            if (cfg.BurstVFX != null && cfg.BurstVFX.Length != 0) WeaponChargeNetwork.BroadcastBurst(cfg, wielder);

            if (string.IsNullOrEmpty(cfg.BurstAudioBundle)) return;
            // Audio delay is clamped at zero; a negative value plays at once.
            WeaponChargeDriver.RunDelayed(Mathf.Max(0f, cfg.BurstAudioDelay), delegate
            {
                // The wielder is re-checked when the delay ends, since they may have died or been
                // removed meanwhile.
                if (wielder == null || !wielder.Alive) return;
                ClericAudio.Play(cfg.BurstAudioBundle, wielder, 1f, null);
            });
            // Audio is broadcast at once; delay is left to each receiver.
            WeaponChargeNetwork.BroadcastAudio(cfg, wielder);
        }

        // Each entry plays after its own delay; entries without a name are skipped.
        public static void ScheduleVFX(Character wielder, WeaponChargeConfig cfg)
        {
            if (wielder == null || cfg == null || cfg.BurstVFX == null) return;
            foreach (ChargeVFX entry in cfg.BurstVFX) { if (string.IsNullOrEmpty(entry.Name)) continue;
                WeaponChargeDriver.RunDelayed(Mathf.Max(0f, entry.Delay), delegate
                {
                    if (wielder == null || !wielder.Alive) return;
                    // The position is resolved when the entry plays, so the effect follows where
                    // the wielder is at that moment, not where they stood at the swing.
                    WeaponChargeBurstVFX.PlayOne(cfg, wielder, WeaponChargeBurstVFX.ResolvePosition(wielder, cfg), entry);
                });
            }
        }

        // The charge's burst position: feet or centre, plus its forward offset, resolved when the entry plays.
        private static Vector3 ResolvePosition(Character wielder, WeaponChargeConfig cfg)
        {
            Vector3 pos = cfg.BurstVFXAtFeet ? wielder.transform.position : wielder.CenterPosition;
            if (cfg.BurstVFXForwardOffset != 0f) pos += wielder.transform.forward * cfg.BurstVFXForwardOffset;
            return pos;
        }

        // Where a burst VFX entry sits: its own AtFeet, ForwardOffset and Height when set; otherwise the charge's position.
        private static readonly HashSet<string> _loggedPos = new HashSet<string>();
        private static void PlayOne(WeaponChargeConfig cfg, Character wielder, Vector3 pos, ChargeVFX entry)
        {
            if (wielder == null) return;
            try
            {
                if (entry.AtFeet.HasValue)
                {
                    // An entry's own AtFeet replaces the charge's feet/centre choice but still
                    // takes the charge's forward offset.
                    pos = entry.AtFeet.Value ? wielder.transform.position : wielder.CenterPosition;
                    if (cfg.BurstVFXForwardOffset != 0f) pos += wielder.transform.forward * cfg.BurstVFXForwardOffset;
                }
                // An entry's forward offset is added on top of the charge's, not instead of it.
                if (entry.ForwardOffset != 0f) pos += wielder.transform.forward * entry.ForwardOffset;
                pos.y += entry.Height;

                // Entries that face the wielder are turned to the wielder's forward direction.
                Quaternion? rot = entry.FaceWielder ? (Quaternion?)Quaternion.LookRotation(wielder.transform.forward, Vector3.up) : null;
                // Logs once per entry per session, so an effect can be placed against the wielder.
                if (_loggedPos.Add(cfg.BaseId + "|" + entry.Name))
                    Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": '" + entry.Name + "' spawned at " + pos
                        + " | wielder feet " + wielder.transform.position + " | centre " + wielder.CenterPosition
                        + " | " + Vector3.Distance(pos, wielder.transform.position).ToString("0.00") + "m from feet, "
                        + (pos.y - wielder.transform.position.y).ToString("0.00") + "m vertical.");
                VFXPlayer.Play(entry.Name, pos, wielder, entry.Lifetime, entry.Tint, rot, entry.HideParts, entry.HideMeshParts, entry.Diagnose, entry.ForceEmission, 1f);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": could not play '" + entry.Name + "': " + e.Message);
            }
        }
    }
}
