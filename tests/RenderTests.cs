// Render part (002_MinoNoRender): graphics tier, stats, overlay and panel, HD pack, shader swap, shader probe.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MinoNo.Boot;
using MinoNo.Render;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Tests;
using Xunit;

/// <summary>
/// An empty component that tests add to a new GameObject to pass as the host argument of
/// GfxBoot.Start and HdPack.Configure.
/// </summary>
public sealed class RenderTestHost : MonoBehaviour { }

/// <summary>
/// xUnit makes a new instance for each test, so the constructor runs before and Dispose after every
/// one; together they reset PlayerPrefs, the render part's static fields, environment variables and
/// temporary folders, all of which outlive a single test within the process.
/// </summary>
public sealed class RenderTests : IDisposable
{
    /// <summary>
    /// Reaches public and private static members; the reflection helpers use it to call hidden
    /// methods and to reset static fields.
    /// </summary>
    const BindingFlags SF = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Text of every log message since the handler added in NewRun; tests search it for lines the
    /// render part writes through Debug.Log.
    /// </summary>
    readonly List<string> m_Log = new List<string>();
    /// <summary>
    /// Names of the environment variables set through Env, removed again in Dispose so they do not
    /// reach the next test.
    /// </summary>
    readonly List<string> m_Env = new List<string>();
    readonly string m_Tmp;
    /// <summary>
    /// Set by the HD tests to their per-target folder under Application.persistentDataPath, which
    /// lies outside m_Tmp, so Dispose deletes it too; null in the other tests.
    /// </summary>
    string m_HdRoot;

