/*
 * Keeps registered items' worn materials in line with SideLoader's tracked templates and offers
 * log dumps that compare two items' template materials. Register fills a static list that Update
 * reads every half second for each living character. Check looks only at the registered slot, and
 * it replaces each material instance it has not yet seen with the matching template found by
 * FindTemplateMaterial. The static handled set is shared by every instance of the component, so
 * each material instance ID is corrected at most once for the whole process. The two Dump methods
 * are independent diagnostics that reuse the same template lookup and only write to the log.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Watches registered items on every living character's equipment and, on first sighting of each
    /// material instance, logs its state and replaces it with the template material SideLoader tracks
    /// for the item's custom visual prefab. Also offers diagnostic dumps comparing two items' templates.
    /// </summary>
    public class ItemMaterialGuard : MonoBehaviour
    {
        /// <summary>
        /// Throttles Update so a full scan of every character runs at most twice per second, not
        /// every frame.
        /// </summary>
        private const float SyncIntervalSeconds = 0.5f;

        /// <summary>
        /// Static, so registrations made before or after the component exists are all seen by any
        /// instance.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Holds material instance IDs that have already been looked at, whether or not they were
        /// replaced; it is never cleared.
        /// </summary>
        private static readonly HashSet<int> _handled = new HashSet<int>();

        /// <summary>
        /// Starts at zero, so the first Update after an item is registered scans at once.
        /// </summary>
        private float _nextSync;

        private static readonly SideLoader.VisualPrefabType[] VisualTypes = new[]
        {
            SideLoader.VisualPrefabType.SpecialVisualPrefabDefault,
            SideLoader.VisualPrefabType.VisualPrefab,
            SideLoader.VisualPrefabType.SpecialVisualPrefabFemale,
        };

        private class Entry
        {
            public int ItemID;
            public EquipmentSlot.EquipmentSlotIDs Slot;    // the slot each item is actually equipped in
            public string Label;
        }

        /// <summary>
        /// Duplicates are not filtered, so registering the same item twice makes Check run twice
        /// for it on each pass.
        /// </summary>
        public static void Register(int itemID, EquipmentSlot.EquipmentSlotIDs slot,
            string label = null)
        {
            _entries.Add(new Entry
            {
                ItemID = itemID,
                Slot = slot,
                Label = label ?? ("item " + itemID)
            });
        }

        private void Update()
        {
            if (_entries.Count == 0) return;
            // With time 3.2 and the next sync at 3.5 this returns; at 3.5 the scan runs and the
            // next one is set for 4.0.
            if (Time.time < _nextSync) return;
            _nextSync = Time.time + SyncIntervalSeconds;

            var cm = CharacterManager.Instance;
            if (cm == null) return;

            foreach (var c in cm.Characters.Values)
            {
                // Dead characters and characters without equipment are skipped, so their items are
                // never corrected.
                if (c == null || !c.Alive || c.Inventory == null || c.Inventory.Equipment == null) continue;
                for (int i = 0; i < _entries.Count; i++) Check(c, _entries[i]);
            }
        }

        private static void Check(Character c, Entry e)
        {
            // only inspect the slot the item is registered for
            Item item = c.Inventory.Equipment.GetEquippedItem(e.Slot);
            // Another item in the registered slot, or the same item in a different slot, is
            // ignored.
            if (item == null || item.ItemID != e.ItemID) return;
            ItemVisual visual = item.CurrentVisual;
            if (visual == null) return;

            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            int slotCount = 0;
            // Counts every material slot across all child renderers, including null ones; this
            // total decides how the template is matched.
            foreach (var r in renderers) slotCount += r.sharedMaterials.Length;

            foreach (var renderer in renderers)
            {
                // Unity reports an unused slot as a null entry in sharedMaterials, so skip those
                Material[] mats = renderer.sharedMaterials;
                // Tracks whether this renderer's copied array needs to be written back. Edits to
                // the array returned by sharedMaterials do not reach the renderer until it is
                // assigned.
                bool changed = false;
                for (int slot = 0; slot < mats.Length; slot++)
                {
                    Material m = mats[slot];
                    if (m == null) continue;

                    // This log line is written on every pass for every watched material, including
                    // ones already handled, so it repeats twice a second while the item is worn.
                    Plugin.Log?.LogMessage(
                        $"[MaterialGuard] {e.Label} WATCH: slot {slot} mat instanceID={m.GetInstanceID()} " +
                        $"specGlossMap={System.Array.IndexOf(m.shaderKeywords, "_SPECGLOSSMAP") >= 0} " +
                        $"smoothMax={(m.HasProperty("_SmoothMax") ? m.GetFloat("_SmoothMax").ToString("F3") : "n/a")}");

                    if (!_handled.Add(m.GetInstanceID())) continue;    // already handled this instance
                    // With a single slot in the whole visual, any template is accepted. With two
                    // renderers of one slot each, slotCount is 2, so each material must match a
                    // template by name.
                    Material template = FindTemplateMaterial(e.ItemID, slotCount == 1 ? null : m.name);
                    if (template == null)
                        Plugin.Log?.LogMessage($"[MaterialGuard] {e.Label}: no tracked template material found - a freshly-worn instance was left uncorrected.");
                    else if (!ReferenceEquals(template, m))
                    {
                        // After the swap the template itself shows up on the next pass; its ID is
                        // then added to the handled set and it compares equal to itself, so
                        // nothing more happens.
                        mats[slot] = template;
                        changed = true;
                        Plugin.Log?.LogMessage($"[MaterialGuard] {e.Label}: replaced a freshly-worn material instance with the tracked-correct object.");
                    }
                }
                if (changed)
                    renderer.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Known-correct template material from SideLoader's tracked material map for the item's
        /// custom visual prefabs; returns the first non-null material found or, given a material
        /// name, the first whose name matches it, ignoring Unity's instance suffix.
        /// </summary>
        private static Material FindTemplateMaterial(int itemID, string name = null)
        {
            // No prefab for the ID means no lookup at all, and both Check and the dumps treat the
            // null as "not found".
            var item = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (item == null) return null;
            // "Blade (Instance)" becomes "Blade", so a runtime instance can match the template
            // asset it was cloned from.
            string baseName = name?.Replace(" (Instance)", "");
            foreach (var type in VisualTypes)
            {
                var mats = SideLoader.CustomItemVisuals.GetMaterials(item, type);
                if (mats == null) continue;
                // Only the first such material of the first matching visual type is returned.
                // Check asks for any material only when the visual has exactly one material slot.
                foreach (var m in mats)
                    if (m != null && (baseName == null || m.name.Replace(" (Instance)", "") == baseName)) return m;
            }
            // Reached when no visual type yields a material, or when none of them matches the
            // requested name.
            return null;
        }

        /// <summary>
        /// Logs the SideLoader-visible shader properties and all texture slots of two items' template
        /// materials side by side, flagging differences.
        /// </summary>
        public static void DumpEverything(int itemA, int itemB)
        {
            Material a = FindTemplateMaterial(itemA);
            Material b = FindTemplateMaterial(itemB);
            if (a == null || b == null)
            {
                // When both lookups fail, only item A is named in the message.
                Plugin.Log?.LogMessage($"[MaterialGuard] DumpEverything: could not find material for {(a == null ? "item " + itemA : "item " + itemB)}.");
                return;
            }

            Plugin.Log?.LogMessage($"[MaterialGuard] EXHAUSTIVE DUMP: item {itemA} ('{a.name}') vs item {itemB} ('{b.name}')");

            var propsA = SideLoader.CustomTextures.GetProperties(a);
            var propsB = SideLoader.CustomTextures.GetProperties(b);
            var byName = new Dictionary<string, SideLoader.SL_Material.ShaderProperty>();
            // Indexes B's properties by name so each of A's can be paired with it. A later entry
            // with the same name overwrites an earlier one.
            foreach (var p in propsB) byName[p.Name] = p;

            // Only A's properties are walked, so a property present only on B is never listed.
            foreach (var p in propsA)
            {
                string valA = ValueString(p);
                string valB = byName.TryGetValue(p.Name, out var other) ? ValueString(other) : "<missing on B>";
                string diff = valA == valB ? "" : "   <<< DIFFERENT";
                Plugin.Log?.LogMessage($"[MaterialGuard]   {p.Name}: A={valA} | B={valB}{diff}");
            }

            var texA = new HashSet<string>(a.GetTexturePropertyNames());
            var texB = new HashSet<string>(b.GetTexturePropertyNames());
            // Builds the union of texture names: A's names first, then names found only on B, each
            // listed once.
            var allTex = new List<string>(texA);
            foreach (var t in texB)
                if (!texA.Contains(t)) allTex.Add(t);

            foreach (var t in allTex)
            {
                // Textures are compared by name, size, offset and scale, not by object identity,
                // so two different textures with equal details show as equal.
                string descA = Describe(a, t);
                string descB = Describe(b, t);
                string diff = descA == descB ? "" : "   <<< DIFFERENT";
                Plugin.Log?.LogMessage($"[MaterialGuard]   TEX {t}: A={descA} | B={descB}{diff}");
            }
        }

        private static string ValueString(SideLoader.SL_Material.ShaderProperty p)
        {
            if (p is SideLoader.SL_Material.FloatProp f) return f.Value.ToString("F6");
            if (p is SideLoader.SL_Material.ColorProp col) return col.Value.ToString();
            if (p is SideLoader.SL_Material.VectorProp vec) return vec.Value.ToString();
            // Any other property kind prints the same placeholder on both sides, so such pairs are
            // never flagged as different.
            return "<?>";
        }

        private static string Describe(Material m, string texName)
        {
            if (!m.HasProperty(texName)) return "<no such property on this material>";
            Texture tex = m.GetTexture(texName);
            if (tex == null) return "<null>";
            Vector2 offset = m.GetTextureOffset(texName);
            Vector2 scale = m.GetTextureScale(texName);
            return $"{tex.name} {tex.width}x{tex.height} offset={offset} scale={scale}";
        }

        /// <summary>
        /// Logs the material-level settings and every shader property of two items' template
        /// materials side by side, flagging differences.
        /// </summary>
        public static void DumpFullShaderProperties(int itemA, int itemB)
        {
            Material a = FindTemplateMaterial(itemA);
            Material b = FindTemplateMaterial(itemB);
            if (a == null || b == null)
            {
                Plugin.Log?.LogMessage($"[MaterialGuard] DumpFullShaderProperties: could not find material for {(a == null ? "item " + itemA : "item " + itemB)}.");
                return;
            }

            Plugin.Log?.LogMessage($"[MaterialGuard] FULL SHADER DUMP: item {itemA} ('{a.name}', shader={a.shader.name}) vs item {itemB} ('{b.name}', shader={b.shader.name})");

            LogFieldCompare("renderQueue", a.renderQueue.ToString(), b.renderQueue.ToString());
            LogFieldCompare("globalIlluminationFlags", a.globalIlluminationFlags.ToString(), b.globalIlluminationFlags.ToString());
            LogFieldCompare("doubleSidedGI", a.doubleSidedGI.ToString(), b.doubleSidedGI.ToString());
            LogFieldCompare("enableInstancing", a.enableInstancing.ToString(), b.enableInstancing.ToString());
            // Keywords are joined in the order each material reports them, so the same set in a
            // different order is flagged as different.
            LogFieldCompare("shaderKeywords", string.Join(",", a.shaderKeywords), string.Join(",", b.shaderKeywords));

            var propsA = ShaderPropertyNames(a.shader);
            var propsB = ShaderPropertyNames(b.shader);
            var allProps = new List<string>(propsA.Keys);
            foreach (var name in propsB.Keys)
                if (!propsA.ContainsKey(name)) allProps.Add(name);

            foreach (var name in allProps)
            {
                // The type is taken from A's shader when it has the property and otherwise from
                // B's, and that one type is used to read both materials.
                if (!propsA.TryGetValue(name, out ShaderPropertyType type))
                    propsB.TryGetValue(name, out type);
                string valA = FullPropValue(a, name, type);
                string valB = FullPropValue(b, name, type);
                LogFieldCompare($"{name} [{type}]", valA, valB);
            }
        }

        private static void LogFieldCompare(string label, string a, string b)
        {
            string diff = a == b ? "" : "   <<< DIFFERENT";
            Plugin.Log?.LogMessage($"[MaterialGuard]   {label}: A={a} | B={b}{diff}");
        }

        private static Dictionary<string, ShaderPropertyType> ShaderPropertyNames(Shader s)
        {
            var result = new Dictionary<string, ShaderPropertyType>();
            int count = s.GetPropertyCount();
            for (int i = 0; i < count; i++)
                result[s.GetPropertyName(i)] = s.GetPropertyType(i);
            return result;
        }

        private static string FullPropValue(Material m, string name, ShaderPropertyType type)
        {
            // Checked first, so a property that exists only on the other shader prints a note
            // instead of being read.
            if (!m.HasProperty(name)) return "<not on this material's shader>";
            switch (type)
            {
                case ShaderPropertyType.Color:
                    return m.GetColor(name).ToString();
                case ShaderPropertyType.Vector:
                    return m.GetVector(name).ToString();
                case ShaderPropertyType.Float:
                // Range properties hold a float value, so they share the float formatting with six
                // decimals.
                case ShaderPropertyType.Range:
                    return m.GetFloat(name).ToString("F6");
                case ShaderPropertyType.Texture:
                    Texture tex = m.GetTexture(name);
                    if (tex == null) return "<null>";
                    // Uses the same description format as Describe, so texture lines from both
                    // dumps can be compared by eye.
                    return $"{tex.name} {tex.width}x{tex.height} offset={m.GetTextureOffset(name)} scale={m.GetTextureScale(name)}";
                default:
                    // Property types not listed above print this placeholder on both sides and so
                    // never show a difference.
                    return "<unhandled type>";
            }
        }
    }
}
