/*
 * Registers the Cleric trainer NPC through SideLoader's dialogue-trainer template. Init fills one
 * SL_DialogueTrainer with its spawn scene and placement, looks, greeting and extra dialogue, and a
 * four-row skill tree, then ApplyTemplate hands the whole definition to the content loader. The
 * tree's skill IDs are read from the skill and passive classes' own constants, so the tree stays
 * in step with them. Row 3 holds a single breakthrough slot in column 2, flanked by the two
 * three-slot rows above and below it.
 */
using System.Collections.Generic;
using Champions_of_Elatt.NPCs;
using SideLoader;
using UnityEngine;
using static Champions_of_Elatt.NPCs.SL_DialogueTrainer;

namespace Champions_of_Elatt.Cleric
{
    /// <summary>
    /// The Cleric trainer at the shrine in AntiqueField, teaching the Cleric skills. Gear is the
    /// NpcEquipment Cleric trainer set.
    /// </summary>
    public static class ClericTrainer
    {
        public const string UID = "ChampionsOfElatt_ClericTrainer";
        public const string Scene = "AntiqueField";
        /// <summary>
        /// The trainer's spot in AntiqueField's world coordinates; the rotation is Euler angles,
        /// here a 160 degree turn about the vertical axis.
        /// </summary>
        public static readonly Vector3 Position = new Vector3(1573.204f, 26.9f, 729.812f);
        public static readonly Vector3 Rotation = new Vector3(0f, 160f, 0f);

        /// <summary>
        /// Each row charges one price for every slot in it, rising by tier: 50 for row 1, 150 for
        /// row 2, 500 for the breakthrough and 600 for the passives in row 4.
        /// </summary>
        private const int BasicCost = 50;
        private const int AdvancedCost = 150;
        private const int BreakthroughCost = 500;
        private const int UpgradeCost = 600;

        public static void Init()
        {
            // Nothing reaches the game until ApplyTemplate at the end runs; the object itself is
            // built inline and not kept.
            new SL_DialogueTrainer
            {
                UID = UID,
                Name = "Cleric Trainer",
                SaveType = CharSaveType.Temporary,
                SceneToSpawn = Scene,
                SpawnPosition = Position,
                SpawnRotation = Rotation,
                Faction = Character.Factions.NONE,

                Helmet_ID = 3000063,
                Chest_ID = -1968,

                CharacterVisualsData = new SL_Character.VisualData
                {
                    Gender = Character.Gender.Female,
                    SkinIndex = 0,
                    HeadVariationIndex = 0,
                    HairStyleIndex = 0,
                    HairColorIndex = 0,
                },

                InitialDialogue = "Peace be with you, traveller. Elatt's grace flows to those who tend to others.",
                TrainOptionLabel = "Teach me the ways of the Cleric.",
                ExtraDialogue = new List<DialogueQA>
                {
                    new DialogueQA("What does a Cleric do?", "We mend the wounded, ward the faithful and carry Elatt's blessing to every ally beside us."),
                },

                SkillTree = new SL_SkillTree
                {
                    UID = "ChampionsOfElatt_ClericSkillTree",
                    Name = "Cleric",
                    SkillRows = new List<SL_SkillRow>
                    {
                        Row(1, Slot(1, PreserveLifeSkill.PreserveLifeID, BasicCost),
                               Slot(2, ShieldOfFaithSkill.ShieldOfFaithID, BasicCost),
                               Slot(3, BlessedSkill.BlessedID, BasicCost)),
                        Row(2, Slot(1, SpiritualWeaponSkill.SpiritualWeaponID, AdvancedCost),
                               Slot(2, SanctuarySkill.SanctuaryID, AdvancedCost),
                               Slot(3, SpiritGuardiansSkill.SpiritGuardiansID, AdvancedCost)),
                        Row(3, Breakthrough(2, RevitalizeSkill.RevitalizeID, BreakthroughCost)),
                        Row(4, Slot(1, BlessedConduitPassive.ID, UpgradeCost),
                               Slot(2, AuraOfVitalityPassive.ID, UpgradeCost),
                               Slot(3, DivineMomentumPassive.ID, UpgradeCost)),
                    }
                },
            }.ApplyTemplate();
        }
    }
}
