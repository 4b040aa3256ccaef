using System.Collections;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using static UnityEngine.SceneManagement.SceneManager;
using UnityEngineSceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Framework
{
    public class ResourceAsset : AbstractResource
    {
        public const string SERVER_VERSIONS_FILE = "ServerVersions.txt";
        public const string VERSION_FILE = "version.txt";
        public const string BUNDLES_FILE = "bundles.txt";
        public const string BUNDLES_DIR = "Bundles";

        /// <summary>
        /// Sentinel meaning "use defaultAssetCacheTime"; LoadAsset and LoadAssetAsync replace it by
        /// exact comparison, so any other negative value passes through unchanged.
        /// </summary>
        public const float ASSET_CACHE_TIME_USE_DEFAULT = -1;
        /// <summary>
        /// Appends the version as a suffix, so version 7 gives "bundles.txt.v7".
        /// </summary>
        public static string GetBundlesFile(int version)
        {
            return string.Format("{0}.v{1}",BUNDLES_FILE,version);
        }

        public static string GetBundlesFile(GameVersion version)
        {
            return GetBundlesFile(version.resourceVer);
        }

        public static ResourceAsset instance 
        { 
            get; set; 
        }

        public string editorBuildDir 
        { 
            // Both branches end in "/". A localResUrl starting with "http" (which includes
            // "https") is used as is; otherwise it is appended to Application.dataPath after
            // PathEx.RemoveBack.
            get 
            {
                if(packageConfig.localResUrl.StartsWith("http"))
                    return packageConfig.localResUrl + "/";

                return PathEx.RemoveBack(Application.dataPath) + packageConfig.localResUrl + "/"; 
            } 
        }
        
        /// <summary>
        /// The packaged content: localResUrl is the build output folder (or URL) editorBuildDir names.
        /// </summary>
        public class Package
        {
            public string localResUrl;
        }

        /// <summary>
        /// Hot-update settings. A non-empty serverUrl selects HotUpdate mode. The versions are
        /// "future.client.resource.count" strings, kept as configured, and platformPre the
        /// platform's prefix.
        /// </summary>
        public class Download
        {
            public string serverUrl;
            public bool useZip;
            public string installVersion;
            public string localVersion;
            public string serverVersion;
            public string platformPre;
        }

        public Package packageConfig = new Package();
        public Download downloadConfig = new Download();
        public ResourceConfig resConfig = new ResourceConfig();

        /// <summary>
        /// Set by Init to the "_ObjectPool" transform, which DontDestroyOnLoad keeps across scene
        /// loads; Recycle hands it to the instantiate manager.
        /// </summary>
        public Transform poolParent;

        static float m_DefaultAssetCacheTime;

        public static float defaultAssetCacheTime
        {
            get
            {
                // Outside play mode cached assets get a zero cache time, whatever value was set.
                if (!Application.isPlaying)
                    return 0f;
                return m_DefaultAssetCacheTime;
            }
            set
            {
                m_DefaultAssetCacheTime = value;
            }
        }

        // 每帧最大的实例化数量

        public static int maxInstantiatePerFrame
        {
            // Reads and writes go straight to FrameworkSeams.instatiateManager; nothing is stored
            // here.
            get
            {
                return FrameworkSeams.instatiateManager.maxInstantiatePerFrame;
            }
            set
            {
                FrameworkSeams.instatiateManager.maxInstantiatePerFrame = value;
            }
        }

        public override void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Runs each frame, updating the file layer, then bundles, then assets, then the hot-update
        /// manager.
        /// </summary>
        public override void Update()
        {
            BundlesFile.Update();
            BundleManager.Update();
            AssetMananger.Update();
            HotUpdateManager.Update();
        }
        
        public override bool IsEditorMode()
        {
            return mode == ResourceMode.Editor;
        }

        public ResourceMode mode => !string.IsNullOrEmpty(downloadConfig.serverUrl) ? ResourceMode.HotUpdate : ResourceMode.Package;

        public override void Init(System.Action cb)
        {
            var pool = new GameObject("_ObjectPool");

            UnityEngine.Object.DontDestroyOnLoad(pool);

            poolParent = pool.transform;


            // Each Init replaces the version objects and bundle lists, so data from an earlier
            // Init is discarded.
            HotUpdatePorcessMgr.installVersion = new GameVersion (1, 1, 0, 0);
            HotUpdatePorcessMgr.installBundles = new Bundles();

            HotUpdatePorcessMgr.localVersion = new GameVersion (1, 1, 0, 0);
            HotUpdatePorcessMgr.localBundles = new Bundles ();

            HotUpdatePorcessMgr.serverVersion = new GameVersion (1, 1, 0, 0);
            m_resouceCallback = cb;
            // In HotUpdate mode cb runs only at the end of LoadManifestAsyncAndroid, after every
            // read succeeds; a failed read stops the coroutine and cb is not invoked. In Package
            // mode cb runs before Init returns.
            if (mode == ResourceMode.HotUpdate)
                MainShim.StartCoroutine(LoadManifestAsyncAndroid());
            else
            {
                Restart(true);
                cb?.Invoke();
            }
            

            FrameworkSeams.LogManagerSetVersion(HotUpdatePorcessMgr.localVersion);
        }

        /// <summary>
        /// Clears pools, asset and bundle caches and the file layer, asks Unity to unload
        /// unreferenced assets, then reloads the manifest through BundleManager.
        /// </summary>
        public override void Restart(bool first)
        {
            Clear();
            Resources.UnloadUnusedAssets();
            if (mode != ResourceMode.Editor)
                BundleManager.LoadManifest();
        }

        /// <summary>
        /// Reads the bundle manifest and bundle lists with UnityWebRequest, from persistent storage
        /// when installVersion and localVersion differ and from streaming assets otherwise. Any
        /// previous manifest is unloaded first, together with the Lua module's bundle.
        /// </summary>
        System.Collections.IEnumerator LoadManifestAsyncAndroid()
        {
            Debug.Log("start load file");
            if (BundleManager.manifest)
            {
                Resources.UnloadAsset(BundleManager.manifest);
                BundleManager.manifest = null;
                if (MainShim.lua != null)
                {
                    MainShim.lua.UnloadBundle();
                }
            }

            FrameworkSeams.LogManagerHttpPostActionSteps(2);

            HotUpdatePorcessMgr.installVersion.Load(FrameworkSeams.platform.GetInstallResVersion());
            HotUpdatePorcessMgr.localVersion.Load(FrameworkSeams.platform.GetLocalResVersion());

            bool InPersistentDataPath = HotUpdatePorcessMgr.installVersion != HotUpdatePorcessMgr.localVersion;
            // Example: resourceVer 7 gives "Bundles.v7", read from
            // "{PersisDir}/Bundles/Bundles.v7"; the streaming-assets copy is always
            // "Bundles/Bundles".
            string manifName = BUNDLES_DIR + $".v{HotUpdatePorcessMgr.localVersion.resourceVer}";
            string urlPath = $"{PersistantDataFile.PersisDir}/{BUNDLES_DIR}/{manifName}";

            if (!InPersistentDataPath)
            {
                urlPath = $"{StreamingAssetsUrl}/{BUNDLES_DIR}/{BUNDLES_DIR}";
            }

            using (UnityWebRequest request = UnityWebRequest.Get(urlPath))
            {
                yield return request.SendWebRequest();
                if (!System.String.IsNullOrEmpty(request.error))
                {
                    Debug.LogError("Read Bundles Error From " + urlPath);
                    yield break;
                }
                // Unload(false) releases the manifest bundle but keeps the loaded
                // AssetBundleManifest object, which stays in BundleManager.manifest.
                AssetBundle bundleManif = AssetBundle.LoadFromMemory(request.downloadHandler.data);
                BundleManager.manifest = bundleManif.LoadAsset<AssetBundleManifest>("assetbundlemanifest");
                bundleManif.Unload(false);
                // BundleManager receives every bundle name the manifest lists.
                BundleManager.SetBundles(new HashSet<string>(BundleManager.manifest.GetAllAssetBundles()));
            }

            string bundlesPath;

            if (InPersistentDataPath)
            {
                bundlesPath = $"{PersistantDataFile.PersisDir}/{GetBundlesFile(HotUpdatePorcessMgr.localVersion)}";
            }
            else
            {
                bundlesPath = $"{StreamingAssetsUrl}/{BUNDLES_FILE}";
            }

            using (UnityWebRequest request = UnityWebRequest.Get(bundlesPath))
            {
                yield return request.SendWebRequest();
                if (!System.String.IsNullOrEmpty(request.error))
                {
                    Debug.LogError("Read txt Error From " + bundlesPath);
                    yield break;
                }

                if (InPersistentDataPath)
                {
                    HotUpdatePorcessMgr.localBundles.Load(request.downloadHandler.data);
                }
                else
                {
                    HotUpdatePorcessMgr.installBundles.Load(request.downloadHandler.data);
                    // Without a persistent copy the install list also serves as the local list;
                    // both fields then point to the same Bundles object.
                    HotUpdatePorcessMgr.localBundles = HotUpdatePorcessMgr.installBundles;
                }
            }

            // With a persistent copy, installBundles is still read from the streaming-assets
            // bundles.txt.
            if (InPersistentDataPath)
            {
                bundlesPath = $"{StreamingAssetsUrl}/{BUNDLES_FILE}";

                using (UnityWebRequest request = UnityWebRequest.Get(bundlesPath))
                {
                    yield return request.SendWebRequest();
                    if (!System.String.IsNullOrEmpty(request.error))
                    {
                        Debug.LogError("Read install txt Error From " + bundlesPath);
                        yield break;
                    }

                    HotUpdatePorcessMgr.installBundles.Load(request.downloadHandler.data);
                }
            }

            FrameworkSeams.LogManagerSetVersion(HotUpdatePorcessMgr.localVersion);
            Debug.Log("end load file");
            m_resouceCallback?.Invoke();
        }

        System.Action m_resouceCallback;

        static string StreamingAssetsUrl
        {
            get
            {
                // A non-empty FrameworkSeams.streamingAssetsUrl overrides
                // Application.streamingAssetsPath.
                if (!System.String.IsNullOrEmpty(FrameworkSeams.streamingAssetsUrl))
                {
                    return FrameworkSeams.streamingAssetsUrl;
                }

                return Application.streamingAssetsPath;
            }
        }


        /// <summary>
        /// Unlike Clear, leaves the BundlesFile layer untouched and calls the managers' ClearMemory
        /// rather than Clear.
        /// </summary>
        public override void ClearMemory()
        {
            FrameworkSeams.instatiateManager.DestoryPool();
            AssetMananger.ClearMemory();
            BundleManager.ClearMemory();
        }

        public static void Clear()
        {
            FrameworkSeams.instatiateManager.DestoryPool();
            AssetMananger.Clear();
            BundleManager.Clear();
            BundlesFile.Clear();
        }

        /// <summary>
        /// Returns false without side effects unless in HotUpdate mode; onMessage is stored before
        /// HotUpdateManager.Init and Excute run.
        /// </summary>
        public override bool HotUpdate(System.Action<HotUpdateManager.Message> onMessage)
        {
            if (mode != ResourceMode.HotUpdate)
                return false;
            HotUpdatePorcessMgr.onMessage = onMessage;
            HotUpdateManager.Init();
            HotUpdatePorcessMgr.GetInstance().Excute();
            return true;
        }

        public override bool FileExists(string path)
        {
            return BundlesFile.Exists(path);
        }

        public override long GetFileSize(string path)
        {
            return BundlesFile.GetSize(path);
        }

        public override byte[] LoadFile(string path)
        {
            return BundlesFile.Load(path);
        }
        public override string LoadFileText(string path, Encoding encoding)
        {
            return BundlesFile.LoadText(path, encoding);
        }
        /// <summary>
        /// FindBunle resolves the caller's path to a full bundle name; an unknown path yields an
        /// already-failed request rather than null, so callers can still yield on it and read its
        /// error.
        /// </summary>
        public override BaseRequest LoadBundle(string path)
        {
            string fullName = BundleManager.FindBunle(path);

            if (fullName == null)
                return BundleNotExist(path);

            return BundleManager.Load(fullName, false);
        }
        public override BaseRequest LoadBundleAsync(string path)
        {
            string fullName = BundleManager.FindBunle(path);
            if (fullName == null)
                return BundleNotExist(path);

            return BundleManager.Load(fullName, true);
        }

        /// <summary>
        /// The task is failed before wrapping, so the request's error reads "file not exist" and
        /// nothing is loaded.
        /// </summary>
        BaseRequest BundleNotExist(string path)
        {
            var task = BundleTask.Create(path);
            task.SetError("file not exist");
            return new BaseRequest(task);
        }

        public override BaseRequest LoadAsset(string path, System.Type type, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            // Example: LoadAsset(path, type) passes -1, which becomes defaultAssetCacheTime (0
            // outside play mode) before AssetMananger.Load.
            if (cacheTime == ASSET_CACHE_TIME_USE_DEFAULT)
                cacheTime = defaultAssetCacheTime;
            return AssetMananger.Load(path, false, type, cacheTime);
        }

        public override BaseRequest LoadAssetAsync(string path, System.Type type, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            if (cacheTime == ASSET_CACHE_TIME_USE_DEFAULT)
                cacheTime = defaultAssetCacheTime;
            return AssetMananger.Load(path, true, type, cacheTime);
        }

        /// <summary>
        /// Both Instantiate overloads, both InstantiateAsync overloads and Recycle forward to
        /// FrameworkSeams.instatiateManager, which also holds the per-frame instantiation limit.
        /// </summary>
        public override GameObject Instantiate(string path, Transform parent, bool worldPositionStays = true, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return FrameworkSeams.instatiateManager.Instantiate(path, parent, worldPositionStays, cacheTime);
        }

        public override GameObject Instantiate(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return FrameworkSeams.instatiateManager.Instantiate(path, position, rotation, parent, cacheTime);
        }

        public override InstantiateRequest InstantiateAsync(string path, Transform parent, bool worldPositionStays = true, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return FrameworkSeams.instatiateManager.InstantiateAsync(path, parent, worldPositionStays, cacheTime);
        }

        public override InstantiateRequest InstantiateAsync(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime = ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return FrameworkSeams.instatiateManager.InstantiateAsync(path, position, rotation, parent, cacheTime);
        }

        public override void Recycle(GameObject gameObjcect)
        {
            FrameworkSeams.instatiateManager.Recycle(gameObjcect, poolParent);
        }

        public override BaseRequest LoadScene(string path, LoadSceneMode mode = LoadSceneMode.Single)
        {
            SceneTask task = SceneTask.Create(path, mode);
            task.Load(false);
            var request = new BaseRequest(task);
            // BaseRequest's constructor retains the task; this Release offsets the count by one,
            // leaving the returned request to release it on Dispose.
            task.Release();
            return request;
        }

        public override BaseRequest LoadSceneAsync(string path, LoadSceneMode mode = LoadSceneMode.Single)
        {
            SceneTask task = SceneTask.Create(path, mode);
            task.Load(true);
            var request = new BaseRequest(task);
            task.Release();
            return request;
        }

        /// <summary>
        /// Resets only the stored cache time; instance and configuration are kept.
        /// </summary>
        internal static void ResetForTests()
        {
            m_DefaultAssetCacheTime = 0f;
        }
    }
}
