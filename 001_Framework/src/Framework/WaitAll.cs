/*
 * Combines several enumerators into one that a coroutine can yield until each has finished.
 */
using System.Collections;

namespace Framework
{
    /// <summary>
    /// 等待多个协同结束
    /// </summary>
    public class WaitAll : IEnumerator
    {
        IEnumerator[] m_Requests;

        public WaitAll(IEnumerator[] requests)
        {
            m_Requests = requests;
        }

        public object Current
        {
            get { return null; }
        }

        /// <summary>
        /// Polls in order and stops at the first one still running, so later entries are not
        /// stepped on that call; a null array finishes at once.
        /// </summary>
        public virtual bool MoveNext()
        {
            if (m_Requests == null)
            {
                return false;
            }
            for (int i = 0; i < m_Requests.Length; i++)
            {
                if (m_Requests[i].MoveNext())
                {
                    return true;
                }
            }
            return false;
        }

        public void Reset() { }
    }
}
