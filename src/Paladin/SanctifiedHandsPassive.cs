/*
 * Registers a passive named Sanctified Hands that cannot be activated, by cloning a shared passive
 * template. Once ApplyTemplate has created the prefab, Init returns it from the resource manager.
 */
using SideLoader;

namespace Champions_of_Elatt.Paladin
{
    public class SanctifiedHandsPassive
    {
        public const int SanctifiedHandsID = -1913;
        /// <summary>
        /// Shared template that other passives also clone; SanctifiedHandsID keeps this copy
        /// distinct.
        /// </summary>
        private const int PassiveTemplateID = 8205280;

        public static Skill Init()
        {
            // The description pieces join into "increasing its cooldown to 140s, restoring 60%
            // missing health, 20% missing stamina, and curing disease."
            var item = new SL_Skill
            {
                Name = "Sanctified Hands",
                Description = "Through deeper devotion, your Lay on Hands becomes a " +
                    "miracle of greater sanctity, increasing its cooldown to 140" +
                    "s, restoring 60% missing " +
                    "health, 20% missing " +
                    "stamina, and curing disease.",
                Target_ItemID = PassiveTemplateID,
                New_ItemID = SanctifiedHandsID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Sanctified Hands",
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

            item.ApplyTemplate();
            // The lookup has to follow ApplyTemplate, and the as cast gives null rather than an
            // exception if the prefab is not a Skill.
            return ResourcesPrefabManager.Instance.GetItemPrefab(SanctifiedHandsID) as Skill;
        }
    }
}
