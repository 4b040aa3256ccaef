/*
 * Holds the objects of one grid cell in a linked list, along with the cell's bounds and the key it
 * was last triggered under. SceneBlockList creates blocks and inserts into them. It also walks
 * them to run a handler over every object, remove an object by info id, or find one by id.
 */
using System.Collections.Generic;
using UnityEngine;
namespace DynamicScene
{
    public class SceneBlock<T> where T : ISceneObject
    {
        public Bounds bounds;
        public uint index;
        private LinkedList<T> m_DataList;
        public LinkedList<T> Datas => m_DataList;
        public SceneBlock(Vector3 center, Vector3 size)
        {
            bounds = new Bounds(center, size);
            m_DataList = new LinkedList<T>();
        }
        public LinkedListNode<T> Insert(T obj)
        {
            // New objects go to the front, so Trigger visits the most recently inserted object
            // first.
            return m_DataList.AddFirst(obj);
        }
        public void Trigger(TriggerHandle<T> handle, uint key)
        {
            // The key is stored even when handle is null and nothing runs.
            index = key;
            if (handle == null)
            {
                return;
            }
            for (var node = m_DataList.First; node != null; node = node.Next)
            {
                handle.Invoke(node.Value);
            }
        }
        public bool Contains(T item)
        {
            if (m_DataList != null && m_DataList.Contains(item))
                return true;
            return false;
        }
        public void Remove(ISceneInfo info)
        {
            if (m_DataList == null)
            {
                return;
            }
            for (var node = m_DataList.First; node != null; node = node.Next)
            {
                var obj = node.Value;
                // Only the first object whose TargetInfo.Id matches is removed; later ones with
                // the same id stay.
                if (obj.TargetInfo.Id == info.Id)
                {
                    m_DataList.Remove(obj);
                    return;
                }
            }
        }
        public T FindSceneObj(int id)
        {
            if (m_DataList == null)
            {
                return default(T);
            }
            for (var node = m_DataList.First; node != null; node = node.Next)
            {
                var obj = node.Value;
                // Returns the first object with that id, or default(T) when none matches.
                if (obj.TargetInfo.Id == id)
                    return obj;
            }
            return default(T);
        }
    }
}
