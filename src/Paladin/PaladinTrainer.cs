/*
 * Registers the Paladin trainer NPC through SideLoader when Init runs. The NPC is a temporary,
 * factionless character placed at a fixed point in AntiqueField. It has an opening line, one extra
 * question and a four-row skill tree. Each slot refers to the ID constant held by a Paladin skill
 * or passive class, and the cost set on each slot rises row by row. Nothing is stored afterwards,
 * because the template is built and applied in one expression.
 */
using System.Collections.Generic;
using Champions_of_Elatt.NPCs;
using SideLoader;
using UnityEngine;
using static Champions_of_Elatt.NPCs.SL_DialogueTrainer;

namespace Champions_of_Elatt.Paladin
{
    /// <summary>
    /// The Paladin trainer at the shrine in AntiqueField, teaching the Paladin skills. Gear is the
    /// NpcEquipment Paladin trainer set.
    /// </summary>
    public static class PaladinTrainer
    {
        /// <summary>
        /// Used as the template's UID and kept public so other code can refer to this NPC.
        /// </summary>
        public const string UID = "ChampionsOfElatt_PaladinTrainer";
        public const string Scene = "AntiqueField";
        /// <summary>
        /// World spawn point inside Scene.
        /// </summary>
        public static readonly Vector3 Position = new Vector3(1583.512f, 26.9f, 723.884f);
        /// <summary>
        /// Euler angles for the spawn; only the Y turn is set, so the NPC stays upright.
        /// </summary>
        public static readonly Vector3 Rotation = new Vector3(0f, 250f, 0f);

        /// <summary>
        /// The costs rise by row: 50 for each row-1 skill, 150 for row 2, 500 for the single
        /// breakthrough, and 600 for each row-4 upgrade.
        /// </summary>
        private const int BasicCost = 50;
        private const int AdvancedCost = 150;
        private const int BreakthroughCost = 500;
        private const int UpgradeCost = 600;

        /// <summary>
        /// Calling Init again builds and applies the same template with the same UID.
        /// </summary>
        public static void Init()
        {
            // The tree's row 3 holds only the breakthrough, in slot 2. Each row-4 slot carries a
            // Vector2 that matches a row-1 position: (1, 1) is Divine Smite's slot and (1, 2) is
            // Lay on Hands'.
            new SL_DialogueTrainer
            {
                UID = UID,
                Name = "Paladin Trainer",
                SaveType = CharSaveType.Temporary,
                SceneToSpawn = Scene,
                SpawnPosition = Position,
                SpawnRotation = Rotation,
                Faction = Character.Factions.NONE,

                Weapon_ID = 2000140,
                Helmet_ID = -1957,
                Chest_ID = -1967,
                Boots_ID = -1966,

                CharacterVisualsData = new SL_Character.VisualData
                {
                    Gender = Character.Gender.Male,
                    SkinIndex = 0,
                    HeadVariationIndex = 0,
                    HairStyleIndex = 0,
                    HairColorIndex = 0,
                },

                InitialDialogue = "Elatt's light guides the oathbound. Will you take up the oath?",
                TrainOptionLabel = "Teach me the ways of the Paladin.",
                ExtraDialogue = new List<DialogueQA>
                {
                    new DialogueQA("What is a Paladin?", "One who swears to Elatt and keeps the oath with steel. We smite the wicked and shelter the faithful."),
                },

                SkillTree = new SL_SkillTree
                {
                    UID = "ChampionsOfElatt_PaladinSkillTree",
                    Name = "Paladin",
                    SkillRows = new List<SL_SkillRow>
                    {
                        Row(1, Slot(1, DivineSmiteSkill.DivineSmiteID, BasicCost),
                               Slot(2, LayOnHandsSkill.LayOnHandsID, BasicCost),
                               Slot(3, DivineSenseSkill.DivineSenseID, BasicCost)),
                        Row(2, Slot(1, VowOfEmnitySkill.VowOfEmnityID, AdvancedCost),
                               Slot(2, ProtectionFromEvilAndGoodPassive.ProtectionFromEvilAndGoodID, AdvancedCost),
                               Slot(3, AuraOfProtectionPassive.AuraOfProtectionID, AdvancedCost)),
                        Row(3, Breakthrough(2, SacredWeaponSkill.SacredWeaponID, BreakthroughCost)),
                        Row(4, Slot(1, SearingSmitePassive.SearingSmiteID, UpgradeCost, new Vector2(1, 1)),
                               Slot(2, SanctifiedHandsPassive.SanctifiedHandsID, UpgradeCost, new Vector2(1, 2)),
                               Slot(3, WrathfulSmitePassive.WrathfulSmiteID, UpgradeCost, new Vector2(1, 1))),
                    }
                },
            }.ApplyTemplate();
        }
    }
}
