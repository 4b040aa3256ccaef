/*
 * Runs the resource hot update as a singly linked chain of step objects that HotUpdatePorcessMgr
 * advances one node per call. The steps are a load-file step, a version check against a server
 * list, either a bundle download or zip and decompress steps, and a final step that saves the new
 * version and bundle list. Steps share state only through HotUpdatePorcessMgr's static fields: the
 * install, local and server versions and bundle lists, the active download requests, and the pause
 * and mobile-data flags. They report to listeners through SendMessage. Init must run before
 * Update, which then drives the chain each frame. DownLoadProcess also offers a standalone
 * per-package download that records completion in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Framework
{
    /// <summary>
    /// The hot update as Lua sees it: the messages its steps send, and the driver (the
    /// HotUpdateComponent the comments name) that builds HotUpdatePorcessMgr's chain when
    /// ResourceManager.HotUpdate starts it and advances it each frame from ResourceAsset.Update.
    /// </summary>
    public class HotUpdateManager
    {
        /// <summary>
        /// Values passed to onMessage through SendMessage; CheckVersionFailed is also sent when a
        /// bundle list or bundle download fails.
        /// </summary>
        public enum Message
        {
            CheckVersion,
            NoUpdateRequired,
            CheckVersionFailed,
            DownloadStart,
            DownloadData,
            DownloadFinish,
            DownloadUseWifi,
            DownloadUseMobileData,
            Finish,
        }

        /// <summary>
        /// Rebuilds the chain on every call and restarts it from the load-file step.
        /// </summary>
        public static void Init()
        {
            HotUpdatePorcessMgr.GetInstance().Init();
        }

        /// <summary>
        /// Does nothing until Init, after the chain ends and while a step has broken it.
        /// </summary>
        public static void Update()
        {
            HotUpdatePorcessMgr.GetInstance().Update();
        }
    }

    /// <summary>
    /// Four-part version; equality, ordering and hashing use only clientVer and resourceVer, while
    /// futureVer and packageCount are only carried through Load and Save.
    /// </summary>
    public class GameVersion : System.IComparable<GameVersion>
    {
        public bool isValid
        {
            get
            {
                // Returns true for every instance, whatever its fields hold.
                return true;
            }
        }

        public int futureVer = 1;
        public int clientVer = 1;
        public int resourceVer = 0;
        public int packageCount = 0;

        public GameVersion(int fv = 1, int cv = 1, int rv = 0, int count = 0)
        {
            futureVer = fv;
            clientVer = cv;
            resourceVer = rv;
            packageCount = count;
        }

        public GameVersion(string versionText)
        {
            Load(versionText);
        }

        public void Load(string versionText)
        {
            futureVer = 1;
            clientVer = 1;
            resourceVer = 0;
            packageCount = 0;
            if (string.IsNullOrEmpty(versionText))
                return;
            string[] parts = versionText.Split('.');
            if (parts.Length == 3)
            {
                // A part that fails to parse becomes 0, since TryParse writes 0 on failure:
                // "2.7.x" gives 2.7.0.0.
                int.TryParse(parts[0], out futureVer);
                int.TryParse(parts[1], out clientVer);
                int.TryParse(parts[2], out resourceVer);
                packageCount = 0;
            }
            else if(parts.Length == 4)
            {
                int.TryParse(parts[0], out futureVer);
                int.TryParse(parts[1], out clientVer);
                int.TryParse(parts[2], out resourceVer);
                int.TryParse(parts[3], out packageCount);
            }
        }

        public string Save()
        {
            return string.Format("{0}.{1}.{2}.{3}", futureVer, clientVer, resourceVer, packageCount);
        }

        public override string ToString()
        {
            // Short form of only the compared fields: clientVer 2 and resourceVer 15 print as
            // "2.15".
            return string.Format("{0}.{1}", clientVer, resourceVer);
        }

        public int CompareTo(GameVersion other)
        {
            // clientVer decides first and resourceVer breaks ties; a null argument throws.
            int res = clientVer.CompareTo(other.clientVer);
            if (res != 0) return res;

            return resourceVer.CompareTo(other.resourceVer);
        }

        public static bool operator ==(GameVersion v1, GameVersion v2)
        {
            // Reads both operands' fields directly, so a null on either side throws
            // NullReferenceException instead of comparing references.
            return v1.clientVer == v2.clientVer && v1.resourceVer == v2.resourceVer;
        }

        public static bool operator !=(GameVersion v1, GameVersion v2)
        {
            return !(v1 == v2);
        }

        public static bool operator >(GameVersion v1, GameVersion v2)
        {
            // Same order as CompareTo: 2.0 > 1.99 because clientVer 2 beats 1 before resourceVer
            // is looked at.
            int i = v1.clientVer.CompareTo(v2.clientVer);
            if (i != 0)
            {
                return i > 0;
            }
            return v1.resourceVer.CompareTo(v2.resourceVer) > 0;
        }

        public static bool operator <(GameVersion v1, GameVersion v2)
        {
            int i = v1.clientVer.CompareTo(v2.clientVer);
            if (i != 0)
            {
                return i < 0;
            }
            return v1.resourceVer.CompareTo(v2.resourceVer) < 0;
        }

        public override bool Equals(object obj)
        {
            // Requires the exact type, so an instance of a subclass never equals a GameVersion.
            if (obj is not GameVersion v || obj.GetType() != typeof(GameVersion))
                return false;
            return this == v;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that == compares, so equal versions hash alike; 1.2 and
            // 2.1 both give 3.
            return clientVer.GetHashCode() ^ resourceVer.GetHashCode();
        }
    }

    /// <summary>
    /// Base chain node. The manager reads IsShouldBreak before IsDone after calling Excute once.
    /// With the defaults, a node that does not override Excute counts as done at once and the chain
    /// moves past it.
    /// </summary>
    public class IHotUpdateProcess
    {
        private IHotUpdateProcess m_next;

        internal void SetNext(IHotUpdateProcess next)
        {
            m_next = next;
        }

        internal IHotUpdateProcess GetNext()
        {
            return m_next;
        }

        internal virtual float GetPercent()
        {
            return 0;
        }

        internal virtual string GetDescription()
        {
            return "";
        }

        /// <summary>
        /// Starts true, so a node counts as done until its Excute clears it.
        /// </summary>
        protected bool m_isDone = true;

        internal virtual bool IsDone()
        {
            return m_isDone;
        }

        /// <summary>
        /// When set, the manager drops the whole chain instead of moving on to GetNext.
        /// </summary>
        protected bool m_shouldbreak = false;

        internal virtual bool IsShouldBreak()
        {
            return m_shouldbreak;
        }

        internal virtual void Excute()
        {

        }
    }

    public class CompareProcess : IHotUpdateProcess
    {
        internal override float GetPercent()
        {
            return 0;
        }

        internal override string GetDescription()
        {
            return "版本校验";
        }

        internal override void Excute()
        {
            Debug.Log("CompareProcess-----------------------");
            // Cleared before the coroutine starts, so the manager cannot advance past this node
            // while Check is still waiting on the network, nor stay stopped by a failed check
            // that Retry runs again.
            m_isDone = false;
            m_shouldbreak = false;
            //先去web服务器上拉个文件ServerVersions.txt看看版本号是多少
            HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.CheckVersion);

            // Excute returns at once and the check runs as a coroutine; Check sets m_isDone and
            // m_shouldbreak when it ends.
            MainShim.StartCoroutine(Check());
        }

        /// <summary>
        /// Parsed form of the server's version list: one "type:version" entry per line.
        /// </summary>
        class ServerResourceVersions
        {
            public Dictionary<int, GameVersion> versions = new Dictionary<int, GameVersion>();
            public int minResourceVerson;
            /// <summary>
            /// Looks up the exact type first, then the entry under key -1, and returns null when
            /// neither exists.
            /// </summary>
            public GameVersion GetVersion(int type)
            {
                GameVersion version;
                if (versions.TryGetValue(type, out version))
                {
                    return version;
                }
                versions.TryGetValue(-1, out version);
                return version;
            }
            public void Load(string text)
            {
                versions.Clear();
                minResourceVerson = 0;
                // Splits on '\n' only; the Trim calls below strip a trailing '\r' from CRLF text.
                string[] versionTexts = text.Split('\n');
                for (int i = 0; i < versionTexts.Length; i++)
                {
                    string[] typeVersions = versionTexts[i].Split(':');
                    // Lines without exactly one colon, such as blank lines, are skipped.
                    if (typeVersions.Length == 2)
                    {
                        // int.Parse throws on a non-numeric type, and the Add below throws on a
                        // type listed twice.
                        int type = int.Parse(typeVersions[0].Trim());
                        GameVersion v = new GameVersion(typeVersions[1].Trim());
                        versions.Add(type, v);
                        // Keeps the smallest resourceVer, with 0 also meaning "not set yet". Given
                        // entries with resourceVer 5, then 3, then 7, the result is 3. After an
                        // entry whose resourceVer is 0, any later line replaces the value.
                        if (minResourceVerson == 0 || minResourceVerson > v.resourceVer)
                        {
                            minResourceVerson = v.resourceVer;
                        }
                    }
                }
            }
        }

        IEnumerator Check()
        {
            HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.CheckVersion);
            ServerResourceVersions versions = new ServerResourceVersions();

            string resUpdateUrl = FrameworkSeams.platform.GetResUpdateUrl();
            // An empty update URL ends the chain with NoUpdateRequired, and no request is sent.
            if (string.IsNullOrEmpty(resUpdateUrl))
            {
                HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.NoUpdateRequired);
                m_isDone = true;
                m_shouldbreak = true;
                yield break;//没设置热更地址,啥都不用做了
            }

            // Plain concatenation, so the update URL is expected to end with a separator.
            string path = resUpdateUrl + "ServerVersions.txt";
            //若是非沙盒环境，但是APK渠道包，则使用SDK提供的热更下载地址文件夹（避免更新时，发生非沙盒重启被拦截）
            if (FrameworkSeams.platform.IsSDKDevelopApk() == true)
            {
                var hotupdateConfigUrl = FrameworkSeams.platform.GetHotUpdateConfigUrl();
                // Keeps the config URL up to its last '/': "a/b/c.txt" gives "a/b", so the list is
                // read from "a/b/ServerVersions.txt".
                var apkRootUrl = hotupdateConfigUrl.Substring(0, hotupdateConfigUrl.LastIndexOf("/"));
                path = apkRootUrl + "/ServerVersions.txt";
            }

            using (UnityWebRequest request = UnityWebRequest.Get(FrameworkSeams.MapUrl(path)))
            {
                yield return request.SendWebRequest();
                // A request error ends the chain with CheckVersionFailed.
                if (!string.IsNullOrEmpty(request.error))
                {
                    HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.CheckVersionFailed);
                    m_isDone = true;
                    m_shouldbreak = true;
                    yield break;//版本服务端没配置好，直接当成游戏处于断网状态
                }


                versions.Load(request.downloadHandler.text);
            }

            // serverVersionType picks the row; with no matching row the -1 row is used. The
            // minimum is stored whatever row is chosen.
            HotUpdatePorcessMgr.serverVersion = versions.GetVersion(HotUpdatePorcessMgr.serverVersionType);
            HotUpdatePorcessMgr.minResourceVerson = versions.minResourceVerson;
            if (!HotUpdatePorcessMgr.serverVersion.isValid)
            {
                HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.CheckVersionFailed);
                m_isDone = true;
                m_shouldbreak = true;
                yield break;//版本太老(向前不兼容)只能走外网包更新
            }
            Debug.Log("NoUpdateRequired1-----------------" + HotUpdatePorcessMgr.localVersion + "  " + HotUpdatePorcessMgr.serverVersion);
            // Compares only clientVer and resourceVer, so versions that differ only in futureVer
            // or packageCount count as equal and no download is made.
            if (HotUpdatePorcessMgr.localVersion == HotUpdatePorcessMgr.serverVersion)
            {
                HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.NoUpdateRequired);

                m_isDone = true;
                m_shouldbreak = true;
                yield break;//没有热更点击进入游戏
            }

            // Leaves m_shouldbreak false, so the manager moves on to the download or zip node.
            m_isDone = true;
        }

        /// <summary>
        /// Runs the same parsing and lookup as Check without any network access.
        /// </summary>
        internal static GameVersion ParseServerVersionsForTests(string text, int type, out int minResourceVerson)
        {
            ServerResourceVersions versions = new ServerResourceVersions();
            versions.Load(text);
            minResourceVerson = versions.minResourceVerson;
            return versions.GetVersion(type);
        }
    }

    public class DownLoadProcess : IHotUpdateProcess
    {
        private static bool m_IsDownloadPaused = false;
        /// <summary>
        /// The setter also pushes the flag onto every request in the current download batch, if one
        /// exists.
        /// </summary>
        public static bool isDownloadPaused
        {
            set
            {
                m_IsDownloadPaused = value;
                Debug.LogError("m_IsDownloadPaused" + value);
                var downloadRequests = HotUpdatePorcessMgr.downloadRequests;
                if (downloadRequests == null)
                {
                    return;
                }

                for (int i = 0; i < downloadRequests.Length; i++)
                {
                    downloadRequests[i].isPaused = value;
                }
            }

            get
            {
                return m_IsDownloadPaused;
            }
        }

        internal override float GetPercent()
        {
            return 0;
        }

        internal override string GetDescription()
        {
            return "开始下载资源";
        }

        internal override void Excute()
        {
            Debug.Log("DownLoadProcess-------------------");
            m_isDone = false;
            m_shouldbreak = false;

            MainShim.StartCoroutine(Download());
        }

        /// <summary>
        /// Chooses the packages to fetch, downloads the server's bundle list for serverVersion, and
        /// queues each bundle that is missing from both the install and local lists.
        /// </summary>
        private System.Collections.IEnumerator Download()
        {
            List<int> packages = new List<int>();
            // Package 0 is fetched only when the installed resource version differs from the
            // server's.
            if (HotUpdatePorcessMgr.installVersion.resourceVer != HotUpdatePorcessMgr.serverVersion.resourceVer)
            {
                packages.Add(0);
            }
            // Package 1 is fetched when the platform needs no runtime update, or when an earlier
            // DownloadPackage run marked it as done.
            if (!FrameworkSeams.platform.IsNeedRuntimeUpdate() || IsPackageDownloaded(1))
            {
                packages.Add(1);
            }
            // Package 2 is always part of the hot update.
            packages.Add(2);

            string resUpdateUrl = FrameworkSeams.platform.GetResUpdateUrl();
            HotUpdatePorcessMgr.serverBundles = new Bundles();
            // Folder named by the server resource version: a base of "res/" and resourceVer 15
            // give "res/15/bundles.txt".
            string path = resUpdateUrl + HotUpdatePorcessMgr.serverVersion.resourceVer + '/' + "bundles.txt";
            using (UnityWebRequest request = UnityWebRequest.Get(FrameworkSeams.MapUrl(path)))
            {
                yield return request.SendWebRequest();
                // Without the list nothing can be compared, so the chain ends with
                // CheckVersionFailed.
                if (!string.IsNullOrEmpty(request.error))
                {
                    Debug.Log("load bundlesFileUrl: " + request.error);
                    HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.CheckVersionFailed);
                    m_isDone = true;
                    m_shouldbreak = true;
                    yield break;//版本服务端没配置好，直接当成游戏没有联网显示进入游戏
                }
                HotUpdatePorcessMgr.serverBundles.Load(request.downloadHandler.data);
            }

            List<Bundles.Info> list = new List<Bundles.Info>();

            foreach (var kv in HotUpdatePorcessMgr.serverBundles.infos)
            {
                Bundles.Info info = kv.Value;
                if (packages.Contains(info.package))//只下这几个包
                {
                    // A bundle is skipped when either the install list or the local list already
                    // has this path at this version.
                    if (!HotUpdatePorcessMgr.installBundles.Contains(info.path, info.version) && !HotUpdatePorcessMgr.localBundles.Contains(info.path, info.version))
                    {
                        // A whole file of the older local version would be taken as done or resumed
                        // into the new one, so it goes first.
                        Bundles.Info old = HotUpdatePorcessMgr.localBundles.GetInfo(info.path);
                        if (old != null && FileEx.GetSize(PersistantDataFile.dir + old.GetLocalPath()) == old.size)
                            FileEx.Delete(PersistantDataFile.dir + old.GetLocalPath());
                        list.Add(info);
                    }
                }
            }
            // Yielding the nested enumerator makes this coroutine wait for DownloadBundles, which
            // returns only after every request has finished without error.
            yield return DownloadBundles(list, 0);//安装包的资源直接进下载队伍,进度好算些
            m_isDone = true;
        }

        public static Coroutine DoDownloadPackage(int package, Action<long, long> callBack, Action<HotUpdateManager.Message> sendMessage)
        {
            return MainShim.StartCoroutine(DownloadPackage(package, callBack, sendMessage));
        }

        /// <summary>
        /// Downloads one package outside the chain. It queues every local bundle of that package
        /// whose file on disk is not its listed size, fetches them in batches, and marks the
        /// package done in PlayerPrefs.
        /// </summary>
        public static IEnumerator DownloadPackage(int package, Action<long, long> callBack, Action<HotUpdateManager.Message> sendMessage)
        {
            // Replaces any existing handler, so the chain's messages also go to this caller from
            // now on.
            HotUpdatePorcessMgr.onMessage = sendMessage;
            List<Bundles.Info> infos = new List<Bundles.Info>();
            long total = 0;

            int checkedCount = 0;
            foreach (var kv in HotUpdatePorcessMgr.localBundles.infos)
            {
                Bundles.Info info = kv.Value;
                if (info.package == package)
                {
                    if (FileEx.GetSize(PersistantDataFile.dir + info.GetLocalPath()) != info.size)
                    {
                        infos.Add(info);
                        total += info.size;
                    }
                }
                // Yields one frame after every 21 entries checked (checkCount + 1), which spreads
                // the file-size checks over frames.
                if (++checkedCount > checkCount)
                {
                    checkedCount = 0;
                    yield return null;
                }
            }

            Dictionary<int, List<Bundles.Info>> dictInfos = new Dictionary<int, List<Bundles.Info>>();
            for (int i = 0; i < infos.Count; i++)
            {
                // Groups files in batches of packCount: 2500 files give batches 0, 1 and 2 with
                // 1000, 1000 and 500 files.
                int index = i / packCount;
                List<Bundles.Info> infosPart;
                if (!dictInfos.TryGetValue(index, out infosPart))
                {
                    infosPart = new List<Bundles.Info>();
                    dictInfos.Add(index, infosPart);
                }
                infosPart.Add(infos[i]);
            }
            HotUpdatePorcessMgr.totalDownloadSize = total;
            // Cleared so that the single callback below reports 0 bytes done against the new
            // total.
            HotUpdatePorcessMgr.downloadRequests = null;

            callBack?.Invoke(HotUpdatePorcessMgr.currentDownloadSize, HotUpdatePorcessMgr.totalDownloadSize);

            foreach (var kv in dictInfos)
            {
                var infosPart = kv.Value;
                // Batches run one after another; each batch replaces downloadRequests, so progress
                // and pause apply only to the running batch.
                yield return DonwloadBundlesPackage(infosPart, -1);
            }
            // Set after every batch has ended. DonwloadBundlesPackage waits only on isDone, so a
            // request that ended in error is found here by its file's size and fails the package.
            if (infos.Exists(info => FileEx.GetSize(PersistantDataFile.dir + info.GetLocalPath()) != info.size))
            {
                sendMessage?.Invoke(HotUpdateManager.Message.CheckVersionFailed);
                yield break;
            }
            // Reached only when every queued file now has its listed size.
            SetPackageDownloaded(package);
            sendMessage?.Invoke(HotUpdateManager.Message.DownloadFinish);
        }

        /// <summary>
        /// Publishes the batch as the current requests, so the pause setter and the progress
        /// properties see it, then waits until each request reports isDone.
        /// </summary>
        private static System.Collections.IEnumerator DonwloadBundlesPackage(List<Bundles.Info> infos, int priority)
        {
            var requests = new DownloadRequest[infos.Count];
            HotUpdatePorcessMgr.downloadRequests = requests;
            for (int i = 0; i < infos.Count; i++)
            {
                requests[i] = BundlesFile.Download(infos[i], priority, -1);
            }

            while (true)
            {
                bool done = true;
                for (int i = 0; i < requests.Length; i++)
                {
                    if (!requests[i].isDone)
                    {
                        done = false;
                        break;
                    }
                }
                if (done)
                {
                    break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// packCount is the batch size for DownloadPackage; checkCount sets how many entries it
        /// checks per frame.
        /// </summary>
        static int packCount = 1000;
        static int checkCount = 20;

        /// <summary>
        /// Starts every request up front, then loops each frame. It handles network type and pause
        /// state and ends only when all requests are done with no error.
        /// </summary>
        private static IEnumerator DownloadBundles(List<Bundles.Info> infos, int priority)
        {
            HotUpdatePorcessMgr.totalDownloadSize = 0;
            HotUpdatePorcessMgr.totalDownloadCount = infos.Count;
            var requests = new DownloadRequest[infos.Count];
            HotUpdatePorcessMgr.downloadRequests = requests;
            for (int i = 0; i < infos.Count; i++)
            {
                var req = BundlesFile.Download(infos[i], priority, -1);
                requests[i] = req;
                // The total is summed from the requests' own sizes, and downloadProgress divides
                // by it.
                HotUpdatePorcessMgr.totalDownloadSize += req.size;
            }

            while (true)
            {
                // Sent on entry and again each time a user pause leaves the inner loop, which
                // happens every frame while the user pause holds.
                HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.DownloadStart);
                bool errorSent = false;

                //处理手机网络状态
                while (true)
                {
                    // On Wi-Fi, an automatic pause is lifted and DownloadUseWifi is sent, unless
                    // the user paused.
                    if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork)
                    {
                        if (isDownloadPaused && !HotUpdatePorcessMgr.userPauseDown)
                        {
                            isDownloadPaused = false;
                            HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.DownloadUseWifi);
                        }
                    }
                    else if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
                    {
                        // On mobile data, a pause is lifted only after consent and without a user
                        // pause; with no consent, the download is paused once and
                        // DownloadUseMobileData asks for it.
                        if (isDownloadPaused)
                        {
                            if (HotUpdatePorcessMgr.useMobileData && !HotUpdatePorcessMgr.userPauseDown)
                            {
                                isDownloadPaused = false;
                            }
                        }
                        else if (!HotUpdatePorcessMgr.useMobileData)
                        {
                            isDownloadPaused = true;
                            HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.DownloadUseMobileData);
                        }
                    }

                    // A user pause takes one frame and then leaves for the outer loop; an
                    // automatic pause stays in this loop, skipping the completion check.
                    if (HotUpdatePorcessMgr.userPauseDown)
                    {
                        yield return null;
                        break;//用户手动暂停，无条件挂起
                    }
                    else if (isDownloadPaused)
                    {
                        yield return null;
                        continue;//非用户手动暂停，但是一些情况下挂起
                    }

                    bool done = true;
                    var currentRequests = HotUpdatePorcessMgr.downloadRequests;
                    // Stops at the first request that is unfinished or failed, so a single failure
                    // keeps the whole set from counting as done.
                    for (int i = 0; i < currentRequests.Length; i++)
                    {
                        if (!currentRequests[i].isDone)
                        {
                            done = false;
                            break;
                        }
                        else if (currentRequests[i].isError)
                        {
                            // errorSent is reset on each pass of the outer loop, so the failure
                            // message is sent at most once per pass.
                            if (!errorSent)
                            {
                                HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.CheckVersionFailed);
                            }
                            errorSent = true;
                            done = false;
                            break;
                        }
                    }
                    // Sent every frame that is not paused, so listeners can poll the progress
                    // properties.
                    HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.DownloadData);
                    if (done)
                    {
                        HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.DownloadFinish);
                        // Cleared so currentDownloadSize and currentDownloadCount report 0 after a
                        // finished download.
                        HotUpdatePorcessMgr.downloadRequests = null;
                        yield break;
                    }
                    yield return null;
                }
            }
        }

        public static bool IsPackageDownloaded(int package)
        {
            // A missing key reads as 0, so a package counts as downloaded only after
            // SetPackageDownloaded has run for it.
            return PlayerPrefs.GetInt(GetPackageDownloadedKey(package)) != 0;
        }

        static string GetPackageDownloadedKey(int package)
        {
            return "HotUpdate_PackageDownloaded_" + package;
        }

        public static void SetPackageDownloaded(int package)
        {
            PlayerPrefs.SetInt(GetPackageDownloadedKey(package), 1);
            // Written to disk at once, so the flag is kept if the app stops right afterwards.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Resets only this class's pause flag; HotUpdatePorcessMgr.ResetForTests clears the shared
        /// state.
        /// </summary>
        internal static void ResetForTests()
        {
            m_IsDownloadPaused = false;
        }
    }

    /// <summary>
    /// Zip-mode node. Excute does nothing and m_isDone stays true, so the manager moves to the
    /// decompress node in the same call. Its pause flag is separate from DownLoadProcess's and does
    /// not touch any request.
    /// </summary>
    public class DownLoadZipProcess : IHotUpdateProcess
    {
        public DownloadRequest[] downloadRequests = null;
        public bool useMobileData = false;
        public long totalDownloadSize = 0;
        public int totalDownloadCount = 0;
        public int totalClearCount = 0;
        public int currentClearCount = 0;
        private static bool m_IsDownloadPaused = false;
        public static bool isDownloadPaused
        {
            set
            {
                m_IsDownloadPaused = value;
            }

            get
            {
                return m_IsDownloadPaused;
            }
        }

        internal override float GetPercent()
        {
            return 0;
        }

        internal override string GetDescription()
        {
            return "";
        }

        internal override void Excute()
        {
        }

        private bool IsPackageDownloaded(int package)
        {
            return DownLoadProcess.IsPackageDownloaded(package);
        }

        private string GetPackageDownloadedKey(int package)
        {
            return "HotUpdate_PackageDownloaded_" + package;
        }
    }

    public class FinalProcess : IHotUpdateProcess
    {
        int m_totalClearCount = 0;
        int m_currentClearCount = 0;
        internal override float GetPercent()
        {
            return 0;
        }

        internal override string GetDescription()
        {
            return "版本更新完成";
        }

        internal override void Excute()
        {
            Debug.Log("FinalProcess------------------" + HotUpdatePorcessMgr.serverVersion.Save());
            // Saves the server's bundle list under the file named for the server version before
            // writing version.txt. version.txt uses the four-part Save form.
            PersistantDataFile.Save(ResourceAsset.GetBundlesFile(HotUpdatePorcessMgr.serverVersion), HotUpdatePorcessMgr.serverBundles.Save());
            PersistantDataFile.SaveText("version.txt", HotUpdatePorcessMgr.serverVersion.Save());
            GameVersion ver = HotUpdatePorcessMgr.serverVersion;
            FrameworkSeams.platform.ResUpdateSuccess($"{ver.futureVer}.{ver.clientVer}.{ver.resourceVer}");
            //版本和资源文件都更新成功了
            HotUpdatePorcessMgr.localBundles = HotUpdatePorcessMgr.serverBundles;
            // From here on, the server's version and bundle list count as local.
            HotUpdatePorcessMgr.localVersion = HotUpdatePorcessMgr.serverVersion;
            // Cleared before the coroutine starts, so the manager holds this node until
            // DisposeDownload sets it again.
            m_isDone = false;
            MainShim.StartCoroutine(DisposeDownload());
        }

        private IEnumerator DisposeDownload()
        {
            //确保换场景前才清除这个值
            HotUpdatePorcessMgr.useMobileData = false;
            // Once done, the manager follows GetNext, which is null for this last node, and the
            // chain ends.
            m_isDone = true;
            HotUpdatePorcessMgr.SendMessage(HotUpdateManager.Message.Finish);
            yield break;
        }
    }

    /// <summary>
    /// Holds the chain's current node and the static state that every step reads and writes.
    /// </summary>
    public class HotUpdatePorcessMgr
    {
        /// <summary>
        /// Three pairs: install (shipped with the app), local (last saved) and server (fetched by
        /// CompareProcess and DownLoadProcess).
        /// </summary>
        public static GameVersion installVersion;
        public static Bundles installBundles;

        public static GameVersion localVersion;
        public static Bundles localBundles;

        public static GameVersion serverVersion;
        public static Bundles serverBundles;

        public static int serverVersionType;
        public static int minResourceVerson;

        IHotUpdateProcess m_prevProcessNode;
        IHotUpdateProcess m_curprocessNode;
        /// <summary>
        /// Created on first GetInstance; ResetForTests drops it so the next call makes a new one.
        /// </summary>
        static HotUpdatePorcessMgr m_instance;

        public static System.Action<HotUpdateManager.Message> onMessage;
        /// <summary>
        /// Requests of the running download or batch; null when none is active.
        /// </summary>
        public static DownloadRequest[] downloadRequests = null;
        public static bool useMobileData = false;//是否同意过使用手机流量下载, 此值重置时机: 切换场景(FinalProcess类) / 进游戏(HotUpdateComponent类)
        /// <summary>
        /// User pause flag. DownloadBundles only reads it; unlike isDownloadPaused, it holds the
        /// download even on Wi-Fi.
        /// </summary>
        public static bool userPauseDown;
        public static long totalDownloadSize = 0;
        public static int totalDownloadCount = 0;
        public static int totalClearCount = 0;
        public static int currentClearCount = 0;

        public static HotUpdatePorcessMgr GetInstance()
        {
            if (m_instance == null)
            {
                m_instance = new HotUpdatePorcessMgr();
            }
            return m_instance;
        }

        /// <summary>
        /// Sums currentSize over the current requests only, so during DownloadPackage it covers
        /// just the running batch.
        /// </summary>
        public static long currentDownloadSize
        {
            get
            {
                var downloadRequests = HotUpdatePorcessMgr.downloadRequests;
                if (downloadRequests == null)
                {
                    return 0;
                }

                long currentDownloadSize = 0;
                for (int i = 0; i < downloadRequests.Length; i++)
                {
                    currentDownloadSize += downloadRequests[i].currentSize;
                }
                return currentDownloadSize;
            }
        }

        public static float downloadProgress
        {
            get
            {
                // Float division: with totalDownloadSize 0 the result is NaN, or infinity if some
                // bytes were counted.
                return currentDownloadSize / (float)totalDownloadSize;
            }
        }

        /// <summary>
        /// Counts requests that have ended, including those that ended in error.
        /// </summary>
        public static int currentDownloadCount
        {
            get
            {

                var downloadRequests = HotUpdatePorcessMgr.downloadRequests;
                if (downloadRequests == null)
                {
                    return 0;
                }

                int currentDownloadCount = 0;
                for (int i = 0; i < downloadRequests.Length; i++)
                {
                    if (downloadRequests[i].isDone)
                    {
                        currentDownloadCount++;
                    }
                }
                return currentDownloadCount;
            }
        }

        public static float clearProgress
        {
            get
            {
                // With totalClearCount 0 this gives NaN or infinity, as downloadProgress does.
                return currentClearCount / (float)totalClearCount;
            }
        }

        internal void Init()
        {
            //第一步复制bundles.txt资源到本地的文件
            IHotUpdateProcess loadFileProcess = FrameworkSeams.CreateLoadFileProcess();
            //第二步比较和服务器的版本
            var compareProcess = new CompareProcess();
            var finalProcess = new FinalProcess();
            loadFileProcess.SetNext(compareProcess);
            // The download config picks the branch: zip then decompress, or per-bundle download;
            // both end at FinalProcess.
            if (ResourceAsset.instance.downloadConfig.useZip)
            {
                //第三步自己下载所需包体
                var zipProcess = new DownLoadZipProcess();
                //第四步解压包体到instance.dataPath中
                var decompressProcess = FrameworkSeams.CreateDeCompressProcess();
                compareProcess.SetNext(zipProcess);

                zipProcess.SetNext(decompressProcess);
                decompressProcess.SetNext(finalProcess);
            }
            else
            {
                //第三步自己下载所需包体
                var downloadProcess = new DownLoadProcess();
                compareProcess.SetNext(downloadProcess);
                downloadProcess.SetNext(finalProcess);
            }
            //最后一步设置一下版本号，比较好的管理回滚问题
            m_prevProcessNode = null;
            // A null previous node makes the next Excute call run the load-file node's Excute.
            m_curprocessNode = loadFileProcess;
        }

        internal void Update()
        {
            // Does nothing once Excute has dropped the chain after a break or after the last node.
            if (m_curprocessNode == null)
                return;

            if (m_curprocessNode.IsShouldBreak())
            {
                return;
            }

            Excute();
        }

        internal void Excute()
        {
            if (m_curprocessNode == null)
                return;
            // Each node's Excute runs once, on the first call that finds it current; later calls
            // only poll its flags.
            if (m_curprocessNode != m_prevProcessNode)
            {
                Debug.Log("Excute-------------------");
                m_curprocessNode.Excute();
                m_prevProcessNode = m_curprocessNode;
            }
            // A break clears both nodes, so Update stays idle until Init builds the chain again.
            if (m_curprocessNode.IsShouldBreak())
            {
                m_prevProcessNode = null;
                m_curprocessNode = null;
            }
            else if (m_curprocessNode.IsDone())
            {
                // Moves at most one node per call; the next node's Excute runs on the following
                // call.
                m_curprocessNode = m_curprocessNode.GetNext();
            }
        }

        //补救失败啥的
        internal void Retry()
        {
            // Runs the current node's Excute again without resetting the previous node, so Excute
            // will not call it a second time; it does nothing once the chain has been dropped.
            if (m_curprocessNode != null)
            {
                m_curprocessNode.Excute();
            }
        }

        void Dispose()
        {
            m_prevProcessNode = null;
            m_curprocessNode = null;
        }

        internal static void SendMessage(HotUpdateManager.Message message)
        {
            // With no handler set, the message is dropped.
            onMessage?.Invoke(message);
        }

        void UpdateClientApp()
        {
            //没有更新信息APK强制更新
            Application.OpenURL("https://www.baidu.com/");
        }

        /// <summary>
        /// Null before Init, after the last node and after a break.
        /// </summary>
        internal IHotUpdateProcess currentProcess
        {
            get
            {
                return m_curprocessNode;
            }
        }

        /// <summary>
        /// Returns every static field to its default, including the singleton.
        /// </summary>
        internal static void ResetForTests()
        {
            installVersion = null;
            installBundles = null;
            localVersion = null;
            localBundles = null;
            serverVersion = null;
            serverBundles = null;
            serverVersionType = 0;
            minResourceVerson = 0;
            m_instance = null;
            onMessage = null;
            downloadRequests = null;
            useMobileData = false;
            userPauseDown = false;
            totalDownloadSize = 0;
            totalDownloadCount = 0;
            totalClearCount = 0;
            currentClearCount = 0;
        }
    }
}
