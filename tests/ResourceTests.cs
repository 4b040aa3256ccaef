/*
 * Runs the resource pipeline end to end in a headless engine, each test on its own temp copy of
 * StreamingAssets. The constructor puts every static manager, seam and the player loop back to a
 * known state, then writes bundle files as zip archives: a manifest naming each bundle and its
 * dependencies, plus the bundles themselves. It then builds the Main, host and ResourceAsset
 * objects the pipeline needs. Start runs Init, so a test writes any extra files before calling it.
 * Frames advance through PlayerLoop and the Frames helpers, and Host forwards each frame's Update
 * to the backend. Dispose clears the seams and deletes the folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using Framework;
using MinoNo.Engine;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The resource pipeline (issue 7) through ResourceManager, as the boot joins it: a
    /// ResourceAsset in Package mode over a StreamingAssets folder made here, the pooled
    /// instantiate manager, frames run by the player loop.
    /// </summary>
    public class ResourceTests : IDisposable
    {
        /// <summary>
        /// Asset path loaded by most tests; the tests resolve it to bundle prefabs/hero.u3d and
        /// asset name hero, and the manifest gives that bundle one dependency, textures.u3d.
        /// </summary>
        const string HERO = "prefabs/hero.prefab";

        /// <summary>
        /// Per-instance temp root; everything the tests write goes under it, and Dispose deletes
        /// it.
        /// </summary>
        readonly string m_Dir;
        /// <summary>
        /// Packaged-data root handed to PlatformPaths.Desktop; the manifest and bundles live under
        /// its Bundles folder.
        /// </summary>
        readonly string m_Streaming;
        /// <summary>
        /// Backend under test; once MainShim.resource points at it, Host.Update drives it every
        /// frame.
        /// </summary>
        readonly ResourceAsset m_Resource;

        // Runs coroutines for Main and calls the resource backend's Update each frame, as Main.Update does.
        internal sealed class Host : MonoBehaviour, ICoroutineRunner
        {
            /// <summary>
            /// Explicit interface members forward to MonoBehaviour's own coroutine methods, so
            /// EngineHost.coroutines can run Main's routines on this component.
            /// </summary>
            Coroutine ICoroutineRunner.StartCoroutine(IEnumerator routine) { return StartCoroutine(routine); }
            void ICoroutineRunner.StopCoroutine(Coroutine routine) { StopCoroutine(routine); }
            /// <summary>
            /// The null-conditional makes frames that run while MainShim.resource is unset do
            /// nothing.
            /// </summary>
            void Update() { MainShim.resource?.Update(); }
        }

        public ResourceTests()
        {
            // The player loop is reset before anything in this constructor registers with it.
            PlayerLoop.Reset();
            // Each listed type's ResetForTests is non-public and static, so it is found with
            // NonPublic|Static and invoked with no target and no arguments.
            foreach (var t in new[] { typeof(StreamingAssetsFile), typeof(PersistantDataFile), typeof(AssetMananger), typeof(ResourceManager),
                typeof(ResourceAsset), typeof(BundlesFile), typeof(HotUpdatePorcessMgr), typeof(ApkBundleIndex) })
                t.GetMethod("ResetForTests", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            BundleManager.Clear();
            InstatiateManager.DestoryPool();
            // A cap of 10 per frame for every test;
            // InstantiateAsync_SpreadsOverFramesByMaxInstantiatePerFrame sets its own limit.
            InstatiateManager.maxInstantiatePerFrame = 10;
            FrameworkSeams.Reset();
            // After the seam reset, the real Unity instantiate manager goes back in and the
            // optional hooks are cleared. HotUpdateSetup and the APK tests set some of those hooks
            // again.
            FrameworkSeams.instatiateManager = new UnityInstatiateManager();
            FrameworkSeams.localHotUpdateDir = null;
            FrameworkSeams.traceInstantiate = null;
            FrameworkSeams.streamingAssetsUrl = null;

            // Eight of the 32 hex digits of a dash-free GUID give each instance its own folder,
            // such as <temp>/minono-tests/res-1a2b3c4d.
            m_Dir = Path.Combine(Path.GetTempPath(), "minono-tests", "res-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            m_Streaming = Path.Combine(m_Dir, "StreamingAssets");
            // The manifest bundle sits at Bundles/Bundles with one text entry: each line is a
            // bundle, then after the colon its dependencies. Only prefabs/hero.u3d has one.
            // fx/body.u3d is listed, but its file is written only by the test that loads it.
            Zip(Path.Combine(m_Streaming, "Bundles", "Bundles"), new Dictionary<string, string>
            {
                ["assetbundlemanifest"] = "prefabs/hero.u3d: textures.u3d\ntextures.u3d:\nscenes/town.u3d:\nfx/body.u3d:\n",
            });
            // The prefab entry is empty; LoadAssetAsync_LoadsTheBundleAfterItsDependency loads it
            // as the GameObject named hero.
            Zip(Path.Combine(m_Streaming, "Bundles", "prefabs", "hero.u3d"), new Dictionary<string, string> { ["hero.prefab"] = "" });
            // The dependency's skin.txt is read back as a TextAsset named skin, which shows the
            // dependency bundle really loaded.
            Zip(Path.Combine(m_Streaming, "Bundles", "textures.u3d"), new Dictionary<string, string> { ["skin.txt"] = "skin" });
            Zip(Path.Combine(m_Streaming, "Bundles", "scenes", "town.u3d"), new Dictionary<string, string> { ["town.unity"] = "" });
            // Persistent data also lives under m_Dir, so Dispose removes saved files as well.
            EngineHost.paths = PlatformPaths.Desktop(m_Streaming, Path.Combine(m_Dir, "persistent"));

            var host = new GameObject("host").AddComponent<Host>();
            // Unity keeps a DontDestroyOnLoad object across scene loads, so LoadSceneAsync does
            // not take the coroutine runner away.
            UnityEngine.Object.DontDestroyOnLoad(host.gameObject);
            EngineHost.coroutines = host;
            Main.host = new HeadlessMainBehaviourHost();
            Main.instance = new Main();

            // Awake runs before MainShim.resource is set, so Host.Update never calls into a
            // backend that has not woken.
            m_Resource = new ResourceAsset();
            m_Resource.Awake();
            MainShim.resource = m_Resource;
        }

        public void Dispose()
        {
            // The backend is detached first so a late frame from Host does no work for this test.
            MainShim.resource = null;
            FrameworkSeams.Reset();
            FrameworkSeams.assetLoadOverride = null;
            FrameworkSeams.localHotUpdateDir = null;
            FrameworkSeams.traceInstantiate = null;
            PlayerLoop.Reset();
            // Only IOException is swallowed, so a file still held open leaves the folder behind
            // instead of failing the test.
            try { Directory.Delete(m_Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Writes each entry as text with StreamWriter's default UTF-8 encoding. The level defaults
        /// to Optimal; the APK tests pass NoCompression for entries that must be stored.
        /// </summary>
        static void Zip(string path, IDictionary<string, string> entries, CompressionLevel level = CompressionLevel.Optimal)
        {
            // ZipFile.Open in Create mode needs the parent folder to exist. It also refuses an
            // existing file, so a path is zipped again only after it is deleted.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var kv in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(kv.Key, level).Open()))
                        w.Write(kv.Value);
        }

        /// <summary>
        /// The assert runs straight after Init, so it checks that, without hot-update settings,
        /// Init calls back before returning.
        /// </summary>
        void Start()
        {
            bool started = false;
            m_Resource.Init(() => started = true);
            Assert.True(started);
        }


        /// <summary>
        /// Traces the async chain: asset request, then its bundle task, then that task's single
        /// dependency, textures.u3d, whose loaded AssetBundle must yield skin.
        /// </summary>
        [Fact]
        public void LoadAssetAsync_LoadsTheBundleAfterItsDependency()
        {
            Start();
            var request = ResourceManager.LoadAssetAsync(HERO, typeof(GameObject));
            Frames.Until(() => request.isDone);

            Assert.False(request.isError, request.error);
            Assert.Equal("hero", request.asset.name);
            var bundle = (BundleTask)((AssetTask)request.task).bundleRequest.task;
            Assert.Equal("prefabs/hero.u3d", bundle.path);
            var dependency = Assert.Single(bundle.dependiences);
            Assert.Equal("textures.u3d", dependency.path);
            Assert.NotNull(((AssetBundle)dependency.res).LoadAsset<TextAsset>("skin"));
            request.Dispose();
        }

        [Fact]
        public void LoadAsset_ServesTheCacheUntilReleasedPastItsCacheTime()
        {
            Start();
            // An interval of 0 leaves the cache sweep free to act on any frame, so expiry depends
            // only on the 0.5s cache time.
            AssetMananger.updateCacheInterval = 0;
            var first = ResourceManager.LoadAsset(HERO, typeof(GameObject), 0.5f);
            var second = ResourceManager.LoadAsset(HERO, typeof(GameObject), 0.5f);
            Assert.Same(first.task, second.task);
            // Both requests share one task, and the count reads 3 while both are held.
            Assert.Equal(3, first.task.refCount);
            var bundle = ((AssetTask)first.task).bundleRequest.task;

            // After the first release, one frame leaves the task in place because the second
            // request still holds it.
            first.Dispose();
            PlayerLoop.RunFrame();
            Assert.Equal(1, AssetMananger.taskCount);
            second.Dispose();
            // Kept for its cache time after the last release, then dropped with its bundle.
            PlayerLoop.RunFrame();
            // After the last release the task still counts once, kept for its 0.5s cache time. The
            // frames wait for it and its bundle to reach zero, and a new load must then build a
            // fresh task.
            Assert.Equal(1, AssetMananger.taskCount);
            Frames.Until(() => AssetMananger.taskCount == 0 && bundle.refCount == 0);

            var third = ResourceManager.LoadAsset(HERO, typeof(GameObject));
            Assert.NotSame(second.task, third.task);
            Assert.False(third.isError);
            third.Dispose();
        }

        [Fact]
        public void LoadAsset_MissingPathGivesAnErrorRequest()
        {
            // An unknown bundle path fails synchronously: the request is done and in error as soon
            // as LoadAsset returns.
            Start();
            var request = ResourceManager.LoadAsset("prefabs/nobody.prefab", typeof(GameObject));
            Assert.True(request.isDone);
            Assert.True(request.isError);
            Assert.Equal(ResourceErrors.FILE_NOT_EXIST, request.error);

            // A bundle that exists but lacks the asset.
            var missing = ResourceManager.LoadAsset("prefabs/hero/nobody.prefab", typeof(GameObject));
            Assert.True(missing.isError);
            Assert.Equal(ResourceErrors.ASSET_NOT_EXIST, missing.error);
        }

        [Fact]
        public void LoadAsset_SameNameInOneBundleGivesTheAssetOfTheAskedType()
        {
            // Both entries are named body in one bundle; the type argument picks which one loads.
            // The material keeps the name body, while the shader's name is taken from its source
            // text. The file is written before Start.
            Zip(Path.Combine(m_Streaming, "Bundles", "fx", "body.u3d"), new Dictionary<string, string>
            {
                ["body.mat"] = "MinoNo/Body",
                ["body.shader"] = "Shader \"MinoNo/Body\"\n",
            });
            Start();
            var material = ResourceManager.LoadAsset("fx/body.mat", typeof(Material));
            var shader = ResourceManager.LoadAsset("fx/body.shader", typeof(Shader));
            Assert.Equal("body", Assert.IsType<Material>(material.asset).name);
            Assert.Equal("MinoNo/Body", Assert.IsType<Shader>(shader.asset).name);
        }

        [Fact]
        public void InstantiateAndRecycle_ReusesThePooledObject()
        {
            Start();
            var parent = new GameObject("parent").transform;
            parent.position = new Vector3(10, 0, 0);
            // With worldPositionStays false the object sits at the parent's origin, so its world
            // position equals the parent's (10,0,0).
            GameObject go = ResourceManager.Instantiate(HERO, parent, false);
            Assert.Equal("hero", go.name);
            Assert.Same(parent, go.transform.parent);
            Assert.Equal(new Vector3(10, 0, 0), go.transform.position);

            // Recycling deactivates the object and moves it under the backend's poolParent instead
            // of destroying it.
            ResourceManager.Recycle(go);
            Assert.False(go.activeSelf);
            Assert.Same(m_Resource.poolParent, go.transform.parent);

            var other = new GameObject("other").transform;
            var rotation = Quaternion.Euler(0, 90, 0);
            GameObject again = ResourceManager.Instantiate(HERO, new Vector3(1, 2, 3), rotation, other);
            Assert.Same(go, again);
            Assert.True(again.activeSelf);
            Assert.Same(other, again.transform.parent);
            Assert.Equal(new Vector3(1, 2, 3), again.transform.position);
            // Unity's Quaternion == compares within a small tolerance, which an exact Assert.Equal
            // would not.
            Assert.True(rotation == again.transform.rotation);

            // The next one is a new instance, since the pooled one is in use.
            GameObject second = ResourceManager.Instantiate(HERO, other, true);
            Assert.NotSame(go, second);
        }

        [Fact]
        public void ClearMemory_DestroysThePoolAndFreesItsAssetsAtOnce()
        {
            Start();
            // A null parent is accepted; the recycled object is the pool's only content and keeps
            // one asset task alive.
            GameObject go = ResourceManager.Instantiate(HERO, null);
            ResourceManager.Recycle(go);
            Assert.Equal(1, AssetMananger.taskCount);

            ResourceManager.ClearMemory();
            // ClearMemory frees the asset task at once. Unity's Destroy completes at the end of
            // the frame, so the GameObject compares equal to null only after RunFrame.
            Assert.Equal(0, AssetMananger.taskCount);
            PlayerLoop.RunFrame();
            Assert.True(go == null);
            Assert.NotSame(go, ResourceManager.Instantiate(HERO, null));
        }

        [Fact]
        public void InstantiateAsync_SpreadsOverFramesByMaxInstantiatePerFrame()
        {
            Start();
            // The held load keeps the asset ready, so only the cap limits progress. Five requests
            // with a cap of 2 finish 2 during the calls, 4 after one frame and 5 after the next.
            ResourceManager.MaxLoadOrInstanceCount = 2;
            var held = ResourceManager.LoadAsset(HERO, typeof(GameObject));
            var parent = new GameObject("parent").transform;
            var requests = new List<InstantiateRequest>();
            for (int i = 0; i < 5; i++)
                requests.Add(ResourceManager.InstantiateAsync(HERO, parent));

            Assert.Equal(2, requests.FindAll(r => r.isDone).Count);
            PlayerLoop.RunFrame();
            Assert.Equal(4, requests.FindAll(r => r.isDone).Count);
            PlayerLoop.RunFrame();
            Assert.Equal(5, requests.FindAll(r => r.isDone).Count);
            Assert.Equal(5, parent.childCount);
            held.Dispose();
        }

        [Fact]
        public void InstantiateAsync_DisposedBeforeItsAssetLoadsIsNotInstantiated()
        {
            Start();
            var parent = new GameObject("parent").transform;
            var request = ResourceManager.InstantiateAsync(HERO, parent);
            // The request is disposed before its asset arrives. The kept request and one extra
            // frame give any late instance of the disposed one time to appear as a second child.
            request.Dispose();
            var kept = ResourceManager.InstantiateAsync(HERO, parent);
            Frames.Until(() => kept.isDone);
            PlayerLoop.RunFrame();
            Assert.Equal(1, parent.childCount);
            Assert.Null(request.gameObject);
        }

        [Fact]
        public void TraceInstantiate_LogsMatchingPathsOnly()
        {
            Start();
            var lines = new List<string>();
            // Collects every log message. Filter "hero" matches HERO and "villain" does not, so
            // exactly one line with the prefix must appear.
            Application.logMessageReceived += (m, s, t) => lines.Add(m);
            FrameworkSeams.traceInstantiate = "hero";
            ResourceManager.Instantiate(HERO, null);
            FrameworkSeams.traceInstantiate = "villain";
            ResourceManager.Instantiate(HERO, null);

            Assert.Single(lines.FindAll(l => l.StartsWith("[instantiate] " + HERO + ": Instantiate")));
        }

        [Fact]
        public void LoadSceneAsync_LoadsTheSceneBundleThenTheScene()
        {
            Start();
            var loaded = new List<string>();
            // Records scene names as Unity reports them loaded, to check that the scene loaded
            // once and became active.
            SceneManager.sceneLoaded += (scene, mode) => loaded.Add(scene.name);
            var request = ResourceManager.LoadSceneAsync("scenes/town.unity");
            Frames.Until(() => request.isDone);

            Assert.False(request.isError, request.error);
            Assert.Equal(new[] { "town" }, loaded);
            Assert.Equal("town", SceneManager.GetActiveScene().name);
            // The scene task's bundle request holds the loaded AssetBundle for scenes/town.u3d.
            var task = (SceneTask)request.task;
            Assert.IsType<AssetBundle>(task.bundleRequest.res);
        }

        [Fact]
        public void LoadScene_MissingSceneBundleIsAnError()
        {
            Start();
            // A scene whose bundle is absent fails synchronously, with the same FILE_NOT_EXIST as
            // a missing asset.
            var request = ResourceManager.LoadScene("scenes/nowhere.unity");
            Assert.True(request.isError);
            Assert.Equal(ResourceErrors.FILE_NOT_EXIST, request.error);
        }

        [Fact]
        public void SkinnedMeshModel_RebindsBonesByNameThroughRoleBondData()
        {
            var role = new GameObject("role");
            // The role stays inactive while RoleBondData is filled in. Unity delays Awake on an
            // inactive object until SetActive(true), so any Awake sees the bonds.
            role.SetActive(false);
            var hips = new GameObject("hips_real").transform;
            hips.SetParent(role.transform, false);
            var spine = new GameObject("spine_real").transform;
            spine.SetParent(hips, false);
            var hand = new GameObject("hand").transform;
            hand.SetParent(spine, false);
            var bonds = role.AddComponent<RoleBondData>();
            // The transforms are named hips_real and spine_real, so only the bonds can map "1003"
            // and "spine" onto them.
            bonds.bonds = new[]
            {
                new RoleBondData.bondInfo { bondName = "1003", bondTrans = hips },
                new RoleBondData.bondInfo { bondName = "spine", bondTrans = spine },
            };
            role.SetActive(true);

            var part = new GameObject("part");
            var mesh = new GameObject("mesh");
            mesh.transform.SetParent(part.transform, false);
            var smr = mesh.AddComponent<SkinnedMeshRenderer>();
            var data = mesh.AddComponent<SkinnedMeshRendererData>();
            data.rootBoneName = "pelvis";
            data.boneNames = new[] { "spine", "hand", "tail" };

            GameObject called = null;
            string calledPart = null;
            // The callback records the part object and the part name passed to the model, so the
            // test can check both.
            var model = new SkinnedMeshModel("body", role.transform, (go, p) => { called = go; calledPart = p; });
            model.SetModelObj("parts/body.prefab", part);

            // "pelvis" has no bond, so the fixed root "1003" is used; "hand" is found by name in
            // the hierarchy, "tail" nowhere.
            Assert.Same(hips, smr.rootBone);
            Assert.Equal(new Transform[] { spine, hand, null }, smr.bones);
            Assert.Same(part, called);
            Assert.Equal("body", calledPart);
            Assert.Same(role.transform, part.transform.parent);
        }

        [Fact]
        public void GameModel_LoadsUnderItsContainerOnItsLayer()
        {
            Start();
            var root = new GameObject("root").transform;
            var names = new List<string>();
            // The callback records each loaded model's name, or null when it gets no object.
            var model = new GameModel("container", root, (go, name) => names.Add(go ? go.name : null));
            // The layer is set before Load, and the loaded model must end up on it.
            model.SetLayer(5);
            model.Load(HERO);

            // The container transform sits under root, and the model sits under the container.
            Assert.Same(root, model.transform.parent);
            Assert.Same(model.transform, model.modelObject.transform.parent);
            Assert.Equal(5, model.modelObject.layer);
            Assert.Equal(new[] { "hero" }, names);

            GameObject hero = model.modelObject;
            // Destroy removes the model object as well; Unity's deferred destroy shows after one
            // frame.
            model.Destroy();
            PlayerLoop.RunFrame();
            Assert.True(hero == null);
        }

        // A hot-update setup: the packaged list at resource version 1, an update server (file://) at
        // version serverVersion whose list changes textures.u3d and brings its own manifest.
        void HotUpdateSetup(string serverVersion)
        {
            // Packaged list of bundles, one per line as colon-separated fields. Every bundle
            // carries 1 in the second field, against 2 for the entries that change on the server.
            File.WriteAllText(Path.Combine(m_Streaming, "bundles.txt"), "prefabs/hero.u3d:1:10:0\ntextures.u3d:1:10:0\nscenes/town.u3d:1:10:0\n");
            string server = Path.Combine(m_Dir, "server");
            Directory.CreateDirectory(Path.Combine(server, "2", "Bundles"));
            File.WriteAllText(Path.Combine(server, "ServerVersions.txt"), "-1:" + serverVersion + "\n");
            Zip(Path.Combine(server, "2", "Bundles", "textures.u3d"), new Dictionary<string, string> { ["skin.txt"] = "skin v2" });
            // The server ships its own manifest as Bundles.v2; it lists only hero and its
            // dependency.
            Zip(Path.Combine(server, "2", "Bundles", "Bundles.v2"), new Dictionary<string, string>
            {
                ["assetbundlemanifest"] = "prefabs/hero.u3d: textures.u3d\ntextures.u3d:\n",
            });
            // Reads the zipped files' byte lengths, so the server list's third field matches the
            // bytes actually on disk.
            long Size(string name) => new FileInfo(Path.Combine(server, "2", "Bundles", name)).Length;
            File.WriteAllText(Path.Combine(server, "2", "bundles.txt"), "prefabs/hero.u3d:1:10:0\ntextures.u3d:2:" + Size("textures.u3d")
                + ":0\nBundles.v2:2:" + Size("Bundles.v2") + ":0\n");

            var platform = new ConfigResPlatform
            {
                resUpdateUrl = "file://" + server + "/",
                localResVersion = "1.1.1.0",
                installResVersion = "1.1.1.0",
                sdkDevelopApk = false,
            };
            FrameworkSeams.platform = platform;
            FrameworkSeams.streamingAssetsUrl = "file://" + m_Streaming;
            m_Resource.downloadConfig.serverUrl = "file://" + server + "/";
            bool started = false;
            m_Resource.Init(() => started = true);
            // With hot update configured, Init does not call back before returning, so frames run
            // until it does.
            Frames.Until(() => started);
        }

        [Fact]
        public void HotUpdate_SameVersionOnTheServerNeedsNoUpdate()
        {
            HotUpdateSetup("1.1.1.0");
            var messages = new List<HotUpdateManager.Message>();
            // HotUpdate returns true when it starts, then reports progress through the message
            // callback.
            Assert.True(ResourceManager.HotUpdate(messages.Add));
            Frames.Until(() => messages.Contains(HotUpdateManager.Message.NoUpdateRequired));
            // Five more frames give any late DownloadStart time to arrive, and no version file may
            // be written under persistent.
            for (int i = 0; i < 5; i++)
                PlayerLoop.RunFrame();

            Assert.DoesNotContain(HotUpdateManager.Message.DownloadStart, messages);
            Assert.False(File.Exists(Path.Combine(m_Dir, "persistent", "version.txt")));
        }

        [Fact]
        public void ApkPath_BundleIsOpenedInsideTheApkAtItsOffset()
        {
            // The manifest comes from a local hot-update folder; the bundle only from the APK.
            string hot = Path.Combine(m_Dir, "hot") + "/";
            // The manifest comes from the local hot-update folder, which
            // FrameworkSeams.localHotUpdateDir points at below.
            Zip(Path.Combine(hot, "Bundles", "Bundles"), new Dictionary<string, string> { ["assetbundlemanifest"] = "inapk.u3d:\n" });
            var bundle = new MemoryStream();
            // The inner zip is built in memory with leaveOpen true. Its central directory is
            // written when the ZipArchive is disposed, which happens before bundle.ToArray copies
            // the bytes.
            using (var zip = new ZipArchive(bundle, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("note.txt").Open()))
                w.Write("from the apk");
            string apk = Path.Combine(m_Dir, "app.apk");
            using (var zip = ZipFile.Open(apk, ZipArchiveMode.Create))
            {
                // A deflated entry first, so the stored bundle's data does not begin at the start
                // of the APK.
                using (var w = new StreamWriter(zip.CreateEntry("assets/readme.txt").Open()))
                    w.Write("padding before the bundle");
                // NoCompression stores the bundle bytes unchanged inside the APK, which lets them
                // be read at an offset.
                using (var s = zip.CreateEntry("assets/Bundles/inapk.u3d", CompressionLevel.NoCompression).Open())
                    s.Write(bundle.ToArray());
            }
            FrameworkSeams.localHotUpdateDir = hot;
            // The streaming root takes the form <apk>!assets/: the file path, then the entry
            // prefix inside it.
            EngineHost.paths = new PlatformPaths { streamingAssetsDir = apk + "!assets/", persistentDataPath = Path.Combine(m_Dir, "persistent") };
            Start();

            // The path inapk/note.txt maps to bundle inapk.u3d and asset note, read from inside
            // the APK.
            var request = ResourceManager.LoadAsset("inapk/note.txt", typeof(TextAsset));
            Assert.False(request.isError, request.error);
            Assert.Equal("from the apk", ((TextAsset)request.asset).text);
        }

        [Fact]
        public void ApkBundleIndex_StoredEntryOffsetHoldsItsBytesAndDeflatedIsRefused()
        {
            string apk = Path.Combine(m_Dir, "base.apk");
            using (var zip = ZipFile.Open(apk, ZipArchiveMode.Create))
            {
                // 4000 repeated characters deflate well, so this entry really is compressed.
                using (var w = new StreamWriter(zip.CreateEntry("assets/deflated.bin", CompressionLevel.Optimal).Open()))
                    w.Write(new string('z', 4000));
                using (var w = new StreamWriter(zip.CreateEntry("assets/Bundles/stored.bin", CompressionLevel.NoCompression).Open()))
                    w.Write("stored bytes");
            }

            // Resolving splits at the "!" into the APK file and the byte offset of the stored
            // entry's data. Reading the content's length from that offset must give the original
            // text.
            Assert.True(ApkBundleIndex.TryResolve(apk + "!assets/Bundles/stored.bin", out string file, out ulong offset));
            Assert.Equal(apk, file);
            byte[] all = File.ReadAllBytes(apk);
            Assert.Equal("stored bytes", Encoding.UTF8.GetString(all, (int)offset, "stored bytes".Length));

            // A deflated entry, a missing entry and a path without "!" all fail to resolve.
            Assert.False(ApkBundleIndex.TryResolve(apk + "!assets/deflated.bin", out _, out _));
            Assert.False(ApkBundleIndex.TryResolve(apk + "!assets/absent.bin", out _, out _));
            Assert.False(ApkBundleIndex.TryResolve(apk + "/assets/Bundles/stored.bin", out _, out _));
        }

        [Fact]
        public void StreamingAssetsAndPersistentFiles_ReadAndWriteUnderTheirFolders()
        {
            // No Start is needed: the file helpers work straight from EngineHost.paths.
            File.WriteAllText(Path.Combine(m_Streaming, "config.txt"), "packaged");
            Assert.True(StreamingAssetsFile.Exists("config.txt"));
            Assert.Equal("packaged", StreamingAssetsFile.LoadText("config.txt", Encoding.UTF8));

            // SaveFile creates the saves subfolder under persistent data; the file is then read
            // back both directly and through PersistantDataFile.
            ResourceManager.SaveFile("saves/slot1.txt", "saved");
            Assert.Equal("saved", File.ReadAllText(Path.Combine(m_Dir, "persistent", "saves", "slot1.txt")));
            Assert.Equal("saved", PersistantDataFile.LoadText("saves/slot1.txt", Encoding.UTF8));
        }

        [Fact]
        public void LoadFromFileAsync_BundleOfAFailedDependencyIsUnloadedAndLoadsLater()
        {
            string textures = Path.Combine(m_Streaming, "Bundles", "textures.u3d");
            // The dependency is deleted before Start, so the first load of hero.u3d fails on
            // textures.u3d.
            File.Delete(textures);
            Start();
            // A static switch, put back in finally so later tests run with it off.
            BundleTask.loadFromFileAsync = true;
            try
            {
                var failed = BundleManager.Load("prefabs/hero.u3d", true);
                Frames.Until(() => failed.isDone);
                Assert.True(failed.isError);
                // Releasing the failed request, then two frames, give the hero bundle that did
                // load time to unload before the retry.
                failed.Dispose();
                Frames.Run(2);

                // The deleted path is zipped again, and the second load of the same bundle must
                // now succeed.
                Zip(textures, new Dictionary<string, string> { ["skin.txt"] = "skin" });
                var request = BundleManager.Load("prefabs/hero.u3d", true);
                Frames.Until(() => request.isDone);
                Assert.False(request.isError, request.error);
                request.Dispose();
            }
            finally
            {
                BundleTask.loadFromFileAsync = false;
            }
        }

        // ---- model loading: failed, cancelled and kept models

        const string VILLAIN = "prefabs/hero/villain.prefab";

        [Fact]
        public void InstantiateAsync_MissingSubModelEndsTheRequestInError()
        {
            Start();
            var request = ResourceManager.InstantiateAsync(HERO, null);
            // The sub-model is set after the request is made. An unknown name fails the request
            // within two frames, and the asset stays usable for a plain Instantiate.
            request.subModel = "nobody";
            Frames.Until(() => request.isDone, 2);

            Assert.True(request.isError);
            Assert.Null(request.gameObject);
            // The asset itself stays good for other requests.
            Assert.Equal("hero", ResourceManager.Instantiate(HERO, null).name);
        }

        [Fact]
        public void ModelLoader_FailedAsyncLoadKeepsTheModelAndCanBeRetried()
        {
            Start();
            AssetMananger.updateCacheInterval = 0;
            var loaded = new List<string>();
            var model = new ModelLoader(new GameObject("parent").transform, go => loaded.Add(go ? go.name : null));
            // A sync load of hero, then an async load of a villain path that the hero bundle does
            // not hold. The failure keeps hero as the model, and the callback gets nothing for it.
            model.Load(HERO);
            model.LoadAsync(VILLAIN, 0);
            Frames.Run(20);
            Assert.Equal("hero", model.modelObject.name);

            // The asset is there now; loading the same path again gets it.
            FrameworkSeams.assetLoadOverride = (path, type) => path == VILLAIN ? new GameObject("villain") : null;
            model.LoadAsync(VILLAIN, 0);
            Frames.Until(() => model.modelObject.name == "villain", 2);
            Assert.Equal(new[] { "hero", "villain" }, loaded);
        }

        [Fact]
        public void ModelLoader_FailedLoadCanBeRetried()
        {
            Start();
            AssetMananger.updateCacheInterval = 0;
            var model = new ModelLoader(new GameObject("parent").transform, null);
            // The failed sync load leaves no model. After the override, the same call loads it.
            model.Load(VILLAIN, 0);
            Assert.Null(model.modelObject);
            Frames.Run(5);

            FrameworkSeams.assetLoadOverride = (path, type) => path == VILLAIN ? new GameObject("villain") : null;
            model.Load(VILLAIN, 0);
            Assert.Equal("villain", model.modelObject.name);
        }

        [Fact]
        public void ModelLoader_AsyncLoadCancelledByAnEmptyPathCanBeLoadedAgain()
        {
            Start();
            var loaded = new List<string>();
            var model = new ModelLoader(new GameObject("parent").transform, go => loaded.Add(go ? go.name : null));
            model.LoadAsync(HERO);
            // An empty path cancels the pending load and reports null. Loading HERO again
            // afterwards still completes, giving [null, "hero"].
            model.LoadAsync("");
            model.LoadAsync(HERO);
            Frames.Until(() => model.modelObject, 2);
            Assert.Equal(new[] { null, "hero" }, loaded);
        }

        [Fact]
        public void ModelLoader_CancelledLoadTakesItsInstanceAlong()
        {
            Start();
            var parent = new GameObject("parent").transform;
            var model = new ModelLoader(parent, null);
            model.LoadAsync(HERO);
            // The instance is made, and the loader has not taken it yet.
            Frames.Until(() => parent.childCount == 1, 2);
            model.Destroy();
            PlayerLoop.RunFrame();
            Assert.Equal(0, parent.childCount);
        }

        [Fact]
        public void SkinnedMeshModel_PartWithNoDataAndNoRootBoneTakesTheFixedRoot()
        {
            var role = new GameObject("role");
            role.SetActive(false);
            var hips = new GameObject("hips").transform;
            hips.SetParent(role.transform, false);
            // The role has only the "1003" bond, and the part has no SkinnedMeshRendererData.
            role.AddComponent<RoleBondData>().bonds = new[] { new RoleBondData.bondInfo { bondName = "1003", bondTrans = hips } };
            role.SetActive(true);
            var part = new GameObject("part");
            var smr = part.AddComponent<SkinnedMeshRenderer>();

            GameObject called = null;
            // With neither bone data nor a root bone, the part still gets the "1003" bond as its
            // root, and the callback still runs.
            new SkinnedMeshModel("body", role.transform, (go, p) => called = go).SetModelObj("parts/body.prefab", part);

            Assert.Same(hips, smr.rootBone);
            Assert.Same(part, called);
        }

        [Fact]
        public void GameModel_DestroyKeepModelObjectKeepsTheModel()
        {
            Start();
            var root = new GameObject("root").transform;
            var model = new GameModel("container", root, null);
            model.Load(HERO);
            GameObject hero = model.modelObject;
            // Unlike Destroy, this leaves the model alive after a frame and moves it under root,
            // the container's parent.
            model.DestroyKeepModelObject();
            PlayerLoop.RunFrame();

            Assert.True(hero != null);
            Assert.Same(root, hero.transform.parent);
        }
    }
}
