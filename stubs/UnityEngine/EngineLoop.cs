// Stand-in for the Unity engine (UnityEngine): the frame loop (EngineLoop, a non-Unity driver the host and the
// tests call), coroutines, Time, Input, Debug/Application logging, Resources, Random and small engine components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal enum Msg
        {
            Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, Count
        }

        private static readonly string[] s_msgNames =
        {
            "Awake", "OnEnable", "Start", "Update", "FixedUpdate", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy"
        };

        private struct PendingDestroy
        {
            public Object Target;
            public double Due;
        }

        private static readonly Dictionary<int, Object> s_objects = new Dictionary<int, Object>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<PendingDestroy> s_pendingDestroy = new List<PendingDestroy>();
        private static readonly Dictionary<Type, MethodInfo[]> s_messageCache = new Dictionary<Type, MethodInfo[]>();
        private static long s_fixedSteps;
        private static bool s_fixedCoroutinePass;

        // ---- the frame ----

        public static void Step(float dt)
        {
            if (dt < 0f || float.IsNaN(dt))
            {
                dt = 0f;
            }
            Time.BeginFrame(dt);

            RunStarts();
            double fdt = Time.fixedDeltaTime;
            int guard = 0;
            // Fixed steps catch up here until the fixed clock reaches the frame clock, limited
            // only by the guard of 100000 steps. Unity also caps a frame's time with
            // Time.maximumDeltaTime, and neither Time.deltaTime nor the catch-up is capped here,
            // so one long frame runs every fixed step it covers.
            while (fdt > 0.0 && Time.s_fixedTime + fdt <= Time.s_time + 1e-7 && guard++ < 100000)
            {
                Time.s_fixedTime += fdt;
                Time.s_inFixedStep = true;
                s_fixedSteps++;
                try
                {
                    RunStarts();
                    RunPhase(Msg.FixedUpdate);
                    RunCoroutines(true);
                    Physics.Simulate((float)fdt);
                }
                finally
                {
                    Time.s_inFixedStep = false;
                }
            }

            RunStarts();
            RunPhase(Msg.Update);
            RunCoroutines(false);
            Animator.PoseAll();
            RunPhase(Msg.LateUpdate);

            GUIRecorder.BeginFrame();
            try
            {
                // OnGUI runs once a frame in this stub. Unity calls it several times a frame: at
                // least once for layout and once for repaint, and again for each input event.
                RunPhase(Msg.OnGUI);
            }
            finally
            {
                GUIRecorder.EndFrame();
            }

            RunPendingDestroys();
            Input.EndFrame();
        }

        public static void Reset()
        {
            Random.Reseed();
            List<GameObject> roots = new List<GameObject>();
            foreach (Object o in new List<Object>(s_objects.Values))
            {
                GameObject go = o as GameObject;
                if (go != null && ReferenceEquals(go.m_transform.m_parent, null))
                {
                    roots.Add(go);
                }
            }
            foreach (GameObject go in roots)
            {
                if (!go.m_destroyed)
                {
                    DestroyNow(go);
                }
            }
            foreach (Object o in s_objects.Values)
            {
                o.m_destroyed = true;
            }
            s_objects.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_pendingDestroy.Clear();
            s_fixedSteps = 0;
            Physics.ResetState();
            Time.ResetState();
            Input.ResetState();
        }

        // ---- registries ----

        internal static void RegisterObject(Object o)
        {
            s_objects[o.m_instanceId] = o;
        }

        internal static T[] FindAll<T>()
        {
            List<T> list = new List<T>();
            foreach (Object o in s_objects.Values)
            {
                if (!o.m_destroyed && o is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        // A component joined a GameObject.
        internal static void Attach(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                s_behaviours.Add(mb);
            }
            c.OnAttached();
        }

        // ---- lifecycle state ----

        // Brings a behaviour's Awake/OnEnable/OnDisable state in line with its GameObject and enabled flag.
        internal static void UpdateState(MonoBehaviour mb)
        {
            if (mb.m_destroyed || ReferenceEquals(mb.m_gameObject, null))
            {
                return;
            }
            bool active = mb.m_gameObject.activeInHierarchy;
            if (active && !mb.m_awoken)
            {
                mb.m_awoken = true;
                Call(mb, Msg.Awake);
                if (mb.m_destroyed)
                {
                    return;
                }
                active = mb.m_gameObject.activeInHierarchy;
            }
            if (!active)
            {
                StopCoroutines(mb, null);
            }
            bool want = active && mb.m_enabled && mb.m_awoken;
            if (want != mb.m_enabledState)
            {
                mb.m_enabledState = want;
                Call(mb, want ? Msg.OnEnable : Msg.OnDisable);
            }
        }

        // Re-evaluates every behaviour under a GameObject (after SetActive, SetParent or Instantiate).
        internal static void RefreshTree(GameObject root)
        {
            List<GameObject> gos = new List<GameObject>();
            CollectTree(root, gos);
            foreach (GameObject go in gos)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null)
                    {
                        UpdateState(mb);
                    }
                }
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                CollectTree(child.m_gameObject, list);
            }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_pendingDestroy.Add(new PendingDestroy { Target = obj, Due = Time.s_time + Math.Max(0f, delay) });
        }

        private static void RunPendingDestroys()
        {
            for (int pass = 0; pass < 8 && s_pendingDestroy.Count > 0; pass++)
            {
                List<Object> due = new List<Object>();
                for (int i = s_pendingDestroy.Count - 1; i >= 0; i--)
                {
                    if (s_pendingDestroy[i].Due <= Time.s_time + 1e-9)
                    {
                        due.Add(s_pendingDestroy[i].Target);
                        s_pendingDestroy.RemoveAt(i);
                    }
                }
                if (due.Count == 0)
                {
                    break;
                }
                due.Reverse();
                foreach (Object o in due)
                {
                    if (!o.m_destroyed)
                    {
                        DestroyNow(o);
                    }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
            {
                return;
            }
            GameObject go = obj as GameObject;
            if (go != null)
            {
                DestroyGameObject(go);
                return;
            }
            Component c = obj as Component;
            if (c != null)
            {
                if (c is Transform)
                {
                    Debug.LogError("Can't destroy Transform component of '" + c.name + "'. Destroy the GameObject instead.");
                    return;
                }
                DestroyComponent(c);
                return;
            }
            obj.m_destroyed = true;
            s_objects.Remove(obj.m_instanceId);
        }

        private static void DestroyGameObject(GameObject root)
        {
            List<GameObject> gos = new List<GameObject>();
            CollectTree(root, gos);
            foreach (GameObject g in gos)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.m_destroyed)
                    {
                        StopCoroutines(mb, null);
                        if (mb.m_enabledState)
                        {
                            mb.m_enabledState = false;
                            Call(mb, Msg.OnDisable);
                        }
                    }
                }
            }
            foreach (GameObject g in gos)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && mb.m_awoken && !mb.m_destroyed)
                    {
                        Call(mb, Msg.OnDestroy);
                    }
                }
            }
            foreach (GameObject g in gos)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (!c.m_destroyed)
                    {
                        Retire(c);
                    }
                }
                g.m_destroyed = true;
                s_objects.Remove(g.m_instanceId);
            }
            Transform rt = root.m_transform;
            if (!ReferenceEquals(rt.m_parent, null))
            {
                rt.m_parent.m_children.Remove(rt);
            }
        }

        private static void DestroyComponent(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                StopCoroutines(mb, null);
                if (mb.m_enabledState)
                {
                    mb.m_enabledState = false;
                    Call(mb, Msg.OnDisable);
                }
                if (mb.m_awoken && !mb.m_destroyed)
                {
                    Call(mb, Msg.OnDestroy);
                }
            }
            if (c.m_destroyed)
            {
                return;
            }
            Retire(c);
            if (!ReferenceEquals(c.m_gameObject, null))
            {
                c.m_gameObject.m_components.Remove(c);
            }
        }

        private static void Retire(Component c)
        {
            c.m_destroyed = true;
            s_objects.Remove(c.m_instanceId);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                s_behaviours.Remove(mb);
            }
            try
            {
                c.OnDetached();
            }
            catch (Exception ex)
            {
                Debug.LogCaught(ex);
            }
        }

        // ---- message methods ----

        private static MethodInfo[] MessagesOf(Type type)
        {
            MethodInfo[] found;
            if (s_messageCache.TryGetValue(type, out found))
            {
                return found;
            }
            found = new MethodInfo[(int)Msg.Count];
            for (int i = 0; i < found.Length; i++)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(s_msgNames[i],
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m != null && !m.IsGenericMethodDefinition)
                    {
                        found[i] = m;
                        break;
                    }
                }
            }
            s_messageCache[type] = found;
            return found;
        }

        private static bool Has(MonoBehaviour mb, Msg msg)
        {
            return MessagesOf(mb.GetType())[(int)msg] != null;
        }

        internal static void Call(MonoBehaviour mb, Msg msg)
        {
            MethodInfo m = MessagesOf(mb.GetType())[(int)msg];
            if (m == null)
            {
                return;
            }
            try
            {
                if (m.ReturnType == typeof(void))
                {
                    if (mb.m_messages == null)
                    {
                        mb.m_messages = new Delegate[(int)Msg.Count];
                    }
                    Action a = (Action)mb.m_messages[(int)msg];
                    if (a == null)
                    {
                        a = (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
                        mb.m_messages[(int)msg] = a;
                    }
                    a();
                }
                else
                {
                    object result = m.Invoke(mb, null);
                    IEnumerator routine = result as IEnumerator;
                    if (routine != null && msg == Msg.Start)
                    {
                        mb.StartCoroutine(routine);
                    }
                }
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogCaught(ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                Debug.LogCaught(ex);
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (!mb.m_started && mb.m_enabledState && !mb.m_destroyed)
                {
                    mb.m_started = true;
                    Call(mb, Msg.Start);
                }
            }
        }

        private static void RunPhase(Msg msg)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_started && mb.m_enabledState && !mb.m_destroyed && Has(mb, msg))
                {
                    Call(mb, msg);
                }
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine();
            co.m_owner = owner;
            co.m_root = routine;
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_coroutines)
            {
                if (ReferenceEquals(co.m_owner, owner) && (routine == null || ReferenceEquals(co.m_root, routine)))
                {
                    co.m_done = true;
                }
            }
        }

        private static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0)
                {
                    co.m_done = true;
                    return;
                }
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    co.m_done = true;
                    Debug.LogCaught(ex);
                    return;
                }
                if (co.m_done)
                {
                    return;
                }
                if (!more)
                {
                    co.m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                co.m_frame = Time.s_frameCount;
                // Yielded from a FixedUpdate: resumes after the FixedUpdates of this same step, as Unity does.
                co.m_fixedStep = Time.s_inFixedStep && !s_fixedCoroutinePass ? s_fixedSteps - 1 : s_fixedSteps;
                co.m_waitFor = null;
                if (y is IEnumerator nested)
                {
                    co.m_stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other)
                {
                    if (other.m_done)
                    {
                        continue;
                    }
                    co.m_wait = Coroutine.Wait.Other;
                    co.m_waitFor = other;
                    return;
                }
                if (y is WaitForSeconds w)
                {
                    co.m_wait = Coroutine.Wait.Time;
                    co.m_until = Time.s_time + w.m_seconds;
                    return;
                }
                if (y is WaitForFixedUpdate)
                {
                    co.m_wait = Coroutine.Wait.Fixed;
                    return;
                }
                co.m_wait = Coroutine.Wait.Frame;
                return;
            }
        }

        private static void RunCoroutines(bool fixedPhase)
        {
            s_fixedCoroutinePass = fixedPhase;
            try
            {
                RunCoroutinesPass(fixedPhase);
            }
            finally
            {
                s_fixedCoroutinePass = false;
            }
        }

        private static void RunCoroutinesPass(bool fixedPhase)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done)
                {
                    continue;
                }
                MonoBehaviour owner = co.m_owner;
                if (owner.m_destroyed || !owner.m_gameObject.activeInHierarchy)
                {
                    co.m_done = true;
                    continue;
                }
                bool resume;
                if (fixedPhase)
                {
                    resume = co.m_wait == Coroutine.Wait.Fixed && s_fixedSteps > co.m_fixedStep;
                }
                else
                {
                    switch (co.m_wait)
                    {
                        case Coroutine.Wait.Frame:
                            resume = Time.s_frameCount > co.m_frame;
                            break;
                        case Coroutine.Wait.Time:
                            resume = Time.s_frameCount > co.m_frame && Time.s_time >= co.m_until - 1e-7;
                            break;
                        case Coroutine.Wait.Other:
                            resume = co.m_waitFor == null || co.m_waitFor.m_done;
                            break;
                        default:
                            resume = false;
                            break;
                    }
                }
                if (resume)
                {
                    Advance(co);
                }
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            Frame, Time, Fixed, Other
        }

        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal Wait m_wait;
        internal double m_until;
        internal int m_frame;
        internal long m_fixedStep;
        internal Coroutine m_waitFor;
        internal bool m_done;

        internal Coroutine()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public static class Time
    {
        internal static double s_time;
        internal static double s_fixedTime;
        internal static double s_unscaledTime;
        internal static float s_deltaTime;
        internal static float s_unscaledDeltaTime;
        internal static float s_smoothDeltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;
        private static float s_timeScale = 1f;
        private static float s_fixedDeltaTime = 0.02f;

        // Inside FixedUpdate the engine reports the fixed clock, as Unity does.
        public static float time
        {
            get { return (float)(s_inFixedStep ? s_fixedTime : s_time); }
        }

        public static float deltaTime
        {
            get { return s_inFixedStep ? s_fixedDeltaTime : s_deltaTime; }
        }

        public static float fixedTime
        {
            get { return (float)s_fixedTime; }
        }

        public static float fixedDeltaTime
        {
            get { return s_fixedDeltaTime; }
            set { s_fixedDeltaTime = Math.Max(0.0001f, value); }
        }

        public static float unscaledTime
        {
            get { return (float)s_unscaledTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return s_unscaledDeltaTime; }
        }

        // Simulated, not wall-clock: the host runs frames faster or slower than real time.
        public static float realtimeSinceStartup
        {
            get { return (float)s_unscaledTime; }
        }

        public static float smoothDeltaTime
        {
            get { return s_smoothDeltaTime; }
        }

        public static int frameCount
        {
            get { return s_frameCount; }
        }

        public static float timeScale
        {
            get { return s_timeScale; }
            set { s_timeScale = Math.Max(0f, value); }
        }

        internal static void BeginFrame(float dt)
        {
            s_frameCount++;
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_deltaTime = dt * s_timeScale;
            s_time += s_deltaTime;
            s_smoothDeltaTime = s_frameCount == 1 ? s_deltaTime : s_smoothDeltaTime + (s_deltaTime - s_smoothDeltaTime) * 0.2f;
        }

        // The clocks go on across a Reset, as the engine's do when the game loads another world in the same process.
        internal static void ResetState()
        {
            s_deltaTime = 0f;
            s_unscaledDeltaTime = 0f;
            s_smoothDeltaTime = 0f;
            s_inFixedStep = false;
            // Unlike the clocks, timeScale and fixedDeltaTime go back to 1 and 0.02 here. In Unity
            // a scene load leaves timeScale as the game last set it.
            s_timeScale = 1f;
            s_fixedDeltaTime = 0.02f;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108,
        M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119,
        X = 120, Y = 121, Z = 122,
        Delete = 127,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291,
        F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static bool s_reset;

        // Host side (not Unity): press or release a key or mouse button for the coming frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (!down)
            {
                s_held.Remove(key);
            }
            else if (s_held.Add(key))
            {
                s_down.Add(key);
            }
        }

        public static bool GetKey(KeyCode key)
        {
            return !s_reset && s_held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return !s_reset && s_down.Contains(key);
        }

        public static bool GetMouseButton(int button)
        {
            return GetKey(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(KeyCode.Mouse0 + button);
        }

        // All input reads as released for the rest of this frame.
        public static void ResetInputAxes()
        {
            s_reset = true;
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_reset = false;
        }

        internal static void ResetState()
        {
            s_held.Clear();
            EndFrame();
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum StackTraceLogType
    {
        None = 0,
        ScriptOnly = 1,
        Full = 2
    }

    public static class Debug
    {
        private static readonly object s_lock = new object();

        public static void Log(object message)
        {
            Write(LogType.Log, message, null);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message, null);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message, null);
        }

        // An exception thrown by a message method or a coroutine: logged as an error with its own stack.
        internal static void LogCaught(Exception ex)
        {
            // Exceptions from message methods and coroutines reach logMessageReceived as
            // LogType.Error in this stub. Unity reports them as LogType.Exception.
            Write(LogType.Error, ex.GetType().Name + ": " + ex.Message, ex.StackTrace ?? "");
        }

        private static void Write(LogType type, object message, string stack)
        {
            string text = message == null ? "Null" : message.ToString();
            bool printStack = stack != null;
            if (stack == null)
            {
                StackTraceLogType st = Application.GetStackTraceLogType(type);
                stack = st == StackTraceLogType.None ? "" : new System.Diagnostics.StackTrace(2, st == StackTraceLogType.Full).ToString();
            }
            string line = type == LogType.Log ? text : "[" + (type == LogType.Warning ? "Warning" : "Error") + "] " + text;
            if (printStack && stack.Length > 0)
            {
                // A caught exception prints its stack below the message, as the engine's log does.
                line += Environment.NewLine + stack.TrimEnd();
            }
            lock (s_lock)
            {
                System.Console.Out.WriteLine(line);
                System.Console.Out.Flush();
            }
            Application.Raise(text, stack, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        private static readonly Dictionary<LogType, StackTraceLogType> s_stackTypes = new Dictionary<LogType, StackTraceLogType>
        {
            { LogType.Error, StackTraceLogType.ScriptOnly },
            { LogType.Assert, StackTraceLogType.ScriptOnly },
            { LogType.Exception, StackTraceLogType.ScriptOnly },
            { LogType.Warning, StackTraceLogType.None },
            { LogType.Log, StackTraceLogType.None },
        };

        public static string unityVersion
        {
            // This stub always returns this fixed string, whereas Unity reports the version of the
            // engine actually running.
            get { return "6000.0.0f1"; }
        }

        public static StackTraceLogType GetStackTraceLogType(LogType logType)
        {
            StackTraceLogType t;
            return s_stackTypes.TryGetValue(logType, out t) ? t : StackTraceLogType.None;
        }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType)
        {
            s_stackTypes[logType] = stackTraceType;
        }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers == null)
            {
                return;
            }
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                try
                {
                    h(condition, stackTrace, type);
                }
                catch (Exception)
                {
                    // A failing log listener must not break the caller's frame.
                }
            }
        }
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones (prefabs) included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return EngineLoop.FindAll<T>();
        }
    }

    public static class Random
    {
        // One fixed seed, drawn again at every EngineLoop.Reset, so a run of the host or a test repeats itself.
        private static System.Random s_rng = new System.Random(1);

        internal static void Reseed()
        {
            s_rng = new System.Random(1);
        }

        public static float value
        {
            // Draws come from System.Random, so the sequence differs from the one Unity's own
            // generator gives.
            get { return (float)(s_rng.Next(0, 16777217) / 16777216.0); }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return s_rng.Next(minInclusive, maxExclusive);
        }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }
}

namespace UnityEngine.AI
{
    /// <summary>
    /// This class adds nothing to Behaviour: the agent neither plans paths nor moves its Transform,
    /// as Unity's agent does on a baked NavMesh.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
    }
}
