using System;
using System.Collections.Generic;
using UnityEngine;
using SideLoader;
using SideLoader.Managers;
using Champions_of_Elatt.Weapons;

namespace Champions_of_Elatt.Quests
{
    /// <summary>
    /// Stores the four relic records as saved quest events, one per relic, and reports a genuine
    /// first restoration through OnFirstRestored.
    /// </summary>
    public static class RelicRestoration
    {
        private const string FamilyName = "ChampionsOfElatt";

        public class Relic
        {
            public int ItemID;
            public string Key;
            public string Name;
            /// <summary>
            /// Filled by Init at runtime and not saved; null until Init runs or if registration
            /// failed, in which case the relic can never be recorded.
            /// </summary>
            [NonSerialized] public QuestEventSignature Flag;
        }

        public static readonly Relic[] Relics = new[]
        {
            new Relic { ItemID = WeaponCharges.MightyGavelID,        Key = "gavel",    Name = "Mighty Gavel" },
            new Relic { ItemID = WeaponCharges.DevoteesMaceID,       Key = "mace",     Name = "Devotee's Mace" },
            new Relic { ItemID = WeaponCharges.LightlanceID,         Key = "lance",    Name = "Elatt's Lightlance" },
            new Relic { ItemID = WeaponCharges.LightreaverHalberdID, Key = "halberd",  Name = "Lightreaver Halberd" },
        };

        /// <summary>
        /// The saved record is keyed by this string, so changing a Key or the prefix orphans
        /// records already in existing saves.
        /// </summary>
        private static string FlagUID(Relic relic) => "championsofelatt.restored." + relic.Key;

        public static void Init()
        {
            foreach (var relic in Relics)
            {
                // Must run before any record is written, since SetRestored and NoticeRestored do
                // nothing while Flag is null.
                relic.Flag = CustomQuests.CreateQuestEvent(
                    FlagUID(relic), false, false, true,
                    FamilyName,
                    "Relic restored - " + relic.Name,
                    "Set the first time the player holds this restored relic weapon.");
                if (relic.Flag == null)
                    Plugin.Log?.LogError($"[Relics] Could not register the flag for '{relic.Key}'.");
            }
        }

        /// <summary>True once the player has ever held this relic restored.</summary>
        public static bool IsRestored(Relic relic)
        {
            var qm = QuestEventManager.Instance;
            if (qm == null || relic == null) return false;
            // Reads by UID rather than through Flag, so a record can be read even when
            // registration failed.
            return qm.GetEventCurrentStack(FlagUID(relic)) > 0;
        }

        /// <summary>True if the player has restored the weapon with this item ID.</summary>
        public static bool IsRestored(int itemID)
        {
            foreach (var relic in Relics)
                if (relic.ItemID == itemID) return IsRestored(relic);
            // An item ID that is not one of the four counts as not restored.
            return false;
        }

        /// <summary>How many of the four have been restored.</summary>
        public static int RestoredCount
        {
            get
            {
                int n = 0;
                foreach (var relic in Relics) if (IsRestored(relic)) n++;
                return n;
            }
        }

        /// <summary>True when all four are restored.</summary>
        public static bool AllRestored => RestoredCount >= Relics.Length;

        /// <summary>A one-line readout for the console: which relics are restored.</summary>
        public static string Describe()
        {
            var parts = new List<string>();
            foreach (var relic in Relics)
                parts.Add(relic.Key + "=" + (IsRestored(relic) ? "yes" : "no"));
            return string.Join(", ", parts.ToArray());
        }

        // -------------------------------------------------------- console override
        // The console may force a relic's record. These writes are silent: they do not
        // raise OnFirstRestored.

        /// <summary>Look up a relic by its console key ("gavel", "mace", ...).</summary>
        public static Relic ByKey(string key)
        {
            foreach (var relic in Relics)
                if (relic.Key == key) return relic;
            return null;
        }

        /// <summary>
        /// Set a relic's record, either way. Never raises the first-restoration event.
        /// </summary>
        public static void SetRestored(Relic relic, bool restored)
        {
            var qm = QuestEventManager.Instance;
            if (qm == null || relic == null) return;
            if (restored)
            {
                // Returning early keeps a second write from stacking the event or logging a change
                // that did not happen.
                if (IsRestored(relic)) return;
                if (relic.Flag == null) return;
                qm.AddEvent(relic.Flag);
            }
            else
            {
                // Clearing does not need Flag, so it works even for a relic whose registration
                // failed.
                qm.RemoveEvent(FlagUID(relic));
            }
            Plugin.Log?.LogMessage($"[Relics] '{relic.Name}' record set to "
                + (restored ? "RESTORED" : "not restored") + ". State: " + Describe());
        }

