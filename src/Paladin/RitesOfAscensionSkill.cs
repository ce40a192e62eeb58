/*
 * Builds a ritual skill by cloning an existing skill template and attaching a
 * RitesOfAscensionEffect component to its ActivationEffects child. It then logs the names of every
 * spell cast type and a step count and duration summary taken from RitesOfAscensionRitual. If the
 * cloned prefab cannot be found, Init logs an error and returns null, and it neither attaches the
 * component nor writes those logs.
 */
using System;
using System.Linq;
using System.Text;
using SideLoader;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public class RitesOfAscensionSkill
    {
        public const int RitesOfAscensionID = -1910;

        private const int RevealSoulID = 8200010;

        public const bool LogAvailableAnimations = true;

        /// <summary>
        /// The cast type is built from a raw integer rather than a named enum member.
        /// </summary>
        public const Character.SpellCastType FirstAnimation = (Character.SpellCastType)15;

        public static Skill Init()
        {
            var item = new SL_Skill
            {
                Name = "Rites of Ascension",
                Description = "Perform the rite Elatt's relic hunters died for. A long and "
                    + "perilous summoning that draws the Scourge out of hiding.",
                Target_ItemID = RevealSoulID,
                New_ItemID = RitesOfAscensionID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Rites of Ascension",
                EffectBehaviour = EditBehaviours.ReplaceAll,

                CastType = FirstAnimation,
                CastModifier = Character.SpellCastModifier.Normal,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                CastSheatheRequired = 0,

                Cooldown = 0,
                StaminaCost = 0f,
                ManaCost = 0f,
                DurabilityCost = 0f,
                DurabilityCostPercent = 0f
            };
            item.ApplyTemplate();

            // This lookup has to follow ApplyTemplate, which creates the prefab under
            // RitesOfAscensionID.
            Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(RitesOfAscensionID) as Skill;
            if (skill == null)
            {
                Plugin.Log?.LogError("[Rites] Skill " + RitesOfAscensionID + " did not build.");
                return null;
            }

            // Finds or creates the ActivationEffects child, so the ritual component lives among
            // the skill's activation effects.
            Transform effects = TinyGameObjectManager.GetOrMake(skill.transform, "ActivationEffects", true, false);
            effects.gameObject.AddComponent<RitesOfAscensionEffect>();

            LogAnimations();

            Plugin.Log?.LogMessage("[Rites] Registered. Ritual is " + RitesOfAscensionSummary());
            return skill;
        }

        private static string RitesOfAscensionSummary()
        {
            // For example, three steps lasting 12.5 seconds in all give "3 step(s), 12.5s total.",
            // with the duration rounded to one decimal.
            return RitesOfAscensionRitual.Steps.Length + " step(s), "
                + RitesOfAscensionRitual.TotalDuration.ToString("0.0") + "s total.";
        }

        private static void LogAnimations()
        {
            // Any error while listing is logged and swallowed, so Init still goes on to log the
            // summary and return the skill.
            try
            {
                string[] names = Enum.GetNames(typeof(Character.SpellCastType));
                // Sorting ignores case, so the list reads alphabetically whatever the
                // capitalisation.
                Array.Sort(names, StringComparer.OrdinalIgnoreCase);

                Plugin.Log?.LogMessage("[Rites] Every animation available to the ritual (" + names.Length + "):");
                StringBuilder line = new StringBuilder("[Rites]   ");
                foreach (string name in names)
                {
                    // The length check comes before appending, so a printed line can run past 100
                    // characters by one name before it is flushed.
                    if (line.Length > 100)
                    {
                        Plugin.Log?.LogMessage(line.ToString());
                        line = new StringBuilder("[Rites]   ");
                    }
                    line.Append(name).Append("  ");
                }
                // The prefix alone is 10 characters long, so this prints only when at least one
                // name is still waiting.
                if (line.Length > 10)
                    Plugin.Log?.LogMessage(line.ToString());
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Rites] Could not list animations: " + e.Message);
            }
        }
    }
}
