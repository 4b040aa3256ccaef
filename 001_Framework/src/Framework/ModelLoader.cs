using System;
using System.Collections;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Owns at most one model instance under m_Parent, loaded by path. A new load replaces the old
    /// model, and OnLoad fires after each change, including a change to no model.
    /// </summary>
    public class ModelLoader
    {
        public GameObject modelObject;
        protected Transform m_Parent;
        Action<GameObject> m_LoadCallback;
        string m_Path;
        // The path of modelObject while an async load of another path is pending.
        string m_ModelPath;
        InstantiateRequest m_LoadingRequest;

        public string Path => m_Path;

        public ModelLoader(Transform parent, Action<GameObject> callback)
        {
            m_Parent = parent;
            m_LoadCallback = callback;
        }

        public ModelLoader()
        {
        }

        public void Load(string path, float cacheTime = -1)
        {
            // The same path is already loaded, so there is nothing to do. While nothing is loaded,
            // a null path also returns here and OnLoad does not run.
            if (m_Path == path)
                return;

            // Cancel any pending async load first, so it cannot replace the model loaded here
            // later.
            StopLoad();
            DestroyModel();

            // Set after DestroyModel, because DestroyModel clears m_Path.
            m_Path = path;

            // An empty path leaves no model, but OnLoad still runs with null.
            if (!string.IsNullOrEmpty(path))
                modelObject = path.Instantiate(m_Parent, false, cacheTime);

            // A failed load records no path, so the same path can be loaded again.
            if (!string.IsNullOrEmpty(path) && !modelObject)
                m_Path = null;

            OnLoad();
        }

        public void LoadAsync(string path, float cacheTime = -1)
        {
            if (m_Path == path)
                return;

            if (m_LoadingRequest != null)
            {
                if (m_LoadingRequest.path == path)
                    return;
                else
                    StopLoad();
            }

            if (string.IsNullOrEmpty(path))
            {
                DestroyModel();
                OnLoad();
            }
            else
            {
                // Set at once, so repeated calls with this path return early while it is still
                // loading. StopLoad puts the model's path back.
                m_ModelPath = m_Path;
                m_Path = path;
                MainShim.StartCoroutine(DoLoad(path, cacheTime));
            }
        }

        IEnumerator DoLoad(string path, float cacheTime)
        {
            var request = m_LoadingRequest = path.InstantiateAsync(m_Parent, false, cacheTime);
            yield return request;

            // StopLoad disposes and nulls the request, and a newer load replaces it, so either
            // state means this load was cancelled.
            if (m_LoadingRequest != request || request.disposed)
                yield break;

            // On error the previous model is kept with its path and OnLoad is not called.
            if (m_LoadingRequest.isError)
            {
                Debug.LogErrorFormat("load {0} error:{1}", m_LoadingRequest.path, m_LoadingRequest.error);
                StopLoad();
                yield break;
            }

            if (!m_LoadingRequest.isDone)
                yield break;

            // The old model is destroyed only once the new one is ready, so the slot is never
            // empty in between.
            DestroyModel();

            // Reassigned because DestroyModel cleared it.
            m_Path = path;
            modelObject = m_LoadingRequest.gameObject;
            m_LoadingRequest = null;

            var transform = modelObject.transform;
            // Reparents without keeping the world position, then moves the model to the parent's
            // origin with no rotation.
            if (transform.parent != m_Parent)
                transform.SetParent(m_Parent, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;

            OnLoad();
        }

        /// <summary>
        /// Adopts obj as the model and places it at the parent's origin. obj must not be null.
        /// </summary>
        public void SetModelObj(string path, GameObject obj)
        {
            m_Path = path;
            modelObject = obj;
            var transform = obj.transform;
            if (transform.parent != m_Parent)
                transform.SetParent(m_Parent, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;

            OnLoad();
        }

        public void StopLoad()
        {
            if (m_LoadingRequest != null)
            {
                // An instance already made for the cancelled load goes with it.
                if (m_LoadingRequest.gameObject)
                    m_LoadingRequest.gameObject.Destroy();
                m_LoadingRequest.Dispose();
                m_LoadingRequest = null;
                m_Path = modelObject ? m_ModelPath : null;
            }
        }

        public virtual void DestroyModel()
        {
            if (modelObject)
            {
                modelObject.Destroy();
                modelObject = null;
                m_Path = null;
            }
        }

        /// <summary>
        /// Detaches the model without destroying it. The caller owns the returned object, which is
        /// null when there is no model.
        /// </summary>
        public virtual GameObject RemoveModelObj()
        {
            StopLoad();
            GameObject go = null;
            if (modelObject)
            {
                go = modelObject;
                modelObject = null;
                m_Path = null;
            }

            return go;
        }

        protected virtual void OnLoad()
        {
            m_LoadCallback?.Invoke(modelObject);
        }

        public virtual void Destroy()
        {
            StopLoad();
            DestroyModel();
        }
    }
}
