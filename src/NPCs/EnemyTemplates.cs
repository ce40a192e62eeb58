using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Champions_of_Elatt.NPCs
{
    /// <summary>
    /// The enemy bodies this session holds, each an inactive copy of a creature standing in some
    /// loaded scene, kept for the rest of the session so RitualEnemySpawner and LurkerEncounters
    /// can build it anywhere.
    ///
    /// A body is keyed by the creature's name in its scene ("IlluminatorHorror (1)"), or, for a
    /// creature whose name is shared by others, by a key of its own matched on its character UID.
    /// Only bodies asked for with Want or WantByUID are copied.
    /// </summary>
    public static class EnemyTemplates
    {
        /// <summary>Bodies wanted by name: the key is the creature's name in its scene.</summary>
        private static readonly HashSet<string> _wantedByName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Bodies wanted by character UID: body key to UID.</summary>
        private static readonly Dictionary<string, string> _wantedByUID = new Dictionary<string, string>();

        /// <summary>The harvested copies, by body key.</summary>
        private static readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Scenes already written to the log by Catalogue.</summary>
        private static readonly HashSet<string> _catalogued = new HashSet<string>();

        public static bool Has(string body)
        {
            return Get(body) != null;
        }

        /// <summary>Bodies held now; a copy that has been destroyed does not count.</summary>
        public static int CachedCount
        {
            get
            {
                int count = 0;
                foreach (GameObject held in _cache.Values)
                    if (held != null) count++;
                return count;
            }
        }

        /// <summary>Ask for the creature of this name the next time a scene holding it is harvested.</summary>
        public static void Want(string body)
        {
            if (string.IsNullOrEmpty(body)) return;
            _wantedByName.Add(body);
        }

        /// <summary>Ask for the creature with this character UID, to be kept under the given body key.</summary>
        public static void WantByUID(string body, string uid)
        {
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(uid)) return;
            _wantedByUID[body] = uid;
        }

        /// <summary>The inactive copy for this body, or null while it has not been harvested.</summary>
        public static GameObject Get(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            return _cache.TryGetValue(body, out GameObject held) && held != null ? held : null;
        }

        /// <summary>
        /// Copies every wanted body that is not held yet from the characters in the loaded scenes,
        /// inactive ones included. Returns how many were copied.
        /// </summary>
        public static int Harvest()
        {
            int copied = 0;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.IsValid() || !scene.isLoaded) continue;

                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null) continue;
                    foreach (Character character in root.GetComponentsInChildren<Character>(true))
                    {
                        // Players are never bodies.
                        if (character == null || character.IsLocalPlayer) continue;

                        string body = WantedBodyFor(character);
                        if (body == null) continue;

                        _cache[body] = Keep(character.gameObject, body);
                        copied++;
                        Plugin.Log?.LogMessage("[Ambush] Harvested '" + body + "' (" + character.Name + ", uid "
                            + character.UID + ") from '" + scene.name + "'.");
                    }
                }
            }
            return copied;
        }

        /// <summary>
        /// The key of a wanted, not yet held body this character answers to, or null. A UID match
        /// is looked for first, so a creature wanted by UID is not taken for a namesake.
        /// </summary>
        private static string WantedBodyFor(Character character)
        {
            string uid = character.UID.ToString();
            foreach (KeyValuePair<string, string> wanted in _wantedByUID)
            {
                if (wanted.Value == uid && !Has(wanted.Key)) return wanted.Key;
            }

            string name = SceneName(character.gameObject);
            if (_wantedByName.Contains(name) && !Has(name)) return name;

            return null;
        }

        /// <summary>The creature's name as the scene lists it, without the "(Clone)" a spawn adds.</summary>
        private static string SceneName(GameObject go)
        {
            return go.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// The scene library's inactive copy that outlives its scene, also turned to face the
        /// world's axes.
        /// </summary>
        private static GameObject Keep(GameObject original, string body)
        {
            GameObject copy = SceneFXLibrary.Keep(original, body);
            copy.transform.rotation = Quaternion.identity;
            return copy;
        }

        /// <summary>
        /// Writes every character in the named scene to the log - its name in the scene, display
        /// name, UID, faction and position - so a body can be found by its exact name. Each scene
        /// once, until ForgetCatalogue.
        /// </summary>
        public static void Catalogue(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return;
            if (!_catalogued.Add(sceneName)) return;

            Scene scene = SceneManager.GetSceneByName(sceneName);
            if (!scene.IsValid() || !scene.isLoaded)
            {
                Plugin.Log?.LogMessage("[Ambush] Cannot catalogue '" + sceneName + "' - it is not loaded.");
                return;
            }

            var lines = new List<string>();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (root == null) continue;
                foreach (Character character in root.GetComponentsInChildren<Character>(true))
                {
                    if (character == null) continue;
                    string name = SceneName(character.gameObject);
                    lines.Add("'" + name + "' (" + character.Name + ") uid " + character.UID
                        + " | " + character.Faction
                        + " | " + character.transform.position
                        + (character.gameObject.activeInHierarchy ? "" : " | inactive")
                        + (Has(name) ? " | cached" : ""));
                }
            }

            Plugin.Log?.LogMessage("[Ambush] CATALOGUE '" + sceneName + "': " + lines.Count + " character(s).");
            foreach (string line in lines)
                Plugin.Log?.LogMessage("[Ambush]   " + line);
        }

        /// <summary>Lets every scene be catalogued again.</summary>
        public static void ForgetCatalogue()
        {
            _catalogued.Clear();
        }
    }
}
