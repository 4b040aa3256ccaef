/*
 * Unity-backed implementations of the time and input ports. Each property reads the matching Unity
 * static at call time, so no value is cached. The input source also converts Unity touches into
 * TouchInfo records and counts UI raycast hits through the current EventSystem.
 */
using MinoNo.Engine;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MinoNo.Boot
{
    /// <summary>Implementacao concreta do port IEngineTime para Unity.</summary>
    public sealed class UnityEngineTime : IEngineTime
    {
        public float time => UnityEngine.Time.time;
        public int frameCount => UnityEngine.Time.frameCount;
        public bool isPlaying => Application.isPlaying;
    }

    /// <summary>Implementacao concreta de IInputSource sobre Input/Screen/EventSystem do Unity.</summary>
    public sealed class UnityInputSource : IInputSource
    {
        /// <summary>
        /// Reused across calls so each raycast does not allocate a new list. It is cleared first,
        /// so every count covers a single raycast.
        /// </summary>
        private readonly System.Collections.Generic.List<RaycastResult> m_Hits =
            new System.Collections.Generic.List<RaycastResult>();

        public float GetAxis(string axisName) => UnityEngine.Input.GetAxis(axisName);
        public bool GetMouseButton(int button) => UnityEngine.Input.GetMouseButton(button);
        public Vector3 mousePosition => UnityEngine.Input.mousePosition;
        public int touchCount => UnityEngine.Input.touchCount;

        /// <summary>
        /// Allocates a new array on every read and copies only each touch's finger id and screen
        /// position.
        /// </summary>
        public TouchInfo[] touches
        {
            get
            {
                Touch[] src = UnityEngine.Input.touches;
                var dst = new TouchInfo[src.Length];
                for (int i = 0; i < src.Length; i++)
                    dst[i] = new TouchInfo(src[i].fingerId, src[i].position.x, src[i].position.y);
                return dst;
            }
        }

        public int screenWidth => UnityEngine.Screen.width;
        public int screenHeight => UnityEngine.Screen.height;

        // Raycast de UI pelo EventSystem corrente: conta os alvos sob o ponto dado.
        public bool hasEventSystem => EventSystem.current != null;

        /// <summary>
        /// Returns 0 when there is no EventSystem. x and y become the screen-pixel position of a
        /// new PointerEventData, and the result is the total number of UI targets hit.
        /// </summary>
        public int RaycastUI(float x, float y)
        {
            EventSystem es = EventSystem.current;
            if (es == null) return 0;
            m_Hits.Clear();
            es.RaycastAll(new PointerEventData(es) { position = new Vector2(x, y) }, m_Hits);
            return m_Hits.Count;
        }
    }
}
