/*
 * Builds Lay on Hands from Spark as a castable spell whose template carries an empty Effects
 * transform. The healing lives in a LayOnHandsHealEffect component attached afterwards, alongside
 * sound and VFX components. FindNearbyAlly picks a character on the caster's side within a given
 * range. The heal and cooldown constants are public so that other code can read them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SideLoader;
using TinyHelper;
using static Champions_of_Elatt.Plugin;

namespace Champions_of_Elatt.Paladin
{
    public class LayOnHandsSkill
    {
        public const int LayOnHandsID = -1992;

        public const float HealMissingHealthPct = 0.6f;
        public const float HealMissingStaminaPct = 0.2f;

        public const float BaseHealthRestore = 10f;
        public const float BaseStaminaRestore = 10f;

        public const float BaseCooldown = 60f;

        public const float SanctifiedCooldown = 140f;
        private const int SparkID = 8200040;

        public static Skill Init()
        {
            var skill = new SL_Skill
            {
                Name = "Lay on Hands",
                Description = "Restore " + BaseHealthRestore + " health and stamina and reduce the potency of bleed and poison effects. If an ally is within reach, the blessing flows to them instead.",
                Target_ItemID = SparkID,
                New_ItemID = LayOnHandsID,
                SLPackName = Plugin.ModFolderName,
                SubfolderName = "Lay on Hands",
                EffectBehaviour = EditBehaviours.Overwrite,
                CastType = Character.SpellCastType.Spell,
                CastModifier = Character.SpellCastModifier.Immobilized,
                CastLocomotionEnabled = false,
                MobileCastMovementMult = -1f,
                CastSheatheRequired = 1,
                Cooldown = BaseCooldown,
                StaminaCost = 0,
                ManaCost = 20,
                DurabilityCost = 0,
                DurabilityCostPercent = 0,
                EffectTransforms = new[]
                {
                    new SL_EffectTransform
                    {
                        // Left empty so that the template creates the Effects child with no
                        // effects. The heal component is attached to it after ApplyTemplate.
                        TransformName = "Effects",
                        Effects = new SL_Effect[0]
                    }
                }
            };
            skill.ApplyTemplate();

            Skill item = ResourcesPrefabManager.Instance.GetItemPrefab(LayOnHandsID) as Skill;
            // Sets the prefab's alternate activation animation type to Counter through reflection.
            SideLoader.At.SetField(item, "m_alternateActivateEffectAnimType", Character.SpellCastType.Counter);
            // Relies on ApplyTemplate having created the Effects child named in the template
            // above.
            Component effectsSource = item.transform.Find("Effects");
            effectsSource.gameObject.AddComponent<LayOnHandsHealEffect>();
            var soundSource = TinyGameObjectManager.GetOrMake(item.transform, "ActivationEffects", true);
            soundSource.gameObject.AddComponent<LayOnHandsSoundEffect>();
            var vfxSource = TinyGameObjectManager.GetOrMake(item.transform, "ActivationEffects", true);
            vfxSource.gameObject.AddComponent<LayOnHandsVFXEffect>();
            return item;
        }

        /// <summary>
        /// The first character on the caster's side within range, excluding themself.
        /// There is no <c>IsDead</c> exclusion. Spiritual weapon summons are left out.
        /// </summary>
        public static Character FindNearbyAlly(Character caster, float range)
        {
            var nearby = new List<Character>();
            // The caster must be non-null, because CenterPosition is read before any check.
            CharacterManager.Instance.FindCharactersInRange(caster.CenterPosition, range, ref nearby);
            // Returns null when no character qualifies. Otherwise it returns the first match in
            // the order in which FindCharactersInRange filled the list.
            return nearby.FirstOrDefault(c => c != caster
                && c.IsAlly(caster)
                && !Champions_of_Elatt.Cleric.SpiritualWeaponManager.IsSummon(c));
        }
    }
}
