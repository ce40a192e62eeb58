/*
 * Extends enchantment recipes so that listed item templates count as compatible equipment.
 * Pairings ties a recipe ID to item IDs, and Apply walks every pair. For each pair, Allow finds
 * the recipe through FindRecipe and the item prefab through ResourcesPrefabManager, then appends
 * the item as a SpecificIngredient to the recipe's CompatibleEquipments. Apply returns how many
 * pairs could not be done yet because the recipe or prefab was not found, and
 * EnchantmentCompatibilityWatcher calls it again each second until that count is zero. Pairs
 * already handled are recorded in _applied, so repeated calls skip them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SideLoader;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Adds items to enchantment recipes' compatible-equipment lists that the
    /// recipes do not declare themselves.
    /// </summary>
    public static class EnchantmentCompatibility
    {
        /// <summary>
        /// An enchantment recipe, and every item template it must be able to take.
        /// </summary>
        public class Pairing
        {
            public int RecipeID;
            public string RecipeName;
            /// <summary>
            /// Each ID is tried separately against RecipeID, and an empty list adds nothing and
            /// counts nothing as missing.
            /// </summary>
            public int[] ItemIDs;

            public Pairing(int recipeID, string recipeName, params int[] itemIDs)
            {
                RecipeID = recipeID;
                RecipeName = recipeName;
                ItemIDs = itemIDs;
            }
        }

        /// <summary>
        /// Every recipe/item pairing to add.
        /// </summary>
        public static readonly Pairing[] Pairings = new Pairing[]
        {
            // Helmets.
            new Pairing(49, "Elatt's Sanctity (helmet)", -1957, -1908, -1969, -1964),
            new Pairing(96, "Order and Discipline",      -1957, -1908, -1969, -1964),
            new Pairing(75, "Formless Material (helmet)", -1917),
            new Pairing(94, "Stabilizing Forces (helmet)", -1917),
            new Pairing(66, "Cocoon (helmet)", -1917),
            new Pairing(71, "Economy (helmet)", -1917),

            // Chest armour.
            new Pairing(48, "Elatt's Sanctity (armour)", -1967, -1968),
            new Pairing(29, "Spirit of Monsoon",         -1967, -1968),
            new Pairing(74, "Formless Material (armour)", -1916),
            new Pairing(93, "Stabilizing Forces (armour)", -1916),
            new Pairing(65, "Cocoon (armour)", -1916),
            new Pairing(73, "Economy (armour)", -1916),

            // Boots.
            new Pairing(50, "Elatt's Sanctity (boots)", -1966),
            new Pairing(45, "Unwavering Determination", -1966),
            new Pairing(76, "Formless Material (boots)", -1918),
            new Pairing(67, "Cocoon (boots)", -1918),
            new Pairing(72, "Economy (boots)", -1918),
            new Pairing(91, "Weightless", -1965),

            // Weapons.
            new Pairing(43, "Unsuspected Strength", -1963),
            new Pairing(47, "War Memento", Weapons.WeaponCharges.LightreaverHalberdID),

            new Pairing(38, "Isolated Rumination", Weapons.WeaponCharges.DevoteesMaceID),
            new Pairing(90, "Redemption", Weapons.WeaponCharges.ExaltedBladeID),

            new Pairing(88, "Rainbow Hex",   -1922),
            new Pairing(13, "Foggy Memories", -1922),
            new Pairing(5,  "Favorable Wind", -1922),
            new Pairing(12, "Winter's Cruelty", -1922),
        };

        /// <summary>
        /// Failures are counted per item, not per pairing, so a pairing with four item IDs whose
        /// recipe is absent adds 4.
        /// </summary>
        public static int Apply()
        {
            int missing = 0;
            foreach (Pairing p in Pairings)
            {
                foreach (int itemID in p.ItemIDs)
                {
                    if (!Allow(p, itemID)) missing++;
                }
            }
            return missing;
        }

        /// <summary>
        /// Keys take the form "recipeID:itemID", such as "49:-1957". An entry means that pair was
        /// found and handled, whether or not anything was appended.
        /// </summary>
        private static readonly HashSet<string> _applied = new HashSet<string>();

        private static bool Allow(Pairing pairing, int itemID)
        {
            string key = pairing.RecipeID + ":" + itemID;
            // A pair already handled counts as success, which keeps repeated Apply calls from
            // appending the same item twice.
            if (_applied.Contains(key)) return true;

            EnchantmentRecipe recipe = FindRecipe(pairing.RecipeID);
            // A missing recipe or prefab returns false without recording the key, so the next
            // Apply tries the pair again.
            if (recipe == null) return false;

            Item prefab = ResourcesPrefabManager.Instance != null
                ? ResourcesPrefabManager.Instance.GetItemPrefab(itemID)
                : null;

            if (prefab == null) return false;

            // The key is recorded before the match check, so a pair that already matched, or that
            // triggers a warning below, is not looked at again.
            _applied.Add(key);

            EnchantmentRecipe.EquipmentData data = recipe.CompatibleEquipments;
            // A null array is treated as empty, so the count logged below starts from 0.
            EnchantmentRecipe.IngredientData[] compat = data.CompatibleEquipments
                                                        ?? new EnchantmentRecipe.IngredientData[0];

            // Nothing to add when the item already matches the recipe.
            if (data.Match(prefab))
            {
                Plugin.Log?.LogMessage("[Enchant] " + prefab.Name + " already accepts '"
                    + pairing.RecipeName + "' - nothing to add.");
                return true;
            }

            // These two checks only log warnings, and the item is appended in either case.
            if (prefab.IsNonEnchantable)
            {
                Plugin.Log?.LogWarning("[Enchant] " + prefab.Name + " is marked NON-ENCHANTABLE - it will still be refused '"
                    + pairing.RecipeName + "' after this.");
            }

            // The recipe also requires its tag; listing the item does not change that.
            TagSourceSelector tag = data.EquipmentTag;
            if (tag != null && tag.Tag != Tag.None && !prefab.HasTag(tag.Tag))
            {
                Plugin.Log?.LogWarning("[Enchant] " + prefab.Name + " does not carry the '" + tag.Tag.TagName
                    + "' tag that '" + pairing.RecipeName + "' requires - it will still be refused.");
            }

            // The old entries are copied and the item is appended, so 3 compatible entries become
            // 4; the updated data is then assigned back to the recipe.
            List<EnchantmentRecipe.IngredientData> updated = new List<EnchantmentRecipe.IngredientData>(compat);
            updated.Add(new EnchantmentRecipe.IngredientData
                {
                    Type = EnchantmentRecipe.IngredientData.IngredientType.SpecificIngredient,
                    SpecificIngredient = prefab
                });
            data.CompatibleEquipments = updated.ToArray();
            recipe.CompatibleEquipments = data;
            Plugin.Log?.LogMessage("[Enchant] " + prefab.Name + " can now take '"
                + pairing.RecipeName + "' (" + compat.Length + " -> " + updated.Count + " compatible item(s)).");
            return true;
        }

        private static EnchantmentRecipe FindRecipe(int recipeID)
        {
            try
            {
                // An exception, a missing manager or list, or no recipe with that ID all give
                // null, which Allow counts as missing.
                RecipeManager manager = RecipeManager.Instance;
                if (manager == null) return null;

                List<EnchantmentRecipe> recipes = manager.GetEnchantmentRecipes();
                if (recipes == null) return null;

                for (int i = 0; i < recipes.Count; i++)
                {
                    if (recipes[i] != null && recipes[i].RecipeID == recipeID)
                    {
                        return recipes[i];
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
