using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Keeps custom skill-tree and item icons on a skill's registry prefab across scene loads, and
    /// on live instances through the GenerateItem hook.
    /// </summary>
    public static class CustomSkillIcon
    {
        /// <summary>
        /// Ensures the sceneLoaded handler is subscribed at most once, however many skills call
        /// Apply.
        /// </summary>
        private static bool s_hooked;

        // Re-apply any registered custom icon to a live item instance. Used by
        // the SkillIconGenerateHook below: ResourcesPrefabManager.GenerateItem
        // clones prefabs, so an icon assigned to the registry prefab doesn't
        // reach instances created via the normal live path.
        public static void ReapplyToInstance(Item item)
        {
            if (item == null) return;
            // Only ids that went through Apply are in s_byId, so every other item passes through
            // untouched.
            if (!s_byId.TryGetValue(item.ItemID, out var entry)) return;
            if (entry.SkillTree != null && item is Skill skill) skill.SkillTreeIcon = entry.SkillTree;
            // Sets the m_itemIcon field by name through reflection, so a rename of that field in
            // the game stops the item icon without any error here.
            if (entry.Item != null) At.SetField(item, "m_itemIcon", entry.Item);
        }

        // Ids already patched this session.
        private static readonly HashSet<int> s_registered = new HashSet<int>();

        private struct Entry
        {
            public int Id;
            public Sprite SkillTree;   // for Skill.SkillTreeIcon (skilltreeframe backdrop)
            public Sprite Item;        // for the item icon (m_itemIcon)
        }

        /// <summary>
        /// s_entries keeps registration order for the scene-load re-patch, and s_byId gives the
        /// per-item lookup in ReapplyToInstance.
        /// </summary>
        private static readonly List<Entry> s_entries = new List<Entry>();
        private static readonly Dictionary<int, Entry> s_byId = new Dictionary<int, Entry>();

        /// <summary>Look up a skill by ID and patch its icons from <paramref name="subfolderName"/>/Textures.</summary>
        public static void Apply(int skillID, string subfolderName)
        {
            var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(skillID);
            if (prefab is Skill asSkill) { Apply(asSkill, subfolderName); return; }
            Plugin.Log?.LogMessage($"[SkillIcon] Apply({skillID}, '{subfolderName}') ABORTED: " +
                (prefab == null ? "GetItemPrefab returned NULL (skill not registered yet?)" : $"prefab found but is a {prefab.GetType().Name}, not a Skill"));
        }

        public static void Apply(Skill skill, string subfolderName)
        {
            if (skill == null || string.IsNullOrEmpty(subfolderName))
            {
                Plugin.Log?.LogMessage($"[SkillIcon] Apply skipped: skill={(skill == null ? "NULL" : skill.ItemID.ToString())} subfolder='{subfolderName}'");
                return;
            }
            // HashSet.Add returns false on a repeat id, so a second Apply for the same skill never
            // loads sprites again or adds a duplicate entry.
            if (!s_registered.Add(skill.ItemID))
            {
                Plugin.Log?.LogMessage($"[SkillIcon] Skill {skill.ItemID} already registered - skipping (dedup).");
                return;
            }
            // Textures are resolved relative to the plugin assembly, for example
            // <pluginDir>/SideLoader/Items/<subfolder>/Textures/skillicon.png.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "SideLoader", "Items", subfolderName, "Textures");
            string skillTreePath = Path.Combine(dir, "skillicon.png");    // skill tree circular-frame icon
            string itemPath = Path.Combine(dir, "icon.png");             // HUD equipment-slot icon (permanent convention, not an arbitrary filename)
            // Persistent Sprites created once at apply time and reapplied from
            // those same instances afterwards - NOT a fresh one per s_entries scan.
            var entry = new Entry
            {
                Id = skill.ItemID,
                SkillTree = LoadPersistentSprite(skillTreePath, CustomTextures.SpriteBorderTypes.SkillTreeIcon),
                Item = LoadPersistentSprite(itemPath, CustomTextures.SpriteBorderTypes.ItemIcon),
            };
            Plugin.Log?.LogMessage($"[SkillIcon] Apply skillID={skill.ItemID} subfolder='{subfolderName}' dir='{dir}' -> " +
                $"skillTreeSprite={(entry.SkillTree != null ? "OK" : "NULL")} (path exists={File.Exists(skillTreePath)}), " +
                $"itemSprite={(entry.Item != null ? "OK" : "NULL")} (path exists={File.Exists(itemPath)})");
            // An entry is stored even when both sprites are null, and Assign then skips both
            // fields for it.
            s_entries.Add(entry);
            s_byId[entry.Id] = entry;
            // Patches the prefab right away, since Apply may run after the scene it is needed in
            // has already loaded.
            Assign(entry);
            // The prefab loaded now can still be swapped out by a later asset
            // bundle load - re-patch on every scene load so the icon survives.
            if (!s_hooked)
            {
                s_hooked = true;
                // Runs inside Guard so one failing entry cannot stop other sceneLoaded
                // subscribers.
                SceneManager.sceneLoaded += (scene, mode) => CoopGate.Guard("CustomSkillIcon.sceneLoaded", () =>
                {
                    // Runs silently because it repeats on every scene load, and a missing prefab
                    // is expected here.
                    for (int i = 0; i < s_entries.Count; i++) Assign(s_entries[i], silent: true);
                });
            }
        }

        private static void Assign(Entry e, bool silent = false)
        {
            // The prefab may not be a Skill, or may be missing, at this point, and the pattern
            // test treats both cases the same way.
            if (!(ResourcesPrefabManager.Instance.GetItemPrefab(e.Id) is Skill skill))
            {
                if (!silent) Plugin.Log?.LogMessage($"[SkillIcon] Assign({e.Id}) ABORTED: GetItemPrefab did not return a Skill.");
                return;
            }
            if (e.SkillTree != null) skill.SkillTreeIcon = e.SkillTree;
            if (e.Item != null) At.SetField(skill, "m_itemIcon", e.Item);
            if (!silent) Plugin.Log?.LogMessage($"[SkillIcon] Assign({e.Id}): SkillTreeIcon set={e.SkillTree != null}, ItemIcon set={e.Item != null}");
        }

        private static Sprite LoadPersistentSprite(string path, CustomTextures.SpriteBorderTypes border)
        {
            if (!File.Exists(path))
            {
                Plugin.Log?.LogMessage($"[SkillIcon] LoadPersistentSprite: file NOT FOUND at '{path}'");
                return null;
            }
            Texture2D tex = CustomTextures.LoadTexture(path, false, false);
            if (tex == null) { Plugin.Log?.LogMessage($"[SkillIcon] LoadPersistentSprite: CustomTextures.LoadTexture returned NULL for '{path}'"); return null; }
            // Marked DontDestroyOnLoad so the texture, and the sprite below, stay alive after a
            // scene unload while entries still point at them.
            UnityEngine.Object.DontDestroyOnLoad(tex);
            Sprite sprite = CustomTextures.CreateSprite(tex, border);
            if (sprite == null) { Plugin.Log?.LogMessage($"[SkillIcon] LoadPersistentSprite: CustomTextures.CreateSprite returned NULL for '{path}'"); return null; }
            UnityEngine.Object.DontDestroyOnLoad(sprite);
            return sprite;
        }
    }

    [HarmonyPatch(typeof(ResourcesPrefabManager), nameof(ResourcesPrefabManager.GenerateItem), new Type[] { typeof(string) })]
    public static class SkillIconGenerateHook
    {
        // __result may be null, and ReapplyToInstance returns early in that case.
        static void Postfix(Item __result) => CustomSkillIcon.ReapplyToInstance(__result);
    }
}
