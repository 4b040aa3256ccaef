namespace Framework
{
    /// <summary>
    /// Singly linked list of nodes the caller makes, so CThreadFastList can build a node outside its
    /// lock and hand the whole list over with swap.
    /// </summary>
    public class CFastList<_Ty>
    {
        public class CFastListNode
        {
            public _Ty m_value;
            public CFastListNode m_next;
        }

        private CFastListNode m_head;
        private CFastListNode m_tail;
        private int m_count;

        /// <summary>
        /// First node, or null when empty; walk on with m_next.
        /// </summary>
        public CFastListNode begin()
        {
            return m_head;
        }

        public int size()
        {
            return m_count;
        }

        public void push_back(CFastListNode node)
        {
            node.m_next = null;
            if (m_tail == null)
                m_head = node;
            else
                m_tail.m_next = node;
            m_tail = node;
            ++m_count;
        }

        public void clear()
        {
            m_head = null;
            m_tail = null;
            m_count = 0;
        }

        public void swap(CFastList<_Ty> other)
        {
            CFastListNode head = m_head, tail = m_tail;
            int count = m_count;
            m_head = other.m_head;
            m_tail = other.m_tail;
            m_count = other.m_count;
            other.m_head = head;
            other.m_tail = tail;
            other.m_count = count;
        }
    }
}