        /// <summary>Forget every restoration. Console only.</summary>
        public static void ResetAll()
        {
            var qm = QuestEventManager.Instance;
            if (qm == null) return;
            foreach (var relic in Relics) qm.RemoveEvent(FlagUID(relic));
            Plugin.Log?.LogMessage("[Relics] All restoration records wiped.");
        }

        /// <summary>A genuine first restoration: record it and ring the reactions.</summary>
        internal static void NoticeRestored(Relic relic)
        {
            // The restored check comes first so that a relic is announced at most once per save;
            // the event is only raised after AddEvent has stored the record.
            if (relic == null || IsRestored(relic)) return;
            var qm = QuestEventManager.Instance;
            if (qm == null || relic.Flag == null) return;
            qm.AddEvent(relic.Flag);
            Plugin.Log?.LogMessage(
                $"[Relics] FIRST restoration of '{relic.Name}' recorded ({RestoredCount}/{Relics.Length}). State: "
                + Describe());
            // A failing subscriber is caught and logged so it cannot break the watcher's pass over
            // the remaining relics.
            try { OnFirstRestored?.Invoke(relic); }
            catch (Exception ex) { Plugin.Log?.LogError("[Relics] A reaction to '" + relic.Key + "' threw: " + ex); }
        }

        /// <summary>Fired once, per relic, the first time one is restored.</summary>
        public static event Action<Relic> OnFirstRestored;
    }

    /// <summary>
    /// Watches the player and records a relic the first time it is held in its restored state.
    /// </summary>
    public class RelicRestorationWatcher : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 0.5f;

        private float _nextCheck;
        /// <summary>
        /// Static so that every watcher instance shares one baseline state; it is reset on each
        /// foreground scene load.
        /// </summary>
        private static bool _baselineTaken;

        private void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene,
            UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            CoopGate.Guard("RelicRestorationWatcher.OnSceneLoaded", () =>
            {
                // Background loads leave the baseline alone, so only a real arrival triggers a
                // fresh silent pass.
                if (CoopGate.BackgroundSceneLoad) return;
                _baselineTaken = false;
            });
        }

        private void Update()
        {
            // Polls at most every 0.5 s; for example, a check at time 10.0 schedules the next one
            // no earlier than 10.5.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;
            CoopGate.Guard("RelicRestorationWatcher", Check);
        }

        private static void Check()
        {
            // Recording a restoration is an AddEvent, so only the host does it.
            if (!CoopGate.HasHostAuthority()) return;

            // Nothing is reacted to until the world is settled.
            if (!CoopGate.IsLoadComplete()) return;

            var qm = QuestEventManager.Instance;
            if (qm == null) return;

            var player = CharacterManager.Instance != null
                ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            if (player == null || player.Inventory == null) return;

            // The flag is set before the loop, so even a pass that finds nothing still uses up the
            // baseline.
            bool baseline = !_baselineTaken;
            _baselineTaken = true;

            int baselined = 0;
            foreach (var relic in RelicRestoration.Relics)
            {
                if (RelicRestoration.IsRestored(relic)) continue;
                if (!Holds(player, relic.ItemID)) continue;

                if (baseline)
                {
                    // First pass after a load: a relic already held without a record is
                    // recorded silently instead of being treated as a first restoration.
                    RelicRestoration.SetRestored(relic, true);
                    baselined++;
                }
                else
                {
                    // Only relics that show up after the baseline pass reach here and can summon a
                    // herald.
                    RelicRestoration.NoticeRestored(relic);
                }
            }

            if (baseline && baselined > 0)
                Plugin.Log?.LogMessage($"[Relics] Baseline: {baselined} relic weapon(s) were already held on arrival with no record - recorded silently, no herald. This is the repair for a save whose quest events loaded after its inventory did.");
        }

        private static bool Holds(Character player, int itemID)
        {
            // Both the bag contents and the equipped slots are checked, because an equipped item
            // may not be counted by ItemCount.
            if (player.Inventory.ItemCount(itemID) > 0) return true;

            var eq = player.Inventory.Equipment;
            if (eq == null) return false;
            try
            {
                var slots = eq.EquipmentSlots;
                if (slots == null) return false;
                for (int i = 0; i < slots.Length; i++)
                {
                    var slot = slots[i];
                    if (slot != null && slot.EquippedItem != null
                        && slot.EquippedItem.ItemID == itemID) return true;
                }
            }
            catch { }

            return false;
        }
    }
}
