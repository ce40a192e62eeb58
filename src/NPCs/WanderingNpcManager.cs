/*
 * Turns a WanderingNpcConfig into a SideLoader character template and applies it. The template is
 * temporary, spawns in AntiqueField in the player faction and uses a wandering melee AI. Settings
 * the template does not carry are applied in an OnSpawn handler: max stamina, mana, wander radius,
 * combat skills, permanent statuses and the off-hand item. That handler returns on non-master
 * clients, then patches stats and adds WanderingNpcCombat, plus WanderingNpcStatus and
 * WanderingNpcEquip when configured.
 */
using System;
using System.Collections.Generic;
using NodeCanvas.BehaviourTrees;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// OffHandWeaponID, StaminaMax, ManaPoints, WanderRadius, PermanentStatusIdentifiers and
    /// SkillIDs are not passed to the template. They are applied in ApplyOnSpawn.
    /// </summary>
    public class WanderingNpcConfig
    {
        public string UID;
        public string Name;

        public Vector3 Position;
        public float FacingDegrees;

        public float Health = 200f;
        public float StaminaMax = 100f;
        /// <summary>
        /// At 0 or below, SetManaPoint is not called on spawn.
        /// </summary>
        public int ManaPoints = 0;

        public float WanderRadius = 5f;
        /// <summary>
        /// Goes to the AI's Wander_Speed, while WanderRadius is written to AISWander.Range on
        /// spawn.
        /// </summary>
        public float WanderSpeed = 0.4f;

        public Character.SpellCastType StartingPose = Character.SpellCastType.NONE;

        public int? WeaponID;
        public int? ShieldID;
        public int? OffHandWeaponID;
        public int? HelmetID;
        public int? ChestID;
        public int? BootsID;
        public int? BackpackID;

        public List<string> PermanentStatusIdentifiers = new List<string>();

        public SL_Character.VisualData Visuals;

        public List<int> SkillIDs = new List<int>();
    }

    public static class WanderingNpcManager
    {
        public static SL_Character Setup(WanderingNpcConfig cfg)
        {
            var template = new SL_Character
            {
                UID = cfg.UID,
                Name = cfg.Name,

                SaveType = CharSaveType.Temporary,
                SceneToSpawn = "AntiqueField",
                SpawnPosition = cfg.Position,
                SpawnRotation = new Vector3(0f, cfg.FacingDegrees, 0f),

                Faction = Character.Factions.Player,

                Health = cfg.Health,
                HealthRegen = 0f,

                StartingPose = cfg.StartingPose,

                Weapon_ID = cfg.WeaponID,
                Shield_ID = cfg.ShieldID,
                Helmet_ID = cfg.HelmetID,
                Chest_ID = cfg.ChestID,
                Boots_ID = cfg.BootsID,
                Backpack_ID = cfg.BackpackID,

                CharacterVisualsData = cfg.Visuals,

                AI = BuildWanderAI(cfg)
            };

            // Subscribed before ApplyTemplate. The closure keeps this cfg, so each spawn reads the
            // same config object, and components receive its lists by reference.
            template.OnSpawn += (character, _) => ApplyOnSpawn(character, cfg);

            template.ApplyTemplate();
            return template;
        }

        // CanDodge/CanBlock stay TRUE so the NPC can still engage if the player attacks them.
        private static SL_CharacterAIMelee BuildWanderAI(WanderingNpcConfig cfg)
        {
            return new SL_CharacterAIMelee
            {
                CanDodge = true,
                CanBlock = true,
                CanWanderFar = false,
                ForceNonCombat = false,
                Wander_FollowPlayer = false,
                Wander_Type = AISWander.WanderType.Wander,
                Wander_Speed = cfg.WanderSpeed
            };
        }

        // ---- OnSpawn (host only) ----
        private static void ApplyOnSpawn(Character character, WanderingNpcConfig cfg)
        {
            if (character == null)
            {
                return;
            }

            // Clients that are not the master in a Photon room return here, so the stat changes
            // and components below are added only on the master or outside a room.
            if (PhotonNetwork.isNonMasterClientInRoom)
            {
                return;
            }

            try
            {
                // Max stamina is set through the private m_maxStamina field by reflection. If that
                // lookup yields no Stat, stamina keeps its value.
                var stamina = SideLoader.At.GetField<CharacterStats>(character.Stats, "m_maxStamina") as Stat;
                if (stamina != null)
                {
                    stamina.BaseValue = cfg.StaminaMax;
                }

                if (cfg.ManaPoints > 0)
                {
                    character.Stats.SetManaPoint(cfg.ManaPoints);
                }

                // Passing true also finds an inactive AISWander.
                var wander = character.GetComponentInChildren<AISWander>(true);
                if (wander != null)
                {
                    wander.Range = cfg.WanderRadius;
                }

                // combat.SkillIDs is the config's own list instance. Its self-cast and ranged
                // lists stay empty, so every skill uses the melee range.
                var combat = character.gameObject.AddComponent<WanderingNpcCombat>();
                combat.Owner = character;
                combat.SkillIDs = cfg.SkillIDs;

                // A null or empty list adds no status component.
                if (cfg.PermanentStatusIdentifiers != null && cfg.PermanentStatusIdentifiers.Count > 0)
                {
                    var status = character.gameObject.AddComponent<WanderingNpcStatus>();
                    status.Owner = character;
                    status.StatusIdentifiers = cfg.PermanentStatusIdentifiers;
                }

                // Off-hand fills a second hand slot; body armor/main weapon go through the template's Weapon_ID etc.
                if (cfg.OffHandWeaponID.HasValue)
                {
                    var equip = character.gameObject.AddComponent<WanderingNpcEquip>();
                    equip.Owner = character;
                    equip.OffHandItemID = cfg.OffHandWeaponID.Value;
                }
            }
            catch (Exception ex)
            {
                // Components added before an exception stay on the character, and the rest of the
                // setup is skipped.
                SL.LogInnerException(ex);
            }
        }
    }
}
