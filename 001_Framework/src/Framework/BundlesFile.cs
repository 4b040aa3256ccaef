/*
 * Finds and reads bundle files and schedules their downloads. Exists, GetSize, Load and LoadText
 * choose a source from ResourceAsset.instance.mode. Below RawData they prefer a file under the
 * local hot-update directory and fall back to streaming assets. In HotUpdate they check the local
 * bundle list and the installed bundles to choose between streaming assets and persistent data.
 * Any other mode gives false, 0 or null. Downloads are DownloadTasks kept in a list sorted by
 * priority and in a map by path; UpdateTaskes retires finished tasks and starts pending ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Framework
{
    public static class BundlesFile
    {
        /// <summary>
        /// Subfolder prefix for bundle paths; the methods below write the same literal inline.
        /// </summary>
        public const string BUNDLES_DIR = "Bundles/";

        /// <summary>
        /// Kept in ascending priority, so the end of the list holds the tasks that UpdateTaskes
        /// serves first.
        /// </summary>
        public static List<DownloadTask> downloadTaskes = new List<DownloadTask>();

        /// <summary>
        /// Holds the same tasks as downloadTaskes, keyed by path. Both collections must always be
        /// changed together.
        /// </summary>
        private static Dictionary<string, DownloadTask> m_DownloadTaskMap = new Dictionary<string, DownloadTask>();

        /// <summary>
        /// Cap on how many tasks are counted as active in one UpdateTaskes pass.
        /// </summary>
        public static int maxDownloadTask = 2;

        public static void Update()
        {
            UpdateTaskes();
        }

        internal static string LocalHotUpdateFile(string path)
        {
            // There is no local override when no override directory is set, when no ResourceAsset
            // exists, or when the mode is RawData or above.
            if (string.IsNullOrEmpty(FrameworkSeams.localHotUpdateDir) || ResourceAsset.instance == null || ResourceAsset.instance.mode >= ResourceMode.RawData)
            {
                return null;
            }
            string localFile = FrameworkSeams.localHotUpdateDir + "Bundles/" + path;
            if (!File.Exists(localFile))
            {
                return null;
            }
            // The hit hook receives the bundle path, not the full file path.
            if (FrameworkSeams.onLocalHotUpdateHit != null)
            {
                FrameworkSeams.onLocalHotUpdateHit(path);
            }
            return localFile;
        }

        public static bool Exists(string path)
        {
            ResourceMode mode = ResourceAsset.instance.mode;
            if (mode < ResourceMode.RawData)
            {
                if (LocalHotUpdateFile(path) == null)
                {
                    return StreamingAssetsFile.Exists("Bundles/" + path);
                }
                return true;
            }
            if (mode != ResourceMode.HotUpdate)
            {
                return false;
            }
            // A bundle missing from the local list is looked for in streaming assets. One
            // installed at the listed version counts as present. Otherwise the file must exist
            // under persistent data at info.GetLocalPath().
            Bundles.Info info = HotUpdatePorcessMgr.localBundles.GetInfo(path);
            if (info == null) return StreamingAssetsFile.Exists("Bundles/" + path);
            if (HotUpdatePorcessMgr.installBundles.Contains(path, info.version))
            {
                return true;
            }
            return PersistantDataFile.Exists(info.GetLocalPath());
        }

        public static int GetSize(string path)
        {
            ResourceMode mode = ResourceAsset.instance.mode;
            if (mode < ResourceMode.RawData)
            {
                string localFile = LocalHotUpdateFile(path);
                if (localFile == null)
                {
                    return StreamingAssetsFile.GetSize("Bundles/" + path);
                }
                return (int)new FileInfo(localFile).Length;
            }
            if (mode != ResourceMode.HotUpdate)
            {
                return 0;
            }
            // In HotUpdate the size comes from the local bundle list; only a bundle not listed
            // there is sized from streaming assets.
            return HotUpdatePorcessMgr.localBundles.GetInfo(path)?.size ?? StreamingAssetsFile.GetSize("Bundles/" + path);
        }

        public static byte[] Load(string path)
        {
            ResourceMode mode = ResourceAsset.instance.mode;
            if (mode < ResourceMode.RawData)
            {
                string localFile = LocalHotUpdateFile(path);
                if (localFile == null)
                {
                    return StreamingAssetsFile.Load("Bundles/" + path);
                }
                return File.ReadAllBytes(localFile);
            }
            if (mode != ResourceMode.HotUpdate)
            {
                return null;
            }
            Bundles.Info info = HotUpdatePorcessMgr.localBundles.GetInfo(path);
            // Bundles not in the local list, or installed at their listed version, are read from
            // streaming assets; all others are read from persistent data.
            if (info == null || HotUpdatePorcessMgr.installBundles.Contains(path, info.version))
            {
                return StreamingAssetsFile.Load("Bundles/" + path);
            }
            return PersistantDataFile.Load("Bundles/" + path);
        }

        public static string LoadText(string path, Encoding encoding)
        {
            ResourceMode mode = ResourceAsset.instance.mode;
            if (mode < ResourceMode.RawData)
            {
                string localFile = LocalHotUpdateFile(path);
                if (localFile == null)
                {
                    return StreamingAssetsFile.LoadText("Bundles/" + path, encoding);
                }
                return File.ReadAllText(localFile, encoding);
            }
            if (mode != ResourceMode.HotUpdate)
            {
                return null;
            }
            Bundles.Info info = HotUpdatePorcessMgr.localBundles.GetInfo(path);
            if (info == null || HotUpdatePorcessMgr.installBundles.Contains(path, info.version))
            {
                return StreamingAssetsFile.LoadText("Bundles/" + path, encoding);
            }
            return PersistantDataFile.LoadText("Bundles/" + path, encoding);
        }

        public static DownloadRequest Download(Bundles.Info info, int priority = 0, int retryCount = 0)
        {
            // There is one task per path. Asking again reuses the existing task and moves it only
            // when its priority changes.
            DownloadTask downloadTask = FindDownloadTask(info.path);
            if (downloadTask != null)
            {
                if (downloadTask.priority != priority)
                {
                    downloadTask.priority = priority;
                    // Queued again at its new place, so the list stays in priority order.
                    downloadTaskes.Remove(downloadTask);
                    m_DownloadTaskMap.Remove(downloadTask.path);
                    InsertTask(downloadTask);
                }
            }
            else
            {
                // Create can mark the task done at once when the file on disk already has the full
                // size; UpdateTaskes then removes it.
                downloadTask = DownloadTask.Create(info, priority, retryCount);
                InsertTask(downloadTask);
            }
            // Each call gets a new request wrapper around the shared task.
            return new DownloadRequest(downloadTask);
        }

        public static DownloadTask FindDownloadTask(string path)
        {
            if (!m_DownloadTaskMap.TryGetValue(path, out var value))
            {
                return null;
            }
            return value;
        }

        private static void InsertTask(DownloadTask task)
        {
            // Dictionary.Add throws on a duplicate path, so callers must check FindDownloadTask
            // first, as Download does.
            m_DownloadTaskMap.Add(task.path, task);
            for (int i = 0; i < downloadTaskes.Count; i++)
            {
                // The task is inserted before the first task of equal or higher priority. For
                // example, priorities [0, 5] plus a new 5 give [0, 5 new, 5 old]. Because scanning
                // starts at the end, the older task of the same priority is served first.
                if (task.priority <= downloadTaskes[i].priority)
                {
                    downloadTaskes.Insert(i, task);
                    return;
                }
            }
            downloadTaskes.Add(task);
        }

        public static void UpdateTaskes()
        {
            int activeCount = 0;
            // Walks from the end so the highest priorities are handled first and RemoveAt does not
            // shift the entries still to be visited.
            for (int i = downloadTaskes.Count - 1; i >= 0; i--)
            {
                DownloadTask downloadTask = downloadTaskes[i];
                // Finished tasks leave both collections and take no slot.
                if (downloadTask.isDone)
                {
                    downloadTaskes.RemoveAt(i);
                    m_DownloadTaskMap.Remove(downloadTask.path);
                    continue;
                }
                if (!downloadTask.isLoading)
                {
                    // A task with negative priority starts only when nothing else in this pass is
                    // active, and the scan stops there either way. For example, with pending
                    // priorities [-1, 0], the 0 task starts, activeCount becomes 1, and the -1
                    // task waits.
                    if (downloadTask.priority < 0)
                    {
                        if (activeCount == 0)
                        {
                            downloadTask.Load(true);
                        }
                        break;
                    }
                    downloadTask.Load(true);
                }
                // Tasks already loading count against the cap along with those started now. With
                // maxDownloadTask 2 and priorities [0, 5, 5], the two 5 tasks run and the 0 task
                // waits.
                activeCount++;
                if (activeCount >= maxDownloadTask)
                {
                    break;
                }
            }
        }

        public static void Clear()
        {
            for (int i = 0; i < downloadTaskes.Count; i++)
            {
                DownloadTask downloadTask = downloadTaskes[i];
                // Each task is expected to hold exactly one reference here; any other count is
                // logged before the task is destroyed.
                if (downloadTask.refCount - 1 != 0)
                {
                    Debug.LogWarning(string.Format("bundle {0}'s ref is {1} on destroy!", downloadTask.path, downloadTask.refCount - 1));
                }
                downloadTaskes[i].Destroy();
            }
            downloadTaskes.Clear();
            m_DownloadTaskMap.Clear();
        }

        internal static void ResetForTests()
        {
            // Drops the tasks without destroying them and restores the default cap of 2.
            downloadTaskes.Clear();
            m_DownloadTaskMap.Clear();
            maxDownloadTask = 2;
        }
    }
}
