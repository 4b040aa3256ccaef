/*
 * Wraps a shared DownloadTask for one caller. It forwards the size, the downloaded byte count and
 * the pause state, and gives 0 or false when there is no task.
 */
using System;
using UnityEngine.Networking;

namespace Framework
{
    public class DownloadRequest : BaseRequest
    {
        public DownloadTask task => (DownloadTask)base.task;

        public int size
        {
            get
            {
                if (task == null)
                {
                    return 0;
                }
                return task.size;
            }
        }

        public int currentSize
        {
            get
            {
                if (task == null)
                {
                    return 0;
                }
                return task.currentSize;
            }
        }

        public bool isPaused
        {
            get
            {
                if (task != null)
                {
                    return task.isPaused;
                }
                return false;
            }
            set
            {
                if (task != null)
                {
                    // Pausing through any request pauses the shared task for every holder.
                    task.isPaused = value;
                }
            }
        }

        public DownloadRequest(DownloadTask task)
            : base(task)
        {
        }

        public void AddDownloadDataCallback(Action<DownloadRequest, int> callback)
        {
            // A local copy, because the task property casts base.task on every read.
            DownloadTask downloadTask = task;
            if (downloadTask != null)
            {
                // Each call adds another handler to the task. The wrapper passes this request to
                // callback along with the byte count of each chunk.
                downloadTask.downloadDataCallback += delegate(int n)
                {
                    callback(this, n);
                };
            }
        }
    }
}
