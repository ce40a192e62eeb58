/*
 * Keeps every merchant's saved pouch in one tab-separated text file in the BepInEx config folder,
 * read once into a static cache. Load returns a record from the cache by key. Save replaces that
 * key's record and rewrites the whole file from the cache, so the other merchants' records are
 * kept. Both reading and writing use the invariant culture, so decimals always use a dot whatever
 * the machine's locale.
 */
using BepInEx;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Champions_of_Elatt.NPCs
{
    // One merchant's saved state - who / when / how much, and the item rows.
    public class MerchantSaveData
    {
        /// <summary>
        /// Written into a tab-separated line, so it must not contain a tab. MerchantStock builds it
        /// from the local character's UID and the merchant's MerchantUID, joined by '|'.
        /// </summary>
        public string Key;
        /// <summary>
        /// Game-time hours of the last roll, compared against RestockIntervalDays × 24 when stock
        /// is restored.
        /// </summary>
        public double LastRestockGameTime;
        public int Silver;

        // Files written before this field existed load it as 0.
        public long StockHash;

        /// <summary>
        /// Parallel lists indexed together: entry i of each list describes one stack.
        /// </summary>
        public List<int> ItemIDs = new List<int>();
        public List<int> ItemQtys = new List<int>();
        public List<int> ItemValues = new List<int>();
        public List<float> ItemBuyMods = new List<float>();
    }

    // Text-file store for merchant stock, one file shared across every merchant this mod places.
    //
    // File format (tab-separated) - one record per merchant, with that merchant's item rows nested immediately
    // underneath it:
    //
    //     MERCHANT <key> <lastRestockGameTime> <silver> <stockHash>
    //     ITEM <itemID> <qty> <value> <buyMod>
    //     ITEM <itemID> <qty> <value> <buyMod>
    //     MERCHANT <otherKey> ...
    //
    public static class MerchantPersistence
    {
        /// <summary>
        /// Null until the first LoadFile. After that the file is not read again in this session,
        /// and Save writes from this dictionary.
        /// </summary>
        static Dictionary<string, MerchantSaveData> _cache;

        /// <summary>
        /// Paths.ConfigPath is BepInEx's config folder.
        /// </summary>
        static string FilePath => Path.Combine(Paths.ConfigPath, "Champions of Elatt - Merchants.txt");

        // Surfaced for the log so the file can be found directly.
        public static string DebugFilePath => FilePath;

        static Dictionary<string, MerchantSaveData> LoadFile()
        {
            if (_cache != null) return _cache;

            // A malformed line would otherwise throw out of this method; an empty result lets every merchant
            // simply restock fresh.
            var result = new Dictionary<string, MerchantSaveData>();

            try
            {
                if (File.Exists(FilePath))
                {
                    MerchantSaveData current = null;
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        if (line.Length == 0) continue;

                        // A MERCHANT line starts a record, and the ITEM lines after it attach to
                        // that record. ITEM lines before any MERCHANT line are dropped.
                        if (line.StartsWith("MERCHANT\t"))
                        {
                            var p = line.Substring("MERCHANT\t".Length).Split('\t');
                            current = new MerchantSaveData
                            {
                                Key                 = p[0],
                                LastRestockGameTime = double.Parse(p[1], CultureInfo.InvariantCulture),
                                Silver              = int.Parse(p[2], CultureInfo.InvariantCulture),
                                // Files written before this field existed simply lack this column.
                                StockHash           = p.Length > 3 ? long.Parse(p[3], CultureInfo.InvariantCulture) : 0
                            };
                            // A repeated key replaces the earlier record, and later ITEM lines go
                            // to the new one.
                            result[current.Key] = current;
                        }
                        else if (line.StartsWith("ITEM\t") && current != null)
                        {
                            var p = line.Substring("ITEM\t".Length).Split('\t');
                            current.ItemIDs.Add(int.Parse(p[0], CultureInfo.InvariantCulture));
                            current.ItemQtys.Add(int.Parse(p[1], CultureInfo.InvariantCulture));
                            current.ItemValues.Add(int.Parse(p[2], CultureInfo.InvariantCulture));
                            current.ItemBuyMods.Add(float.Parse(p[3], CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogMessage("[MerchantStock] Could not read merchant save file: " + e.Message);
                // Any parse error discards everything read so far, not only the bad line.
                result = new Dictionary<string, MerchantSaveData>();
            }

            _cache = result;

            var keys = new List<string>(_cache.Keys);
            Plugin.Log?.LogMessage("[MerchantStock] LoadFile: " + FilePath +
                                   " exists=" + File.Exists(FilePath) +
                                   ", keys on disk=[" + string.Join(", ", keys.ToArray()) + "]");

            return _cache;
        }

        public static MerchantSaveData Load(string key)
        {
            MerchantSaveData data;
            // Returns the cached object itself, so a caller's changes to it also change the cache.
            return LoadFile().TryGetValue(key, out data) ? data : null;
        }

        public static void Save(MerchantSaveData data)
        {
            // Merchant state belongs to the host; a co-op guest never writes it.
            if (PhotonNetwork.isNonMasterClientInRoom)
            {
                Plugin.Log?.LogMessage("[MerchantStock] Save suppressed - this machine is a co-op guest, and merchant state belongs to the host's save.");
                return;
            }

            // Loaded first so that rewriting the file keeps the other merchants' records.
            var records = LoadFile();
            // The cache is updated before the write, so even if the write fails, Load in this
            // session returns the new data.
            records[data.Key] = data;

            try
            {
                var sb = new StringBuilder();
                foreach (var saved in records.Values)
                {
                    if (saved == null) continue;

                    sb.Append("MERCHANT\t").Append(saved.Key)
                      .Append('\t').Append(saved.LastRestockGameTime.ToString(CultureInfo.InvariantCulture))
                      .Append('\t').Append(saved.Silver.ToString(CultureInfo.InvariantCulture))
                      .Append('\t').Append(saved.StockHash.ToString(CultureInfo.InvariantCulture))
                      .Append('\n');

                    for (int i = 0; i < saved.ItemIDs.Count; i++)
                    {
                        // Defaults when a list is shorter than ItemIDs: quantity 1, value -1
                        // (which RestoreFromData leaves unapplied) and buy modifier 1.
                        var qty  = i < saved.ItemQtys.Count   ? saved.ItemQtys[i]   : 1;
                        var val  = i < saved.ItemValues.Count ? saved.ItemValues[i] : -1;
                        var mod  = i < saved.ItemBuyMods.Count ? saved.ItemBuyMods[i] : 1f;

                        sb.Append("ITEM\t").Append(saved.ItemIDs[i].ToString(CultureInfo.InvariantCulture))
                          .Append('\t').Append(qty.ToString(CultureInfo.InvariantCulture))
                          .Append('\t').Append(val.ToString(CultureInfo.InvariantCulture))
                          .Append('\t').Append(mod.ToString(CultureInfo.InvariantCulture))
                          .Append('\n');
                    }
                }

                // Overwrites the whole file on every save; record order follows the dictionary.
                File.WriteAllText(FilePath, sb.ToString());
                Plugin.Log?.LogMessage("[MerchantStock] Save: wrote " + records.Count + " merchant(s) to disk; this entry ('" + data.Key + "') has " + data.ItemIDs.Count + " items, silver=" + data.Silver + " -> " + FilePath);
            }
            catch (System.Exception e)
            {
                // Write failures are only logged; the cached record remains.
                Plugin.Log?.LogMessage("[MerchantStock] Could not write merchant save file: " + e.Message);
            }
        }
    }
}
