using UnityEngine;

namespace Framework
{
    /// <summary>
    /// AStarNode (A star节点)
    /// </summary>
    internal class AStarNode
    {
        /// <summary>
        /// F value. (F值)
        /// </summary>
        public int F { get { return H + G; } }
        /// <summary>
        /// H value. (H值)
        /// </summary>
        public int H;
        /// <summary>
        /// G value (G值)
        /// </summary>
        public int G;
        /// <summary>
        /// Coordinate. (坐标)
        /// </summary>
        public Vector2Int tile;
        /// <summary>
        /// Status. (状态)
        /// </summary>
        public AStarNodeState state;
        /// <summary>
        /// Parent node. (父节点)
        /// </summary>
        public AStarNode parent;
    }
}
