/*
 * Warms the summon's equipment visuals so the first summon doesn't stall. The first time
 * SideLoader reports gameplay resumed after loading, a coroutine loads each listed item's world
 * and special visuals, one per frame. It can also instantiate each visual far below the map with
 * collisions off and destroy it 0.1 s later. The done flag is static, so later loads and any other
 * instance skip the warm-up.
 */
using System;
using System.Collections;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt.Cleric
{
    public class SpiritualWeaponPreloader : MonoBehaviour
    {
        /// The skeleton's display equipment, warmed once so the first summon
        /// doesn't stall.
        public static readonly int[] SummonEquipmentIDs = new[]
        {
            -1953,
            -1954,
            -1955,
            -1956,
        };

        /// Also warm the renderers by instantiating a throwaway copy.
        public const bool WarmRenderers = true;

        /// <summary>
        /// Static, so it is shared by all instances and lasts for the whole process.
        /// </summary>
        private static bool _warmed;

        /// Parked far below the map so the one-off instance stays out of the way.
        private static readonly Vector3 WarmupPosition = new Vector3(0f, -10000f, 0f);

        private void Awake()
        {
            // Subscribed in Awake and removed in OnDestroy, so the static event never calls a
            // destroyed component.
            SL.OnGameplayResumedAfterLoading += OnGameplayResumed;
        }

        private void OnDestroy()
        {
            SL.OnGameplayResumedAfterLoading -= OnGameplayResumed;
        }

        private void OnGameplayResumed()
        {
            if (_warmed) return;
            // Set before the coroutine starts, so a warm-up that fails or is cut short is not
            // retried.
            _warmed = true;

            StartCoroutine(WarmRoutine());
        }

        private IEnumerator WarmRoutine()
        {
            var prefabManager = ResourcesPrefabManager.Instance;
            // The flag is already set at this point, so a missing prefab manager means nothing is
            // warmed this session.
            if (prefabManager == null) yield break;

            // Counts visuals rather than items: four IDs with both visuals each give at most 8.
            int loaded = 0;
            foreach (int id in SummonEquipmentIDs)
            {
                var item = prefabManager.GetItemPrefab(id);
                if (item == null)
                {
                    Plugin.Log?.LogMessage($"[SpiritualWeapon] Preload: item {id} not found - skipped.");
                    continue;
                }

                if (WarmOne(item, special: false)) loaded++;
                yield return null; // one per frame, not all at once
                // Warms the special visual of the same item.
                if (WarmOne(item, special: true)) loaded++;
                yield return null;
            }

            Plugin.Log?.LogMessage($"[SpiritualWeapon] Preload complete - {loaded} summon visual(s) warmed; the first summon should no longer stall.");
        }

        private bool WarmOne(Item item, bool special)
        {
            Transform prefab = null;
            try
            {
                // Any exception from GetItemVisual is logged and counted as not loaded.
                prefab = item.GetItemVisual(special);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[SpiritualWeapon] Preload: could not load {(special ? "special" : "world")} visual for {item.ItemID}: {e.Message}");
            }
            if (prefab == null) return false;

            // If WarmRenderers were false, loading the visual alone would count as warmed.
            if (!WarmRenderers) return true;

            WarmRendererOnce(prefab);
            return true;
        }

        private void WarmRendererOnce(Transform prefab)
        {
            GameObject go = null;
            try
            {
                // The copy is placed at WarmupPosition with no rotation.
                go = UnityEngine.Object.Instantiate(
                    prefab.gameObject,
                    WarmupPosition,
                    Quaternion.identity);

                // Activate the copy with colliders off and no collision
                // detection, then discard it.
                foreach (var c in go.GetComponentsInChildren<Collider>(true))
                    c.enabled = false;
                // Rigidbodies are kept from detecting collisions as well, not only the colliders.
                foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
                    rb.detectCollisions = false;

                // Activates the copy so its components run once before it is discarded.
                go.SetActive(true);

            }
            catch (Exception e)
            {
                Plugin.Log?.LogMessage($"[SpiritualWeapon] Preload: renderer warm failed for '{prefab.name}': {e.Message}");
            }
            finally
            {
                // The finally block destroys the copy even if disabling or activating it threw.
                // The 0.1 s delay keeps it alive for a few frames.
                if (go != null)
                    UnityEngine.Object.Destroy(go, 0.1f);
            }
        }
    }
}
