using System.Collections;
using SideLoader.Managers;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    // One-time items left lying at fixed spots in specific scenes.
    //
    // The host places each one as a network item, so every guest sees the same item. Once a
    // player has picked it up it is recorded and never placed again.
    public static class WorldItemSpawner
    {
        // Quest family the pickup flags are registered under.
        const string FamilyName = "ChampionsOfElatt";

        // Set once the item has been picked up. Each item gets its own flag.
        static string FlagUID(WorldItem item) => "championsofelatt.worlditem." + item.Key;

        /// <summary>How often a lying item is checked for having been picked up.</summary>
        const float WatchIntervalSeconds = 0.5f;

        // ============================================================================
        // THE TABLE. One row per item.
        // ============================================================================
        public static readonly WorldItem[] Items = new WorldItem[0];

        public class WorldItem
        {
            /// <summary>
            /// Must be unique and stable across releases: it names the pickup flag kept in saves.
            /// </summary>
            public string  Key;
            public int     ItemID;
            public string  Scene;
            public Vector3 Position;
            public Vector3 Rotation = Vector3.zero;

            // Runtime state only; rebuilt every session.
            [System.NonSerialized] public QuestEventSignature Flag;
            /// <summary>The item lying in the world now, or null.</summary>
            [System.NonSerialized] public Item Live;
        }

        // ============================================================================
        // INIT - registers the pickup flags.
        // ============================================================================
        public static void Init()
        {
            foreach (var item in Items)
            {
                item.Flag = CustomQuests.CreateQuestEvent(
                    FlagUID(item), false, false, true, FamilyName,
                    "World item taken - " + item.Key,
                    "Set once this item has been picked up, so it is never placed again.");

                // Without a flag the pickup cannot be recorded, so the item returns on every load.
                if (item.Flag == null)
                    Plugin.Log?.LogError("[WorldItem] Could not register the pickup flag for '" + item.Key + "' - that "
                        + "item will be placed again every time the area is loaded.");
            }

            Plugin.Log?.LogMessage("[WorldItem] " + Items.Length + " world item(s) registered.");
        }

        // ============================================================================
        // PLACEMENT - host only.
        // ============================================================================
        public static IEnumerator SpawnAllRoutine()
        {
            if (!CoopGate.HasHostAuthority()) yield break;

            var scene = SceneManagerHelper.ActiveSceneName;
            var placed = 0;

            foreach (var item in Items)
            {
                if (item.Scene != scene) continue;
                // Taken while this visit's watcher was not looking, or on an earlier visit.
                NoticeTaken(item);
                if (HasBeenTaken(item)) continue;
                // Still lying from an earlier pass of this visit.
                if (item.Live != null) continue;

                yield return NpcPacing.WaitForCalm("placing world item '" + item.Key + "'");
                if (SceneManagerHelper.ActiveSceneName != scene) yield break;
                if (!CoopGate.HasHostAuthority()) yield break;

                if (Place(item)) placed++;
                yield return null;
            }

            // The watcher runs on its own, so this routine's callers are not held for the visit.
            if (placed > 0) Quests.QuestDirector.Run(WatchRoutine(scene));
        }

        static bool Place(WorldItem item)
        {
            var live = ItemManager.Instance.GenerateItemNetwork(item.ItemID);
            if (live == null)
            {
                Plugin.Log?.LogWarning("[WorldItem] '" + item.Key + "' (" + item.ItemID + ") could not be generated - not placed.");
                return false;
            }

            live.transform.SetParent(null);
            live.transform.position = item.Position;
            live.transform.rotation = Quaternion.Euler(item.Rotation);
            item.Live = live;

            Plugin.Log?.LogMessage("[WorldItem] Placed '" + item.Key + "' (" + live.Name + ") in " + item.Scene + " at " + item.Position + ".");
            return true;
        }

        // Records pickups while the player stays in the scene the items were placed in.
        static IEnumerator WatchRoutine(string scene)
        {
            while (SceneManagerHelper.ActiveSceneName == scene)
            {
                var lying = 0;
                foreach (var item in Items)
                {
                    NoticeTaken(item);
                    if (item.Live != null) lying++;
                }
                if (lying == 0) yield break;

                yield return new WaitForSeconds(WatchIntervalSeconds);
            }
        }

        // ----- Pickup detection -----

        // A picked-up item has been moved into a pouch or bag, so it has a parent; one still lying has none.
        static void NoticeTaken(WorldItem item)
        {
            if (item.Live == null || item.Live.transform.parent == null) return;

            item.Live = null;
            MarkTaken(item);
        }

        public static bool HasBeenTaken(WorldItem item)
        {
            var events = QuestEventManager.Instance;
            if (events == null) return false;
            return events.GetEventCurrentStack(FlagUID(item)) > 0;
        }

        static void MarkTaken(WorldItem item)
        {
            if (!CoopGate.HasHostAuthority() || HasBeenTaken(item)) return;

            var events = QuestEventManager.Instance;
            if (events == null || item.Flag == null)
            {
                Plugin.Log?.LogError("[WorldItem] '" + item.Key + "' was picked up but the flag could not be saved - it "
                    + "will be back the next time this area is loaded.");
                return;
            }

            events.AddEvent(item.Flag, 1);
            Plugin.Log?.LogMessage("[WorldItem] '" + item.Key + "' has been picked up - recorded, it will not be placed again.");
        }

        // ============================================================================
        // RESET - forgets every pickup and removes the items still lying.
        // ============================================================================
        public static void ResetAll()
        {
            var events = QuestEventManager.Instance;
            var cleared = 0;
            var removed = 0;

            foreach (var item in Items)
            {
                // An item picked up since the last check is the player's now, not the world's.
                NoticeTaken(item);

                if (events != null && HasBeenTaken(item)) { events.RemoveEvent(FlagUID(item), true); cleared++; }

                if (item.Live != null)
                {
                    ItemManager.Instance.DestroyItem(item.Live.UID);
                    item.Live = null;
                    removed++;
                }
            }

            Plugin.Log?.LogMessage("[WorldItem] Reset - " + cleared + " pickup record(s) forgotten, " + removed
                + " lying item(s) removed. They are all due again.");
        }
    }
}
