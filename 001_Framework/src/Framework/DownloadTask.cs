/*
 * Downloads one bundle into persistent data, resuming from whatever part of the file already
 * exists. Init computes the local path and marks the task done if the file already has the size
 * given in the bundle info. LoadAsync then opens the file for append, asks the server for the
 * remaining bytes with a Range header, and loops through pause waits, stall aborts and retries
 * until the file is complete or the retry budget runs out. Progress flows from
 * DownloadHandlerStream into OnReceiveData, which advances currentSize and notifies
 * downloadDataCallback.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Framework
{
    public class DownloadTask : BaseTask
    {
        /// <summary>
        /// Read by BundlesFile to order and start tasks. Higher values run first, and negative
        /// values run only when nothing else is active.
        /// </summary>
        public int priority;

        /// <summary>
        /// Remaining attempts. A value of 0 means errors are retried without limit.
        /// </summary>
        private int m_RetryCount;

        private Bundles.Info m_Info;

        private string m_DownloadPath;

        public UnityWebRequest webRequest;

        /// <summary>
        /// Bytes stored in the download file. It starts from the file's length and grows with each
        /// received chunk.
        /// </summary>
        public int currentSize;

        public Action<int> downloadDataCallback;

        private bool m_IsPaused;

        /// <summary>
        /// Start of the current stall-detection window in WaitForDownload, paired with m_StartSize.
        /// </summary>
        private float m_StartTime;

        private int m_StartSize;

        public override float progress
        {
            get
            {
                if (!m_IsDone)
                {
                    return (float)currentSize / (float)m_Info.size;
                }
                return 1f;
            }
        }

        public int size
        {
            get
            {
                if (m_Info == null)
                {
                    return 0;
                }
                return m_Info.size;
            }
        }

        public bool isPaused
        {
            get
            {
                return m_IsPaused;
            }
            set
            {
                if (m_IsPaused != value)
                {
                    m_IsPaused = value;
                    // Pausing disposes the live request, which ends its transfer. LoadAsync then
                    // waits in 0.1-second steps until unpaused and resumes from the bytes already
                    // stored.
                    if (value && webRequest != null)
                    {
                        webRequest.Dispose();
                        webRequest = null;
                    }
                }
            }
        }

        public string downloadPath => m_DownloadPath;

        public static DownloadTask Create(Bundles.Info info, int priority, int retryCount)
        {
            DownloadTask downloadTask = new DownloadTask();
            downloadTask.Init(info, priority, retryCount);
            return downloadTask;
        }

        public void Init(Bundles.Info info, int priority, int retryCount)
        {
            m_IsPaused = false;
            path = info.path;
            m_Info = info;
            this.priority = priority;
            m_RetryCount = retryCount;
            m_DownloadPath = PersistantDataFile.dir + info.GetLocalPath();
            // FileEx.GetSize gives 0 for a missing file, so a fresh download starts at 0.
            currentSize = FileEx.GetSize(m_DownloadPath);
            if (currentSize == info.size)
            {
                SetDone(null);
            }
        }

        private IEnumerator WaitForDownload()
        {
            m_StartTime = Time.unscaledTime;
            m_StartSize = currentSize;
            UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();
            while (!operation.isDone)
            {
                // After each 6 seconds of unscaled time, a request that received at least 1024
                // bytes gets a new window, and one that received less is aborted. For example, 800
                // bytes in 6 seconds aborts the request, while 2048 bytes resets the clock.
                if (Time.unscaledTime - m_StartTime > 6f)
                {
                    if (currentSize - m_StartSize > 1023)
                    {
                        m_StartTime = Time.unscaledTime;
                        m_StartSize = currentSize;
                    }
                    else
                    {
                        webRequest.Abort();
                    }
                }
                yield return null;
            }
        }

        protected override IEnumerator LoadAsync()
        {
            DirectoryEx.CreateDirectoryForFile(m_DownloadPath);
            // Append mode keeps a partial file and places writes at its end, matching the start of
            // the Range request.
            using (FileStream fs = new FileStream(m_DownloadPath, FileMode.Append, FileAccess.Write))
            {
                // Uses the length of the file actually opened, in case it changed since Init.
                currentSize = (int)fs.Length;
                if ((m_Info?.size ?? 0) == currentSize)
                {
                    SetDone(null);
                    yield break;
                }
                while (true)
                {
                    if (m_IsPaused)
                    {
                        yield return new WaitForSeconds(0.1f);
                        continue;
                    }
                    using (webRequest = new UnityWebRequest(FrameworkSeams.MapUrl(GetDownloadUrl())))
                    {
                        webRequest.timeout = 120000;
                        webRequest.downloadHandler = new DownloadHandlerStream(webRequest, fs, m_Info.size, currentSize, OnReceiveData);
                        // Asks only for the bytes from currentSize to the end; for example,
                        // "bytes=400-" when 400 bytes are stored.
                        webRequest.SetRequestHeader("Range", $"bytes={currentSize}-");
                        yield return WaitForDownload();
                        // A request disposed by a pause, a short transfer without error, or a
                        // pause starts another round from the new currentSize.
                        if (webRequest == null || (currentSize < (m_Info?.size ?? 0) && !webRequest.isNetworkError && !webRequest.isHttpError) || m_IsPaused)
                        {
                            continue;
                        }
                        if (webRequest.isNetworkError || webRequest.isHttpError)
                        {
                            // Counts down only when a budget was given. With retryCount 3, the
                            // first two errors lower it to 2 and 1 and retry after 0.1 seconds;
                            // the third lowers it to 0 and fails the task with the request's
                            // error.
                            if (m_RetryCount - 1 >= 0)
                            {
                                m_RetryCount--;
                                if (m_RetryCount == 0)
                                {
                                    SetError(webRequest.error);
                                    webRequest = null;
                                    break;
                                }
                            }
                            yield return new WaitForSeconds(0.1f);
                            continue;
                        }
                        // Reached when the transfer ended without error and currentSize has
                        // reached the expected size.
                        SetDone(null);
                        webRequest = null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Called by the handler after each chunk is written.
        /// </summary>
        private void OnReceiveData(int dataLength)
        {
            currentSize += dataLength;
            if (downloadDataCallback != null)
            {
                downloadDataCallback(dataLength);
            }
        }

        private string GetDownloadUrl()
        {
            // The URL is the platform's resource update URL, then the server resource version,
            // "/Bundles/" and the bundle path. LoadAsync passes it through FrameworkSeams.MapUrl.
            return new StringBuilder().Append(FrameworkSeams.platform.GetResUpdateUrl()).Append(HotUpdatePorcessMgr.serverVersion.resourceVer)
                .Append("/")
                .Append("Bundles/")
                .Append(path)
                .ToString();
        }

        private void DestroyWebRequest()
        {
            if (webRequest != null)
            {
                webRequest.Dispose();
                webRequest = null;
            }
        }

        public override void StopLoad()
        {
            // The live request is disposed before the base stop runs.
            DestroyWebRequest();
            base.StopLoad();
        }

        public override void Destroy()
        {
            base.Destroy();
        }

        public override void Disconnect()
        {
        }
    }
}
