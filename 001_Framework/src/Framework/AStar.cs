using System;
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Algorithm A star. (Atar算法)
    /// </summary>
    public static class AStar
    {
        /// <summary>
        /// All search state is static and shared, so Search must not run concurrently or be
        /// re-entered from AStarMethod callbacks.
        /// </summary>
        private static AStarOpen m_AStarOpen = new AStarOpen(1024, new AStarNodeComparer());        
        private static Dictionary<Vector2Int, AStarNode> m_Nodes = new Dictionary<Vector2Int, AStarNode>();
        /// <summary>
        /// Reused buffer for the array overload; every call overwrites it.
        /// </summary>
        static List<Vector2Int> tempPath = new List<Vector2Int>();
        /// <summary>
        /// Implementation method for A star. (Atar实施方式)
        /// </summary>
        private static AStarMethod m_Method;

        /// <summary>
        /// Nodes are recycled between searches by ClearNode instead of being reallocated.
        /// </summary>
        private static readonly Stack<AStarNode> s_Pool = new Stack<AStarNode>();

        /// <summary>
        /// Upper limit of search steps. (搜索的最大步数)
        /// </summary>
        private static int m_MaxStep;

        /// <summary>
        /// start. (起点)
        /// </summary>
        private static Vector2Int m_Start;

        /// <summary>
        /// Target node. (目标节点)
        /// </summary>
        private static AStarNode m_EndNode;

        /// <summary>
        /// Use A* algorithm to obtain shortest path. (使用A*算法获得最短路径)
        /// </summary>
        /// <param name="start">The start point.</param>
        /// <param name="path">The shortest path.</param>
        /// <param name="method">Implementation method for A star.</param>
        /// <param name="maxStep">Upper limit of search steps.</param>
        /// <returns>TRUE: Success. FALSE: Fail.</returns>
        public static bool Search(Vector2Int start, out Vector2Int[] path, AStarMethod method, int maxStep = 0)
        {
            bool bFind = Search(start, tempPath, method, maxStep);
            // ToArray copies, so the returned array is unaffected by later searches. An empty path
            // is null, as TileDataSearchPaht tests for.
            path= tempPath.Count > 0 ? tempPath.ToArray() : null;
            return bFind;
        }

        /// <summary>
        /// Use A* algorithm to obtain shortest path. (使用A*算法获得最短路径)
        /// </summary>
        /// <param name="start">The start point.</param>
        /// <param name="path">The shortest path.</param>
        /// <param name="method">Implementation method for A star.</param>
        /// <param name="maxStep">Upper limit of search steps.</param>
        /// <returns>TRUE: Success. FALSE: Fail.</returns>
        /// <exception cref="ArgumentException">Method can't be NULL.</exception>
        public static bool Search(Vector2Int start, List<Vector2Int> path, AStarMethod method, int maxStep = 0)
        {
            path.Clear();
            m_Method = method;
            m_MaxStep = maxStep;
            if (m_Method == null) 
                throw new ArgumentException("[Atar.Search]method can't be null!");

            // 已到达
            if (method.IsArrive(start)) 
                return true;

            // 进行A*搜索
            m_Start = start;
            // The search loop stops once this is set, and the final return reports success only if
            // it was set.
            m_EndNode = null;

            // Recycled nodes keep G, H and parent from an earlier search, so all fields are set
            // here explicitly.
            var node = GetNode(start);
            node.G = 0;
            node.H = m_Method.GetH(start);
            node.parent = null;
            node.state = AStarNodeState.Open;
            m_AStarOpen.Push(node);
            while (AStarFindNode()) ;

            // 获取路径
            AStarNode current = m_EndNode;
            // Target not reached (open list exhausted or maxStep hit): fall back to the visited
            // node with the smallest H and return the path to it, while still returning false.
            if (current == null)
            {
                int minH = int.MaxValue;
                foreach(var p in m_Nodes)
                {
                    var v = p.Value;
                    // Strict comparison: among equal H values, the first one in dictionary
                    // enumeration order wins.
                    if(minH > v.H)
                    {
                        minH = v.H;
                        current = v;
                    }
                }
                if(current == null)
                {
                    throw new System.NullReferenceException();
                }
                // The closest node is the start itself, so no progress is possible; path stays
                // empty.
                if(current.tile== start )
                {
                    ClearNode();
                    return false;                    
                }

            }
            // Follows parent links from the end back to the start, including the start tile.
            do
            {
                path.Add(current.tile); 
                current = current.parent;
            } while (current != null);

            // 调转路径方向
            if (path.Count >= 2)
            {
                // Reverses in place, e.g. [End, B, A, Start] becomes [Start, A, B, End].
                for (int i = 0; i < path.Count / 2; i++)
                {
                    var v = path[i];
                    path[i] = path[path.Count - 1 - i];
                    path[path.Count - 1 - i] = v;
                }
            }

            // 清理节点
            ClearNode();
            // ClearNode leaves m_EndNode alone, so this is still valid here. A fallback path
            // returns false.
            return m_EndNode != null;
        }

        /// <summary>
        /// Get A star node. (获取A star节点)
        /// </summary>
        static AStarNode GetNode(Vector2Int tile)
        {
            // New tiles are marked Init (unvisited). Their G, H and parent are written by the
            // caller before use.
            if (!m_Nodes.TryGetValue(tile, out var node))
            {
                node = s_Pool.Count > 0 ? s_Pool.Pop() : new AStarNode();
                node.tile = tile;
                node.state = AStarNodeState.Init;
                m_Nodes.Add(tile, node);
            }
            return node;
        }

        /// <summary>
        /// Clear all nodes. (清理所有节点)
        /// </summary>
        private static void ClearNode()
        {
            // Returns every node of this search to the pool and empties the open list.
            foreach (var pair in m_Nodes)
            {
                s_Pool.Push(pair.Value);
            }
            m_Nodes.Clear();            
            m_AStarOpen.Clear();


        }

        /// <summary>
        /// Calculating the next point. (计算下一个点)
        /// </summary>
        /// <returns>TRUE: Continue, FALSE: End, the target point reached.</returns>
        private static bool AStarFindNode()
        {
            if (m_AStarOpen.Count < 1) return false;
            // maxStep caps the number of distinct tiles created, not pops; 0 or negative means no
            // cap. With maxStep 100, the search stops once 101 tiles exist.
            if (m_MaxStep >= 1 && m_Nodes.Count > m_MaxStep) return false;

            // 获取F值最小的节点
            var node = m_AStarOpen.Pop();
            node.state = AStarNodeState.Close;

            // 遍历相邻点
            //         Up(2)             
            //  LeftUp(3)  RightUp(1)
            // Left(4)    N(x)  Right(0) 
            // LeftDown(5)  RightDown(7)
            //         Down(6)
            for (int i = 0; i < 8; i++)
            {
                // Directions are tried in order 0..7, which decides which parent wins when G
                // values tie.
                Vector2Int next = m_Method.GetNeighbor(node.tile, (Direction8)i);
                int g = m_Method.GetG(node.tile, (Direction8)i);
                AStarTestNode(next, g, node);
            }
            // Ends as soon as a neighbour satisfies IsArrive when it is first added, not when it
            // is popped.
            return m_EndNode==null;
        }

        /// <summary>
        /// Adding nodes to Open list. (添加节点到Open列表)
        /// </summary>
        /// <param name="point">Move to.</param>
        /// <param name="g">G value.</param>
        /// <param name="parent">Parent node.</param>
        static void AStarTestNode(Vector2Int point, int g, AStarNode parent)
        {
            // 目标不可到达
            if (!m_Method.CanMove(parent.tile, point)) return;

            // 判断是否为转角
            var node = GetNode(point);
            // Turn penalty: it applies when the step grandparent→parent differs from parent→point.
            // For (0,0)→(1,0)→(2,0) both differences are (-1,0), so there is no penalty. For
            // (0,0)→(1,0)→(1,1) they differ, so the penalty applies. Children of the start never
            // pay it.
            if (parent.parent != null)
            {
                if (parent.parent.tile - parent.tile != parent.tile - point)
                {
                    g += m_Method.GetGOnTurn();
                }
            }
            
            // 节点已打开
            if (node.state == AStarNodeState.Open)
            {
                // Relaxation: the node is re-parented only for a strictly lower G, and then its
                // heap position is repaired.
                int G = parent.G + g;
                if(node.G>G)
                {
                    node.G = G;
                    node.parent = parent;
                    m_AStarOpen.SiftUpNode(node);
                }
                return;
            }
            // 节点已关闭
            else if (node.state != AStarNodeState.Init) return;

            // 计算G值
            node.G = parent.G + g;

            // 计算H值
            node.H = m_Method.GetH(point);

            // 设置父级节点
            node.parent = parent;           

            // 标记节点为open状态,并放入Open列表
            node.state = AStarNodeState.Open;
            m_AStarOpen.Push(node);

            // 是否到达目标点
            if (m_Method.IsArrive(point)) m_EndNode = node;
        }

    }
}
