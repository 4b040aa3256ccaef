// Stand-in for Unity's RectTransform, Canvas and CanvasRenderer (not the engine): the rect is computed from the
// anchors, pivot, size and parent rect; a root screen-space canvas is as big as the screen over its scale factor.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set { Vector2 p = anchoredPosition; m_AnchorMin = value; anchoredPosition = p; } }
        public Vector2 anchorMax { get => m_AnchorMax; set { Vector2 p = anchoredPosition; m_AnchorMax = value; anchoredPosition = p; } }
        public Vector2 pivot { get => m_Pivot; set { Vector2 p = anchoredPosition; m_Pivot = value; anchoredPosition = p; } }

        public Vector2 sizeDelta
        {
            get => ScreenCanvasSize(out Vector2 s) ? s : m_SizeDelta;
            set => m_SizeDelta = value;
        }

        // Position of the pivot from the point between the anchors that the pivot picks.
        public Vector2 anchoredPosition
        {
            get { Vector3 p = localPosition; Vector2 a = AnchorReference(); return new Vector2(p.x - a.x, p.y - a.y); }
            set { Vector2 a = AnchorReference(); localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z); }
        }

        public Vector3 anchoredPosition3D
        {
            get { Vector2 p = anchoredPosition; return new Vector3(p.x, p.y, localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); Vector3 l = localPosition; localPosition = new Vector3(l.x, l.y, value.z); }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                anchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (!ScreenCanvasSize(out size))
                {
                    Rect pr = ParentRect();
                    size = new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                        pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect pr = ParentRect();
            if (axis == Axis.Horizontal) m_SizeDelta.x = size - pr.width * (m_AnchorMax.x - m_AnchorMin.x);
            else m_SizeDelta.y = size - pr.height * (m_AnchorMax.y - m_AnchorMin.y);
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        Rect ParentRect() => parent is RectTransform p ? p.rect : default;

        Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            return new Vector2(pr.xMin + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                pr.yMin + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
        }

        bool ScreenCanvasSize(out Vector2 size)
        {
            size = default;
            Canvas c = gameObject != null ? gameObject.GetComponent<Canvas>() : null;
            if (c == null || c.renderMode == RenderMode.WorldSpace || !c.isRootCanvas) return false;
            float f = c.scaleFactor > 0f ? c.scaleFactor : 1f;
            size = new Vector2(Screen.width / f, Screen.height / f);
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        static Material s_DefaultMaterial;
        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        // The canvas scaler on the same object, if any, decides the factor.
        public float scaleFactor
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled && isRootCanvas ? scaler.ComputeScaleFactor() : m_ScaleFactor;
            }
            set => m_ScaleFactor = value;
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return false;
                }
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) root = c;
                }
                return root;
            }
        }

        public static Material GetDefaultCanvasMaterial()
            => s_DefaultMaterial is not null && s_DefaultMaterial ? s_DefaultMaterial : (s_DefaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });

        /// <summary>
        /// Only rebuilds the meshes of dirty graphics; Unity's version also runs the pending layout
        /// rebuilds, so content size fitters here need LayoutRebuilder.ForceRebuildLayoutImmediate.
        /// </summary>
        public static void ForceUpdateCanvases() => UI.Graphic.RebuildDirty();
    }

    public sealed class CanvasRenderer : Component
    {
        Mesh m_Mesh;

        public bool cull { get; set; }

        // Keeps a copy of the geometry, as the engine uploads it.
        public void SetMesh(Mesh mesh) => m_Mesh = mesh != null ? Object.Instantiate(mesh) : null;
        public Mesh GetMesh() => m_Mesh;
    }
}
