using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// Proof that a character cast a boon skill: each cast is noted, and Shared Guidance consumes
    /// the note when the boon that skill gives appears, so a boon from a potion or an item leaves
    /// no proof and does not fire.
    /// </summary>
    public static class BoonSkillWatch
    {
        /// <summary>How long after the cast the boon may still appear.</summary>
        public const float ProofSeconds = 6f;

        private static readonly Dictionary<string, float> _casts = new Dictionary<string, float>();

        private static string Key(Character character, int skillID) => character.UID.ToString() + "|" + skillID;

        public static void NoteCast(Character character, int skillID)
        {
            if (character == null) return;
            _casts[Key(character, skillID)] = Time.time;
        }

        /// <summary>True, once, when the character cast the skill within ProofSeconds.</summary>
        public static bool ConsumeProof(Character character, int skillID)
        {
            if (character == null) return false;
            string key = Key(character, skillID);
            if (!_casts.TryGetValue(key, out float at)) return false;
            _casts.Remove(key);
            return Time.time - at <= ProofSeconds;
        }

        [HarmonyPatch(typeof(Skill), "StartEffectsCast")]
        public static class CastPatch
        {
            private static void Postfix(Skill __instance)
            {
                if (__instance == null || __instance.OwnerCharacter == null) return;
                NoteCast(__instance.OwnerCharacter, __instance.ItemID);
            }
        }
    }
}
