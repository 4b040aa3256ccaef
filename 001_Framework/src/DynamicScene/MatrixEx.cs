/*
 * Computes clip-space outcodes. The point is multiplied by the matrix, and each bit marks one side
 * of the -w..w volume it lies beyond; 0 means inside on every axis.
 */
using UnityEngine;
namespace DynamicScene
{
    public static class MatrixEx
    {
        public static int ComputeOutCode(Vector4 pos, Matrix4x4 projection)
        {
            var clip = projection * pos;
            int code = 0;
            if (clip.x < -clip.w)
                code |= 1;
            if (clip.x > clip.w)
                code |= 2;
            if (clip.y < -clip.w)
                code |= 4;
            if (clip.y > clip.w)
                code |= 8;
            if (clip.z < -clip.w)
                code |= 16;
            if (clip.z > clip.w)
                code |= 32;
            return code;
        }

        /// <summary>
        /// Shifts the x and y limits by the extra margins. For example, leftex -0.2 moves the left
        /// test from -w to -1.2w, so points slightly off-screen still count as inside. The z tests
        /// stay as in ComputeOutCode.
        /// </summary>
        public static int ComputeOutCodeEx(Vector4 pos, Matrix4x4 projection, float leftex, float rightex, float downex, float upex)
        {
            var clip = projection * pos;
            int code = 0;
            if (clip.x < (leftex + -1) * clip.w)
                code |= 1;
            if (clip.x > (rightex + 1) * clip.w)
                code |= 2;
            if (clip.y < (downex + -1) * clip.w)
                code |= 4;
            if (clip.y > (upex + 1) * clip.w)
                code |= 8;
            if (clip.z < -clip.w)
                code |= 16;
            if (clip.z > clip.w)
                code |= 32;
            return code;
        }
    }
}
