/*
 * Wraps a reference-counted BaseTask in a handle that coroutines can yield on: the constructor
 * retains the task, Dispose unhooks pending callbacks and releases it, and a null task marks the
 * handle as disposed. Status properties forward to the task, and a disposed handle reads as done
 * and failed with "request canceled", with zero progress and no result.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Framework
{
    public class BaseRequest : IEnumerator, IDisposable
    {
        public BaseRequest(BaseTask task)
        {
            this.task = task;
            task.Retain();
        }

        public BaseTask task;

        public string path
        {
            get => task?.path ?? string.Empty;
        }

        public float progress
        {
            get => task?.progress ?? 0;
        }

        public virtual bool isLoading
        {
            get => task != null && task.isLoading;
        }

        public virtual bool isDone
        {
            get => task == null || task.isDone;
        }

        public bool isError
        {
            get => task == null || task.isError;
        }

        public string error
        {
            get => task != null ? task.error : "request canceled";
        }

        public bool disposed
        {
            get => task == null;
        }

        public object res
        {
            get => task?.res;
        }

        public UnityEngine.Object asset
        {
            get => task?.res as UnityEngine.Object;
        }

        public object Current
        {
            get => null;
        }

        /// <summary>
        /// Keeps a yielding coroutine waiting while the task is unfinished; after Dispose isDone is
        /// true, so it stops.
        /// </summary>
        public virtual bool MoveNext()
        {
            return !isDone;
        }

        public void Reset() { }

        public void Dispose()
        {
            if (task != null)
            {
                if (m_Callback != null)
                {
                    // A finished task's callback list is not touched; only a pending task is
                    // unsubscribed, so a callback added here never fires after Dispose.
                    if (task.isDone)
                        m_Callback = null;
                    else
                    {
                        task.callback -= m_Callback;
                        m_Callback = null;
                    }
                }

                task.Release();
                task = null;
            }
            m_Callback = null;
        }

        System.Action<UnityEngine.Object> m_Callback;

        /// <summary>
        /// On a done task the callback runs at once with asset; otherwise it is queued on the task
        /// and remembered so Dispose can remove it. A disposed handle drops the callback.
        /// </summary>
        public void AddAction(System.Action<UnityEngine.Object> callback)
        {
            if (task == null) return;
            if (task.isDone)
            {
                callback(asset);
            }
            else
            {
                m_Callback += callback;
                task.callback += callback;
            }
        }

        public void Disconnect(bool dispose = true)
        {
            if (task != null)
                task.Disconnect();

            if (dispose)
                Dispose();
        }
    }
}
