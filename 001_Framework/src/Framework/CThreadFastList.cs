/*
 * Wraps a CFastList so that several threads can append values while a consumer takes everything
 * queued in one locked swap.
 */
namespace Framework {
    public class CThreadFastList<_Ty>
    {

        /// <summary>
        /// An nMaxCount below 1 means no cap; once the cap is reached, the value is dropped without
        /// notice.
        /// </summary>
        public void push_back(_Ty value, int nMaxCount = 0)
        {
            CFastList<_Ty>.CFastListNode pNewNode = new CFastList<_Ty>.CFastListNode();
            pNewNode.m_value = value;
            lock (this)
            {
                if (nMaxCount < 1 || m_List.size() < nMaxCount)
                {
                    m_List.push_back(pNewNode);
                }
            }
        }

        /// <summary>
        /// The caller's list is cleared first, so after the swap the internal list starts out
        /// empty.
        /// </summary>
        public void pop_list(ref CFastList<_Ty> sList)
        {
            sList.clear();
            lock (this)
            {
                sList.swap(m_List);
            }
        }

        private CFastList<_Ty> m_List = new CFastList<_Ty>();
    }
}
