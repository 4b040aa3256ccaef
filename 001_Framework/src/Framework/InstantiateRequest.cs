/*
 * Instantiates a loaded GameObject asset, or a named child of it, and counts as done only once the
 * instance exists or the request has failed. It shares the asset task of the request it is built
 * from. The Instantiate methods pick the prefab through GetPrefab, copy it under the asset's name,
 * and attach this request to the instance through DisposeOnDestroy, so the request is disposed
 * with the instance.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Framework
{
    public class InstantiateRequest : BaseRequest
    {
        public GameObject gameObject;

        /// <summary>
        /// Child path under the prefab, passed to Transform.Find. An empty value means the whole
        /// prefab.
        /// </summary>
        public string subModel;

        /// <summary>
        /// Makes sure the done trace is written only once per request.
        /// </summary>
        private bool m_TracedDone;

        public InstantiateRequest(BaseRequest request)
            : base(request.task)
        {
        }

        public override bool isDone
        {
            get
            {
                if (!base.isDone)
                {
                    return false;
                }
                if (!m_TracedDone && FrameworkSeams.traceInstantiate != null)
                {
                    m_TracedDone = true;
                    InstatiateManager.Trace(this, "isDone: erro=" + isError + " gameObject=" + (gameObject ? gameObject.name : "null"));
                }
                if (isError)
                {
                    return true;
                }
                // After a successful load this stays false until Instantiate has created the
                // object. It turns false again if the instance is destroyed, through Unity's bool
                // conversion.
                return gameObject;
            }
        }

        public void Instantiate(Transform parent, bool worldPositionStays)
        {
            if (isError)
            {
                return;
            }
            AssetTask assetTask = (AssetTask)task;
            GameObject prefab = GetPrefab((GameObject)assetTask.asset);
            if (!prefab)
            {
                Fail();
                return;
            }
            gameObject = Object.Instantiate<GameObject>(prefab, parent, worldPositionStays);
            // Replaces the "(Clone)" suffix that Unity adds. The instance takes the whole asset's
            // name even when a sub-model child was cloned.
            gameObject.name = assetTask.asset.name;
            DisposeOnDestroyAdd(gameObject);
        }

        public void Instantiate(Vector3 position, Quaternion rotation, Transform parent)
        {
            if (isError)
            {
                return;
            }
            AssetTask assetTask = (AssetTask)task;
            GameObject prefab = GetPrefab((GameObject)assetTask.asset);
            if (!prefab)
            {
                Fail();
                return;
            }
            gameObject = Object.Instantiate<GameObject>(prefab, position, rotation, parent);
            gameObject.name = assetTask.asset.name;
            DisposeOnDestroyAdd(gameObject);
        }

        private GameObject GetPrefab(GameObject prefab)
        {
            if (string.IsNullOrEmpty(subModel))
            {
                return prefab;
            }
            if (!prefab)
            {
                return null;
            }
            // Transform.Find accepts a child name or a slash-separated path relative to the prefab
            // root.
            Transform transform = prefab.transform.Find(subModel);
            if (!transform)
            {
                return null;
            }
            return transform.gameObject;
        }

        // A missing prefab or sub-model ends this request in error. The asset task is shared
        // with other requests, so the error goes on a task of this request's own.
        private void Fail()
        {
            var failed = new BaseTask { path = task.path };
            failed.SetError(ResourceErrors.ASSET_NOT_EXIST);
            task.Release();
            task = failed;
        }

        private void DisposeOnDestroyAdd(GameObject go)
        {
            DisposeOnDestroy.Add(go, this);
        }
    }
}
