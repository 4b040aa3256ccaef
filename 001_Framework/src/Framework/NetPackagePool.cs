/*
 * Pools packages of type T behind a lock. Get pops a recycled package or constructs a new T, and
 * Recycle resets a package before pooling it.
 */
using System.Collections.Generic;

namespace Framework
{
    public class NetPackagePool<T> : INetPackagePool where T : INetPackage,new()
    {
        public int maxCount;
        private Stack<INetPackage> m_Pool = new Stack<INetPackage>();
        public INetPackage Get()
        {
            lock (m_Pool)
            {
                if (m_Pool.Count > 0)
                {
                    return m_Pool.Pop();
                }
            }
            return new T();
        }

        public void Recycle(INetPackage package)
        {
            if (package == null)
            {
                return;
            }

            package.Reset();
            lock (m_Pool)
            {
                // A maxCount of zero or less leaves the pool unbounded; otherwise packages past
                // the limit are dropped.
                if (maxCount <= 0 || m_Pool.Count < maxCount)
                    m_Pool.Push(package);
            }
        }
    }

}