    /// <summary>
    /// NewRun resets the player loop and hooks the log first; PlayerPrefs are wiped and saved
    /// before the statics are reset, so a tier start finds no saved level or guard left by an
    /// earlier test.
    /// </summary>
    public RenderTests()
    {
        NewRun();
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        ResetRenderStatics();
        m_Tmp = Path.Combine(Path.GetTempPath(), "render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(m_Tmp);
    }

    public void Dispose()
    {
        // Setting a variable to null removes it from the process environment.
        foreach (string k in m_Env) Environment.SetEnvironmentVariable(k, null);
        PlayerLoop.Reset();
        GraphicsSettings.defaultRenderPipeline = null;
        // m_HdRoot is null in tests that never set it; an IOException while deleting is ignored so
        // cleanup cannot fail a test.
        foreach (string d in new[] { m_Tmp, m_HdRoot })
            try { if (d != null) Directory.Delete(d, true); } catch (IOException) { }
    }

    // ------------------------------------------------------------------ job 1: tier at start

    [Fact]
    public void TierAtStart_GfxBootAppliesConfiguredTier_ClassicRestores()
    {
        // The URP asset starts with HDR off and MSAA 1, the values the High tier must raise and
        // Classic must put back.
        var urp = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        urp.supportsHDR = false;
        urp.msaaSampleCount = 1;
        GraphicsSettings.defaultRenderPipeline = urp;
        // 1.5 is above High's lodBias floor of 1 (see lodBias>=1 in the Describe test), so the
        // value is expected to stay as it is.
        QualitySettings.lodBias = 1.5f;
        // MINONO_GFX names the starting tier ("alto" gives High); MINONO_GFXTUNE overrides single
        // settings of that tier, here MSAA to 8.
        Env("MINONO_GFX", "alto");
        Env("MINONO_GFXTUNE", "msaa=8");
        // A camera with post-processing and HDR off, so the test can see the tier turn both on.
        var cam = new GameObject("cam").AddComponent<Camera>();
        UniversalAdditionalCameraData camData = cam.GetUniversalAdditionalCameraData();
        camData.renderPostProcessing = false;
        cam.allowHDR = false;

        // GfxBoot reads the variables set above; the log line checked below also names where the
        // chosen tier came from.
        GfxBoot.Start(new GameObject("boot").AddComponent<RenderTestHost>(), new BootConfig());

        Assert.Equal(GfxTier.High, GraphicsTier.Current);
        Assert.Contains(m_Log, l => l.StartsWith("[minono gfx] nivel grafico inicial: Alto (padrao do pacote (Gfx))"));
        Assert.True(urp.supportsHDR);
        Assert.Equal(8, urp.msaaSampleCount);
        Assert.Equal(1.5f, QualitySettings.lodBias);
        Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
        Volume vol = GameObject.Find("MinoNoGfx").GetComponent<Volume>();
        Assert.True(vol.enabled);
        // The camera settings are checked only after a render frame, so one is run through
        // RenderPipelineManager first.
        RenderPipelineFrame();
        Assert.True(camData.renderPostProcessing);
        Assert.True(cam.allowHDR);

        // Level 0 is Classic: every value raised above returns to its starting state, and the
        // level is saved under PrefsKey.
        GraphicsTier.SetLevel(0);
        Assert.False(urp.supportsHDR);
        Assert.Equal(1, urp.msaaSampleCount);
        Assert.False(vol.enabled);
        Assert.False(camData.renderPostProcessing);
        Assert.False(cam.allowHDR);
        Assert.Equal(0, PlayerPrefs.GetInt(GraphicsTier.PrefsKey, -1));

        // Cycling from Classic gives High, and its level 1 is saved as well.
        GraphicsTier.Cycle();
        Assert.Equal(GfxTier.High, GraphicsTier.Current);
        Assert.Equal(1, PlayerPrefs.GetInt(GraphicsTier.PrefsKey, -1));
    }

    [Fact]
    public void TierAtStart_ForcedBeatsSavedBeatsDefault()
    {
        // The cases below show how Startup chooses: its second argument is a forced tier that
        // beats the saved level, and its first is a default that the saved level beats.
        PlayerPrefs.SetInt(GraphicsTier.PrefsKey, 1);
        GraphicsTier.Startup("ultra", "ultra", false, false, null);
        Assert.Equal(GfxTier.Ultra, GraphicsTier.Current);
        // A forced tier is neither saved nor guarded.
        Assert.Equal(1, PlayerPrefs.GetInt(GraphicsTier.PrefsKey, -1));
        Assert.False(PlayerPrefs.HasKey("MinoNo.GfxGuard"));

        // Each start below follows a run that lived through its guard frames.
        ResetTier();
        GraphicsTier.Startup("ultra", null, false, false, null);
        // Nothing forced, so the saved level 1 wins over the default "ultra".
        Assert.Equal(GfxTier.High, GraphicsTier.Current);

        ResetTier();
        PlayerPrefs.DeleteKey("MinoNo.GfxGuard");
        // A saved 7, above Ultra's level 2, still gives Ultra.
        PlayerPrefs.SetInt(GraphicsTier.PrefsKey, 7);
        GraphicsTier.Startup(null, null, false, false, null);
        Assert.Equal(GfxTier.Ultra, GraphicsTier.Current);

        ResetTier();
        PlayerPrefs.DeleteKey("MinoNo.GfxGuard");
        PlayerPrefs.DeleteKey(GraphicsTier.PrefsKey);
        // With no saved level and no guard, the default decides.
        GraphicsTier.Startup("ultra", null, false, false, null);
        Assert.Equal(GfxTier.Ultra, GraphicsTier.Current);

        ResetTier();
        NewRun();
        PlayerPrefs.DeleteAll();
        // "nenhum" as the default gives Classic, and then no MinoNoGfx object is made at all.
        GraphicsTier.Startup("nenhum", null, false, false, null);
        Assert.Equal(GfxTier.Classic, GraphicsTier.Current);
        Assert.Null(GameObject.Find("MinoNoGfx"));
    }

    [Fact]
    public void TierAtStart_CrashGuardFallsBackAndClearsAfterItsFrames()
    {
        PlayerPrefs.SetInt(GraphicsTier.PrefsKey, 2);
        PlayerPrefs.Save();
        // Starting at Ultra from saved level 2 writes the guard key, which the next start reads.
        GraphicsTier.Startup(null, null, false, false, null);
        Assert.Equal(GfxTier.Ultra, GraphicsTier.Current);

        // The run dies before 300 frames; the next start falls back to Classic and saves it.
        NewRun();
        // ResetTier clears the static tier state as a new process would, while PlayerPrefs, where
        // the guard is kept, stay as they are.
        ResetTier();
        GraphicsTier.Startup(null, null, false, false, null);
        Assert.Equal(GfxTier.Classic, GraphicsTier.Current);
        Assert.Equal(0, PlayerPrefs.GetInt(GraphicsTier.PrefsKey, -1));
        Assert.False(PlayerPrefs.HasKey("MinoNo.GfxGuard"));
        Assert.Contains(m_Log, l => l.Contains("Ultra nao chegou a 300 quadros"));

        // A run that lives through the guard frames clears it, so the next start keeps the tier.
        PlayerPrefs.SetInt(GraphicsTier.PrefsKey, 1);
        PlayerPrefs.Save();
        NewRun();
        ResetTier();
        GraphicsTier.Startup(null, null, false, false, null);
        Assert.Equal(GfxTier.High, GraphicsTier.Current);
        // 299 frames are one short: the guard key must still be there, and the 300th frame removes
        // it.
        for (int i = 0; i < 299; i++) PlayerLoop.RunFrame();
        Assert.True(PlayerPrefs.HasKey("MinoNo.GfxGuard"));
        PlayerLoop.RunFrame();
        Assert.False(PlayerPrefs.HasKey("MinoNo.GfxGuard"));
        NewRun();
        ResetTier();
        GraphicsTier.Startup(null, null, false, false, null);
        Assert.Equal(GfxTier.High, GraphicsTier.Current);
    }

    [Fact]
    public void TierSettings_TuneAndDescribe()
    {
        GfxTierSettings s = GfxTierSettings.For(GfxTier.High);
        // Keys match regardless of case and pairs split on ';' or ','; in the expected text MSAA
        // 3.9 became 3, aniso 32 became 16, "aces_hi" became ACES and bloom 0.8 set the first of
        // the three bloom numbers, while "hdr=yes" did not give hdr=1 and "lodbias=abc", "junk"
        // and "=5" changed nothing.
        s.Tune("MSAA=3.9; bloom=0.8,hdr=yes,tonemap=aces_hi,aniso=32,lodbias=abc,junk,=5");
        Assert.Equal("hdr=0 msaa=3 pp=1 bloom=0.8/1/0.6 contraste=8 saturacao=8 exposicao=0 vinheta=0.16 tonemap=ACES aniso=16 lodBias>=1 fsr=0",
            s.Describe());
        // Classic describes everything off: MSAA 1, no post-processing, tonemap None and no
        // lodBias floor.
        Assert.Equal("hdr=0 msaa=1 pp=0 bloom=0/1/0.6 contraste=0 saturacao=0 exposicao=0 vinheta=0 tonemap=None aniso=0 lodBias>=0 fsr=0",
            GfxTierSettings.For(GfxTier.Classic).Describe());
    }

    // ------------------------------------------------------------------ job 2: stats and report

    [Fact]
    public void Stats_FrameTimesPercentilesReportAndMapLoad()
    {
        var reports = new List<string>();
        // Each report GfxStats emits is a JSON string collected here; exactly one is expected
        // below.
        GraphicsTier.Report += reports.Add;
        GraphicsTier.Startup(null, null, false, true, null);
        GfxStats stats = GameObject.Find("MinoNoGfx").GetComponent<GfxStats>();
        // The samples of these five frames are dropped by the tier change that follows.
        for (int i = 0; i < 5; i++) PlayerLoop.RunFrame();

        // A tier change empties the window; 120 frames follow: 114 fast, 5 of 120 ms, a last one of 320 ms.
        // (The 1 s summary and the 20 s report waits are skipped for the last frame.)
        GraphicsTier.Set(GfxTier.Classic, false);
        for (int i = 0; i < 119; i++)
        {
            // i % 20 == 10 below 100 hits i = 10, 30, 50, 70 and 90: five sleeps of 120 ms, so
            // with the final frame the window holds 114 quick frames, five slow ones and one of at
            // least 320 ms.
            if (i % 20 == 10 && i < 100) Thread.Sleep(120);
            PlayerLoop.RunFrame();
        }
        // Both timers are private fields, so reflection sets them.
        typeof(GfxStats).GetField("m_NextReport", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(stats, 0f);
        typeof(GfxStats).GetField("m_NextSummary", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(stats, 0f);
        Thread.Sleep(320);
        PlayerLoop.RunFrame();

        // Six of 120 frames are slow, 5 percent, so both the 95th and the 99th percentile fall
        // among the slow frames; the range allows for timer jitter.
        Assert.InRange(GfxStats.p95Ms, 110f, 290f);
        Assert.InRange(GfxStats.p99Ms, 110f, 290f);
        Assert.True(GfxStats.maxMs >= 300f);
        // The average must be at least (5 × 120 + 300) / 120 = 7.5 ms, and fps must equal 1000
        // divided by that average to 2 decimals.
        Assert.True(GfxStats.avgMs >= (5 * 120f + 300f) / 120f);
        Assert.Equal(1000f / GfxStats.avgMs, GfxStats.fps, 2);
        string json = Assert.Single(reports);
        using (JsonDocument doc = JsonDocument.Parse(json))
        {
            Assert.Equal("Classico", doc.RootElement.GetProperty("tier").GetString());
            // The value in the JSON may differ from the static by at most 0.06 ms.
            Assert.InRange(doc.RootElement.GetProperty("p95Ms").GetDouble() - GfxStats.p95Ms, -0.06, 0.06);
        }
        Assert.Contains(m_Log, l => l.Contains("gfx-perf] {\"tier\":\"Classico\""));

        // Map load: from the scene switch to 30 calm frames after it.
        SceneManager.LoadScene("mapa_teste");
        PlayerLoop.RunFrame();
        Thread.Sleep(300);
        // The 300 ms pause and 40 frames, more than the 30 calm frames, end the map-load timing,
        // so lastMapLoad must lie between 0.25 and 3 s.
        for (int i = 0; i < 40; i++) PlayerLoop.RunFrame();
        Assert.Equal("mapa_teste", GfxStats.lastMapName);
        Assert.InRange(GfxStats.lastMapLoad, 0.25f, 3f);
        Assert.Contains(m_Log, l => l.Contains("gfx] carga do mapa mapa_teste: "));
    }

    // ------------------------------------------------------------------ job 3: overlay and panel

    [Fact]
    public void Overlay_OnGuiRegistersButtonAndPanel_TextsComeFromGfxText()
    {
        GraphicsTier.Startup(null, null, true, false, null);
        GraphicsTier.DevTools = true;
        GfxOverlay overlay = GameObject.Find("MinoNoGfx").GetComponent<GfxOverlay>();
        PlayerLoop.RunFrame();

        OnGui(overlay);
        // The button is expected at 190 × 26 scaled by screen height over 720 (never below 1), at
        // 30 percent of the safe width and 2 scaled pixels below the top of the safe area; for a
        // 720-pixel screen with a full safe area that gives scale 1 and a centre 15 pixels from
        // the top.
        float scale = Mathf.Max(1f, Screen.height / 720f);
        Rect safe = Screen.safeArea;
        float w = 190 * scale, h = 26 * scale;
        float x = safe.x + safe.width * 0.30f, y = Screen.height - safe.yMax + 2 * scale + h / 2f;
        // HitTest takes y counted from the bottom, so the top-based y is flipped; the middle of
        // the safe area lies outside the button while the panel is closed.
        Assert.True(GfxOverlay.HitTest(x, Screen.height - y));
        Assert.False(GfxOverlay.HitTest(safe.x + safe.width / 2f, safe.height / 2f));

        GfxPanel.Toggle();
        Assert.True(GfxPanel.Visible);
        OnGui(overlay);
        // With the panel open, the same middle point now hits.
        Assert.True(GfxOverlay.HitTest(safe.x + safe.width / 2f, safe.height / 2f));
        GfxPanel.Toggle();
        Assert.False(GfxPanel.Visible);

        // Every key the overlay and the panel ask GfxText for has a text.
        string src = Path.Combine(RepoRoot(), "002_MinoNoRender", "src");
        // The keys are the lowercase quoted names in the first argument of each GfxText.T or
        // GfxText.F call in the overlay and panel sources, read from the repository.
        var keys = new SortedSet<string>();
        foreach (string file in new[] { "GfxOverlay.cs", "GfxPanel.cs" })
            foreach (string line in File.ReadAllLines(Path.Combine(src, file)))
                foreach (Match call in Regex.Matches(line, @"GfxText\.[TF]\(([^,)]*)"))
                    foreach (Match m in Regex.Matches(call.Groups[1].Value, "\"([a-z_]+)\""))
                        keys.Add(m.Groups[1].Value);
        // More than 30 keys shows the scan found the calls; a key without a text is one for which
        // T returns the key itself.
        Assert.True(keys.Count > 30);
        Assert.DoesNotContain(keys, k => GfxText.T(k) == k);
        // 5 × 1048576 bytes is written as 5 MB with a comma as the decimal mark.
        Assert.Equal("5,0 MB", GfxText.Size(5L * 1048576));
        Assert.Equal("Máximo", GfxText.LevelName("max"));
    }

    // ------------------------------------------------------------------ job 4: HD pack

    [Fact]
    public void HdDownload_FetchesIndexResumesChunkExtractsAndRecords()
    {
        // A random target keeps this test's folder under persistentDataPath apart from any other,
        // and m_HdRoot records it for Dispose.
        string target = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string root = m_HdRoot = Path.Combine(Application.persistentDataPath, "HdPack", target) + "/";
        // A 3000-byte bundle and a 15-byte info file, so the index line announces 3000 + 15 = 3015
        // bytes.
        byte[] bundle = Encoding.ASCII.GetBytes(new string('b', 3000));
        byte[] info = Encoding.ASCII.GetBytes("pacote de teste");
        using var server = new HdServer();
        // The c lines name the chunk files on the server (c0, c1) with size and MD5; the f lines
        // name the files to extract, each taken from offset 0 of a chunk for its full length.
        string manifest = "# lote t1\n"
            + "b|chars/rock.u3d|-|-|" + Md5(bundle) + "|" + bundle.Length + "\n"
            + "c|h0|c0|" + bundle.Length + "|" + Md5(bundle) + "\n"
            + "c|h1|c1|" + info.Length + "|" + Md5(info) + "\n"
            + "f|Bundles/chars/rock.u3d|h0|0|" + bundle.Length + "|" + Md5(bundle) + "\n"
            + "f|extra/info.txt|h1|0|" + info.Length + "|" + Md5(info) + "\n";
        string part = "/hd/" + target + "/hd/1/";
        // The index sits at "/hd/<target>/index.txt", while the manifest and chunks sit one level
        // deeper under "hd/1/".
        server.Files["/hd/" + target + "/index.txt"] = Encoding.ASCII.GetBytes("l|hd|1|" + (bundle.Length + info.Length) + "|2|2\n");
        server.Files[part + "hdpack.txt"] = Encoding.ASCII.GetBytes(manifest);
        server.Files[part + "c0"] = bundle;
        server.Files[part + "c1"] = info;
        // A chunk cut short by an earlier run, and a folder of a level nobody uses any more.
        Directory.CreateDirectory(root + "hd-1/.dl");
        // 1000 of c0's 3000 bytes already lie in the .dl folder, so the download must ask for the
        // rest with a Range of bytes=1000-.
        File.WriteAllBytes(root + "hd-1/.dl/c0.part", bundle.Take(1000).ToArray());
        Directory.CreateDirectory(root + "leve-3");
        // The pending level in PlayerPrefs is what makes Configure resume the download without a
        // Start call.
        PlayerPrefs.SetString(HdDownload.PendingKey, "hd");

        // The start finds the index and resumes the pending download by itself (local network).
        HdPack.Configure(new GameObject("host").AddComponent<RenderTestHost>(), server.Base + "hd/", target);
        Assert.True(HdPack.Remote);
        // Right after Configure, leve-3, a level the index does not list, is gone, while the
        // unfinished hd-1/.dl stays for resuming.
        Assert.False(Directory.Exists(root + "leve-3"));
        Assert.True(Directory.Exists(root + "hd-1/.dl"));
        // Download and extraction finish on other threads, so frames run until the phase is Done
        // or Error, for at most 20 s.
        Frames.Until(() => HdDownload.State == HdDownload.Phase.Done || HdDownload.State == HdDownload.Phase.Error, 20);

        Assert.Equal(HdDownload.Phase.Done, HdDownload.State);
        Assert.Equal(bundle, File.ReadAllBytes(root + "hd-1/Bundles/chars/rock.u3d"));
        Assert.Equal(info, File.ReadAllBytes(root + "hd-1/extra/info.txt"));
        Assert.False(Directory.Exists(root + "hd-1/.dl"));
        // Requests are logged as path|range: c0 was asked for from byte 1000 on, c1 without a
        // range.
        Assert.Contains(part + "c0|bytes=1000-", server.Requests);
        Assert.Contains(part + "c1|", server.Requests);
        Assert.Contains(m_Log, l => l.Contains("pedaco base/c0 retomado de 1000 bytes: HTTP 206"));
        // Afterwards the parts record reads base:1, the installed level is hd and the pending key
        // is gone.
        Assert.Equal("base:1", PlayerPrefs.GetString(HdDownload.PartsKeyPrefix + "hd"));
        Assert.Equal("hd", PlayerPrefs.GetString(HdDownload.LevelKey));
        Assert.False(PlayerPrefs.HasKey(HdDownload.PendingKey));
        // The first pack mounts at once, raises Classic to High and switches HD on.
        Assert.True(HdPack.Installed);
        Assert.Equal("hd", HdPack.Level);
        Assert.True(HdPack.LateMount);
        Assert.Equal(GfxTier.High, GraphicsTier.Current);
        Assert.True(HdVisual.Effective);
        // Drawing the panel with a pack installed is expected to run without throwing.
        GfxPanel.Show();
        OnGui(null);

        // Deleting the mounted pack forgets it; its folder goes at the next start.
        HdDownload.Delete();
        Assert.Equal("", HdDownload.InstalledLevel);
        Assert.False(PlayerPrefs.HasKey(HdDownload.PartsKeyPrefix + "hd"));
        Assert.False(HdVisual.On);
        Assert.True(Directory.Exists(root + "hd-1"));
    }

    [Fact]
    public void HdDownload_RefusesChunkWithWrongMd5()
    {
        string target = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string root = m_HdRoot = Path.Combine(Application.persistentDataPath, "HdPack", target) + "/";
        byte[] good = Encoding.ASCII.GetBytes(new string('g', 500));
        byte[] bad = Encoding.ASCII.GetBytes(new string('x', 500));
        using var server = new HdServer();
        string part = "/hd/" + target + "/hd/1/";
        // One level hd of 500 bytes in one chunk; the manifest asks for the MD5 of 500 'g' bytes
        // while the server hands out 500 'x' bytes.
        server.Files["/hd/" + target + "/index.txt"] = Encoding.ASCII.GetBytes("l|hd|1|500|1|1\n");
        server.Files[part + "hdpack.txt"] = Encoding.ASCII.GetBytes("b|x.u3d|-|-|" + Md5(good) + "|500\n"
            + "c|h0|c0|500|" + Md5(good) + "\nf|Bundles/x.u3d|h0|0|500|" + Md5(good) + "\n");
        server.Files[part + "c0"] = bad;

        HdPack.Configure(new GameObject("host").AddComponent<RenderTestHost>(), server.Base + "hd/", target);
        // No pending key here, so the test waits for the index and starts the download itself.
        Frames.Until(() => HdDownload.IndexOk, 20);
        HdDownload.Start("hd");
        Frames.Until(() => !HdDownload.Busy, 20);

        Assert.Equal(HdDownload.Phase.Error, HdDownload.State);
        Assert.Equal("falha no pedaco c0", HdDownload.Error);
        // Six requests for c0 reach the server before the download gives up with "falha no pedaco
        // c0".
        Assert.Equal(6, server.Requests.Count(r => r.StartsWith(part + "c0|")));
        // A failed chunk leaves no manifest, no bundle and no parts record on disk, and nothing
        // gets mounted.
        Assert.False(File.Exists(root + "hd-1/hdpack.txt"));
        Assert.False(File.Exists(root + "hd-1/Bundles/x.u3d"));
        Assert.Equal("", PlayerPrefs.GetString(HdDownload.PartsKeyPrefix + "hd", ""));
        Assert.False(HdPack.Installed);
    }

    [Fact]
    public void HdPack_MountsFolderSwapsTexturesAndResolves()
    {
        // The HD pixels are 256 bytes, an 8x8 RGBA texture; the original's 64 bytes, 4x4 RGBA, run
        // 200, 199 and down to 137.
        byte[] hdPixels = Periodic(256);
        byte[] origPixels = Enumerable.Range(0, 64).Select(i => (byte)(200 - i)).ToArray();
        string dir = HdFolder(hdPixels, origPixels);
        // The game's original bundle sits 50 bytes into a bigger file, as inside an APK.
        string apk = Path.Combine(m_Tmp, "base.apk");
        // Fifty leading bytes put the original UnityFS container at offset 50, which BaseFileOf
        // reports for chars/rock.u3d and no other bundle.
        File.WriteAllBytes(apk, new byte[50].Concat(UnityFs(origPixels)).ToArray());
        // Version 7 matches the last field of the bundle's b line in hdpack.txt; later the test
        // switches to 8 to make the pack skip the bundle.
        HdPack.BaseVersionOf = b => 7;
        HdPack.BaseFileOf = (string b, out string file, out long offset) => { file = apk; offset = 50; return b == "chars/rock.u3d"; };

        var orig = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "rock" };
        orig.LoadRawTextureData(origPixels);
        Material mat = SceneMaterial("pedra", orig);
        // A material the game built from the HD bundle itself (served by Resolve).
        var fromHd = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "rock" };
        // An 8x8 texture also named rock, as the game would get from the HD bundle; turning HD off
        // must give this material the original read from the base file.
        Material served = SceneMaterial("servido", fromHd);
        GraphicsTier.Set(GfxTier.High, false);

        // The folder goes in without its trailing slash, yet Resolve must return paths joined with
        // one.
        HdPack.Configure(new GameObject("host").AddComponent<RenderTestHost>(), dir.TrimEnd('/'));

        Assert.True(HdPack.Installed);
        Assert.Equal("ativo", HdPack.State);
        Assert.True(HdVisual.Effective);
        var hd = (Texture2D)mat.GetTexture("_MainTex");
        Assert.Equal(8, hd.width);
        Assert.Equal("rock", hd.name);
        Assert.Equal(hdPixels, Rgba(hd));
        // -0.3 and 1.9 are the MipBiasOn and s_Strength values ResetRenderStatics sets.
        Assert.Equal(-0.3f, hd.mipMapBias);
        Assert.NotNull(mat.GetTexture("_MhNormalMap"));
        Assert.True(mat.IsKeywordEnabled("_MH_HD"));
        Assert.Equal(1.9f, Shader.GetGlobalFloat("_MhHdNormalStrength"));
        Assert.Equal(dir + "Bundles/chars/rock.u3d", HdPack.Resolve("chars/rock.u3d"));
        Assert.Null(HdPack.Resolve("chars/outro.u3d"));

        // Off: the original comes back; the served HD texture gets its original read from the game's bundle.
        HdVisual.Set(false);
        Assert.Same(orig, mat.GetTexture("_MainTex"));
        Assert.False(mat.IsKeywordEnabled("_MH_HD"));
        var back = (Texture2D)served.GetTexture("_MainTex");
        Assert.Equal(4, back.width);
        Assert.Equal(origPixels, Rgba(back));
        Assert.Equal(0f, Shader.GetGlobalFloat("_MhHdNormalStrength"));
        Assert.Null(HdPack.Resolve("chars/rock.u3d"));
        // With HD off, Resolve returns null and NeedsReopen is set.
        Assert.True(HdPack.NeedsReopen);

        // A bundle the release changed is not served.
        HdVisual.Set(true);
        Assert.Same(hd, mat.GetTexture("_MainTex"));
        Assert.True(mat.IsKeywordEnabled("_MH_HD"));
        // A base version of 8 no longer matches the manifest's 7, so Resolve refuses the bundle
        // and counts one skipped bundle.
        HdPack.BaseVersionOf = b => 8;
        Assert.Null(HdPack.Resolve("chars/rock.u3d"));
        Assert.Equal(1, HdPack.BundlesSkipped);

        // Classic leaves the pack installed but inactive and puts the original texture back.
        GraphicsTier.Set(GfxTier.Classic, false);
        Assert.Equal("instalado, inativo no Classico", HdPack.State);
        Assert.Same(orig, mat.GetTexture("_MainTex"));
    }

    [Fact]
    public void CharPack_TexturesStayOutOfHd_ChoiceCountsFromNextOpening()
    {
        byte[] origPixels = new byte[64];
        string dir = HdFolder(Periodic(256), origPixels);
        string chars = Path.Combine(m_Tmp, "chars");
        Directory.CreateDirectory(chars);
        // charpack.txt names two classes in c lines and claims the texture rock@4x4 in a t line,
        // the same 4x4 "rock" the HD pack would replace.
        File.WriteAllText(Path.Combine(chars, "charpack.txt"), "c|Guerreiro\nc|Maga\nt|rock@4x4\n");
        // GfxBoot.Start reads these three: High is forced so HD can be on, and both packs come
        // from these folders.
        Env("MINONO_GFXFORCE", "high");
        Env("MINONO_CHARPACK", chars);
        Env("MINONO_HDPACK", dir);
        var orig = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "rock" };
        Material mat = SceneMaterial("pedra", orig);

        GfxBoot.Start(new GameObject("boot").AddComponent<RenderTestHost>(), new BootConfig());

        Assert.True(CharPack.Configured);
        Assert.Equal("Guerreiro, Maga", CharPack.Classes);
        Assert.True(HdPack.Installed);
        Assert.True(HdVisual.Effective);
        // Though HD is on, the material keeps its original texture because the char pack owns
        // rock@4x4.
        Assert.Same(orig, mat.GetTexture("_MainTex"));

        // Turning the char pack off saves 0 and only asks for a reopen; it still owns the texture
        // in this run.
        CharPack.Set(false);
        Assert.True(CharPack.NeedsReopen);
        Assert.Equal(0, PlayerPrefs.GetInt(CharPack.PrefsKey, -1));
        Assert.True(CharPack.OwnsTexture("rock@4x4"));
    }

