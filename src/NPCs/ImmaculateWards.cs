/*
 * Builds three permanent status effects for the Immaculate enemies and puts them on a character
 * when it appears. Init must run first: through Make it registers each status as a clone of an
 * existing one, carrying this mod's stat effects. Apply filters by body key through IsWearer, then
 * hands a coroutine to the quest director. That coroutine waits up to ten seconds for the
 * character's status manager and stats, then adds each ward by identifier. Give looks each status
 * up by identifier, so a ward Init never registered is logged and counted as not applied.
 */
using System.Collections;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    // Permanent wards on the Immaculates: impact resistance, impact damage and five elemental resistances.
    // Each is a status of its own, cloned from an existing one and applied when the NPC appears.
    public static class ImmaculateWards
    {
        /// <summary>
        /// Flat amounts, not multipliers: every SL_AffectStat built from these sets IsModifier
        /// false. The int casts in Init turn 25f into the text "+25%".
        /// </summary>
        public const float ImpactResistance = 25f;
        public const float ImpactBonus      = 20f;
        public const float ElementalResistance = 20f;

        /// <summary>
        /// Stat tags. Init adds one resistance effect per entry and bundles all of them into a
        /// single status rather than one status per element.
        /// </summary>
        public static readonly string[] Elements =
        {
            "EtherealResistance", "DecayResistance", "ElectricResistance", "FrostResistance", "FireResistance"
        };

        // Body keys that start with one of these get the wards.
        public static readonly string[] Wearers =
        {
            "EliteImmaculate", "ImmaculateMace", "ImmaculateSword"
        };

        /// <summary>
        /// Passed as the lifespan of every ward in Make; the class comment treats the wards as
        /// permanent.
        /// </summary>
        const float Forever = -1f;

        /// <summary>
        /// The existing status every ward is cloned from; see the note in Make about its tags.
        /// </summary>
        const string CloneSourceIdentifier = "Defense Bonus";
        /// <summary>
        /// Init registers under these identifiers and Give looks them up by the same ones, so the
        /// two uses must match.
        /// </summary>
        public const string ImpactResistanceIdentifier = "ElattImmaculateImpactWard";
        public const string ImpactBonusIdentifier      = "ElattImmaculateImpactUp";
        public const string ElementalIdentifier        = "ElattImmaculateElementalWard";

        public static void Init()
        {
            Make(ImpactResistanceIdentifier, "Impact Resistance Up",
                "+" + ((int)ImpactResistance) + "% Impact Resistance.",
                new SL_AffectStat { Stat_Tag = "ImpactResistance", AffectQuantity = ImpactResistance, IsModifier = false });

            Make(ImpactBonusIdentifier, "Impact Up",
                "+" + ((int)ImpactBonus) + "% Impact damage.",
                new SL_AffectStat { Stat_Tag = "Impact", AffectQuantity = ImpactBonus, IsModifier = false });

            // One effect per entry in Elements. The description text below names the elements by
            // hand, so it does not follow changes to that array.
            var elemental = new System.Collections.Generic.List<SL_Effect>();
            foreach (var element in Elements)
                elemental.Add(new SL_AffectStat { Stat_Tag = element, AffectQuantity = ElementalResistance, IsModifier = false });

            Make(ElementalIdentifier, "Elemental Resistance",
                "+" + ((int)ElementalResistance) + "% resistance to Ethereal, Decay, Lightning, Frost and Fire.",
                elemental.ToArray());
        }

        /// <summary>
        /// Registers one status template. Its effects sit under a child transform named "Effects",
        /// and ApplyTemplate hands the definition to SideLoader.
        /// </summary>
        static void Make(string identifier, string name, string description, params SL_Effect[] effects)
        {
            new SL_StatusEffect
            {
                Name = name,
                Description = description,

                // Cloned from an existing status so the new one carries its tags; without them InheritedTags is null.
                TargetStatusIdentifier = CloneSourceIdentifier,

                StatusIdentifier = identifier,
                Lifespan         = Forever,

                // Shown as a status in the HUD.
                DisplayedInHUD = true,
                IsHidden       = false,

                // Replace rather than stack, so the status carries exactly these numbers and no more.
                EffectBehaviour = EditBehaviours.Destroy,

                Effects = new[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Effects",
                        Effects       = effects
                    }
                }
            }.ApplyTemplate();
        }

        /// <summary>
        /// Case-insensitive prefix match, so "ImmaculateSword_2" and "immaculatemace" both count.
        /// Null or empty keys are never wearers.
        /// </summary>
        public static bool IsWearer(string bodyKey)
        {
            if (string.IsNullOrEmpty(bodyKey)) return false;

            foreach (var prefix in Wearers)
                if (bodyKey.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        // Called when the NPC appears. Only the wearers get the wards.
        public static void Apply(Character character, string bodyKey)
        {
            // A null character or a body key outside Wearers returns at once, before any coroutine
            // starts.
            if (character == null || !IsWearer(bodyKey)) return;

            // The wait runs as a coroutine rather than blocking, because the character's manager
            // and stats may not be set yet when it appears.
            Quests.QuestDirector.Run(ApplyWhenReady(character, bodyKey));
        }

        static IEnumerator ApplyWhenReady(Character character, string bodyKey)
        {
            const float timeoutSeconds = 10f;
            // Real time rather than game time, so a paused or slowed game still counts toward the
            // ten-second limit.
            var start = Time.realtimeSinceStartup;

            while (Time.realtimeSinceStartup - start < timeoutSeconds)
            {
                // The character can be destroyed while the coroutine waits; Unity's null check
                // then ends the routine quietly.
                if (character == null) yield break;

                if (character.StatusEffectMngr != null && character.Stats != null) break;

                yield return null;
            }

            // Checked again because the loop also ends on timeout, and that case falls through to
            // the warning below.
            if (character == null) yield break;

            if (character.StatusEffectMngr == null || character.Stats == null)
            {
                Plugin.Log?.LogWarning("[Immaculate] " + bodyKey + " never finished waking after " + timeoutSeconds + "s "
                    + "(manager=" + (character.StatusEffectMngr != null) + ", stats=" + (character.Stats != null) + ") - no wards applied.");
                yield break;
            }

            // Each Give returns 1 or 0, so the log reads, for example, "2 of 3" when one status is
            // missing.
            var given = 0;
            given += Give(character, ImpactResistanceIdentifier);
            given += Give(character, ImpactBonusIdentifier);
            given += Give(character, ElementalIdentifier);

            Plugin.Log?.LogMessage("[Immaculate] " + bodyKey + ": " + given + " of 3 ward(s) applied.");
        }

        static int Give(Character character, string identifier)
        {
            try
            {
                var prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
                if (prefab == null)
                {
                    Plugin.Log?.LogWarning("[Immaculate] Status '" + identifier + "' does not exist - Init did not run, "
                        + "or its template was refused.");
                    return 0;
                }

                // Only a warning: the status is still added, and anything the game throws lands in
                // the catch below.
                if (prefab.InheritedTags == null)
                {
                    Plugin.Log?.LogWarning("[Immaculate] '" + identifier + "' has NULL InheritedTags - the game will throw "
                        + "on it. The clone source did not carry any.");
                }

                // Added by identifier, not by the prefab fetched above.
                character.StatusEffectMngr.AddStatusEffect(identifier);
                return 1;
            }
            catch (System.Exception e)
            {
                // Any failure counts as 0 and does not stop the remaining wards.
                Plugin.Log?.LogMessage("[Immaculate] Could not apply '" + identifier + "': " + e.Message);
                return 0;
            }
        }
    }
}
