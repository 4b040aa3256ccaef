/*
 * Helpers for Unity UI code. They strip runtime listeners from every UI component under a root, in
 * two variants: one for IUIRoot hierarchies that looks events up by kind and serialized name, and
 * one for plain GameObjects that checks concrete uGUI types. A pointer-handling component tells
 * long presses, drags, single clicks and double clicks apart using timers driven by Update and a
 * coroutine. Extension methods return RectTransform, ScrollRect and Custom_ScrollRect values as
 * separate floats. Shader and material helpers add override hooks, a bundle fallback and a
 * per-name cache. Scratch lists and reflection lookups are static fields shared by every call.
 */
using Custom_UI;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine;
namespace Framework
{
    /// <summary>
    /// Both RemoveUIAllListeners overloads fill a static scratch list, clear events component by
    /// component, then empty the list, so a call must not start another before it returns.
    /// </summary>
    public static class UGUIEx
    {
        /// <summary>
        /// Removes runtime listeners and then calls PrepareInvoke so the event's prepared call list
        /// is rebuilt right away; a null event is ignored.
        /// </summary>
        static void ClearUnityEvent(IUnityEventBase unityEvent)
        {
            if (unityEvent == null)
                return;

            unityEvent.RemoveAllListeners();
            unityEvent.PrepareInvoke();
        }

        /// <summary>
        /// Scratch buffer reused by the IUIRoot overload to avoid allocating a new list on each
        /// call.
        /// </summary>
        static readonly List<IUIBehaviourView> s_Temp = new List<IUIBehaviourView>();

        public static void RemoveUIAllListeners(IUIRoot root)
        {
            // A root that reports alive as false is skipped the same way as a null one.
            if (root == null || !root.alive)
                return;

            var uiBehaviours = s_Temp;
            // Passing true includes inactive children, so hidden panels are cleared too.
            root.GetComponentsInChildren(true, uiBehaviours);
            for (int i = 0; i < uiBehaviours.Count; ++i)
            {
                var uiBehaviour = uiBehaviours[i];
                if (uiBehaviour == null)
                    continue;

                // The kind decides which event names are looked up; a kind not listed here is left
                // untouched.
                switch (uiBehaviour.kind)
                {
                    case UGUIComponentKind.Button:
                        ClearUnityEvent(uiBehaviour.GetEvent("m_OnClick"));
                        break;
                    case UGUIComponentKind.Dropdown:
                        ClearUnityEvent(uiBehaviour.GetEvent("m_OnValueChanged"));
                        break;
                    // For input fields the validation callback is also cleared, between the
                    // end-edit and value-changed events.
                    case UGUIComponentKind.InputField:
                        ClearUnityEvent(uiBehaviour.GetEvent("m_OnEndEdit"));
                        uiBehaviour.ClearOnValidateInput();
                        ClearUnityEvent(uiBehaviour.GetEvent("m_OnValueChanged"));
                        break;
                    case UGUIComponentKind.MaskableGraphic:
                        ClearUnityEvent(uiBehaviour.GetEvent("m_OnCullStateChanged"));
                        break;
                    case UGUIComponentKind.Scrollbar:
                        ClearUnityEvent(uiBehaviour.GetEvent("m_OnValueChanged"));
                        break;
                    case UGUIComponentKind.ScrollRect:
                        ClearUnityEvent(uiBehaviour.GetEvent("m_OnValueChanged"));
                        break;
                    case UGUIComponentKind.Slider:
                        ClearUnityEvent(uiBehaviour.GetEvent("m_OnValueChanged"));
                        break;
                    case UGUIComponentKind.Toggle:
                        // The Toggle case passes "onValueChanged" without the m_ prefix that every
                        // other case uses; the name is passed to GetEvent exactly as written.
                        ClearUnityEvent(uiBehaviour.GetEvent("onValueChanged"));
                        break;
                }
            }
            // Emptying the list stops the static buffer from keeping component references alive
            // until the next call.
            uiBehaviours.Clear();
        }

