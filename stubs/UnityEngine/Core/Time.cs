// Stand-in for Unity's Time (not the engine): frame times from a real clock, scaled by timeScale.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Frame clocks advance only when BeginFrame is called. realtimeSinceStartup counts from the
    /// last Reset rather than from application start, unlike Unity.
    /// </summary>
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_Start, s_LastFrame = -1, s_Time, s_Unscaled;
        static float s_Delta, s_UnscaledDelta;

        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
        public static float time => (float)s_Time;
        internal static double timeAsDouble => s_Time;
        public static float deltaTime => s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        internal static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds - s_Start;

        internal static void BeginFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            double dt = s_LastFrame < 0 ? 0.0 : now - s_LastFrame;
            s_LastFrame = now;
            // Only the scaled clock is capped, as in Unity; the unscaled one follows real time.
            s_UnscaledDelta = (float)dt;
            s_Delta = (float)Math.Min(dt, maximumDeltaTime) * timeScale;
            s_Unscaled += dt;
            s_Time += s_Delta;
            frameCount++;
        }

        internal static void Reset()
        {
            s_Start = s_Clock.Elapsed.TotalSeconds;
            s_LastFrame = -1; s_Time = 0; s_Unscaled = 0; s_Delta = 0; s_UnscaledDelta = 0;
            frameCount = 0; timeScale = 1f; maximumDeltaTime = 1f / 3f;
        }
    }
}
