/*
 * Registers the Wrathful Smite passive, which cannot be activated, by cloning a shared passive
 * template with zero costs. Init returns the new prefab after ApplyTemplate has created it.
 */
using SideLoader;

namespace Champions_of_Elatt.Paladin
{
    public class WrathfulSmitePassive
    {
        public const int WrathfulSmiteID = -1998;
        /// <summary>
        /// The other passives clone this same template ID; WrathfulSmiteID keeps this copy apart
        /// from theirs.
        /// </summary>
        private const int PassiveTemplateID = 8205280;

        public static Skill Init()
        {
            var item = new SL_Skill
            {
                Name = "Wrathful Smite",
                Description = "Empower your smite with crushing divine fury," +
                    " doubling its impact and crippling foes.",
                Target_ItemID = PassiveTemplateID,
                New_ItemID = WrathfulSmiteID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Wrathful Smite",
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

            // The lookup below only finds WrathfulSmiteID after this call, and the as cast gives
            // null if the prefab is not a Skill.
            item.ApplyTemplate();
            return ResourcesPrefabManager.Instance.GetItemPrefab(WrathfulSmiteID) as Skill;
        }
    }
}
