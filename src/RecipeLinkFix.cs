namespace Champions_of_Elatt
{
    /// <summary>
    /// Makes sure a recipe scroll teaches the recipe it was made for. A recipe item whose link
    /// is missing or points at another recipe (left over from the item it was cloned from) is
    /// pointed at the pack's recipe with the given UID.
    /// </summary>
    public static class RecipeLinkFix
    {
        public static void VerifyAndLink(int itemID, string recipeUID)
        {
            if (string.IsNullOrEmpty(recipeUID)) return;

            RecipeItem item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID) as RecipeItem;
            if (item == null)
            {
                Plugin.Log?.LogMessage("[RecipeLink] Item " + itemID + " is not loaded or is not a recipe item - '" + recipeUID + "' not linked.");
                return;
            }

            RecipeManager manager = RecipeManager.Instance;
            Recipe recipe = manager != null ? manager.GetRecipe(recipeUID) : null;
            if (recipe == null)
            {
                Plugin.Log?.LogWarning("[RecipeLink] No recipe '" + recipeUID + "' is registered - " + item.Name + " (" + itemID + ") cannot teach it.");
                return;
            }

            // Compared by UID rather than reference, since a reloaded pack builds a new Recipe
            // object for the same recipe.
            Recipe current = item.Recipe;
            if (current != null && current.UID == recipeUID)
            {
                Plugin.Log?.LogMessage("[RecipeLink] " + item.Name + " (" + itemID + ") already teaches '" + recipeUID + "'.");
                return;
            }

            item.Recipe = recipe;
            Plugin.Log?.LogMessage("[RecipeLink] " + item.Name + " (" + itemID + ") now teaches '" + recipeUID + "'"
                + (current != null ? " (was '" + current.UID + "')." : " (was unlinked)."));
        }
    }
}
