namespace Framework
{
    /// <summary>
    /// AStarNode state. (A star节点状态)
    /// </summary>
    internal enum AStarNodeState
    {
        Init,
        Open,
        Close,
    }
}
