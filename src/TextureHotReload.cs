/*
 * Lets a developer press a registered key to reload an item's texture PNGs from disk onto the live
 * materials without restarting the game. Register adds an entry to a static list. On each frame,
 * Update checks every entry's key and calls Reload for any that fired. Reload loads whichever
 * known slot files exist in the entry's folder, collects the item prefab's materials plus those of
 * any matching equipped items, and sets each loaded texture on the property whose name matches
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SideLoader;
using UnityEngine;

namespace Champions_of_Elatt
{
    public class TextureHotReload : MonoBehaviour
    {
        /// <summary>
        /// Checked at the top of Update; when false no keys are polled and no reload happens.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Filled only by Register and never cleared, and it is shared by every instance of the
        /// component; duplicate registrations are all kept, so one press can fire several reloads.
        /// </summary>
        static readonly List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// Each name is both the expected PNG file name without its extension and the material
        /// property it targets.
        /// </summary>
        static readonly string[] TextureSlots = { "_MainTex", "_NormTex", "_GenTex", "_SpecColorTex", "_EmissionTex", "_DetTex", "_DetNormTex" };

        /// <summary>
        /// Label defaults to "item " plus the ID, so ID 1234 gives "item 1234". Only Backslash and
        /// Slash store a typed character; every other key stores '\0'.
        /// </summary>
        public static void Register(int itemID, string itemFolderName, string materialFolderName, KeyCode key, string label = null)
        {
            _entries.Add(new Entry
            {
                ItemID = itemID,
                ItemFolderName = itemFolderName,
                MaterialFolderName = materialFolderName,
                Key = key,
                Character = key == KeyCode.Backslash ? '\\' : key == KeyCode.Slash ? '/' : '\0',
                Label = label ?? ("item " + itemID)
            });
        }

        void Update()
        {
            if (!Enabled)
            {
                return;
            }

            // Punctuation arrives through the keyboard layout, which may put it on a
            // different physical key - hence checking both.
            string typed = Input.inputString;

            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                if (Input.GetKeyDown(e.Key) || (typed.Length > 0 && typed.IndexOf(e.Character) >= 0))
                {
                    Reload(e);
                }
            }
        }

        static void Reload(Entry e)
        {
            Plugin.Log?.LogMessage("[TextureHotReload] " + e.Label + ": key press detected, reloading...");

            // The folder sits beside this plugin's assembly; GetTexturesFolder builds the full
            // path.
            string folder = GetTexturesFolder(e);
            if (!Directory.Exists(folder))
            {
                Plugin.Log?.LogMessage("[TextureHotReload] " + e.Label + ": folder not found: " + folder);
                return;
            }

            // Keyed by slot name, so each slot holds at most one texture; slots with no file or a
            // failed load are simply left out.
            Dictionary<string, Texture2D> freshTextures = new Dictionary<string, Texture2D>();

            foreach (string slot in TextureSlots)
            {
                string path = Path.Combine(folder, slot + ".png");
                if (!File.Exists(path))
                {
                    continue;
                }

                // True for both _NormTex and _DetNormTex, so those two are loaded as normal maps.
                bool isNormalMap = slot.ToLower().Contains("normtex");

                Texture2D tex = CustomTextures.LoadTexture(path, true, isNormalMap);
                if (tex == null)
                {
                    continue;
                }

                // The lower-cased slot name, for example "_normtex", becomes the loaded texture's
                // name.
                tex.name = slot.ToLower();
                freshTextures[slot] = tex;
            }

            // Returns before touching any material, so a folder with no usable PNGs leaves the
            // current textures in place.
            if (freshTextures.Count == 0)
            {
                Plugin.Log?.LogMessage("[TextureHotReload] " + e.Label + ": no known texture files found in " + folder);
                return;
            }

            int applied = 0;
            // applied counts distinct material instances, not textures set; a material with none
            // of the slot properties still counts.
            foreach (Material mat in CollectMaterials(e.ItemID))
            {
                ApplyTextures(mat, freshTextures);
                applied++;
            }

            Plugin.Log?.LogMessage("[TextureHotReload] " + e.Label + ": reloaded " + freshTextures.Count + " texture(s) from disk onto " + applied + " material instance(s).");
        }

        /// <summary>
        /// Builds a lower-cased lookup of the material's own texture property names so that a slot
        /// matches however the property is cased. Slots the material lacks are skipped rather than
        /// added. If two property names differ only in case, the later one wins the lookup.
        /// </summary>
        static void ApplyTextures(Material mat, Dictionary<string, Texture2D> freshTextures)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (string p in mat.GetTexturePropertyNames())
            {
                properties[p.ToLower()] = p;
            }

            foreach (KeyValuePair<string, Texture2D> kv in freshTextures)
            {
                string property;
                if (properties.TryGetValue(kv.Key.ToLower(), out property))
                {
                    mat.SetTexture(property, kv.Value);
                }
            }
        }

        /// <summary>
        /// Lazy iterator, so nothing is gathered until Reload enumerates it. The seen set of
        /// instance IDs yields each material once, even when the prefab and an equipped copy share
        /// it.
        /// </summary>
        static IEnumerable<Material> CollectMaterials(int itemID)
        {
            HashSet<int> seen = new HashSet<int>();

            Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
            if (prefab != null)
            {
                // Every VisualPrefabType is tried; types for which GetMaterials returns null are
                // skipped.
                foreach (VisualPrefabType type in Enum.GetValues(typeof(VisualPrefabType)))
                {
                    Material[] mats = CustomItemVisuals.GetMaterials(prefab, type);
                    if (mats == null)
                    {
                        continue;
                    }

                    foreach (Material mat in mats)
                    {
                        if (mat != null && seen.Add(mat.GetInstanceID()))
                        {
                            yield return mat;
                        }
                    }
                }
            }

            // Equipped items draw with their own visual instances, so those are collected too.
            CharacterManager cm = CharacterManager.Instance;
            // Without a character manager, only the prefab's materials are returned.
            if (cm == null)
            {
                yield break;
            }

            foreach (Character character in cm.Characters.Values)
            {
                if (character == null || character.Inventory == null || character.Inventory.Equipment == null)
                {
                    continue;
                }

                // All equipment slots are scanned, so an item worn in several slots contributes
                // each of its visuals.
                foreach (EquipmentSlot.EquipmentSlotIDs slotID in Enum.GetValues(typeof(EquipmentSlot.EquipmentSlotIDs)))
                {
                    Item equipped = character.Inventory.Equipment.GetEquippedItem(slotID);
                    if (equipped == null || equipped.ItemID != itemID)
                    {
                        continue;
                    }

                    ItemVisual visual = equipped.CurrentVisual;
                    if (visual == null)
                    {
                        continue;
                    }

                    // Passing true includes inactive children, so hidden renderers are updated as
                    // well.
                    foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        // Renderers for which GraftedVisuals.IsGraftedInstance reports true are
                        // left untouched.
                        if (GraftedVisuals.IsGraftedInstance(r.transform))
                        {
                            continue;
                        }

                        // Textures are set on shared materials, so the change reaches every
                        // renderer that uses the same material asset.
                        foreach (Material mat in r.sharedMaterials)
                        {
                            if (mat != null && seen.Add(mat.GetInstanceID()))
                            {
                                yield return mat;
                            }
                        }
                    }
                }
            }
        }

        static string GetTexturesFolder(Entry e)
        {
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Example: with plugin directory P, item folder "Sword" and material folder "Blade",
            // this gives P/SideLoader/Items/Sword/Textures/Blade.
            return Path.Combine(pluginDir, "SideLoader", "Items", e.ItemFolderName, "Textures", e.MaterialFolderName);
        }

        /// <summary>
        /// One registration; Character is the punctuation matched against Input.inputString, or
        /// '\0' when the key has none.
        /// </summary>
        class Entry
        {
            public int ItemID;
            public string ItemFolderName;
            public string MaterialFolderName;
            public KeyCode Key;
            public char Character;
            public string Label;
        }
    }
}
