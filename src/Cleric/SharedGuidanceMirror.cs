using System;
using BepInEx;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    // Mirrors a boon to allies through the caster's own Guide of Winds skill:
    // its 'BlockEffects_GuideOfWindsMirror' payload is pointed at the boon's
    // status and then synchronized, so every client applies it.
    public static class SharedGuidanceMirror
    {
        const int GuideOfWindsItemID = BlessedSkill.BlessedID;

        // Returns false when the player holds no such skill, so the caller can
        // fall back to the relay.
        public static bool Fire(Character caster, string statusIdentifier)
        {
            if (caster == null || string.IsNullOrEmpty(statusIdentifier)) return false;

            try
            {
                Skill skill = FindSkill(caster);
                if (skill == null)
                {
                    Plugin.Log?.LogMessage("[SharedGuidance] " + caster.Name
                        + " has no copy of Guide of Winds to fire the mirror through - falling back to the relay.");
                    return false;
                }

                // Found BY NAME under the skill.
                var transform = skill.transform.Find(BlessedSkill.MirrorTransformName);

                if (transform == null)
                {
                    Plugin.Log?.LogWarning("[SharedGuidance] '" + BlessedSkill.MirrorTransformName + "' is missing from the skill - the mirror cannot be delivered. Was the transform renamed? Its name must still contain \"Block\".");
                    return false;
                }

                var prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(statusIdentifier);
                if (prefab == null)
                {
                    Plugin.Log?.LogWarning("[SharedGuidance] '" + statusIdentifier + "' is not a status prefab name - nothing to mirror.");
                    return false;
                }

                // Every AddStatusEffect in the payload is pointed at the status.
                int pointed = 0;
                foreach (var add in transform.GetComponentsInChildren<AddStatusEffect>(true))
                {
                    if (add == null) continue;
                    // This changes the learned skill's own components, so the last status pointed
                    // at stays set until the next Fire.
                    add.Status = prefab;
                    pointed++;
                }

                if (pointed == 0)
                {
                    Plugin.Log?.LogWarning("[SharedGuidance] The mirror payload has no AddStatusEffect to point at '" + statusIdentifier + "'.");
                    return false;
                }

                // Sends only the Block category, which is why the payload transform must be a
                // Block effect.
                skill.SynchronizeEffects(EffectSynchronizer.EffectCategories.Block, caster);

                Plugin.Log?.LogMessage("[SharedGuidance] Mirror fired through the skill's own effect path"
                    + " carrying '" + statusIdentifier + "' - every client applies it to its own allies.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[SharedGuidance] The mirror payload would not fire ("
                    + e.Message + ") - falling back to the relay.");
                return false;
            }
        }

        // The caster's own learned Guide of Winds, found by item id.
        static Skill FindSkill(Character caster)
        {
            // Null when the character has no inventory or skill knowledge, which Fire reports as
            // no such skill.
            if (caster.Inventory == null || caster.Inventory.SkillKnowledge == null) return null;

            foreach (Item item in caster.Inventory.SkillKnowledge.GetLearnedItems())
            {
                if (!(item is Skill skill)) continue;
                if (skill.ItemID != GuideOfWindsItemID) continue;
                return skill;
            }

            return null;
        }

    }
}
