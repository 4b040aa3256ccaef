/*
 * Measures frame times and memory on the graphics host object and publishes the results as static
 * fields. Each Update records the unscaled frame time into a 600-slot ring buffer and ticks
 * GraphicsTier and HdVisual. It then runs three timers: a summary every second (average, fps, p95,
 * p99, max), a memory sample every 10 s, and a JSON report at most every 60 s once 120 frames are
 * buffered. Scene events time a map load from the unload until 30 consecutive frames under 100 ms.
 * A tier change clears the buffer, so the statistics describe only the new tier.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;

namespace MinoNo.Render
{
    // Janela deslizante de 600 quadros (~10 s a 60 fps): média e percentis de tempo de quadro.
    // Relatório vai a cada 60 s, e também pouco depois do fim da carga do mapa.
    public sealed class GfxStats : MonoBehaviour
    {
        const int Window = 600;
        /// <summary>
        /// Ring buffer of frame times in milliseconds, written at m_Head; m_Sorted is a scratch
        /// copy, so sorting never reorders the ring.
        /// </summary>
        readonly float[] m_Ms = new float[Window];
        readonly float[] m_Sorted = new float[Window];
        /// <summary>
        /// m_Count grows to Window and then stays there, while m_Head wraps; until the buffer is
        /// full, the samples sit in slots 0..m_Count-1, which is exactly what Summarize reads.
        /// </summary>
        int m_Count, m_Head;
        /// <summary>
        /// Deadlines in Now seconds; they start at 0, so the first Update already summarizes and
        /// samples memory.
        /// </summary>
        float m_NextSummary, m_NextReport, m_NextPss;

        public static float fps, avgMs, p95Ms, p99Ms, maxMs;
        public static long pssMb = -1, monoMb, unityMb;
        /// <summary>
        /// Stays -1 until a load has been measured, and is reported as -1.0 until then.
        /// </summary>
        public static float lastMapLoad = -1f;
        public static string lastMapName = "";
        static float s_LoadStart = -1f;
        static bool s_Loading;
        static int s_Calm;
        static int s_Frames;

        /// <summary>
        /// Process-wide clock read through Now, independent of Unity's time scale and of scene
        /// loads.
        /// </summary>
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static float Now { get { return (float)s_Clock.Elapsed.TotalSeconds; } }

        void OnEnable()
        {
            SceneManager.sceneUnloaded += OnUnloaded;
            SceneManager.sceneLoaded += OnLoaded;
            GraphicsTier.Changed += OnChanged;
        }

        void OnDisable()
        {
            SceneManager.sceneUnloaded -= OnUnloaded;
            SceneManager.sceneLoaded -= OnLoaded;
            GraphicsTier.Changed -= OnChanged;
        }

        // Gatilho do mapa: da saída do mapa anterior ao fim do assentamento mais a janela de carga.
        static void OnUnloaded(Scene s) { if (s_LoadStart < 0f) s_LoadStart = Now; }

        /// <summary>
        /// Only Single loads count as a map change; additive loads are ignored. A start already set
        /// by OnUnloaded is kept, so the measurement begins at the previous map's exit.
        /// </summary>
        static void OnLoaded(Scene s, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Single) return;
            if (s_LoadStart < 0f) s_LoadStart = Now;
            s_Loading = true;
            s_Calm = 0;
            lastMapName = s.name;
        }

        /// <summary>
        /// Drops the samples from the previous tier, so the next summaries and report describe only
        /// the new one, and moves the next report to 20 s from now.
        /// </summary>
        void OnChanged(GfxTier t)
        {
            m_Count = 0;
            m_Head = 0;
            m_NextReport = Now + 20f;
        }

        void Update()
        {
            // These ticks run once per frame here, which is what counts down the tier guard in
            // GraphicsTier.Tick.
            GraphicsTier.Tick();
            HdVisual.Tick();
            s_Frames++;
            // Unscaled delta time, so a paused or slowed game still records the real frame cost.
            float ms = Time.unscaledDeltaTime * 1000f;
            m_Ms[m_Head] = ms;
            m_Head = (m_Head + 1) % Window;
            if (m_Count < Window) m_Count++;

            float now = Now;
            if (s_Loading)
            {
                // Any frame of 100 ms or more resets the streak; 30 consecutive faster frames mean
                // the map has settled.
                if (ms < 100f) s_Calm++; else s_Calm = 0;
                if (s_Calm >= 30)
                {
                    // The 30 calm frames are subtracted back out, estimated from the current frame
                    // time. Example: start at 100.0 s, settled at 112.0 s, frame 16.7 ms gives
                    // 112.0 - 100.0 - 0.5 = 11.5 s.
                    lastMapLoad = now - s_LoadStart - 30f * Mathf.Max(0.001f, Time.unscaledDeltaTime);
                    s_Loading = false;
                    s_LoadStart = -1f;
                    GraphicsTier.Log("gfx", string.Format(CultureInfo.InvariantCulture,
                        "carga do mapa {0}: {1:0.0} s ({2})",
                        lastMapName, lastMapLoad, GraphicsTier.Name(GraphicsTier.Current)));
                    // Brings the next report forward to 30 s after the load, unless it was already
                    // due sooner.
                    m_NextReport = Mathf.Min(m_NextReport, now + 30f);
                }
            }

            if (now >= m_NextSummary)
            {
                m_NextSummary = now + 1f;
                Summarize();
            }
            if (now >= m_NextPss)
            {
                m_NextPss = now + 10f;
                SampleMemory();
            }
            // A report needs at least 120 samples (Window / 5), so right after a tier change it
            // waits for both the 20 s delay and enough frames.
            if (now >= m_NextReport && m_Count >= Window / 5)
            {
                m_NextReport = now + 60f;
                string json = Json();
                GraphicsTier.Log("gfx-perf", json);
                if (GraphicsTier.ReportEnabled)
                    GraphicsTier.EmitReport(json);
            }
        }

        /// <summary>
        /// Copies the buffered samples while summing them and tracking the maximum, then sorts the
        /// copy and reads the percentiles by index.
        /// </summary>
        void Summarize()
        {
            int n = m_Count;
            if (n == 0) return;
            float sum = 0f, worst = 0f;
            for (int i = 0; i < n; i++)
            {
                float v = m_Ms[i];
                m_Sorted[i] = v;
                sum += v;
                if (v > worst) worst = v;
            }
            Array.Sort(m_Sorted, 0, n);
            avgMs = sum / n;
            fps = avgMs > 0f ? 1000f / avgMs : 0f;
            // Nearest-rank index clamped to the last sample: with 600 samples p95 is element 570
            // and p99 element 594; with 120 samples they are 114 and 118.
            p95Ms = m_Sorted[Mathf.Min(n - 1, (int)(n * 0.95f))];
            p99Ms = m_Sorted[Mathf.Min(n - 1, (int)(n * 0.99f))];
            maxMs = worst;
        }

        static void SampleMemory()
        {
            // Byte counts divided by 1048576 with integer division, so the values are whole MiB
            // rounded down.
            monoMb = GC.GetTotalMemory(false) / 1048576L;
            unityMb = Profiler.GetTotalAllocatedMemoryLong() / 1048576L;
        }

        /// <summary>
        /// Builds the report JSON by hand with invariant number formatting; the text from
        /// GraphicsTier.Extra is appended just before the closing brace.
        /// </summary>
        static string Json()
        {
            var sb = new StringBuilder(256);
            CultureInfo ci = CultureInfo.InvariantCulture;
            GfxTierSettings s = GraphicsTier.Settings;
            sb.Append("{\"tier\":\"").Append(GraphicsTier.Name(GraphicsTier.Current)).Append('"');
            sb.Append(",\"fps\":").Append(fps.ToString("0.0", ci));
            sb.Append(",\"avgMs\":").Append(avgMs.ToString("0.0", ci));
            sb.Append(",\"p95Ms\":").Append(p95Ms.ToString("0.0", ci));
            sb.Append(",\"p99Ms\":").Append(p99Ms.ToString("0.0", ci));
            sb.Append(",\"maxMs\":").Append(maxMs.ToString("0", ci));
            sb.Append(",\"targetFps\":").Append(Application.targetFrameRate);
            sb.Append(",\"renderScale\":").Append(GraphicsTier.RenderScale.ToString("0.00", ci));
            sb.Append(",\"screen\":\"").Append(Screen.width).Append('x').Append(Screen.height).Append('"');
            sb.Append(",\"pssMB\":").Append(pssMb);
            sb.Append(",\"unityMB\":").Append(unityMb);
            sb.Append(",\"monoMB\":").Append(monoMb);
            sb.Append(",\"mapLoadS\":").Append(lastMapLoad.ToString("0.0", ci));
            sb.Append(",\"scene\":\"").Append(lastMapName).Append('"');
            sb.Append(",\"msaa\":").Append(s.msaa).Append(",\"hdr\":").Append(s.hdr ? 1 : 0);
            sb.Append(",\"frames\":").Append(s_Frames);
            sb.Append(",\"device\":\"").Append(Esc(SystemInfo.deviceModel)).Append('"');
            sb.Append(",\"gpu\":\"").Append(Esc(SystemInfo.graphicsDeviceName)).Append('"');
            sb.Append(",\"ramMB\":").Append(SystemInfo.systemMemorySize);
            sb.Append(GraphicsTier.Extra(false));
            sb.Append('}');
            return sb.ToString();
        }

        static string Esc(string v)
        {
            // Null becomes an empty string; backslashes turn into slashes and double quotes into
            // single quotes before the text is placed inside a quoted JSON value.
            return (v ?? "").Replace("\\", "/").Replace("\"", "'");
        }
    }
}
