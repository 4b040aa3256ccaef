/*
 * Keeps one shared stack of reusable instances for each type T, with every access guarded by a
 * lock on that stack.
 */
using System.Collections.Generic;

namespace Framework
{
    public static class ObjectPool<T> where T : new()
    {
        public static Stack<T> objects = new Stack<T>();
        /// <summary>
        /// OnAlloc runs only on newly constructed objects; an object taken from the stack comes
        /// back in the state it was recycled in.
        /// </summary>
        public static T Alloc()
        {
            lock (objects)
            {
                if (objects.Count > 0)
                {
                    return objects.Pop();
                }
            }
            T obj = new T();
            IPoolObject poolObject = obj as IPoolObject;
            if (poolObject != null)
            {
                poolObject.OnAlloc();
            }
            return obj;
        }

        /// <summary>
        /// If T is an IPoolObject whose OnRecycle returns false, the object is left out of the
        /// pool.
        /// </summary>
        public static void Recycle(T obj)
        {
            IPoolObject poolObject = obj as IPoolObject;
            if (poolObject != null)
            {
                if (poolObject.OnRecycle() == false)
                {
                    return;
                }
            }
            lock (objects)
            {
                objects.Push(obj);
            }
        }
    }
}
