// Stand-in for the Unity engine's player loop (the engine is not here; the player and the tests drive it).
// RunFrame() is one frame on a simulated clock: Time advances by 1/Application.targetFrameRate (1/60 s when that
// is not set), BeforeFrame (the input device), Start, FixedUpdate for each fixed step due, Start (scripts woken
// meanwhile), Update, async operations, coroutines, LateUpdate, WaitForEndOfFrame coroutines, AfterFrame, then
// the end-of-frame Destroy. It keeps the scene: the root GameObjects, the woken scripts, the running coroutines.
// Messages are found by reflection on private or public instance methods, as Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        public static event Action BeforeFrame, AfterFrame;

        // Set by Application.Quit(); the player stops running frames when it is set.
        public static bool QuitRequested { get; set; }

        internal static readonly List<GameObject> s_Roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static readonly List<AsyncOperation> s_Operations = new List<AsyncOperation>();
        static readonly List<KeyValuePair<Object, double>> s_PendingDestroy = new List<KeyValuePair<Object, double>>();
        internal static int s_FixedSteps;

        // The scene's root objects, in order.
        public static GameObject[] GetRootGameObjects() { return s_Roots.ToArray(); }

        public static void RunFrame()
        {
            int fps = Application.targetFrameRate;
            Time.Advance(fps > 0 ? 1f / fps : 1f / 60f);
            Raise(BeforeFrame);
            RunStarts();
            while (Time.NextFixedStep())
            {
                s_FixedSteps++;
                Time.inFixedTimeStep = true;
                Broadcast("FixedUpdate");
                Time.inFixedTimeStep = false;
                RunCoroutines(Coroutine.PhaseFixed);
            }
            RunStarts();
            Broadcast("Update");
            StepOperations();
            RunCoroutines(Coroutine.PhaseUpdate);
            Broadcast("LateUpdate");
            RunCoroutines(Coroutine.PhaseEndOfFrame);
            Raise(AfterFrame);
            ProcessDestroys();
        }

        // OnApplicationQuit to every live script, then PlayerPrefs are written, as Unity does on quitting.
        public static void SendApplicationQuit()
        {
            SendToAll("OnApplicationQuit", null);
            PlayerPrefs.Save();
        }

        // Destroys every scene object at once and clears the loop and Time (for tests).
        public static void Reset()
        {
            foreach (GameObject go in s_Roots.ToArray()) Object.DestroyNow(go);
            s_Roots.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_Operations.Clear();
            s_PendingDestroy.Clear();
            s_FixedSteps = 0;
            Time.Reset();
            QuitRequested = false;
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_PendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + Math.Max(0f, delay)));
        }

        // Awake/OnEnable/OnDisable down a tree whose activity may have changed.
        internal static void RefreshTree(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if ((object)mb != null) mb.RefreshState();
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) RefreshTree(child.m_GameObject);
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Running || mb.m_Started || mb.m_Destroyed) continue;
                mb.m_Started = true;
                System.Collections.IEnumerator routine = Call(mb, "Start") as System.Collections.IEnumerator;
                if (routine != null && mb.m_Running) mb.StartCoroutine(routine);
            }
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Running || !mb.m_Started || mb.m_Destroyed) continue;
                MethodInfo m = FindMessage(mb.GetType(), message, 0);
                if (m != null) Invoke(mb, m, null);
            }
        }

        static void SendToAll(string message, object arg)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed) continue;
                MethodInfo m = FindMessage(mb.GetType(), message, 1);
                if (m != null) Invoke(mb, m, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
        }

        static void StepOperations()
        {
            if (s_Operations.Count == 0) return;
            foreach (AsyncOperation op in s_Operations.ToArray())
            {
                if (op.isDone) continue;
                try { op.OnFrame(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            s_Operations.RemoveAll(op => op.isDone);
        }

        static void RunCoroutines(int phase)
        {
            if (s_Coroutines.Count == 0) return;
            foreach (Coroutine co in s_Coroutines.ToArray())
                if (!co.m_Done && co.IsReady(phase)) co.Advance();
            s_Coroutines.RemoveAll(co => co.m_Done);
        }

        static void ProcessDestroys()
        {
            if (s_PendingDestroy.Count == 0) return;
            double now = Time.timeAsDouble;
            var due = new List<Object>();
            s_PendingDestroy.RemoveAll(p => { if (p.Value > now) return false; due.Add(p.Key); return true; });
            foreach (Object o in due) Object.DestroyNow(o);
        }

        static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action a in handlers.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- messages ----
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Messages = new Dictionary<(Type, string, int), MethodInfo>();

        // The most derived instance method of that name (any access) below MonoBehaviour; with several, the one
        // taking `argCount` parameters, else one taking none.
        internal static MethodInfo FindMessage(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            MethodInfo found;
            if (s_Messages.TryGetValue(key, out found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo any = null;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    int n = m.GetParameters().Length;
                    if (n == argCount) { found = m; break; }
                    if (n == 0) any = m;
                }
                if (found == null) found = any;
            }
            s_Messages[key] = found;
            return found;
        }

        internal static object Call(MonoBehaviour mb, string message)
        {
            MethodInfo m = FindMessage(mb.GetType(), message, 0);
            return m == null ? null : Invoke(mb, m, null);
        }

        internal static object Invoke(object target, MethodInfo m, object[] args)
        {
            if (args == null && m.GetParameters().Length == 1)
            {
                Type pt = m.GetParameters()[0].ParameterType;
                args = new[] { pt.IsValueType ? Activator.CreateInstance(pt) : null };
            }
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (ArgumentException e) { Debug.LogException(e); }
            return null;
        }
    }
}
