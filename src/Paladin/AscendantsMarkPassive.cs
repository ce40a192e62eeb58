/*
 * Builds a non-usable passive skill, cloned from a fixed template item, whose passive effect
 * lowers MaxHealth by a flat 10, and grants it to characters. Init must run first so that the item
 * exists under AscendantsMarkID. IsMarked reads the character's skill knowledge for that ID, and
 * Apply uses it so the reward is not granted twice.
 */
using TinyHelper;
using UnityEngine;
using SideLoader;
using HarmonyLib;
using static SideLoader.SL_PlayVFX;
using static TinyHelper.TinyGameObjectManager;
using static Champions_of_Elatt.Plugin;

namespace Champions_of_Elatt.Paladin
{
    public class AscendantsMarkPassive
    {
        /// <summary>
        /// Negative ID used as New_ItemID for the cloned skill and as the lookup key in IsMarked
        /// and Apply.
        /// </summary>
        public const int AscendantsMarkID = -1911;
        /// <summary>
        /// This is a flat amount rather than a percentage, because the stat effect below sets
        /// IsModifier to false.
        /// </summary>
        public const int MaxHealthPenalty = -10;

        private const int PassiveTemplateID = 8205280;

        /// <summary>
        /// Build the Ascendant's Mark passive.
        /// </summary>
        public static Skill Init()
        {
            var passive = new SL_Skill
            {
                Name = "Ascendant's Mark",
                Description = "The ritual has branded you with the cost of ascension. A small part of your vitality is gone forever.",
                Target_ItemID = PassiveTemplateID,
                New_ItemID = AscendantsMarkID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Ascendants Mark",
                EffectBehaviour = EditBehaviours.Overwrite,
                IsUsable = false,
                CastType = Character.SpellCastType.None,
                CastModifier = Character.SpellCastModifier.Immobilized,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                Cooldown = 0,
                StaminaCost = 0,
                ManaCost = 0,
                EffectTransforms = new[]
                {
                    new SL_EffectTransform
                    {
                        TransformName = "Passive",
                        Effects = new SL_Effect[]
                        {
                            new SL_AffectStat
                            {
                                Stat_Tag = "MaxHealth",
                                AffectQuantity = MaxHealthPenalty,
                                IsModifier = false,
                            }
                        }
                    }
                }
            };
            // ApplyTemplate registers the clone under New_ItemID, and the lookup below confirms
            // the item exists before it is returned.
            passive.ApplyTemplate();

            var skill = ResourcesPrefabManager.Instance.GetItemPrefab(AscendantsMarkID) as Skill;
            if (skill == null)
            {
                Plugin.Log?.LogError($"[Rites] Ascendant's Mark ({AscendantsMarkID}) did not build.");
                // Callers get null when the item was not built, so they must check the result
                // before using it.
                return null;
            }

            Plugin.Log?.LogMessage($"[Rites] Ascendant's Mark registered ({MaxHealthPenalty} max health).");
            return skill;
        }

        public static bool IsMarked(Character character)
        {
            // Each null-conditional step collapses to null, so a null character, inventory or
            // knowledge makes IsMarked return false instead of throwing.
            var knowledge = character?.Inventory?.SkillKnowledge;
            return knowledge != null && knowledge.IsItemLearned(AscendantsMarkID);
        }

        /// <summary>
        /// Brand the character with the mark. Idempotent - if they already
        /// carry the mark I do nothing.
        /// </summary>
        public static void Apply(Character character)
        {
            if (character == null || character.Inventory == null)
                return;

            if (IsMarked(character))
            {
                Plugin.Log?.LogMessage($"[Rites] Already marked - not applying Ascendant's Mark again.");
                return;
            }

            // Reached only for a character with an inventory who does not already know the skill.
            character.Inventory.ReceiveSkillReward(AscendantsMarkID);
            Plugin.Log?.LogMessage($"[Rites] Ascendant's Mark applied to {character.Name}.");
        }
    }
}
