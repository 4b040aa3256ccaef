/*
 * Loads a scene by first loading its bundle through ResourceManager and then calling SceneManager
 * with the file name of the path and the chosen LoadSceneMode. progress splits evenly: the bundle
 * phase covers 0–0.5 and the scene phase covers 0.5–1. In editor mode neither path loads a bundle:
 * the sync path finishes at once, and the async path finishes after a single yield.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Framework
{
    public class SceneTask : BaseTask
    {
        public LoadSceneMode mode;
        public BaseRequest bundleRequest;
        public AsyncOperation asyncOperation;
        const float BUNDLE_PROGRESS = 0.5f;

        public override float progress
        {
            get
            {
                if (m_IsDone)
                {
                    return 1;
                }
                if (asyncOperation != null)
                {
                    // A scene operation progress of 0.4 gives 0.5 + 0.5 × 0.4 = 0.7; in the bundle
                    // phase, a bundle progress of 0.6 gives 0.3.
                    return BUNDLE_PROGRESS + BUNDLE_PROGRESS * Clamp01(asyncOperation.progress);
                }
                if (bundleRequest != null)
                {
                    return BUNDLE_PROGRESS * Clamp01(bundleRequest.progress);
                }
                return 0;
            }
        }

        /// <summary>
        /// Keeps a stray progress value from pushing either half outside its range.
        /// </summary>
        static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        public static SceneTask Create(string path, LoadSceneMode mode)
        {
            return new SceneTask { path = path, mode = mode };
        }

        public void Init(string path, LoadSceneMode mode)
        {
            this.path = path;
            this.mode = mode;
        }

        protected override void LoadSync()
        {
            if (ResourceAsset.instance.mode == ResourceMode.Editor)
            {
                SetDone(null);
                return;
            }
            bundleRequest = ResourceManager.LoadBundle(path);
            if (bundleRequest.isError)
            {
                SetError(bundleRequest.error);
                return;
            }
            // SceneManager is given the file name without extension, so "scenes/Level1.unity"
            // loads "Level1".
            SceneManager.LoadScene(System.IO.Path.GetFileNameWithoutExtension(path), mode);
            SetDone(null);
        }
        protected override IEnumerator LoadAsync()
        {
            // Checks ResourceManager.editorMode, while LoadSync checks
            // ResourceAsset.instance.mode. In editor mode asyncOperation stays null, so the yield
            // below waits one frame before the task is marked done.
            if (!ResourceManager.editorMode)
            {
                bundleRequest = ResourceManager.LoadBundleAsync(path);
                yield return bundleRequest;
                if (bundleRequest.isError)
                {
                    SetError(bundleRequest.error);
                    yield break;
                }
                asyncOperation = SceneManager.LoadSceneAsync(System.IO.Path.GetFileNameWithoutExtension(path), mode);
            }
            yield return asyncOperation;
            SetDone(null);
            asyncOperation = null;
        }
        public override void Destroy()
        {
            // Runs the base cleanup first, then disposes the bundle request so that the scene
            // bundle's reference is given back.
            base.Destroy();
            if (bundleRequest != null)
            {
                bundleRequest.Dispose();
                bundleRequest = null;
            }
            asyncOperation = null;
        }
        public override void Disconnect()
        {
            if (bundleRequest != null)
            {
                bundleRequest.Disconnect(true);
            }
        }
    }
}
