using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 实例化管理器 with a pool. Each instance carries its InstantiateRequest (DisposeOnDestroy),
    /// which holds its asset; Recycle keeps the instance, inactive under the pool parent, by the
    /// request's path, and the next instantiation of that path hands it out again, placed as a
    /// new instance would be. Async instantiations wait for their asset and then run, at most
    /// maxInstantiatePerFrame per frame, the rest in the following frames.
    /// </summary>
    public static class InstatiateManager
    {
        public static int maxInstantiatePerFrame = 10;

        static readonly Dictionary<string, Stack<GameObject>> s_Pool = new Dictionary<string, Stack<GameObject>>();
        static int s_Frame = -1;
        static int s_FrameCount;

        public static GameObject Instantiate(string path, Transform parent, bool worldPositionStays, float cacheTime)
        {
            InstantiateRequest pooled = Reuse(path);
            if (pooled != null)
            {
                Place(pooled, parent, worldPositionStays);
                return pooled.gameObject;
            }
            InstantiateRequest request = Load(path, false, cacheTime);
            request.Instantiate(parent, worldPositionStays);
            return Loaded(request);
        }

        public static GameObject Instantiate(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime)
        {
            InstantiateRequest pooled = Reuse(path);
            if (pooled != null)
            {
                Place(pooled, position, rotation, parent);
                return pooled.gameObject;
            }
            InstantiateRequest request = Load(path, false, cacheTime);
            request.Instantiate(position, rotation, parent);
            return Loaded(request);
        }

        /// <summary>
        /// A pooled instance comes back at once with the request it was made with, already done.
        /// </summary>
        public static InstantiateRequest InstantiateAsync(string path, Transform parent, bool worldPositionStays, float cacheTime)
        {
            InstantiateRequest pooled = Reuse(path);
            if (pooled != null)
            {
                Place(pooled, parent, worldPositionStays);
                return pooled;
            }
            InstantiateRequest request = Load(path, true, cacheTime);
            Queue(request, () => request.Instantiate(parent, worldPositionStays));
            return request;
        }

        public static InstantiateRequest InstantiateAsync(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime)
        {
            InstantiateRequest pooled = Reuse(path);
            if (pooled != null)
            {
                Place(pooled, position, rotation, parent);
                return pooled;
            }
            InstantiateRequest request = Load(path, true, cacheTime);
            Queue(request, () => request.Instantiate(position, rotation, parent));
            return request;
        }

        /// <summary>
        /// An object made elsewhere, or whose request was disposed, has nothing to be reused by
        /// and is destroyed instead, as it is without a pool parent.
        /// </summary>
        public static void Recycle(GameObject gameObjcect, Transform poolGo)
        {
            if (!gameObjcect)
                return;
            InstantiateRequest request = RequestOf(gameObjcect);
            if (request == null || request.disposed || !poolGo)
            {
                ObjectEx.Destroy(gameObjcect);
                return;
            }
            Trace(request, "Recycle");
            gameObjcect.SetActive(false);
            gameObjcect.transform.SetParent(poolGo, false);
            Stack<GameObject> stack;
            if (!s_Pool.TryGetValue(request.path, out stack))
            {
                stack = new Stack<GameObject>();
                s_Pool.Add(request.path, stack);
            }
            stack.Push(gameObjcect);
        }

        /// <summary>
        /// The pooled requests are disposed here, before their objects go at the end of the
        /// frame, so a cache clear right after this can free their assets.
        /// </summary>
        public static void DestoryPool()
        {
            foreach (var stack in s_Pool.Values)
            {
                foreach (GameObject go in stack)
                {
                    if (!go)
                        continue;
                    InstantiateRequest request = RequestOf(go);
                    if (request != null)
                        request.Dispose();
                    ObjectEx.Destroy(go);
                }
            }
            s_Pool.Clear();
        }

        /// <summary>
        /// Logs a step of an instantiation when -mhTraceInstantiate is set: "1" or "*" traces every
        /// path, any other value the paths that contain it (case-insensitive).
        /// </summary>
        public static void Trace(InstantiateRequest request, string message)
        {
            string filter = FrameworkSeams.traceInstantiate;
            if (filter == null)
                return;
            string path = request.path;
            if (filter != "1" && filter != "*" && path.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0)
                return;
            Debug.Log("[instantiate] " + path + ": " + message);
        }

        static InstantiateRequest Load(string path, bool async, float cacheTime)
        {
            BaseRequest asset = async ? ResourceManager.LoadAssetAsync(path, typeof(GameObject), cacheTime)
                : ResourceManager.LoadAsset(path, typeof(GameObject), cacheTime);
            var request = new InstantiateRequest(asset);
            asset.Dispose();
            Trace(request, async ? "InstantiateAsync" : "Instantiate");
            return request;
        }

        /// <summary>
        /// A failed instantiation gives null and lets its asset go.
        /// </summary>
        static GameObject Loaded(InstantiateRequest request)
        {
            GameObject go = request.gameObject;
            if (!go)
                request.Dispose();
            return go;
        }

        static InstantiateRequest RequestOf(GameObject go)
        {
            var owner = go.GetComponent<DisposeOnDestroy>();
            return owner ? owner.disposable as InstantiateRequest : null;
        }

        /// <summary>
        /// Skips pooled objects destroyed meanwhile, and those whose request was disposed.
        /// </summary>
        static InstantiateRequest Reuse(string path)
        {
            Stack<GameObject> stack;
            if (!s_Pool.TryGetValue(path, out stack))
                return null;
            while (stack.Count > 0)
            {
                GameObject go = stack.Pop();
                if (!go)
                    continue;
                InstantiateRequest request = RequestOf(go);
                if (request == null || request.disposed)
                {
                    ObjectEx.Destroy(go);
                    continue;
                }
                Trace(request, "reuse");
                return request;
            }
            return null;
        }

        /// <summary>
        /// Puts the pooled instance where Object.Instantiate(prefab, parent, worldPositionStays)
        /// would: the prefab root's transform taken as world values, or as local ones.
        /// </summary>
        static void Place(InstantiateRequest request, Transform parent, bool worldPositionStays)
        {
            Transform t = request.gameObject.transform;
            Transform prefab = ((GameObject)request.asset).transform;
            t.SetParent(null, false);
            t.localPosition = prefab.localPosition;
            t.localRotation = prefab.localRotation;
            t.localScale = prefab.localScale;
            t.SetParent(parent, worldPositionStays);
            request.gameObject.SetActive(true);
        }

        static void Place(InstantiateRequest request, Vector3 position, Quaternion rotation, Transform parent)
        {
            Transform t = request.gameObject.transform;
            t.SetParent(parent, false);
            t.localScale = ((GameObject)request.asset).transform.localScale;
            t.position = position;
            t.rotation = rotation;
            request.gameObject.SetActive(true);
        }

        /// <summary>
        /// Each instantiation waits in its own coroutine on Main, as DirectInstatiateManager's do;
        /// it runs at once when its asset is ready and the frame's count allows.
        /// </summary>
        static void Queue(InstantiateRequest request, System.Action instantiate)
        {
            MainShim.StartCoroutine(Wait(request, instantiate));
        }

        /// <summary>
        /// A request disposed meanwhile is dropped; a failed one is left to its owner, who reads
        /// the error.
        /// </summary>
        static IEnumerator Wait(InstantiateRequest request, System.Action instantiate)
        {
            while (!request.disposed && !(request.task.isDone && TakeSlot()))
                yield return null;
            if (!request.disposed)
                instantiate();
        }

        static bool TakeSlot()
        {
            if (s_Frame != Time.frameCount)
            {
                s_Frame = Time.frameCount;
                s_FrameCount = 0;
            }
            if (s_FrameCount >= maxInstantiatePerFrame)
                return false;
            s_FrameCount++;
            return true;
        }
    }
}
