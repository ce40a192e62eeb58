/*
 * Turns skill display names into the game's numeric item IDs and merges them with explicit IDs
 * into one list. IdOf scans every loaded Skill once per name and keeps the answer, found or not,
 * in a static dictionary that all callers share. Build uses IdOf for the name half of its input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt
{
    // Resolves base-game skills by their display name, caching each lookup.
    public static class BaseGameSkills
    {
        /// <summary>
        /// Keyed by the exact string passed in, so "Fire" and "fire" get separate entries even
        /// though the scan itself ignores case.
        /// </summary>
        private static readonly Dictionary<string, int> _cache = new Dictionary<string, int>();

        public static int IdOf(string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return 0;
            }

            int cached;
            if (_cache.TryGetValue(displayName, out cached))
            {
                return cached;
            }

            int id = 0;
            foreach (Skill skill in Resources.FindObjectsOfTypeAll<Skill>())
            {
                if (skill != null && string.Equals(skill.Name, displayName, StringComparison.OrdinalIgnoreCase))
                {
                    id = skill.ItemID;
                    break;
                }
            }

            // A miss is stored as 0 too, so the scan over all loaded skills and its log line
            // happen only once per name.
            _cache[displayName] = id;
            if (id != 0)
            {
                Plugin.Log?.LogMessage("[Skills] '" + displayName + "' resolved to ID " + id.ToString() + ".");
            }
            else
            {
                Plugin.Log?.LogMessage("[Skills] '" + displayName + "' NOT FOUND - nobody will be taught it. (Is the DLC that adds it installed?)");
            }
            return id;
        }

        /// <summary>
        /// Explicit IDs come first in their given order, then the resolved names. Zeros and repeats
        /// are dropped, so ids {5, 0, 5} plus a name that resolves to 5 give [5].
        /// </summary>
        public static List<int> Build(IEnumerable<int> ids, IEnumerable<string> names)
        {
            List<int> result = new List<int>();
            if (ids != null)
            {
                foreach (int id in ids)
                {
                    if (id != 0 && !result.Contains(id))
                    {
                        result.Add(id);
                    }
                }
            }
            if (names != null)
            {
                foreach (string name in names)
                {
                    int id = IdOf(name);
                    if (id != 0 && !result.Contains(id))
                    {
                        result.Add(id);
                    }
                }
            }
            return result;
        }
    }
}
