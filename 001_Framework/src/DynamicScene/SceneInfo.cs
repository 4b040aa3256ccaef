/*
 * Serializable record of one scene object's placement: bounds for grid filing, position, rotation,
 * size, a resource key and an id. All are set once in the constructor and exposed read-only.
 */
using UnityEngine;

namespace DynamicScene
{
    [System.Serializable]
    public class SceneInfo : ISceneInfo
    {
        [SerializeField] Bounds m_Bounds;
        /// <summary>
        /// Example fills this with the group id text, which is also the key of that group's cache.
        /// </summary>
        [SerializeField] string m_ResPath;
        [SerializeField] Vector3 m_Position;
        [SerializeField] Vector3 m_Rotation;
        [SerializeField] Vector3 m_Size;
        [SerializeField] int m_Id;
        public Bounds Bounds => m_Bounds;
        public string ResPath=>m_ResPath;
        public Vector3 Position => m_Position;
        public Vector3 Rotation => m_Rotation;
        public Vector3 Size => m_Size;
        public int Id => m_Id;
        public SceneInfo(Bounds bounds, Vector3 position, Vector3 rotation, Vector3 size, string resPath, int id)
        {
            m_Bounds = bounds;
            m_ResPath = resPath;
            m_Position = position;
            m_Rotation = rotation;
            m_Size = size;
            m_Id = id;
        }
    }
}
