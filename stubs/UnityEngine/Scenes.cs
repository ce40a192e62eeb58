// Stand-in for UnityEngine so the plug-in can run here: scenes (UnityEngine.SceneManagement) without scene files.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        private SceneManager.Entry Entry => SceneManager.Get(handle);
        public string name => Entry?.name;
        public bool isLoaded => Entry != null && Entry.loaded;
        /// <summary>
        /// The path is always made up as Assets/Scenes/&lt;name&gt;.unity in this stub, while Unity
        /// gives the path of the scene asset itself.
        /// </summary>
        public string path => Entry == null ? "" : "Assets/Scenes/" + Entry.name + ".unity";

        public bool IsValid() => Entry != null && handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Engine.gameObjects.Where(g => g && g.transform.parent == null && g.sceneHandle == h).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
        {
            string n = SceneManager.BuildName(buildIndex);
            return n == null ? "" : "Assets/Scenes/" + n + ".unity";
        }
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public static class SceneManager
    {
        internal sealed class Entry
        {
            public int handle;
            public string name;
            public bool loaded;
        }

        internal const int DontDestroyHandle = -1;
        private static readonly List<Entry> scenes = new List<Entry>();
        private static readonly Dictionary<int, Entry> all = new Dictionary<int, Entry>();
        private static readonly List<string> buildNames = new List<string>();
        private static int nextHandle;
        internal static int activeHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            Reset();
        }

        internal static void Reset()
        {
            scenes.Clear();
            all.Clear();
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
            all[DontDestroyHandle] = new Entry { handle = DontDestroyHandle, name = "DontDestroyOnLoad", loaded = true };
            activeHandle = Create("").handle;
        }

        internal static Entry Get(int handle) => all.TryGetValue(handle, out Entry e) ? e : null;

        // The build's scene list: what the game declares, and any other scene once it is loaded.
        internal static void AddToBuild(string name)
        {
            if (!buildNames.Contains(name, StringComparer.OrdinalIgnoreCase) && name.Length > 0)
            {
                buildNames.Add(name);
            }
        }

        private static Entry Create(string name)
        {
            AddToBuild(name);
            Entry e = new Entry { handle = ++nextHandle, name = name, loaded = true };
            scenes.Add(e);
            all[e.handle] = e;
            return e;
        }

        internal static string BuildName(int index) => index >= 0 && index < buildNames.Count ? buildNames[index] : null;

        public static int sceneCount => scenes.Count;
        public static int sceneCountInBuildSettings => buildNames.Count;

        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static Scene GetSceneAt(int index) => new Scene(scenes[index].handle);

        public static Scene GetSceneByName(string name)
        {
            Entry e = scenes.FirstOrDefault(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));
            return new Scene(e?.handle ?? 0);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
            {
                return false;
            }
            Scene old = GetActiveScene();
            activeHandle = scene.handle;
            if (old != scene)
            {
                activeSceneChanged?.Invoke(old, scene);
            }
            return true;
        }

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Load(sceneName, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // Progress is fixed at 0.9 from the start and the whole load runs at once on the next
            // engine frame, unlike Unity, where progress rises while the scene loads in the
            // background.
            AsyncOperation op = new AsyncOperation { progress = 0.9f };
            Engine.nextFrame.Add(() => Finish(op, () => Load(sceneName, mode)));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            return UnloadSceneAsync(GetSceneByName(sceneName));
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded || scenes.Count < 2)
            {
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            Engine.nextFrame.Add(() => Finish(op, () => Unload(Get(scene.handle))));
            return op;
        }

        private static void Finish(AsyncOperation op, Action work)
        {
            work();
            op.Finish();
        }

        /// <summary>
        /// Any name loads here, creating an empty scene and adding the name to the build list,
        /// whereas Unity refuses a scene that is not in the build settings.
        /// </summary>
        private static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (Entry old in scenes.ToArray())
                {
                    Unload(old);
                }
            }
            Entry e = Create(name);
            if (mode == LoadSceneMode.Single)
            {
                SetActiveScene(new Scene(e.handle));
            }
            sceneLoaded?.Invoke(new Scene(e.handle), mode);
        }

        private static void Unload(Entry e)
        {
            if (e == null || !e.loaded)
            {
                return;
            }
            foreach (GameObject g in new Scene(e.handle).GetRootGameObjects())
            {
                Engine.DestroyNow(g);
            }
            e.loaded = false;
            scenes.Remove(e);
            if (activeHandle == e.handle && scenes.Count > 0)
            {
                activeHandle = scenes[0].handle;
            }
            sceneUnloaded?.Invoke(new Scene(e.handle));
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction a in listeners.ToArray())
            {
                a();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in listeners.ToArray())
            {
                a(arg0);
            }
        }
    }
}
