/*
 * Raises enter and leave events when registered transforms cross a polygonal or rectangular area
 * laid out in the object's local XZ plane. The registry is static and shared by every SceneArea.
 * Each area's Update tests only the entries whose tag, captured at registration, matches the
 * area's own tag, and compares the result with its own set of objects inside. A change is
 * forwarded to every SceneAreaActionBase found on the same GameObject in Awake, which also
 * computes the rectangle check and the bounding radius. SceneAreaActionLua passes those events on
 * to Lua functions looked up by path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MinoNo;
using MinoNo.Boot;

namespace Framework
{
    public class SceneArea : MonoBehaviour
    {
        /// <summary>
        /// m_ObjectTags[i] holds the tag of m_Objects[i] at the time it was added, so both lists
        /// must be changed together at the same index, and a later tag change is not seen.
        /// </summary>
        private static List<Transform> m_Objects = new List<Transform>();
        private static List<string> m_ObjectTags = new List<string>();
        public static void AddObject(Transform t)
        {
            if( m_Objects.Contains( t ) )
            {
                return;
            }
            m_Objects.Add( t );
            m_ObjectTags.Add( t.tag );
        }
        public static void RemoveObject(Transform t)
        {
            if( !m_Objects.Contains( t ) )
            {
                return;
            }
            int index = m_Objects.IndexOf( t );
            if( index < 0 )
            {
                return;
            }
            m_Objects.RemoveAt( index );
            m_ObjectTags.RemoveAt( index );
        }
        /// <summary>
        /// Only the registry is cleared; areas keep their m_CurrentObjects, so no leave events fire
        /// for the removed transforms.
        /// </summary>
        public static void ClearObjects()
        {
            m_Objects.Clear();
            m_ObjectTags.Clear();
        }

        /// <summary>
        /// Outline vertices in local space, with x as local x and y as local z; height is not part
        /// of the containment test.
        /// </summary>
        public Vector2[] points;

        public float minY;
        public float maxY = 1f;

        private float m_RadiusSq = 0f;
        private bool m_IsRect = true;
        /// <summary>
        /// Objects this area last saw inside. Comparing membership with the fresh Contains result
        /// turns movement into one enter or leave per crossing.
        /// </summary>
        private HashSet<Transform> m_CurrentObjects = new HashSet<Transform>();

        private SceneAreaActionBase[] m_Actions;

        void Awake()
        {
            // Both derived values depend on points and on the transform's scale and rotation, so
            // they must be recomputed if either changes after Awake.
            CheckIsRect();
            CalcRaduis();
            m_Actions = GetComponents<SceneAreaActionBase>();
        }

        public void CheckIsRect()
        {
            var ps = points;
            // A rect is 4 points with edges along the axes, in order: p0 and p1 share x, p0 and p3
            // share y. PointInRect then tests between the opposite corners p0 and p2.
            m_IsRect = ps != null && ps.Length == 4
                && ps[0].x == ps[1].x && ps[0].y == ps[3].y
                && ps[2].x == ps[3].x && ps[2].y == ps[1].y;
        }

        public void CalcRaduis()
        {
            m_RadiusSq = 0;
            if( points == null )
            {
                return;
            }
            for( int i = 0; i < points.Length; ++i )
            {
                // TransformVector applies rotation and scale but not position, so the radius is
                // measured from the area's origin, as Contains does. Example: unscaled and
                // unrotated, point (3, 4) gives 9 + 16 = 25, a radius of 5.
                var wp = transform.TransformVector( new Vector3( points[i].x, maxY, points[i].y ) );
                float sq = wp.x * wp.x + wp.z * wp.z;
                if( m_RadiusSq < sq )
                {
                    m_RadiusSq = sq;
                }
            }
        }

        void Update()
        {
            // Iterates backwards so that removing destroyed transforms, which test false with
            // Unity's object check, does not skip the next entry.
            for( int i = m_Objects.Count - 1; i >= 0; --i )
            {
                var t = m_Objects[i];
                if( !t )
                {
                    m_Objects.RemoveAt( i );
                    m_ObjectTags.RemoveAt( i );
                }
                else if( CompareTag( m_ObjectTags[i] ) )
                {
                    bool isIn = m_CurrentObjects.Contains( t );
                    bool isNow = Contains( t.position );
                    if( isIn != isNow )
                    {
                        if( isNow )
                        {
                            m_CurrentObjects.Add( t );
                            OnObjectEnter( t );
                        }
                        else
                        {
                            m_CurrentObjects.Remove( t );
                            OnObjectLeave( t );
                        }
                    }
                }
            }
        }

        protected virtual void OnObjectEnter(Transform t)
        {
            for( int i = 0; i < m_Actions.Length; ++i )
            {
                m_Actions[i].OnObjectEnter( t );
            }
        }
        protected virtual void OnObjectLeave(Transform t)
        {
            for( int i = 0; i < m_Actions.Length; ++i )
            {
                m_Actions[i].OnObjectLeave( t );
            }
        }

        public bool Contains(Vector3 wpos)
        {
            var aOrigin = transform.position;
            Vector2 p;
            p.x = wpos.x - aOrigin.x; p.y = wpos.z - aOrigin.z;
            // Cheap reject on horizontal distance from the origin. With m_RadiusSq 25, a point
            // offset by (4, 4) gives 32 > 25 and is outside without the exact test.
            if( p.x * p.x + p.y * p.y > m_RadiusSq )
            {
                return false;
            }
            var lpos = transform.InverseTransformPoint( wpos );
            Vector2 point = new Vector2( lpos.x, lpos.z );
            if( !m_IsRect )
            {
                return PointInPolygen( point );
            }
            return PointInRect( point );
        }

        public bool Contains(float x, float z)
        {
            return Contains( new Vector3( x, maxY, z ) );
        }

        /// <summary>
        /// Even-odd ray test: each edge that spans the point's y and crosses that line to the right
        /// of the point flips the result. Example: square (0,0),(0,2),(2,2),(2,0) and point (1,1):
        /// only the edge at x = 2 counts, giving one flip, so the point is inside.
        /// </summary>
        private bool PointInPolygen(Vector2 point)
        {
            var poly = points;
            int cnt = poly.Length;
            if( cnt < 1 )
            {
                return false;
            }
            bool res = false;
            int i, j = cnt - 1;
            for( i = 0; i < cnt; ++i )
            {
                float pix = poly[i].x;
                float piy = poly[i].y;
                float pjx = poly[j].x;
                float pjy = poly[j].y;
                // The half-open span (one end inclusive) counts a vertex shared by two edges once
                // and skips horizontal edges. That also keeps the division below from hitting
                // zero.
                if( point.y < pjy && piy <= point.y || pjy <= point.y && point.y < piy )
                {
                    if( point.x < pix + ( pjx - pix ) * ( point.y - piy ) / ( pjy - piy ) )
                    {
                        res = !res;
                    }
                }
                j = i;
            }
            return res;
        }

        /// <summary>
        /// Only corners p0 and p2 are used, as opposite corners. Bounds are inclusive, so points on
        /// an edge count as inside.
        /// </summary>
        private bool PointInRect(Vector2 point)
        {
            var ps = points;
            if( point.x < Mathf.Min( ps[0].x, ps[2].x ) )
            {
                return false;
            }
            if( point.x > Mathf.Max( ps[0].x, ps[2].x ) )
            {
                return false;
            }
            if( point.y < Mathf.Min( ps[0].y, ps[2].y ) )
            {
                return false;
            }
            if( point.y > Mathf.Max( ps[0].y, ps[2].y ) )
            {
                return false;
            }
            return true;
        }
    }

    public abstract class SceneAreaActionBase : MonoBehaviour
    {
        public abstract void OnObjectEnter(Transform t);
        public abstract void OnObjectLeave(Transform t);
    }

	public class SceneAreaActionLua : SceneAreaActionBase
	{
		private Action<Transform, string> m_OnEnterFunc;
		private Action<Transform, string> m_OnLeaveFunc;

		public string onEnter;
		public string onEnterArgs;

		public string onLeave;
		public string onLeaveArgs;

		/// <summary>
		/// Resolved on first use and cached. A null result is looked up again on the next event, so
		/// a function defined later is still picked up.
		/// </summary>
		private Action<Transform, string> onEnterFunc
		{
			get
			{
				if( m_OnEnterFunc == null && !string.IsNullOrEmpty( onEnter ) )
				{
					m_OnEnterFunc = LuaGlobal( onEnter );
				}
				return m_OnEnterFunc;
			}
		}

		private Action<Transform, string> onLeaveFunc
		{
			get
			{
				if( m_OnLeaveFunc == null && !string.IsNullOrEmpty( onLeave ) )
				{
					m_OnLeaveFunc = LuaGlobal( onLeave );
				}
				return m_OnLeaveFunc;
			}
		}

		/// <summary>
		/// Returns null while there is no current adapter or Lua environment; otherwise the dotted
		/// path is read from the Lua global table.
		/// </summary>
		private static Action<Transform, string> LuaGlobal(string path)
		{
			var adapter = XLuaEnvAdapter.current;
			if( adapter == null || adapter.env == null )
			{
				return null;
			}
			return adapter.env.Global.GetInPath<Action<Transform, string>>( path );
		}

		public override void OnObjectEnter(Transform t)
		{
			if( onEnterFunc != null )
				onEnterFunc( t, onEnterArgs );
		}
		public override void OnObjectLeave(Transform t)
		{
			if( onLeaveFunc != null )
				onLeaveFunc( t, onLeaveArgs );
		}
	}
}
