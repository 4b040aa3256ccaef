/*
 * Plays FadeCurve forward when something enters the area and backward when it leaves, writing the
 * curve value as the alpha of a named scene object group. On enter, loaded prefabs are wrapped in
 * FadeObjects, whose materials get the chosen blend modes and render queue. Objects not yet loaded
 * register a callback that wraps them once they load. Update moves a timer along the curve and
 * stops at either end.
 */
using UnityEngine; 
using System.Collections.Generic;
using DynamicScene;
using Framework;

public class SceneFadeEvent: SceneAreaActionBase
{
    /// <summary>
    /// Holds one faded root and the materials of every renderer on it and below it.
    /// </summary>
    public class FadeObject
    {
        public GameObject fadeGo;
        public HashSet<Material> mats;
        public FadeObject(GameObject fadeTarget,UnityEngine.Rendering.BlendMode srcBlendMode, UnityEngine.Rendering.BlendMode dstBlendMode, int renderqueue)
        {
            this.fadeGo = fadeTarget;
            this.mats = new HashSet<Material>();
            var ownRenderer = fadeGo.GetComponent<Renderer>();
            if (null != ownRenderer)
            {
                SetAsFadeGo(ownRenderer, srcBlendMode, dstBlendMode, renderqueue);
            }

            // GetComponentsInChildren also returns the root's own renderer, so it is set up twice;
            // the HashSet keeps each material once.
            var childRenderers = fadeGo.GetComponentsInChildren<Renderer>();
            if (childRenderers == null)
            {
                return;
            }
            for (int i = 0; i < childRenderers.Length; ++i)
            {
                SetAsFadeGo(childRenderers[i], srcBlendMode, dstBlendMode, renderqueue);
            }         
        }

        private void SetAsFadeGo(Renderer renderer, UnityEngine.Rendering.BlendMode _srcBlendMode, UnityEngine.Rendering.BlendMode _dstBlendMode, int _renderqueue)
        {
            // Setup shader 
            for (int k = 0; k < renderer.materials.Length; k++)
            {
                renderer.materials[k].SetFloat("_SrcBlend", (float)_srcBlendMode);
                renderer.materials[k].SetFloat("_DstBlend", (float)_dstBlendMode);
                renderer.materials[k].renderQueue = _renderqueue;
                mats.Add(renderer.materials[k]);
            }
        }

        public void SetAlpha(float alpha)
        {
            // Alpha 0 or below hides the whole object, and any positive alpha shows it again.
            fadeGo.SetActive(alpha > 0);
            foreach (var m in mats)
            {
                // Only alpha changes; color keeps its other channels.
                var color = m.color;
                m.color = new Color(color.r, color.g, color.b, alpha);
            }
        }
    }

    HashSet<FadeObject> fadeObjects = new HashSet<FadeObject>();
    /// <summary>
    /// Position on FadeCurve's time axis, kept between 0 and the last key's time.
    /// </summary>
    private float timer;
    private bool sampling;
    private float curCurveValue;
    private bool playForward;
    private float maxCurveTime;
    
    Color tmpColor = new Color();
    /// <summary>
    /// Last sampled alpha, given to objects that finish loading mid-fade so they join at the
    /// current value.
    /// </summary>
    float curAlpha;

    SceneObjectGroup objectGroup;
    public AnimationCurve FadeCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0));
    public float FadeSpeed = 1.0f;
    public string referenceObjectGroupKey;
    public UnityEngine.Rendering.BlendMode srcBlendMode;
    public UnityEngine.Rendering.BlendMode dstBlendMode;
    public int RenderQueue;
    private void Awake()
    {
        var keyFrames = FadeCurve.keys;
        // The fade spans time 0 to the last key's time, which assumes FadeCurve has at least one
        // key.
        this.maxCurveTime = FadeCurve.keys[keyFrames.Length - 1].time;
    }
    private void Update()
    {
        Sample();
    }
    private void Sample()
    {
        if (!sampling)
        {
            return;
        }
        // With FadeSpeed 2 and a curve ending at time 1, a forward pass takes half a second.
        // Backward runs the timer down toward 0.
        timer += Time.deltaTime * FadeSpeed * (playForward ? 1 : -1);
        timer = Mathf.Clamp(timer, 0, maxCurveTime);
        curAlpha = FadeCurve.Evaluate(timer);
        foreach (var fadeObject in fadeObjects)
        {
            fadeObject.SetAlpha(curAlpha);
        }
        // The exact comparison works because Clamp returns the bound itself; reaching either end
        // stops sampling.
        if (timer == 0 || timer == maxCurveTime)
        {
            sampling = false;
        }
    }
    private void Fade(bool forward)
    {
        playForward = forward;
        sampling = true;
    }
    private void ResetFadeObjects()
    {
        // Rebuilt on every enter, so materials are set up again each time.
        fadeObjects.Clear();
        // The group is looked up once and cached; a failed lookup is retried on the next enter.
        if (null == objectGroup)
        {
            objectGroup = SceneObjectGroupManager.Instance.FindGroup(referenceObjectGroupKey);
        }

        if (null == objectGroup)
        {
            return;
        }
        
        for (int i = 0; i < objectGroup.sceneObjectList.Count; ++i)
        {
            var sceneObject = objectGroup.sceneObjectList[i];
            if (sceneObject != null && sceneObject.LoadPrefab != null)
            {
                fadeObjects.Add(new FadeObject(sceneObject.LoadPrefab, srcBlendMode, dstBlendMode, RenderQueue));
            }
            else if (sceneObject != null)
            {
                // OnFadeObjectLoaded adds the object when its prefab loads, already at the current
                // alpha.
                sceneObject.RegisitOnLoaded(OnFadeObjectLoaded);
            }
        }
    }

    private void OnFadeObjectLoaded(SceneObject obj)
    {
        var fadeobject = new FadeObject(obj.LoadPrefab, srcBlendMode, dstBlendMode, RenderQueue);
        fadeobject.SetAlpha(curAlpha);
        fadeObjects.Add(fadeobject);
    }


    public override void OnObjectEnter(Transform t)
    {
        ResetFadeObjects();
        // The timer is not reset, so leaving mid-fade reverses from where the fade stands.
        playForward = true;
        sampling = true;
    }

    public override void OnObjectLeave(Transform t)
    {
        playForward = false;
        sampling = true;
    }

}
