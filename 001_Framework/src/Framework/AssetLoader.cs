/*
 * Keeps at most one loaded request and one pending asynchronous request for a single slot whose
 * asset can change over time. Load and LoadAsync skip a path that is already loaded or loading;
 * otherwise they stop the pending load. The coroutine DoLoad hands the finished asset to
 * loadCallback, disposes the old request, and moves the pending request into request. Dispose
 * stops any pending load and releases the current request.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Framework
{
    public class AssetLoader : IDisposable
    {
        public Action<UnityEngine.Object> loadCallback;

        public BaseRequest request;

        public BaseRequest loadingRequest;

        private Coroutine m_Cortoutine;

        /// <summary>
        /// True only while a pending request exists and has not finished.
        /// </summary>
        public bool isLoading
        {
            get
            {
                if (loadingRequest != null)
                {
                    return !loadingRequest.isDone;
                }
                return false;
            }
        }

        public AssetLoader(Action<UnityEngine.Object> loadCallback)
        {
            this.loadCallback = loadCallback;
        }

        public void Load(string path, Type type, float cacheTime = -1f)
        {
            if (loadingRequest != null)
            {
                // Asking for the path that is already loading is a no-op; the callback will fire
                // when that load ends.
                if (loadingRequest.path == path)
                {
                    return;
                }
                StopLoad();
            }
            if (request != null)
            {
                // A path that is already loaded returns at once, without calling loadCallback
                // again.
                if (request.path == path)
                {
                    return;
                }
                // A different path replaces the current request, which is disposed before the new
                // load.
                request.Dispose();
            }
            request = ResourceManager.LoadAsset(path, type, cacheTime);
            if (loadCallback != null)
            {
                loadCallback(request.asset);
            }
        }

        public BaseRequest LoadAsync(string path, Type type, float cacheTime = -1f)
        {
            if (loadingRequest != null)
            {
                if (loadingRequest.path == path)
                {
                    return loadingRequest;
                }
                StopLoad();
            }
            // The current request is not disposed here but kept until DoLoad finishes, so its
            // asset stays usable while the replacement loads.
            if (request != null && request.path == path)
            {
                return request;
            }
            // The value returned is whatever DoLoad has stored in loadingRequest by the time
            // StartCoroutine hands back control.
            m_Cortoutine = MainShim.StartCoroutine(DoLoad(path, type, cacheTime));
            return loadingRequest;
        }

        private IEnumerator DoLoad(string path, Type type, float cacheTime)
        {
            loadingRequest = ResourceManager.LoadAssetAsync(path, type, cacheTime);
            yield return loadingRequest;
            // If the request has no task after the wait, DoLoad ends without calling back and
            // leaves request as it was.
            if (loadingRequest == null || loadingRequest.task == null)
            {
                yield break;
            }
            if (loadCallback != null)
            {
                loadCallback(loadingRequest.asset);
            }
            // The old request is disposed only after the callback has received the new asset.
            if (request != null)
            {
                request.Dispose();
            }
            request = loadingRequest;
            loadingRequest = null;
            m_Cortoutine = null;
        }

        public void StopLoad()
        {
            if (loadingRequest != null)
            {
                loadingRequest.Dispose();
                loadingRequest = null;
            }
            if (m_Cortoutine != null)
            {
                MainShim.StopCoroutine(m_Cortoutine);
                m_Cortoutine = null;
            }
        }

        private void Unload()
        {
            if (request != null)
            {
                request.Dispose();
                request = null;
            }
        }

        public void Dispose()
        {
            StopLoad();
            Unload();
        }
    }
}
