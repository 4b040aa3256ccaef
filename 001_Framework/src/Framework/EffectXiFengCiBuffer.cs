/*
 * Keeps one draw entry per effect id in a single shared instance and turns the entries into
 * instanced mesh draws. Renderers add or refresh their entry through AddCommandBuffer and drop it
 * through RemoveCommandBuffer. CommandBufferForDrawMeshInstanced, hooked onto CSLifeTimeController
 * before the first scene loads, rebuilds the pending draw list and a pooled command buffer from
 * the entries. ExecuteRenderGraph then replays the pending list into a render graph raster pass.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Framework
{
    public class EffectXiFengCiBuffer
    {
        public static EffectXiFengCiBuffer Instance = new EffectXiFengCiBuffer();
        public CommandBuffer commandBuffer;
        /// <summary>
        /// Registered entries in insertion order, at most one per eid, because AddCommandBuffer
        /// updates a matching entry instead of adding a second one.
        /// </summary>
        private List<BufferStruct> buffList;

        private class BufferStruct
        {
            public string eid;
            public Mesh effectMesh;
            public Material material;
            public Matrix4x4[] matrix4X4s;
            public MaterialPropertyBlock materialPropertyBlocks;
        }
        // 缓存当前要提交到RenderGraph的绘制指令参数
        private readonly List<RenderGraphDraw> renderGraphDraws = new();

        // 把绘制数据保留一下，留给 RenderGraph Pass 执行阶段使用
        private struct RenderGraphDraw
        {
            public Mesh mesh;
            public Material material;
            public Matrix4x4[] matrices;
            public int count;
            public MaterialPropertyBlock properties;
        }

        public EffectXiFengCiBuffer()
        {
            buffList = new List<BufferStruct>();
        }

        public void CommandBufferForDrawMeshInstanced()
        {
            // 每帧重建一次渲染列表：之前已经提交过的 DrawMeshInstanced 参数现在已经失效了
            renderGraphDraws.Clear();

            if (buffList.Count != 0)
            {
                // CommandBuffer兼容RenderGraph后已被废弃，改用RenderGraph Pass执行阶段再绘制
                // 每次重新收集前先清空旧的CommandBuffer，避免重复Draw
                if (commandBuffer != null)
                    commandBuffer.Clear();
                else
                    commandBuffer = CommandBufferPool.Get("XiFengCiEffect");

                for (int i = 0; i < buffList.Count; i++)
                {
                    // Entries without a mesh are left out of both outputs. The instance count is
                    // the full matrix array length, so every slot, including transparent ones, is
                    // drawn.
                    if (commandBuffer != null && buffList[i].effectMesh != null)
                    {
                        commandBuffer.DrawMeshInstanced(buffList[i].effectMesh, 0, buffList[i].material, 0, buffList[i].matrix4X4s, buffList[i].matrix4X4s.Length, buffList[i].materialPropertyBlocks);
                        // The pending draw holds references to the entry's matrix array and
                        // property block, not copies of their contents.
                        renderGraphDraws.Add(new RenderGraphDraw()
                        {
                            mesh = buffList[i].effectMesh,
                            material = buffList[i].material,
                            matrices = buffList[i].matrix4X4s,
                            count = buffList[i].matrix4X4s.Length,
                            properties = buffList[i].materialPropertyBlocks
                        });
                    }
                }
            }
            else
            {
                // With no entries, the buffer is cleared and returned to the pool, and the next
                // non-empty call fetches a fresh one.
                if (commandBuffer != null)
                {
                    commandBuffer.Clear();
                    CommandBufferPool.Release(commandBuffer);
                    commandBuffer = null;
                }
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LigarGancho()
        {
            // The static delegate forwards to the singleton, so every invocation rebuilds the same
            // shared list.
            CSLifeTimeController.xiFengCiBuffer = () =>
            {
                Instance.CommandBufferForDrawMeshInstanced();
            };
        }
        public void AddCommandBuffer(string eid, Mesh effectMesh, Material material, Matrix4x4[] matrix4X4s, MaterialPropertyBlock materialPropertyBlocks)
        {
            // Linear search by eid; a matching entry has its fields replaced in place and keeps
            // its position in the list.
            for (int i = 0; i < buffList.Count; i++)
            {
                if (buffList[i].eid == eid)
                {
                    buffList[i].effectMesh = effectMesh;
                    buffList[i].material = material;
                    buffList[i].matrix4X4s = matrix4X4s;
                    buffList[i].materialPropertyBlocks = materialPropertyBlocks;

                    return;
                }
            }

            buffList.Add(new BufferStruct()
            {
                eid = eid,
                effectMesh = effectMesh,
                material = material,
                matrix4X4s = matrix4X4s,
                materialPropertyBlocks = materialPropertyBlocks,
            });
        }

        public void RemoveCommandBuffer(string eid)
        {
            // Removes only the first entry with this eid; an unknown eid leaves the list
            // unchanged.
            for (int i = 0; i < buffList.Count; i++)
            {
                if (buffList[i].eid == eid)
                {
                    buffList.Remove(buffList[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// 在 RenderGraph Pass 里真正执行绘制（兼容Unity 6 URP RenderGraph）
        /// </summary>
        internal void ExecuteRenderGraph(RasterCommandBuffer cmd)
        {
            // Reads the list built by the last CommandBufferForDrawMeshInstanced call and skips
            // entries whose mesh or material has since become null.
            for (int i = 0; i < renderGraphDraws.Count; i++)
            {
                RenderGraphDraw drawData = renderGraphDraws[i];

                if (drawData.mesh == null || drawData.material == null)
                    continue;

                // RasterCommandBuffer是Unity 6 RenderGraph Pass里常用的绘制命令入口
                cmd.DrawMeshInstanced(
                    drawData.mesh,
                    0,
                    drawData.material,
                    0,
                    drawData.matrices,
                    drawData.count,
                    drawData.properties);
            }
        }
    }
}