        /// <summary>
        /// UnityEventBase keeps PrepareInvoke non-public, so it is reached through reflection after
        /// RemoveAllListeners.
        /// </summary>
        static void ClearUnityEvent(UnityEngine.Events.UnityEventBase unityEvent)
        {
            if (unityEvent == null)
                return;

            unityEvent.RemoveAllListeners();
            // The MethodInfo is looked up once and cached; if the lookup fails, the listeners are
            // still removed and only the rebuild step is skipped.
            if (s_PrepareInvoke == null)
                s_PrepareInvoke = typeof(UnityEngine.Events.UnityEventBase).GetMethod("PrepareInvoke", BindingFlags.Instance | BindingFlags.NonPublic);
            if (s_PrepareInvoke != null)
                s_PrepareInvoke.Invoke(unityEvent, null);
        }

        /// <summary>
        /// Cached reflection handle for UnityEventBase.PrepareInvoke, filled on first use.
        /// </summary>
        static MethodInfo s_PrepareInvoke;
        static readonly List<UnityEngine.EventSystems.UIBehaviour> s_UnityTemp = new List<UnityEngine.EventSystems.UIBehaviour>();
        /// <summary>
        /// Same clearing as the IUIRoot overload, but it finds components with
        /// GetComponentsInChildren on a GameObject and checks their concrete uGUI types.
        /// </summary>
        public static void RemoveUIAllListeners(GameObject root)
        {
            if (root == null)
                return;

            var behaviours = s_UnityTemp;
            root.GetComponentsInChildren(true, behaviours);
            for (int i = 0; i < behaviours.Count; ++i)
            {
                var behaviour = behaviours[i];
                if (behaviour == null)
                    continue;

                // Only the first matching branch runs, so each component has at most one set of
                // events cleared.
                if (behaviour is UnityEngine.UI.Button)
                    ClearUnityEvent((behaviour as UnityEngine.UI.Button).onClick);
                else if (behaviour is UnityEngine.UI.Dropdown)
                    ClearUnityEvent((behaviour as UnityEngine.UI.Dropdown).onValueChanged);
                else if (behaviour is UnityEngine.UI.InputField)
                {
                    var inputField = behaviour as UnityEngine.UI.InputField;
                    ClearUnityEvent(inputField.onEndEdit);
                    // onValidateInput is a plain delegate, not a UnityEvent, so it is reset by
                    // assigning null.
                    inputField.onValidateInput = null;
                    ClearUnityEvent(inputField.onValueChanged);
                }
                else if (behaviour is UnityEngine.UI.MaskableGraphic)
                    ClearUnityEvent((behaviour as UnityEngine.UI.MaskableGraphic).onCullStateChanged);
                else if (behaviour is UnityEngine.UI.Scrollbar)
                    ClearUnityEvent((behaviour as UnityEngine.UI.Scrollbar).onValueChanged);
                else if (behaviour is UnityEngine.UI.ScrollRect)
                    ClearUnityEvent((behaviour as UnityEngine.UI.ScrollRect).onValueChanged);
                else if (behaviour is UnityEngine.UI.Slider)
                    ClearUnityEvent((behaviour as UnityEngine.UI.Slider).onValueChanged);
                else if (behaviour is UnityEngine.UI.Toggle)
                    ClearUnityEvent((behaviour as UnityEngine.UI.Toggle).onValueChanged);
            }
            behaviours.Clear();
        }
    }

    /// <summary>
    /// Pointer state machine. A press held for delay seconds becomes a long press, after which
    /// drags are forwarded. Shorter, unmoved presses become clicks. Each long press reports
    /// onEndDrag once, either from OnPointerUp or from OnEndDrag.
    /// </summary>
    public class UILongPressEvent : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IDragHandler, IEndDragHandler
    {
        [System.Serializable]
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
        /// <summary>
        /// Seconds a pointer must stay down before Update reports a long press; SetDelay changes
        /// it.
        /// </summary>
        float delay = 1.0f;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public ButtonClickedEvent onDoubleClick = new ButtonClickedEvent();

        public System.Action<PointerEventData> onLongPress;
        public System.Action<PointerEventData> onDrag;
        public System.Action<PointerEventData> onEndDrag;

