/*
 * Builds a castable Divine Sense skill, cloned from Reveal Soul, that on each cast may spawn one
 * item near the caster and applies the "Divine Sense" status. Init first builds that status
 * through DivineSenseStatusEffect.MakeBuff, then authors the skill from the template. It finally
 * attaches sound and VFX components to the skill prefab's ActivationEffects child and returns the
 * prefab.
 */
using UnityEngine;
using SideLoader;
using TinyHelper;
using static Champions_of_Elatt.Plugin;

namespace Champions_of_Elatt.Paladin
{
    public class DivineSenseSkill
    {
        // ID -1994 (AuraOfProtection is -1993, LayOnHands -1992, DivineSmite -1999); 8200010 = Reveal Soul.
        public const int DivineSenseID = -1994;
        private const int RevealSoulID = 8200010;
        /// <summary>
        /// Item ID used as the summon prefab below.
        /// </summary>
        private const string SoulItemID = "8000000";

        /// <summary>
        /// Radius of the soul-spot proximity check that gates the summon.
        /// </summary>
        private const float SoulSpotSearchRadius = 20f;
        public static Skill Init()
        {
            // Must run before the skill is authored, because ExtraEffects adds "Divine Sense" by
            // name.
            DivineSenseStatusEffect.MakeBuff();

            var skill = new SL_Skill
            {
                Name = "Divine Sense",
                Description = "Focus your spirit and pierce the veil. Detect nearby phantasmal beings, gaining +5% ethereal resistance and +5% ethereal damage.",
                Target_ItemID = RevealSoulID,
                New_ItemID = DivineSenseID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Divine Sense",
                EffectBehaviour = EditBehaviours.Overwrite,
                CastType = Character.SpellCastType.Spell,
                CastModifier = Character.SpellCastModifier.Immobilized,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                CastSheatheRequired = 0,
                Cooldown = 120,
                StaminaCost = 0,
                ManaCost = 15,
                DurabilityCost = 0,
                DurabilityCostPercent = 0,
                EffectTransforms = new[]
                {
                    new SL_EffectTransform
                    {
                        // The summon in this transform fires only when the proximity condition
                        // finds a soul spot within 20 units. Otherwise nothing is spawned.
                        TransformName = "Effects",
                        Effects = new SL_Effect[]
                        {
                            new SL_Summon
                            {
                                // One item is placed as a world scene item at a random point
                                // between 0 and 20 units around the caster.
                                Prefab = SoulItemID,
                                SummonPrefabType = SL_Summon.PrefabTypes.Item,
                                BufferSize = 1,
                                LimitOfOne = false,
                                SummonMode = Summon.InstantiationManagement.WorldSceneItem,
                                PositionType = Summon.SummonPositionTypes.RandomAroundCaster,
                                MinDistance = 0,
                                MaxDistance = 20,
                                SameDirectionAsSummoner = false,
                                SummonLocalForward = Vector3.zero,
                                IgnoreOnDestroy = false
                            }
                        },
                        EffectConditions = new SL_EffectCondition[]
                        {
                            new SL_ProximitySoulSpotCondition
                            {
                                Distance = SoulSpotSearchRadius
                            }
                        }
                    },
                    new SL_EffectTransform
                    {
                        TransformName = "ExtraEffects",
                        Effects = new SL_Effect[]
                        {
                            new SL_AddStatusEffect
                            {
                                // This transform has no condition, so the status is applied on
                                // every cast, whether or not a soul spot is near.
                                StatusEffect = "Divine Sense",
                                ChanceToContract = 100
                            }
                        }
                    }
                }
            };
            skill.ApplyTemplate();

            // Read back as a Skill after ApplyTemplate. The components below are added to this
            // prefab, so copies made from it carry them.
            var item = ResourcesPrefabManager.Instance.GetItemPrefab(DivineSenseID) as Skill;
            var soundSource = TinyGameObjectManager.GetOrMake(item.transform, "ActivationEffects", true);
            // DivineSenseSoundEffect and DivineSenseVFXEffect are both attached under the
            // ActivationEffects child.
            soundSource.gameObject.AddComponent<DivineSenseSoundEffect>();
            var vfxSource = TinyGameObjectManager.GetOrMake(item.transform, "ActivationEffects", true);
            vfxSource.gameObject.AddComponent<DivineSenseVFXEffect>();
            return item;
        }

    }

}
