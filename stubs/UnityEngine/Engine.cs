// Stand-in for UnityEngine so the plug-in can run here: the frame driver (Engine), Time, Input, Debug, Application, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal sealed class Timer
        {
            public object owner;
            public string method;
            public float due;
            public float repeat;
            public Action action;
        }

        /// <summary>
        /// Each frame advances by this fixed Step, 1/60 s by default. Time.deltaTime is therefore
        /// always Step times Time.timeScale, unlike Unity, where it is the measured length of the
        /// previous frame.
        /// </summary>
        public static float Step { get; set; } = 1f / 60f;

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Timer> timers = new List<Timer>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        internal static readonly List<Action> nextFrame = new List<Action>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Tick(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / Step - 1e-4));
            for (int i = 0; i < frames; i++)
            {
                Frame();
            }
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = Step;
            Time.deltaTime = Step * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Step;
            // realtimeSinceStartup advances by Step here rather than by wall-clock time as in
            // Unity. A WaitForSecondsRealtime(0.5f) at the default Step therefore resumes after
            // about 30 simulated frames, however long they take to run.
            Time.realtimeSinceStartup += Step;
            down.Clear();
            up.Clear();
            down.UnionWith(pressed);
            up.UnionWith(released);
            pressed.Clear();
            released.Clear();
            Action[] queued = nextFrame.ToArray();
            nextFrame.Clear();
            foreach (Action a in queued)
            {
                Guard(a);
            }
            MonoBehaviour[] live = behaviours.ToArray();
            foreach (MonoBehaviour mb in live)
            {
                if (!mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    object r = Call(mb, "Start");
                    if (r is IEnumerator e)
                    {
                        mb.StartCoroutine(e);
                    }
                }
            }
            // No FixedUpdate or physics step runs anywhere in this frame loop, unlike Unity, which
            // calls FixedUpdate on its fixed timestep. Scripts that rely on FixedUpdate never get
            // it here.
            Each(live, "Update");
            AI.NavMeshAgent.Step(Time.deltaTime);
            foreach (Coroutine c in coroutines.ToArray())
            {
                c.Tick();
            }
            foreach (Timer t in timers.ToArray())
            {
                if (t.due > Time.time || !timers.Contains(t))
                {
                    continue;
                }
                if (t.owner is MonoBehaviour mb && !mb.isActiveAndEnabled)
                {
                    if (!mb)
                    {
                        timers.Remove(t);
                    }
                    continue;
                }
                if (t.repeat > 0f)
                {
                    t.due += t.repeat;
                }
                else
                {
                    timers.Remove(t);
                }
                Guard(t.action);
            }
            Each(live, "LateUpdate");
            Each(live, "OnGUI");
            foreach (Coroutine c in coroutines.ToArray())
            {
                c.EndOfFrame();
            }
            FlushDestroys();
        }

        public static void Press(KeyCode key)
        {
            held.Add(key);
            pressed.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (held.Remove(key))
            {
                released.Add(key);
            }
        }

        public static void Reset()
        {
            foreach (GameObject g in gameObjects.ToArray())
            {
                if (g && g.transform.parent == null)
                {
                    DestroyNow(g);
                }
            }
            gameObjects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            timers.Clear();
            pendingDestroy.Clear();
            nextFrame.Clear();
            foreach (WeakReference<Object> w in assets)
            {
                if (w.TryGetTarget(out Object o))
                {
                    o.destroyed = true;
                }
            }
            assets.Clear();
            held.Clear();
            down.Clear();
            up.Clear();
            pressed.Clear();
            released.Clear();
            Resources.registry.Clear();
            Time.Reset();
            SceneManagement.SceneManager.Reset();
        }

        private static void Each(MonoBehaviour[] live, string method)
        {
            foreach (MonoBehaviour mb in live)
            {
                if (mb.started && mb.isActiveAndEnabled)
                {
                    Call(mb, method);
                }
            }
        }

        internal static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (!methods.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(type, name)] = m;
            }
            return m;
        }

        internal static object Call(Component target, string name)
        {
            MethodInfo m = Method(target.GetType(), name);
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void Wake(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                if (b is MonoBehaviour)
                {
                    Call(b, "Awake");
                }
            }
            if (b.enabled && !b.enabledCalled && b.isActiveAndEnabled)
            {
                b.enabledCalled = true;
                if (b is MonoBehaviour)
                {
                    Call(b, "OnEnable");
                }
            }
        }

        internal static void Disable(Behaviour b)
        {
            if (b.enabledCalled)
            {
                b.enabledCalled = false;
                if (b is MonoBehaviour)
                {
                    Call(b, "OnDisable");
                }
            }
        }

        internal static void SetHierarchyActive(GameObject go, bool active)
        {
            if (!go.active || go.destroyed)
            {
                return;
            }
            foreach (Component c in go.components.ToArray())
            {
                if (c is ParticleSystem ps && active)
                {
                    ps.Activated();
                }
                if (c is Behaviour b && !b.destroyed)
                {
                    if (active)
                    {
                        Wake(b);
                    }
                    else
                    {
                        Disable(b);
                        (b as MonoBehaviour)?.StopAllCoroutines();
                    }
                }
            }
            foreach (Transform t in go.transform.children.ToArray())
            {
                SetHierarchyActive(t.gameObject, active);
            }
        }

        internal static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    DestroyNow(o);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                List<GameObject> all = new List<GameObject>();
                Walk(go, all);
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        if (c is Behaviour b)
                        {
                            Disable(b);
                        }
                    }
                }
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        KillComponent(c);
                    }
                    g.destroyed = true;
                    gameObjects.Remove(g);
                }
                go.transform.parentT?.children.Remove(go.transform);
                go.transform.parentT = null;
            }
            else if (obj is Component comp)
            {
                if (comp is Transform)
                {
                    return;
                }
                if (comp is Behaviour b)
                {
                    Disable(b);
                }
                KillComponent(comp);
                comp.go?.components.Remove(comp);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void KillComponent(Component c)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                timers.RemoveAll(t => t.owner == (object)mb);
                if (mb.awoken)
                {
                    Call(mb, "OnDestroy");
                }
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        private static void Walk(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform t in go.transform.children)
            {
                Walk(t.gameObject, all);
            }
        }

        internal static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy))
            {
                return;
            }
            foreach (Component c in go.components)
            {
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                }
            }
            foreach (Transform child in go.transform.children)
            {
                Collect(child.gameObject, includeInactive, list);
            }
        }

        internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
        {
            List<Object> list = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(GameObject)))
            {
                list.AddRange(gameObjects.Where(g => g && (includeInactive || g.activeInHierarchy) && type.IsInstanceOfType(g)));
            }
            foreach (GameObject g in gameObjects.ToArray())
            {
                if (g && (includeInactive || g.activeInHierarchy))
                {
                    list.AddRange(g.components.Where(c => !c.destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)));
                }
            }
            if (includeInactive || !typeof(Component).IsAssignableFrom(type))
            {
                assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.destroyed);
                foreach (WeakReference<Object> w in assets)
                {
                    if (w.TryGetTarget(out Object o) && type.IsInstanceOfType(o))
                    {
                        list.Add(o);
                    }
                }
            }
            return list;
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                assets.Add(new WeakReference<Object>(copy));
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(source, null, map);
            root.name = source.name + "(Clone)";
            foreach (Object o in map.Values)
            {
                Remap(o, map);
            }
            Transform rt = root.transform;
            if (parent != null)
            {
                rt.parentT = parent;
                parent.children.Add(rt);
                if (worldStays && position == null)
                {
                    rt.position = source.transform.position;
                    rt.rotation = source.transform.rotation;
                }
            }
            if (position != null)
            {
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            if (root.activeInHierarchy)
            {
                SetHierarchyActive(root, true);
            }
            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject g = (GameObject)src.CloneShallow();
            map[src] = g;
            g.components = new List<Component>();
            gameObjects.Add(g);
            g.sceneHandle = SceneManagement.SceneManager.activeHandle;
            foreach (Component c in src.components)
            {
                if (c.destroyed)
                {
                    continue;
                }
                Component copy = (Component)c.CloneShallow();
                copy.go = g;
                map[c] = copy;
                g.components.Add(copy);
                if (copy is Transform t)
                {
                    g.tr = t;
                    t.children = new List<Transform>();
                    t.parentT = parent;
                    parent?.children.Add(t);
                }
                if (copy is Behaviour b)
                {
                    b.awoken = false;
                    b.enabledCalled = false;
                }
                if (copy is MonoBehaviour mb)
                {
                    mb.started = false;
                    mb.coroutines = new List<Coroutine>();
                    behaviours.Add(mb);
                }
            }
            foreach (Transform child in src.transform.children.ToArray())
            {
                CopyTree(child.gameObject, g.transform, map);
            }
            return g;
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        private static void Remap(Object o, Dictionary<Object, Object> map)
        {
            Type type = o.GetType();
            if (!fieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    if (t == typeof(Transform) || t == typeof(GameObject) || t == typeof(MonoBehaviour) || t == typeof(Behaviour))
                    {
                        break;
                    }
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string) && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
                }
                fields = fieldCache[type] = list.ToArray();
            }
            foreach (FieldInfo f in fields)
            {
                object v = f.GetValue(o);
                object n = RemapValue(v, map);
                if (!ReferenceEquals(v, n))
                {
                    f.SetValue(o, n);
                }
            }
        }

        private static readonly HashSet<Type> copyable = new HashSet<Type> { typeof(List<>), typeof(Dictionary<,>), typeof(HashSet<>), typeof(Queue<>) };

        /// <summary>
        /// Only a few kinds of field value get a fresh copy for the clone: UnityEngine.Object
        /// references, arrays whose elements are not primitive, and List, Dictionary, HashSet and
        /// Queue values. An int array or a plain class instance stays shared between clone and
        /// original, whereas Unity's Instantiate gives the clone its own copy of serialized arrays
        /// and serializable class fields.
        /// </summary>
        private static object RemapValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object uo)
            {
                return map.TryGetValue(uo, out Object m) ? m : v;
            }
            if (v is Array arr && !arr.GetType().GetElementType().IsPrimitive)
            {
                Array copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m))
                    {
                        copy.SetValue(m, i);
                    }
                }
                return copy;
            }
            Type vt = v?.GetType();
            if (vt != null && vt.IsGenericType && vt.Namespace == "System.Collections.Generic" && copyable.Contains(vt.GetGenericTypeDefinition()))
            {
                object comparer = vt.GetProperty("Comparer")?.GetValue(v);
                object copy = comparer == null ? Activator.CreateInstance(vt, v) : Activator.CreateInstance(vt, v, comparer);
                if (copy is IList list)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] is Object e && map.TryGetValue(e, out Object m))
                        {
                            list[i] = m;
                        }
                    }
                }
                return copy;
            }
            return v;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public static class Input
    {
        /// <summary>
        /// Only keys from Space through Tilde give characters, read in set order rather than press
        /// order, and Shift upper-cases letters only. Unity's inputString also carries a backspace
        /// character for Backspace and a newline for Return. It also gives the shifted symbol for
        /// keys such as digits.
        /// </summary>
        public static string inputString
        {
            get
            {
                string s = "";
                foreach (KeyCode k in Engine.down)
                {
                    if (k >= KeyCode.Space && k <= KeyCode.Tilde)
                    {
                        char c = (char)k;
                        s += (Engine.held.Contains(KeyCode.LeftShift) || Engine.held.Contains(KeyCode.RightShift)) ? char.ToUpperInvariant(c) : c;
                    }
                }
                return s;
            }
        }

        public static bool GetKey(KeyCode key) => Engine.held.Contains(key) || Engine.down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Engine.down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Engine.up.Contains(key);
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Tilde = 126,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public enum ThreadPriority
    {
        Low = 0,
        BelowNormal = 1,
        Normal = 2,
        High = 4
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
    }

    public static class Screen
    {
        /// <summary>
        /// These default to 1920 by 1080 and can be set here, whereas Unity's Screen.width and
        /// height are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// Coroutine.Tick has no case for this yield, so a coroutine yielding it resumes on the next
    /// frame like a null yield. Unity instead resumes it after the next FixedUpdate.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset()
        {
        }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;

        public WaitForSecondsRealtime(float time)
        {
            until = Time.realtimeSinceStartup + time;
        }

        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waiting;
        private float resumeAt;
        private int steppedFrame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => stack.Contains(routine);

        internal void Stop()
        {
            done = true;
            owner.coroutines.Remove(this);
            Engine.coroutines.Remove(this);
        }

        internal void Tick()
        {
            if (done)
            {
                return;
            }
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                Stop();
                return;
            }
            if (steppedFrame == Time.frameCount || waiting is WaitForEndOfFrame)
            {
                return;
            }
            if (waiting is WaitForSeconds && Time.time < resumeAt)
            {
                return;
            }
            if ((waiting is Coroutine c && !c.done) || (waiting is AsyncOperation op && !op.isDone))
            {
                return;
            }
            Step();
        }

        internal void EndOfFrame()
        {
            if (!done && waiting is WaitForEndOfFrame && owner)
            {
                Step();
            }
        }

        internal void Step()
        {
            steppedFrame = Time.frameCount;
            waiting = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (done)
                {
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waiting = y;
                if (y is WaitForSeconds w)
                {
                    resumeAt = Time.time + w.seconds;
                }
                return;
            }
            Stop();
        }
    }
}
