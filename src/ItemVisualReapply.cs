using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Puts an asset-bundle model onto an item's cloned visual when the pack's own visual
    /// assignment did not take, leaving the item showing the model it was cloned from.
    /// </summary>
    public static class ItemVisualReapply
    {
        /// <summary>Name the bundle model carries under the item's visual, so a second call finds it.</summary>
        private const string ModelPrefix = "BundleVisual_";

        public static void ForceApplyAssetBundleVisual(int itemID, string packName, string bundleName, string prefabName)
        {
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null)
            {
                Plugin.Log?.LogMessage("[VisualReapply] Item " + itemID + " not found.");
                return;
            }

            SLPack pack = SL.GetSLPack(packName);
            AssetBundle bundle;
            if (pack == null || !pack.AssetBundles.TryGetValue(bundleName, out bundle) || bundle == null)
            {
                Plugin.Log?.LogMessage("[VisualReapply] Pack '" + packName + "' has no asset bundle '" + bundleName + "' - item " + itemID + " keeps its visual.");
                return;
            }

            GameObject model = bundle.LoadAsset<GameObject>(prefabName);
            if (model == null)
            {
                Plugin.Log?.LogMessage("[VisualReapply] Bundle '" + bundleName + "' has no prefab '" + prefabName + "'. Assets in it: "
                    + string.Join(", ", bundle.GetAllAssetNames()));
                return;
            }

            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetItemVisualLink(item);
            if (link == null || link.ItemVisuals == null)
            {
                Plugin.Log?.LogMessage("[VisualReapply] No cloned visual for item " + itemID + " (not cloned yet?).");
                return;
            }

            Transform visual = link.ItemVisuals;
            string modelName = ModelPrefix + prefabName;
            if (visual.Find(modelName) != null)
            {
                Plugin.Log?.LogMessage("[VisualReapply] Item " + itemID + " already shows '" + prefabName + "'.");
                return;
            }

            // The cloned-from model's children go; the visual root stays, because it carries the
            // ItemVisual the game drives.
            int removed = 0;
            for (int i = visual.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(visual.GetChild(i).gameObject);
                removed++;
            }

            // A mesh on the root itself would still draw the old model under the new one.
            Renderer rootRenderer = visual.GetComponent<Renderer>();
            if (rootRenderer != null) rootRenderer.enabled = false;

            GameObject copy = Object.Instantiate(model);
            copy.name = modelName;
            copy.transform.SetParent(visual, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);

            Plugin.Log?.LogMessage("[VisualReapply] Item " + itemID + " (" + item.Name + "): replaced " + removed
                + " cloned part(s) with '" + prefabName + "' from '" + bundleName + "'.");
        }
    }
}
