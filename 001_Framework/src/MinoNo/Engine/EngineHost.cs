/*
 * Provides plain C# implementations of engine services, so engine code can run outside the Unity
 * runtime. EngineHost, EngineSystemInfo and EngineServices hold the active implementations in
 * public static fields. Type initialization fills most of them with defaults: empty PlatformPaths,
 * StopwatchTime, NullInputSource and MemoryPlayerPrefs. Host code may replace them before use. The
 * headless host, input and prefs classes keep their state in public fields and lists, so a caller
 * can set values up front and later inspect what was recorded. MainThreadContext queues callbacks
 * posted from any thread and runs them only when its owner thread calls Pump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace MinoNo.Engine
{
    // ======================================================================
    // RUNTIME E IO PORTAVEIS
    // ======================================================================
    public interface IPlatformPaths
    {
        RuntimePlatform platform { get; }
        string dataPath { get; }
        string persistentDataPath { get; }
        string streamingAssetsPath { get; }
        string streamingAssetsDir { get; }
        bool isEditor { get; }
    }

    /// <summary>
    /// Mutable property bag that the factories below fill for one platform. A default-constructed
    /// instance reports WindowsPlayer with every path empty.
    /// </summary>
    public sealed class PlatformPaths : IPlatformPaths
    {
        public RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public string dataPath { get; set; } = "";
        public string persistentDataPath { get; set; } = "";
        public string streamingAssetsPath { get; set; } = "";
        public string streamingAssetsDir { get; set; } = "";
        public bool isEditor { get; set; }

        // ANDROID: dataPath = /data/app/.../base.apk e StreamingAssets fica
        // dentro do APK.
        public static PlatformPaths AndroidApk(string apkPath, string persistentDataPath)
        {
            // StreamingAssets is addressed as a jar URL pointing inside the APK, built by plain
            // concatenation around apkPath. A null apkPath therefore leaves only the prefix and
            // suffix. streamingAssetsDir stays empty for this platform.
            return new PlatformPaths
            {
                platform = RuntimePlatform.Android,
                dataPath = apkPath,
                persistentDataPath = persistentDataPath ?? "",
                streamingAssetsPath = "jar:file://" + apkPath + "!/assets",
                streamingAssetsDir = "",
            };
        }
        /// <summary>
        /// Keeps two forms of the same folder: streamingAssetsDir with a trailing separator, ready
        /// for joining names, and streamingAssetsPath without one. For "C:/game/SA" they become
        /// "C:/game/SA/" and "C:/game/SA".
        /// </summary>
        public static PlatformPaths Desktop(string streamingAssetsDir, string persistentDataPath)
        {
            string dir = streamingAssetsDir ?? "";
            // Only a non-empty dir gets a separator, so null or empty input yields empty strings
            // in both fields. A path already ending in '\\' keeps that backslash in
            // streamingAssetsDir.
            if (dir.Length > 0 && !dir.EndsWith("/") && !dir.EndsWith("\\")) dir += "/";
            return new PlatformPaths
            {
                platform = RuntimePlatform.WindowsPlayer,
                dataPath = "",
                persistentDataPath = persistentDataPath ?? "",
                streamingAssetsPath = dir.TrimEnd('/', '\\'),
                streamingAssetsDir = dir,
            };
        }
    }

    /// <summary>Unity.Time nao anda fora do motor.</summary>
    public interface IEngineTime
    {
        float time { get; }
        int frameCount { get; }
        bool isPlaying { get; }
    }

    /// <summary>Relogio sem UnityEngine.</summary>
    public sealed class StopwatchTime : IEngineTime
    {
        /// <summary>
        /// The clock starts when the instance is constructed, so time counts seconds from that
        /// moment. frameCount and isPlaying change only when a caller sets them.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch m_Clock =
            System.Diagnostics.Stopwatch.StartNew();
        public float time => (float)m_Clock.Elapsed.TotalSeconds;
        public int frameCount { get; set; }
        public bool isPlaying { get; set; } = true;
    }

    public static class EngineHost
    {
        /// <summary>
        /// HeadlessMainBehaviourHost forwards its coroutine calls here. The field has no default,
        /// so it must be assigned before those calls run, or they throw NullReferenceException.
        /// </summary>
        public static ICoroutineRunner coroutines;

        public static Action<LogType, string> logSink;

        /// <summary>
        /// With no sink assigned, the message is dropped without error.
        /// </summary>
        public static void Log(LogType type, string message)
        {
            logSink?.Invoke(type, message);
        }
        /// <summary>
        /// Defaults exist from type initialization, so reads before host setup return empty paths
        /// and a clock started at first use of EngineHost.
        /// </summary>
        public static IPlatformPaths paths = new PlatformPaths();
        public static IEngineTime time = new StopwatchTime();
    }

    public static class EngineSystemInfo
    {
        /// <summary>
        /// Desktop-PC defaults held in public fields that host code may overwrite; systemMemorySize
        /// stays 0 until set.
        /// </summary>
        public static string deviceModel = "PC";
        public static string deviceUniqueIdentifier = "";
        public static DeviceType deviceType = DeviceType.Desktop;
        public static int systemMemorySize = 0;
    }

    /// Host headless: registra as chamadas e roda os Invoke pendentes sob demanda.
    public sealed class HeadlessMainBehaviourHost : IMainBehaviourHost
    {
        /// <summary>
        /// One deferred call: due is an absolute time on the host clock, computed when Invoke is
        /// called.
        /// </summary>
        public sealed class Pending
        {
            public string methodName;
            public float due;
            public Action call;
        }

        /// <summary>
        /// Records every host call as a short string, in call order, for example "vSyncCount=1" or
        /// "Invoke(Tick,0.5)".
        /// </summary>
        public readonly List<string> calls = new List<string>();
        public readonly List<Pending> pending = new List<Pending>();
        public Action lowMemory;
        public Action<string, int> sceneLoaded;
        public bool requireDepthTexture;
        /// <summary>
        /// When set, both time and unscaledTime return this value instead of the shared clock. A
        /// caller can then step time by hand and control exactly when RunInvokes treats a call as
        /// due.
        /// </summary>
        public float? fixedTime;

        public float time => fixedTime ?? EngineHost.time.time;
        public float unscaledTime => fixedTime ?? EngineHost.time.time;

        public void DontDestroyOnLoad(object target) { calls.Add("DontDestroyOnLoad"); }

        public void AddLowMemory(Action callback)
        {
            lowMemory += callback;
            calls.Add("lowMemory+=");
        }
        public void AddSceneLoaded(Action<string, int> callback)
        {
            sceneLoaded += callback;
            calls.Add("sceneLoaded+=");
        }

        public void SetVSyncCount(int value) { calls.Add("vSyncCount=" + value); }
        public void SetRunInBackground(bool value) { calls.Add("runInBackground=" + value); }
        public void SetTargetFrameRate(int value) { calls.Add("targetFrameRate=" + value); }
        public void SetSleepTimeout(int value) { calls.Add("sleepTimeout=" + value); }

        public void Invoke(string methodName, float t, Action call)
        {
            // InvariantCulture keeps the recorded delay as "0.5" regardless of the current
            // culture's decimal separator.
            calls.Add("Invoke(" + methodName + "," + t.ToString(CultureInfo.InvariantCulture) + ")");
            // The delay is relative to the current time. With fixedTime 10, Invoke("Tick", 2) is
            // due at 12: RunInvokes at 11 skips it and at 12 runs it.
            pending.Add(new Pending { methodName = methodName, due = time + t, call = call });
        }

        public void SetRequireDepthTexture(bool value)
        {
            requireDepthTexture = value;
            calls.Add("requireDepthTexture=" + value);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineHost.coroutines.StartCoroutine(routine);
        }
        public void StopCoroutine(Coroutine routine)
        {
            EngineHost.coroutines.StopCoroutine(routine);
        }

        /// Roda os Invoke vencidos (ou todos). Devolve quantos rodaram.
        public int RunInvokes(bool all = false)
        {
            int runs = 0;
            // Iterates a snapshot, so calls added by a running callback wait for a later
            // RunInvokes. Callbacks that remove entries do not disturb this pass.
            foreach (var p in pending.ToArray())
            {
                // An entry runs when its due is not greater than now, so due == now counts as due.
                // With all set, every entry runs regardless of time.
                if (all || !(p.due > time))
                {
                    // Removal happens before the call, so a callback that throws is already gone.
                    // Entries after it stay pending for the next pass.
                    pending.Remove(p);
                    p.call();
                    runs++;
                }
            }
            return runs;
        }
    }

    /// <summary>
    /// Screen-space touch point identified by finger.
    /// </summary>
    public struct TouchInfo
    {
        public int fingerId;
        public float x;
        public float y;
        public TouchInfo(int fingerId, float x, float y)
        {
            this.fingerId = fingerId;
            this.x = x;
            this.y = y;
        }
    }

    /// Entrada falsa: eixos, botoes, toques e retangulos de UI definidos a mao.
    public sealed class NullInputSource : IInputSource
    {
        /// <summary>
        /// Axis values set by hand; any axis never set reads as 0.
        /// </summary>
        public readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public bool[] mouseButtons = new bool[3];
        public List<TouchInfo> touchList = new List<TouchInfo>();
        /// <summary>
        /// Default screen size reported through screenWidth and screenHeight until a caller changes
        /// these fields.
        /// </summary>
        public int width = 1334;
        public int height = 750;
        public List<Rect> uiRects = new List<Rect>();
        public Vector3 mouse;
        public bool eventSystem;

        public float GetAxis(string axisName)
        {
            // A null name throws here rather than being treated as an unknown axis.
            if (axisName == null) throw new ArgumentNullException("axisName");
            float v;
            return axes.TryGetValue(axisName, out v) ? v : 0f;
        }

        public bool GetMouseButton(int button)
        {
            // Any button index outside the array, negative included, reads as not pressed.
            return button >= 0 && button < mouseButtons.Length && mouseButtons[button];
        }

        public Vector3 mousePosition => mouse;
        public int touchCount => touchList.Count;
        /// <summary>
        /// Returns a fresh array each time, so changes to it do not reach touchList.
        /// </summary>
        public TouchInfo[] touches => touchList.ToArray();
        public int screenWidth => width;
        public int screenHeight => height;
        public bool hasEventSystem => eventSystem;

        /// Quantos retangulos de UI contem o ponto.
        public int RaycastUI(float x, float y)
        {
            int hits = 0;
            foreach (var r in uiRects)
            {
                // Rectangles are half-open: with a rect from (0,0) to (100,50), point (0,0) hits
                // and point (100,10) misses. Overlapping rects each add one hit.
                if (x >= r.xMin && x < r.xMax && y >= r.yMin && y < r.yMax) hits++;
            }
            return hits;
        }
    }

    /// PlayerPrefs em memoria.
    public sealed class MemoryPlayerPrefs : IPlayerPrefs
    {
        /// <summary>
        /// Values keep the type they were set with, and each getter accepts only its own type.
        /// </summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public int saveCount;

        public bool HasKey(string key) { return values.ContainsKey(key); }

        public int GetInt(string key, int defaultValue)
        {
            object v;
            // A key stored with SetFloat returns defaultValue from GetInt, because a boxed float
            // fails the int test; no conversion is attempted.
            if (values.TryGetValue(key, out v) && v is int) return (int)v;
            return defaultValue;
        }
        public void SetInt(string key, int value) { values[key] = value; }

        public float GetFloat(string key, float defaultValue)
        {
            object v;
            if (values.TryGetValue(key, out v) && v is float) return (float)v;
            return defaultValue;
        }
        public void SetFloat(string key, float value) { values[key] = value; }

        public string GetString(string key, string defaultValue)
        {
            object v;
            if (values.TryGetValue(key, out v) && v is string) return (string)v;
            return defaultValue;
        }
        public void SetString(string key, string value) { values[key] = value; }

        public void DeleteKey(string key) { values.Remove(key); }
        /// <summary>
        /// Nothing is persisted; saveCount only lets callers check how many times Save was called.
        /// </summary>
        public void Save() { saveCount++; }
    }

    public static class EngineServices
    {
        /// <summary>
        /// No default audio backend: this stays null until host code assigns one.
        /// </summary>
        public static IAudioBackend audio;
        /// <summary>
        /// Plain field; nothing shown here advances it, so whoever drives frames must write it.
        /// </summary>
        public static float deltaTime;
        public static IInputSource input = new NullInputSource();
        public static IPlayerPrefs prefs = new MemoryPlayerPrefs();
    }

    // ======================================================================
    // MAIN THREAD
    // Unity roda tudo no main thread. A build quer usar async/await no codigo
    // novo. SynchronizationContext resolve isso sem amarrar o Engine no Unity.
    // ======================================================================
    public sealed class MainThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Pending callbacks with their state, in post order; every access goes through lock on
        /// this queue.
        /// </summary>
        readonly System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<SendOrPostCallback, object>> m_Queue =
            new System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<SendOrPostCallback, object>>();
        /// <summary>
        /// The owner thread is the one that constructs the context; Send compares against it and
        /// only that thread should Pump.
        /// </summary>
        readonly int m_ThreadId = Thread.CurrentThread.ManagedThreadId;

        /// <summary>Instala como SynchronizationContext do bootstrap.</summary>
        public static MainThreadContext Install()
        {
            // Must run on the thread that will call Pump. It both captures that thread's id and
            // becomes that thread's current context, so awaits there resume through this queue.
            var ctx = new MainThreadContext();
            SetSynchronizationContext(ctx);
            return ctx;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            // Safe from any thread. The callback only runs at the owner's next Pump, never inline.
            lock (m_Queue) m_Queue.Enqueue(new System.Collections.Generic.KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            // On the owner thread the callback runs at once. Queuing it and waiting would block
            // forever, because only this thread pumps.
            if (Thread.CurrentThread.ManagedThreadId == m_ThreadId) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                // The wrapper sets the event in finally, so the waiting thread is released even
                // when the callback throws. That exception surfaces from Pump on the owner thread,
                // not from Send.
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        /// Executa os posts pendentes.
        public int Pump()
        {
            int runs = 0;
            while (true)
            {
                System.Collections.Generic.KeyValuePair<SendOrPostCallback, object> op;
                // Dequeues under the lock but runs the callback outside it, so a callback can Post
                // again. Those new posts run in this same Pump, because the loop only stops when
                // the queue is empty.
                lock (m_Queue) { if (m_Queue.Count == 0) break; op = m_Queue.Dequeue(); }
                op.Key(op.Value);
                runs++;
            }
            return runs;
        }
    }
}
