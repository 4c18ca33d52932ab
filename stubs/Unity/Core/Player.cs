// Host entry of the engine stand-in: the frame loop that Unity's player would run, stepped by the host (example, tests).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Player
    {
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        static readonly MainThreadContext context = new MainThreadContext();
        static bool initialized;
        static float fixedAccumulator;
        internal static bool LoadingAsset;
        static readonly object sync = new object();

        /// <summary>Events raised for each step phase, for stand-in areas that need one (physics triggers, input).</summary>
        public static event Action BeforeUpdate, AfterLateUpdate;

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            context.ownerThread = Thread.CurrentThread;
            if (!initialized)
            {
                initialized = true;
                RunInitializeOnLoadMethods();
            }
            Time.Advance(deltaTime);

            foreach (var b in Snapshot()) if (!b.started && b.isActiveAndEnabled) CallStart(b);

            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) InvokeMessage(b, "FixedUpdate");
                RunCoroutines(Coroutine.Wait.FixedUpdate);
                Time.inFixedTimeStep = false;
            }

            BeforeUpdate?.Invoke();
            foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) InvokeMessage(b, "Update");
            context.RunPending();
            RunCoroutines(Coroutine.Wait.Frame);
            RunInvocations();
            foreach (var b in Snapshot()) if (b.started && b.isActiveAndEnabled) InvokeMessage(b, "LateUpdate");
            AfterLateUpdate?.Invoke();
            RunCoroutines(Coroutine.Wait.EndOfFrame);
            RunDestroys();
        }

        /// <summary>Steps frames until the condition holds or maxFrames have run; returns whether it holds.</summary>
        public static bool StepUntil(Func<bool> condition, float deltaTime = 1f / 60f, int maxFrames = 3000, int sleepMsPerFrame = 1)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Step(deltaTime);
                if (sleepMsPerFrame > 0) Thread.Sleep(sleepMsPerFrame);
            }
            return condition();
        }

        /// <summary>Destroys every object and resets time, statics and the main-thread queue: a fresh player.</summary>
        public static void Reset()
        {
            // objects that OnDisable/OnDestroy code creates while the others go (e.g. a lazy singleton) go too
            for (int pass = 0; pass < 3; pass++)
                foreach (var go in gameObjects.Where(g => g.transform.parent == null && !g.destroyed).ToList())
                    try { go.DestroyNow(); } catch (Exception e) { Console.WriteLine(e); }
            gameObjects.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
            context.Clear();
            Time.ResetClock();
            fixedAccumulator = 0;
            PlayerPrefs.ResetCache();
            Application.ResetState();
            SynchronizationContext.SetSynchronizationContext(context);
            context.ownerThread = Thread.CurrentThread;
            ResetHooks?.Invoke();
        }

        /// <summary>Stand-in areas register here to clear their own statics on Reset.</summary>
        public static event Action ResetHooks;

        /// <summary>Queues an action for the main thread (run during the next Step).</summary>
        public static void Post(Action action) => context.Post(_ => action(), null);

        // ---- registry ----
        internal static void Register(GameObject go) { lock (sync) gameObjects.Add(go); }
        internal static void Unregister(GameObject go) { lock (sync) gameObjects.Remove(go); }
        internal static IEnumerable<GameObject> SceneGameObjects() { lock (sync) return gameObjects.Where(g => !g.isAsset && !g.destroyed).ToList(); }
        internal static int RootIndex(GameObject go) => SceneGameObjects().Where(g => g.transform.parent == null).ToList().IndexOf(go);
        static List<MonoBehaviour> Snapshot() => behaviours.Where(b => !b.destroyed).ToList();

        // ---- lifecycle ----
        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            if (!behaviours.Contains(mb)) behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Activate(mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                InvokeMessage(mb, "Awake");
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) return;
            }
            if (mb.enabled && !mb.onEnableCalled)
            {
                mb.onEnableCalled = true;
                InvokeMessage(mb, "OnEnable");
            }
        }

        static void Deactivate(MonoBehaviour mb, bool gameObjectInactive)
        {
            if (mb.onEnableCalled)
            {
                mb.onEnableCalled = false;
                InvokeMessage(mb, "OnDisable");
            }
            if (gameObjectInactive) mb.StopAllCoroutines();
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) Activate(mb); else Deactivate(mb, false);
        }

        internal static Dictionary<GameObject, bool> ActiveStates(GameObject root) => root.SelfAndDescendants(true).ToDictionary(g => g, g => g.activeInHierarchy);

        internal static void ApplyActivationChange(GameObject root, Dictionary<GameObject, bool> before)
        {
            foreach (var pair in before)
            {
                bool now = pair.Key.activeInHierarchy;
                if (now == pair.Value || pair.Key.isAsset) continue;
                foreach (var mb in pair.Key.ComponentList.OfType<MonoBehaviour>().ToList())
                {
                    if (!behaviours.Contains(mb)) continue;
                    if (now) Activate(mb); else Deactivate(mb, true);
                }
            }
        }

        internal static void ComponentDestroyed(Component c, bool wasActive)
        {
            if (c is MonoBehaviour mb && behaviours.Contains(mb))
            {
                Deactivate(mb, true);
                mb.CancelInvoke();
                if (mb.awoken) InvokeMessage(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        static void CallStart(MonoBehaviour b)
        {
            b.started = true;
            var m = FindMethod(b.GetType(), "Start", 0);
            if (m == null) return;
            try
            {
                object r = m.Invoke(b, null);
                if (r is System.Collections.IEnumerator e) b.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static void RunCoroutines(Coroutine.Wait phase)
        {
            foreach (var b in Snapshot())
                foreach (var co in b.coroutines.ToList())
                    if (co.Ready(phase) && !b.destroyed) co.Advance();
        }

        static void RunInvocations()
        {
            foreach (var b in Snapshot())
                foreach (var inv in b.invocations.ToList())
                {
                    if (Time.time < inv.time || !b.invocations.Contains(inv)) continue;
                    if (inv.repeat >= 0) inv.time += Math.Max(inv.repeat, 1e-4f); else b.invocations.Remove(inv);
                    if (b.isActiveAndEnabled) InvokeMessage(b, inv.method);
                }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            lock (sync) pendingDestroys.Add((obj, Time.time + delay));
        }

        static void RunDestroys()
        {
            List<(Object obj, float time)> due;
            lock (sync)
            {
                due = pendingDestroys.Where(p => p.time <= Time.time).ToList();
                pendingDestroys.RemoveAll(p => p.time <= Time.time);
            }
            foreach (var p in due) p.obj.DestroyNow();
        }

        // ---- messages by reflection, the way Unity calls them ----
        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            var key = (type, name, parameterCount);
            if (methodCache.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == parameterCount && !x.IsGenericMethod);
                if (m != null) break;
            }
            return methodCache[key] = m;
        }

        public static bool InvokeMessage(MonoBehaviour target, string name, object arg = null, bool hasArg = false)
        {
            var m = FindMethod(target.GetType(), name, hasArg ? 1 : 0) ?? (hasArg ? null : FindMethod(target.GetType(), name, 1));
            if (m == null) return false;
            try
            {
                object[] args = m.GetParameters().Length == 1 ? new[] { arg } : null;
                object r = m.Invoke(target, args);
                if (r is System.Collections.IEnumerator e && target.gameObject.activeInHierarchy) target.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        static void RunInitializeOnLoadMethods()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The attribute's load type is never read: every such method runs once, at the
                // first Step, whereas Unity runs each at the point its RuntimeInitializeLoadType
                // names.
                if (asm.IsDynamic || !asm.GetReferencedAssemblies().Any(a => a.Name == "UnityEngine")) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0)
                            try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        internal sealed class Invocation
        {
            public readonly string method;
            public float time;
            public readonly float repeat;
            public Invocation(string method, float time, float repeat) { this.method = method; this.time = time; this.repeat = repeat; }
        }

        /// <summary>Unity's main-thread context: continuations posted from any thread run during the next Step.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal Thread ownerThread;

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == ownerThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void RunPending()
            {
                int count = queue.Count;
                for (int i = 0; i < count && queue.TryDequeue(out var item); i++)
                {
                    try { item.cb(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }

            internal void Clear() { while (queue.TryDequeue(out _)) { } }
        }
    }
}
