/*
 * Keeps the most recently awakened DebugTool in a static field so static code can show, hide or
 * query it. visible toggles that instance's GameObject, and isOpen also requires the panel not to
 * be minimized.
 */
using UnityEngine;
namespace DebugTool
{
    public class DebugTool : MonoBehaviour
    {
        private static DebugTool s_Instance;
        private bool m_Minimize;
        public bool minimize
        {
            get { return m_Minimize; }
            set { m_Minimize = value; }
        }
        public static bool visible
        {
            get { return s_Instance != null && s_Instance.gameObject.activeSelf; }
            set { if (s_Instance != null) s_Instance.gameObject.SetActive(value); }
        }
        public static bool isOpen
        {
            get { return visible && !s_Instance.m_Minimize; }
        }
        private void Awake()
        {
            s_Instance = this;
        }
        private void OnDestroy()
        {
            // Clears the static reference only if it still points here, so destroying an older
            // instance does not drop a newer one.
            if (s_Instance == this)
                s_Instance = null;
        }
    }
}
