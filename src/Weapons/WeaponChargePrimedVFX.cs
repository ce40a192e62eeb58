using System.Collections.Generic;
using UnityEngine;

namespace Champions_of_Elatt.Weapons
{
    // Attaches a copy of the configured item visual (its VFX, not its mesh) to the
    // wielder's equipped weapon while that weapon is "primed" (charged and held).
    //
    // The source prefab is copied once into an inactive template at startup and
    // cloned onto a target when needed.
    public static class WeaponChargePrimedVFX
    {
        // Key = "<characterUID>|<baseId>".
        private static readonly Dictionary<string, Attached> _active = new Dictionary<string, Attached>();
        /// <summary>
        /// Keeps the first-attach log to once per BaseId, not once per character.
        /// </summary>
        private static readonly HashSet<string> _loggedAttach = new HashSet<string>();
        /// <summary>
        /// Reused scratch list; entries can't be dropped while the dictionary is being enumerated.
        /// </summary>
        private static readonly List<string> _dead = new List<string>();

        private class Attached
        {
            public GameObject Instance;
            public Transform Parent;
        }

        private static string Key(Character c, WeaponChargeConfig cfg)
        {
            // Example key: a character with UID "abc" and base "bow" gives "abc|bow". One entry
            // per character per config.
            return (string)c.UID + "|" + cfg.BaseId;
        }

        // ------------------------------------------------------------------
        // Template build (one-time, at load)
        // ------------------------------------------------------------------
        public static void BuildTemplate(WeaponChargeConfig cfg)
        {
            if (cfg == null) { return; }

            bool hasPrimary = cfg.PrimedVFXSourceItemID != 0;
            bool hasExtras = cfg.PrimedVFXExtraSources != null && cfg.PrimedVFXExtraSources.Length > 0;
            // Nothing to copy: no template is built, so Sync will never attach anything for this
            // config.
            if (!hasPrimary && !hasExtras) { return; }

            GameObject holder = new GameObject("ChampionsOfElatt_PrimedVFX_" + cfg.BaseId);
            Object.DontDestroyOnLoad(holder);
            // The holder is kept inactive so the template's particles never play at the origin;
            // only clones are activated.
            holder.SetActive(false);

            // Primary source first.
            int copied = AddSource(cfg, holder.transform, cfg.PrimedVFXSourceItemID,
                cfg.PrimedVFXTint, cfg.PrimedVFXShapeLengthScale, cfg.PrimedVFXPositionOffset);

            // Extra sources, each with its own tint, shape-length scale and position offset.
            if (hasExtras)
            {
                for (int i = 0; i < cfg.PrimedVFXExtraSources.Length; i++)
                {
                    PrimedVFXExtraSource extra = cfg.PrimedVFXExtraSources[i];
                    if (extra == null) { continue; }
                    copied += AddSource(cfg, holder.transform, extra.ItemID, extra.Tint,
                        extra.ShapeLengthScale, extra.PositionOffset);
                }
            }

            // If no source produced any FX, the empty holder is destroyed and PrimedVFXTemplate
            // stays unset.
            if (copied == 0)
            {
                Object.Destroy(holder);
                return;
            }

            cfg.PrimedVFXTemplate = holder;
            Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": primed VFX ready (" + copied +
                " FX child(ren) total).");
        }

