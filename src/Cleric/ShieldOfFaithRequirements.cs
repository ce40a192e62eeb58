/*
 * Blocks casting of the Shield of Faith skill unless its owner holds one of a fixed list of boons.
 * A Harmony postfix on Skill.HasAllRequirements leaves every other skill's answer alone, and turns
 * a true result for Shield of Faith into false when Met finds no qualifying status. Only
 * activation attempts call Explain, which shows the refusal notice at most once every two seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>Shield of Faith needs an active boon or buff before it can be cast.</summary>
    public static class ShieldOfFaithRequirements
    {
        public const string NoBoonMessage = "Requires active boon/buff";
        private const float MessageCooldownSeconds = 2f;

        /// <summary>
        /// Shared by all characters, so the throttle is global. Starting at zero, it lets any
        /// refusal after the first two seconds of play show.
        /// </summary>
        private static float _lastMessage;

        /// <summary>The boons that satisfy the requirement, plain and amplified.</summary>
        public static readonly HashSet<string> Qualifying = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Warm", "Warm Amplified",
            "Cool", "Cool Amplified",
            "Possessed", "Possessed Amplified",
            "Mist", "Mist Amplified",
            "Bless", "Bless Amplified",
            "Discipline", "Discipline Amplified",
            "Rage", "Rage Amplified",
            "Runic Protection", "Runic Protection Amplified",
            "Runic Lantern", "Runic Lantern Amplified",
        };

        /// <summary>
        /// True when any live status identifier is in Qualifying, ignoring case. A null manager, a
        /// null list or any exception counts as not met.
        /// </summary>
        public static bool Met(Character caster)
        {
            if (caster == null || caster.StatusEffectMngr == null)
                return false;
            try
            {
                List<StatusEffect> held = caster.StatusEffectMngr.Statuses;
                if (held == null) return false;
                for (int i = 0; i < held.Count; i++)
                {
                    StatusEffect statusEffect = held[i];
                    if (statusEffect == null
                        || string.IsNullOrEmpty(statusEffect.IdentifierName)) continue;
                    if (!Qualifying.Contains(statusEffect.IdentifierName)) continue;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        internal static void Explain(Character caster)
        {
            if (caster == null) return;

            float now = Time.realtimeSinceStartup;
            // Refusals inside the cooldown skip both the notice and the log line.
            if (now - _lastMessage < MessageCooldownSeconds)
                return;

            _lastMessage = now;
            try
            {
                caster.CharacterUI?.ShowInfoNotification(NoBoonMessage);
            }
            catch
            {
            }

            Plugin.Log?.LogMessage("[ShieldOfFaith] Refused: no qualifying boon active.");
        }
    }

    /// <summary>Gates only the hosted Shield of Faith skill.</summary>
    [HarmonyPatch(typeof(Skill), "HasAllRequirements")]
    public static class ShieldOfFaithRequirementPatch
    {
        private const int ShieldOfFaithItemID = ShieldOfFaithSkill.ShieldOfFaithID;

        private static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result)
        {
            // Other skills and checks that already failed are untouched, so this patch can only
            // add a refusal, never lift one.
            if (__instance == null || __instance.ItemID != ShieldOfFaithItemID)
                return;
            if (!__result)
                return;

            Character caster = __instance.OwnerCharacter;
            if (caster == null)
                return;

            if (ShieldOfFaithRequirements.Met(caster))
                return;

            __result = false;
            // Requirement checks made without an activation attempt stay silent.
            if (_tryingToActivate)
                ShieldOfFaithRequirements.Explain(caster);
        }
    }
}
