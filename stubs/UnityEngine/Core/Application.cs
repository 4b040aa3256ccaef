// Stand-in for Unity's Application (not the engine). Paths: dataPath is the player's folder
// (AppContext.BaseDirectory), streamingAssetsPath = dataPath/StreamingAssets, Resources in dataPath/Resources,
// persistentDataPath = dataPath/PersistentData.
using System;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        public static event LogCallback logMessageReceived;
        public static event LowMemoryCallback lowMemory;

        static int s_MainThread = Thread.CurrentThread.ManagedThreadId;
        static string s_Persistent;

        /// <summary>
        /// This is fixed at LinuxPlayer whatever the host system is, whereas Unity reports the
        /// platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static string persistentDataPath
        {
            get
            {
                if (s_Persistent == null) { s_Persistent = dataPath + "/PersistentData"; Directory.CreateDirectory(s_Persistent); }
                return s_Persistent;
            }
        }
        public static string version => "1.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName => "MinoNo";
        public static string identifier => "com.minono.client";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            PlayerLoop.exitCode = exitCode;
            PlayerLoop.quitRequested = true;
        }

        /// <summary>
        /// This only writes a log line, whereas Unity hands the URL to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            try
            {
                if (Thread.CurrentThread.ManagedThreadId == s_MainThread) logMessageReceived?.Invoke(message, stackTrace, type);
            }
            catch (Exception e) { Console.Out.WriteLine("[Exception] in log callback: " + e); }
        }

        internal static void RaiseQuitting() => PlayerPrefs.Save();
        internal static void SetMainThread() => s_MainThread = Thread.CurrentThread.ManagedThreadId;

        internal static void Reset()
        {
            logMessageReceived = null; lowMemory = null;
            targetFrameRate = -1; runInBackground = false;
            s_MainThread = Thread.CurrentThread.ManagedThreadId;
        }
    }
}
