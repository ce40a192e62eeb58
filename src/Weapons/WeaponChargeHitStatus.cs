/*
 * Applies a charge config's on-hit status effects to a living target, credited to the source
 * character. Each wanted status is turned into a StatusEffect prefab by trying its preset ID, then
 * its identifier name, then a scan of every loaded StatusEffect. Results are cached per preset ID
 * in static state shared by all configs, and the outcome is logged once per preset ID. A failure
 * to add one effect is logged and does not stop the rest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    internal static class WeaponChargeHitStatus
    {
        public static void ApplyAll(WeaponChargeConfig cfg, Character target, Character source)
        {
            if (cfg == null || cfg.HitStatusEffects == null || cfg.HitStatusEffects.Length == 0) { return; }
            // Both Alive and IsDead are checked, so a target that fails either test gets nothing.
            if (target == null || !target.Alive || target.IsDead) { return; }
            StatusEffectManager mngr = target.StatusEffectMngr;
            if (mngr == null) { return; }

            for (int i = 0; i < cfg.HitStatusEffects.Length; i++)
            {
                ChargeStatus wanted = cfg.HitStatusEffects[i];
                // Resolution goes by PresetID, so two entries with the same PresetID but different
                // Identifiers get the same cached effect.
                StatusEffect effect = Resolve(wanted, cfg.BaseId);
                if (effect == null) { continue; }
                // Each add has its own try, so an exception on one effect still lets later entries
                // apply.
                try { mngr.AddStatusEffect(effect, source); }
                catch (Exception ex)
                {
                    Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": could not apply '" +
                        wanted.Describe() + "' to " + target.Name + ": " + ex.Message);
                }
            }
        }

        // The preset path is tried before the name lookup.
        private static StatusEffect Resolve(ChargeStatus wanted, string baseId)
        {
            StatusEffect cached;
            // A cached null does not count as a hit, so a status that failed to resolve runs the
            // full three-step lookup again on every hit.
            if (s_cache.TryGetValue(wanted.PresetID, out cached) && cached != null) { return cached; }

            StatusEffect resolved = null;

            // 1) By preset ID.
            EffectPreset preset = ResourcesPrefabManager.Instance.GetEffectPreset(wanted.PresetID);
            if (preset != null) { resolved = preset.GetComponent<StatusEffect>(); }

            // 2) By name.
            if (resolved == null && !string.IsNullOrEmpty(wanted.Identifier))
            {
                resolved = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(wanted.Identifier);
            }

            // 3) Last resort - scan loaded objects for a matching name or preset ID.
            if (resolved == null)
            {
                StatusEffect[] all = Resources.FindObjectsOfTypeAll<StatusEffect>();
                for (int i = 0; i < all.Length; i++)
                {
                    StatusEffect candidate = all[i];
                    if (candidate == null) { continue; }
                    // For each candidate the name test comes before the preset test, and the first
                    // candidate that passes either one wins.
                    if (!string.IsNullOrEmpty(wanted.Identifier) && candidate.IdentifierName == wanted.Identifier) { resolved = candidate; break; }
                    EffectPreset cp = candidate.GetComponent<EffectPreset>();
                    if (cp != null && cp.PresetID == wanted.PresetID) { resolved = candidate; break; }
                }
            }

            s_cache[wanted.PresetID] = resolved;

            // HashSet.Add returns false for a preset ID it already holds, so only the first
            // outcome is logged, even if a later retry succeeds.
            if (s_logged.Add(wanted.PresetID))
            {
                if (resolved != null)
                {
                    Plugin.Log?.LogMessage("[WeaponCharge] " + baseId + ": on-hit status " +
                        wanted.Describe() + " resolved to '" + resolved.IdentifierName + "'.");
                }
                else
                {
                    Plugin.Log?.LogMessage("[WeaponCharge] " + baseId + ": on-hit status " +
                        wanted.Describe() + " NOT FOUND - nothing will be applied.");
                }
            }
            return resolved;
        }

        /// <summary>
        /// Static, so entries last for the whole process and are shared across all configs.
        /// </summary>
        private static readonly Dictionary<int, StatusEffect> s_cache = new Dictionary<int, StatusEffect>();
        private static readonly HashSet<int> s_logged = new HashSet<int>();
    }
}