        /// <summary>
        /// Polls each frame because no pointer event fires while a finger is held still. With delay
        /// 1.0, a press at t=3.0 fires onLongPress on the first frame at or after t=4.0, passing
        /// the event data saved on pointer down.
        /// </summary>
        public void Update()
        {
            if (isDown && Time.time - lastDownTime >= delay)
            {
                isPressed = true;
                isDown = false;
                // Resetting draged here means only movement after the long press starts counts as
                // a drag in OnPointerUp.
                draged = false;
                if (onLongPress != null)
                    onLongPress(data);
            }
        }
        public void SetDelay(float value)
        {
            delay = value;
        }

        bool isPressed = false;
        bool isDown = false;
        float lastDownTime;
        int clickCount;
        float lastClickTime;
        /// <summary>
        /// The event data is saved for Update, and each press adds one to clickCount, which
        /// OnPointerUp reads to tell a first click from a second.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            data = eventData;
            isDown = true;
            lastDownTime = Time.time;

            clickCount++;
        }

        /// <summary>
        /// After a long press, onEndDrag fires here only when nothing was dragged; otherwise
        /// isPressed stays set and OnEndDrag reports it. Click state is reset either way, so a long
        /// press never counts as a click.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            data = null;
            isDown = false;

            if (isPressed)
            {
                if (!draged)
                {
                    isPressed = false;
                    if (onEndDrag != null)
                        onEndDrag(eventData);
                }
                clickCount = 0;
                lastClickTime = 0f;
                draged = false;
                return;
            }

