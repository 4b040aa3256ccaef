using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Instantiates prefabs by asset path and takes them back. FrameworkSeams.instatiateManager holds
    /// the one in use.
    /// </summary>
    public interface IInstatiateManager
    {
        int maxInstantiatePerFrame { get; set; }

        GameObject Instantiate(string path, Transform parent, bool worldPositionStays, float cacheTime);

        GameObject Instantiate(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime);

        InstantiateRequest InstantiateAsync(string path, Transform parent, bool worldPositionStays, float cacheTime);

        InstantiateRequest InstantiateAsync(string path, Vector3 position, Quaternion rotation, Transform parent, float cacheTime);

        void Recycle(GameObject gameObjcect, Transform poolGo);

        void DestoryPool();
    }
}