    // ------------------------------------------------------------------ job 5: shader swap

    [Fact]
    public void ShaderSwap_FindAndFixMaterialPerPolicy()
    {
        // A legacy shader with its port, plus the three shaders the table names for hidden,
        // unported opaque and unported transparent materials.
        Dictionary<string, Shader> sh = BundleShaders("Legacy_Diffuse", "Port_Diffuse", "Port_None", "Port_Unlit", "Port_UnlitT");
        var table = ScriptableObject.CreateInstance<ShaderSwapTable>();
        table.entries = new[] { new ShaderSwapTable.Entry { originalName = "Legacy_Diffuse", replacement = sh["Port_Diffuse"], kind = "port" } };
        table.notRendered = sh["Port_None"];
        table.unportedOpaque = sh["Port_Unlit"];
        table.unportedTransparent = sh["Port_UnlitT"];
        ShaderSwap.Init(table);
        ShaderSwap.ResetStats();

        // Find returns the port for a mapped name, Shader.Find's result for an unmapped one, and
        // null when neither exists.
        Assert.Same(sh["Port_Diffuse"], ShaderSwap.Find("Legacy_Diffuse"));
        Assert.Same(Shader.Find("UI/Default"), ShaderSwap.Find("UI/Default"));
        Assert.Null(ShaderSwap.Find("Nao/Existe"));

        // Queue 3000 and the emission keyword must survive the swap; a second FixMaterial finds
        // the shader already ported and returns false.
        var m = new Material(sh["Legacy_Diffuse"]) { renderQueue = 3000 };
        m.EnableKeyword("_EMISSION");
        Assert.True(ShaderSwap.FixMaterial(m));
        Assert.Same(sh["Port_Diffuse"], m.shader);
        Assert.True(m.IsKeywordEnabled("_EMISSION"));
        Assert.Equal(3000, m.renderQueue);
        Assert.False(ShaderSwap.FixMaterial(m));

        // A material whose shader did not load: Keep leaves it, Fallback picks by queue, Hide hides it.
        Material Lost(int queue) { var x = new Material(sh["Legacy_Diffuse"]); x.shader = null; x.renderQueue = queue; return x; }
        // Lost gives a material with a null shader and the chosen render queue; Unported is a
        // static policy each case sets before its call, put back to Keep at the end.
        ShaderSwap.Unported = UnportedPolicy.Keep;
        Material keep = Lost(2000);
        Assert.False(ShaderSwap.FixMaterial(keep));
        Assert.Null(keep.shader);
        ShaderSwap.Unported = UnportedPolicy.Fallback;
        // Under Fallback, queue 2000 gets the opaque replacement and 3000 the transparent one.
        Material opaque = Lost(2000), transparent = Lost(3000);
        Assert.True(ShaderSwap.FixMaterial(opaque));
        Assert.True(ShaderSwap.FixMaterial(transparent));
        Assert.Same(sh["Port_Unlit"], opaque.shader);
        Assert.Same(sh["Port_UnlitT"], transparent.shader);
        ShaderSwap.Unported = UnportedPolicy.Hide;
        Material hidden = Lost(2000);
        Assert.True(ShaderSwap.FixMaterial(hidden));
        Assert.Same(sh["Port_None"], hidden.shader);
        ShaderSwap.Unported = UnportedPolicy.Keep;

        // Tally of the calls above: one swap, one already ported, four materials without a shader
        // (keep, opaque, transparent, hidden), three of which got a replacement.
        using (JsonDocument doc = JsonDocument.Parse(ShaderSwap.Stats.ToJson()))
        {
            JsonElement r = doc.RootElement;
            Assert.Equal(1, r.GetProperty("swapped").GetInt32());
            Assert.Equal(1, r.GetProperty("alreadyPorted").GetInt32());
            Assert.Equal(4, r.GetProperty("missingShader").GetInt32());
            Assert.Equal(3, r.GetProperty("fallbackApplied").GetInt32());
            Assert.Equal(1, r.GetProperty("swappedByName").GetProperty("Legacy_Diffuse").GetInt32());
        }

        // A prefab the game loads goes through UiRender.FixHierarchy, as the boot's onAssetLoaded does.
        var go = new GameObject("prefab");
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(sh["Legacy_Diffuse"]);
        // FixHierarchy returns 1 for the one material it swapped on the prefab's renderer.
        Assert.Equal(1, UiRender.FixHierarchy(go));
        Assert.Same(sh["Port_Diffuse"], go.GetComponent<MeshRenderer>().sharedMaterial.shader);
    }

