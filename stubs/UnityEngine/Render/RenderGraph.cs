// Stand-in for Unity's render graph API (not the engine): a raster pass runs its render function when its
// builder is disposed; the commands it records draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class ContextItem
    {
        public abstract void Reset();
    }

    public class RasterCommandBuffer
    {
        internal readonly List<string> m_Commands = new List<string>();

        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties)
            => m_Commands.Add("DrawMeshInstanced");
    }

    public class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            if (!m_Items.TryGetValue(typeof(T), out ContextItem item)) throw new InvalidOperationException("Type " + typeof(T).FullName + " has not been created yet.");
            return (T)item;
        }

        public T Create<T>() where T : ContextItem, new()
        {
            var item = new T();
            m_Items[typeof(T)] = item;
            return item;
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct TextureHandle
    {
        /// <summary>
        /// Always false in this stub; in Unity a handle created in or imported into the render
        /// graph reports true, and only a default handle reports false.
        /// </summary>
        public bool IsValid() => false;
    }

    public struct RasterGraphContext
    {
        public RasterCommandBuffer cmd;
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public interface IRasterRenderGraphBuilder : IDisposable
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void AllowPassCulling(bool value);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    [Flags]
    public enum AccessFlags { None = 0, Read = 1, Write = 2, ReadWrite = 3, Discard = 4, WriteAll = 6 }

    public class RenderGraph
    {
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            return new Builder<PassData>(passData);
        }

        sealed class Builder<TData> : IRasterRenderGraphBuilder where TData : class, new()
        {
            readonly TData m_Data;
            Action<RasterGraphContext> m_Run;

            public Builder(TData data) { m_Data = data; }

            /// <summary>
            /// These three ignore their arguments; in Unity they set the pass's colour and depth
            /// targets and whether the graph may cull the pass when nothing uses its output.
            /// </summary>
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) { }
            public void AllowPassCulling(bool value) { }

            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
                => m_Run = ctx => renderFunc((PassData)(object)m_Data, ctx);

            public void Dispose()
            {
                m_Run?.Invoke(new RasterGraphContext { cmd = new RasterCommandBuffer() });
                m_Run = null;
            }
        }
    }
}
