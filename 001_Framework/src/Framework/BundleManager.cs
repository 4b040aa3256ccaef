using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 资源包管理器: keeps one BundleTask per bundle name, maps asset paths to the bundles of the
    /// manifest and opens bundle files by the same path rules as BundlesFile.
    /// </summary>
    public static class BundleManager
    {
        public static AssetBundleManifest manifest;
        public static int maxLoadAsyncPerFrame = 10;

        const string BUNDLE_EXTENSION = ".u3d";

        static HashSet<string> m_Bundles = new HashSet<string>();
        static Dictionary<string, string> m_FoundBundles = new Dictionary<string, string>();
        static Dictionary<string, BundleTask> m_TaskMap = new Dictionary<string, BundleTask>();
        static List<BundleTask> m_Taskes = new List<BundleTask>();
        /// <summary>
        /// Async loads over the per-frame limit, started by the following Updates in order.
        /// </summary>
        static List<BundleTask> m_Waiting = new List<BundleTask>();
        static int m_CurrentFrame = -1;
        static int m_CurrentLoadAsync;

        public static void SetBundles(HashSet<string> bundles)
        {
            m_Bundles = bundles;
            m_FoundBundles.Clear();
        }

        /// <summary>
        /// 查找资源所在的包. Tried in order, in lower case with '/' separators: the path as a bundle
        /// name ("lua.u3d"), the path without extension plus ".u3d" (one bundle per asset), then
        /// each enclosing folder plus ".u3d" from the nearest ("ui/icons/sword.png" gives
        /// "ui/icons/sword.u3d", "ui/icons.u3d", "ui.u3d"). Null when the manifest has none of them.
        /// </summary>
        public static string FindBunle(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            string found;
            if (m_FoundBundles.TryGetValue(path, out found))
                return found;
            string name = path.Replace('\\', '/').ToLowerInvariant();
            if (!m_Bundles.Contains(name))
            {
                int dot = name.LastIndexOf('.');
                if (dot > name.LastIndexOf('/'))
                    name = name.Substring(0, dot);
                while (name.Length > 0 && !m_Bundles.Contains(name + BUNDLE_EXTENSION))
                {
                    int slash = name.LastIndexOf('/');
                    name = slash < 0 ? "" : name.Substring(0, slash);
                }
                name = name.Length > 0 ? name + BUNDLE_EXTENSION : null;
            }
            m_FoundBundles[path] = name;
            return name;
        }

        /// <summary>
        /// The same bundle gives the same task, with one more reference for the request. A
        /// synchronous load can't wait on an async task still in progress, so that throws, as in
        /// AssetMananger.
        /// </summary>
        public static BaseRequest Load(string name, bool async)
        {
            BundleTask task;
            if (m_TaskMap.TryGetValue(name, out task))
            {
                if (!async && !task.isDone)
                    throw new System.InvalidOperationException("BundleManager.Load sincrono de bundle assincrono pendente: " + name);
                return new BaseRequest(task);
            }
            task = BundleTask.Create(name);
            m_TaskMap.Add(name, task);
            m_Taskes.Add(task);
            // The request takes its reference before the load, so a load that ends at once still
            // finds the task held.
            var request = new BaseRequest(task);
            if (!async)
                task.Load(false);
            else if (CheckLoadCount())
                task.Load(true);
            else
                m_Waiting.Add(task);
            return request;
        }

        static bool CheckLoadCount()
        {
            if (!Application.isPlaying)
                return true;
            ResourceManager.instance.loadBundleCount = m_CurrentLoadAsync;
            if (m_CurrentFrame != Time.frameCount)
            {
                m_CurrentFrame = Time.frameCount;
                m_CurrentLoadAsync = 0;
            }
            if (m_CurrentLoadAsync >= maxLoadAsyncPerFrame)
                return false;
            m_CurrentLoadAsync++;
            return true;
        }

        /// <summary>
        /// Starts the waiting async loads the frame's limit allows, then unloads the bundles only
        /// the manager still holds.
        /// </summary>
        public static void Update()
        {
            while (m_Waiting.Count > 0 && CheckLoadCount())
            {
                var task = m_Waiting[0];
                m_Waiting.RemoveAt(0);
                task.Load(true);
            }
            UpdateTaskes(false);
        }

        static void UpdateTaskes(bool force)
        {
            for (int i = m_Taskes.Count - 1; i >= 0; i--)
            {
                var task = m_Taskes[i];
                // A task still loading is kept unless forced, so its requesters get their result.
                if (task.refCount == 1 && (task.isDone || force))
                {
                    m_Taskes.RemoveAt(i);
                    m_TaskMap.Remove(task.path);
                    m_Waiting.Remove(task);
                    task.Release();
                }
                else if (task.refCount <= 0)
                {
                    m_Taskes.RemoveAt(i);
                    m_TaskMap.Remove(task.path);
                }
            }
        }

        /// <summary>
        /// 读取清单: the manifest bundle of the packaged or local hot-update folder, or after a
        /// hot update the persistent Bundles/Bundles.v{N}, as LoadManifestAsyncAndroid reads it.
        /// </summary>
        public static void LoadManifest()
        {
            if (manifest)
            {
                Resources.UnloadAsset(manifest);
                manifest = null;
            }
            byte[] data;
            if (ResourceAsset.instance.mode < ResourceMode.RawData)
                data = BundlesFile.Load(ResourceAsset.BUNDLES_DIR);
            else if (HotUpdatePorcessMgr.installVersion != HotUpdatePorcessMgr.localVersion)
                data = PersistantDataFile.Load(BundlesFile.BUNDLES_DIR + ResourceAsset.BUNDLES_DIR + ".v" + HotUpdatePorcessMgr.localVersion.resourceVer);
            else
                data = StreamingAssetsFile.Load(BundlesFile.BUNDLES_DIR + ResourceAsset.BUNDLES_DIR);
            if (data == null)
            {
                Debug.LogError("Read Bundles Error: manifest not found");
                return;
            }
            AssetBundle bundle = AssetBundle.LoadFromMemory(data);
            manifest = bundle.LoadAsset<AssetBundleManifest>("assetbundlemanifest");
            bundle.Unload(false);
            SetBundles(new HashSet<string>(manifest.GetAllAssetBundles()));
        }

        /// <summary>O pacote HD, quando valendo, entrega o arquivo no lugar do original.</summary>
        static string GetFilePath(string name)
        {
            return MinoNo.Render.HdPack.Resolve(name) ?? OriginalFilePath(name);
        }

        /// <summary>
        /// The game's own file of a bundle, by the rules of BundlesFile.Load: a hot update's own
        /// copy under the persistent folder, the local hot-update folder, else StreamingAssets.
        /// </summary>
        internal static string OriginalFilePath(string name)
        {
            string rel = BundlesFile.BUNDLES_DIR + name;
            if (ResourceAsset.instance != null && ResourceAsset.instance.mode == ResourceMode.HotUpdate)
            {
                Bundles.Info info = HotUpdatePorcessMgr.localBundles != null ? HotUpdatePorcessMgr.localBundles.GetInfo(name) : null;
                if (info != null && !HotUpdatePorcessMgr.installBundles.Contains(name, info.version))
                    return PersistantDataFile.dir + rel;
            }
            return BundlesFile.LocalHotUpdateFile(name) ?? StreamingAssetsFile.dir + rel;
        }

        /// <summary>
        /// A path inside an APK ("x.apk!assets/...") is opened in the APK at the entry's offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string name)
        {
            string path = GetFilePath(name);
            string apk;
            ulong offset;
            if (ApkBundleIndex.TryResolve(path, out apk, out offset))
                return AssetBundle.LoadFromFile(apk, 0, offset);
            return AssetBundle.LoadFromFile(path);
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string name)
        {
            string path = GetFilePath(name);
            string apk;
            ulong offset;
            if (ApkBundleIndex.TryResolve(path, out apk, out offset))
                return AssetBundle.LoadFromFileAsync(apk, 0, offset);
            return AssetBundle.LoadFromFileAsync(path);
        }

        /// <summary>
        /// Unloads every bundle nobody but the manager holds, loading or not.
        /// </summary>
        public static void ClearMemory()
        {
            UpdateTaskes(true);
        }

        public static void Clear()
        {
            for (int i = 0; i < m_Taskes.Count; i++)
            {
                var task = m_Taskes[i];
                if (task.refCount - 1 != 0)
                {
                    Debug.LogWarning(string.Format("bundle {0}'s ref is {1} on destroy!", task.path, task.refCount - 1));
                }
                task.Destroy();
            }
            m_Taskes.Clear();
            m_TaskMap.Clear();
            m_Waiting.Clear();
        }
    }
}
