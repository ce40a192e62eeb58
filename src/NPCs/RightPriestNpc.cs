/*
 * Defines a female Priest NPC with temporary saving, spawned at a fixed position and pose in the
 * AntiqueField scene and wearing hood, robes and shoes. Nothing happens until Init is called,
 * which builds the definition and hands it to SideLoader through ApplyTemplate.
 */
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs;

/// <summary>
/// Npc that spawns in the Antique Field
/// </summary>
public static class RightPriestNpc
{
    /// <summary>
    /// Public and reused below as the template UID, so other code can refer to this NPC by it.
    /// </summary>
    public const string UID = "ChampionsOfElatt_RightPriest";

    public static void Init()
    {
        // Built and applied in one expression; no reference to the definition is kept.
        new SL_NpcCharacter
        {
            UID = UID, 

            Name = "Priest",
            SaveType = CharSaveType.Temporary,

            SceneToSpawn = "AntiqueField" ,
            SpawnPosition = new Vector3(1578.623f, 26.717f, 723.3f),
            SpawnRotation = new Vector3(0, 0, 0),
            StartingPose = Character.SpellCastType.CompanionCircleInstant,

            Helmet_ID = 3000063, // Priest Hood
            Chest_ID = 3000060, // Priestly Robes
            Boots_ID = 3000062, // Monk Shoes

            CharacterVisualsData = new SL_Character.VisualData
            {
                Gender = Character.Gender.Female,
                SkinIndex = 0,
                HeadVariationIndex = 0, 
                HairStyleIndex = 0,
                HairColorIndex = 0
            }
        }.ApplyTemplate();
    }
}
