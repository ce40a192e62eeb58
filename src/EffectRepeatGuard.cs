using System.Collections.Generic;
using UnityEngine;

using SideLoader;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Drops a repeated activation of the same effect on the same character
    /// when it arrives within a short window of the first one.
    /// </summary>
    public static class EffectRepeatGuard
    {
        /// <summary>
        /// Last accepted activation time per "label|character UID" key. Entries are never removed,
        /// so each key keeps its latest accepted time for the process lifetime.
        /// </summary>
        private static readonly Dictionary<string, float> _last = new Dictionary<string, float>();

        public static bool Allow(string label, Character character, float windowSeconds)
        {
            // An empty label or a non-positive window disables the guard, so every call passes.
            if (string.IsNullOrEmpty(label) || windowSeconds <= 0f)
            {
                return true;
            }

            string who = "?";
            try
            {
                if (character != null)
                {
                    who = character.UID.ToString();
                }
            }
            catch { /* keep the label unpartitioned */ }

            // Characters whose UID cannot be read all share the "?" key, so they suppress one
            // another within the window.
            string key = label + "|" + who;

            float previous;
            if (_last.TryGetValue(key, out previous)
                && Time.time - previous < windowSeconds)
            {
                Plugin.Log?.LogMessage("[RepeatGuard] '" + label + "' fired again "
                    + (Time.time - previous).ToString("0.00") + "s after the first"
                    + " - dropped as a replicated re-activation. See EffectRepeatGuard.");
                return false;
            }

            // Only accepted activations refresh the timestamp. A burst of calls 0.4s apart with a
            // 1s window lets the first through, drops the next two, and lets the one at 1.2s
            // through.
            _last[key] = Time.time;
            return true;
        }
    }
}
