/*
 * Cuts the remaining time of the listed debuffs in half on a locally owned target. The first call
 * to Halve runs Resolve, which scans the loaded StatusEffect objects and caches each listed
 * display name against its identifier. Each Halve call then looks up the live status for every
 * cached identifier through ShieldDuration. It passes half of that status's remaining lifespan to
 * ShieldDuration.Spend. A per-target repeat guard means that calls repeated inside one window do
 * nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    // Halves the time remaining on whichever of the listed detrimental
    // effects the target currently has.

    public static class RevitalizeDebuffs
    {
        /// <summary>
        /// This is the repeat-guard window, in seconds, for the "Revitalize.Debuffs" key on each
        /// target.
        /// </summary>
        public const float HalveGuardSeconds = 1f;

        // Display names of the effects that get halved.
        // Revitalize itself is not among them.
        public static readonly string[] Names = new string[]
        {
            "Aetherbomb",
            "Breathless",
            "Crippled",
            "Despirited",
            "Dizzy",
            "Drawback",
            "Elemental Vulnerability",
            "Hampered",
            "Panic",
            "Sapped",
            "Slow Down",
            "Status Build up Resistance Down",
            "Weaken",
        };

        /// <summary>
        /// Maps display name to identifier and stays null until the first Halve. It is built once
        /// and never rebuilt, so effects loaded later are not picked up.
        /// </summary>
        static Dictionary<string, string> _resolved;

        static void Resolve()
        {
            // Both collections ignore case, so a status named "slow down" still matches "Slow
            // Down".
            _resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var wanted = new HashSet<string>(Names, StringComparer.OrdinalIgnoreCase);

            try
            {
                // FindObjectsOfTypeAll also returns loaded assets such as prefabs, not only
                // instances in the scene.
                StatusEffect[] all = Resources.FindObjectsOfTypeAll<StatusEffect>();

                for (int i = 0; i < all.Length; i++)
                {
                    StatusEffect e = all[i];
                    if (e == null) continue;

                    string name;
                    // A getter that throws skips only this object, so the rest of the scan
                    // continues.
                    try { name = e.StatusName; } catch { continue; }

                    if (string.IsNullOrEmpty(name))   continue;
                    if (!wanted.Contains(name))       continue;
                    // The first object found with a given name wins, and later duplicates are
                    // ignored.
                    if (_resolved.ContainsKey(name))  continue;

                    string id;
                    try { id = e.IdentifierName; } catch { continue; }

                    if (string.IsNullOrEmpty(id)) continue;

                    _resolved[name] = id;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[Revitalize] Could not scan for debuffs: " + ex.Message);
            }

            // Names that are still missing are only logged, and Halve never touches them.
            var missing = new List<string>();
            foreach (string name in Names)
                if (!_resolved.ContainsKey(name)) missing.Add(name);

            Plugin.Log?.LogMessage("[Revitalize] Debuff table resolved: "
                + _resolved.Count + " of " + Names.Length + " found."
                + (missing.Count > 0 ? " NOT FOUND: "
                                       + string.Join(", ", missing.ToArray())
                                       + " - these are not loaded under those display names and will not be halved." : ""));
        }

        public static void Halve(Character target)
        {
            if (target == null || target.StatusEffectMngr == null) return;
            // Only the client that owns the target acts, so the halving happens once rather than
            // on every client.
            if (!target.IsPhotonPlayerLocal)                       return;

            // reacting once per window keeps repeated triggers from
            // halving the same debuffs over and over.
            if (!EffectRepeatGuard.Allow("Revitalize.Debuffs", target, HalveGuardSeconds))
                return;

            if (_resolved == null) Resolve();

            int halved = 0;

            foreach (var kvp in _resolved)
            {
                StatusEffect live = ShieldDuration.StatusOn(target, kvp.Value);
                if (live == null) continue;

                float remaining;
                try { remaining = live.RemainingLifespan; } catch { continue; }

                // A status with 8 s left sends 4 s to Spend. A status with zero or negative time
                // has nothing to halve.
                if (remaining <= 0f) continue;

                ShieldDuration.Spend(target, kvp.Value, remaining * 0.5f,
                                     "[Revitalize]",
                                     "Halved " + kvp.Key);
                halved++;
            }

            if (halved > 0)
                Plugin.Log?.LogMessage("[Revitalize] " + target.Name + ": "
                                       + halved + " debuff(s) cut in half.");
        }
    }
}
