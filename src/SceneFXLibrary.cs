using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt
{
    /// <summary>
    /// Scene props and effects that exist only as objects placed in one scene, never as a
    /// prefab the game keeps loaded. Each is copied out of its home scene the first time that
    /// scene is loaded - by the player or by the donor fetch - and kept, inactive, for the rest
    /// of the session, so it can be spawned anywhere by name.
    /// </summary>
    public static class SceneFXLibrary
    {
        /// <summary>One harvestable object: its name in the scene, and the scene it lives in.</summary>
        public class Known
        {
            public string Name;
            public string Scene;

            public Known(string name, string scene)
            {
                Name = name;
                Scene = scene;
            }
        }

        private const string ImmaculateScene = "EmercarDungeonsBosses";

        /// <summary>The wall section the Conflux battle's barrier is built from.</summary>
        public static readonly string BarrierProp = "FX_Barrier_Wall_A";

        /// <summary>The ground fissures scattered around the ritual site, used in turn.</summary>
        public static readonly string[] Fissures =
        {
            "FX_Fissure_Corruption_A", "FX_Fissure_Corruption_B", "FX_Fissure_Corruption_C", "FX_Fissure_Corruption_D",
        };

        private static readonly List<Known> _catalogue = BuildCatalogue();

        public static IEnumerable<Known> Catalogue => _catalogue;

        /// <summary>Harvested copies, keyed by normalised name.</summary>
        private static readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();

        /// <summary>Scene Resolve last searched in vain, so a miss does not rescan every call.</summary>
        private static string _searchedScene;

        private static List<Known> BuildCatalogue()
        {
            List<Known> list = new List<Known>
            {
                new Known("FX_Smoke_Corruption_A", ImmaculateScene),
                new Known(BarrierProp, ImmaculateScene),
            };
            foreach (string fissure in Fissures) list.Add(new Known(fissure, ImmaculateScene));
            return list;
        }

        /// <summary>
        /// The harvested copy for a catalogued name, or null. A catalogued name not yet held is
        /// looked for once in the scenes loaded now.
        /// </summary>
        public static GameObject Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Known known = Find(name);
            if (known == null) return null;

            string key = Normalize(known.Name);
            if (_cache.TryGetValue(key, out GameObject held) && held != null) return held;

            string scene = SceneManagerHelper.ActiveSceneName;
            if (_searchedScene == scene) return null;
            _searchedScene = scene;

            Harvest(false);
            return _cache.TryGetValue(key, out held) && held != null ? held : null;
        }

        /// <summary>Catalogued names not yet harvested.</summary>
        public static List<string> Missing()
        {
            List<string> missing = new List<string>();
            foreach (Known known in _catalogue)
            {
                if (!Has(known.Name) && !missing.Contains(known.Name)) missing.Add(known.Name);
            }
            return missing;
        }

        /// <summary>The home scenes of the missing names, each once.</summary>
        public static IEnumerable<string> MissingScenes()
        {
            HashSet<string> seen = new HashSet<string>();
            foreach (Known known in _catalogue)
            {
                if (Has(known.Name) || string.IsNullOrEmpty(known.Scene)) continue;
                if (seen.Add(known.Scene)) yield return known.Scene;
            }
        }

        public static bool HasAll => Missing().Count == 0;

        /// <summary>
        /// Copies every missing catalogued object found in the loaded scenes. Donor scenes have
        /// their scenery switched off before the harvest, so the fetch includes inactive objects.
        /// </summary>
        public static void Harvest(bool includeInactive)
        {
            Dictionary<string, Known> wanted = new Dictionary<string, Known>();
            foreach (Known known in _catalogue)
            {
                if (!Has(known.Name)) wanted[Normalize(known.Name)] = known;
            }
            if (wanted.Count == 0) return;

            int copied = 0;
            for (int i = 0; i < SceneManager.sceneCount && wanted.Count > 0; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.IsValid() || !scene.isLoaded) continue;

                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null) continue;
                    foreach (Transform t in root.GetComponentsInChildren<Transform>(includeInactive))
                    {
                        string key = Normalize(t.name);
                        if (!wanted.TryGetValue(key, out Known known)) continue;

                        _cache[key] = Keep(t.gameObject, known.Name);
                        wanted.Remove(key);
                        copied++;
                        Plugin.Log?.LogMessage("[SceneFX] Harvested '" + known.Name + "' from '" + scene.name + "'.");
                        if (wanted.Count == 0) break;
                    }
                    if (wanted.Count == 0) break;
                }
            }

            if (copied > 0) _searchedScene = null;
        }

        /// <summary>An inactive copy that outlives its scene, at the origin with no parent.</summary>
        internal static GameObject Keep(GameObject original, string name)
        {
            // Copied while switched off, so the copy's components do not wake in the donor's
            // world; the original is put back as it was.
            bool wasActive = original.activeSelf;
            original.SetActive(false);
            GameObject copy = Object.Instantiate(original);
            original.SetActive(wasActive);
            copy.name = name;
            copy.transform.SetParent(null, false);
            copy.transform.position = Vector3.zero;
            Object.DontDestroyOnLoad(copy);
            return copy;
        }

        private static bool Has(string name)
        {
            return _cache.TryGetValue(Normalize(name), out GameObject held) && held != null;
        }

        private static Known Find(string name)
        {
            string key = Normalize(name);
            foreach (Known known in _catalogue)
            {
                if (Normalize(known.Name) == key) return known;
            }
            return null;
        }

        private static string Normalize(string s)
        {
            // Same rule as the VFX lookups: "(Clone)", spaces, underscores and case are ignored.
            return s.Replace("(Clone)", "").Replace(" ", "").Replace("_", "").Trim().ToLowerInvariant();
        }
    }
}
