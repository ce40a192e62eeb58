/*
 * Builds the Sanctuary passive by cloning a template skill under a new ID, with no cast or costs.
 * Its "Passive" effect transform lowers two detection stats, and Init returns the resulting
 * prefab.
 */
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public class SanctuarySkill
    {
        public const int SanctuaryID = -1981;

        private const int PassiveTemplateID = 8205280;

        /// <summary>
        /// Applied as a modifier to both Detectability and VisualDetectability. The description's
        /// 15% figure is written by hand, so it must be changed together with this value.
        /// </summary>
        private const float StealthPercent = -15f;

        public static Skill Init()
        {
            SideLoader.SL_Skill sl = new SideLoader.SL_Skill
            {
                Name = "Sanctuary",
                Description = "The Light shields you from unwanted attention. Your presence softens and foes are 15% less likely to detect you.",
                Target_ItemID = PassiveTemplateID,
                New_ItemID = SanctuaryID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Sanctuary",
                EffectBehaviour = SideLoader.EditBehaviours.Override,

                IsUsable = false,
                CastType = Character.SpellCastType.NONE,
                CastModifier = Character.SpellCastModifier.Immobilized,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,

                Cooldown = 0f,
                StaminaCost = 0f,
                ManaCost = 0f,

                EffectTransforms = new SideLoader.SL_EffectTransform[]
                {
                    new SideLoader.SL_EffectTransform()
                    {
                        TransformName = "Passive",
                        Effects = new SideLoader.SL_Effect[]
                        {
                            new SideLoader.SL_AffectStat()
                            {
                                Stat_Tag = "Detectability",
                                AffectQuantity = StealthPercent,
                                IsModifier = true
                            },
                            new SideLoader.SL_AffectStat()
                            {
                                Stat_Tag = "VisualDetectability",
                                AffectQuantity = StealthPercent,
                                IsModifier = true
                            },
                        },
                    },
                },
            };
            // The prefab is looked up by SanctuaryID only after this call. The cast to Skill
            // yields null if the item found is not a Skill.
            sl.ApplyTemplate();

            return ResourcesPrefabManager.Instance.GetItemPrefab(SanctuaryID) as Skill;
        }
    }
}
