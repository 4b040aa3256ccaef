/*
 * Keeps a static Instance pointing at the live component, set in Start and cleared on destroy only
 * if it still refers to this one, and answers path queries with a two-point straight path on the
 * XZ plane.
 */
using UnityEngine;

namespace Game.NavMesh
{
    public class NavMeshPathFinding : MonoBehaviour
    {
        public static NavMeshPathFinding Instance;

        private void Start()
        {
            NavMeshPathFinding.Instance = this;
        }

        /// <summary>
        /// 返回起点到终点在水平面上的直线路径
        /// </summary>
        /// <param name="startPos">起点位置</param>
        /// <param name="endPos">终点位置</param>
        /// <param name="pathLength">路径长度</param>
        public Vector2[] SeekPath(Vector3 startPos, Vector3 endPos, out float pathLength)
        {
            Vector2 startPos2 = new Vector2(startPos.x, startPos.z);
            Vector2 endPos2 = new Vector2(endPos.x, endPos.z);
            // Height is dropped, so (0,5,0) to (3,0,4) gives length 5.
            pathLength = Vector2.Distance(startPos2, endPos2);
            return new Vector2[] { startPos2, endPos2 };
        }

        private void OnDestroy()
        {
            if (NavMeshPathFinding.Instance == this)
            {
                NavMeshPathFinding.Instance = null;
            }
        }
    }
}
