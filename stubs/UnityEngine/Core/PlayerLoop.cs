// Stand-in for Unity's player loop (not the engine). The player program and tests drive frames with RunFrame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal sealed class DelayedCall { public MonoBehaviour owner; public string method; public double time; public float repeat; }

        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Coroutine> s_EndOfFrame = new List<Coroutine>();
        static readonly List<DelayedCall> s_Invokes = new List<DelayedCall>();
        static readonly List<(Object obj, double time)> s_PendingDestroy = new List<(Object, double)>();
        internal static readonly List<Action> s_EndOfFrameActions = new List<Action>();
        static long s_Seq;
        static bool s_Sorted = true;
        static bool s_QuitSent;

        public static bool quitRequested { get; internal set; }
        public static int exitCode { get; internal set; }

        public static void RunFrame()
        {
            if (Time.frameCount == 0) Application.SetMainThread();
            Time.BeginFrame();
            Networking.UnityWebRequest.PumpAll();
            var list = Snapshot();

            foreach (var b in list)
            {
                if (!Live(b) || b.m_Started) continue;
                b.m_Started = true;
                var r = MessageCache.Send(b, MessageCache.Msg.Start);
                if (r is IEnumerator e && Live(b)) StartCoroutine(b, e);
            }
            if (Time.frameCount == 1)
                foreach (var b in list)
                {
                    // The player has started and has the focus.
                    if (Live(b)) MessageCache.Send(b, MessageCache.Msg.OnApplicationPause, false);
                    if (Live(b)) MessageCache.Send(b, MessageCache.Msg.OnApplicationFocus, true);
                }
            // FixedUpdate runs exactly once per frame in this stub, whatever the frame time. Unity
            // runs it zero or more times per frame to keep pace with the fixed timestep.
            foreach (var b in list) if (Live(b) && b.m_Started) MessageCache.Send(b, MessageCache.Msg.FixedUpdate);
            foreach (var b in list) if (Live(b) && b.m_Started) MessageCache.Send(b, MessageCache.Msg.Update);
            RunInvokes();
            RunCoroutines();
            foreach (var b in list) if (Live(b) && b.m_Started) MessageCache.Send(b, MessageCache.Msg.LateUpdate);
            Rendering.RenderPipelineManager.RenderFrame();
            // OnGUI is sent once per frame here. Unity calls it once per GUI event, at least for
            // layout and repaint, so usually several times per frame.
            foreach (var b in list) if (Live(b) && b.m_Started) MessageCache.Send(b, MessageCache.Msg.OnGUI);
            EndOfFrame();
        }

        static bool Live(MonoBehaviour b) => !b.m_Destroyed && b.m_OnEnabled;

        static List<MonoBehaviour> Snapshot()
        {
            if (!s_Sorted)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                s_Behaviours.Sort((a, b) =>
                {
                    int c = MessageCache.Order(a.GetType()).CompareTo(MessageCache.Order(b.GetType()));
                    return c != 0 ? c : a.m_Order.CompareTo(b.m_Order);
                });
                s_Sorted = true;
            }
            return new List<MonoBehaviour>(s_Behaviours);
        }

        internal static void Register(MonoBehaviour b)
        {
            b.m_Order = ++s_Seq;
            s_Behaviours.Add(b);
            s_Sorted = false;
        }

        static void EndOfFrame()
        {
            var eof = s_EndOfFrame.ToArray();
            s_EndOfFrame.Clear();
            foreach (var c in eof) if (!c.m_Done) Step(c);

            double now = Time.timeAsDouble;
            for (int i = 0; i < s_PendingDestroy.Count; i++)
            {
                var (obj, t) = s_PendingDestroy[i];
                if (t > now) continue;
                s_PendingDestroy.RemoveAt(i--);
                // Due destroys run only here at the end of the frame, after rendering and OnGUI.
                // Unity performs Destroy after the current Update loop but always before
                // rendering.
                ObjectOps.DestroyNow(obj);
            }
            var acts = s_EndOfFrameActions.ToArray();
            s_EndOfFrameActions.Clear();
            foreach (var a in acts) a();

            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            if (s_Behaviours.RemoveAll(b => b.m_Destroyed) > 0) s_Sorted = false;
            s_Coroutines.RemoveAll(c => c.m_Done);

            if (quitRequested && !s_QuitSent)
            {
                s_QuitSent = true;
                foreach (var b in Snapshot()) if (!b.m_Destroyed) MessageCache.Send(b, MessageCache.Msg.OnApplicationQuit);
                Application.RaiseQuitting();
                // The player shuts down: every object is disabled and destroyed.
                foreach (var go in s_GameObjects.ToArray())
                    if (!go.m_Destroyed && go.m_Transform.m_Parent == null) ObjectOps.DestroyNow(go);
            }
        }

        internal static void ScheduleDestroy(Object obj, float t) => s_PendingDestroy.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));

        // Invoke / InvokeRepeating
        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_Invokes.Add(new DelayedCall { owner = owner, method = method, time = Time.timeAsDouble + Math.Max(0f, time), repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string method) => s_Invokes.RemoveAll(d => d.owner == (object)owner && (method == null || d.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => s_Invokes.Exists(d => d.owner == (object)owner && (method == null || d.method == method));

        static void RunInvokes()
        {
            double now = Time.timeAsDouble;
            foreach (var d in s_Invokes.ToArray())
            {
                if (d.time > now || !s_Invokes.Contains(d)) continue;
                if (d.owner.m_Destroyed) { s_Invokes.Remove(d); continue; }
                if (d.repeat > 0f) d.time += d.repeat; else s_Invokes.Remove(d);
                var m = MessageCache.FindMethod(d.owner.GetType(), d.method, 0);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + d.owner.GetType().Name + "." + d.method + " couldn't be called."); continue; }
                MessageCache.Call(d.owner, m, null);
            }
        }

        // Coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            owner.m_Coroutines.Add(c);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine, Coroutine co)
        {
            foreach (var c in owner.m_Coroutines.ToArray())
                if ((routine != null && c.m_Root == routine) || (co != null && c == co))
                    Finish(c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in owner.m_Coroutines.ToArray()) Finish(c);
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            c.m_Stack.Clear();
            c.m_Owner.m_Coroutines.Remove(c);
        }

        static void RunCoroutines()
        {
            int frame = Time.frameCount;
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done || c.m_WaitFrame >= frame || c.m_Kind == Coroutine.Kind.EndOfFrame) continue;
                if (c.m_Owner.m_Destroyed) { Finish(c); continue; }
                bool ready = c.m_Kind switch
                {
                    Coroutine.Kind.Seconds => Time.timeAsDouble >= c.m_Until,
                    Coroutine.Kind.Coroutine => ((Coroutine)c.m_Wait).m_Done,
                    Coroutine.Kind.Async => ((AsyncOperation)c.m_Wait).isDone,
                    _ => true
                };
                if (ready) Step(c);
            }
        }

        // Runs the coroutine until its next yield and records what it waits for.
        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0) { Finish(c); return; }
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.m_Done) return;
                if (!moved) { c.m_Stack.Pop(); continue; }
                var cur = top.Current;
                c.m_WaitFrame = Time.frameCount;
                c.m_Wait = cur;
                switch (cur)
                {
                    case null: c.m_Kind = Coroutine.Kind.Frame; return;
                    case WaitForSeconds w: c.m_Kind = Coroutine.Kind.Seconds; c.m_Until = Time.timeAsDouble + w.m_Seconds; return;
                    case WaitForEndOfFrame _: c.m_Kind = Coroutine.Kind.EndOfFrame; s_EndOfFrame.Add(c); return;
                    case Coroutine other: c.m_Kind = Coroutine.Kind.Coroutine; return;
                    case AsyncOperation _: c.m_Kind = Coroutine.Kind.Async; return;
                    case IEnumerator nested: c.m_Stack.Push(nested); continue;
                    default: c.m_Kind = Coroutine.Kind.Frame; return;
                }
            }
        }

        // Destroys everything and clears the stand-in's static state (for tests).
        public static void Reset()
        {
            foreach (var go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) ObjectOps.DestroyNow(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_EndOfFrame.Clear();
            s_Invokes.Clear();
            s_PendingDestroy.Clear();
            s_EndOfFrameActions.Clear();
            Networking.UnityWebRequest.Reset();
            AssetBundle.Reset();
            Resources.Reset();
            MessageCache.Clear();
            s_Sorted = true;
            quitRequested = false;
            exitCode = 0;
            s_QuitSent = false;
            Time.Reset();
            SceneManager.Reset();
            PlayerPrefs.Reset();
            Application.Reset();
            Rendering.RenderState.Reset();
        }
    }

    // Finds and calls MonoBehaviour messages by reflection (private too), cached per type.
    internal static class MessageCache
    {
        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit, OnGUI, OnApplicationPause, OnApplicationFocus, Count }
        static readonly Dictionary<Type, MethodInfo[]> s_Cache = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static int Order(Type t)
        {
            if (!s_Order.TryGetValue(t, out int o))
                s_Order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static MethodInfo FindMethod(Type t, string name, int argCount) => FindMethod(t, typeof(MonoBehaviour), name, argCount);
        internal static MethodInfo FindMethodIn(Type t, Type stop, string name) => FindMethod(t, stop, name, 0);

        static MethodInfo FindMethod(Type t, Type stop, string name, int argCount)
        {
            for (; t != null && t != stop; t = t.BaseType)
                foreach (var m in t.GetMethods(Flags))
                    if (m.Name == name && !m.IsGenericMethodDefinition && (argCount < 0 ? m.GetParameters().Length <= 1 : m.GetParameters().Length == argCount))
                        return m;
            return null;
        }

        internal static object Send(MonoBehaviour b, Msg msg, object arg = null)
        {
            var t = b.GetType();
            if (!s_Cache.TryGetValue(t, out var ms))
            {
                ms = new MethodInfo[(int)Msg.Count];
                for (int i = 0; i < ms.Length; i++) ms[i] = FindMethod(t, ((Msg)i).ToString(), i >= (int)Msg.OnApplicationPause ? 1 : 0);
                s_Cache[t] = ms;
            }
            var m = ms[(int)msg];
            return m == null ? null : Call(b, m, m.GetParameters().Length == 1 ? new[] { arg } : null);
        }

        internal static object Call(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static void Clear() { s_Cache.Clear(); s_Order.Clear(); }
    }
}
