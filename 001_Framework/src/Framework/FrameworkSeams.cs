/*
 * Gathers static hooks through which the framework calls out to game code, plus the two swappable
 * services for instantiation and resource platform data. Internal wrappers fall back when a hook
 * is unset, and Reset restores the default services and clears the log and process hooks.
 */
using System;

namespace Framework
{
    /// <summary>
    /// Marks itself done in its constructor and has no other behaviour.
    /// </summary>
    internal sealed class DoneProcess : IHotUpdateProcess
    {
        public DoneProcess()
        {
            m_isDone = true;
        }
    }

    /// <summary>
    /// Pontos de acoplamento FW→game recolhidos num arquivo so (null-check + call).
    /// Quando nao setados: urlMap retorna a url como veio; CreateLoadFileProcess devolve um
    /// processo ja concluido; os demais ficam no-op (exceto DeCompressProcess, que lanca erro).
    /// </summary>
    public static class FrameworkSeams
    {
        public static Action<GameVersion> logSetVersion;
        public static Action<int> logHttpPostActionSteps;
        public static Func<IHotUpdateProcess> loadFileProcessFactory;
        public static Func<IHotUpdateProcess> deCompressProcessFactory;
        public static Func<string, string> urlMap;
        public static Func<string, int, bool> tcpGuard;
        public static string streamingAssetsUrl;
        public static Action<UnityEngine.Object> onAssetLoaded;
        public static Func<string, Type, UnityEngine.Object> assetLoadOverride;
        public static string localHotUpdateDir;
        public static Action<string> onLocalHotUpdateHit;
        public static string traceInstantiate;

        /// <summary>
        /// The default service instantiates directly and destroys recycled objects; another
        /// IInstatiateManager can be assigned in its place.
        /// </summary>
        public static IInstatiateManager instatiateManager = new DirectInstatiateManager();
        public static IResPlatform platform = new ConfigResPlatform();

        internal static string MapUrl(string url)
        {
            if (urlMap == null)
                return url;
            // Whatever urlMap returns, null included, is passed back unchanged.
            return urlMap(url);
        }

        internal static void LogManagerSetVersion(GameVersion v)
        {
            logSetVersion?.Invoke(v);
        }

        internal static void LogManagerHttpPostActionSteps(int type)
        {
            logHttpPostActionSteps?.Invoke(type);
        }

        internal static IHotUpdateProcess CreateLoadFileProcess()
        {
            if (loadFileProcessFactory == null)
                return new DoneProcess();
            // Each call asks the factory for a new process; nothing is cached.
            return loadFileProcessFactory();
        }

        internal static IHotUpdateProcess CreateDeCompressProcess()
        {
            if (deCompressProcessFactory == null)
                throw new NotSupportedException("DeCompressProcess nao ligado: useZip = true nao e usado pelo APK");
            return deCompressProcessFactory();
        }

        /// <summary>
        /// Fresh default instances replace both services, so counters and settings held by the old
        /// instances are discarded; urlMap, tcpGuard, the asset hooks and the string fields keep
        /// their current values.
        /// </summary>
        public static void Reset()
        {
            instatiateManager = new DirectInstatiateManager();
            platform = new ConfigResPlatform();
            logSetVersion = null;
            logHttpPostActionSteps = null;
            loadFileProcessFactory = null;
            deCompressProcessFactory = null;
        }
    }
}