    [Fact]
    public void ShaderSwap_LoadsTheTableFromResources()
    {
        // With no table passed, Init looks for it in Resources; the log must hold no "nao
        // encontrada" line.
        ShaderSwap.Init(null);
        Assert.True(ShaderSwap.IsInitialized);
        Assert.DoesNotContain(m_Log, l => l.Contains("nao encontrada"));
    }

    [Fact]
    public void ShaderSwap_FindThroughTheBootsLuaProxy()
    {
        // Register maps one name; the boot's private InstallShaderFindHook is called by reflection
        // on a fresh LuaEnv, so Shader.Find from Lua goes through ShaderSwap: the mapped name
        // gives the port, an unmapped one the normal shader.
        Dictionary<string, Shader> sh = BundleShaders("Legacy_Spec", "Port_Spec");
        ShaderSwap.Register("Legacy_Spec", sh["Port_Spec"]);
        using var env = new XLua.LuaEnv();
        typeof(MinoNoBoot).GetMethod("InstallShaderFindHook", SF).Invoke(null, new object[] { env });
        object[] r = env.DoString("return CS.UnityEngine.Shader.Find('Legacy_Spec').name, CS.UnityEngine.Shader.Find('UI/Default').name");
        Assert.Equal("Port_Spec", r[0]);
        Assert.Equal("UI/Default", r[1]);
    }

