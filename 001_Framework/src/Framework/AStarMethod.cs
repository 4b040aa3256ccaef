using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Implementation method for A star. (Atar实施方式)
    /// </summary>
    public abstract class AStarMethod
    {
        /// <summary>
        /// Get G value. (获取G值)
        /// </summary>
        /// <param name="point">Point.</param>
        /// <param name="direction">Direction.</param>
        /// <returns>G value.</returns>
        public abstract int GetG(Vector2Int point, Direction8 direction);

        /// <summary>
        /// Default neighbour is the tile one step along the direction, e.g. (3,4) with RightUp
        /// gives (4,5). The search only uses what this returns, and CanMove receives that same
        /// tile, so an override changes which tiles are reachable.
        /// </summary>
        public virtual Vector2Int GetNeighbor(Vector2Int point, Direction8 direction)
        {
            return point + Direction8Utility.GetDirectionOffset(direction);
        }

        /// <summary>
        /// Get H value. (获取H值)
        /// </summary>
        /// <param name="point">Point A.</param>
        /// <returns>H value.</returns>
        public abstract int GetH(Vector2Int point);

        /// <summary>
        /// Weight G value for a corner. (拐角时的G值加权数)
        /// </summary>
        /// <returns>G value.</returns>
        public abstract int GetGOnTurn();

        /// <summary>
        /// Determine whether move to the next point. (判断是否可移动到下个点)
        /// </summary>
        /// <param name="point">Current coordinate.</param>
        /// <param name="next">Next coordinate.</param>
        /// <returns>TRUE: Can move. FALSE: Can't move.</returns>
        public abstract bool CanMove(Vector2Int point, Vector2Int next);

        /// <summary>
        /// Determine whether reach target point. (判断是否到达目标点)
        /// </summary>
        /// <param name="point">Point A.</param>
        /// <returns>TRUE: Target point found. FALSE: Target point not found.</returns>
        public abstract bool IsArrive(Vector2Int point);
    }
}
