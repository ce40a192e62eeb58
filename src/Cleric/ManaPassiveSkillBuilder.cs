/*
 * Builds a passive skill that cannot be used by cloning a template skill item under a new ID, with
 * zero costs and no cast. It then fetches the resulting prefab and attaches a
 * ManaPassiveEmitEffect under the prefab's "Effects" child, telling the effect its own passive ID.
 * ApplyTemplate must run first, because the prefab lookup finds the item only by its new ID.
 */
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    internal static class ManaPassiveSkillBuilder
    {
        private const int TemplateSkillID = 8205280;

        public static void Make(int id, string name, string description)
        {
            SideLoader.SL_Skill sl = new SideLoader.SL_Skill
            {
                Name = name,
                Description = description,

                Target_ItemID = TemplateSkillID,
                New_ItemID = id,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = name,
                EffectBehaviour = SideLoader.EditBehaviours.Override,

                IsUsable = false,
                CastType = Character.SpellCastType.NONE,
                CastModifier = Character.SpellCastModifier.Immobilized,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,

                Cooldown = 0f,
                StaminaCost = 0f,
                ManaCost = 0f,
            };
            sl.ApplyTemplate();

            Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(id) as Skill;
            // If no Skill prefab exists under this ID, the emit effect is not attached and the
            // method returns quietly.
            if (skill != null)
            {
                ManaPassiveEmitEffect emit = TinyGameObjectManager.GetOrMake(skill.transform, "Effects", true, false).gameObject.AddComponent<ManaPassiveEmitEffect>();
                emit.PassiveID = id;
                emit.SyncType = Effect.SyncTypes.OwnerSync;
            }
        }
    }
}
