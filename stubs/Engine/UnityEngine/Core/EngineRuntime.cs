// Stand-in for Unity's engine: the player loop, lifecycle messages by reflection, MonoBehaviour and Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineRuntime
    {
        public static event Action OnReset;
        public static bool QuitRequested { get; internal set; }
        internal static bool InFrame;
        static int deferDepth;
        static readonly List<Component> pending = new List<Component>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static bool sortDirty;
        static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly List<(Object obj, double at)> destroyQueue = new List<(Object, double)>();
        internal static readonly List<Action> EndOfFrameActions = new List<Action>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        public static void Reset(string persistentDataPath)
        {
            for (int pass = 0; pass < 8 && GameObject.All.Count > 0; pass++)
                foreach (var g in GameObject.All.Where(g => g.tr.parentT == null).ToList()) g.DestroyNow();
            foreach (var s in ScriptableObject.All.ToList()) s.DestroyNow();
            GameObject.All.Clear(); ScriptableObject.All.Clear();
            pending.Clear(); behaviours.Clear(); startQueue.Clear(); destroyQueue.Clear(); EndOfFrameActions.Clear();
            Coroutines.Clear(); MonoBehaviour.Timers.Clear();
            deferDepth = 0; InFrame = false; QuitRequested = false;
            Time.ResetClock();
            SceneManager.ResetScenes();
            Resources.Clear();
            Application.persistentDataPath = persistentDataPath;
            Application.isFocused = true;
            Directory.CreateDirectory(persistentDataPath);
            PlayerPrefs.Load(Path.Combine(persistentDataPath, "PlayerPrefs.json"));
            OnReset?.Invoke();
        }

        public static void RunInitializeOnLoadMethods(Assembly gameAssembly, RuntimeInitializeLoadType when)
        {
            Type[] types;
            try { types = gameAssembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != when || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                    try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }

        public static GameObject MakePrefab(GameObject go)
        {
            if (go.activeInHierarchy) Propagate(go, false);
            go.transform.SetParentInternal(null);
            go.asset = true;
            go.SetScene(null);
            return go;
        }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++) { if (condition()) return true; Frame(); }
            return condition();
        }

        public static void Frame()
        {
            InFrame = true;
            try
            {
                Networking.UnityWebRequest.AwaitSome();
                Time.Advance();
                Input.Pump();
                RunStarts();
                while (Time.fixedTimeD + Time.fixedDeltaTime <= Time.timeD + 1e-7 && Time.fixedDeltaTime > 0)
                {
                    Time.BeginFixed();
                    ForEach("FixedUpdate");
                    Physics2D.Step();
                    Coroutines.Phase(Coroutines.Kind.Fixed);
                    Time.inFixed = false;
                }
                ForEach("Update");
                Coroutines.Phase(Coroutines.Kind.Frame);
                MonoBehaviour.RunTimers();
                for (int i = 0; i < destroyQueue.Count; i++)
                    if (destroyQueue[i].at <= Time.timeD) { var o = destroyQueue[i].obj; destroyQueue.RemoveAt(i--); o.DestroyNow(); }
                ForEach("LateUpdate");
                Coroutines.Phase(Coroutines.Kind.EndOfFrame);
                FlushDestroy();
                var acts = EndOfFrameActions.ToList(); EndOfFrameActions.Clear();
                foreach (var a in acts) Guard(a);
                FlushDestroy();
            }
            finally { InFrame = false; }
        }

        static void Guard(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (!destroyQueue.Any(d => ReferenceEquals(d.obj, obj) && d.at <= Time.timeD + t))
                destroyQueue.Add((obj, t <= 0 ? double.NegativeInfinity : Time.timeD + t));
        }
        static void FlushDestroy()
        {
            for (int i = 0; i < destroyQueue.Count; i++)
                if (destroyQueue[i].at == double.NegativeInfinity) { var o = destroyQueue[i].obj; destroyQueue.RemoveAt(i--); o.DestroyNow(); }
        }

        static void RunStarts()
        {
            if (startQueue.Count == 0) return;
            var list = startQueue.OrderBy(Order).ThenBy(b => b.id).ToList();
            startQueue.Clear();
            foreach (var b in list)
            {
                if (b.destroyed || b.started || !b.enableCalled) continue;
                b.started = true;
                if (Call(b, "Start") is IEnumerator e) b.StartCoroutine(e);
            }
        }

        static void ForEach(string message)
        {
            if (sortDirty) { behaviours.RemoveAll(b => b.destroyed); var s = behaviours.OrderBy(Order).ThenBy(b => b.id).ToList(); behaviours.Clear(); behaviours.AddRange(s); sortDirty = false; }
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.started && b.enableCalled && Method(b.GetType(), message) != null) Call(b, message);
        }

        internal static int Order(Component c)
        {
            var t = c.GetType();
            if (!orders.TryGetValue(t, out var o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void BeginDefer() => deferDepth++;
        internal static void EndDefer()
        {
            if (--deferDepth > 0) return;
            while (pending.Count > 0)
            {
                var list = pending.OrderBy(Order).ToList(); pending.Clear();
                foreach (var c in list) Activate(c);
            }
        }
        internal static void Added(Component c) { if (deferDepth > 0) pending.Add(c); else Activate(c); }

        static void Activate(Component c)
        {
            if (c.destroyed || c.go == null || !c.go.activeInHierarchy) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour mb) { behaviours.Add(mb); sortDirty = true; }
                Call(c, "Awake");
            }
            if (c.LifecycleEnabled && !c.destroyed && c.go.activeInHierarchy) Enable(c);
        }
        internal static void Enable(Component c)
        {
            if (c.enableCalled) return;
            c.enableCalled = true;
            Call(c, "OnEnable");
            if (c is MonoBehaviour mb && !mb.started && !startQueue.Contains(mb)) startQueue.Add(mb);
        }
        internal static void Disable(Component c)
        {
            if (!c.enableCalled) return;
            c.enableCalled = false;
            Call(c, "OnDisable");
        }
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (var c in go.components.ToList())
            {
                if (active) { if (deferDepth > 0) pending.Add(c); else Activate(c); }
                else { Disable(c); if (c is MonoBehaviour mb) mb.StopAllCoroutines(); }
            }
            foreach (var ch in go.tr.children.ToList())
                if (ch.go.activeSelfField) Propagate(ch.go, active);
        }

        internal static MethodInfo Method(Type type, string name, int args = 0)
        {
            if (!methods.TryGetValue(type, out var d)) methods[type] = d = new Dictionary<string, MethodInfo>();
            var key = args == 0 ? name : name + "/" + args;
            if (d.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && !x.IsGenericMethodDefinition && (args < 0 ? x.GetParameters().Length <= 1 : x.GetParameters().Length == args));
            return d[key] = m;
        }

        internal static object Call(Object target, string name)
        {
            var m = Method(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, target); return null; }
        }

        internal static bool CallMessage(Object target, string name, object arg)
        {
            var m = Method(target.GetType(), name, -1);
            if (m == null) return false;
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, target); }
            return true;
        }

        internal static void Broadcast(string message, object arg)
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.awoken) CallMessage(b, message, arg);
        }

        internal static Type FindType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.FullName == name || t.Name == name);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        internal class Timer { public MonoBehaviour owner; public string name; public double due; }
        internal static readonly List<Timer> Timers = new List<Timer>();


        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = EngineRuntime.Method(GetType(), methodName, -1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            return Coroutines.Start(this, (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }), methodName);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) Coroutines.Stop(routine); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in routines.Where(c => c.routine == routine).ToList()) Coroutines.Stop(c); }
        public void StopCoroutine(string methodName) { foreach (var c in routines.Where(c => c.methodName == methodName).ToList()) Coroutines.Stop(c); }
        public void StopAllCoroutines() { foreach (var c in routines.ToList()) Coroutines.Stop(c); }

        public void Invoke(string methodName, float time) => Timers.Add(new Timer { owner = this, name = methodName, due = Time.timeD + time });
        public void CancelInvoke() => Timers.RemoveAll(t => t.owner == (object)this);
        public void CancelInvoke(string methodName) => Timers.RemoveAll(t => t.owner == (object)this && t.name == methodName);
        public bool IsInvoking(string methodName) => Timers.Any(t => t.owner == (object)this && t.name == methodName);

        internal static void RunTimers()
        {
            foreach (var t in Timers.ToArray())
            {
                if (t.due > Time.timeD + 1e-5 || !Timers.Remove(t) || t.owner.destroyed) continue;
                // A method name with no matching parameterless method is skipped silently here,
                // unlike Unity, which logs an error that the method couldn't be called.
                EngineRuntime.Call(t.owner, t.name);
            }
        }
    }

    public static class Time
    {
        internal const double Step = 1.0 / 60.0;
        internal static double timeD, fixedTimeD, unscaledD;
        internal static bool inFixed;
        static float dt, udt;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float time => (float)(inFixed ? fixedTimeD : timeD);
        public static double timeAsDouble => inFixed ? fixedTimeD : timeD;
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float fixedTime => (float)fixedTimeD;
        public static float unscaledTime => (float)unscaledD;
        public static float unscaledDeltaTime => udt;
        /// <summary>
        /// Both realtime properties read the simulated unscaled clock, not a wall clock as in
        /// Unity, so they stand still between frames.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledD;
        public static double realtimeSinceStartupAsDouble => unscaledD;
        internal static void Advance()
        {
            frameCount++;
            // Every frame counts as exactly 1/60 second, scaled by timeScale, unlike Unity, which
            // measures the real time between frames; unscaledDeltaTime is likewise fixed at 1/60.
            dt = (float)(Step * timeScale); udt = (float)Step;
            timeD += Step * timeScale; unscaledD += Step;
        }
        internal static void BeginFixed() { inFixed = true; fixedTimeD += fixedDeltaTime; }
        internal static void ResetClock() { timeD = fixedTimeD = unscaledD = 0; dt = udt = 0; frameCount = 0; timeScale = 1; fixedDeltaTime = 0.02f; inFixed = false; }
    }
}