    [Fact]
    public void UiRender_DescribeSmallCanvasAndFixFonts()
    {
        // A small overlay canvas with a Text that has no font and an Image that has no sprite, the
        // two gaps Describe counts.
        var root = new GameObject("Tela", typeof(RectTransform));
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var title = new GameObject("Titulo", typeof(RectTransform));
        title.transform.SetParent(root.transform, false);
        Text text = title.AddComponent<Text>();
        text.text = "Olá \"mundo\"";
        text.fontSize = 20;
        var icon = new GameObject("Icone", typeof(RectTransform));
        icon.transform.SetParent(root.transform, false);
        icon.AddComponent<Image>();
        int fixedBefore = UiRender.fontsFixed;

        // Paths are relative to the root, so the canvas on the root itself has path ""; the quotes
        // in the text must survive the JSON.
        using (JsonDocument doc = JsonDocument.Parse(UiRender.Describe(root)))
        {
            JsonElement r = doc.RootElement;
            Assert.Equal("Tela", r.GetProperty("name").GetString());
            Assert.Equal(2, r.GetProperty("graphics").GetInt32());
            Assert.Equal(1, r.GetProperty("byType").GetProperty("Text").GetInt32());
            Assert.Equal(1, r.GetProperty("byType").GetProperty("Image").GetInt32());
            Assert.Equal(1, r.GetProperty("nullFont").GetInt32());
            Assert.Equal(1, r.GetProperty("nullSpriteActive").GetInt32());
            JsonElement c = Assert.Single(r.GetProperty("canvases").EnumerateArray());
            Assert.Equal("", c.GetProperty("path").GetString());
            Assert.Equal("ScreenSpaceOverlay", c.GetProperty("mode").GetString());
            JsonElement t = Assert.Single(r.GetProperty("texts").EnumerateArray());
            Assert.Equal("Titulo", t.GetProperty("path").GetString());
            Assert.Equal("Olá \"mundo\"", t.GetProperty("text").GetString());
            Assert.Equal(20, t.GetProperty("size").GetInt32());
        }

        // FixHierarchy returns 1 for the one font it set; afterwards Describe reports no null
        // font.
        Assert.Equal(1, UiRender.FixHierarchy(root));
        Assert.NotNull(text.font);
        Assert.Equal(fixedBefore + 1, UiRender.fontsFixed);
        Assert.Contains("\"nullFont\":0", UiRender.Describe(root));
    }

