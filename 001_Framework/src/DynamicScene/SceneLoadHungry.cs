/*
 * Scene loader that takes GameObjects from caches supplied through CacheInit rather than
 * instantiating. Hiding returns the GameObject to its path's cache. Showing asks the cache first,
 * then takes the GameObject from a loaded object of the same path that has not been reported since
 * the last marking pass.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DynamicScene
{
    public class SceneLoadHungry : SceneLoadBase
    {
        int count = 0;

        public GameObject Load(string path)
        {
            // path must be a key of m_Cache; the Dictionary indexer throws otherwise.
            if (m_Cache == null) return null;
            return m_Cache[path].Load();
        }
        public void UnLoad(string path, GameObject obj)
        {
            if (m_Cache == null) return;
            m_Cache[path].UnLoad(obj);
        }

        protected override void OnHide(SceneObject obj)
        {
            if (obj.LoadPrefab)
            {
                UnLoad(obj.TargetInfo.ResPath, obj.LoadPrefab);
                obj.OnHide();
            }
        }

        /// <summary>
        /// Always returns true, so the async queue waits a frame after every show. If nothing is
        /// found the object is still shown with no GameObject, which SceneObject.OnShow skips.
        /// </summary>
        protected override bool OnShow(SceneObject obj, Transform trans)
        {
            if (obj.LoadPrefab == null)
            {
                obj.LoadPrefab = Load(obj.TargetInfo.ResPath);
            }
            if (obj.LoadPrefab == null)
            {
                SceneObject oldObject = FindOldSceneObject(obj.TargetInfo.ResPath);
                if (oldObject != null)
                {
                    obj.LoadPrefab = oldObject.LoadPrefab;
                    oldObject.OnHide();
                    // The donor loses its GameObject and returns to None, so it is created anew
                    // when next reported.
                    oldObject.Flag = SceneObject.CreateFlag.None;
                }
                else if (!MuInterface.Instance.IsExternalNet())
                {
                    Debug.LogError("还是没找到" + obj.TargetInfo.ResPath);
                }
            }
            obj.OnShow(null);
            return true;
        }

        /// <summary>
        /// Returns the first Old object for the path and removes it from the loaded list, so it is
        /// no longer marked or searched.
        /// </summary>
        protected SceneObject FindOldSceneObject(string resPath)
        {
            if (m_LoadedObjectLinkedList == null)
                return null;
            LinkedListNode<SceneObject> node = m_LoadedObjectLinkedList.First;
            while (node != null)
            {
                SceneObject sceneData = node.Value;
                if (sceneData.Flag == SceneObject.CreateFlag.Old && sceneData.TargetInfo.ResPath == resPath)
                {
                    m_LoadedObjectLinkedList.Remove(node);
                    return sceneData;
                }
                node = node.Next;
            }
            return null;
        }

    }
}
