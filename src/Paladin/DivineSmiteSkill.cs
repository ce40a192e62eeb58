/*
 * Builds the Divine Smite attack skill from Dispersion, then adds hit components gated on two
 * passives: a Burn status for Searing Smite, and extra impact plus a hamper status for Wrathful
 * Smite. Status prefabs are looked up by identifier while Init runs. A missing one is logged and
 * its component is skipped, so the skill still builds with fewer effects. Init returns null when
 * the base item was not built.
 */
using HarmonyLib;
using UnityEngine;
using SideLoader;
using SideLoader.Model;
using static Champions_of_Elatt.Plugin;

namespace Champions_of_Elatt.Paladin
{
    public class DivineSmiteSkill
    {
        public const int DivineSmiteID = -1999;

        private const int DispersionID = 8100510;
        public const float DamageMultiplier = 1.5f;
        public const float DamageMultiplierPerType = 0.75f;
        public const float ImpactMultiplier = 2f;
        public const float WrathfulImpactMultiplier = 4f;
        public const float WrathfulExtraImpact = 2f;
        public const string ScorchedIdentifier = "Burn";
        public const string HamperedDisplayName = "Hampered";
        /// <summary>
        /// Tried in order, and the first identifier that has a prefab wins.
        /// </summary>
        public static readonly string[] HamperedIdentifiers =
            new[] { "Hampered", "Hamper", "Snared", "Immobilized" };
        private static readonly Weapon.WeaponType DispersionGripWeaponType =
            Weapon.WeaponType.Mace_1H;

        /// <summary>
        /// Builds the smite from the Dispersion skill. Every hit deals the weapon's damage times
        /// DamageMultiplier with ImpactMultiplier impact; Searing Smite adds the scorch and
        /// Wrathful Smite the extra impact and the hamper, each only when the caster knows it.
        /// </summary>
        public static Skill Init()
        {
            var item = new SL_AttackSkill
            {
                Name = "Divine Smite",
                Description = "Channel divine radiance through your weapon and strike with " + DamageMultiplier + "x weapon damage and " + ImpactMultiplier + "x impact. Searing Smite and Wrathful Smite empower it further.",
                Target_ItemID = DispersionID,
                New_ItemID = DivineSmiteID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Divine Smite",
                EffectBehaviour = EditBehaviours.Override,
                CastSheatheRequired = 2,

                EffectTransforms = new SL_EffectTransform[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "HitEffects",
                        Effects = new SL_Effect[]
                        {
                            new SL_WeaponDamage
                            {
                                // Every hit multiplies the held weapon's damage by 1.5 and its
                                // impact by 2, whether or not either passive is known.
                                WeaponDamageMult = DamageMultiplier,
                                WeaponKnockbackMult = ImpactMultiplier,
                            },
                        }
                    }
                }
            };
            item.ApplyTemplate();

            Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(DivineSmiteID) as Skill;
            if (skill == null)
            {
                Log?.LogError("[DivineSmite] Skill " + DivineSmiteID + " did not build.");
                // Returns before any gated component is added, so callers must check for null.
                return null;
            }

            Transform activation = TinyHelper.TinyGameObjectManager.GetOrMake(skill.transform, "ActivationEffects", true, false);
            // Shows the smite VFX when the skill activates.
            activation.gameObject.AddComponent<DivineSmiteVFXEffect>();
            // The smite always swings with the one-handed mace animation, whatever is held.
            activation.gameObject.AddComponent<CustomGrip.WeaponSkillAnimationSelector>().WeaponType = DispersionGripWeaponType;

            Transform hit = TinyHelper.TinyGameObjectManager.GetOrMake(skill.transform, "HitEffects", true, false);
            // Shows the enemy-side VFX on each hit.
            hit.gameObject.AddComponent<DivineSmiteEnemyVFXEffect>();

            StatusEffect scorch = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(ScorchedIdentifier);
            if (scorch != null)
            {
                var searing = hit.gameObject.AddComponent<SkillGatedAddStatusEffect>();
                searing.Status = scorch;
                // A chance of 100 so that the burn always applies when the Searing Smite passive
                // gate passes.
                searing.BaseChancesToContract = 100;
                searing.RequiredSkillID = SearingSmitePassive.SearingSmiteID;
            }
            else
            {
                Log?.LogMessage("[DivineSmite] '" + ScorchedIdentifier + "' is not a status - Searing Smite adds no scorch.");
            }

            // The wrathful hit carries no damage of its own; its impact tops the base hit up to
            // WrathfulImpactMultiplier and adds WrathfulExtraImpact.
            var wrathful = hit.gameObject.AddComponent<SkillGatedWeaponDamage>();
            wrathful.WeaponDamageMult = 0f;
            // 4 - 2 + 2 = 4, so a Wrathful hit adds 4x impact on top of the base 2x, for 6x in
            // all: the base topped up to 4x, plus 2 extra.
            wrathful.WeaponKnockbackMult = WrathfulImpactMultiplier - ImpactMultiplier + WrathfulExtraImpact;
            wrathful.RequiredSkillID = WrathfulSmitePassive.WrathfulSmiteID;

            // The hamper status is named differently across game versions; the first that exists
            // is used.
            StatusEffect hamper = null;
            // When no identifier matches, hamper is left null by the last attempt and the else
            // branch logs the message.
            foreach (string identifier in HamperedIdentifiers)
            {
                hamper = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(identifier);
                if (hamper != null) break;
            }
            if (hamper != null)
            {
                var cripple = hit.gameObject.AddComponent<SkillGatedAddStatusEffect>();
                cripple.Status = hamper;
                cripple.BaseChancesToContract = 100;
                // Gated on the same Wrathful Smite ID as the extra impact, so both apply or
                // neither does.
                cripple.RequiredSkillID = WrathfulSmitePassive.WrathfulSmiteID;
            }
            else
            {
                Log?.LogMessage("[DivineSmite] No " + HamperedDisplayName + " status found - Wrathful Smite adds impact only.");
            }

            return skill;
        }
    }
}
