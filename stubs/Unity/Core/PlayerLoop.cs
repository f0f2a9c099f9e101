// Stand-in for the Unity player's frame loop: the host API that boots the game and runs its frames.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Boots the game and runs its frames: lifecycle messages, coroutines, timers, destruction and scene loads.</summary>
    public static class PlayerLoop
    {
        /// <summary>Creates the root objects of the named scene; set by the host.</summary>
        public static Action<string> SceneBuilder;

        /// <summary>The scene names in build order (sceneCountInBuildSettings, GetScenePathByBuildIndex).</summary>
        public static string[] BuildScenes = new string[0];

        /// <summary>Overrides Application.persistentDataPath when set.</summary>
        public static string PersistentDataPath;

        /// <summary>Application.version.</summary>
        public static string Version = "1.0";

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>The exit code given to Application.Quit.</summary>
        public static int ExitCode { get; private set; }

        internal static bool InFrame;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Component> engineUpdaters = new List<Component>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<InvokeItem> invokes = new List<InvokeItem>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, double due)> delayedDestroys = new List<(Object, double)>();
        static readonly Dictionary<(Type, string, Type), MethodInfo> methodCache = new Dictionary<(Type, string, Type), MethodInfo>();
        static readonly Dictionary<Type, bool> updaterTypes = new Dictionary<Type, bool>();
        static readonly MainThreadContext context = new MainThreadContext();
        static MonoBehaviour[] sorted = new MonoBehaviour[0];
        static bool sortDirty, objectsDirty;
        static int building;
        static long seqCounter;
        static bool quitSent;

        sealed class InvokeItem
        {
            public MonoBehaviour target;
            public string name;
            public double due;
        }

        // ------------------------------------------------------------------ host API

        /// <summary>Runs the game's [RuntimeInitializeOnLoadMethod] methods in Unity's order around the load of the first scene.</summary>
        public static void Boot(Assembly game, string firstScene)
        {
            Reset();
            Invoke(() =>
            {
                var inits = new List<(MethodInfo m, RuntimeInitializeLoadType when)>();
                foreach (var asm in new[] { game, typeof(PlayerLoop).Assembly }.Distinct())
                    foreach (var t in LoadableTypes(asm))
                        if (!t.ContainsGenericParameters)
                            foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute a)
                                    inits.Add((m, a.loadType));
                void Run(RuntimeInitializeLoadType when)
                {
                    foreach (var (m, w) in inits)
                        if (w == when)
                            try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                            catch (Exception e) { Debug.LogException(e); }
                }
                var scene = SceneManager.CreateScene(firstScene);
                Run(RuntimeInitializeLoadType.SubsystemRegistration);
                Run(RuntimeInitializeLoadType.AfterAssembliesLoaded);
                Run(RuntimeInitializeLoadType.BeforeSplashScreen);
                Run(RuntimeInitializeLoadType.BeforeSceneLoad);
                SceneManager.BuildScene(scene, LoadSceneMode.Single);
                Run(RuntimeInitializeLoadType.AfterSceneLoad);
            });
        }

        static IEnumerable<Type> LoadableTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Runs one frame of 1/60 s.</summary>
        public static void Frame()
        {
            Invoke(RunFrame);
        }

        static void RunFrame()
        {
            InFrame = true;
            try
            {
                Time.BeginFrame();
                Guard(InputSystem.InputSystem.EngineFrameStart);
                context.Pump();
                RunStarts();
                // FixedUpdate gets exactly one pass per frame here, unlike Unity, which runs it
                // zero, one or several times a frame to keep pace with the fixed timestep.
                RunPass("FixedUpdate");
                foreach (var c in Compact(engineUpdaters).ToArray())
                    if (!c.destroyed && c.go.activeInHierarchy && (!(c is Behaviour b) || b.enabledField)) Guard(c.EngineUpdate);
                RunPass("Update");
                RunCoroutines(false);
                RunInvokes();
                RunPass("LateUpdate");
                RunCoroutines(true);
                RunDestroys();
                SceneManager.ApplyPending();
                if (QuitRequested && !quitSent) SendQuit();
            }
            finally
            {
                InFrame = false;
            }
        }

        /// <summary>Runs an action (a frame, or a click or typed text from the host) on the main thread's context, so the game's awaits resume between frames.</summary>
        public static void Invoke(Action action)
        {
            var prev = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try { action(); }
            finally { SynchronizationContext.SetSynchronizationContext(prev); }
        }

        /// <summary>Destroys every object and clears time, scenes, queues and the quit request.</summary>
        public static void Reset()
        {
            Invoke(() =>
            {
                foreach (var go in objects.ToArray())
                    if (!go.destroyed && go.transform.parent == null)
                        try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); }
            });
            objects.Clear();
            behaviours.Clear();
            sorted = new MonoBehaviour[0];
            engineUpdaters.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            delayedDestroys.Clear();
            context.Clear();
            Time.ResetAll();
            SceneManager.ResetAll();
            Application.ResetAll();
            Resources.ResetAll();
            Guard(InputSystem.InputSystem.EngineReset);
            QuitRequested = false;
            ExitCode = 0;
            quitSent = false;
            InFrame = false;
        }

        // ------------------------------------------------------------------ messages

        internal static MethodInfo FindMethod(Type type, string name, Type argType)
        {
            var key = (type, name, argType);
            if (methodCache.TryGetValue(key, out var found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                var candidates = t.GetMethods(flags).Where(m => m.Name == name && !m.IsGenericMethodDefinition).ToArray();
                found = candidates.FirstOrDefault(m => argType != null && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsAssignableFrom(argType))
                    ?? candidates.FirstOrDefault(m => m.GetParameters().Length == 0)
                    ?? candidates.FirstOrDefault(m => argType == null && m.GetParameters().Length == 1 && !m.GetParameters()[0].ParameterType.IsValueType);
            }
            methodCache[key] = found;
            return found;
        }

        internal static object Call(MonoBehaviour target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e, target); return null; }
        }

        static object Message(MonoBehaviour target, string name)
        {
            var m = FindMethod(target.GetType(), name, null);
            return m == null ? null : Call(target, m, m.GetParameters().Length == 1 ? new object[1] : null);
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void SendEnable(Behaviour b, bool on)
        {
            if (b is MonoBehaviour mb) Message(mb, on ? "OnEnable" : "OnDisable");
        }

        static MonoBehaviour[] Sorted()
        {
            if (sortDirty)
            {
                behaviours.RemoveAll(b => b.destroyed);
                sorted = behaviours.OrderBy(b => b.order).ThenBy(b => b.seq).ToArray();
                sortDirty = false;
            }
            return sorted;
        }

        static void RunStarts()
        {
            for (int round = 0; round < 8; round++)
            {
                var pending = Sorted().Where(b => !b.started && !b.destroyed && b.enabledField && b.go.activeInHierarchy).ToArray();
                if (pending.Length == 0) return;
                foreach (var b in pending)
                {
                    if (b.started || b.destroyed || !b.enabledField || !b.go.activeInHierarchy) continue;
                    b.started = true;
                    if (Message(b, "Start") is IEnumerator routine) StartCoroutine(b, routine);
                }
            }
        }

        static void RunPass(string name)
        {
            foreach (var b in Sorted())
            {
                if (b.destroyed || !b.started || !b.enabledField || !b.go.activeInHierarchy) continue;
                var m = FindMethod(b.GetType(), name, null);
                if (m != null) Call(b, m, null);
            }
        }

        static void SendQuit()
        {
            quitSent = true;
            // Only OnApplicationQuit is sent, and the objects stay alive afterwards, unlike Unity,
            // which goes on to destroy every object when quitting and so also sends OnDisable and
            // OnDestroy.
            foreach (var b in Sorted()) if (!b.destroyed) Message(b, "OnApplicationQuit");
        }

        internal static void RequestQuit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = exitCode;
            if (!InFrame) SendQuit();
        }

        // ------------------------------------------------------------------ objects and components

        internal static void Register(GameObject go)
        {
            go.sceneHandle = SceneManager.ActiveHandle;
            objects.Add(go);
        }

        static List<T> Compact<T>(List<T> list) where T : Object
        {
            if (objectsDirty)
            {
                objects.RemoveAll(o => o.destroyed);
                engineUpdaters.RemoveAll(o => o.destroyed);
                objectsDirty = false;
            }
            return list;
        }

        /// <summary>Visits the live scene objects (and their components) assignable to <paramref name="type"/> until <paramref name="visit"/> returns true.</summary>
        internal static void Find(Type type, bool includeInactive, Func<Object, bool> visit)
        {
            var list = Compact(objects);
            for (int i = 0, n = list.Count; i < n && i < list.Count; i++)
            {
                var go = list[i];
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { if (visit(go)) return; continue; }
                var comps = go.components;
                for (int j = 0; j < comps.Count; j++)
                    if (type.IsInstanceOfType(comps[j]) && visit(comps[j])) return;
            }
        }

        internal static Component AddComponent(GameObject go, Type type, bool require)
        {
            if (go.destroyed) return null;
            if (type == typeof(Transform)) return go.transform;
            if (type == typeof(RectTransform)) return MakeRect(go);
            if (type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent: " + type + " is not a component type that can be added.");
                return null;
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
            {
                Debug.LogWarning("Can't add component '" + type.Name + "' to " + go.name + " because it allows only one.");
                return null;
            }
            if (require)
                foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (var t in new[] { r.m_Type0, r.m_Type1 })
                        if (t != null && !t.IsAbstract && go.GetComponent(t) == null) AddComponent(go, t, true);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = go;
            go.components.Add(c);
            if (go.isAsset || building > 0) return c;
            Attach(c);
            if (go.activeInHierarchy) Awaken(c);
            return c;
        }

        static Component MakeRect(GameObject go)
        {
            var old = go.transform;
            if (old is RectTransform rt) return rt;
            rt = new RectTransform { go = go, parentT = old.parentT, lp = old.lp, lr = old.lr, ls = old.ls };
            rt.children.AddRange(old.children);
            foreach (var ch in rt.children) ch.parentT = rt;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            go.components[0] = rt;
            old.destroyed = true;
            return rt;
        }

        /// <summary>Runs EngineAwake and enrols the component for EngineUpdate.</summary>
        static void Attach(Component c)
        {
            Guard(c.EngineAwake);
            var t = c.GetType();
            if (!updaterTypes.TryGetValue(t, out bool updates))
                updaterTypes[t] = updates = t.GetMethod(nameof(Component.EngineUpdate), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.DeclaringType != typeof(Component);
            if (updates) engineUpdaters.Add(c);
        }

        static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            if (!(c is MonoBehaviour mb)) return;
            mb.seq = ++seqCounter;
            mb.order = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            behaviours.Add(mb);
            sortDirty = true;
            Message(mb, "Awake");
            if (!mb.destroyed && mb.enabledField && mb.go.activeInHierarchy) Message(mb, "OnEnable");
        }

        static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var ch in go.transform.children.ToArray()) Subtree(ch.gameObject, into);
        }

        /// <summary>Applies a change and sends Awake/OnEnable/OnDisable where activeInHierarchy flipped.</summary>
        internal static void ChangeActive(GameObject root, Action change)
        {
            if (building > 0 || root.isAsset) { change(); return; }
            var tree = new List<GameObject>();
            Subtree(root, tree);
            var was = tree.Select(g => g.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < tree.Count; i++)
            {
                var g = tree[i];
                if (g.destroyed) continue;
                bool now = g.activeInHierarchy;
                if (!was[i] && now) Activate(g);
                else if (was[i] && !now) Deactivate(g);
            }
        }

        static void Activate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
            {
                if (!g.activeInHierarchy) return;
                if (!c.awoken) Awaken(c);
                else if (c is MonoBehaviour mb && mb.enabledField && !mb.destroyed) Message(mb, "OnEnable");
            }
        }

        static void Deactivate(GameObject g)
        {
            foreach (var co in coroutines) if (!co.done && ReferenceEquals(co.owner.go, g)) co.done = true;
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && mb.enabledField && !mb.destroyed) Message(mb, "OnDisable");
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) delayedDestroys.Add((obj, Time.timeAsDouble + t));
            else if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        static void RunDestroys()
        {
            for (int i = delayedDestroys.Count - 1; i >= 0; i--)
                if (delayedDestroys[i].due <= Time.timeAsDouble)
                {
                    if (!destroyQueue.Contains(delayedDestroys[i].obj)) destroyQueue.Add(delayedDestroys[i].obj);
                    delayedDestroys.RemoveAt(i);
                }
            for (int round = 0; round < 8 && destroyQueue.Count > 0; round++)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch)
                    try { DestroyNow(o); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Destroys now: OnDisable, OnDestroy, EngineDestroy, then the object compares equal to null.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.awoken && mb.enabledField && mb.go.activeInHierarchy) Message(mb, "OnDisable");
                    if (mb.awoken) Message(mb, "OnDestroy");
                    foreach (var co in coroutines) if (ReferenceEquals(co.owner, mb)) co.done = true;
                }
                Guard(c.EngineDestroy);
                c.go.components.Remove(c);
                c.destroyed = true;
                objectsDirty = sortDirty = true;
                return;
            }
            if (!(obj is GameObject go)) { obj.destroyed = true; return; }
            var tree = new List<GameObject>();
            Subtree(go, tree);
            foreach (var g in tree) if (g.activeInHierarchy) Deactivate(g);
            foreach (var g in tree)
                foreach (var comp in g.components.ToArray())
                    if (comp is MonoBehaviour mb && mb.awoken && !mb.destroyed) Message(mb, "OnDestroy");
            foreach (var g in tree)
                foreach (var comp in g.components.ToArray()) Guard(comp.EngineDestroy);
            go.transform.parentT?.children.Remove(go.transform);
            foreach (var g in tree)
            {
                foreach (var comp in g.components) comp.destroyed = true;
                g.destroyed = true;
            }
            foreach (var co in coroutines) if (co.owner.destroyed) co.done = true;
            objectsDirty = sortDirty = true;
        }

        /// <summary>Destroys every scene object that is not kept with DontDestroyOnLoad.</summary>
        internal static void DestroySceneObjects()
        {
            foreach (var go in Compact(objects).ToArray())
                if (!go.destroyed && go.transform.parent == null && go.sceneHandle != SceneManager.DontDestroyHandle)
                    try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static GameObject[] Roots(int sceneHandle)
            => Compact(objects).Where(g => !g.destroyed && g.transform.parent == null && g.sceneHandle == sceneHandle).ToArray();

        // ------------------------------------------------------------------ Instantiate

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone;
            building++;
            try
            {
                clone = CloneTree(src, map);
                clone.objName = src.objName + "(Clone)";
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);
                var tree = new List<GameObject>();
                Subtree(clone, tree);
                foreach (var g in tree)
                    foreach (var c in g.components.ToArray()) if (!(c is Transform)) Attach(c);
                if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
                if (rotation.HasValue) clone.transform.rotation = rotation.Value;
                if (position.HasValue) clone.transform.position = position.Value;
            }
            finally
            {
                building--;
            }
            var all = new List<GameObject>();
            Subtree(clone, all);
            foreach (var g in all) if (!g.destroyed && g.activeInHierarchy) Activate(g);
            return original is GameObject ? clone : map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.objName, src.transform is RectTransform, false);
            map[src] = go;
            map[src.transform] = go.transform;
            go.activeSelfField = src.activeSelfField;
            go.layer = src.layer;
            go.tag = src.tag;
            var st = src.transform;
            var dt = go.transform;
            dt.lp = st.lp; dt.lr = st.lr; dt.ls = st.ls;
            if (st is RectTransform) CopyFields(st, dt, map);
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go;
                go.components.Add(copy);
                if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
                map[c] = copy;
            }
            foreach (var child in st.children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.parentT = dt;
                dt.children.Add(cc.transform);
            }
            return go;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(flags))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (TryCopyValue(f.GetValue(src), map, out var v)) f.SetValue(dst, v);
                }
            }
        }

        static bool TryCopyValue(object v, Dictionary<Object, Object> map, out object result)
        {
            result = v;
            if (v == null || v is Delegate) return false;
            if (v is Object o) { if (map.TryGetValue(o, out var m)) result = m; return true; }
            var vt = v.GetType();
            if (vt.IsValueType || v is string) return true;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(vt.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(TryCopyValue(a.GetValue(i), map, out var e) ? e : a.GetValue(i), i);
                result = copy;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (var item in (IList)v) list.Add(TryCopyValue(item, map, out var e) ? e : item);
                result = list;
                return true;
            }
            // A [Serializable] object from outside the engine assembly is accepted as it stands,
            // so the clone's field points at the very instance the original holds, unlike Unity's
            // Instantiate, which gives the clone its own copy of such serialized data.
            return vt.IsDefined(typeof(SerializableAttribute), false) && vt.Assembly != typeof(Object).Assembly;
        }

        // ------------------------------------------------------------------ coroutines and Invoke

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: routine is null."); return null; }
            if (owner.destroyed || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Add(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                var top = co.stack[co.stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.owner); co.done = true; return; }
                if (co.done) return;
                if (!more) { co.stack.RemoveAt(co.stack.Count - 1); continue; }
                var cur = top.Current;
                if (cur is IEnumerator inner) { co.stack.Add(inner); continue; }
                co.wait = cur;
                co.waitFrame = Time.frameCount;
                if (cur is WaitForSeconds w) co.waitUntil = Time.timeAsDouble + w.seconds;
                return;
            }
        }

        static bool Ready(Coroutine co)
        {
            switch (co.wait)
            {
                case WaitForEndOfFrame _: return false;
                case WaitForSeconds _: return Time.frameCount > co.waitFrame && Time.timeAsDouble >= co.waitUntil;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return Time.frameCount > co.waitFrame;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            var batch = coroutines.Where(c => !c.done && (endOfFrame ? c.wait is WaitForEndOfFrame : Ready(c))).ToArray();
            foreach (var co in batch)
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy) { co.done = true; continue; }
                if (!endOfFrame && !Ready(co)) continue;
                Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var co in coroutines) if (ReferenceEquals(co.owner, owner) && !co.done && which(co)) co.done = true;
        }

        internal static void AddInvoke(MonoBehaviour target, string name, float delay)
            => invokes.Add(new InvokeItem { target = target, name = name, due = Time.timeAsDouble + delay });

        static void RunInvokes()
        {
            foreach (var item in invokes.Where(i => i.due <= Time.timeAsDouble).ToArray())
            {
                invokes.Remove(item);
                if (item.target.destroyed) continue;
                var m = FindMethod(item.target.GetType(), item.name, null);
                if (m == null) Debug.LogError("Trying to Invoke method: " + item.target.GetType().Name + "." + item.name + " couldn't be called.");
                else Call(item.target, m, null);
            }
        }

        // ------------------------------------------------------------------ main thread

        /// <summary>Runs <paramref name="action"/> on the main thread at the start of the next frame.</summary>
        internal static void Post(Action action) => context.Post(_ => action(), null);

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback d, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Pump()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var work); n--)
                    try { work.d(work.state); } catch (Exception e) { Debug.LogException(e); }
            }

            public void Clear()
            {
                while (queue.TryDequeue(out _)) { }
            }
        }
    }
}
