/*
 * Defines a passive that cannot be activated. It clones a shared passive template through
 * SideLoader and gives it a name, a description and zero costs. It then registers the result under
 * SacredWeaponID and returns that prefab.
 */
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Paladin
{
    public class SacredWeaponSkill
    {
        public const int SacredWeaponID = -1995;
        /// <summary>
        /// Same template ID as the other passive classes; only New_ItemID keeps the clones apart.
        /// </summary>
        private const int PassiveTemplateID = 8205280;

        public static Skill Init()
        {
            var item = new SL_Skill
            {
                Name = "Sacred Weapon",
                Description = "Whenever you cast a weapon infusion, the Wind of Fury " +
                    "carries its elemental force outward, empowering nearby allies with " +
                    "the same effect. The Inside Wind steadies your spirit, doubling the " +
                    "duration of your own infusion.",
                Target_ItemID = PassiveTemplateID,
                New_ItemID = SacredWeaponID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Sacred Weapon",
                EffectBehaviour = EditBehaviours.ReplaceAll,
                IsUsable = false,
                CastType = Character.SpellCastType.None,
                CastModifier = Character.SpellCastModifier.Normal,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                Cooldown = 0,
                StaminaCost = 0f,
                ManaCost = 0f,
            };

            // ApplyTemplate has to run first, because until then the lookup below finds no prefab
            // under SacredWeaponID.
            item.ApplyTemplate();
            return ResourcesPrefabManager.Instance.GetItemPrefab(SacredWeaponID) as Skill;
        }
    }
}
