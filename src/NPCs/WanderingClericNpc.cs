/*
 * Registers the Wandering Cleric by handing a config to WanderingNpcManager.Setup, which builds
 * and applies the SideLoader template and attaches the spawn-time components.
 */
using Champions_of_Elatt.Cleric;
using SideLoader;
using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    public static class WanderingClericNpc
    {
        /// <summary>
        /// Passed to Setup as the character template's UID.
        /// </summary>
        public const string UID = "ChampionsOfElatt_WanderingCleric";

        public static void Init()
        {
            // Setting OffHandWeaponID makes ApplyOnSpawn add WanderingNpcEquip. The non-empty
            // status list adds WanderingNpcStatus, and ManaPoints 5 is above zero, so SetManaPoint
            // runs on spawn. No skill here is marked self-cast or ranged, so all need a locked
            // target within the melee range. The template that Setup returns is not kept.
            WanderingNpcManager.Setup(new WanderingNpcConfig
            {
                UID = UID,
                Name = "Wandering Cleric",
                Position = new Vector3(1566.000f, 27.195f, 720.616f),
                FacingDegrees = 0f,
                Health = 200f,
                StaminaMax = 100f,
                ManaPoints = 5,
                WanderRadius = 5f,

                StartingPose = Character.SpellCastType.NONE,
                WeaponID = 2020010,
                OffHandWeaponID = 5110040,
                HelmetID = 3000063,
                ChestID = -1968,
                BootsID = 3000062,

                PermanentStatusIdentifiers = new List<string> { "Discipline" },

                Visuals = new SL_Character.VisualData
                {
                    Gender = Character.Gender.Female,
                    SkinIndex = 0,
                    HeadVariationIndex = 0,
                    HairStyleIndex = 0,
                    HairColorIndex = 0
                },

                SkillIDs = new List<int>
                {
                    PreserveLifeSkill.PreserveLifeID,
                    SpiritGuardiansSkill.SpiritGuardiansID,

                    8100250,

                    8100252,

                    8100251,
                }
            });
        }
    }
}
