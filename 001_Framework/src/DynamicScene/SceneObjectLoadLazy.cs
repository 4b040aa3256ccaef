/*
 * Scene loader that instantiates one copy of a prefab per object. Prefabs load on demand into
 * per-path caches, and a cache is released and removed once its RefTimes falls to zero or below.
 */
using UnityEngine;
using System.Collections.Generic;
namespace DynamicScene
{
    public class SceneObjectLoadLazy : SceneLoadBase
    {
        public GameObject Load(string path)
        {
            if (m_Cache == null)
                m_Cache = new Dictionary<string, CacheBase>();
            if (!m_Cache.ContainsKey(path))
                m_Cache[path] = new ResCacheLazy(path);
            return m_Cache[path].Load();
        }

        public void UnLoad(string path)
        {
            if (m_Cache == null) return;
            if (!m_Cache.ContainsKey(path)) return;
            m_Cache[path].UnLoad();
            if (m_Cache[path].RefTimes <= 0)
            {
                m_Cache[path].Release();
                m_Cache.Remove(path);
            }
        }

        /// <summary>
        /// Destroys the instance, detaches it, then drops one cache reference.
        /// </summary>
        protected override void OnHide(SceneObject obj)
        {
            if (obj.LoadPrefab)
            {
                Destroy(obj.LoadPrefab);
                obj.OnHide();
                UnLoad(obj.TargetInfo.ResPath);
            }
        }

        /// <summary>
        /// Returns true only after instantiating, so the async queue waits a frame after new
        /// instances but not after re-placing an existing one.
        /// </summary>
        protected override bool OnShow(SceneObject obj, Transform trans)
        {
            if (obj.LoadPrefab == null)
            {
                var prefab = Load(obj.TargetInfo.ResPath);
                obj.LoadPrefab = Instantiate(prefab);
                obj.OnShow(trans);
                return true;
            }

            obj.OnShow(trans);
            return false;
        }
    }
}
