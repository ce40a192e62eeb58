// Stand-in for SideLoader so the plug-in can run here: the SL hub (events, log, packs) and the host entry.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SideLoader
{
    public enum EditBehaviours { NONE, Override, Overwrite, Destroy, ReplaceAll, AddOrEdit }

    public enum VisualPrefabType { VisualPrefab, SpecialVisualPrefabDefault, SpecialVisualPrefabFemale }

    public static class SL
    {
        public static event Action OnPacksLoaded;
        public static event Action OnGameplayResumedAfterLoading;

        internal static readonly Dictionary<string, SLPack> Packs = new Dictionary<string, SLPack>(StringComparer.OrdinalIgnoreCase);
        internal static bool PacksLoaded;

        public static SLPack GetSLPack(string name)
        {
            return name != null && Packs.TryGetValue(name, out SLPack pack) ? pack : null;
        }

        public static void Log(object message) => Write("Message", message);
        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogInnerException(Exception ex)
        {
            while (ex?.InnerException != null)
            {
                ex = ex.InnerException;
            }
            Write("Error", ex == null ? "null exception" : ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
        }

        /// <summary>
        /// Output goes only to the console. SideLoader writes through its BepInEx logger instead.
        /// </summary>
        private static void Write(string level, object message)
        {
            Console.WriteLine("[" + level + ":SideLoader] " + message);
        }

        internal static void RaisePacksLoaded()
        {
            if (PacksLoaded)
            {
                return;
            }
            PacksLoaded = true;
            Invoke(OnPacksLoaded, "OnPacksLoaded");
        }

        internal static void RaiseGameplayResumed() => Invoke(OnGameplayResumedAfterLoading, "OnGameplayResumedAfterLoading");

        private static void Invoke(Action action, string name)
        {
            if (action == null)
            {
                return;
            }
            foreach (Action handler in action.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    LogWarning("Exception in an " + name + " handler:");
                    LogInnerException(ex);
                }
            }
        }
    }

    public class SLPack
    {
        public string Name;
        internal string FolderPath;
        public Dictionary<string, AssetBundle> AssetBundles = new Dictionary<string, AssetBundle>();
        internal Dictionary<string, Texture2D> Texture2D = new Dictionary<string, Texture2D>();
        internal readonly List<object> Templates = new List<object>();
    }

    // The one entry the host program calls: read each plug-in folder's SideLoader/ pack, apply its
    // templates, start the runtime hooks, then raise SL.OnPacksLoaded once.
    public static class SLHostEntry
    {
        /// <summary>
        /// Packs are read only from the folders passed in. SideLoader itself finds them by scanning
        /// the BepInEx plug-in folders at start-up.
        /// </summary>
        public static void LoadPacks(params string[] pluginFolders)
        {
            SLRuntime.Ensure();
            foreach (string folder in pluginFolders ?? new string[0])
            {
                try
                {
                    SLPack pack = Model.PackReader.Read(folder);
                    if (pack != null)
                    {
                        SL.Packs[pack.Name] = pack;
                        Model.PackReader.ApplyTemplates(pack);
                    }
                }
                catch (Exception ex)
                {
                    SL.LogWarning("Could not read the pack in '" + folder + "':");
                    SL.LogInnerException(ex);
                }
            }
            SL.RaisePacksLoaded();
        }
    }

    // Hidden runtime: spawns character templates on scene load and raises the gameplay-resumed event
    // once the game reports its loading done after a gameplay scene came in.
    internal class SLRuntime : MonoBehaviour
    {
        private static SLRuntime _instance;
        private bool _pendingResume;

        internal static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }
            GameObject go = new GameObject("SideLoader");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<SLRuntime>();
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            CustomCharacters.OnSceneLoaded(scene.name);
            if (mode == LoadSceneMode.Single && _instance != null && !IsMenuScene(scene.name))
            {
                _instance._pendingResume = true;
            }
        }

        private static bool IsMenuScene(string name)
        {
            return string.IsNullOrEmpty(name) || name.Contains("MainMenu") || name.Contains("LowMemory");
        }

        private void Update()
        {
            if (!_pendingResume)
            {
                return;
            }
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            if (loader != null && !loader.IsOverallLoadingDone)
            {
                return;
            }
            _pendingResume = false;
            SL.RaiseGameplayResumed();
        }
    }
}

// The plug-in names this namespace in `using` lines without using a type from it; a namespace
// needs a type to exist.
namespace SideLoader.Model { internal static class NamespaceMarker { } }
