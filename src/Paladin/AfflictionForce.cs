/*
 * Lets one character's build-up of one status go through even when that character fully resists
 * it. Begin stores the target's UID and the status identifier in shared static fields. While both
 * fields are set, the Harmony postfix on CharacterStats.GetStatusBuildUpModifier raises that
 * character's zero or negative modifier for that identifier to 1. Clear empties both fields, so
 * callers bracket the status application with Begin and Clear.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public static class AfflictionForce
    {
        private static string _uid;
        private static string _identifier;

        public static void Begin(Character target, string identifier)
        {
            // If the target is null or reading its UID throws, _uid becomes null and the postfix
            // does nothing until the next Begin.
            try { _uid = (target != null) ? target.UID.ToString() : null; }
            catch { _uid = null; }
            _identifier = identifier;
        }

        public static void Clear()
        {
            _uid = null;
            _identifier = null;
        }

        [HarmonyPatch(typeof(CharacterStats), "GetStatusBuildUpModifier", typeof(string))]
        public static class ModifierPatch
        {
            private static void Postfix(CharacterStats __instance, string _statusIdentifier, ref float __result)
            {
                try
                {
                    if (_uid == null || _identifier == null) return;
                    if (!string.Equals(_statusIdentifier, _identifier, StringComparison.OrdinalIgnoreCase))
                        return;
                    Character ch = (__instance != null) ? __instance.GetComponent<Character>() : null;
                    if (ch == null) return;
                    string characterUid;
                    try { characterUid = ch.UID.ToString(); } catch { return; }
                    if (characterUid != _uid) return;
                    // A positive modifier is kept as it is. Only zero or negative values, meaning
                    // full resistance, are lifted to 1.
                    if (__result > 0f) return;
                    __result = 1f;
                    Plugin.Log?.LogMessage("[AfflictionForce] " + ch.Name + " resists all status build-up - lifting the gate for '"
                                           + _identifier + "' so the downgrade can land.");
                }
                catch { }
            }
        }
    }
}
