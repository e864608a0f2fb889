// Stand-in for the Unity player's runtime: the player loop (boot through [RuntimeInitializeOnLoadMethod], then frames paced in
// real time: Awake/OnEnable/Start/Update/coroutines/LateUpdate/OnGUI/OnDisable/OnDestroy/OnApplicationQuit), deferred
// Destroy, Instantiate, the Find* queries, SendMessage, and the static engine services Time, Debug, Application, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        internal static double s_time, s_unscaledTime;
        internal static float s_delta, s_unscaledDelta;
        /// <summary>
        /// frameCount is an internal field here, while Unity's Time.frameCount is a public
        /// read-only property that game code can read.
        /// </summary>
        internal static int frameCount;
        /// <summary>
        /// timeScale is an internal field here, so game code can't set it, unlike Unity's public
        /// Time.timeScale property.
        /// </summary>
        internal static float timeScale = 1f;
        /// <summary>
        /// A fixed constant here; in Unity Time.maximumDeltaTime is a public property that game
        /// code can set, with a default of about one third of a second.
        /// </summary>
        internal const float maximumDeltaTime = 1f / 3f;

        public static float deltaTime => s_delta;
        public static float time => (float)s_time;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        internal static double Real => s_clock.Elapsed.TotalSeconds;

        // One frame's worth of real time: deltaTime is capped (Unity's maximumDeltaTime) and scaled; time sums it.
        internal static void Advance(double realSeconds)
        {
            if (realSeconds < 0) realSeconds = 0;
            s_unscaledDelta = (float)realSeconds;
            s_unscaledTime += realSeconds;
            s_delta = (float)Math.Min(realSeconds, maximumDeltaTime) * timeScale;
            s_time += s_delta;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Always true here; Unity returns true only in the editor and in development builds, and
        /// false in release players.
        /// </summary>
        public static bool isDebugBuild => true;
        /// <summary>
        /// Messages go to standard output here, and warnings and errors to standard error, with no
        /// stack trace; Unity writes all of them to the player log, with a stack trace by default.
        /// </summary>
        public static void Log(object message) => Write(Console.Out, message);
        public static void LogWarning(object message) => Write(Console.Error, message);
        public static void LogError(object message) => Write(Console.Error, message);
        /// <summary>
        /// Internal here, so game code can't call it; Unity's Debug.LogException is public.
        /// </summary>
        internal static void LogException(Exception exception)
        {
            while (exception is TargetInvocationException && exception.InnerException != null) exception = exception.InnerException;
            Console.Error.WriteLine(exception.ToString());
            Console.Error.Flush();
        }
        static void Write(TextWriter writer, object message)
        {
            writer.WriteLine(message is null ? "Null" : message.ToString());
            writer.Flush();
        }
    }

    public static class Application
    {
        internal static bool batchMode, quitRequested;
        internal static int exitCode;
        static string s_persistentDataPath;

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Hauntfall_Data");
        public static bool isBatchMode => batchMode;
        public static bool isEditor => false;
        /// <summary>
        /// Always true here, and focus loss is never reported; in Unity isFocused turns false when
        /// the player loses focus.
        /// </summary>
        public static bool isFocused => true;
        /// <summary>
        /// A fixed string here; Unity returns the version set in the project's player settings.
        /// </summary>
        public static string version => "0.18.1";
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => Quit(0);
        // Takes effect after the current frame. A failure code is not overwritten by a later 0.
        public static void Quit(int exitCode)
        {
            if (!quitRequested || Application.exitCode == 0) Application.exitCode = exitCode;
            quitRequested = true;
        }

        /// <summary>
        /// Internal and settable here, unlike Unity's public read-only
        /// Application.persistentDataPath. Here the folder sits under the local application-data
        /// folder, or the temp folder when that lookup gives nothing, and it is created on each
        /// read; on Windows, Unity uses a LocalLow folder named by company and product.
        /// </summary>
        internal static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
                    if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
                    s_persistentDataPath = Path.Combine(root, "Hauntfall");
                }
                Directory.CreateDirectory(s_persistentDataPath);
                return s_persistentDataPath;
            }
            set { s_persistentDataPath = value; }
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, List<Object>> s_assets = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only assets handed to Register are found here; Unity loads anything placed under a
        /// Resources folder of the project.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (path == null || !s_assets.TryGetValue(Key(path), out var list)) return null;
            foreach (Object asset in list) if (asset is T found && !asset.m_destroyed) return found;
            return null;
        }
        /// <summary>
        /// Just forwards to Load here, so it finds only registered assets; Unity reads from the
        /// engine's own built-in resources.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);

        // The host registers the project's assets here. A GameObject (or one an asset refers to) becomes a prefab asset.
        internal static void Register(string path, Object asset)
        {
            if (path == null || (object)asset == null) return;
            string key = Key(path);
            if (!s_assets.TryGetValue(key, out var list)) s_assets[key] = list = new List<Object>(1);
            list.RemoveAll(a => a.GetType() == asset.GetType());
            list.Add(asset);
            EngineLoop.MarkAssets(asset);
        }
        static string Key(string path) => path.Replace('\\', '/').Trim();
    }

    internal static class EngineLoop
    {
        // Raised once a frame, after input and before Start/Update, with Time.deltaTime.
        internal static event Action<float> Tick;

        internal const int WaitFrame = 0, WaitTime = 1, WaitRealtime = 2, WaitEndOfFrame = 3, WaitCoroutine = 4;
        static int s_frame;
        static bool s_inEndOfFrame;

        // ---------------------------------------------------------------- boot and frames

        internal static int Run(Assembly game, string[] args)
        {
            args ??= Array.Empty<string>();
            Application.batchMode = Array.IndexOf(args, "-batchmode") >= 0;
            if (!Application.batchMode) Input.StartReading(Console.In);
            Boot(game);
            double last = Time.Real, next = last;
            bool first = true;
            while (true)
            {
                double now = Time.Real;
                Frame(first ? FrameInterval() : now - last, first);
                last = now; first = false;
                if (Application.quitRequested) { Shutdown(); return Application.exitCode; }
                double interval = FrameInterval(), after = Time.Real;
                next += interval;
                if (next < after - interval) next = after;   // fell behind: carry on from now, don't race to catch up
                double wait = next - after;
                if (wait > 0.0005) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        static double FrameInterval()
        {
            int fps = Application.targetFrameRate;
            // With a non-positive targetFrameRate the stub still paces frames to 60 a second; on
            // desktop, Unity's default of -1 lets the player run as fast as it can when vSync is
            // off.
            return 1.0 / (fps > 0 ? fps : 60);
        }

        // Every [RuntimeInitializeOnLoadMethod] static of the game: BeforeSceneLoad ones, then AfterSceneLoad ones.
        internal static void Boot(Assembly game)
        {
            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            var before = new List<MethodInfo>(); var after = new List<MethodInfo>();
            foreach (Type type in types)
            {
                if (type.ContainsGenericParameters) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                    if (attribute == null || method.GetParameters().Length != 0 || method.ContainsGenericParameters) continue;
                    (attribute.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? before : after).Add(method);
                }
            }
            foreach (MethodInfo method in before) Invoke(method);
            foreach (MethodInfo method in after) Invoke(method);
        }
        static void Invoke(MethodInfo method)
        {
            try { method.Invoke(null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // One frame: time, input, Tick, Start, Update, coroutines, (Start), LateUpdate, OnGUI, end-of-frame coroutines, destroys.
        internal static void Frame(double realSeconds, bool first = false)
        {
            s_frame++; Time.frameCount = s_frame;
            Time.Advance(realSeconds);
            try { Input.BeginFrame(); } catch (Exception e) { Debug.LogException(e); }
            var tick = Tick;
            if (tick != null)
                foreach (Action<float> handler in tick.GetInvocationList())
                {
                    try { handler(Time.deltaTime); } catch (Exception e) { Debug.LogException(e); }
                }
            // OnApplicationFocus is sent once, with true, on the first frame only; Unity sends
            // false and then true again whenever the player loses and regains focus.
            if (first) Broadcast(m => m.onApplicationFocus, true);
            // There is no fixed-timestep step here, so FixedUpdate and the physics callbacks that
            // Unity runs before Update are never called.
            StartPhase();
            CallAll(m => m.update);
            RunCoroutines(false);
            StartPhase();   // Start comes before a behaviour's first Update *or* LateUpdate: ones made since Update start here
            CallAll(m => m.lateUpdate);
            try { GUI.BeginPass(); } catch (Exception e) { Debug.LogException(e); }
            // OnGUI runs once a frame here; Unity calls it several times a frame, once for each
            // GUI event, with a layout and a repaint event at the least.
            try { CallAll(m => m.onGUI); }
            finally { try { GUI.EndPass(); } catch (Exception e) { Debug.LogException(e); } }
            s_inEndOfFrame = true;
            try { RunCoroutines(true); } finally { s_inEndOfFrame = false; }
            ProcessDestroys();
        }

        static void Shutdown()
        {
            foreach (MonoBehaviour b in Behaviours())
                if (!b.m_destroyed && b.m_awoken && b.m_go.m_activeH && b.m_messages.onApplicationQuit != null) Call(b.m_messages.onApplicationQuit, b);
            DestroyAllNow();
        }

        // Destroys every scene object now (OnDisable, OnDestroy), as the player does when it quits; registered assets stay, as Unity's do.
        internal static void DestroyAllNow()
        {
            s_destroyQueue.Clear();
            foreach (GameObject go in s_objects.ToArray())
                if ((object)go != null && !go.m_destroyed && !go.m_isAsset && (object)go.m_transform != null && (object)go.m_transform.m_parent == null) DestroyNow(go);
            s_destroyQueue.Clear();
        }

        // ---------------------------------------------------------------- per-type messages

        internal sealed class Messages
        {
            internal int order;
            internal Action<Object> awake, start, update, lateUpdate, onGUI, onEnable, onDisable, onDestroy, onApplicationQuit;
            internal Func<Object, IEnumerator> startRoutine;
            internal Action<Object, bool> onApplicationFocus;
        }
        static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();

        static Messages MessagesOf(Type type)
        {
            if (s_messages.TryGetValue(type, out var m)) return m;
            m = new Messages();
            var order = type.GetCustomAttribute<DefaultExecutionOrderAttribute>(true);
            m.order = order != null ? order.order : 0;
            m.awake = Compile(Find(type, "Awake", Type.EmptyTypes));
            MethodInfo start = Find(type, "Start", Type.EmptyTypes);
            if (start != null && typeof(IEnumerator).IsAssignableFrom(start.ReturnType)) m.startRoutine = CompileFunc(start);
            else m.start = Compile(start);
            m.update = Compile(Find(type, "Update", Type.EmptyTypes));
            m.lateUpdate = Compile(Find(type, "LateUpdate", Type.EmptyTypes));
            m.onGUI = Compile(Find(type, "OnGUI", Type.EmptyTypes));
            m.onEnable = Compile(Find(type, "OnEnable", Type.EmptyTypes));
            m.onDisable = Compile(Find(type, "OnDisable", Type.EmptyTypes));
            m.onDestroy = Compile(Find(type, "OnDestroy", Type.EmptyTypes));
            m.onApplicationQuit = Compile(Find(type, "OnApplicationQuit", Type.EmptyTypes));
            MethodInfo focus = Find(type, "OnApplicationFocus", new[] { typeof(bool) });
            if (focus != null) m.onApplicationFocus = (target, value) => focus.Invoke(target, new object[] { value });
            s_messages[type] = m;
            return m;
        }

        // The most derived declaration, private ones included, up to (not including) the engine's base classes.
        static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                if (method != null && !method.IsAbstract && !method.ContainsGenericParameters) return method;
            }
            return null;
        }
        static Action<Object> Compile(MethodInfo method)
        {
            if (method == null) return null;
            try
            {
                var target = Expression.Parameter(typeof(Object), "target");
                return Expression.Lambda<Action<Object>>(Expression.Call(Expression.Convert(target, method.DeclaringType), method), target).Compile();
            }
            catch (Exception) { return target => method.Invoke(target, null); }
        }
        static Func<Object, IEnumerator> CompileFunc(MethodInfo method)
        {
            try
            {
                var target = Expression.Parameter(typeof(Object), "target");
                Expression call = Expression.Call(Expression.Convert(target, method.DeclaringType), method);
                return Expression.Lambda<Func<Object, IEnumerator>>(Expression.Convert(call, typeof(IEnumerator)), target).Compile();
            }
            catch (Exception) { return target => (IEnumerator)method.Invoke(target, null); }
        }

        static void Call(Action<Object> message, Object target)
        {
            try { message(target); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------------------------------------------------------- registries

        static readonly List<GameObject> s_objects = new List<GameObject>();
        static int s_objectHoles;
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_behaviourSnapshot = Array.Empty<MonoBehaviour>();
        static bool s_behavioursChanged, s_behavioursUnsorted;
        static long s_seq;
        static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();

        internal static void Register(GameObject go)
        {
            go.m_regIndex = s_objects.Count;
            s_objects.Add(go);
        }
        static void Unregister(GameObject go)
        {
            int i = go.m_regIndex;
            if (i < 0 || i >= s_objects.Count || (object)s_objects[i] != go) return;
            s_objects[i] = null; go.m_regIndex = -1;
            if (++s_objectHoles > 256 && s_objectHoles * 2 > s_objects.Count)
            {
                s_objects.RemoveAll(o => (object)o == null);
                for (int k = 0; k < s_objects.Count; k++) s_objects[k].m_regIndex = k;
                s_objectHoles = 0;
            }
        }

        static void RegisterBehaviour(MonoBehaviour b)
        {
            b.m_messages = MessagesOf(b.GetType());
            b.m_seq = ++s_seq;
            if (s_behaviours.Count > 0 && s_behaviours[s_behaviours.Count - 1].m_messages.order > b.m_messages.order) s_behavioursUnsorted = true;
            s_behaviours.Add(b);
            s_behavioursChanged = true;
        }
        static int CompareOrder(MonoBehaviour a, MonoBehaviour b)
        {
            int c = a.m_messages.order.CompareTo(b.m_messages.order);
            return c != 0 ? c : a.m_seq.CompareTo(b.m_seq);
        }
        // Live behaviours in [DefaultExecutionOrder] order (creation order within an order).
        static MonoBehaviour[] Behaviours()
        {
            if (s_behavioursChanged)
            {
                s_behaviours.RemoveAll(b => b.m_destroyed);
                if (s_behavioursUnsorted) { s_behaviours.Sort(CompareOrder); s_behavioursUnsorted = false; }
                s_behaviourSnapshot = s_behaviours.ToArray();
                s_behavioursChanged = false;
            }
            return s_behaviourSnapshot;
        }

        static void CallAll(Func<Messages, Action<Object>> select)
        {
            MonoBehaviour[] all = Behaviours();
            for (int i = 0; i < all.Length; i++)
            {
                MonoBehaviour b = all[i];
                Action<Object> message = select(b.m_messages);
                if (message == null || b.m_destroyed || !b.m_started || !b.m_enabled || !b.m_go.m_activeH) continue;
                Call(message, b);
            }
        }
        static void Broadcast(Func<Messages, Action<Object, bool>> select, bool value)
        {
            foreach (MonoBehaviour b in Behaviours())
            {
                Action<Object, bool> message = select(b.m_messages);
                if (message == null || b.m_destroyed || !b.m_awoken || !b.m_go.m_activeH) continue;
                try { message(b, value); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void StartPhase()
        {
            if (s_pendingStart.Count == 0) return;
            s_pendingStart.Sort(CompareOrder);
            for (int i = 0; i < s_pendingStart.Count; i++)   // Starts that create behaviours get those started too
            {
                MonoBehaviour b = s_pendingStart[i];
                if ((object)b == null) continue;
                if (b.m_destroyed) { s_pendingStart[i] = null; continue; }
                if (!b.m_enabled || !b.m_go.m_activeH) continue;
                s_pendingStart[i] = null;
                b.m_started = true;
                Messages m = b.m_messages;
                if (m.startRoutine != null)
                {
                    IEnumerator routine = null;
                    try { routine = m.startRoutine(b); } catch (Exception e) { Debug.LogException(e); }
                    if (routine != null && !b.m_destroyed && b.m_go.m_activeH) StartCoroutineNow(b, routine);
                }
                else if (m.start != null) Call(m.start, b);
            }
            s_pendingStart.RemoveAll(b => (object)b == null);
        }

        // ---------------------------------------------------------------- components and activation

        internal static void EngineAwake(Component c)
        {
            try { c.EngineAwake(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            { Debug.LogError("AddComponent: '" + type.Name + "' is not a component type that can be added."); return null; }
            if (go.m_destroyed) { Debug.LogError("AddComponent on destroyed GameObject '" + go.m_name + "'."); return null; }
            if (type == typeof(Transform)) return go.m_transform;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            c.m_go = go;
            go.m_components.Add(c);
            var b = c as MonoBehaviour;
            if (b != null) RegisterBehaviour(b);
            EngineAwake(c);
            if (b != null && go.m_activeH) Activate(b);
            return c;
        }

        // Awake once (the first time its GameObject is active), then OnEnable if enabled.
        static void Activate(MonoBehaviour b)
        {
            if (b.m_destroyed) return;
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                s_pendingStart.Add(b);
                if (b.m_messages.awake != null) Call(b.m_messages.awake, b);
            }
            if (b.m_enabled && !b.m_enableCalled && !b.m_destroyed && b.m_go.m_activeH)
            {
                b.m_enableCalled = true;
                if (b.m_messages.onEnable != null) Call(b.m_messages.onEnable, b);
            }
        }
        static void Deactivate(MonoBehaviour b)
        {
            if (b.m_enableCalled)
            {
                b.m_enableCalled = false;
                if (b.m_messages.onDisable != null) Call(b.m_messages.onDisable, b);
            }
            StopCoroutines(b);
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b.m_awoken || b.m_destroyed) return;
            if (b.m_enabled) { if (b.m_go.m_activeH) Activate(b); }
            else if (b.m_enableCalled)
            {
                b.m_enableCalled = false;
                if (b.m_messages.onDisable != null) Call(b.m_messages.onDisable, b);
            }
        }

        // Recomputes activeInHierarchy below go after SetActive/SetParent, with Awake/OnEnable or OnDisable as it changes.
        internal static void RefreshActive(GameObject go)
        {
            if ((object)go == null || go.m_destroyed) return;
            Transform parent = go.m_transform.m_parent;
            bool active = go.m_activeSelf && !go.m_isAsset && ((object)parent == null || parent.m_go.m_activeH);
            if (active == go.m_activeH) return;
            go.m_activeH = active;
            Component[] components = go.m_components.ToArray();
            foreach (Component c in components)
                if (c is MonoBehaviour b && !b.m_destroyed && go.m_activeH == active)
                {
                    if (active) Activate(b); else Deactivate(b);
                }
            if (go.m_transform.m_children != null)
                foreach (Transform child in go.m_transform.m_children.ToArray())
                    if ((object)child.m_parent == go.m_transform) RefreshActive(child.m_go);
        }

        internal static void MarkAssetTree(GameObject go)
        {
            if ((object)go == null || go.m_isAsset) return;
            SetAsset(go);
            RefreshActive(go);
        }
        static void SetAsset(GameObject go)
        {
            go.m_isAsset = true;
            if (go.m_transform.m_children != null) foreach (Transform child in go.m_transform.m_children) SetAsset(child.m_go);
        }
        // A registered asset: GameObjects it is or refers to (arrays, lists, nested serializable data, other assets) are prefabs.
        internal static void MarkAssets(Object asset) => MarkAssets(asset, 0, new HashSet<object>(ReferenceEqualityComparer.Instance));
        static void MarkAssets(object value, int depth, HashSet<object> seen)
        {
            if (value == null || depth > 5 || value is string || value is Delegate || value.GetType().IsValueType) return;
            if (value is Array array && array.GetType().GetElementType().IsValueType) return;
            if (!seen.Add(value)) return;
            switch (value)
            {
                case GameObject go: MarkAssetTree(go); return;
                case Component c: MarkAssetTree(c.m_go); return;
                case IEnumerable items when value is Array || value is IList:
                    foreach (object item in items) MarkAssets(item, depth + 1, seen);
                    return;
            }
            Type type = value.GetType();
            if (type.IsValueType) return;
            if (value is Object && depth > 0 && !(value is ScriptableObject)) return;
#pragma warning disable SYSLIB0050
            if (!(value is Object) && !type.IsSerializable) return;
#pragma warning restore SYSLIB0050
            foreach (FieldInfo field in FieldsOf(type))
                if (!field.FieldType.IsValueType) MarkAssets(field.GetValue(value), depth + 1, seen);
        }

        // ---------------------------------------------------------------- destroy

        struct PendingDestroy { internal Object target; internal double at; }
        static readonly List<PendingDestroy> s_destroyQueue = new List<PendingDestroy>();

        internal static void QueueDestroy(Object obj, float delay)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            s_destroyQueue.Add(new PendingDestroy { target = obj, at = Time.s_time + Math.Max(0f, delay) });
        }

        static void ProcessDestroys()
        {
            for (int pass = 0; pass < 64 && s_destroyQueue.Count > 0; pass++)
            {
                var due = new List<Object>();
                double now = Time.s_time;
                s_destroyQueue.RemoveAll(p => { if (p.at > now) return false; due.Add(p.target); return true; });
                if (due.Count == 0) return;
                foreach (Object obj in due) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c: DestroyComponent(c); break;
                // Other objects, ScriptableObjects among them, are only flagged as destroyed here;
                // Unity also calls a ScriptableObject's OnDisable and OnDestroy.
                default: obj.m_destroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            Transform t = go.m_transform;
            if ((object)t.m_parent != null) { t.m_parent.m_children.Remove(t); t.m_parent = null; }
            DisableTree(go);
            DestroyTree(go);
        }
        static void DisableTree(GameObject go)
        {
            bool wasActive = go.m_activeH;
            go.m_activeH = false;
            if (wasActive)
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour b && !b.m_destroyed) Deactivate(b);
            StopCoroutinesOf(go);
            if (go.m_transform.m_children != null)
                foreach (Transform child in go.m_transform.m_children.ToArray()) DisableTree(child.m_go);
        }
        static void StopCoroutinesOf(GameObject go)
        {
            foreach (Component c in go.m_components) if (c is MonoBehaviour b) StopCoroutines(b);
        }
        static void DestroyTree(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (Component c in go.m_components.ToArray()) FinishComponent(c);
            go.m_components.Clear();
            if (go.m_transform.m_children != null)
                foreach (Transform child in go.m_transform.m_children.ToArray()) DestroyTree(child.m_go);
            go.m_destroyed = true;
            go.m_activeH = false;
            Unregister(go);
        }
        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b) Deactivate(b);
            FinishComponent(c);
            if ((object)c.m_go != null) c.m_go.m_components.Remove(c);
        }
        // OnDestroy (for behaviours that awoke), the engine hook, then the component reads as destroyed.
        static void FinishComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b);
                if (b.m_awoken && b.m_messages.onDestroy != null) Call(b.m_messages.onDestroy, b);
                s_behavioursChanged = true;
            }
            try { c.EngineDestroy(); } catch (Exception e) { Debug.LogException(e); }
            c.m_destroyed = true;
        }

        // ---------------------------------------------------------------- coroutines

        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (owner.m_destroyed || !owner.m_go.m_activeH)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            return StartCoroutineNow(owner, routine);
        }
        // Runs the routine up to its first yield right away, as Unity does.
        static Coroutine StartCoroutineNow(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            owner.m_coroutines++;
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            if (c.done) return;
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (c.done) return;                 // stopped while running (its object was deactivated or destroyed)
            if (!more) { Finish(c); return; }
            Schedule(c, c.routine.Current);
        }

        static void Schedule(Coroutine c, object yielded)
        {
            c.kind = WaitFrame; c.notBeforeFrame = s_frame + 1; c.waitingOn = null;
            switch (yielded)
            {
                case null: break;
                case WaitForSeconds w: c.kind = WaitTime; c.until = Time.s_time + w.seconds; break;
                case WaitForSecondsRealtime w: c.kind = WaitRealtime; c.until = Time.Real + w.seconds; break;
                case WaitForEndOfFrame _: c.kind = WaitEndOfFrame; c.notBeforeFrame = s_inEndOfFrame ? s_frame + 1 : s_frame; break;
                case Coroutine other: if (!other.done) Await(c, other); break;
                case IEnumerator nested:
                    Coroutine child = StartCoroutineNow(c.owner, nested);
                    if (!child.done) Await(c, child);
                    break;
            }
        }
        static void Await(Coroutine c, Coroutine other)
        {
            c.kind = WaitCoroutine; c.waitingOn = other;
            (other.waiters ??= new List<Coroutine>()).Add(c);
        }

        // Finished: whoever yielded this coroutine resumes now, in the same frame.
        static void Finish(Coroutine c)
        {
            c.done = true; c.owner.m_coroutines--;
            List<Coroutine> waiters = c.waiters; c.waiters = null;
            if (waiters != null)
                foreach (Coroutine w in waiters)
                    if (!w.done && w.waitingOn == c) { w.waitingOn = null; Step(w); }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            int count = s_coroutines.Count;
            double now = Time.s_time, real = -1;
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                Coroutine c = s_coroutines[i];
                if (c.done) { any = true; continue; }
                if (s_frame < c.notBeforeFrame) continue;
                bool ready;
                switch (c.kind)
                {
                    case WaitFrame: ready = !endOfFrame; break;
                    case WaitTime: ready = !endOfFrame && now >= c.until; break;
                    case WaitRealtime: if (real < 0) real = Time.Real; ready = !endOfFrame && real >= c.until; break;
                    case WaitEndOfFrame: ready = endOfFrame; break;
                    default: ready = false; break;
                }
                if (ready) Step(c);
            }
            if (any || count > 0) s_coroutines.RemoveAll(c => c.done);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            if (owner.m_coroutines <= 0) return;
            foreach (Coroutine c in s_coroutines)
                if (!c.done && (object)c.owner == owner) { c.done = true; owner.m_coroutines--; }
        }
        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null || c.done) return;
            c.done = true; c.owner.m_coroutines--;
        }

        // ---------------------------------------------------------------- queries

        internal static T FindFirst<T>() where T : Object
        {
            bool objects = typeof(T).IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in s_objects)
            {
                if ((object)go == null || !go.m_activeH) continue;
                if (objects) return (T)(Object)go;
                var list = go.m_components;
                for (int i = 0; i < list.Count; i++) if (list[i] is T found) return found;
            }
            return null;
        }
        internal static T[] FindAll<T>() where T : Object
        {
            bool objects = typeof(T).IsAssignableFrom(typeof(GameObject)), transforms = typeof(T) == typeof(Transform);
            var result = new List<T>();
            foreach (GameObject go in s_objects)
            {
                if ((object)go == null || !go.m_activeH) continue;
                if (objects) result.Add((T)(Object)go);
                if (transforms) { result.Add((T)(Object)go.m_transform); continue; }
                var list = go.m_components;
                for (int i = 0; i < list.Count; i++) if (list[i] is T found) result.Add(found);
            }
            return result.ToArray();
        }
        /// <summary>
        /// Gives an empty array for any tag that no live object carries, defined or not; Unity
        /// throws a UnityException when the tag is not defined in the tag manager.
        /// </summary>
        internal static GameObject[] FindWithTag(string tag)
        {
            var result = new List<GameObject>();
            foreach (GameObject go in s_objects)
                if ((object)go != null && go.m_activeH && go.m_tag == tag) result.Add(go);
            return result.ToArray();
        }

        // Calls the named method (any visibility) on every MonoBehaviour of an active GameObject.
        internal static void SendMessage(GameObject go, string methodName, object value, bool withValue)
        {
            if ((object)go == null || go.m_destroyed || !go.m_activeH) return;
            bool received = false;
            foreach (Component c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.m_destroyed) continue;
                MethodInfo method = null, bare = null;
                for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || m.ContainsGenericParameters) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length == 0) { bare ??= m; if (!withValue) { method = m; break; } }
                        else if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType || Nullable.GetUnderlyingType(ps[0].ParameterType) != null
                                 : ps[0].ParameterType.IsInstanceOfType(value))) { method = m; break; }
                    }
                method ??= bare;
                if (method == null) continue;
                received = true;
                try { method.Invoke(b, method.GetParameters().Length == 0 ? null : new[] { value }); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (!received) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---------------------------------------------------------------- instantiate

        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if ((object)original == null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go: return (T)(Object)CloneHierarchy(go, parent, worldPositionStays, out _);
                case Component component:
                    CloneHierarchy(component.m_go, parent, worldPositionStays, out var map);
                    return (T)map[component];
            }
            Object copy = original.CloneRaw();
            copy.m_name = original.name + "(Clone)";
            CopyFields(copy, null);
            if (copy is ScriptableObject) AwakeScriptable(copy);
            return (T)copy;
        }

        static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var made = new List<GameObject>();
            GameObject root = CloneTree(original, map, made);
            root.m_name = original.name + "(Clone)";
            foreach (GameObject go in made)
                foreach (Component c in go.m_components) if (!(c is Transform)) CopyFields(c, map);

            Transform rt = root.m_transform, ot = original.m_transform;
            if ((object)parent != null && !parent.m_destroyed)
            {
                rt.m_parent = parent;
                (parent.m_children ??= new List<Transform>()).Add(rt);
                if (worldPositionStays)
                {
                    rt.m_lp = parent.InverseTransformPoint(ot.position);
                    rt.m_lr = (Transform.Conjugate(parent.rotation) * ot.rotation).Normalized();
                    Vector3 ws = ot.lossyScale, ps = parent.lossyScale;
                    rt.m_ls = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
                }
            }
            else { rt.m_lp = ot.position; rt.m_lr = ot.rotation; rt.m_ls = ot.lossyScale; }

            // Active state first (so the engine hooks see it), then the engine hooks, then Awake/OnEnable top-down.
            foreach (GameObject go in made)
            {
                Transform p = go.m_transform.m_parent;
                go.m_activeH = go.m_activeSelf && ((object)p == null || p.m_go.m_activeH);
            }
            foreach (GameObject go in made) foreach (Component c in go.m_components.ToArray()) EngineAwake(c);
            foreach (GameObject go in made)
            {
                if (go.m_destroyed || !go.m_activeH) continue;
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour b && go.m_activeH) Activate(b);
            }
            return root;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map, List<GameObject> made)
        {
            var go = new GameObject(original);
            map[original] = go; made.Add(go);
            foreach (Component c in original.m_components.ToArray())
            {
                var copy = (Component)c.CloneRaw();
                copy.m_go = go;
                if (copy is Transform t) { t.ResetCache(); go.m_transform = t; }
                if (copy is MonoBehaviour b)
                {
                    b.m_awoken = b.m_started = b.m_enableCalled = false; b.m_coroutines = 0;
                    RegisterBehaviour(b);
                }
                go.m_components.Add(copy);
                map[c] = copy;
            }
            if (original.m_transform.m_children != null)
                foreach (Transform child in original.m_transform.m_children.ToArray())
                {
                    GameObject copy = CloneTree(child.m_go, map, made);
                    copy.m_transform.m_parent = go.m_transform;
                    (go.m_transform.m_children ??= new List<Transform>()).Add(copy.m_transform);
                }
            return go;
        }

        // The copy's own collections (arrays, List, Dictionary, HashSet) are copied, not shared; references to objects inside the
        // copied hierarchy (also inside those collections) point at their copies.
        static void CopyFields(Object copy, Dictionary<Object, Object> map)
        {
            // Every instance field that FieldsOf lists is processed here, private and
            // non-serialized ones included, and Dictionary and HashSet fields get copies too;
            // Unity's Instantiate goes through serialization, so only serialized fields carry over
            // and types it can't serialize, such as dictionaries, are not copied.
            foreach (FieldInfo field in FieldsOf(copy.GetType()))
            {
                if (field.FieldType.IsValueType || typeof(Delegate).IsAssignableFrom(field.FieldType) || field.FieldType == typeof(string)) continue;
                object value = field.GetValue(copy);
                if (value == null) continue;
                object replaced = CopyValue(value, map);
                if (!ReferenceEquals(replaced, value)) field.SetValue(copy, replaced);
            }
        }
        static object Remap(object value, Dictionary<Object, Object> map)
            => value is Object o && map != null && map.TryGetValue(o, out Object copy) ? copy : value;
        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object) return Remap(value, map);
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                if (copy.Rank == 1 && !copy.GetType().GetElementType().IsValueType && map != null)
                    for (int i = 0; i < copy.Length; i++) { object e = copy.GetValue(i); if (e is Object) copy.SetValue(Remap(e, map), i); }
                return copy;
            }
            Type type = value.GetType();
            if (!type.IsGenericType) return value;
            Type definition = type.GetGenericTypeDefinition();
            Type[] args = type.GetGenericArguments();
            try
            {
                if (definition == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type, value);
                    if (map != null && !args[0].IsValueType) for (int i = 0; i < list.Count; i++) if (list[i] is Object) list[i] = Remap(list[i], map);
                    return list;
                }
                if (definition == typeof(Dictionary<,>))
                {
                    object comparer = type.GetProperty("Comparer").GetValue(value);
                    ConstructorInfo ctor = type.GetConstructor(new[] { typeof(IDictionary<,>).MakeGenericType(args), typeof(IEqualityComparer<>).MakeGenericType(args[0]) });
                    var dictionary = (IDictionary)ctor.Invoke(new[] { value, comparer });
                    if (map != null && !args[1].IsValueType)
                        foreach (object key in new ArrayList(dictionary.Keys)) if (dictionary[key] is Object) dictionary[key] = Remap(dictionary[key], map);
                    return dictionary;
                }
                if (definition == typeof(HashSet<>))
                {
                    object comparer = type.GetProperty("Comparer").GetValue(value);
                    ConstructorInfo ctor = type.GetConstructor(new[] { typeof(IEnumerable<>).MakeGenericType(args), typeof(IEqualityComparer<>).MakeGenericType(args[0]) });
                    return ctor.Invoke(new[] { value, comparer });
                }
            }
            catch (Exception) { }
            return value;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        // Instance fields through the class hierarchy, minus the engine's own bookkeeping in the core base classes.
        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                    || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(ScriptableObject)) continue;
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            return s_fields[type] = list.ToArray();
        }

        internal static void AwakeScriptable(Object instance)
        {
            Messages m = MessagesOf(instance.GetType());
            if (m.awake != null) Call(m.awake, instance);
            if (m.onEnable != null) Call(m.onEnable, instance);
        }
    }
}
