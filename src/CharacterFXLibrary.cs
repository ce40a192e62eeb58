/*
 * Maps a mod-chosen effect name to a child object inside a harvested enemy template's character FX
 * set. Resolve looks the name up in Aliases, asks Find for that template's child, and caches a
 * hit. A miss is not cached, so every later call tries again, but only the first miss for each
 * name is logged. Find returns null instead of throwing on any failure, and catches exceptions and
 * logs their message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt
{
    // Named character effects borrowed from harvested enemy templates.
    public static class CharacterFXLibrary
    {
        public const string ImmaculateWard = "ElattImmaculateWard";

        /// <summary>
        /// Each entry ties a public name to an enemy template key and a child name under that
        /// template's CharacterFXs. Resolve takes the first entry whose Name matches, ignoring
        /// case.
        /// </summary>
        public static readonly Alias[] Aliases = new Alias[]
        {
            new Alias(ImmaculateWard, "EliteImmaculate", "BlockFX"),
        };

        private static readonly Dictionary<string, GameObject> _found =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names already reported as unresolved. HashSet.Add returns false on a repeat, which keeps
        /// the warning to one line per name.
        /// </summary>
        private static readonly HashSet<string> _complained =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static GameObject Resolve(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            GameObject cached;
            // Unity's overloaded null check also treats a destroyed object as null, so a cached
            // effect that was destroyed falls through and is looked up again.
            if (_found.TryGetValue(name, out cached) && cached != null)
            {
                return cached;
            }

            Alias alias = null;
            for (int i = 0; i < Aliases.Length; i++)
            {
                if (string.Equals(Aliases[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    alias = Aliases[i];
                    break;
                }
            }
            if (alias == null)
            {
                return null;
            }

            // Depends on NPCs.EnemyTemplates already holding the body key. Until it does, this
            // returns null and the name stays uncached.
            GameObject fx = Find(alias.BodyKey, alias.Child);
            if (fx == null)
            {
                if (_complained.Add(name))
                {
                    Plugin.Log?.LogMessage("[CharFX] '" + name + "' could not be resolved - '" + alias.BodyKey
                        + "' is not harvested yet, or its FX set has no '" + alias.Child
                        + "'. Anything asking for it plays nothing until the prefetch has run.");
                }
                return null;
            }

            _found[name] = fx;
            Plugin.Log?.LogMessage("[CharFX] '" + name + "' resolved to " + alias.BodyKey + "'s '" + alias.Child + "' - cached for the session.");
            return fx;
        }

        public static GameObject Find(string bodyKey, string child)
        {
            if (string.IsNullOrEmpty(bodyKey) || string.IsNullOrEmpty(child))
            {
                return null;
            }
            try
            {
                GameObject template = NPCs.EnemyTemplates.Get(bodyKey);
                if (template == null)
                {
                    return null;
                }
                Character character = template.GetComponent<Character>();
                if (character == null || character.CharacterFXs == null)
                {
                    return null;
                }
                // Transform.Find matches a direct child name, or a slash-separated path, below the
                // FX root.
                Transform found = character.CharacterFXs.Find(child);
                return found != null ? found.gameObject : null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogMessage("[CharFX] Could not read " + bodyKey + "'s FX set: " + ex.Message);
                return null;
            }
        }

        public class Alias
        {
            public string Name;
            public string BodyKey;
            public string Child;

            public Alias(string name, string bodyKey, string child)
            {
                Name = name;
                BodyKey = bodyKey;
                Child = child;
            }
        }
    }
}
