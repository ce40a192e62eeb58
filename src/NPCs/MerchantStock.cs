using System;
using SideLoader;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Fills a vendor's pouch from a MerchantStockConfig and rolls it again once the
    /// configured number of in-game days has passed.
    ///
    /// Each item is generated directly into the pouch via ItemManager.Instance.GenerateItem,
    /// and the pouch (items, quantities, prices and silver) is saved per character and
    /// merchant through MerchantPersistence, so it survives a quit or crash.
    /// </summary>
    public class MerchantStock : MonoBehaviour
    {
        public Merchant Merchant;
        public MerchantStockConfig Config;
        public string MerchantUID = "Merchant";

        private const double HoursPerDay = 24.0; // in-game days -> game hours

        private bool _initialized;
        /// <summary>
        /// Game time of the batch now on the shelf; it is saved with the pouch and the restore
        /// rebuilds the next restock time from it.
        /// </summary>
        private double _lastRestockGameTime;
        // Once the game time passes this, the shelf is rolled again.
        private double _nextRestockGameTime;
        /// <summary>
        /// Signature of the pouch as last saved; the dirty check and the exit flush compare against
        /// it.
        /// </summary>
        private long _lastSig;
        /// <summary>
        /// Real time of the last save, which limits change-driven saves to one per second.
        /// </summary>
        private float _lastSaveRealtime;
        private string _saveKey;

        // The save is scoped to the local character and to MerchantUID, so neither two
        // characters nor two merchants share one pouch.
        private string ComputeSaveKey()
        {
            Character local = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            // Without a local character the key starts with "default", so a merchant loaded before
            // any character shares that one slot.
            string key = (local != null ? local.UID.ToString() : "default") + "|" + MerchantUID;
            Plugin.Log?.LogMessage("[MerchantStock] ComputeSaveKey -> '" + key + "' (playerUID=" +
                (local != null ? local.UID.ToString() : "NULL") + ")");
            return key;
        }

        private void Update()
        {
            if (Merchant == null || Config == null) return;
            // Only the host rolls the shelf.
            if (PhotonNetwork.isNonMasterClientInRoom) return;

            ItemContainer pouch = Merchant.MerchantPouch;
            if (pouch == null) return;

            if (!_initialized)
            {
                // Wait for a local character - the save key depends on it.
                if (CharacterManager.Instance == null || CharacterManager.Instance.GetFirstLocalCharacter() == null) return;
                _initialized = true;
                InitStock(pouch);
                return;
            }

            // Restock once the interval has elapsed. RestockIntervalDays 0 disables
            // re-rolling while the merchant is loaded.
            if (Config.RestockIntervalDays > 0f && EnvironmentConditions.GameTime >= _nextRestockGameTime)
            {
                Restock(pouch);
                SaveState(pouch);
                return;
            }

            // At most once per second of real time, save when the pouch has changed.
            if (Time.time - _lastSaveRealtime >= 1.0f && Signature(pouch) != _lastSig)
                SaveState(pouch);
        }

        // Restore any batch saved earlier (so progress survives a quit/crash); only
        // generate fresh stock when nothing is saved or the restock window has elapsed.
        private void InitStock(ItemContainer pouch)
        {
            _saveKey = ComputeSaveKey();
            MerchantSaveData saved = MerchantPersistence.Load(_saveKey);
            Plugin.Log?.LogMessage("[MerchantStock] InitStock key='" + _saveKey + "' -> " +
                (saved == null ? "NO SAVE FOUND" : "found: " + saved.ItemIDs.Count + " items, silver=" + saved.Silver + ", lastRestock=" + saved.LastRestockGameTime) +
                " | file=" + MerchantPersistence.DebugFilePath);
            double now = EnvironmentConditions.GameTime;

            // A different hash means the stock config changed since the save was
            // written, so the saved shelf is thrown away.
            long currentHash = ComputeStockHash(Config);
            bool stockChanged = saved != null && saved.StockHash != currentHash;
            if (stockChanged)
                Plugin.Log?.LogMessage("[MerchantStock] Configured stock changed (saved hash " + saved.StockHash +
                    " != current " + currentHash + ") - forcing a fresh restock.");

            // Example: RestockIntervalDays 3 keeps a save for 72 game hours. With 0 the window is
            // 0 hours, so a saved shelf is never restored and each load rolls a fresh one.
            if (saved != null && !stockChanged && (now - saved.LastRestockGameTime) < Config.RestockIntervalDays * HoursPerDay)
            {
                RestoreFromData(pouch, saved);
                // Taking the saved time, not now, keeps a reload from pushing the next restock
                // further out.
                _lastRestockGameTime = saved.LastRestockGameTime;   // next restock still due on the original schedule
                _nextRestockGameTime = saved.LastRestockGameTime + Config.RestockIntervalDays * HoursPerDay;
                Plugin.Log?.LogMessage("[MerchantStock] Restored saved inventory: " + pouch.transform.childCount + " stacks, silver=" + pouch.ContainedSilver + "; next restock in ~" + Math.Round((_nextRestockGameTime - now) / HoursPerDay, 1) + " in-game days.");
            }
            else
            {
                Restock(pouch);
                SaveState(pouch);
                Plugin.Log?.LogMessage("[MerchantStock] Fresh restock (" + (saved == null ? "no save yet" : stockChanged ? "stock config changed" : "restock interval elapsed") + ").");
            }
            // Taking the signature here means the first Update does not save a pouch that was just
            // restored or saved.
            _lastSig = Signature(pouch);
            _lastSaveRealtime = Time.time;
        }

        /// <summary>
        /// Rolls a fresh batch into the pouch: each config entry passes its chance roll,
        /// gets a random quantity and is generated directly into the pouch.
        /// </summary>
        public void Restock(ItemContainer pouch)
        {
            if (pouch == null) return;

            // Throw away the previous batch.
            pouch.ClearPouch();

            foreach (MerchantStockItem entry in Config.Items)
            {
                if (entry == null) continue;
                // An entry at 100% or more always passes. Otherwise the entry is skipped when a
                // roll in [0,100) comes out above its chance, so 25 keeps about a quarter of the
                // entries.
                if (entry.ChancePercent < 100f && Random.value * 100f > entry.ChancePercent) continue;

                // The int overload of Random.Range excludes its upper bound, so the +1 makes
                // MaxQty possible: Min 2, Max 5 gives 2 to 5. Max below Min can give 0, and the
                // next line skips it.
                int qty = Random.Range(entry.MinQty, entry.MaxQty + 1);
                if (qty <= 0) continue;

                AddItem(pouch, entry.ItemID, qty, entry.PriceSilver);
            }

            // The same +1 applies here, so SilverMax itself can be rolled.
            pouch.ContainedSilver = Random.Range(Config.SilverMin, Config.SilverMax + 1);
            _lastRestockGameTime = EnvironmentConditions.GameTime;
            _nextRestockGameTime = _lastRestockGameTime + Config.RestockIntervalDays * HoursPerDay;
        }

        // Pour a saved batch into the pouch and put back the saved per-item prices.
        private void RestoreFromData(ItemContainer pouch, MerchantSaveData data)
        {
            pouch.ClearPouch();
            for (int i = 0; i < data.ItemIDs.Count; i++)
            {
                Item newItem = ItemManager.Instance.GenerateItem(data.ItemIDs[i]);
                if (newItem == null) continue;

                newItem.ChangeParent(pouch.transform);
                // Quantities and items share one index. Non-stackable copies were saved one entry
                // each, so only stacks take a quantity.
                if (newItem.IsStackable && i < data.ItemQtys.Count)
                    newItem.RemainingAmount = data.ItemQtys[i];

                // BaseValue and BuyModifier are restored together - see SaveState.
                try
                {
                    ItemStats stats = GetStats(newItem);
                    // A value of -1 means the price could not be read at save time, so the
                    // generated item keeps its own base value.
                    if (stats != null && i < data.ItemValues.Count && data.ItemValues[i] >= 0)
                        At.SetField(stats, "m_baseValue", data.ItemValues[i]);
                    if (i < data.ItemBuyMods.Count)
                        At.SetField(newItem, "m_overrideBuyModifier", data.ItemBuyMods[i]);
                }
                catch {}
            }
            pouch.ContainedSilver = data.Silver;
        }

        // Capture the whole pouch - one iteration over the item children - then persist it.
        private void SaveState(ItemContainer pouch)
        {
            MerchantSaveData data = new MerchantSaveData
            {
                Key = _saveKey ?? ComputeSaveKey(),
                LastRestockGameTime = _lastRestockGameTime,
                Silver = pouch.ContainedSilver,
                StockHash = ComputeStockHash(Config)
            };
            foreach (Transform child in pouch.transform)
            {
                Item it = child.GetComponent<Item>();
                if (it == null) continue;
                data.ItemIDs.Add(it.ItemID);
                // Non-stackables count as 1 so ItemQtys stays aligned with ItemIDs.
                data.ItemQtys.Add(it.IsStackable ? it.RemainingAmount : 1);

                // BaseValue and BuyModifier are saved together, so a restored item
                // keeps the price it was shelved with.
                int value = -1;
                // These defaults are what gets saved when reading the fields fails, and a restore
                // then skips the value.
                float buyMod = 1f;
                try
                {
                    ItemStats stats = GetStats(it);
                    if (stats != null)
                        value = Convert.ToInt32(At.GetField<ItemStats>(stats, "m_baseValue"));
                    buyMod = Convert.ToSingle(At.GetField<Item>(it, "m_overrideBuyModifier"));
                }
                catch {}
                data.ItemValues.Add(value);
                data.ItemBuyMods.Add(buyMod);
            }
            MerchantPersistence.Save(data);
            _lastSig = Signature(pouch);
            _lastSaveRealtime = Time.time;
            Plugin.Log?.LogMessage("[MerchantStock] SaveState key='" + data.Key + "': " + data.ItemIDs.Count + " items, silver=" + data.Silver + " -> " + MerchantPersistence.DebugFilePath);
        }

        // Cheap fingerprint of the pouch contents - silver plus each item's ID and qty.
        // The dirty check uses it so we save on actual change, not every second.
        private static long Signature(ItemContainer pouch)
        {
            long s = pouch.ContainedSilver;
            foreach (Transform child in pouch.transform)
            {
                Item it = child.GetComponent<Item>();
                if (it != null)
                    s = s * 31 + it.ItemID * 97L + (it.IsStackable ? it.RemainingAmount : 1);
            }
            return s;
        }

        // Flush once at unload / quit so no progress is lost.
        private void OnDestroy() { FlushIfDirty("OnDestroy"); }
        /// <summary>
        /// Both hooks can fire on quit, but the second finds the signature unchanged and returns.
        /// </summary>
        private void OnApplicationQuit() { FlushIfDirty("OnApplicationQuit"); }

        private void FlushIfDirty(string reason)
        {
            if (!_initialized || PhotonNetwork.isNonMasterClientInRoom || Merchant == null) return;
            try
            {
                ItemContainer pouch = Merchant.MerchantPouch;
                if (pouch == null) return;

                // This also skips the empty-pouch check below whenever nothing changed.
                if (Signature(pouch) == _lastSig) return; // nothing changed since last save

                // A pouch with no items and no silver is treated as scene teardown, not a
                // real state - saving it would wipe the last good stock.
                if (pouch.transform.childCount == 0 && pouch.ContainedSilver == 0)
                {
                    Plugin.Log?.LogMessage("[MerchantStock] " + reason + ": pouch reads empty (0 items, 0 silver) - this looks like teardown, not a real change. " +
                        "Skipping save to protect the last good state.");
                    return;
                }

                Plugin.Log?.LogMessage("[MerchantStock] " + reason + ": flushing unsaved changes for key='" + _saveKey + "'.");
                SaveState(pouch);
            }
            catch (Exception e) { Plugin.Log?.LogMessage("[MerchantStock] " + reason + " flush failed: " + e.Message); }
        }

        // Put a single item in the pouch. Stackable stock gets ONE stack with its exact
        // amount; non-stackable stock gets one instance per copy.
        private static void AddItem(ItemContainer pouch, int itemID, int qty, int priceSilver)
        {
            Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (prefab == null)
            {
                // Usually a missing source mod - say so rather than shelving nothing silently.
                Plugin.Log?.LogMessage("[MerchantStock] Unknown item ID " + itemID + " - is its source mod installed?");
                return;
            }

            if (prefab.IsStackable)
            {
                // One GenerateItem call and a set amount replace qty separate generations.
                Item stack = ItemManager.Instance.GenerateItem(itemID);
                if (stack == null) return;
                stack.ChangeParent(pouch.transform);
                stack.RemainingAmount = qty;
                ApplyPrice(stack, priceSilver);
            }
            else
            {
                for (int q = 0; q < qty; q++)
                {
                    Item copy = ItemManager.Instance.GenerateItem(itemID);
                    // The loop stops at the first failed generation instead of retrying the same
                    // ID.
                    if (copy == null) break;
                    copy.ChangeParent(pouch.transform);
                    ApplyPrice(copy, priceSilver);
                }
            }
        }

        // An item's ItemStats may be its Stats property, a component on the item or a child.
        private static ItemStats GetStats(Item item)
        {
            if (item == null) return null;
            ItemStats s = item.Stats;
            if (s == null) s = item.GetComponent<ItemStats>();
            if (s == null) s = item.GetComponentInChildren<ItemStats>(true);
            return s;
        }

        // Sets the item's base value to the configured price and resets its
        // buy-modifier override to 1.
        private static void ApplyPrice(Item item, int priceSilver)
        {
            // A negative price leaves the prefab's value and buy modifier untouched.
            if (item == null || priceSilver < 0) return;
            try
            {
                ItemStats stats = GetStats(item);
                if (stats != null)
                    At.SetField(stats, "m_baseValue", priceSilver);
                else
                    Plugin.Log?.LogMessage("[MerchantStock] Item " + item.ItemID + " has no ItemStats - cannot set its price to " + priceSilver + ".");
                // This runs even when no ItemStats was found, so the override is reset either way.
                At.SetField(item, "m_overrideBuyModifier", 1f);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[MerchantStock] Could not set price on item " + item.ItemID + ": " + e.Message);
            }
        }

        // Fingerprint of the config fields that decide WHAT gets shelved. Deliberately
        // narrow: catching a price/contents change is the point; flagging irrelevant
        // edits would just throw away saved stock for no reason.
        private static long ComputeStockHash(MerchantStockConfig config)
        {
            if (config == null) return 0L;
            // Seed 17 with multiplier 31 and unchecked wraparound; entry order matters, so
            // reordering Items counts as a change.
            long h = 17L;
            foreach (MerchantStockItem e in config.Items)
            {
                if (e == null) continue;
                h = unchecked(h * 31 + e.ItemID);
                h = unchecked(h * 31 + e.MinQty);
                h = unchecked(h * 31 + e.MaxQty);
                // Chance is hashed in hundredths so float noise below 0.01% does not count as a
                // change, e.g. 33.333 becomes 3333.
                h = unchecked(h * 31 + Mathf.RoundToInt(e.ChancePercent * 100f));
                h = unchecked(h * 31 + e.PriceSilver);
            }
            h = unchecked(h * 31 + config.SilverMin);
            h = unchecked(h * 31 + config.SilverMax);
            return h;
        }
    }
}
