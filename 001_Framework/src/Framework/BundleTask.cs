/*
 * Loads one asset bundle after its manifest dependencies. Each direct dependency is first
 * requested through BundleManager.Load; the async path then downloads the file through BundlesFile
 * when it is absent, waits for all dependencies, and fails with the first dependency error before
 * reading the bundle itself, while the sync path loads dependencies and reads without downloading.
 * Dependency requests are kept until Destroy disposes them, and Disconnect switches this bundle
 * and its dependencies to unloading without destroying loaded assets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    public class BundleTask : BaseTask
    {
        /// <summary>
        /// When true, the async path starts BundleManager.LoadFromFileAsync before waiting on
        /// dependencies; when false it reads with LoadFromFile once they finish.
        /// </summary>
        public static bool loadFromFileAsync = false;
        public DownloadRequest downloadRequest;
        public AssetBundleCreateRequest bundleRequest;

        public BaseRequest[] dependiences = null;

        /// <summary>
        /// Paths whose direct dependencies are being requested right now, shared by all tasks; a
        /// dependency already on it is skipped, so a cycle such as A needing B needing A cannot
        /// recurse if BundleManager.Load starts B's load at once.
        /// </summary>
        static Stack<string> m_LoadStack = new Stack<string>();

        public AssetBundle bundle
        {
            get { return res as AssetBundle; }
        }

        public bool unloadAll = true;

        /// <summary>
        /// Averages dependency progress, download progress and the read as equal parts, a started
        /// read counting as complete. Example: dependencies at 0.5 and 1.0 plus a download at 0.2
        /// give (0.5 + 1.0 + 0.2) / 3 ≈ 0.57; with none of these it reports 0 until done.
        /// </summary>
        public override float progress
        {
            get
            {
                if (m_IsDone)
                {
                    return 1;
                }

                int progressCount = 0;
                float progress = 0;
                if (dependiences != null)
                {
                    for (int i = 0; i < dependiences.Length; i++)
                    {
                        var request = dependiences[i];
                        var task = request.task;
                        // A disposed dependency request has a null task and adds 0 while still
                        // counting in the divisor.
                        progress += task != null ? task.progress : 0;
                    }
                    progressCount += dependiences.Length;
                }

                if (downloadRequest != null)
                {
                    progressCount += 1;
                    progress += downloadRequest.task != null ? downloadRequest.task.progress : 0;
                }

                if (bundleRequest != null)
                {
                    progressCount += 1;
                    progress += 1;
                }

                if (progressCount == 0)
                    return 0;
                else
                    return progress / progressCount;
            }
        }


        public static BundleTask Create(string path)
        {
            BundleTask task = new BundleTask();
            task.path = path;
            return task;
        }

        string GetDependenciesError()
        {
            if (dependiences == null)
                return null;
            for (int i = 0; i < dependiences.Length; i++)
            {
                var request = dependiences[i];
                if (request.isError)
                {
                    return request.error;
                }
            }
            return null;
        }

        /// <summary>
        /// A null bundle from either read path becomes the error "file not exist".
        /// </summary>
        void SetBundle(AssetBundle bundle)
        {
            if (bundle == null)
            {
                SetError("file not exist");
                return;
            }
            SetDone(bundle);
        }

        protected override void LoadSync()
        {
            LoadDependices(false);

            // Only the first failing dependency's error is reported, and the bundle file is then
            // not read.
            var error = GetDependenciesError();
            if (string.IsNullOrEmpty(error))
                SetBundle(BundleManager.LoadFromFile(path));
            else
                SetError(error);
        }

        protected override IEnumerator LoadAsync()
        {

            LoadDependices(true);
            if (!BundlesFile.Exists(this.path))
            {
                Debug.Log($"Download: {path}");
                // The download needs this bundle's entry in localBundles; with no list or no entry
                // the task fails without downloading.
                var info = (HotUpdatePorcessMgr.localBundles == null ? null : HotUpdatePorcessMgr.localBundles.GetInfo(path));
                if (info == null)
                {
                    Debug.LogError("file not exist");
                    SetError("file not exist");
                    yield break;
                }

                this.downloadRequest = BundlesFile.Download(info);

                yield return this.downloadRequest;

                this.downloadRequest.Dispose();
                this.downloadRequest = null;
            }

            if (loadFromFileAsync)
            {
                this.bundleRequest = BundleManager.LoadFromFileAsync(path);
            }

            // Dependency loads started at the top run alongside the download and the async read,
            // and are awaited only here.
            yield return new WaitAll(dependiences);

            var dependenciesError = GetDependenciesError();
            if (!string.IsNullOrEmpty(dependenciesError))
            {
                SetError(dependenciesError);
                yield break;
            }

            if (!loadFromFileAsync)
            {
                SetBundle(BundleManager.LoadFromFile(path));
                yield break;
            }

            yield return this.bundleRequest;
            SetBundle(this.bundleRequest.assetBundle);
            this.bundleRequest = null;
        }

        private void LoadDependices(bool async)
        {
            if (!BundleManager.manifest)
                return;


            var dependencies = BundleManager.manifest.GetDirectDependencies(path);
            if (dependencies == null || dependencies.Length == 0)
                return;

            m_LoadStack.Push(path);
            List<BaseRequest> requests = new List<BaseRequest>(dependencies.Length);
            for (int i = 0; i < dependencies.Length; i++)
            {
                if (!m_LoadStack.Contains(dependencies[i]))
                    requests.Add(BundleManager.Load(dependencies[i], async));
            }
            this.dependiences = requests.ToArray();
            m_LoadStack.Pop();
        }

        /// <summary>
        /// Dependency requests are disposed after this bundle unloads, each releasing its hold on
        /// its task.
        /// </summary>
        public override void Destroy()
        {
            if (bundle != null)
                bundle.Unload(unloadAll);

            base.Destroy();

            if (downloadRequest != null)
            {
                downloadRequest.Dispose();
                downloadRequest = null;
            }

            if (bundleRequest != null)
            {
                // A read left by a failed dependency or by a stopped load still holds its bundle.
                if (bundleRequest.assetBundle != null)
                    bundleRequest.assetBundle.Unload(unloadAll);
                bundleRequest = null;
            }

            if (dependiences != null)
            {
                for (int i = 0; i < dependiences.Length; i++)
                {
                    dependiences[i].Dispose();
                }
                dependiences = null;
            }
        }

        public override void Disconnect()
        {
            // Destroy's Unload(false) will then free only the bundle file data, leaving assets
            // already loaded from it alive; dependencies get the same switch.
            unloadAll = false;

            if (dependiences == null)
                return;

            for (int i = 0; i < dependiences.Length; i++)
            {
                var task = dependiences[i].task;
                if (task != null)
                    task.Disconnect();
            }
        }

    }
}
