// Stand-in for Unity's Universal Render Pipeline (not the package): the pipeline asset, camera data, render
// passes and post-processing components as data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0, Overlay = 1 }
    public enum UpscalingFilterSelection { Auto = 0, Linear = 1, Point = 2, FSR = 3, STP = 4 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
    public enum BloomDownscaleMode { Half = 0, Quarter = 1 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float m_RenderScale = 1f;
        int m_Msaa = 1;

        public bool supportsHDR { get; set; } = true;
        public int msaaSampleCount { get => m_Msaa; set => m_Msaa = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1; }
        public float renderScale { get => m_RenderScale; set => m_RenderScale = Math.Clamp(value, 0.1f, 2f); }
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public bool supportsCameraDepthTexture { get; set; }
    }

    public static class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public List<Camera> cameraStack { get; } = new List<Camera>();
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        /// <summary>
        /// Each camera's data creates its own renderer here, while URP takes the renderer from the
        /// pipeline asset's renderer list, so cameras can share one there.
        /// </summary>
        public ScriptableRenderer scriptableRenderer { get; } = new ScriptableRenderer();
    }

    // Passes enqueued for the camera's next frame; rendering records each one into a render graph (whose raster
    // passes run their render functions, drawing nothing), then empties the queue as URP does every frame.
    public class ScriptableRenderer
    {
        readonly List<ScriptableRenderPass> m_Passes = new List<ScriptableRenderPass>();

        public void EnqueuePass(ScriptableRenderPass pass) => m_Passes.Add(pass);

        internal void Render(CameraRenderType renderType)
        {
            var frameData = new ContextContainer();
            frameData.Create<UniversalCameraData>().renderType = renderType;
            // The resource data keeps default texture handles, while URP sets the active color and
            // depth textures before passes record, so a pass that reads them here gets empty
            // handles.
            frameData.Create<UniversalResourceData>();
            var graph = new RenderGraph();
            foreach (ScriptableRenderPass pass in m_Passes) pass.RecordRenderGraph(graph, frameData);
            m_Passes.Clear();
        }
    }

    public static class CameraExtensions
    {
        // As in the package, the camera gets the component if it has none.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            GameObject go = camera.gameObject;
            return go.GetComponent<UniversalAdditionalCameraData>() ?? go.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public struct CameraData
    {
        public CameraRenderType renderType;
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public class UniversalCameraData : ContextItem
    {
        public CameraRenderType renderType;
        public override void Reset() { renderType = CameraRenderType.Base; }
    }

    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture { get; set; }
        public TextureHandle activeDepthTexture { get; set; }
        public override void Reset() { activeColorTexture = default; activeDepthTexture = default; }
    }

    public abstract class ScriptableRenderPass
    {
        [Obsolete]
        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData) { }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public VolumeParameter<BloomDownscaleMode> downscale = new VolumeParameter<BloomDownscaleMode>(BloomDownscaleMode.Half);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
    }
}
