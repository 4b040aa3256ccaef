// Stand-in for Unity's UnityEngine.Rendering and Graphics (not the engine): command buffers, pipeline settings and
// volumes keep what is set; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            layer = 0;
            worldBounds = default;
            camera = null;
            reflectionProbeUsage = Rendering.ReflectionProbeUsage.BlendProbes;
            lightProbeUsage = Rendering.LightProbeUsage.BlendProbes;
            shadowCastingMode = Rendering.ShadowCastingMode.On;
            receiveShadows = true;
            matProps = null;
        }

        public Material material { get; set; }
        public int layer { get; set; }
        public Bounds worldBounds { get; set; }
        public Camera camera { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Empty in this stub; in Unity it queues the mesh to be drawn once this frame with the
        /// given material and layer.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        // Stand-in only: told of every instanced draw with its arguments, as a frame debugger would show it.
        public static Action<RenderParams, Mesh, Matrix4x4[], int, int> onRenderMeshInstanced;
        /// <summary>
        /// submeshIndex is not passed on to onRenderMeshInstanced, so the hook cannot tell which
        /// sub-mesh was asked for.
        /// </summary>
        public static void RenderMeshInstanced(RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData, int instanceCount = -1, int startInstance = 0)
        {
            onRenderMeshInstanced?.Invoke(rparams, mesh, instanceData, instanceCount, startInstance);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum CameraEvent { BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    // Records the commands it is given (they draw nothing when executed); sizeInBytes counts one per command.
    public class CommandBuffer
    {
        internal readonly List<string> m_Commands = new List<string>();

        public string name { get; set; } = "";
        public int sizeInBytes => m_Commands.Count;

        public void Clear() => m_Commands.Clear();

        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties)
            => m_Commands.Add("DrawMeshInstanced");
    }

    public static class CommandBufferPool
    {
        internal static readonly Stack<CommandBuffer> s_Pool = new Stack<CommandBuffer>();

        public static CommandBuffer Get() => Get("");

        public static CommandBuffer Get(string name)
        {
            CommandBuffer cmd = s_Pool.Count > 0 ? s_Pool.Pop() : new CommandBuffer();
            cmd.name = name;
            return cmd;
        }

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            s_Pool.Push(buffer);
        }
    }

    public struct ScriptableRenderContext
    {
        /// <summary>
        /// Empty in this stub; in Unity it schedules the buffer's commands on the context, and they
        /// run when the context is submitted.
        /// </summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        // For the player stand-in: one frame of the active pipeline raises its begin event with the enabled cameras,
        // then per camera its begin event and the render passes enqueued on the camera's renderer.
        internal static void RenderFrame()
        {
            if (GraphicsSettings.currentRenderPipeline == null) return;
            var cameras = new List<Camera>(Camera.allCameras);
            beginContextRendering?.Invoke(default, cameras);
            foreach (Camera camera in cameras)
            {
                beginCameraRendering?.Invoke(default, camera);
                Universal.UniversalAdditionalCameraData data = camera.GetComponent<Universal.UniversalAdditionalCameraData>();
                if (data != null) data.scriptableRenderer.Render(data.renderType);
            }
        }
    }

    public class VolumeParameter<T>
    {
        protected T m_Value;
        public bool overrideState { get; set; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public VolumeParameter(T value = default, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }
    public class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Math.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields())
            {
                object p = f.GetValue(this);
                p?.GetType().GetProperty("overrideState")?.SetValue(p, state);
            }
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            T c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c is T);
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    // For PlayerLoop.Reset: the rendering and UI state kept in statics goes back to its start values.
    internal static class RenderState
    {
        internal static void Reset()
        {
            Shader.s_Globals.Clear();
            GraphicsSettings.defaultRenderPipeline = null;
            RenderSettings.skybox = null;
            CommandBufferPool.s_Pool.Clear();
            GUI.skin = null;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUIUtility.systemCopyBuffer = "";
            Event.current = new Event();
            UI.Graphic.s_Dirty.Clear();
        }
    }
}
