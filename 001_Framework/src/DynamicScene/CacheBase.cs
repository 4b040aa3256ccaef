/*
 * Object caches for scene objects. The base hands out one GameObject and counts references. The
 * pool variant hands out and takes back pre-created instances. The lazy variant fills the base's
 * GameObject from Resources.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicScene
{
    public abstract class CacheBase
    {
        protected int m_RefTimes;
        protected GameObject m_Gameobject;
        public int RefTimes => m_RefTimes;
        public virtual GameObject Load()
        {
            // Each Load adds a reference and UnLoad() removes one, so RefTimes is the number of
            // loads not yet unloaded.
            m_RefTimes++;
            return m_Gameobject;
        }
        public virtual void UnLoad()
        {
            m_RefTimes--;
        }
        public virtual void UnLoad(GameObject obj)
        {
        }
        public virtual void Release()
        {
            m_Gameobject = null;
        }
    }
    public class ResCacehHungry : CacheBase
    {
        public LinkedList<GameObject> m_GameObjects;
        public ResCacehHungry(List<GameObject> gameobjects)
        {
            m_RefTimes = 0;
            m_GameObjects = new LinkedList<GameObject>();
            for(int i =0;i < gameobjects.Count;i++)
            {
                m_GameObjects.AddLast(gameobjects[i]);
            }
        }
        public override GameObject Load()
        {
            var result = m_GameObjects.First;
            // Returns null once every pooled object is handed out, since the pool never creates
            // new ones.
            if (result == null) return null;
            m_GameObjects.Remove(result);
            return result.Value;
        }
        public override void UnLoad(GameObject obj)
        {
            // Returned objects are deactivated and appended at the back, so Load hands out the
            // longest-waiting object first.
            obj.SetActive(false);
            m_GameObjects.AddLast(obj);
        }
    }
    public class ResCacheLazy : CacheBase
    {
        public ResCacheLazy(string path)
        {
            m_RefTimes = 0;
            // The inherited Load returns this loaded asset itself on every call; no instance is
            // created here.
            m_Gameobject = Resources.Load<GameObject>(path);
        }
    }
}
