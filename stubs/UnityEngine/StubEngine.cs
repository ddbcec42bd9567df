// Stand-in for the engine (UnityEngine): plain replacement so ShivMod runs here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The stand-in's frame loop and world registries (not a Unity type; tests and the example drive it).
    public static partial class StubEngine
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<Component> s_Ticking = new List<Component>();
        static readonly List<(Object obj, float time)> s_Destroys = new List<(Object, float)>();
        static int s_DeadGameObjects;
        static int s_Seen;
        // The root objects created since the list was last cleared (the example's `effects` reads and clears it).
        public static readonly List<GameObject> CreatedRoots = new List<GameObject>();

        public static event Action OnReset;
        // Stock assets by path (lazy factories; the result is cached on first load).
        public static readonly Dictionary<string, Func<Object>> Assets = new Dictionary<string, Func<Object>>();
        static readonly Dictionary<string, Object> s_AssetCache = new Dictionary<string, Object>();
        // Exceptions thrown by life-cycle methods and coroutines (they are logged and the frame goes on).
        public static readonly List<Exception> Exceptions = new List<Exception>();

        // Loads a stock asset from Assets (cached; a GameObject becomes a prefab template); unknown key: null.
        public static Object LoadAsset(string key)
        {
            if (key == null) return null;
            if (s_AssetCache.TryGetValue(key, out var cached) && cached != null) return cached;
            if (!Assets.TryGetValue(key, out var factory) || factory == null) return null;
            var obj = factory();
            if (obj is GameObject go) MarkAsset(go);
            if (obj != null) s_AssetCache[key] = obj;
            return obj;
        }

        // Makes a GameObject a prefab template (inactive in the scene, not ticked) or a live object again.
        public static void MarkAsset(GameObject go)
        {
            if (go == null || go.m_IsAsset) return;
            go.m_IsAsset = true;
            Lifecycle.Sync(go);
        }

        public static void Step(float deltaTime = 1f / 60f)
        {
            if (deltaTime < 0f) deltaTime = 0f;
            Input.StubBeginFrame();
            Time.BeginFrame(deltaTime);
            RunStarts();
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try
                {
                    RunStarts();
                    Run(Lifecycle.Phase.FixedUpdate);
                    Coroutines.Tick(Coroutines.When.Fixed);
                }
                finally { Time.inFixedTimeStep = false; }
            }
            RunStarts();
            Run(Lifecycle.Phase.Update);
            Coroutines.Tick(Coroutines.When.Update);
            RunStarts();
            Run(Lifecycle.Phase.LateUpdate);
            Canvas.StubWillRender();
            GUI.StubDrawn.Clear();
            Event.current.type = EventType.Repaint;
            Run(Lifecycle.Phase.OnGUI);
            Coroutines.Tick(Coroutines.When.EndOfFrame);
            NoteCreatedRoots();
            ProcessDestroys();
        }

        public static void Run(float seconds)
        {
            const float deltaTime = 1f / 60f;
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4));
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        public static void Reset()
        {
            foreach (var go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null)
                {
                    try { Lifecycle.DestroyGameObject(go); } catch (Exception e) { Exceptions.Add(e); }
                }
            s_GameObjects.Clear();
            s_Ticking.Clear();
            s_Destroys.Clear();
            s_DeadGameObjects = 0;
            s_Seen = 0;
            CreatedRoots.Clear();
            s_AssetCache.Clear();
            Assets.Clear();
            Object.s_Live.Clear();
            Coroutines.Clear();
            Time.Reset();
            Input.StubReset();
            Physics.StubReset();
            Random.InitState(0);
            AssetBundle.StubReset();
            SceneManagement.SceneManager.StubReset();
            Exceptions.Clear();
            OnReset?.Invoke();
        }

        // Objects made since the last frame that are live scene roots at its end count as created roots.
        static void NoteCreatedRoots()
        {
            for (; s_Seen < s_GameObjects.Count; s_Seen++)
            {
                var g = s_GameObjects[s_Seen];
                if (!g.m_Destroyed && g.m_Transform.m_Parent == null && !g.StubIsAssetTree) CreatedRoots.Add(g);
            }
        }

        internal static void GameObjectDied()
        {
            if (++s_DeadGameObjects > 256 && s_DeadGameObjects > s_GameObjects.Count / 2)
            {
                s_Seen -= s_GameObjects.GetRange(0, s_Seen).FindAll(g => g.m_Destroyed).Count;
                s_GameObjects.RemoveAll(g => g.m_Destroyed);
                s_Ticking.RemoveAll(c => c.m_Destroyed);
                s_DeadGameObjects = 0;
            }
        }

        internal static void RegisterComponent(Component c)
        {
            if (c is Collider col) Physics.s_Colliders.Add(col);
            var info = Lifecycle.Info(c.GetType());
            if (!info.Ticks) return;
            // Keep s_Ticking ordered by execution order, stable for equal orders.
            int i = s_Ticking.Count;
            while (i > 0 && Lifecycle.Info(s_Ticking[i - 1].GetType()).Order > info.Order) i--;
            s_Ticking.Insert(i, c);
        }

        internal static void QueueDestroy(Object obj, float delay) => s_Destroys.Add((obj, Time.time + Math.Max(0f, delay)));

        static void ProcessDestroys()
        {
            if (s_Destroys.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            s_Destroys.RemoveAll(d =>
            {
                if (d.time > now + 1e-5f) return false;
                due.Add(d.obj);
                return true;
            });
            foreach (var o in due)
            {
                try { Object.DestroyImmediate(o); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (var c in s_Ticking.ToArray())
                {
                    if (c.m_Destroyed || c.m_Started || !c.m_OnEnableCalled) continue;
                    c.m_Started = true;
                    any = true;
                    Lifecycle.Invoke(c, Lifecycle.Info(c.GetType()).Start);
                }
                if (!any) break;
            }
        }

        static void Run(Lifecycle.Phase phase)
        {
            foreach (var c in s_Ticking.ToArray())
            {
                if (c.m_Destroyed || !c.m_Started || !c.m_OnEnableCalled) continue;
                var info = Lifecycle.Info(c.GetType());
                var m = phase == Lifecycle.Phase.Update ? info.Update : phase == Lifecycle.Phase.FixedUpdate ? info.FixedUpdate
                    : phase == Lifecycle.Phase.LateUpdate ? info.LateUpdate : info.OnGUI;
                if (m != null) Lifecycle.Invoke(c, m);
            }
        }
    }

    // Awake/OnEnable/Start/.../OnDestroy found by reflection and called as Unity does.
    internal static class Lifecycle
    {
        internal enum Phase { Update, FixedUpdate, LateUpdate, OnGUI }

        internal sealed class TypeInfo
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
            public int Order;
            public bool Ticks => Start != null || Update != null || FixedUpdate != null || LateUpdate != null || OnGUI != null;
        }
        static readonly Dictionary<Type, TypeInfo> s_Info = new Dictionary<Type, TypeInfo>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        static bool IsBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object);

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && !IsBase(t); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return s_Methods[(type, name)] = m;
        }

        internal static TypeInfo Info(Type type)
        {
            if (s_Info.TryGetValue(type, out var info)) return info;
            info = new TypeInfo
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), FixedUpdate = Find(type, "FixedUpdate"), LateUpdate = Find(type, "LateUpdate"), OnGUI = Find(type, "OnGUI"),
                OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
            };
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            info.Order = order?.order ?? 0;
            return s_Info[type] = info;
        }

        internal static void Invoke(object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Call(object target, string name) => Invoke(target, Find(target.GetType(), name));

        // Brings one component's Awake/OnEnable/OnDisable in line with its object's and its own state.
        internal static void SyncComponent(Component c)
        {
            if (c.m_Destroyed) return;
            var go = c.m_GameObject;
            bool active = go != null && go.activeInHierarchy && !c.m_Destroying;
            var info = Info(c.GetType());
            if (active && !c.m_Awoken)
            {
                c.m_Awoken = true;
                Invoke(c, info.Awake);
                if (c.m_Destroyed || !go.activeInHierarchy) return;
            }
            bool shouldEnable = active && c.StubEnabledState;
            if (shouldEnable && !c.m_OnEnableCalled)
            {
                c.m_OnEnableCalled = true;
                Invoke(c, info.OnEnable);
            }
            else if (!shouldEnable && c.m_OnEnableCalled)
            {
                c.m_OnEnableCalled = false;
                Invoke(c, info.OnDisable);
            }
        }

        // Brings a whole subtree in line after an activation change (parent first).
        internal static void Sync(GameObject root)
        {
            var nodes = new List<GameObject>();
            GameObject.Walk(root, true, true, nodes);
            foreach (var go in nodes)
            {
                if (go.m_Destroyed) continue;
                bool active = go.activeInHierarchy;
                foreach (var c in go.m_Components.ToArray()) SyncComponent(c);
                if (!active) Coroutines.StopAll(go);
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (c.m_Destroying) return;
            c.m_Destroying = true;
            SyncComponent(c);
            if (c.m_Awoken) Invoke(c, Info(c.GetType()).OnDestroy);
            Coroutines.StopAll(c);
            c.m_GameObject?.m_Components.Remove(c);
            c.MarkDestroyed();
        }

        internal static void DestroyGameObject(GameObject root)
        {
            if (root.m_Destroyed || root.m_Destroying) return;
            root.m_Destroying = true;
            root.m_Dormant = true;
            Sync(root);
            var nodes = new List<GameObject>();
            GameObject.Walk(root, true, true, nodes);
            foreach (var go in nodes)
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    c.m_Destroying = true;
                    if (c.m_Awoken) Invoke(c, Info(c.GetType()).OnDestroy);
                }
            root.m_Transform.SetParentRaw(null);
            foreach (var go in nodes)
            {
                foreach (var c in go.m_Components) if (!c.m_Destroyed) c.MarkDestroyed();
                go.MarkDestroyed();
                StubEngine.GameObjectDied();
            }
        }
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// isDone starts as true and any caller can set it, so a coroutine that yields this
        /// operation resumes on the next Update unless the flag is cleared. In Unity, isDone is
        /// read-only and becomes true only when the operation completes.
        /// </summary>
        public bool isDone { get; set; } = true;
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal float m_ResumeTime;
        internal bool m_Done;
    }

    internal static class Coroutines
    {
        internal enum When { Update, Fixed, EndOfFrame }
        static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            s_All.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            try
            {
                while (!co.m_Done)
                {
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    var top = co.m_Stack.Peek();
                    if (!top.MoveNext()) { co.m_Stack.Pop(); continue; }
                    object cur = top.Current;
                    if (cur is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                    co.m_Wait = cur;
                    co.m_WaitFrame = Time.frameCount;
                    if (cur is WaitForSeconds w) co.m_ResumeTime = Time.time + w.m_Seconds;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish(co);
            }
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            s_All.Remove(co);
        }

        internal static void Tick(When when)
        {
            if (s_All.Count == 0) return;
            foreach (var co in s_All.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner is null || co.m_Owner.m_Destroyed) { Finish(co); continue; }
                object w = co.m_Wait;
                bool ready;
                if (w is WaitForFixedUpdate) ready = when == When.Fixed;
                else if (w is WaitForEndOfFrame) ready = when == When.EndOfFrame;
                else if (when != When.Update) ready = false;
                else if (co.m_WaitFrame >= Time.frameCount) ready = false;
                else if (w is WaitForSeconds) ready = Time.time >= co.m_ResumeTime - 1e-5f;
                else if (w is Coroutine inner) ready = inner.m_Done;
                else if (w is AsyncOperation op) ready = op.isDone;
                else ready = true;
                if (ready) Advance(co);
            }
        }

        internal static void StopAll(Component owner) { foreach (var co in s_All.ToArray()) if (ReferenceEquals(co.m_Owner, owner)) Finish(co); }
        internal static void StopAll(GameObject go) { foreach (var co in s_All.ToArray()) if (co.m_Owner is object && ReferenceEquals(co.m_Owner.m_GameObject, go)) Finish(co); }
        internal static void Clear() => s_All.Clear();
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
    }

    public partial class TextAsset : Object
    {
        string m_Text = "";
        public TextAsset() { }
        public TextAsset(string text) { m_Text = text ?? ""; }
        public string text => m_Text;
        public override string ToString() => m_Text;
    }

    public static partial class Time
    {
        internal static double s_Time, s_FixedTime, s_UnscaledTime;
        static float s_Delta, s_UnscaledDelta;
        public static bool inFixedTimeStep { get; internal set; }
        public static float time => inFixedTimeStep ? (float)s_FixedTime : (float)s_Time;
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float unscaledDeltaTime => inFixedTimeStep ? fixedDeltaTime : s_UnscaledDelta;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>
        /// dt is added here without any cap. Unity limits Time.deltaTime to Time.maximumDeltaTime,
        /// a third of a second by default. So in this stub one long Step can run many more
        /// FixedUpdate passes than Unity would in a single frame.
        /// </summary>
        internal static void BeginFrame(float dt)
        {
            frameCount++;
            s_UnscaledDelta = dt;
            s_UnscaledTime += dt;
            s_Delta = dt * timeScale;
            s_Time += s_Delta;
        }
        internal static void Reset()
        {
            s_Time = s_FixedTime = s_UnscaledTime = 0;
            s_Delta = s_UnscaledDelta = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
            inFixedTimeStep = false;
        }
    }

    public static partial class Debug
    {
        /// <summary>
        /// Messages go to standard output with a level prefix, not to Unity's console and log file.
        /// A null message prints as "Null".
        /// </summary>
        static void Write(string level, object message) => Console.WriteLine("[" + level + ": Unity] " + (message?.ToString() ?? "Null"));
        public static void Log(object message) => Write("Info   ", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error  ", message);
        public static void LogException(Exception exception)
        {
            // Besides printing, this also stores the exception in StubEngine.Exceptions, keeping
            // at most the first 1000 until Reset. Unity keeps no such list.
            if (StubEngine.Exceptions.Count < 1000) StubEngine.Exceptions.Add(exception);
            Write("Error  ", exception);
        }
    }

    public static partial class Application
    {
        /// <summary>
        /// This is always true in this stub. Unity returns false in the editor when not in play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;
    }
}