    // ------------------------------------------------------------------ job 6: shader probe

    [Fact]
    public void ShaderProbe_ReportsShadersAndQuits()
    {
        // FromBundles is static and shared, so the two names are removed in finally, and the
        // policy reset, whatever the asserts do.
        OriginalShaderNames.FromBundles.Add("UI/Default");
        OriginalShaderNames.FromBundles.Add("Nada/SemPort");
        try
        {
            // The probe writes its report into shotDir, requests quit with code 0 and takes its
            // unported policy from the config ("hide").
            ShaderProbe.Run(new BootConfig { shotDir = m_Tmp, unported = "hide" });
            Assert.True(PlayerLoop.quitRequested);
            Assert.Equal(0, PlayerLoop.exitCode);
            Assert.Equal(UnportedPolicy.Hide, ShaderSwap.Unported);
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(m_Tmp, ShaderProbe.FileName)));
            JsonElement r = doc.RootElement;
            // UI/Default is found as a player shader and Nada/SemPort has no replacement; the test
            // expects the latter listed first.
            Assert.Equal(2, r.GetProperty("total").GetInt32());
            Assert.Equal(1, r.GetProperty("player").GetInt32());
            Assert.Equal(1, r.GetProperty("none").GetInt32());
            JsonElement[] shaders = r.GetProperty("shaders").EnumerateArray().ToArray();
            Assert.Equal("Nada/SemPort", shaders[0].GetProperty("name").GetString());
            Assert.Equal("nenhum", shaders[0].GetProperty("swap").GetString());
            Assert.Equal("player", shaders[1].GetProperty("swap").GetString());
            Assert.Contains(m_Log, l => l.StartsWith("[minono shader] sonda: 2 shaders dos bundles"));
        }
        finally
        {
            ShaderSwap.Unported = UnportedPolicy.Keep;
            OriginalShaderNames.FromBundles.Remove("UI/Default");
            OriginalShaderNames.FromBundles.Remove("Nada/SemPort");
        }
    }

    // ------------------------------------------------------------------ job 4: HD pack, another level's record

    [Fact]
    public void HdDownload_LevelWhoseFoldersCleanupDeletedIsDownloadedAgain()
    {
        string target = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string root = m_HdRoot = Path.Combine(Application.persistentDataPath, "HdPack", target) + "/";
        byte[] bundle = Encoding.ASCII.GetBytes(new string('h', 400));
        using var server = new HdServer();
        string part = "/hd/" + target + "/hd/1/";
        // The index lists both hd and max, each 400 bytes in one chunk.
        server.Files["/hd/" + target + "/index.txt"] = Encoding.ASCII.GetBytes("l|hd|1|400|1|1\nl|max|1|400|1|1\n");
        server.Files[part + "hdpack.txt"] = Encoding.ASCII.GetBytes("c|h0|c0|400|" + Md5(bundle) + "\nf|Bundles/x.u3d|h0|0|400|" + Md5(bundle) + "\n");
        server.Files[part + "c0"] = bundle;
        // "max" is installed; "hd" was downloaded before and is still recorded.
        foreach (string level in new[] { "hd", "max" })
        {
            // Each level folder holds only an empty hdpack.txt.
            Directory.CreateDirectory(root + level + "-1");
            File.WriteAllText(root + level + "-1/hdpack.txt", "");
            PlayerPrefs.SetString(HdDownload.PartsKeyPrefix + level, "base:1");
        }
        PlayerPrefs.SetString(HdDownload.LevelKey, "max");

        HdPack.Configure(new GameObject("host").AddComponent<RenderTestHost>(), server.Base + "hd/", target);
        // Configure's folder cleanup removes hd-1, the level that is not installed, while its
        // parts record stays; the download below must fetch it again rather than trust that
        // record.
        Assert.False(Directory.Exists(root + "hd-1"));
        Frames.Until(() => HdDownload.IndexOk, 20);
        HdDownload.Start("hd");
        Frames.Until(() => !HdDownload.Busy, 20);

        // The download ends Done with hd as the installed level and its bundle back on disk.
        Assert.Equal(HdDownload.Phase.Done, HdDownload.State);
        Assert.Equal("hd", HdDownload.InstalledLevel);
        Assert.Equal(bundle, File.ReadAllBytes(root + "hd-1/Bundles/x.u3d"));
    }

    // ------------------------------------------------------------------ helpers

    // A fresh player loop (as after a restart of the program); the log is listened to again.
    void NewRun()
    {
        // Resets the loop and adds a handler that appends each message to m_Log under a lock on
        // it.
        PlayerLoop.Reset();
        Application.logMessageReceived += (c, s, t) => { lock (m_Log) m_Log.Add(c); };
    }

    /// <summary>
    /// Recording the key first lets Dispose remove the variable after the test.
    /// </summary>
    void Env(string key, string value)
    {
        m_Env.Add(key);
        Environment.SetEnvironmentVariable(key, value);
    }


    static void RenderPipelineFrame()
    {
        // RenderFrame is not public, so reflection calls it; the camera settings of the current
        // tier are expected to be applied during it.
        typeof(RenderPipelineManager).GetMethod("RenderFrame", SF).Invoke(null, null);
    }

    static void OnGui(GfxOverlay overlay)
    {
        // With no overlay given, the one on MinoNoGfx is used, or a new one is made; MenuEnabled
        // and a Layout event are set before the private OnGUI runs.
        if (overlay == null) overlay = GameObject.Find("MinoNoGfx")?.GetComponent<GfxOverlay>() ?? new GameObject("ov").AddComponent<GfxOverlay>();
        GraphicsTier.MenuEnabled = true;
        Event.current.type = EventType.Layout;
        typeof(GfxOverlay).GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(overlay, null);
    }

    // A folder pack: one HD bundle with texture "rock" 8x8 (for the original 4x4), its normal map and hdpack.txt.
    string HdFolder(byte[] hdPixels, byte[] origPixels)
    {
        // Layout under m_Tmp/hdpasta/: Bundles/chars/rock.u3d, normals/rock.mhn and hdpack.txt.
        string dir = Path.Combine(m_Tmp, "hdpasta") + "/";
        Directory.CreateDirectory(dir + "Bundles/chars");
        Directory.CreateDirectory(dir + "normals");
        // The HD bundle: 100 bytes of something else, then the HD texture split over a plain and an LZ4 block.
        byte[] hdStream = Enumerable.Repeat((byte)7, 100).Concat(hdPixels).ToArray();
        // Split at 128, the stored first block holds the 100 filler bytes and the first 28 pixel
        // bytes, and the LZ4 block the other 228, which still repeat every 16 bytes as Lz4 needs.
        File.WriteAllBytes(dir + "Bundles/chars/rock.u3d", UnityFs(hdStream.Take(128).ToArray(), hdStream.Skip(128).ToArray()));
        // Normal file: "MHN1", six int32 in machine byte order from byte 4 (24 bytes, so the
        // header ends at 28), then 64 bytes of data; 92 bytes in all, the last number of the n
        // line.
        byte[] normal = new byte[28 + 64];
        Encoding.ASCII.GetBytes("MHN1").CopyTo(normal, 0);
        new[] { 0, 8, 8, 1, 1, (int)TextureFormat.ASTC_4x4 }.Select(BitConverter.GetBytes).SelectMany(b => b).ToArray().CopyTo(normal, 4);
        File.WriteAllBytes(dir + "normals/rock.mhn", normal);
        // In the x line, 100 and 256 match where the HD pixels sit in the HD bundle's stream, and
        // 0, 64 and the MD5 match the original's pixels at the start of its own bundle.
        File.WriteAllText(dir + "hdpack.txt", "# lote pasta1\n"
            + "b|chars/rock.u3d|-|-|0|1000|7\n"
            + "t|rock@8x8|2\n"
            + "n|rock@8x8|normals/rock.mhn|2d|8|8|1|1|48|1|92\n"
            + "x|rock@8x8|rock@4x4|chars/rock.u3d|2d|1|100|256|4|8|8|1|0|64|4|4|4|1|" + Md5(origPixels) + "\n");
        return dir;
    }

    static Material SceneMaterial(string name, Texture main)
    {
        // _MhNormalMap starts empty so the HD test can see the pack fill it; the renderer puts the
        // material into the scene for the texture swap to reach.
        var m = new Material(Shader.Find("Sprites/Default")) { name = name };
        m.SetTexture("_MainTex", main);
        m.SetTexture("_MhNormalMap", null);
        new GameObject(name).AddComponent<MeshRenderer>().sharedMaterial = m;
        return m;
    }

    Dictionary<string, Shader> BundleShaders(params string[] names)
    {
        // Each name becomes a zip entry "<name>.shader"; LoadAllAssets is expected to return one
        // shader per entry, keyed here by its name.
        string path = Path.Combine(m_Tmp, "shaders-" + Guid.NewGuid().ToString("N") + ".u3d");
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string n in names) using (var w = new StreamWriter(zip.CreateEntry(n + ".shader").Open())) w.Write(n);
        AssetBundle ab = AssetBundle.LoadFromFile(path);
        return ab.LoadAllAssets<Shader>().ToDictionary(s => s.name);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time; two levels up from
    /// tests/RenderTests.cs is the repository root.
    /// </summary>
    static string RepoRoot([System.Runtime.CompilerServices.CallerFilePath] string self = null)
    {
        return Path.GetDirectoryName(Path.GetDirectoryName(self));
    }

    /// <summary>
    /// Flattens the pixels to r, g, b, a bytes so they compare directly with the raw arrays the
    /// textures were built from.
    /// </summary>
    static byte[] Rgba(Texture2D t) => t.GetPixels().Select(c => (Color32)c).SelectMany(c => new[] { c.r, c.g, c.b, c.a }).ToArray();

    /// <summary>
    /// Lowercase hex MD5, the form the manifests carry.
    /// </summary>
    static string Md5(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Value (i mod 16) × 13, so it repeats every 16 bytes: 0, 13, up to 195, then 0 again; index
    /// 17 gives 13.
    /// </summary>
    static byte[] Periodic(int n) => Enumerable.Range(0, n).Select(i => (byte)(i % 16 * 13)).ToArray();

    // LZ4 block of data with period 16: 16 literals, one overlapping match, 8 closing literals.
    static byte[] Lz4(byte[] data)
    {
        var o = new List<byte>();
        // For 228 bytes: match = 228 − 16 − 8 = 204, ext = 204 − 4 − 15 = 185. Token 0xFF plus
        // extra length 1 gives 16 literals, offset 16 copies from 16 back (overlapping), match
        // length 4 + 15 + 185 = 204, and token 0x80 closes with 8 literals: 16 + 204 + 8 = 228.
        // Data under 43 bytes would make ext negative.
        int match = data.Length - 16 - 8, ext = match - 4 - 15;
        o.Add(0xFF);
        o.Add(1);
        o.AddRange(data.Take(16));
        o.Add(16); o.Add(0);
        // Extra match length beyond 254 goes out as 255-bytes followed by the remainder.
        for (; ext >= 255; ext -= 255) o.Add(255);
        o.Add((byte)ext);
        o.Add(0x80);
        o.AddRange(data.Skip(data.Length - 8));
        return o.ToArray();
    }

    // UnityFS container (version 6, block table after the header); the first block is stored, the others LZ4.
    static byte[] UnityFs(params byte[][] blocks)
    {
        var data = new MemoryStream();
        var table = new MemoryStream();
        // Block info: a 16-byte hash left zero, the block count, per block its two sizes and
        // 2-byte flags (0 stored, 2 LZ4), then a node count of 0.
        table.Write(new byte[16]);
        BeI32(table, blocks.Length);
        for (int i = 0; i < blocks.Length; i++)
        {
            byte[] c = i == 0 ? blocks[i] : Lz4(blocks[i]);
            BeI32(table, blocks[i].Length);
            BeI32(table, c.Length);
            table.WriteByte(0);
            table.WriteByte((byte)(i == 0 ? 0 : 2));
            data.Write(c);
        }
        BeI32(table, 0);
        var f = new MemoryStream();
        f.Write(Encoding.ASCII.GetBytes("UnityFS\0"));
        BeI32(f, 6);
        f.Write(Encoding.ASCII.GetBytes("5.x.x\0" + "2019.4.0f1\0"));
        // Before the size field the header has 8 + 4 + 6 + 11 = 29 bytes; 8 more hold the 64-bit
        // size and 12 the two block-info sizes and the flags, and block info and data follow.
        long total = f.Length + 8 + 12 + table.Length + data.Length;
        BeI32(f, (int)(total >> 32));
        BeI32(f, (int)total);
        // Compressed and uncompressed block-info sizes are equal because it is stored as is; flags
        // 0 keep it right after the header.
        BeI32(f, (int)table.Length);
        BeI32(f, (int)table.Length);
        BeI32(f, 0);
        table.WriteTo(f);
        data.WriteTo(f);
        return f.ToArray();
    }

    /// <summary>
    /// Big-endian int32, the byte order of the UnityFS header and block info.
    /// </summary>
    static void BeI32(Stream s, int v)
    {
        s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
    }

    // ---- static state of the render part: each test starts as a fresh process would

    static void ResetTier()
    {
        // Unhook, a private method, runs before the fields are cleared; Settings goes back to
        // Classic and the log goes through Debug.Log as "[tag] msg", which m_Log picks up.
        typeof(GraphicsTier).GetMethod("Unhook", SF).Invoke(null, null);
        ResetStatics(typeof(GraphicsTier));
        Set(typeof(GraphicsTier), "Settings", GfxTierSettings.For(GfxTier.Classic));
        GraphicsTier.Log = (tag, msg) => Debug.Log("[" + tag + "] " + msg);
    }

    static void ResetRenderStatics()
    {
        ResetTier();
        ResetStatics(typeof(GfxStats));
        // After zeroing, fields whose starting value is not their type's default are set back: -1
        // for sizes and times, "" or the starting state for strings, and the 1.9 strength and -0.3
        // mip bias the HD test checks.
        Set(typeof(GfxStats), "pssMb", -1L);
        Set(typeof(GfxStats), "lastMapLoad", -1f);
        Set(typeof(GfxStats), "lastMapName", "");
        Set(typeof(GfxStats), "s_LoadStart", -1f);
        ResetStatics(typeof(HdPack));
        HdPack.Log = (tag, msg) => Debug.Log("[" + tag + "] " + msg);
        Set(typeof(HdPack), "Level", "");
        Set(typeof(HdPack), "State", "desligado");
        Set(typeof(HdPack), "s_Lot", "");
        Set(typeof(HdPack), "InstallSeconds", -1f);
        Set(typeof(HdPack), "s_Strength", 1.9f);
        Set(typeof(HdPack), "s_Spec", 1f);
        Set(typeof(HdPack), "MipBiasOn", -0.3f);
        ResetStatics(typeof(HdDownload));
        foreach (string p in new[] { "Working", "WorkingPart", "Error", "InstalledLevel" }) Set(typeof(HdDownload), p, "");
        Set(typeof(HdDownload), "FreeBytes", -1L);
        ResetStatics(typeof(HdVisual));
        Set(typeof(HdVisual), "s_GameScale", 1f);
        ResetStatics(typeof(CharPack));
        Set(typeof(CharPack), "Classes", "");
        ResetStatics(typeof(GfxPanel));
        // AfterSwap is reset directly; ShaderSwap's other statics are not cleared by ResetStatics
        // here.
        ShaderSwap.AfterSwap = null;
    }

    // Non-readonly fields go back to their type's default and readonly collections are emptied.
    static void ResetStatics(Type t)
    {
        // Constants are skipped; readonly fields keep their object, so dictionaries, resizable
        // lists and anything with a public parameterless Clear are emptied instead, and arrays are
        // left alone; other fields get 0, false or null.
        foreach (FieldInfo f in t.GetFields(SF))
        {
            if (f.IsLiteral) continue;
            object v = f.GetValue(null);
            if (f.IsInitOnly)
            {
                if (v is IDictionary d) d.Clear();
                else if (v is IList l && !l.IsFixedSize) l.Clear();
                else v?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(v, null);
            }
            else f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }
    }

    static void Set(Type t, string name, object value)
    {
        // A field is tried first, then a property, since some names reset here are properties with
        // setters.
        FieldInfo f = t.GetField(name, SF);
        if (f != null) f.SetValue(null, value);
        else t.GetProperty(name, SF).SetValue(null, value);
    }

    // Local HTTP server on 127.0.0.1 that serves byte ranges (206) and logs "path|range" per request.
    sealed class HdServer : IDisposable
    {
        readonly HttpListener m_Listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        readonly List<string> m_Requests = new List<string>();
        public readonly string Base;

        public HdServer()
        {
            // Port 0 lets the system pick a free port, which the HttpListener then takes.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = "http://127.0.0.1:" + port + "/";
            m_Listener.Prefixes.Add(Base);
            m_Listener.Start();
            Task.Run(Loop);
        }

        /// <summary>
        /// Returns a copy made under the lock, so a test can enumerate it while the loop keeps
        /// adding.
        /// </summary>
        public List<string> Requests { get { lock (m_Requests) return new List<string>(m_Requests); } }

        async Task Loop()
        {
            // GetContextAsync throws once the listener stops, which ends the loop.
            while (m_Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await m_Listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = ctx.Request.Url.AbsolutePath, range = ctx.Request.Headers["Range"] ?? "";
                lock (m_Requests) m_Requests.Add(path + "|" + range);
                byte[] body;
                lock (Files) Files.TryGetValue(path, out body);
                // Only "bytes=N-" ranges are read: "bytes=1000-" on the 3000-byte c0 gives 206,
                // "bytes 1000-2999/3000" and 2000 bytes, while no range sends the whole body with
                // the default 200; any error while answering is ignored so the loop keeps serving.
                try
                {
                    if (body == null) { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
                    long from = range.StartsWith("bytes=") ? long.Parse(range.Substring(6).TrimEnd('-')) : 0;
                    if (from > 0)
                    {
                        ctx.Response.StatusCode = 206;
                        ctx.Response.Headers["Content-Range"] = "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length;
                    }
                    ctx.Response.ContentLength64 = body.Length - from;
                    ctx.Response.OutputStream.Write(body, (int)from, (int)(body.Length - from));
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose() { m_Listener.Stop(); m_Listener.Close(); }
    }
}
