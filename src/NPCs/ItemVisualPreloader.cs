using System;
using System.Collections;
using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// Warms the visual prefabs of a set of items, one per frame, so the first character that
    /// wears them does not pay for loading them. Each visual found is also instantiated once, far
    /// below the map, to warm its renderers.
    /// </summary>
    public static class ItemVisualPreloader
    {
        /// <summary>Parked far below the map so the one-off copies stay out of sight.</summary>
        private static readonly Vector3 WarmupPosition = new Vector3(0f, -10000f, 0f);

        public static IEnumerator WarmRoutine(IEnumerable<int> itemIDs, string label)
        {
            ResourcesPrefabManager prefabs = ResourcesPrefabManager.Instance;
            if (prefabs == null || itemIDs == null) yield break;

            // The same piece worn by several NPCs is warmed once.
            var seen = new HashSet<int>();
            int items = 0, warmed = 0, missing = 0;

            foreach (int id in itemIDs)
            {
                if (!seen.Add(id)) continue;
                Item item = prefabs.GetItemPrefab(id);
                if (item == null)
                {
                    missing++;
                    continue;
                }
                items++;

                // Weapons show their world visual, armour its special (worn) one; both are
                // warmed, since either may be what a character puts on.
                if (Warm(VisualOf(item, false))) warmed++;
                yield return null;
                if (Warm(VisualOf(item, true))) warmed++;
                yield return null;
            }

            Plugin.Log?.LogMessage("[Preload] " + label + ": " + warmed + " visual(s) of " + items + " item(s) warmed"
                + (missing > 0 ? ", " + missing + " item(s) not loaded." : "."));
        }

        /// <summary>The pack's own visual first, so custom textures come along; else the game's prefab.</summary>
        private static Transform VisualOf(Item item, bool special)
        {
            try
            {
                CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
                Transform own = link == null ? null : special ? link.ItemSpecialVisuals : link.ItemVisuals;
                return own != null ? own : item.GetItemVisual(special);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Preload] No " + (special ? "special" : "world") + " visual for " + item.ItemID + ": " + e.Message);
                return null;
            }
        }

        private static bool Warm(Transform prefab)
        {
            if (prefab == null) return false;
            GameObject copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(prefab.gameObject, WarmupPosition, Quaternion.identity);
                // Nothing of the copy may touch the world during its short life.
                foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                foreach (Rigidbody rb in copy.GetComponentsInChildren<Rigidbody>(true)) rb.detectCollisions = false;
                copy.SetActive(true);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage("[Preload] Could not warm '" + prefab.name + "': " + e.Message);
                return false;
            }
            finally
            {
                // Kept for at least a frame so its renderers are drawn once.
                if (copy != null) UnityEngine.Object.Destroy(copy, 0.1f);
            }
        }
    }
}
