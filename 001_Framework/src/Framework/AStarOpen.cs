using UnityEngine;
using  System.Collections.Generic; 
namespace Framework
{
    /// <summary>
    /// AStar subsidiary. (A star附属类)
    /// </summary>
    internal class AStarOpen : PriorityQueue<AStarNode>
    {
        public AStarOpen(int capacity, IComparer<AStarNode> comparer) : base(capacity, comparer) { }
    }

    /// <summary>
    /// Binary heap that pops the element its comparer ranks greatest first (AStar's open list,
    /// the scene loader's destroy queue).
    /// </summary>
    public class PriorityQueue<T> where T : class
    {
        /// <summary>
        /// Initial size only; Push grows the array by doubling when it is full.
        /// </summary>
        private const int DEFAULT_CAPACITY = 16;

        /// <summary> 
        /// Method to compare priority. (比较优先级的方法)
        /// </summary> 
        private IComparer<T> m_Comparer;

        /// <summary> 
        /// 堆化后的数组
        /// </summary> 
        private T[] m_Heap;

        /// <summary> 
        /// 堆中的元素个数
        /// </summary>
        public int Count { get; private set; }

        /// <summary> 
        /// 利用默认的比较器 
        /// </summary>
        public PriorityQueue(int capacity = DEFAULT_CAPACITY, IComparer<T> comparer = null)
        {
            m_Comparer = comparer ?? Comparer<T>.Default;
            m_Heap = new T[capacity];
            Count = 0;
        }
        public PriorityQueue(IComparer<T> comparer) : this(DEFAULT_CAPACITY, comparer) { }

        /// <summary> 
        /// 清空
        /// </summary> 
        public void Clear()
        {
            // Only resets the count; the array and its old references are kept and later
            // overwritten by Push.
            Count = 0;
        }

        /// <summary> 
        /// 添加元素v 
        /// </summary>
        public void Push(T v)
        {
            if (Count >= m_Heap.Length) System.Array.Resize(ref m_Heap, Count * 2);
            m_Heap[Count] = v;
            SiftUp(Count++);
        }

        /// <summary> 
        /// 取出最优先的元素 
        /// </summary> 
        public T Top()
        {
            // Pop calls this, so popping an empty queue throws too.
            if (Count < 1) throw new System.InvalidOperationException("PriorityQueue is empty!");
            return m_Heap[0];
        }

        /// <summary> 
        /// 删除并返回最优先的元素 
        /// </summary>
        public T Pop()
        {
            T v = Top(); 
            Count--;
            // The last element fills the vacated root and is then sifted down; with fewer than two
            // left there is nothing to order.
            m_Heap[0] = m_Heap[Count];
            if (Count >= 2) SiftDown(0);
            return v;
        }

        /// <summary>
        /// 当节点变更时,重建堆
        /// </summary>
        /// <param name="node"></param>
        public void SiftUpNode(T node)
        {
            // Linear search, so each decrease-key costs O(n). Only sifts up, because callers only
            // ever lower a node's G, which raises its priority.
            for (int i = 0; i < Count;i++)
            {
                var o = m_Heap[i];
                if(o == node)
                {
                    SiftUp(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Moves the value toward the root while it compares greater than the slot above, shifting
        /// those slots down instead of swapping.
        /// </summary>
        private void SiftUp(int n)
        {
            var v = m_Heap[n];
            for (int n2 = n >> 1; n >= 1 && m_Comparer.Compare(v, m_Heap[n2]) > 0; n = n2, n2 = n >> 1)
                m_Heap[n] = m_Heap[n2];
            m_Heap[n] = v;
        }

        /// <summary>
        /// Moves the value away from the root past any child that compares greater, preferring the
        /// greater of two children.
        /// </summary>
        private void SiftDown(int n)
        {
            var v = m_Heap[n];
            for (int n2 = n << 1; n2 < Count; n = n2, n2 <<= 1)
            {
                if (n2 + 1 < Count && m_Comparer.Compare(m_Heap[n2+1], m_Heap[n2]) >= 1) n2++;
                if (m_Comparer.Compare(v, m_Heap[n2]) >= 0) break;
                m_Heap[n] = m_Heap[n2];
            }
            m_Heap[n] = v;
        }

    }
}