            // Only a short, unmoved press counts as a click. Pressing longer than delay without
            // reaching Update's check still fails this test. A press that fails it drops the count.
            if (Time.time - lastDownTime < delay && !draged)
            {
                // The first short click does not fire onClick straight away; DoClick waits so a
                // second click can turn it into a double click.
                if(clickCount == 1)
                {
                    lastClickTime = Time.time;
                    clickCoroutine = StartCoroutine(DoClick());
                }
                else
                {
                    var currentTime = Time.time;
                    // A double click needs the second release within clickInterval of the first
                    // release. With releases at 1.00 and 1.15 the gap is 0.15 < 0.2, so the
                    // pending single click is stopped and onDoubleClick fires. At 1.25 the gap is
                    // 0.25, so only the pending single click fires.
                    if(currentTime - lastClickTime < clickInterval)
                    {
                        if (clickCoroutine != null)
                        {
                            StopCoroutine(clickCoroutine);
                            clickCoroutine = null;
                        }
                        onDoubleClick.Invoke();
                    }
                    clickCount = 0;
                    lastClickTime = 0f;
                }
            }
            else
            {
                // A press that was too long or moved resets the count, so the next press starts a
                // new click sequence.
                clickCount = 0;
            }
            draged = false;
        }

        /// <summary>
        /// Longest gap, in seconds, between the first and second release for them to count as a
        /// double click.
        /// </summary>
        float clickInterval = 0.2f;
        /// <summary>
        /// Waits clickInterval + 0.1 seconds (0.3 with the defaults), longer than the double-click
        /// window, then fires onClick and resets the click state. OnPointerUp stops this coroutine
        /// when a double click is detected first.
        /// </summary>
        System.Collections.IEnumerator DoClick()
        {
            yield return new WaitForSeconds(clickInterval + 0.1f);
            onClick.Invoke();
            clickCount = 0;
            lastClickTime = 0f;
            yield return null;
        }

        /// <summary>
        /// Leaving the element cancels a long press still pending and any click count, but leaves
        /// isPressed alone so an active long-press drag can still finish.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            data = null;
            isDown = false;
            clickCount = 0;
        }
        PointerEventData data;
        bool draged = false;

        /// <summary>
        /// Any movement marks the press as dragged, which stops it counting as a click; onDrag is
        /// forwarded only once a long press is active.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            draged = true;
            if (isPressed)
            {
                if (onDrag != null)
                    onDrag(eventData);
            }
        }

        /// <summary>
        /// Clearing isPressed here makes this the single place that reports the end of a dragged
        /// long press.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (isPressed)
            {
                isPressed = false;
                if (onEndDrag != null)
                    onEndDrag(eventData);
            }
        }

        UnityEngine.Coroutine clickCoroutine;
    }

    /// <summary>
    /// Each getter returns the two components of a Vector2 property as separate out floats, and
    /// each setter builds the Vector2 from two floats.
    /// </summary>
    public static class RectTransformEx
    {
        /// <summary>
        /// 重心,0~1
        /// </summary>
        public static void GetPivot(this RectTransform rect, out float x, out float y)
        {
            x = rect.pivot.x;
            y = rect.pivot.y;
        }
        /// <summary>
        /// 重心,0~1
        /// </summary>
        public static void SetPivot(this RectTransform rect, float x, float y)
        {
            rect.pivot = new Vector2(x, y);
        }
        /// <summary>
        /// 在AnchorPoint定义的区域内偏移的宽高
        /// </summary>
        public static void GetSizeDelta(this RectTransform rect, out float x, out float y)
        {
            // sizeDelta is relative to the anchors: with anchors stretched across a 800-wide
            // parent and sizeDelta.x = -20, this returns -20 while the drawn width is 780.
            x = rect.sizeDelta.x;
            y = rect.sizeDelta.y;
        }
        /// <summary>
        /// 当前大小,和AnchorPoint位置无关
        /// </summary>
        public static void GetRectSize(this RectTransform rect, out float x, out float y)
        {
            // Reads the computed rect, so this gives the drawn size (780 in the stretched
            // example), not the sizeDelta offset.
            x = rect.rect.width;
            y = rect.rect.height;
        }
        /// <summary>
        /// 在AnchorPoint定义的区域内偏移的宽高
        /// </summary>
        public static void SetSizeDelta(this RectTransform rect, float x, float y)
        {
            rect.sizeDelta = new Vector2(x, y);
        }
        /// <summary>
        /// 相对于AnchorPoint的位置
        /// </summary>
        public static void GetAnchoredPosition(this RectTransform rect, out float x, out float y)
        {
            x = rect.anchoredPosition.x;
            y = rect.anchoredPosition.y;
        }
        /// <summary>
        /// 相对于AnchorPoint的位置
        /// </summary>
        public static void SetAnchoredPosition(this RectTransform rect, float x, float y)
        {
            rect.anchoredPosition = new Vector2(x, y);
        }
        /// <summary>
        /// 0~1
        /// </summary>
        public static void GetAnchorMin(this RectTransform rect, out float x, out float y)
        {
            x = rect.anchorMin.x;
            y = rect.anchorMin.y;
        }
        /// <summary>
        /// 0~1
        /// </summary>
        public static void SetAnchorMin(this RectTransform rect, float x, float y)
        {
            rect.anchorMin = new Vector2(x, y);
        }
        /// <summary>
        /// 0~1
        /// </summary>
        public static void GetAnchorMax(this RectTransform rect, out float x, out float y)
        {
            x = rect.anchorMax.x;
            y = rect.anchorMax.y;
        }
        /// <summary>
        /// 0~1
        /// </summary>
        public static void SetAnchorMax(this RectTransform rect, float x, float y)
        {
            rect.anchorMax = new Vector2(x, y);
        }
    }

    public static class GraphicEx
    {
        public static void SetColor(this Graphic graphic, int color)
        {
            // The int is turned into a Color by ColorEx.IntToColor.
            graphic.color = ColorEx.IntToColor(color);
        }

        public static void SetAlpha(this Graphic graphic, float alpha)
        {
            // Color is a struct, so the value is copied, changed and assigned back; only alpha
            // changes.
            var color = graphic.color;
            color.a = alpha;
            graphic.color = color;
        }

        public static void SetRenderScale(float renderScale)
        {
            // Writes the URP asset only when the change exceeds 0.01: with a current scale of 1.0,
            // a request of 1.005 is ignored and 0.9 is applied. The active pipeline asset must be
            // a URP asset, since asset is read without a null check.
            if (Mathf.Abs(UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset.renderScale - renderScale) > 0.01)
                UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset.renderScale = renderScale;
        }
    }

    public static class ScrollRectEx
    {
        /// <summary>
        /// Includes non-public members so private fields and properties of Custom_ScrollRect can be
        /// found.
        /// </summary>
        const BindingFlags kInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static void GetNormalizedPosition(this ScrollRect rect, out float x, out float y)
        {
            x = rect.normalizedPosition.x;
            y = rect.normalizedPosition.y;
        }
        public static void SetNormalizedPosition(this ScrollRect rect, float x, float y)
        {
            rect.normalizedPosition = new Vector2(x, y);
        }

        public static void GetScrollRectContent(this ScrollRect rect, out float x, out float y)
        {
            // Returns the content's sizeDelta, not its computed rect size.
            var trans = rect.content;
            x = trans.sizeDelta.x;
            y = trans.sizeDelta.y;
        }

        /// <summary>
        /// Reflection lookups for Custom_ScrollRect, done once per process by ResolveCustom.
        /// </summary>
        static bool s_CustomResolved;
        static FieldInfo s_CustomContent;
        static PropertyInfo s_CustomNormalizedPosition;

        /// <summary>
        /// A null rect throws before the cache check, so every public Custom method rejects null
        /// even after the members are resolved.
        /// </summary>
        static void ResolveCustom(Custom_ScrollRect rect)
        {
            if (rect == null)
                throw new System.NullReferenceException();
            // The resolved flag is set even if a lookup returned null, so a missing member is not
            // searched for again and callers throw NotSupportedException on each use instead.
            if (s_CustomResolved)
                return;
            s_CustomContent = typeof(Custom_ScrollRect).GetField("m_Content", kInstance);
            s_CustomNormalizedPosition = typeof(Custom_ScrollRect).GetProperty("normalizedPosition", kInstance);
            s_CustomResolved = true;
        }

        /// <summary>
        /// Gives a PropertyInfo that is known to be non-null, or throws, so callers can use it
        /// directly.
        /// </summary>
        static PropertyInfo CustomNormalizedPosition(Custom_ScrollRect rect)
        {
            ResolveCustom(rect);
            if (s_CustomNormalizedPosition == null)
                throw new System.NotSupportedException("Custom_ScrollRect.normalizedPosition nao encontrado");
            return s_CustomNormalizedPosition;
        }

        public static void GetCustomNormalizedPosition(this Custom_ScrollRect rect, out float x, out float y)
        {
            // The boxed value is unboxed to Vector2, which requires the property to be of type
            // Vector2.
            var position = (Vector2)CustomNormalizedPosition(rect).GetValue(rect, null);
            x = position.x;
            y = position.y;
        }

        public static void SetCustomNormalizedPosition(this Custom_ScrollRect rect, float x, float y)
        {
            CustomNormalizedPosition(rect).SetValue(rect, new Vector2(x, y), null);
        }

        public static void GetCustomScrollRectContent(this Custom_ScrollRect rect, out float x, out float y)
        {
            ResolveCustom(rect);
            if (s_CustomContent == null)
                throw new System.NotSupportedException("Custom_ScrollRect.m_Content nao encontrado no layout gerado");
            // Reads the content field directly and returns its sizeDelta, like
            // GetScrollRectContent does for ScrollRect.
            var trans = (RectTransform)s_CustomContent.GetValue(rect);
            x = trans.sizeDelta.x;
            y = trans.sizeDelta.y;
        }
    }

    public static class AnimationEx
    {
        public static AnimationState GetState(this Animation animation, int id)
        {

            // The Animation indexer is passed the string StringPool.Get returns for id, and gives
            // null when no state has that name.
            return animation[StringPool.Get(id)];
        }

        public static void Play(this Animation animation, int id, float fadeLength)
        {
            // Cross-fades to the named clip over fadeLength seconds.
            animation.CrossFade(StringPool.Get(id), fadeLength);
        }

        public static void PlayAnimationInSpeed(UnityEngine.Animation animation, string animationName, float speed)
        {
            // Does nothing when there is no state by that name; otherwise speed becomes clip
            // length times the argument, so a 2-second clip with speed 0.5 gets state speed 1.
            if (animation[animationName] != null)
                animation[animationName].speed = animation[animationName].length * speed;
        }
    }

    /// <summary>
    /// When set, initOverride replaces Init and findOverride replaces Find entirely, including the
    /// fallback to bundle shaders.
    /// </summary>
    public static class ShaderEx
    {
        static Shader[] m_Shaders;
        public static System.Action<AssetBundle> initOverride;
        public static System.Func<string, Shader> findOverride;

        public static void Init(AssetBundle bundle)
        {
            if (initOverride != null)
            {
                initOverride(bundle);
                return;
            }
            // Keeps every shader from the bundle for Find's fallback; a second call replaces the
            // earlier array.
            m_Shaders = bundle.LoadAllAssets<Shader>();
        }

        public static Shader Find(string name)
        {
            if (findOverride != null)
                return findOverride(name);

            // Shader.Find is tried first, and the Unity bool conversion treats a missing shader as
            // false.
            var shader = Shader.Find(name);
            if (shader)
                return shader;

            // Fallback: a linear scan for an exact name match among the shaders loaded by Init;
            // null if Init never ran or nothing matches.
            if (m_Shaders != null)
            {
                for (int i = 0; i < m_Shaders.Length; i++)
                {
                    if (m_Shaders[i].name == name)
                        return m_Shaders[i];
                }
            }
            return null;
        }
    }

    public static class MaterialEx
    {
        /// <summary>
        /// Conditional on UNITY_EDITOR: calls compile only where that symbol is defined, and are
        /// removed elsewhere.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void RepairShaderOnEditor(Material material)
        {
            if (!material)
                return;

            var shader = material.shader;
            if (!shader)
                return;

            if (ResourceManager.editorMode)
                return;

            // Reassigning the shader resets renderQueue to the shader's default, so the queue is
            // saved first and restored after Shader.Find reattaches the shader by name.
            int queue = material.renderQueue;
            material.shader = Shader.Find(shader.name);
            material.renderQueue = queue;
        }


        /// <summary>
        /// Static scratch lists for the GameObject overload, cleared before each fill.
        /// </summary>
        static readonly List<Renderer> s_TempRenderers = new List<Renderer>();
        static readonly List<Image> s_TempImages = new List<Image>();

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void RepairShaderOnEditor(GameObject gameObject)
        {
            if (!gameObject)
                return;

            var renderers = s_TempRenderers;
            renderers.Clear();
            gameObject.GetComponentsInChildren(true, renderers);
            for (int i = 0; i < renderers.Count; i++)
            {
                var materials = renderers[i].sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                }
            }
            bool editorMode = ResourceAsset.instance.IsEditorMode();
            if (editorMode)
                return;

            var images = s_TempImages;
            images.Clear();
            gameObject.GetComponentsInChildren(true, images);
            for (int i = 0; i < images.Count; i++)
            {
                if (images[i].material != null)
                {
                }
            }
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void RepairShaderOnEditor(UnityEngine.SceneManagement.Scene scene)
        {
            var gameObjects = scene.GetRootGameObjects();
            for (int i = 0; i < gameObjects.Length; i++)
            {
            }
        }

        /// <summary>
        /// One Material per shader name, kept for the life of the process; later calls with the
        /// same name get the same instance, so changes to it are seen by every user.
        /// </summary>
        static Dictionary<string, Material> m_Shader2Material = new Dictionary<string, Material>();
        public static Material CreateSharedMaterial(string shaderName)
        {
            Material material;
            // On a miss the shader comes from ShaderEx.Find, which takes its override and bundle
            // fallback into account.
            if (!m_Shader2Material.TryGetValue(shaderName, out material))
            {
                material = new Material(ShaderEx.Find(shaderName));
                material.name = "Shared Material:" + shaderName;
                m_Shader2Material.Add(shaderName, material);
            }
            return material;
        }
    }

    public static class RawImageEx
    {
        /// <summary>
        /// uvRect is in normalized texture coordinates: (0, 0, 0.5, 1) shows only the left half of
        /// the texture.
        /// </summary>
        public static void SetUVRect(RawImage rawImage, float x, float y, float w, float h)
        {
            rawImage.uvRect = new Rect(x, y, w, h);
        }
    }
}