        // Copies the configured item's own FX into `into`. Returns the number of copied nodes,
        // 0 on a bad config or when nothing was found (logged, never throws).
        private static int AddSource(WeaponChargeConfig cfg, Transform into, int itemID,
            Color? tint, float? shapeLengthScale, Vector3? positionOffset)
        {
            // Item ID 0 means no source is configured; the primary slot uses this to skip itself.
            if (itemID == 0) { return 0; }
            Item sourceItem = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (sourceItem == null)
            {
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": primed VFX source item " + itemID + " not found.");
                return 0;
            }
            Transform src = ResourcesPrefabManager.Instance.GetItemVisualPrefab(sourceItem.VisualPrefabPath);
            if (src == null)
            {
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": no visual prefab for item " +
                    itemID + " (" + sourceItem.VisualPrefabPath + ").");
                return 0;
            }

            GameObject sourceHolder = new GameObject("Source_" + itemID);
            Transform holderT = sourceHolder.transform;
            // Every source gets its own holder so its tint is applied to its own copied FX only.
            holderT.SetParent(into, false);
            holderT.localPosition = Vector3.zero;
            holderT.localRotation = Quaternion.identity;
            holderT.localScale = Vector3.one;

            int count = 0;

            // Direct children first: each child with a ParticleSystem in its subtree and no
            // mesh renderer anywhere in that subtree.
            for (int i = 0; i < src.childCount; i++)
            {
                Transform node = src.GetChild(i);
                // Direct children with no particle system anywhere below them are left out of the
                // copy.
                if (node.GetComponentInChildren<ParticleSystem>(true) == null) { continue; }
                // Nodes with a mesh renderer in their subtree are skipped so the item's model is
                // never copied, only its effects.
                if (node.GetComponentInChildren<MeshRenderer>(true) != null) { continue; }
                if (node.GetComponentInChildren<SkinnedMeshRenderer>(true) != null) { continue; }
                CopyFXNode(node, src, holderT, shapeLengthScale, positionOffset);
                count++;
            }

            // Some items hang their particles under a mesh node, where the direct-child pass
            // cannot find them.
            if (count == 0)
            {
                // Fall back to every ParticleSystem in the whole hierarchy, reduced to its topmost
                // non-mesh ancestor below `src`, copied as one subtree.
                List<Transform> subtreeRoots = new List<Transform>();
                ParticleSystem[] allParticleSystems = src.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < allParticleSystems.Length; i++)
                {
                    Transform containingNode = TopmostNonMeshAncestor(allParticleSystems[i].transform, src);
                    if (containingNode == null) { continue; }
                    // Several particle systems can share one subtree root; each root is copied
                    // only once.
                    if (subtreeRoots.Contains(containingNode)) { continue; }

                    // Skip a root that is already covered by a captured ancestor.
                    bool alreadyCoveredByAncestor = false;
                    for (int j = 0; j < subtreeRoots.Count; j++)
                    {
                        // A root found later can still be an ancestor of one captured earlier;
                        // that earlier root is not removed, so both are copied.
                        if (containingNode.IsChildOf(subtreeRoots[j])) { alreadyCoveredByAncestor = true; break; }
                    }
                    if (!alreadyCoveredByAncestor) { subtreeRoots.Add(containingNode); }
                }
                for (int i = 0; i < subtreeRoots.Count; i++)
                {
                    CopyFXNode(subtreeRoots[i], src, holderT, shapeLengthScale, positionOffset);
                    count++;
                }
                if (count > 0)
                {
                    Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": item " + itemID +
                        " parents its FX under the mesh - used the deep scan.");
                }
            }
            if (count == 0)
            {
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": source item " + itemID +
                    " had no FX children - nothing added. Source hierarchy:");
                // On failure the whole source hierarchy is logged with particle and mesh markers
                // to help choose a different item.
                Transform[] all = src.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    ParticleSystem ps = all[i].GetComponent<ParticleSystem>();
                    bool isMesh = all[i].GetComponent<MeshRenderer>() != null
                               || all[i].GetComponent<SkinnedMeshRenderer>() != null;
                    Plugin.Log?.LogMessage("[WeaponCharge]     '" + all[i].name + "'" +
                        (ps != null ? " [ParticleSystem]" : "") +
                        (isMesh ? " [Mesh]" : ""));
                }
                Object.Destroy(sourceHolder);
                return 0;
            }

            if (tint.HasValue)
            {
                ItemVisualCleanup.TintHierarchy(sourceHolder, tint.Value, cfg.BaseId +
                    " primed VFX (item " + itemID + ")", true);
            }

            Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": primed VFX +" + count +
                " FX child(ren) from item " + itemID + ".");
            return count;
        }

        // Re-parent a copy flat onto `into`, but keep its position composed through any
        // intermediate ancestors between it and the source visual root (not the root itself).
        private static void CopyFXNode(Transform node, Transform source, Transform into,
            float? shapeLengthScale, Vector3? positionOffset)
        {
            GameObject copy = UnityEngine.Object.Instantiate(node.gameObject);
            Transform t = copy.transform;
            // worldPositionStays is false, so the copy's local values are set directly by the
            // composed transform below.
            t.SetParent(into, false);

            // Net transform of this node relative to `source` (exclusive of source's own).
            Vector3 composedPos = node.localPosition;
            Quaternion composedRot = node.localRotation;
            Vector3 composedScale = node.localScale;
            for (Transform hop = node.parent; hop != null && hop != source; hop = hop.parent)
            {
                // Scale, then rotation, then translation are applied at each ancestor on the way
                // up. Example: a node at (0,1,0) under a parent with scale 2 and position (0,0,3)
                // ends up at (0,2,3).
                composedPos = hop.localRotation * Vector3.Scale(composedPos, hop.localScale) + hop.localPosition;
                composedRot = hop.localRotation * composedRot;
                composedScale = Vector3.Scale(composedScale, hop.localScale);
            }
            // The offset is added after composing, so it is measured in the holder's space and not
            // the node's own.
            t.localPosition = composedPos + (positionOffset ?? Vector3.zero);
            t.localRotation = composedRot;
            t.localScale = composedScale;

            if (shapeLengthScale.HasValue)
            {
                ParticleSystem[] psList = copy.GetComponentsInChildren<ParticleSystem>(true);
                for (int j = 0; j < psList.Length; j++)
                {
                    ParticleSystem.ShapeModule sm = psList[j].shape;
                    // Disabled shape modules are left as they are; only the radius is scaled.
                    if (!sm.enabled) { continue; }
                    sm.radius *= shapeLengthScale.Value;
                }
            }
            // The template is inactive, so the copy is active but stays dormant until the holder
            // is cloned and switched on.
            copy.SetActive(true);
        }

        // Walks up from `ps` (excluding `source` itself) to the highest ancestor with no mesh
        // renderer in its subtree. Returns null when `ps` is `source` or holds a mesh renderer.
        private static Transform TopmostNonMeshAncestor(Transform ps, Transform source)
        {
            // The visual root itself is never returned, because copying it would bring the mesh
            // along with it.
            if (ps == source) { return null; }
            if (ps.GetComponentInChildren<MeshRenderer>(true) != null) { return null; }
            if (ps.GetComponentInChildren<SkinnedMeshRenderer>(true) != null) { return null; }

            Transform best = ps;
            for (Transform hop = ps.parent; hop != null && hop != source; hop = hop.parent)
            {
                // The walk stops below the first ancestor that holds a mesh, so the copied
                // subtree never includes a renderer.
                if (hop.GetComponentInChildren<MeshRenderer>(true) != null) { break; }
                if (hop.GetComponentInChildren<SkinnedMeshRenderer>(true) != null) { break; }
                best = hop;
            }
            return best;
        }

        // ------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------

        // Single entry point: show exactly one copy while primed and the wielder's
        // equipped item is the configured weapon. Everything else removes it.
        // Safe to call repeatedly - a no-op when already correct.
        public static void Sync(Character c, WeaponChargeConfig cfg, bool primed)
        {
            if (c == null || cfg == null || cfg.PrimedVFXTemplate == null) { return; }

            string key = Key(c, cfg);
            Attached existing;
            _active.TryGetValue(key, out existing);

            // Not primed is treated the same as no weapon visual: the copy is removed.
            Transform target = primed ? FindWeaponVisual(c, cfg) : null;

            if (target == null)
            {
                if (existing != null) { Drop(key, existing); }
                return;
            }

            // Already correctly attached - leave it alone so the particles keep running.
            if (existing != null && existing.Instance != null && existing.Parent == target)
            {
                return;
            }

            // Weapon changed (or first attach): move it rather than leave a stale one behind.
            if (existing != null) { Drop(key, existing); }
            // Attach replaces the dictionary entry, so each key holds at most one copy.
            Attach(key, cfg, target);
        }

        // Removes any existing copy unconditionally.
        public static void Clear(Character c, WeaponChargeConfig cfg)
        {
            if (c == null || cfg == null) { return; }
            string key = Key(c, cfg);
            Attached existing;
            if (_active.TryGetValue(key, out existing)) { Drop(key, existing); }
        }

        // Keyed removal, for callers that only have the key.
        public static void Forget(string key)
        {
            Attached existing;
            if (_active.TryGetValue(key, out existing)) { Drop(key, existing); }
        }

        // Sweeps entries whose instance or parent has been destroyed.
        public static void PruneDestroyed()
        {
            if (_active.Count == 0) { return; }

            _dead.Clear();
            foreach (KeyValuePair<string, Attached> kv in _active)
            {
                // Unity's overloaded null check is also true for destroyed objects, which catches
                // copies whose weapon visual was torn down.
                if (kv.Value == null || kv.Value.Instance == null || kv.Value.Parent == null)
                {
                    _dead.Add(kv.Key);
                }
            }
            // Removal happens after the enumeration, since changing _active inside the foreach
            // would throw.
            for (int i = 0; i < _dead.Count; i++)
            {
                Attached a;
                if (_active.TryGetValue(_dead[i], out a)) { Drop(_dead[i], a); }
            }
        }

        private static void Attach(string key, WeaponChargeConfig cfg, Transform target)
        {
            GameObject inst = UnityEngine.Object.Instantiate(cfg.PrimedVFXTemplate);
            Transform t = inst.transform;
            // Direct child of the equipped visual, identity transform.
            t.SetParent(target, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;

            inst.SetActive(true);

            // Activate every child before touching the particles.
            Transform[] children = inst.GetComponentsInChildren<Transform>(true);
            // Clones inherit the template's inactive flags on some nodes, so every child is
            // switched on explicitly.
            for (int i = 0; i < children.Length; i++)
            {
                children[i].gameObject.SetActive(true);
            }

            int started = 0;
            ParticleSystem[] allSystems = inst.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < allSystems.Length; i++)
            {
                ParticleSystem ps = allSystems[i];

                ParticleSystem.EmissionModule em = ps.emission;
                // Emission and the renderer may have been turned off on the source item's prefab,
                // so both are re-enabled here.
                em.enabled = true;

                ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                if (psr != null) { psr.enabled = true; }

                if (cfg.PrimedVFXLoop)
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.loop = true;
                }

                // Restart so a re-attach reads as a clean "on", not a half-finished cycle.
                ps.Clear(true);
                ps.Play(true);
                started++;
            }

            // The parent is stored so Sync can tell when the weapon visual has changed.
            _active[key] = new Attached { Instance = inst, Parent = target };

            if (_loggedAttach.Add(cfg.BaseId))
            {
                Plugin.Log?.LogMessage("[WeaponCharge] " + cfg.BaseId + ": primed VFX attached to '" +
                    target.name + "' (" + started + " particle systems started).");
            }
        }

        private static void Drop(string key, Attached a)
        {
            if (a != null && a.Instance != null)
            {
                UnityEngine.Object.Destroy(a.Instance);
            }
            // The entry is removed even when its instance is already destroyed, so stale keys do
            // not pile up.
            _active.Remove(key);
        }

        private static Transform FindWeaponVisual(Character c, WeaponChargeConfig cfg)
        {
            if (c.Inventory == null || c.Inventory.Equipment == null) { return null; }
            // Only the right-hand slot is checked, so the weapon is only primed when it is held in
            // that hand.
            Item w = c.Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.RightHand);
            // If a different item is equipped, there is no target and Sync removes the copy.
            if (w == null || w.ItemID != cfg.WeaponItemID) { return null; }

            // The item's current live visual.
            ItemVisual visual = w.CurrentVisual;
            return visual != null ? visual.transform : null;
        }
    }
}
