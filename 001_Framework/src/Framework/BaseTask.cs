using System.Collections;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Base of the load tasks. A task starts with one reference, its creator's (the manager's);
    /// each BaseRequest adds one, and the release that brings the count to 0 destroys the task.
    /// The callbacks fire once, when the task ends, done or in error.
    /// </summary>
    public class BaseTask
    {
        public string path;
        public object res;
        public System.Action<UnityEngine.Object> callback;
        public string error;
        public int refCount = 1;

        protected bool m_IsDone;
        bool m_IsError;
        bool m_IsLoading;
        Coroutine m_Coroutine;

        public bool isDone => m_IsDone;

        public bool isError => m_IsError;

        public bool isLoading => m_IsLoading;

        public virtual float progress => m_IsDone ? 1 : 0;

        public void Retain()
        {
            refCount++;
        }

        public virtual void Release()
        {
            refCount--;
            if (refCount == 0)
                Destroy();
        }

        /// <summary>
        /// Async loads run LoadAsync as a coroutine on Main; a coroutine that ends before its first
        /// yield leaves nothing to stop.
        /// </summary>
        public void Load(bool async)
        {
            m_IsLoading = true;
            if (!async)
            {
                LoadSync();
                return;
            }
            var coroutine = MainShim.StartCoroutine(LoadAsync());
            if (m_IsLoading)
                m_Coroutine = coroutine;
        }

        protected virtual void LoadSync()
        {
        }

        protected virtual IEnumerator LoadAsync()
        {
            yield break;
        }

        public void SetError(string error)
        {
            this.error = error;
            m_IsError = true;
            Finish();
        }

        public void SetDone(object res)
        {
            this.res = res;
            Finish();
        }

        void Finish()
        {
            m_IsDone = true;
            m_IsLoading = false;
            m_Coroutine = null;
            // Detached before the call, so a callback that adds another one does not run it here.
            var cb = callback;
            callback = null;
            cb?.Invoke(res as UnityEngine.Object);
        }

        public virtual void StopLoad()
        {
            if (m_Coroutine != null)
            {
                MainShim.StopCoroutine(m_Coroutine);
                m_Coroutine = null;
            }
            m_IsLoading = false;
        }

        public virtual void Destroy()
        {
            StopLoad();
            res = null;
            callback = null;
        }

        public virtual void Disconnect()
        {
        }
    }
}
