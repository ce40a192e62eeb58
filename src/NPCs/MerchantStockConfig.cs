using System.Collections.Generic;

namespace Champions_of_Elatt.NPCs
{
    // One entry in a merchant's rolling stock: item, quantity range, chance and optional price.
    public class MerchantStockItem
    {
        /// <summary>
        /// Any item the game knows; negative ids are used too.
        /// </summary>
        public int ItemID;
        public int MinQty;
        public int MaxQty;
        public float ChancePercent;

        // -1 (default) means no price of its own.
        public int PriceSilver = -1;

        public MerchantStockItem() { }

        // Convenience constructor for the merchant configs: one call per item.
        public MerchantStockItem(int itemID, int minQty, int maxQty, float chancePercent, int priceSilver = -1)
        {
            ItemID        = itemID;
            MinQty        = minQty;
            MaxQty        = maxQty;
            ChancePercent = chancePercent;
            PriceSilver   = priceSilver;
        }
    }

    public class MerchantStockConfig
    {
        public List<MerchantStockItem> Items = new List<MerchantStockItem>();

        /// <summary>
        /// Defaults for a merchant config that sets no silver range or interval.
        /// </summary>
        public int SilverMin = 50;
        public int SilverMax = 150;
        /// <summary>
        /// In in-game days.
        /// </summary>
        public float RestockIntervalDays = 7f;
    }
}
