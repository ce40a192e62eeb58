/*
 * Registers a temporary NPC named Priest, kneeling in AntiqueField, when Init is called. It wears
 * the same three armour item IDs that the merchant stocks as coat, boots and hood.
 */
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    public static class LeftPriestNpc
    {
        public const string UID = "ChampionsOfElatt_LeftPriest";

        public static void Init()
        {
            new SL_NpcCharacter
            {
                // The fixed public constant, so other code can refer to this NPC by it.
                UID = UID,
                Name = "Priest",
                SaveType = CharSaveType.Temporary,

                SceneToSpawn  = "AntiqueField",
                SpawnPosition = new Vector3(1575.091f, 26.769f, 725.41f),
                SpawnRotation = new Vector3(0f, 60f, 0f),

                StartingPose = CaberConversationPose.Kneel,

                Helmet_ID = 3000063,
                Chest_ID  = 3000060,
                Boots_ID  = 3000062,

                CharacterVisualsData = new SL_Character.VisualData
                {
                    Gender          = Character.Gender.Male,
                    SkinIndex       = 0,
                    HeadVariationIndex = 0,
                    HairStyleIndex  = 0,
                    HairColorIndex  = 0
                }
            }.ApplyTemplate();
        }
    }
}
