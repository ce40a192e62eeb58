/*
 * Copies a ghost material from one source item's special visual prefab onto the visuals of other
 * items. ApplyTo resolves the material through Resolve, which searches the source prefab's
 * renderers by material name and caches the result. Apply then looks up each item's SideLoader
 * visuals link, and ApplyToVisual replaces every material slot on the renderers under its three
 * visual transforms. Nothing is changed when the material cannot be found.
 */
using UnityEngine;
using SideLoader;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Makes other items' visuals render in the ghost material that ships on
    /// the visuals of a source item.
    /// </summary>
    public static class GhostMaterial
    {
        public const int SourceItemID = 3200040;

        public const string SourceMaterialName = "mat_cha_beggarMaleArmorSummonedGhost";

        private static Material _ghost;

        /// <summary>
        /// This is set at the start of Resolve, before the lookup, so a lookup that finds nothing
        /// is not repeated and later calls also get null.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// Puts the ghost material on each item.
        /// </summary>
        public static void ApplyTo(params int[] itemIDs)
        {
            Material ghost = Resolve();
            if (ghost == null)
            {
                Plugin.Log?.LogMessage("[Ghost] Could not find '" + SourceMaterialName + "' on item " + SourceItemID + " - no items were ghosted.");
                return;
            }

            // Items are handled independently, so one that is not loaded or has no visuals link is
            // logged and skipped without stopping the rest.
            for (int i = 0; i < itemIDs.Length; i++)
            {
                Apply(itemIDs[i], ghost);
            }
        }

        /// <summary>
        /// Finds the ghost material on the source item's special visual prefab.
        /// Looked up once; the result is cached.
        /// </summary>
        private static Material Resolve()
        {
            if (_resolved) return _ghost;
            _resolved = true;

            Item source = ResourcesPrefabManager.Instance.GetItemPrefab(SourceItemID);
            if (source == null) return null;

            Transform visual = ResourcesPrefabManager.Instance.GetItemVisualPrefab(source.SpecialVisualPrefabDefaultPath);
            if (visual == null) return null;

            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // Using StartsWith rather than equality lets names with a suffix, such as "
                    // (Instance)", still match, and the first matching slot on any renderer wins.
                    if (m.name.StartsWith(SourceMaterialName))
                    {
                        _ghost = m;
                        Plugin.Log?.LogMessage("[Ghost] Source material '" + m.name + "' (shader '"
                            + (m.shader != null ? m.shader.name : "<null>") + "') found on item " + SourceItemID + ".");
                        return _ghost;
                    }
                }
            }

            return null;
        }

        private static void Apply(int itemID, Material ghost)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null)
            {
                Plugin.Log?.LogMessage("[Ghost] Item " + itemID + " is not loaded - skipped. (Is its folder still sitting in 'Outputted Ghost Assets' rather than 'Items'?)");
                return;
            }

            SideLoader.CustomItemVisuals.ItemVisualsLink link = SideLoader.CustomItemVisuals.GetItemVisualLink(item);

            if (link == null)
            {
                Plugin.Log?.LogMessage("[Ghost] Item " + itemID + " has no cloned visuals - skipped.");
                return;
            }

            // The count sums renderers across the normal, special and special female visuals, and
            // any of these that is null adds 0.
            int changed = 0;
            changed += ApplyToVisual(link.ItemVisuals,              ghost);
            changed += ApplyToVisual(link.ItemSpecialVisuals,       ghost);
            changed += ApplyToVisual(link.ItemSpecialFemaleVisuals, ghost);

            Plugin.Log?.LogMessage("[Ghost] Item " + itemID + " (" + item.Name + "): " + changed + " renderer(s) switched to the ghost material.");
        }

        private static int ApplyToVisual(Transform visual, Material ghost)
        {
            if (visual == null) return 0;

            int changed = 0;
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;

                // Every material slot of the renderer gets the ghost material.
                Material[] slots = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                // The array is sized at least 1, so 3 existing slots become 3 ghost entries and a
                // renderer with no slots still gets one.
                for (int slot = 0; slot < slots.Length; slot++) slots[slot] = ghost;
                r.sharedMaterials = slots;
                changed++;
            }
            return changed;
        }
    }
}
