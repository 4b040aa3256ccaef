// Stand-in for Unity's UnityEngine.UI (not the package): controls keep their values and raise their events,
// graphics build real vertex lists, content size fitters apply on a forced layout rebuild.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4 }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        internal static readonly HashSet<Graphic> s_Dirty = new HashSet<Graphic>();
        static Texture2D s_WhiteTexture;

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        bool m_VertsDirty = true;
        static Mesh s_WorkerMesh;

        public Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        protected bool useLegacyMeshGeneration { get; set; } = true;

        public virtual Material defaultMaterial => Canvas.GetDefaultCanvasMaterial();
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }
        public virtual Material materialForRendering => material;

        public virtual Texture mainTexture
            => s_WhiteTexture is not null && s_WhiteTexture ? s_WhiteTexture : (s_WhiteTexture = NewWhite());

        static Texture2D NewWhite()
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            var px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = Color.white;
            t.SetPixels(px);
            return t;
        }

        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { m_VertsDirty = true; s_Dirty.Add(this); }
        /// <summary>
        /// Empty here, so material and texture changes mark nothing; Unity queues a material
        /// rebuild that pushes the material and texture to the canvas renderer.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender || !m_VertsDirty) return;
            m_VertsDirty = false;
            if (!s_WorkerMesh) s_WorkerMesh = new Mesh { name = "Shared UI Mesh", hideFlags = HideFlags.HideAndDontSave };
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
                vh.FillMesh(s_WorkerMesh);
            }
            canvasRenderer?.SetMesh(s_WorkerMesh);
        }

        /// <summary>
        /// Unity rebuilds dirty graphics by itself before each canvas render; this stub rebuilds
        /// them only when this method is called, as Canvas.ForceUpdateCanvases does.
        /// </summary>
        internal static void RebuildDirty()
        {
            var list = new List<Graphic>(s_Dirty);
            s_Dirty.Clear();
            foreach (Graphic g in list)
                if (g != null && g.IsActive()) g.Rebuild(CanvasUpdate.PreRender);
        }

        // One quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : default;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { s_Dirty.Remove(this); base.OnDisable(); }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [Serializable] public class CullStateChangedEvent : UnityEvent<bool> { }

        [SerializeField] CullStateChangedEvent m_OnCullStateChanged = new CullStateChangedEvent();

        public CullStateChangedEvent onCullStateChanged { get => m_OnCullStateChanged; set => m_OnCullStateChanged = value; }
    }

    /// <summary>
    /// Draws the base quad with UVs from 0 to 1 over the whole texture; Unity's Image maps UVs to
    /// the sprite's rect and supports its sliced, tiled and filled types, which this stub lacks.
    /// </summary>
    public class Image : MaskableGraphic
    {
        Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : base.mainTexture;
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetMaterialDirty(); } }
        /// <summary>
        /// Kept but not used for the mesh here, which always spans UVs 0 to 1; Unity's RawImage
        /// takes its UVs from this rect.
        /// </summary>
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => m_Texture != null ? m_Texture : base.mainTexture;
    }

    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
    }

    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_Text = string.Empty;
        Font m_Font;
        int m_FontSize = 14;

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
            }
        }

        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get; set; }

        public override Texture mainTexture => m_Font != null && m_Font.material != null && m_Font.material.mainTexture != null
            ? m_Font.material.mainTexture : base.mainTexture;

        public float minWidth => 0f;
        public float minHeight => 0f;

        // The widest line, by the font's glyph advances.
        public float preferredWidth
        {
            get
            {
                float best = 0f;
                foreach (string line in m_Text.Split('\n')) best = Math.Max(best, Measure(line));
                return best;
            }
        }

        /// <summary>
        /// Each line is taken as 1.15 times the font size tall here; Unity measures the height with
        /// its text generator from the font's line spacing.
        /// </summary>
        public float preferredHeight => m_Font == null || m_Text.Length == 0 ? 0f
            : m_Text.Split('\n').Length * m_FontSize * 1.15f;

        float Measure(string line)
        {
            if (m_Font == null || line.Length == 0) return 0f;
            m_Font.RequestCharactersInTexture(line, m_FontSize, fontStyle);
            float w = 0f;
            foreach (char c in line)
                if (m_Font.GetCharacterInfo(c, out CharacterInfo ci, m_FontSize, fontStyle)) w += ci.advance;
            return w;
        }

        // One quad per glyph on a single baseline, starting at the left of the rect.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (m_Font == null || m_Text.Length == 0) return;
            m_Font.RequestCharactersInTexture(m_Text, m_FontSize, fontStyle);
            Rect r = rectTransform != null ? rectTransform.rect : default;
            float x = r.xMin, y = r.center.y;
            Color32 c = color;
            // Newlines, wrapping and alignment are not handled here, so all glyphs sit on one line
            // at the left edge; Unity's Text lays them out with its text generator.
            foreach (char ch in m_Text)
            {
                if (!m_Font.GetCharacterInfo(ch, out CharacterInfo ci, m_FontSize, fontStyle)) continue;
                int v = vh.currentVertCount;
                vh.AddVert(new Vector3(x + ci.minX, y + ci.minY), c, ci.uvBottomLeft);
                vh.AddVert(new Vector3(x + ci.minX, y + ci.maxY), c, ci.uvTopLeft);
                vh.AddVert(new Vector3(x + ci.maxX, y + ci.maxY), c, ci.uvTopRight);
                vh.AddVert(new Vector3(x + ci.maxX, y + ci.minY), c, ci.uvBottomRight);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v + 2, v + 3, v);
                x += ci.advance;
            }
        }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public bool interactable { get; set; } = true;

        public virtual bool IsInteractable() => interactable;
        /// <summary>
        /// The pointer handlers do nothing here; Unity's Selectable uses them to track highlighted
        /// and pressed state and play its transition, such as a colour tint.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                if (IsActive()) onValueChanged.Invoke(m_IsOn);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
        float m_Value, m_Min, m_Max = 1f;
        bool m_WholeNumbers;

        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); } }
        public float value { get => m_Value; set => Set(value); }

        // Clamped to the range (and rounded for whole numbers); the event fires on a change.
        void Set(float input)
        {
            float v = Mathf.Clamp(input, Math.Min(m_Min, m_Max), Math.Max(m_Min, m_Max));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            m_OnValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();
        float m_Value;

        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp01(value);
                if (m_Value == v) return;
                m_Value = v;
                m_OnValueChanged.Invoke(v);
            }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        [SerializeField] RectTransform m_Content;
        Vector2 m_Normalized;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public Vector2 normalizedPosition
        {
            get => m_Normalized;
            set
            {
                if (m_Normalized == value) return;
                // Only stored before the event fires; Unity's ScrollRect moves the content rect to
                // match, which this stub never does.
                m_Normalized = value;
                m_OnValueChanged.Invoke(value);
            }
        }
    }

    public class Dropdown : Selectable
    {
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        public class OptionData
        {
            public string text { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        int m_Value;

        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public List<OptionData> options { get; set; } = new List<OptionData>();

        public int value
        {
            get => m_Value;
            set
            {
                int v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (m_Value == v) return;
                m_Value = v;
                m_OnValueChanged.Invoke(v);
            }
        }
    }

    public class InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        string m_Text = string.Empty;

        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public OnValidateInput onValidateInput { get; set; }

        public string text
        {
            get => m_Text;
            set
            {
                // onValidateInput is never called here; Unity's InputField passes each character
                // of assigned text through it and its character validation.
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                m_OnValueChanged.Invoke(value);
            }
        }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        /// <summary>
        /// Runs only through LayoutRebuilder.ForceRebuildLayoutImmediate; Unity's fitter also marks
        /// itself dirty when its layout changes and is applied in the canvas layout update.
        /// </summary>
        internal void Fit()
        {
            var rt = transform as RectTransform;
            if (rt == null) return;
            if (horizontalFit != FitMode.Unconstrained) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Size(true, horizontalFit));
            if (verticalFit != FitMode.Unconstrained) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Size(false, verticalFit));
        }

        float Size(bool horizontal, FitMode mode)
        {
            float min = 0f, pref = 0f;
            foreach (ILayoutElement e in GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                min = Math.Max(min, horizontal ? e.minWidth : e.minHeight);
                pref = Math.Max(pref, horizontal ? e.preferredWidth : e.preferredHeight);
            }
            return mode == FitMode.MinSize ? min : Math.Max(min, pref);
        }
    }

    public static class LayoutRebuilder
    {
        // Applies the content size fitters under the root, children first.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Apply(layoutRoot);
        }

        static void Apply(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            for (int i = 0; i < t.childCount; i++) Apply(t.GetChild(i));
            foreach (ContentSizeFitter f in t.GetComponents<ContentSizeFitter>())
                if (f.isActiveAndEnabled) f.Fit();
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        internal float ComputeScaleFactor()
        {
            // Constant physical size falls back to the plain scale factor here; Unity computes
            // that mode from the screen DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float sx = Screen.width / referenceResolution.x, sy = Screen.height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Math.Min(sx, sy);
                case ScreenMatchMode.Shrink: return Math.Max(sx, sy);
                default:
                    double lw = Math.Log(sx, 2), lh = Math.Log(sy, 2);
                    return (float)Math.Pow(2, lw + (lh - lw) * matchWidthOrHeight);
            }
        }
    }

    // Hits the raycast-target graphics of its canvas whose rect holds the screen point.
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return;
            var root = canvas.rootCanvas.transform as RectTransform;
            if (root == null) return;
            // A screen-space camera canvas is hit as if it were an overlay here, with no camera
            // used; Unity maps the point through the canvas's world camera for that mode.
            float f = canvas.rootCanvas.scaleFactor > 0f ? canvas.rootCanvas.scaleFactor : 1f;
            Rect rr = root.rect;
            // Screen pixels to the root canvas's local space.
            var p = new Vector2(eventData.position.x / f + rr.xMin, eventData.position.y / f + rr.yMin);
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            var corners = new Vector3[4];
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvas != canvas || g.canvasRenderer == null || g.canvasRenderer.cull) continue;
                g.rectTransform.GetWorldCorners(corners);
                Vector3 a = root.InverseTransformPoint(corners[0]), b = root.InverseTransformPoint(corners[2]);
                if (p.x < Math.Min(a.x, b.x) || p.x > Math.Max(a.x, b.x) || p.y < Math.Min(a.y, b.y) || p.y > Math.Max(a.y, b.y)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, depth = i, index = resultAppendList.Count,
                    sortingOrder = canvas.sortingOrder, screenPosition = eventData.position
                });
            }
        }
    }

    public class VertexHelper : IDisposable
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector4> m_Uv0 = new List<Vector4>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Positions.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uv0.Clear(); m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_Uv0.Add(uv0);
        }

        /// <summary>
        /// Only position, colour and uv0 are kept; the normal and other channels that Unity's
        /// VertexHelper stores are dropped here.
        /// </summary>
        public void AddVert(UIVertex v) => AddVert(v.position, v.color, v.uv0);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i];
            vertex.color = m_Colors[i];
            vertex.uv0 = m_Uv0[i];
        }

        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            if (m_Positions.Count >= 65000) throw new ArgumentException("Mesh can not have more than 65000 vertices");
            mesh.SetVertices(m_Positions);
            var colors = new List<Color>(m_Colors.Count);
            foreach (Color32 c in m_Colors) colors.Add(c);
            mesh.SetColors(colors);
            var uvs = new List<Vector2>(m_Uv0.Count);
            foreach (Vector4 u in m_Uv0) uvs.Add(new Vector2(u.x, u.y));
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(m_Indices, 0);
            mesh.RecalculateBounds();
        }

        public void Dispose() => Clear();
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Color32 color;
        public Vector4 uv0;
    }
}
