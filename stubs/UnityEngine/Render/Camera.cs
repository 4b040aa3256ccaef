// Stand-in for Unity's Camera, Light, RenderSettings and Terrain (not the engine): settings are kept and the
// projection maths are real; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed class Camera : Behaviour
    {
        readonly List<(CameraEvent evt, CommandBuffer buffer)> m_Buffers = new List<(CameraEvent, CommandBuffer)>();
        float? m_Aspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => Math.Max(1, (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width));
        public int pixelHeight => Math.Max(1, (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height));

        public float aspect
        {
            get => m_Aspect ?? (float)pixelWidth / pixelHeight;
            set => m_Aspect = value;
        }

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                    if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Enabled cameras on active objects, by depth.
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (c.isActiveAndEnabled) list.Add(c);
                return list.OrderBy(c => c.depth).ToArray();
            }
        }

        // x, y in 0..1 across the view, z the distance in front of the camera along its forward axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 v = Quaternion.Inverse(t.rotation) * (position - t.position);
            float hx, hy;
            if (orthographic)
            {
                hy = orthographicSize;
                hx = hy * aspect;
            }
            else
            {
                float tan = (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
                hy = v.z * tan;
                hx = hy * aspect;
            }
            if (hx == 0f || hy == 0f) return new Vector3(0.5f, 0.5f, v.z);
            return new Vector3(v.x / hx * 0.5f + 0.5f, v.y / hy * 0.5f + 0.5f, v.z);
        }

        /// <summary>
        /// Buffers here are only stored and listed back by GetCommandBuffers; Unity executes each
        /// buffer at its camera event while rendering, which never happens in this stub.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => m_Buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => m_Buffers.RemoveAll(e => e.evt == evt && e.buffer == buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => m_Buffers.FindAll(e => e.evt == evt).ConvertAll(e => e.buffer).ToArray();
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public sealed class Terrain : Behaviour
    {
        public Material materialTemplate { get; set; }
    }
}
