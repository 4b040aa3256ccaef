/*
 * Loads one asset in two phases: it finds the bundle that holds the path, loads that bundle
 * through BundleManager, and then loads the asset from it by file name, either at once or as a
 * coroutine. progress maps the bundle phase onto 0–0.2 and the asset phase onto 0.2–1. A
 * FrameworkSeams override can supply the asset once the bundle is loaded. SetAsset fires the
 * onAssetLoaded hook before marking the task done. Release stamps lastUseTime when the count falls
 * to 1, and AssetMananger's eviction compares that stamp against cacheTime.
 */
using System.Collections;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 资源加载任务：先加载资源所在的 bundle，再从 bundle 中同步或异步加载资源。
    /// </summary>
    public class AssetTask : BaseTask
    {
        public System.Type type;
        /// <summary>
        /// Seconds the task may stay idle after lastUseTime before AssetMananger evicts it;
        /// SetCache and AssetMananger.Load only ever raise it.
        /// </summary>
        public float cacheTime;
        public BaseRequest bundleRequest;
        public AssetBundleRequest assetRequest;
        /// <summary>
        /// Set by Release when the count reaches 1, and read by AssetMananger's eviction pass.
        /// </summary>
        public float lastUseTime;
        const float BUNDLE_PROGRESS = 0.2f;
        public UnityEngine.Object asset
        {
            get { return res as UnityEngine.Object; }
        }

        /// <summary>
        /// Once the asset request exists, its progress of 0.5 gives 0.2 + 0.8 × 0.5 = 0.6; before
        /// that, the bundle task's progress is scaled into 0–0.2.
        /// </summary>
        public override float progress
        {
            get
            {
                if (m_IsDone)
                {
                    return 1;
                }
                if (assetRequest != null)
                {
                    return Lerp(BUNDLE_PROGRESS, 1f, assetRequest.progress);
                }
                if (bundleRequest == null)
                {
                    return 0;
                }
                // The bundle request may not have a task yet, so it counts as 0 until one exists;
                // a bundle progress of 0.5 gives 0.1.
                float progressBundle = bundleRequest.task != null ? bundleRequest.task.progress : 0;
                return Lerp(0f, BUNDLE_PROGRESS, progressBundle);
            }
        }

        static float Lerp(float a, float b, float t)
        {
            // Clamps t so that an out-of-range progress cannot push the result outside [a, b].
            if (t < 0f) t = 0f;
            else if (t > 1f) t = 1f;
            return a + (b - a) * t;
        }

        public static AssetTask Create(string path, System.Type type)
        {
            return new AssetTask { path = path, type = type, };
        }
        public void Init(string path, System.Type type)
        {
            this.path = path;
            this.type = type;
        }

        protected override void LoadSync()
        {
            if (ResourceAsset.instance.mode == ResourceMode.Editor)
                return;
            string bundleName = BundleManager.FindBunle(path);
            if (bundleName == null)
            {
                // FindBunle returns null when no bundle lists this path.
                SetError("file not exist");
                return;
            }
            bundleRequest = BundleManager.Load(bundleName, false);
            if (bundleRequest.isError)
            {
                SetError(bundleRequest.error);
                return;
            }
            var bundle = (bundleRequest.task.res as AssetBundle);
            if (bundle == null)
            {
                SetError("bundle is null");
                return;
            }
            // The override is consulted only after the bundle has loaded. The Unity Object truth
            // test treats a destroyed object like null, so in that case the normal bundle load
            // runs.
            var overrideAsset = FrameworkSeams.assetLoadOverride != null ? FrameworkSeams.assetLoadOverride(path, type) : null;
            if (overrideAsset)
            {
                SetAsset(overrideAsset);
                return;
            }
            // The asset name inside the bundle is the file name without extension, so
            // "ui/Button.prefab" is looked up as "Button".
            SetAsset(bundle.LoadAsset(System.IO.Path.GetFileNameWithoutExtension(path), type));
        }
        protected override IEnumerator LoadAsync()
        {
            if (ResourceAsset.instance.mode == ResourceMode.Editor)
                yield break;
            string bundleName = BundleManager.FindBunle(path);
            if (bundleName == null)
            {
                SetError("file not exist");
                yield break;
            }
            bundleRequest = BundleManager.Load(bundleName, true);
            yield return bundleRequest;
            if (bundleRequest == null)
            {
                Debug.LogError("bundleRequest is null");
                SetError("bundleRequest is null");
                yield break;
            }
            if (bundleRequest.isError)
            {
                SetError(bundleRequest.error);
                yield break;
            }
            var bundle = (bundleRequest.task.res as AssetBundle);
            if (bundle == null)
            {
                Debug.LogError("bundle is null");
                SetError("bundle is null");
                yield break;
            }
            var overrideAsset = FrameworkSeams.assetLoadOverride != null ? FrameworkSeams.assetLoadOverride(path, type) : null;
            if (overrideAsset)
            {
                SetAsset(overrideAsset);
                yield break;
            }
            // Setting assetRequest moves progress into its second phase; it is cleared again once
            // SetAsset has stored the result.
            assetRequest = bundle.LoadAssetAsync(System.IO.Path.GetFileNameWithoutExtension(path), type);
            yield return assetRequest;
            SetAsset(assetRequest.asset);
            assetRequest = null;
        }
        public void SetCache(float cacheTime)
        {
            if (this.cacheTime < cacheTime)
            {
                this.cacheTime = cacheTime;
            }
        }
        public void SetAsset(UnityEngine.Object asset)
        {
            // Unity's Object truth test treats both null and destroyed objects as missing, and
            // either one ends the task with an error.
            if (!asset)
            {
                SetError("asset not exist");
            }
            else
            {
                if (FrameworkSeams.onAssetLoaded != null)
                    FrameworkSeams.onAssetLoaded(asset);
                SetDone(asset);
            }
        }
        public override void Release()
        {
            base.Release();
            // Only the release that leaves the count at 1 stamps the time, so eviction measures
            // idleness from the moment the last outside reference was released.
            if (refCount == 1)// 所有引用都释放后，才能修改最后释放时间
                lastUseTime = Time.time;
        }
        public override void Destroy()
        {
            // Clears the result and callback, stops any running load, then disposes the bundle
            // request so that the bundle's reference is given back.
            res = null;
            callback = null;
            StopLoad();
            if (bundleRequest != null)
            {
                bundleRequest.Dispose();
                bundleRequest = null;
            }
            assetRequest = null;
        }
        public override void Disconnect()
        {
            if (bundleRequest != null)
            {
                // Passes the disconnect on to the bundle request, with true as its argument.
                bundleRequest.Disconnect(true);
            }
        }
    }
}
