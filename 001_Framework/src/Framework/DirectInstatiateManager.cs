/*
 * Instantiates prefabs straight from ResourceManager with no pooling. The sync overloads load and
 * instantiate at once, while the async overloads return an InstantiateRequest immediately and
 * finish it in a MainShim coroutine. instantiateCount counts only calls that produced a
 * GameObject, and recycleCount counts every Recycle call.
 */
using System.Collections;
using UnityEngine;

namespace Framework
{
    public sealed class DirectInstatiateManager : IInstatiateManager
    {
        public int maxInstantiatePerFrame { get; set; } = 10;
        public int instantiateCount;
        public int recycleCount;

        public GameObject Instantiate(string path, Transform parent, bool worldPositionStays, float cacheTime)
        {
            var asset = ResourceManager.LoadAsset(path, typeof(GameObject), cacheTime);
            var requestGameObject = new InstantiateRequest(asset);
            // The asset handle is released once the request wraps it, and the instance is then
            // made through the request; a failed instantiation returns null without being counted.
            asset.Dispose();
            requestGameObject.Instantiate(parent, worldPositionStays);
            if (requestGameObject.gameObject)
                instantiateCount++;
            return requestGameObject.gameObject;
        }

        public GameObject Instantiate(string path, Vector3 position, Quaternion rotation, Transform parent,
            float cacheTime)
        {
            var asset = ResourceManager.LoadAsset(path, typeof(GameObject), cacheTime);
            var requestGameObject = new InstantiateRequest(asset);
            asset.Dispose();
            requestGameObject.Instantiate(position, rotation, parent);
            if (requestGameObject.gameObject)
                instantiateCount++;
            return requestGameObject.gameObject;
        }

        public InstantiateRequest InstantiateAsync(string path, Transform parent, bool worldPositionStays,
            float cacheTime)
        {
            var asset = ResourceManager.LoadAssetAsync(path, typeof(GameObject), cacheTime);
            InstantiateRequest request = new InstantiateRequest(asset);
            // The lambda captures the parent and flag so Wait can instantiate with them after the
            // load completes.
            MainShim.StartCoroutine(Wait(asset, request, () => request.Instantiate(parent, worldPositionStays)));
            return request;
        }

        public InstantiateRequest InstantiateAsync(string path, Vector3 position, Quaternion rotation, Transform parent,
            float cacheTime)
        {
            var asset = ResourceManager.LoadAssetAsync(path, typeof(GameObject), cacheTime);
            var request = new InstantiateRequest(asset);
            MainShim.StartCoroutine(Wait(asset, request, () => request.Instantiate(position, rotation, parent)));
            return request;
        }

        /// <summary>
        /// Polls once per frame until the load finishes; if the caller disposed the request
        /// meanwhile nothing is instantiated, but the asset handle is released in both cases.
        /// </summary>
        IEnumerator Wait(BaseRequest asset, InstantiateRequest request, System.Action instantiate)
        {
            while (!asset.isDone)
                yield return null;

            if (!request.disposed)
            {
                instantiate();

                if (request.gameObject)
                    instantiateCount++;
            }

            asset.Dispose();
        }

        public void Recycle(GameObject gameObjcect, Transform poolGo)
        {
            recycleCount++;
            // Recycling here destroys the object outright and counts it.
            Object.Destroy(gameObjcect);
        }

        public void DestoryPool()
        {
        }
    }
}
