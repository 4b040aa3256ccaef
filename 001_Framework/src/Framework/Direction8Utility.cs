/*
 * Converts between eight-way directions, grid offsets, points on a unit square and angles in
 * degrees measured counter-clockwise from the +x axis. Both angle lookups funnel into Sector,
 * which splits the circle into eight 45° bands starting at 0°. Unlisted values fall back to a zero
 * offset, a zero point, angle 0 or Max.
 */
namespace Framework
{
    public static class Direction8Utility
    {
        /// <summary>
        /// Indexed by the direction's integer value, so the order here must follow the enum's
        /// declaration order.
        /// </summary>
        private static readonly Direction8[] s_Opposite = 
        {
            Direction8.Down,
            Direction8.LeftDown,
            Direction8.Left,
            Direction8.LeftUp,
            Direction8.Up,
            Direction8.RightUp,
            Direction8.Right,
            Direction8.RightDown
        };

        /// <summary>
        /// Holds seven angles; GetAngleByDirection reads entry (int)dir - 1, so value 0 and values
        /// past 7 return 0°.
        /// </summary>
        private static readonly float[] s_Angle = 
        {
            45f,
            90f,
            135f,
            180f,
            225f,
            270f,
            315f,
        };

        /// <summary>
        /// Is diagonal? (是否为对角)
        /// </summary>
        /// <param name="direction">Direction.</param>
        /// <returns>TRUE: Yes, FALSE: No.</returns>
        public static bool IsDiagonal(Direction8 direction)
        {
            // Tests a single bit shared with RightUp, so it depends on every diagonal direction
            // carrying that bit in its enum value.
            return direction >= Direction8.Max || (direction & Direction8.RightUp) != 0;
        }

        /// <summary>
        /// Get opposite direction. (获取相反方向)
        /// </summary>
        /// <param name="direction">Direction.</param>
        /// <returns>Direction.</returns>
        public static Direction8 GetOppositeDirection(Direction8 direction)
        {
            return direction < Direction8.Max ? s_Opposite[(int)direction] : Direction8.Max;
        }

        public static Direction8 GetDirectionByOffset(float x, float y)
        {
            // Atan2 returns radians, converted here to degrees in (-180,180]. Adding 22.5° centres
            // each 45° band on its direction: (1,1) gives 67.5, which is RightUp, and (0,-1) gives
            // -67.5, wrapped to 292.5, which is Down.
            var angle = UnityEngine.Mathf.Atan2(y, x) * 57.29578f + 22.5f;
            if (angle < 0) angle += 360;
            if (angle >= 360) angle += -360;
            return Sector(angle);
        }

        /// <summary>
        /// Get directional offset. (获取方向偏移量)
        /// </summary>
        /// <param name="direction">Direction.</param>
        /// <returns>Directional offset.</returns>
        public static UnityEngine.Vector2Int GetDirectionOffset(Direction8 direction)
        {
            switch (direction)
            {
                case Direction8.Up: return new UnityEngine.Vector2Int(0, 1);
                case Direction8.RightUp: return new UnityEngine.Vector2Int(1, 1);
                case Direction8.Right: return new UnityEngine.Vector2Int(1, 0);
                case Direction8.RightDown: return new UnityEngine.Vector2Int(1, -1);
                case Direction8.Down: return new UnityEngine.Vector2Int(0, -1);
                case Direction8.LeftDown: return new UnityEngine.Vector2Int(-1, -1);
                case Direction8.Left: return new UnityEngine.Vector2Int(-1, 0);
                case Direction8.LeftUp: return new UnityEngine.Vector2Int(-1, 1);
            }
            // Offsets use y up; unknown directions give a zero step.
            return new UnityEngine.Vector2Int(0, 0);
        }

        /// <summary>
        /// Returns the matching corner or edge midpoint of the unit square; unknown directions
        /// return (0,0), the same as LeftDown.
        /// </summary>
        public static UnityEngine.Vector2 GetPointByDirection(Direction8 dir)
        {
            switch (dir)
            {
                case Direction8.Up: return new UnityEngine.Vector2(0.5f, 1f);
                case Direction8.RightUp: return new UnityEngine.Vector2(1f, 1f);
                case Direction8.Right: return new UnityEngine.Vector2(1f, 0.5f);
                case Direction8.RightDown: return new UnityEngine.Vector2(1f, 0f);
                case Direction8.Down: return new UnityEngine.Vector2(0.5f, 0f);
                case Direction8.LeftDown: return new UnityEngine.Vector2(0f, 0f);
                case Direction8.Left: return new UnityEngine.Vector2(0f, 0.5f);
                case Direction8.LeftUp: return new UnityEngine.Vector2(0f, 1f);
            }
            return UnityEngine.Vector2.zero;
        }

        /// <summary>
        /// No 22.5° shift here, so each band begins at its direction: 30° gives Right, and -10°
        /// wraps to 350° and gives RightDown.
        /// </summary>
        public static Direction8 GetDirectionByAngle(float angle)
        {
            while (angle < 0)angle += 360f;
            while (angle >= 360) angle += -360f;
            return Sector(angle);
        }

        public static float GetAngleByDirection(Direction8 dir)
        {
            var index = (int)dir - 1;
            return index < 0 || index > 6 ? 0 : s_Angle[index];
        }

        private static Direction8 Sector(float a)
        {
            if (a >= 0 && a < 45) return Direction8.Right;
            if (a >= 45 && a < 90) return Direction8.RightUp;
            if (a >= 90 && a < 135) return Direction8.Up;
            if (a >= 135 && a < 180) return Direction8.LeftUp;
            if (a >= 180 && a < 225) return Direction8.Left;
            if (a >= 225 && a < 270) return Direction8.LeftDown;
            if (a >= 270 && a < 315) return Direction8.Down;
            // Angles at or above 315°, and any value that fails every band above, such as NaN,
            // land here.
            return Direction8.RightDown;
        }
    }
}
