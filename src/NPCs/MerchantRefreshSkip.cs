using HarmonyLib;

namespace Champions_of_Elatt.NPCs
{
    // Merchants that carry this mod's own stock component skip the game's inventory refresh.
    [HarmonyPatch(typeof(Merchant), "RefreshInventory")]
    public static class MerchantRefreshSkip
    {
        /// <summary>
        /// Returning false skips the game's refresh entirely, so stock on these merchants changes
        /// only through MerchantStock.
        /// </summary>
        static bool Prefix(Merchant __instance)
        {
            // Looks in parents as well, since the Merchant component can sit below the character
            // that holds the stock.
            if (__instance.GetComponentInParent<MerchantStock>() != null) return false;

            return true;
        }
    }
}
