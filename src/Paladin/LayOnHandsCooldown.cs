using BepInEx.Logging;
using HarmonyLib;
using System;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Paladin;

/// <summary>
/// Sets the cooldown of Lay on Hands when it is cast, depending on 
/// whether its caster knows Sanctified Hands.
/// </summary>
public static class LayOnHandsCooldown
{
    /// <summary>
    /// Harmony patch on the skill's effect cast.
    /// </summary>
    [HarmonyPatch (typeof (Skill), "StartEffectsCast")]
    public static class CastPatch
    {
        /// <summary>
        /// Sets the cooldown of Lay on Hands and logs the change. 
        /// Logs exceptions and silently proceeds.
        /// </summary>
        /// <param name="__instance"> 
        /// The skill being cast.
        /// </param>
        static void Prefix(Skill __instance)
        {
            // Any exception below is logged and swallowed, so the original cast always proceeds
            // even when the cooldown cannot be set.
            try
            {
                if (__instance == null || __instance.ItemID != LayOnHandsSkill.LayOnHandsID)
                { return; }
                Character castBy = __instance.OwnerCharacter;
                if (castBy == null)
                { return; }

                // The cooldown is re-evaluated on every cast, so learning Sanctified Hands takes
                // effect at the next cast without rebuilding the skill.
                bool sanctifiedHands = SkillRequirements.SafeHasSkillKnowledge(castBy, SanctifiedHandsPassive.SanctifiedHandsID);
                float desiredCooldown = (sanctifiedHands)? LayOnHandsSkill.SanctifiedCooldown : LayOnHandsSkill.BaseCooldown;
                // A tolerance of 0.01 seconds treats values like 60.0 and 60.0000001 as equal, so
                // an unchanged cooldown is neither rewritten nor logged again.
                if (Math.Abs(__instance.Cooldown - desiredCooldown) < .01f)
                { return; } // Eh, floating point and .Equals

                __instance.Cooldown = desiredCooldown;
                Plugin.Log?.LogMessage($"[LayOnHands] {castBy.Name} knows " + 
                    (sanctifiedHands ? 
                        "Sanctified Hands" : "the base skill only") + 
                        $" - cooldown set to {desiredCooldown}s.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError(
                    $"[LayOnHands] The cooldown could not be set and was contained: {ex}");
            }
        }
    }
}
