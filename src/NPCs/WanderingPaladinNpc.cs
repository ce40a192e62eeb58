/*
 * Registers the Wandering Paladin through WanderingNpcManager.Setup, which builds the template and
 * attaches the spawn-time components.
 */
using Champions_of_Elatt.Paladin;
using SideLoader;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    public static class WanderingPaladinNpc
    {
        /// <summary>
        /// Passed to Setup as the character template's UID.
        /// </summary>
        public const string UID = "ChampionsOfElatt_WanderingPaladin";

        public static void Init()
        {
            // The shield goes straight into the template's Shield_ID, and no OffHandWeaponID is
            // set, so no WanderingNpcEquip is added. The status list keeps its empty default, so
            // no WanderingNpcStatus is added either. WanderingNpcCombat teaches and picks from the
            // six skills, all within the melee range of a locked target.
            WanderingNpcManager.Setup(new WanderingNpcConfig
            {
                UID = UID,
                Name = "Wandering Paladin",
                Position = new Vector3(1578.674f, 27.074f, 711.424f),
                FacingDegrees = 0f,
                Health = 300f,
                StaminaMax = 120f,
                ManaPoints = 5,
                WanderRadius = 5f,

                StartingPose = Character.SpellCastType.NONE,
                WeaponID = 2000010,
                ShieldID = -1962,

                HelmetID = -1908,
                ChestID = -1967,
                BootsID = -1966,

                Visuals = new SL_Character.VisualData
                {
                    Gender = Character.Gender.Male,
                    SkinIndex = 0,
                    HeadVariationIndex = 0,
                    HairStyleIndex = 0,
                    HairColorIndex = 0
                },

                SkillIDs = new List<int>
                {
                    8100190,
                    8100290,
                    LayOnHandsSkill.LayOnHandsID,
                    SacredWeaponSkill.SacredWeaponID,
                    VowOfEmnitySkill.VowOfEmnityID,
                    DivineSmiteSkill.DivineSmiteID
                }
            });
        }
    }
}
