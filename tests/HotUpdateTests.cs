/*
 * Tests drive the resource hot update and the bundle download queue against a local edge server.
 * The constructor resets every static the framework keeps, builds a fresh temp directory with
 * StreamingAssets, persistent and edge-root folders, and starts the edge; Dispose clears the
 * statics again and deletes the directory. Helpers fill the edge root with version lists, bundle
 * lists and zipped bundles. Lab tests reach the edge through LabHost.Map, while the others point a
 * ConfigResPlatform at the edge's /__host/ path. Each test pumps frames until a HotUpdateManager
 * message or download request ends, then checks the paths the edge was asked for and the files
 * under persistent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Edge;
using Framework;
using MinoNo.Boot;
using MinoNo.Engine;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Hot update and resumable downloads (issue 6) against the edge stand-in: the lab's res URL
    /// https://game.example/res/win64/ reaches the edge through LabHost.Map, as in lab mode.
    /// </summary>
    public class HotUpdateTests : IDisposable
    {
        /// <summary>
        /// The edge keeps this host's files under its root in a folder of this name, and requests
        /// for it arrive as /__host/game.example/..., which is the prefix the tests strip or build.
        /// </summary>
        const string Host = "game.example";
        const string ConfigDir = "gameConfigs/android/wuxianjindan_1201";
        /// <summary>
        /// Ends in a slash so ServerFile and the URLs can append "130/Bundles/..." directly.
        /// </summary>
        const string ResDir = "res/win64/";

        readonly string m_Dir;
        readonly string m_Streaming;
        readonly string m_Persistent;
        readonly EdgeServer m_Edge;
        readonly MonoBehaviour m_Host;

        public HotUpdateTests()
        {
            // Static state must be cleared before the paths and seams below are set, or values
            // from the previous test would linger.
            PlayerLoop.Reset();
            // Each listed type must keep a private static ResetForTests; if one is missing,
            // GetMethod returns null and the constructor throws.
            foreach (var t in new[] { typeof(StreamingAssetsFile), typeof(PersistantDataFile), typeof(AssetMananger), typeof(ResourceManager),
                typeof(ResourceAsset), typeof(BundlesFile), typeof(HotUpdatePorcessMgr), typeof(DownLoadProcess), typeof(ApkBundleIndex) })
                t.GetMethod("ResetForTests", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            BundleManager.Clear();
            FrameworkSeams.Reset();
            FrameworkSeams.instatiateManager = new UnityInstatiateManager();
            FrameworkSeams.localHotUpdateDir = null;
            FrameworkSeams.urlMap = null;
            // Cleared before and after each test because the package tests check whether package 2
            // is marked as downloaded.
            PlayerPrefs.DeleteKey("HotUpdate_PackageDownloaded_2");

            // Every test gets its own directory, so files from one test never reach another.
            m_Dir = PlayerProcess.NewDir("hotupdate");
            m_Streaming = Path.Combine(m_Dir, "StreamingAssets");
            m_Persistent = Path.Combine(m_Dir, "persistent");
            Directory.CreateDirectory(m_Persistent);
            EngineHost.paths = PlatformPaths.Desktop(m_Streaming, m_Persistent);
            FrameworkSeams.streamingAssetsUrl = "file://" + m_Streaming;
            // The edge root sits inside the test directory, so Dispose removes the served files
            // too.
            m_Edge = EdgeServer.Start(Directory.CreateDirectory(Path.Combine(m_Dir, "edge")).FullName);

            // The host component runs coroutines for EngineHost; DontDestroyOnLoad keeps it alive
            // across scene loads.
            m_Host = new GameObject("host").AddComponent<ResourceTests.Host>();
            UnityEngine.Object.DontDestroyOnLoad(m_Host.gameObject);
            EngineHost.coroutines = (ICoroutineRunner)m_Host;
            Main.host = new HeadlessMainBehaviourHost();
            Main.instance = new Main();
        }

        /// <summary>
        /// Statics are cleared first, then the edge is stopped, then the directory is removed; an
        /// IOException on delete is ignored so a file still held open does not fail the test.
        /// </summary>
        public void Dispose()
        {
            MainShim.resource = null;
            MainShim.lua = null;
            MuInterfacePC.host = null;
            FrameworkSeams.Reset();
            FrameworkSeams.urlMap = null;
            FrameworkSeams.streamingAssetsUrl = null;
            PlayerPrefs.DeleteKey("HotUpdate_PackageDownloaded_2");
            PlayerLoop.Reset();
            m_Edge.Dispose();
            try { Directory.Delete(m_Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Builds a zip in memory with one UTF-8 text entry per pair. The archive is opened with
        /// leaveOpen so the stream survives its disposal, and ToArray comes after the using block
        /// because the archive writes its central directory only when disposed.
        /// </summary>
        static byte[] Zip(IDictionary<string, string> entries)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var kv in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(kv.Key).Open()))
                        w.Write(kv.Value);
            return ms.ToArray();
        }

        /// <summary>
        /// Creates the missing parent folders first, so callers can write deep paths like
        /// Bundles/ui/icons.u3d in one call.
        /// </summary>
        static void Write(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        static void Write(string path, string text) { Write(path, Encoding.UTF8.GetBytes(text)); }

        /// <summary>
        /// For example, ServerFile("130/bundles.txt") is &lt;edge
        /// root&gt;/game.example/res/win64/130/bundles.txt.
        /// </summary>
        string ServerFile(string path) { return Path.Combine(m_Edge.root, Host, ResDir + path); }

        // Edge paths requested so far, in order.
        List<string> Seen()
        {
            // Each recorded line looks like "GET /path bytes=1000- ...", so the second
            // space-separated field is the path. The list is locked because the edge adds to it
            // while it serves requests.
            lock (m_Edge.seen) return m_Edge.seen.Select(l => l.Split(' ')[1]).ToList();
        }

        /// <summary>
        /// The script logs its version and starts the hot update with a callback that logs each
        /// message, which is where the "[test] lua v1" and "[test] msg ..." lines the lab test
        /// searches for come from.
        /// </summary>
        static string MainLua(string version)
        {
            return "local log = CS.MinoNo.Boot.BootLog.Write\nMain = {}\nlog('test', 'lua " + version + "')\n"
                + "CS.Framework.ResourceManager.HotUpdate(function(m) log('test', 'msg ' .. tostring(m)) end)\n";
        }

        // The update server at 1.1.130.0 (the lab installs 1.1.129.0): lua.u3d and the manifest are new,
        // data.u3d (if given) is unchanged. Returns the server's bundle list.
        string Server(byte[] lua, byte[] data)
        {
            // The account and password here match the "tester" and account.pw written by LabDir.
            Write(Path.Combine(m_Edge.root, "accounts.txt"), "tester secret\n");
            Write(Path.Combine(m_Edge.root, Host, ConfigDir, "Version.json"), "{}");
            // The -1 entry is the fallback for any version type, as the ServerVersions test shows.
            Write(Path.Combine(m_Edge.root, Host, ConfigDir, "ServerVersions.txt"), "-1:1.1.130.0\r\n");
            // The manifest lists both bundles, so data.u3d stays known even though only lua.u3d is
            // downloaded.
            byte[] manifest = Zip(new Dictionary<string, string> { ["assetbundlemanifest"] = "lua.u3d:\ndata.u3d:\n" });
            Write(ServerFile("130/Bundles/lua.u3d"), lua);
            Write(ServerFile("130/Bundles/Bundles.v130"), manifest);
            // Each line is name:version:size:package. Only the entries at 130 differ from the
            // installed 129 list, so lua.u3d and Bundles.v130 are downloaded and data.u3d, at 129,
            // is not.
            string list = "lua.u3d:130:" + lua.Length + ":0\nBundles.v130:130:" + manifest.Length + ":1\n"
                + (data != null ? "data.u3d:129:" + data.Length + ":0\n" : "");
            Write(ServerFile("130/bundles.txt"), list);
            return list;
        }

        /// <summary>
        /// lab.json points edge_host and edge_port at the running edge, and the password is kept in
        /// a separate file named by password_file.
        /// </summary>
        string LabDir()
        {
            string lab = Directory.CreateDirectory(Path.Combine(m_Dir, "lab")).FullName;
            File.WriteAllText(Path.Combine(lab, "account.pw"), "secret");
            File.WriteAllText(Path.Combine(lab, "lab.json"), "{\"edge_host\":\"127.0.0.1\",\"edge_port\":" + m_Edge.port
                + ",\"host\":\"" + Host + "\",\"account\":\"tester\",\"password_file\":\"account.pw\"}");
            return lab;
        }

        // What MinoNoBoot does in lab mode with -mhHotUpdate 1, then Main.Start's resource Init.
        ResourceAsset StartLab(string lab)
        {
            // hotUpdate mirrors -mhHotUpdate 1; urlMap routes the lab's res URL to the edge.
            var host = new LabHost(lab, m_Host) { hotUpdate = true };
            MuInterfacePC.host = host;
            FrameworkSeams.platform = new MuInterfaceResPlatform();
            FrameworkSeams.urlMap = host.Map;
            var resource = new ResourceAsset();
            resource.Awake();
            // The update server URL is set only after Awake, from the same mapped lab URL.
            resource.downloadConfig.serverUrl = host.GetResUpdateUrl();
            MainShim.resource = resource;
            return resource;
        }


        [Fact]
        public void LabStart_LuaRunsTheHotUpdateAndItsFilesLand()
        {
            // The installed lua.u3d holds a Main.lua that starts the hot update itself; the server
            // offers a v2 zip at version 130.
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string> { ["Main.lua"] = MainLua("v1") });
            // The installed list gives lua.u3d version 129 with its real file size.
            File.WriteAllText(Path.Combine(bundles, "bundles.txt"), "lua.u3d:129:" + new FileInfo(Path.Combine(bundles, "Bundles", "lua.u3d")).Length + ":0\n");
            byte[] lua2 = Zip(new Dictionary<string, string> { ["Main.lua"] = MainLua("v2") });
            Server(lua2, null);

            // The game runs as its own process with this command line, so all checks below read
            // its exit code, its log and its files.
            var r = PlayerProcess.Run("-mhLab \"" + LabDir() + "\" -mhDriver 0 -mhHotUpdate 1 -mhSeconds 4 -mhBundles \"" + bundles + "\"");

            Assert.Equal(3, r.exitCode);
            // The lists are read before Lua starts; Lua's callback gets the messages through to Finish.
            int start = r.log.IndexOf("Main.Start: modo HotUpdate");
            // InRange checks that the mode line is found and comes before the Lua log line, so the
            // lists are read before Lua starts.
            Assert.InRange(start, 0, r.log.IndexOf("[test] lua v1"));
            Assert.Contains("[test] msg CheckVersion", r.log);
            Assert.Contains("[test] msg DownloadFinish", r.log);
            Assert.Contains("[test] msg Finish", r.log);
            // With no data.u3d on the server the list has two entries, lua.u3d and Bundles.v130,
            // and both are fetched.
            Assert.Contains("downloads=2/2", r.log);
            Assert.Contains("ResUpdateSuccess(1.1.130)", r.log);
            // The process chooses its own persistent folder and logs it, so the path is taken from
            // the log.
            string persistent = Regex.Match(r.log, @"persistent=(\S+)").Groups[1].Value;
            Assert.Equal(lua2, File.ReadAllBytes(Path.Combine(persistent, "Bundles", "lua.u3d")));
            Assert.Equal("1.1.130", File.ReadAllText(Path.Combine(persistent, "minono_curapkversion.txt")));
        }

        [Fact]
        public void HotUpdateChain_WritesFilesAndVersionsAndTheNextStartLoadsThem()
        {
            byte[] lua1 = Zip(new Dictionary<string, string> { ["Main.lua"] = "-- v1" });
            byte[] lua2 = Zip(new Dictionary<string, string> { ["Main.lua"] = "-- v2" });
            byte[] data = Zip(new Dictionary<string, string> { ["note.txt"] = "installed" });
            // The installed manifest is Bundles/Bundles and the installed list marks both bundles
            // as version 129.
            Write(Path.Combine(m_Streaming, "Bundles", "Bundles"), Zip(new Dictionary<string, string> { ["assetbundlemanifest"] = "lua.u3d:\ndata.u3d:\n" }));
            Write(Path.Combine(m_Streaming, "Bundles", "lua.u3d"), lua1);
            Write(Path.Combine(m_Streaming, "Bundles", "data.u3d"), data);
            Write(Path.Combine(m_Streaming, "bundles.txt"), "lua.u3d:129:" + lua1.Length + ":0\ndata.u3d:129:" + data.Length + ":0\n");
            string list = Server(lua2, data);
            string lab = LabDir();

            var resource = StartLab(lab);
            bool started = false;
            resource.Init(() => started = true);
            // Init calls back only after frames run, so the test pumps frames until it does.
            Frames.Until(() => started);
            var messages = new List<HotUpdateManager.Message>();
            Assert.True(ResourceManager.HotUpdate(messages.Add));
            Frames.Until(() => messages.Contains(HotUpdateManager.Message.Finish));

            // The expected order is two CheckVersion messages and DownloadStart, any number of
            // DownloadData, then DownloadFinish and Finish; Take(messages.Count - 5) covers
            // exactly the middle run.
            Assert.Equal(new[] { HotUpdateManager.Message.CheckVersion, HotUpdateManager.Message.CheckVersion, HotUpdateManager.Message.DownloadStart },
                messages.Take(3));
            Assert.Equal(new[] { HotUpdateManager.Message.DownloadFinish, HotUpdateManager.Message.Finish }, messages.Skip(messages.Count - 2));
            Assert.All(messages.Skip(3).Take(messages.Count - 5), m => Assert.Equal(HotUpdateManager.Message.DownloadData, m));
            // For example, "/__host/game.example/res/win64/130/bundles.txt" becomes
            // "res/win64/130/bundles.txt".
            var seen = Seen().Where(p => p.StartsWith("/__host/" + Host + "/")).Select(p => p.Substring(("/__host/" + Host + "/").Length)).ToList();
            Assert.Equal(ConfigDir + "/ServerVersions.txt", seen[0]);
            Assert.Equal(ResDir + "130/bundles.txt", seen[1]);
            // The two downloads can run at the same time, so their order of arrival varies and
            // they are compared sorted.
            Assert.Equal(new[] { ResDir + "130/Bundles/Bundles.v130", ResDir + "130/Bundles/lua.u3d" }, seen.Skip(2).OrderBy(p => p));

            Assert.Equal(lua2, File.ReadAllBytes(Path.Combine(m_Persistent, "Bundles", "lua.u3d")));
            // data.u3d is listed at 129 on both sides, so it is read from the installed files and
            // never copied to persistent.
            Assert.False(File.Exists(Path.Combine(m_Persistent, "Bundles", "data.u3d")));
            // version.txt keeps all four parts, the apk version file only three, and the server's
            // list is stored as bundles.txt.v130.
            Assert.Equal("1.1.130.0", File.ReadAllText(Path.Combine(m_Persistent, "version.txt")));
            Assert.Equal("1.1.130", File.ReadAllText(Path.Combine(m_Persistent, "minono_curapkversion.txt")));
            Assert.Equal(list, File.ReadAllText(Path.Combine(m_Persistent, "bundles.txt.v130")));

            // The next start: the persistent manifest and lists are read before the callback, then the
            // downloaded lua.u3d and the installed data.u3d are served.
            resource = StartLab(lab);
            started = false;
            resource.Init(() => started = true);
            Assert.False(started);
            Frames.Until(() => started);
            Assert.Equal(130, HotUpdatePorcessMgr.localVersion.resourceVer);
            Assert.Equal(129, HotUpdatePorcessMgr.installVersion.resourceVer);
            Assert.NotNull(BundleManager.manifest);
            // Main.lua now comes from the downloaded lua.u3d, while data.u3d is still served from
            // the installed copy.
            var luaAsset = new LuaAsset();
            luaAsset.LoadBundle();
            Assert.Equal("-- v2", luaAsset.LoadFileText("Main.lua"));
            luaAsset.UnloadBundle();
            Assert.Equal(data, BundlesFile.Load("data.u3d"));
        }

        // A ResourceAsset in HotUpdate mode started over the installed files only (local = install version).
        ConfigResPlatform StartInstalled(string bundlesTxt)
        {
            // The manifest is empty, and the update URL points at loopback port 1, where the
            // unreachable-server test expects no answer.
            Write(Path.Combine(m_Streaming, "Bundles", "Bundles"), Zip(new Dictionary<string, string> { ["assetbundlemanifest"] = "" }));
            Write(Path.Combine(m_Streaming, "bundles.txt"), bundlesTxt);
            return Start(new ConfigResPlatform { resUpdateUrl = "http://127.0.0.1:1/res/", sdkDevelopApk = false });
        }

        // Main.Start's resource Init with this platform's update server.
        ConfigResPlatform Start(ConfigResPlatform platform)
        {
            // Same steps as StartLab, but with a plain platform and no URL map, and it waits until
            // Init's callback has run.
            FrameworkSeams.platform = platform;
            var resource = new ResourceAsset();
            resource.Awake();
            resource.downloadConfig.serverUrl = platform.resUpdateUrl;
            MainShim.resource = resource;
            bool started = false;
            resource.Init(() => started = true);
            Frames.Until(() => started);
            return platform;
        }

        [Fact]
        public void HotUpdate_UnreachableServerSendsCheckVersionFailedAndStops()
        {
            var platform = StartInstalled("");
            var messages = new List<HotUpdateManager.Message>();
            Assert.True(ResourceManager.HotUpdate(messages.Add));
            Frames.Until(() => messages.Contains(HotUpdateManager.Message.CheckVersionFailed));
            // Five extra frames after the failure show that no further message arrives.
            for (int i = 0; i < 5; i++)
                PlayerLoop.RunFrame();

            Assert.Equal(new[] { HotUpdateManager.Message.CheckVersion, HotUpdateManager.Message.CheckVersion, HotUpdateManager.Message.CheckVersionFailed },
                messages);
            Assert.Empty(platform.resUpdateSuccess);
            // A failed check writes no version file.
            Assert.False(File.Exists(Path.Combine(m_Persistent, "version.txt")));
        }

        [Fact]
        public void HotUpdate_ReplacesABundleAnEarlierUpdateDownloaded()
        {
            // Local 1.1.130.0 from an earlier update holds lua.u3d of version 130; the server's 131 changes it again.
            byte[] lua130 = Zip(new Dictionary<string, string> { ["Main.lua"] = "-- 130" });
            // The v131 zip is padded to be longer than lua130, so the old file is shorter than the
            // new one; identical bytes after Finish show the old file was replaced rather than
            // extended.
            byte[] lua131 = Zip(new Dictionary<string, string> { ["Main.lua"] = "-- 131 " + new string('x', 300) });
            byte[] manifest = Zip(new Dictionary<string, string> { ["assetbundlemanifest"] = "lua.u3d:\n" });
            // Without a URL map, the tests place ServerVersions.txt beside the res files instead
            // of under ConfigDir.
            Write(Path.Combine(m_Streaming, "bundles.txt"), "lua.u3d:129:5:0\n");
            Write(Path.Combine(m_Persistent, "Bundles", "Bundles.v130"), manifest);
            Write(Path.Combine(m_Persistent, "Bundles", "lua.u3d"), lua130);
            Write(Path.Combine(m_Persistent, "bundles.txt.v130"), "lua.u3d:130:" + lua130.Length + ":0\nBundles.v130:130:" + manifest.Length + ":0\n");
            Write(ServerFile("ServerVersions.txt"), "-1:1.1.131.0\n");
            Write(ServerFile("131/Bundles/lua.u3d"), lua131);
            Write(ServerFile("131/Bundles/Bundles.v131"), manifest);
            Write(ServerFile("131/bundles.txt"), "lua.u3d:131:" + lua131.Length + ":0\nBundles.v131:131:" + manifest.Length + ":0\n");
            // localResVersion tells the platform that the persistent 130 files are the current
            // local version.
            var platform = Start(new ConfigResPlatform
            {
                resUpdateUrl = "http://127.0.0.1:" + m_Edge.port + "/__host/" + Host + "/" + ResDir,
                localResVersion = "1.1.130.0",
                sdkDevelopApk = false,
            });

            var messages = new List<HotUpdateManager.Message>();
            ResourceManager.HotUpdate(messages.Add);
            Frames.Until(() => messages.Contains(HotUpdateManager.Message.Finish));

            Assert.Equal(new[] { "1.1.131" }, platform.resUpdateSuccess);
            Assert.Equal(lua131, File.ReadAllBytes(Path.Combine(m_Persistent, "Bundles", "lua.u3d")));
        }

        [Fact]
        public void HotUpdateMode_FilesMissingFromTheListAreReadLikeInPackageMode()
        {
            // extra.txt is in StreamingAssets/Bundles but absent from bundles.txt.
            Write(Path.Combine(m_Streaming, "Bundles", "extra.txt"), "unlisted");
            StartInstalled("lua.u3d:129:10:0\n");

            Assert.False(ResourceManager.FileExists("absent.u3d"));
            Assert.Null(ResourceManager.LoadFile("absent.u3d"));
            Assert.True(ResourceManager.FileExists("extra.txt"));
            // "unlisted" is 8 bytes in UTF-8, so the size comes from the file rather than the
            // list, which gives lua.u3d size 10.
            Assert.Equal(8, ResourceManager.GetFileSize("extra.txt"));
            Assert.Equal("unlisted", ResourceManager.LoadFileText("extra.txt", Encoding.UTF8));
        }

        // Downloads straight from the edge, for the tests of BundlesFile's download queue.
        void DownloadSetup()
        {
            // With server version 130 and an empty local list, downloads go to 130/Bundles/<name>
            // on the edge.
            FrameworkSeams.platform = new ConfigResPlatform { resUpdateUrl = "http://127.0.0.1:" + m_Edge.port + "/__host/" + Host + "/" + ResDir };
            HotUpdatePorcessMgr.serverVersion = new GameVersion(1, 1, 130, 0);
            HotUpdatePorcessMgr.localBundles = new Bundles();
            var resource = new ResourceAsset();
            resource.Awake();
            MainShim.resource = resource;
        }

        /// <summary>
        /// The bytes are random but seeded by the size, so a bundle of a given size has the same
        /// content each run.
        /// </summary>
        Bundles.Info ServeBundle(string name, int size, int package = 0)
        {
            var bytes = new byte[size];
            new System.Random(size).NextBytes(bytes);
            Write(ServerFile("130/Bundles/" + name), bytes);
            return new Bundles.Info { path = name, version = 130, size = size, package = package };
        }

        byte[] Served(string name) { return File.ReadAllBytes(ServerFile("130/Bundles/" + name)); }

        byte[] Downloaded(string name) { return File.ReadAllBytes(Path.Combine(m_Persistent, "Bundles", name)); }

        [Fact]
        public void PausedDownload_WaitsThenResumesFromThePartialFile()
        {
            DownloadSetup();
            Bundles.Info info = ServeBundle("big.u3d", 200000);
            // Only the first 1000 bytes exist locally, as a partial earlier download would leave
            // them.
            Write(Path.Combine(m_Persistent, "Bundles", "big.u3d"), Served("big.u3d").Take(1000).ToArray());

            // The second argument is the priority and the third the number of tries, as the
            // priority and missing-file tests show.
            DownloadRequest request = BundlesFile.Download(info, 0, -1);
            HotUpdatePorcessMgr.downloadRequests = new[] { request };
            DownLoadProcess.isDownloadPaused = true;
            // Twenty frames with short sleeps give the queue time to act; while paused it sends
            // nothing.
            for (int i = 0; i < 20; i++)
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(2);
            }
            Assert.False(request.isDone);
            Assert.Empty(Seen());

            DownLoadProcess.isDownloadPaused = false;
            Frames.Until(() => request.isDone);

            Assert.False(request.isError, request.error);
            // The Range header "bytes=1000-" shows the download resumed after the 1000 bytes on
            // disk.
            Assert.Contains(m_Edge.seen, l => l.StartsWith("GET /__host/" + Host + "/" + ResDir + "130/Bundles/big.u3d bytes=1000- "));
            Assert.Equal(Served("big.u3d"), Downloaded("big.u3d"));
        }

        [Fact]
        public void Downloads_AtMostTwoRunAtOnceHighestPriorityFirst()
        {
            DownloadSetup();
            var low = BundlesFile.Download(ServeBundle("low.u3d", 3000), 0, -1);
            var high = BundlesFile.Download(ServeBundle("high.u3d", 4000), 5, -1);
            var middle = BundlesFile.Download(ServeBundle("middle.u3d", 5000), 1, -1);

            // One Update starts the two highest priorities, 5 and 1, and leaves priority 0
            // waiting.
            BundlesFile.Update();

            Assert.True(high.task.isLoading);
            Assert.True(middle.task.isLoading);
            Assert.False(low.task.isLoading);
            Frames.Until(() => low.isDone && high.isDone && middle.isDone);
            Assert.Equal(Served("low.u3d"), Downloaded("low.u3d"));
        }

        [Fact]
        public void DoDownloadPackage_RefetchesThePackagesWrongSizedFilesAndMarksIt()
        {
            DownloadSetup();
            // Three files belong to package 2 and other.u3d to package 0. whole.u3d is complete,
            // cut.u3d has 100 of 6000 bytes, and missing.u3d is absent.
            foreach (var info in new[] { ServeBundle("whole.u3d", 3000, 2), ServeBundle("cut.u3d", 6000, 2), ServeBundle("missing.u3d", 2000, 2), ServeBundle("other.u3d", 1000) })
                HotUpdatePorcessMgr.localBundles.infos.Add(info.path, info);
            Write(Path.Combine(m_Persistent, "Bundles", "whole.u3d"), Served("whole.u3d"));
            Write(Path.Combine(m_Persistent, "Bundles", "cut.u3d"), Served("cut.u3d").Take(100).ToArray());

            var progress = new List<string>();
            var messages = new List<HotUpdateManager.Message>();
            DownLoadProcess.DoDownloadPackage(2, (current, total) => progress.Add(current + "/" + total), messages.Add);
            Frames.Until(() => messages.Contains(HotUpdateManager.Message.DownloadFinish));

            // The total is cut's 6000 plus missing's 2000, which is 8000; the complete whole.u3d
            // and the other package are not counted.
            Assert.Equal(new[] { "0/8000" }, progress);
            Assert.True(DownLoadProcess.IsPackageDownloaded(2));
            Assert.Equal(new[] { "/__host/" + Host + "/" + ResDir + "130/Bundles/cut.u3d", "/__host/" + Host + "/" + ResDir + "130/Bundles/missing.u3d" },
                Seen().OrderBy(p => p));
            Assert.Equal(Served("cut.u3d"), Downloaded("cut.u3d"));
            Assert.Equal(Served("missing.u3d"), Downloaded("missing.u3d"));
        }

        static GameVersion ParseServerVersions(string text, int type, out int minResourceVersion)
        {
            // The out parameter comes back through the args array, so args[2] is read after
            // Invoke.
            var args = new object[] { text, type, 0 };
            var v = (GameVersion)typeof(CompareProcess).GetMethod("ParseServerVersionsForTests", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            minResourceVersion = (int)args[2];
            return v;
        }

        [Fact]
        public void ServerVersions_TypeOrFallbackAndTheLowestResourceVersion()
        {
            // The type-2 line gives version 3; type 7 has no line and falls back to the -1 line's
            // 5; bad and empty lines are skipped. The lowest resource version for type 2 is 3.
            string text = "-1:1.1.5.0\r\n2:1.1.3\r\nnot a line\n\n";
            int min;
            GameVersion two = ParseServerVersions(text, 2, out min);
            Assert.Equal(3, two.resourceVer);
            Assert.Equal(3, min);
            Assert.Equal(5, ParseServerVersions(text, 7, out min).resourceVer);
            // Without a -1 line, a type with no line of its own gives null.
            Assert.Null(ParseServerVersions("2:1.1.3", 7, out min));
        }

        [Fact]
        public void GameVersion_PartsOrderAndEquality()
        {
            var v = new GameVersion("2.3.17.4");
            Assert.Equal("2.3.17.4", v.Save());
            Assert.Equal("3.17", v.ToString());
            Assert.Equal(0, new GameVersion("1.x.5").clientVer);
            Assert.Equal("1.1.0.0", new GameVersion("7.8").Save());
            Assert.True(new GameVersion("1.2.1") > new GameVersion("1.1.99"));
            Assert.True(new GameVersion("1.1.130.0") == new GameVersion("9.1.130.3"));
            Assert.True(new GameVersion("1.1.129") < new GameVersion("1.1.130"));
        }

        [Fact]
        public void Bundles_SaveLoadRoundTripAndSkippedLines()
        {
            var bundles = new Bundles();
            // CRLF endings work, "broken:line" and the empty line are dropped, and the second
            // lua.u3d line replaces the first, leaving two entries.
            bundles.Load(Encoding.UTF8.GetBytes("ui/icons.u3d:12:20480:0\r\nbroken:line\n\nlua.u3d:3:10:1\nlua.u3d:4:11:2\n"));
            Assert.Equal(2, bundles.infos.Count);
            Assert.True(bundles.Contains("lua.u3d", 4));
            Assert.False(bundles.Contains("lua.u3d", 3));

            var again = new Bundles();
            again.Load(bundles.Save());
            Bundles.Info icons = again.GetInfo("ui/icons.u3d");
            Assert.Equal(new object[] { 12, 20480, 0 }, new object[] { icons.version, icons.size, icons.package });
            Assert.Equal(new object[] { 4, 11, 2 }, new object[] { again.GetInfo("lua.u3d").version, again.GetInfo("lua.u3d").size, again.GetInfo("lua.u3d").package });
            // The local path is the bundle path under "Bundles/".
            Assert.Equal("Bundles/ui/icons.u3d", icons.GetLocalPath());
        }

        [Fact]
        public void Download_MissingOnTheServerEndsInErrorAfterItsTries()
        {
            DownloadSetup();
            // gone.u3d is not on the server, so two tries give two requests and then an error.
            DownloadRequest request = BundlesFile.Download(new Bundles.Info { path = "gone.u3d", version = 130, size = 500 }, 0, 2);
            Frames.Until(() => request.isDone);

            Assert.True(request.isError);
            Assert.Equal(2, Seen().Count);
        }

        [Fact]
        public void DoDownloadPackage_AFileThatFailsLeavesThePackageUnmarked()
        {
            DownloadSetup();
            var gone = new Bundles.Info { path = "gone.u3d", version = 130, size = 500, package = 2 };
            HotUpdatePorcessMgr.localBundles.infos.Add(gone.path, gone);
            // Already queued with one try, so the package's request for it ends in error.
            BundlesFile.Download(gone, 0, 1);

            var messages = new List<HotUpdateManager.Message>();
            DownLoadProcess.DoDownloadPackage(2, null, messages.Add);
            Frames.Until(() => messages.Count > 0);

            // A failed package download reports CheckVersionFailed and leaves package 2 unmarked.
            Assert.Equal(new[] { HotUpdateManager.Message.CheckVersionFailed }, messages);
            Assert.False(DownLoadProcess.IsPackageDownloaded(2));
        }

        [Fact]
        public void HotUpdate_RetryAfterAFailedStepGoesOnToFinish()
        {
            Write(Path.Combine(m_Streaming, "Bundles", "Bundles"), Zip(new Dictionary<string, string> { ["assetbundlemanifest"] = "" }));
            Write(Path.Combine(m_Streaming, "bundles.txt"), "");
            var platform = Start(new ConfigResPlatform { resUpdateUrl = "http://127.0.0.1:" + m_Edge.port + "/__host/" + Host + "/" + ResDir, sdkDevelopApk = false });
            var messages = new List<HotUpdateManager.Message>();
            ResourceManager.HotUpdate(messages.Add);
            // Retry is private, so it is called by reflection on the singleton.
            MethodInfo retry = typeof(HotUpdatePorcessMgr).GetMethod("Retry", BindingFlags.NonPublic | BindingFlags.Instance);

            // The version check, then the bundle list, fail while their files are missing, and each Retry goes on.
            Frames.Until(() => messages.Contains(HotUpdateManager.Message.CheckVersionFailed));
            // Once the versions file exists, the retry gets past the version check and fails next
            // at the missing 130/bundles.txt.
            Write(ServerFile("ServerVersions.txt"), "-1:1.1.130.0\n");
            messages.Clear();
            retry.Invoke(HotUpdatePorcessMgr.GetInstance(), null);
            Frames.Until(() => messages.Contains(HotUpdateManager.Message.CheckVersionFailed));
            // An empty list means nothing to download, so the second retry reaches Finish.
            Write(ServerFile("130/bundles.txt"), "");
            retry.Invoke(HotUpdatePorcessMgr.GetInstance(), null);
            Frames.Until(() => messages.Contains(HotUpdateManager.Message.Finish));

            Assert.Equal(new[] { "1.1.130" }, platform.resUpdateSuccess);
        }

        [Fact]
        public void SaveText_AShorterTextReplacesTheWholeFile()
        {
            string path = Path.Combine(m_Persistent, "version.txt");
            // The second text is one character shorter; an in-place write would leave a trailing
            // "2".
            FileEx.SaveText(path, "1.1.130.12");
            FileEx.SaveText(path, "1.1.131.0");

            Assert.Equal("1.1.131.0", File.ReadAllText(path));
        }
    }
}
