using SideLoader;
using SideLoader.Model;
using System;
using TinyHelper;
using UnityEngine;

namespace Champions_of_Elatt.Cleric;

/// <summary>
/// Spiritual Weapon skills: copies of existing weapon skills that can only be 
/// used with a spear, each cast with its own grip animation.
/// </summary>
public static class SpiritualWeaponSkills
{
    /// <summary>
    /// One weapon skill: its base-data source, the new item ID, the visible 
    /// name, and the grip animation the weapon casts with.
    /// </summary>
    public readonly struct Def
    {
        /// <summary> Existing skill whose base data is copied. </summary>
        public readonly int BaseID;

        /// <summary> This mod's skill ID. </summary>
        public readonly int NewID;

        /// <summary> Name seen ingame. </summary>
        public readonly string Name;

        /// <summary> Grip animation needed to cast this skill. </summary>
        public readonly Weapon.WeaponType Grip;

        /// <summary>
        /// Creates a weapon skill definition.
        /// </summary>
        /// <param name="baseID">Existing skill whose base data is copied. </param>
        /// <param name="newID">This mod's skill ID. </param>
        /// <param name="name">Name seen ingame. </param>
        /// <param name="grip">Grip animation needed to cast this skill. </param>
        public Def(int baseID, int newID, string name, Weapon.WeaponType grip)
        {
            BaseID = baseID;
            NewID = newID;
            Name = name;
            Grip = grip;
        }
    }

    /// <summary> 
    /// The skill list.
    /// </summary>
    public static readonly Def[] Skills =
    [
        new Def(8100320, -1980, "Spiritual Weapon Moon Swipe",       Weapon.WeaponType.Halberd_2H),
        new Def(8100561, -1979, "Spiritual Weapon Splitter",         Weapon.WeaponType.Halberd_2H),
        new Def(8100290, -1978, "Spiritual Weapon Puncture",         Weapon.WeaponType.Sword_1H),
        new Def(8100520, -1977, "Spiritual Weapon Moment of Truth",  Weapon.WeaponType.Sword_2H),
        new Def(8100310, -1976, "Spiritual Weapon Juggernaut",       Weapon.WeaponType.Mace_2H),
        new Def(8100300, -1975, "Spiritual Weapon Execution",        Weapon.WeaponType.Axe_2H),
        new Def(8100370, -1974, "Spiritual Weapon Feral Strikes",    Weapon.WeaponType.Halberd_2H),
    ];

    /// <summary>
    /// Builds each weapon skill from its base skill, locks it to two-handed spears and forces the
    /// listed grip animation.
    /// </summary>
    public static void Init()
    {
        foreach (Def def in Skills)
        {
            // Only name, IDs and the spear requirement are overridden; everything else is copied
            // from the base skill.
            SL_MeleeSkill item = new ()
            {
                Name = def.Name,
                Target_ItemID = def.BaseID,
                New_ItemID = def.NewID,

                SLPackName = Plugin.ModFolderName,
                RequiredWeaponTypes = [ Weapon.WeaponType.Spear_2H ], // Can only be used with this weapon type
            };
            item.ApplyTemplate();

            Skill skill = ResourcesPrefabManager.Instance.GetItemPrefab(def.NewID) as Skill;
            // A failed template leaves no prefab; that entry is skipped rather than aborting the
            // remaining skills.
            if (skill == null)
            {
                continue;
            }

            var activationEffects = TinyHelper.TinyGameObjectManager.GetOrMake(skill.transform, "ActivationEffects", true, false);
            activationEffects.gameObject.AddComponent<CustomGrip.WeaponSkillAnimationSelector>().WeaponType = def.Grip;

            // The base skill's extra activation conditions are removed both as a child object and
            // as the cached field, so neither path still gates activation.
            var additionalConditions = skill.transform.Find("AdditionalActivationConditions");
            if (additionalConditions != null)
            {
                // DestroyImmediate is used so the object is gone before the field is reset in the
                // same frame.
                UnityEngine.Object.DestroyImmediate(additionalConditions.gameObject);
            }

            // An empty array rather than null clears the conditions the skill checks.
            At.SetField(skill, "m_additionalConditions", Array.Empty<Skill.ActivationCondition>());
        }
    }
}
