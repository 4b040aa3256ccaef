// Stand-in for Unity's ScreenCapture and Profiler (not the engine).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        // Nothing is rendered, so the capture is a blank texture of the screen's size.
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalAllocatedMemoryLong() => Process.GetCurrentProcess().PrivateMemorySize64;
        public static long GetTotalReservedMemoryLong() => Process.GetCurrentProcess().WorkingSet64;
    }
}
