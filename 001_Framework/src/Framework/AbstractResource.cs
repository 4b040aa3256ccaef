/*
 * Gives every resource-backend operation a virtual default, so a derived backend overrides only
 * what it supports. Callers must handle the null requests, false and zero that the defaults
 * return. The lifecycle hooks here do nothing, and each of the file, bundle, asset, instantiate
 * and scene members reports nothing loaded.
 */
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Framework
{
    /// <summary>
    /// Base of the resource backend that Main and ResourceManager call through. Every member is a
    /// no-op default returning null, false or 0, except SaveFile, which writes under the persistent
    /// data folder because no backend overrides it.
    /// </summary>
    public abstract class AbstractResource
    {
        public virtual void Awake() { }

        public virtual void Update() { }

        public virtual bool IsEditorMode() { return false; }

        /// <summary>
        /// The default never calls cb, so code that waits on it continues only with a backend that
        /// overrides Init.
        /// </summary>
        public virtual void Init(System.Action cb) { }

        /// <summary>
        /// Main.DoRestart calls Restart() with no argument, which is a later restart, not the first
        /// start that Init performs.
        /// </summary>
        public virtual void Restart(bool first = false) { }

        public virtual void ClearMemory() { }

        /// <summary>
        /// Returns false without ever calling onMessage.
        /// </summary>
        public virtual bool HotUpdate(System.Action<HotUpdateManager.Message> onMessage) { return false; }

        public virtual bool FileExists(string path) { return false; }

        public virtual long GetFileSize(string path) { return 0; }

        public virtual byte[] LoadFile(string path) { return null; }

        public virtual string LoadFileText(string path, Encoding encoding) { return null; }

        public virtual void SaveFile(string path, byte[] bytes)
        {
            PersistantDataFile.Save(path, bytes);
        }

        /// <summary>
        /// The byte and text overloads are separate virtuals, so a backend that overrides one still
        /// writes the other through PersistantDataFile.
        /// </summary>
        public virtual void SaveFile(string path, string text)
        {
            PersistantDataFile.SaveText(path, text);
        }

        public virtual BaseRequest LoadBundle(string path) { return null; }

        public virtual BaseRequest LoadBundleAsync(string path) { return null; }

        /// <summary>
        /// The base ignores cacheTime; overrides receive
        /// ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT when the caller passes none.
        /// </summary>
        public virtual BaseRequest LoadAsset(string path, System.Type type, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT) { return null; }

        public virtual BaseRequest LoadAssetAsync(string path, System.Type type, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT) { return null; }

        /// <summary>
        /// Both Instantiate defaults return null, so a caller must check the result before using
        /// it.
        /// </summary>
        public virtual GameObject Instantiate(string path, Transform parent, bool worldPositionStays = true, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT) { return null; }

        public virtual GameObject Instantiate(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT) { return null; }

        public virtual InstantiateRequest InstantiateAsync(string path, Transform parent, bool worldPositionStays = true, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT) { return null; }

        public virtual InstantiateRequest InstantiateAsync(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT) { return null; }

        /// <summary>
        /// Does nothing here, so a GameObject handed back is neither destroyed nor kept by the
        /// base.
        /// </summary>
        public virtual void Recycle(GameObject gameObjcect) { }

        /// <summary>
        /// LoadSceneMode.Single, Unity's default here, closes the open scenes; Additive keeps them.
        /// </summary>
        public virtual BaseRequest LoadScene(string path, LoadSceneMode mode = LoadSceneMode.Single) { return null; }

        public virtual BaseRequest LoadSceneAsync(string path, LoadSceneMode mode = LoadSceneMode.Single) { return null; }
    }
}
