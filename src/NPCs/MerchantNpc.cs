/*
 * Registers the merchant Missionary Kine a few units from the priest in AntiqueField. It carries a
 * rolling stock config that MerchantStock rolls, rather than a fixed inventory. Each
 * MerchantStockItem row gives an item ID, a minimum and maximum quantity, a percent chance and,
 * for some rows, a silver price. Rows without that fifth argument keep the default price of -1, so
 * their item keeps its own value.
 */
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    public static class MerchantNpc
    {
        /// <summary>
        /// Public so other code can refer to this merchant.
        /// </summary>
        public const string UID = "ChampionsOfElatt_Merchant";

        public static void Init()
        {
            // Worked through MerchantStock: the shelf is rolled again after 7 × 24 = 168 game
            // hours. Silver is drawn from 2200 to 3000 inclusive, because the roll uses SilverMax
            // + 1 as an exclusive bound. The row (4300010, 3, 5, 100f) always yields 3 to 5 of
            // that item, while a 50f row appears on about half the rolls. A priced row such as
            // (-1968, 1, 1, 100f, 750) has its base value set to 750 and its buy modifier reset to
            // 1. Changing any row, or either silver bound, changes the stock hash and discards the
            // saved shelf.
            new SL_MerchantCharacter
            {
                UID = UID,
                Name = "Missionary Kine",
                SaveType = CharSaveType.Temporary,

                SceneToSpawn  = "AntiqueField",
                SpawnPosition = new Vector3(1570.668f, 26.989f, 727.104f),
                SpawnRotation = new Vector3(0f, 120f, 0f),

                StartingPose = Character.SpellCastType.NONE,

                DialogueGreeting =
                    "Welcome, traveler. Feel free to take a look at my wares.",

                Stock = new MerchantStockConfig
                {
                    SilverMin = 2200,
                    SilverMax = 3000,
                    RestockIntervalDays = 7f,

                    Items = new System.Collections.Generic.List<MerchantStockItem>
                    {
                        new MerchantStockItem(6000130, 1, 2,  50f), // Piraye's Shoes (unique)
                        new MerchantStockItem(4300010, 3, 5, 100f), // Pemmican
                        new MerchantStockItem(4300060, 2, 3, 100f), // Roasted Meat
                        new MerchantStockItem(4300290, 1, 3,  50f), // Tequila Blossom
                        new MerchantStockItem(4300310, 1, 3,  50f), // Tequila Sweet
                        new MerchantStockItem(5000224, 1, 1,  50f), // Decay Trap
                        new MerchantStockItem(5000302, 1, 1,  50f), // Cureroot
                        new MerchantStockItem(5010200, 1, 1, 100f), // Torch
                        new MerchantStockItem(-1968,  1, 1, 100f, 750), // Basic Explosive Dagger
                        new MerchantStockItem(-1957,  1, 1, 100f, 200), // Adler (Iron Dagger)
                        new MerchantStockItem(-1908,  1, 1, 100f, 275), // Adler's Theft
                        new MerchantStockItem(-1969,  1, 1, 100f, 200), // Chiselcap
                        new MerchantStockItem(-1967,  1, 1, 100f, 500), // Deathscratcher
                        new MerchantStockItem(-1966,  1, 1, 100f, 300), // Decayed Scourge
                        new MerchantStockItem(-1964,  1, 1, 100f, 300), // Razor Flankard
                        new MerchantStockItem(-1965,  1, 1, 100f, 400), // Spearwhip
                        new MerchantStockItem(-1963,  1, 1, 100f, 700), // The Witch's Sword
                        new MerchantStockItem(-1962,  1, 1, 100f, 300), // Thorny Lash
                        new MerchantStockItem(-1958,  1, 1, 100f, 400), // Volcania
                        new MerchantStockItem(-1915,  1, 1, 100f, 50),  // Tinhawk (MW Glimmer Shiv)
                        new MerchantStockItem(-1806,  1, 1, 100f, 25),  // Karla's Red Feather
                        new MerchantStockItem(-1807,  1, 1, 100f, 25),  // Karla's Black Feather
                        new MerchantStockItem(-1808,  1, 1, 100f, 25),  // Karla's White Feather
                        new MerchantStockItem(-1809,  1, 1, 100f, 25),  // Karla's Blue Feather
                        new MerchantStockItem(-1810,  1, 1, 100f, 25),  // Karla's Green Feather
                        new MerchantStockItem(-1924,  1, 1, 100f, 150),  // Flask of Smallpox
                        new MerchantStockItem(-1923,  1, 1, 100f, 150),  // Hatsueye's Tears
                        new MerchantStockItem(3000060, 1, 1,  80f), // Mercenary's Coat
                        new MerchantStockItem(3000062, 1, 1,  80f), // Mercenary's Boots
                        new MerchantStockItem(3000063, 1, 1,  80f), // Mercenary's Hood
                        new MerchantStockItem(3000070, 1, 1, 100f), // Mercenary's Tunic
                        new MerchantStockItem(2150000, 1, 1,  80f), // Thorned Pelt (Health Up)
                        new MerchantStockItem(5100500, 1, 1, 100f), // Andra's Lantern
                        new MerchantStockItem(5110040, 1, 1,  50f), // Karla's Whistle
                        new MerchantStockItem(5110105, 1, 1,  50f), // Humities Earring
                        new MerchantStockItem(6300030, 5, 6, 100f), // Mercenary Bullet
                        new MerchantStockItem(5380003, 1, 1,  60f), // Explorer pack
                    }
                },

                Helmet_ID  = 3000042, // Bombadier's Snub Nose
                Chest_ID   = 3000070, // Mercenary's Tunic
                Boots_ID   = 3000062, // Mercenary's Boots
                NpcBackpackID      = 5300041,  // Heavy Pack
                NpcBackpackLanternID = 5100020, // Lantern

                CharacterVisualsData = new SL_Character.VisualData
                {
                    Gender = Character.Gender.Male,
                    SkinIndex = 0,
                    HeadVariationIndex = 0,
                    HairStyleIndex = 0,
                    HairColorIndex = 0
                }
            }.ApplyTemplate();
        }
    }
}
