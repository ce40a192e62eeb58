/*
 * Registers the Searing Smite passive, which cannot be activated, by cloning a shared passive
 * template with zero costs. Init returns the new prefab once ApplyTemplate has created it.
 */
using SideLoader;

namespace Champions_of_Elatt.Paladin
{
    public class SearingSmitePassive
    {
        public const int SearingSmiteID = -1997;
        /// <summary>
        /// Same template ID that the other passives clone; SearingSmiteID is what keeps this copy
        /// separate.
        /// </summary>
        private const int PassiveTemplateID = 8205280;

        public static Skill Init()
        {
            var item = new SL_Skill
            {
                Name = "Searing Smite",
                Description = "Empower your smite with flame, branding foes with the scorched effect.",
                Target_ItemID = PassiveTemplateID,
                New_ItemID = SearingSmiteID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Searing Smite",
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

            // Must come before the lookup below, which reads the prefab that this call creates.
            item.ApplyTemplate();
            return ResourcesPrefabManager.Instance.GetItemPrefab(SearingSmiteID) as Skill;
        }
    }
}
