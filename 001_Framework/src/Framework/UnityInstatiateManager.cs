/*
 * Forwards every IInstatiateManager member to the static InstatiateManager, so that manager can be
 * assigned to FrameworkSeams.instatiateManager in place of the default DirectInstatiateManager.
 */
using UnityEngine;

namespace Framework
{
    public sealed class UnityInstatiateManager : IInstatiateManager
    {
        /// <summary>
        /// Reads and writes the static setting, so every instance of this adapter shares one value.
        /// </summary>
        public int maxInstantiatePerFrame
        {
            get => InstatiateManager.maxInstantiatePerFrame;
            set => InstatiateManager.maxInstantiatePerFrame = value;
        }

        public GameObject Instantiate(string path, Transform parent, bool worldPositionStays, float cacheTime) =>
            InstatiateManager.Instantiate(path, parent, worldPositionStays, cacheTime);

        public GameObject Instantiate(string path, Vector3 position, Quaternion rotation, Transform parent,
            float cacheTime) => InstatiateManager.Instantiate(path, position, rotation, parent, cacheTime);

        public InstantiateRequest InstantiateAsync(string path, Transform parent, bool worldPositionStays,
            float cacheTime) => InstatiateManager.InstantiateAsync(path, parent, worldPositionStays, cacheTime);

        public InstantiateRequest InstantiateAsync(string path, Vector3 position, Quaternion rotation, Transform parent,
            float cacheTime) =>
            InstatiateManager.InstantiateAsync(path, position, rotation, parent, cacheTime);

        /// <summary>
        /// Recycling and pool teardown are left entirely to InstatiateManager; this class keeps no
        /// counters or state of its own.
        /// </summary>
        public void Recycle(GameObject gameObjcect, Transform poolGo) => InstatiateManager.Recycle(gameObjcect, poolGo);

        public void DestoryPool() => InstatiateManager.DestoryPool();
    }
}
