// Stand-in for Unity's device and platform classes (not the engine): Screen, SystemInfo, QualitySettings,
// SleepTimeout, DeviceType. Values are those of a desktop Linux player; settable ones keep what is set.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SystemInfo
    {
        public static string deviceModel => "Linux Desktop";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string deviceUniqueIdentifier => "linux-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 4).ToLowerInvariant();
        public static string operatingSystem => "Linux " + Environment.OSVersion.Version;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static float batteryLevel => -1f;
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int graphicsShaderLevel => 50;
        /// <summary>
        /// Every texture format is reported as supported in this stub, whereas Unity answers by
        /// what the graphics device supports.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }
}
