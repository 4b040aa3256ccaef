/*
 * Collects instanced mesh draws from effect scripts, keyed by an id and a name, and turns them
 * into draw calls on two paths. AddCommandBuffer and RemoveCommandBuffer edit the list of pending
 * draws. CommandBufferForDrawMeshInstanced rebuilds both a pooled CommandBuffer and a render-graph
 * draw list from that list, and ExecuteRenderGraph replays the draw list into a
 * RasterCommandBuffer. The rebuild runs from RemoveCommandBuffer and from the delegate assigned to
 * CSLifeTimeController before the first scene loads, so an added or updated entry reaches the draw
 * paths only after the next rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Framework
{
    public class EffectCommonBuffer
    {
        /// <summary>
        /// Single shared instance, created when the type is first used; every caller in these files
        /// goes through it.
        /// </summary>
        public static EffectCommonBuffer Instance = new EffectCommonBuffer();
        public CommandBuffer commandBuffer;

        
        public EffectCommonBuffer()
        {
            buffList = new List<BufferStruct>();
        }
        
        /// <summary>
        /// Pending draws, at most one per (id, bufferName) pair, kept in insertion order, which is
        /// also the order they are drawn in.
        /// </summary>
        List<BufferStruct> buffList;
     
        
        public void CommandBufferForDrawMeshInstanced()
        {
            // The render-graph list is a snapshot rebuilt from buffList on each call, so entries
            // removed from buffList vanish here too.
            renderGraphDraws.Clear();
            
            if (buffList.Count != 0)
            {
                // Reuses the buffer already held across rebuilds and only takes one from the pool
                // when none is held.
                if (commandBuffer != null)
                    commandBuffer.Clear();
                else
                    commandBuffer = CommandBufferPool.Get("EffectCommonBuffer");


                for (int i = 0; i < buffList.Count; i++)
                {
                    var buff = buffList[i];
                    commandBuffer.DrawMeshInstanced(buff.effectMesh, 0, buff.material, 0, buff.matrix4X4s,buff.matrixscount, buff.materialPropertyBlocks);

                    renderGraphDraws.Add(new RenderGraphDraw
                    {
                        mesh = buff.effectMesh,
                        material = buff.material,
                        matrices = buff.matrix4X4s,
                        count = buff.matrixscount,
                        properties = buff.materialPropertyBlocks
                    });
                }
            }
            else
            {
                // With nothing to draw, the buffer goes back to the pool and the field is nulled,
                // so the next non-empty rebuild fetches a fresh one.
                if (commandBuffer != null)
                {
                    commandBuffer.Clear();
                    CommandBufferPool.Release(commandBuffer);
                    commandBuffer = null;
                }
            }
        }

        public void AddCommandBuffer(long id,string bufferName, Mesh effectMesh,Material material,Matrix4x4[] matrix4X4s, MaterialPropertyBlock materialPropertyBlocks)
        {
            // Draws the whole array; the other overload draws only the first count matrices.
            AddCommandBuffer(id,bufferName, effectMesh, material, matrix4X4s, matrix4X4s.Length, materialPropertyBlocks);
        }

        public void AddCommandBuffer(long id, string bufferName, Mesh effectMesh, Material material,
            Matrix4x4[] matrix4X4s, int count, MaterialPropertyBlock materialPropertyBlocks)
        {
            // Updates the matching entry in place instead of adding a second one, so feeding the
            // same id and name every frame keeps a single draw. The field writes below work on the
            // listed entry because BufferStruct is a class held by reference.
            for (int i = 0; i < buffList.Count; i++)
            {
                if (buffList[i].id == id && buffList[i].bufferName == bufferName)
                {
                    buffList[i].effectMesh = effectMesh;
                    buffList[i].material = material;
                    buffList[i].bufferName = bufferName;
                    buffList[i].matrix4X4s = matrix4X4s;
                    buffList[i].matrixscount = count;
                    buffList[i].materialPropertyBlocks = materialPropertyBlocks;
                    return;
                }
            }

            buffList.Add(new BufferStruct
            {
                id = id,
                bufferName = bufferName,
                effectMesh = effectMesh,
                material = material,
                materialPropertyBlocks = materialPropertyBlocks,
                matrix4X4s = matrix4X4s,
                matrixscount = count
            });
        }

        public void RemoveCommandBuffer(long id,string bufferName)
        {
            for (int i = 0; i < buffList.Count; i++)
            {
                if (buffList[i].id == id && buffList[i].bufferName == bufferName)
                {
                    // Only the first match is removed; the one-entry-per-pair rule kept by
                    // AddCommandBuffer makes that enough.
                    buffList.Remove(buffList[i]);
                    break;
                }
            }
            
            // Rebuilds at once so a removed effect stops drawing without waiting for the next
            // hooked rebuild.
            CommandBufferForDrawMeshInstanced();
        }

        class BufferStruct
        {
            public long id;
            public string bufferName;
            public Mesh effectMesh;
            public Material material;
            public Matrix4x4[] matrix4X4s;
            public int matrixscount = 0;
            public MaterialPropertyBlock materialPropertyBlocks;
        }

        /// <summary>
        /// RenderGraphDraw is a struct, but its matrices array and property block are references,
        /// so later writes into a caller's matrix array still show up when ExecuteRenderGraph runs.
        /// </summary>
        private readonly List<RenderGraphDraw> renderGraphDraws = new List<RenderGraphDraw>();

        private struct RenderGraphDraw
        {
            public Mesh mesh;
            public Material material;
            public Matrix4x4[] matrices;
            public int count;
            public MaterialPropertyBlock properties;
        }

        internal void ExecuteRenderGraph(RasterCommandBuffer cmd)
        {
            for (int i = 0; i < renderGraphDraws.Count; i++)
            {
                var draw = renderGraphDraws[i];
                // Skips entries that cannot be drawn, including any with a count of zero or less.
                if (draw.mesh == null || draw.material == null || draw.count <= 0)
                    continue;

                cmd.DrawMeshInstanced(
                    draw.mesh,
                    0,
                    draw.material,
                    0,
                    draw.matrices,
                    draw.count,
                    draw.properties
                );
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LigarGancho()
        {
            // Each invocation of this delegate rebuilds both draw lists from the current buffList.
            CSLifeTimeController.commonEffectBuffer = () =>
            {
                Instance.CommandBufferForDrawMeshInstanced();
            };
        }

    }
}
