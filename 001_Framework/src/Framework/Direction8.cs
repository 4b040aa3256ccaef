namespace Framework
{
    /// <summary>
    /// Eight directions, clockwise from Up. Odd values are the diagonals. (八方向)
    /// </summary>
    public enum Direction8
    {
        Up = 0,
        RightUp,
        Right,
        RightDown,
        Down,
        LeftDown,
        Left,
        LeftUp,
        Max,
    }
}
