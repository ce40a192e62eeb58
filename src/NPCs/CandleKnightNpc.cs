/*
 * Sets up a quest-giving NPC companion through SideLoader and ties where it appears to quest
 * progress. Init first calls CaberVigourStatusEffect.Make, then applies an SL_QuestGiver template
 * holding the spawn point, follower stats, skills, gear and looks. Last, it registers a placement
 * callback that reads RelicHunterQuest.Stage, ConfluxBattle.WasLost and
 * RitualPerformer.CaberPerformed whenever it runs. The callback chooses from the three scene,
 * position and rotation sets declared here.
 */
using System.Collections.Generic;
using Champions_of_Elatt.Cleric;
using Champions_of_Elatt.Paladin;
using Champions_of_Elatt.Quests;
using SideLoader;
using SideLoader.Model;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    public static class CandleKnightNpc
    {
        /// <summary>
        /// Used both as the template UID and as the placement registration key, so both refer to
        /// the same NPC.
        /// </summary>
        public const string UID = "ChampionsOfElatt_CandleKnight";

        public static readonly Vector3 ShrinePosition = new Vector3(1581.146f, 26.938f, 719.248f);
        public static readonly Vector3 ShrineRotation = new Vector3(0f, 320f, 0f);

        public static readonly Vector3 DepartedPosition = new Vector3(-19.285f, -29.843f, 268.367f);
        public static readonly Vector3 DepartedRotation = new Vector3(0f, 290f, 0f);

        public static readonly Vector3 ConfluxPosition = new Vector3(-429.564f, -8.663f, -89.858f);
        public static readonly Vector3 ConfluxRotation = new Vector3(0f, 280f, 0f);

        /// <summary>
        /// These values feed FollowerHealth, FollowerStamina and FollowerMana in the template.
        /// </summary>
        public const float CompanionHealth = 200f;
        public const float CompanionStamina = 250f;
        public const float CompanionMana = 1000f;

        public const string ShrineScene = "AntiqueField";
        public const string DepartedScene = "AntiqueField_Dungeon8";
        public const string ConfluxScene = "Chersonese_Dungeon4_CommonPath";

        /// <summary>
        /// The template spawns the NPC at the shrine, and the callback registered below moves it by
        /// quest stage.
        /// </summary>
        public static void Init()
        {
            CaberVigourStatusEffect.Make();

            new SL_QuestGiver
            {
                UID = UID,
                Name = "Paladin Caber",
                SaveType = CharSaveType.Scene,
                SceneToSpawn = ShrineScene,
                SpawnPosition = ShrinePosition,
                SpawnRotation = ShrineRotation,

                StartingPose = Character.SpellCastType.NONE,

                AI = SL_QuestGiver.StandStillAI(),

                Faction = Character.Factions.Player,

                FollowerHealth = CandleKnightNpc.CompanionHealth,
                FollowerStamina = CandleKnightNpc.CompanionStamina,
                FollowerMana = CandleKnightNpc.CompanionMana,

                SkillIDs = new List<int> { LayOnHandsSkill.LayOnHandsID, DivineSmiteSkill.DivineSmiteID, SacredWeaponSkill.SacredWeaponID, SacredWeaponUpcastEffect.InfuseLightSkillID, AuraOfProtectionPassive.AuraOfProtectionID, ShieldOfFaithSkill.ShieldOfFaithID, 8205090, 8100520, 8100350, 8200310, 8100290 },

                SkillNames = new List<string> { "The Technique" },

                SelfCastSkillIDs = new List<int> { LayOnHandsSkill.LayOnHandsID
                                 , SacredWeaponUpcastEffect.InfuseLightSkillID
                                 , ShieldOfFaithSkill.ShieldOfFaithID },
                RangedSkillIDs    = new List<int> { 8200310 },

                PermanentStatusIdentifiers = new List<string> { "Discipline", "Bless", "Relic Hunter's Vigour" },

                Unkillable = true,

                DialogueGreeting = "Well met Traveller",

                Weapon_ID = -1935,
                
                Helmet_ID = -1964,
                Chest_ID = -1967,
                Boots_ID = -1966,

                NpcBackpackID = SacrificeScene.BackpackID,

                CharacterVisualsData = new SL_Character.VisualData
                {
                    Gender = Character.Gender.Male,
                    SkinIndex = 0,
                    HeadVariationIndex = 0,
                    HairStyleIndex = 0,
                    HairColorIndex = 0,
                },
            }.ApplyTemplate();

            // Context-aware placement: the stage decides where Caber is.
            NpcPlacement.Register(UID, () =>
            {
                // The stage is read once, so every check below compares against the same value.
                int stage = RelicHunterQuest.Stage;
                // The loss check comes before any stage check, so a lost battle wins at every
                // stage. The first argument here is a label, not a scene name, and it is paired
                // with the Conflux coordinates.
                if (ConfluxBattle.WasLost)
                    return new NpcPlacement.Placement("(nowhere - Caber is dead)", ConfluxPosition, ConfluxRotation);
                // Checked before the stage 7 branch, so stage 7 with CaberPerformed set still
                // returns this placement. Stage 6 without the ritual falls through to the Conflux
                // branch.
                if (stage >= 6 && RitualPerformer.CaberPerformed)
                    return new NpcPlacement.Placement("(nowhere - Caber is dead)", ConfluxPosition, ConfluxRotation);
                // From stage 7 on, the placement comes from MonsoonScene.PlacementForStage.
                if (stage >= 7)
                    return MonsoonScene.PlacementForStage();
                if (stage >= 2)
                    return new NpcPlacement.Placement(ConfluxScene, ConfluxPosition, ConfluxRotation);
                // For example, stage 1 gives the dungeon, stages 2 to 6 give the Conflux, and
                // stage 0 or below gives the shrine.
                if (stage >= 1)
                    return new NpcPlacement.Placement(DepartedScene, DepartedPosition, DepartedRotation);
                return new NpcPlacement.Placement(ShrineScene, ShrinePosition, ShrineRotation);
            });
        }
    }
}
