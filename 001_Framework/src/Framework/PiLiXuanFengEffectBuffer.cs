/*
 * Collects instanced mesh draws for an effect, keyed by an rid and a submesh index, and turns them
 * into draw calls. Callers add or replace entries with AddCommandBuffer and drop them with
 * RemoveCommandBuffer. CommandBufferForDrawMeshInstanced then rebuilds both a pooled CommandBuffer
 * and a parallel list that ExecuteRenderGraph replays on a raster command buffer. Before any scene
 * loads, the rebuild is hooked into CSLifeTimeController, so the draws refresh whenever that
 * delegate is invoked.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Framework
{
    public class PiLiXuanFengEffectBuffer
    {
        private class BufferStruct
        {
            public long rid;
            public Mesh effectMesh;
            public int subMeshIndex;
            public Material material;
            public Matrix4x4[] matrix4X4s;
            public MaterialPropertyBlock materialPropertyBlocks;
            public BufferStruct()
            {
            }
        }

        /// <summary>
        /// Holds one entry's references as they were at rebuild time, so ExecuteRenderGraph does
        /// not read buffList, which may have changed since.
        /// </summary>
        private struct RenderGraphDraw
        {
            public Mesh mesh;
            public int subMeshIndex;
            public Material material;
            public Matrix4x4[] matrices;
            public int count;
            public MaterialPropertyBlock properties;
        }

        /// <summary>
        /// Single shared instance, which the delegate set in LigarGancho calls into.
        /// </summary>
        public static PiLiXuanFengEffectBuffer Instance = new PiLiXuanFengEffectBuffer();
        public CommandBuffer commandBuffer;
        private List<BufferStruct> buffList;
        private readonly List<RenderGraphDraw> renderGraphDraws = new List<RenderGraphDraw>();

        public PiLiXuanFengEffectBuffer()
        {
            buffList = new List<BufferStruct>();
        }

        public void CommandBufferForDrawMeshInstanced()
        {
            // The render graph list is always rebuilt from scratch, so an empty buffList leaves
            // nothing for ExecuteRenderGraph to draw.
            renderGraphDraws.Clear();
            if (buffList.Count > 0)
            {
                if (commandBuffer != null)
                {
                    commandBuffer.Clear();
                }
                else
                {
                    // The buffer comes from CommandBufferPool on first use and is cleared and
                    // reused on later rebuilds while entries remain.
                    commandBuffer = CommandBufferPool.Get("PiLiXuanFengEffect");
                }

                for (int i = 0; i < buffList.Count; i++)
                {
                    // Entries without a mesh are skipped in both outputs. Shader pass -1 draws
                    // every pass of the material, and the instance count is the full length of the
                    // matrix array.
                    if (buffList[i] != null && buffList[i].effectMesh != null)
                    {
                        commandBuffer.DrawMeshInstanced(buffList[i].effectMesh, buffList[i].subMeshIndex, buffList[i].material, -1, buffList[i].matrix4X4s,
                            buffList[i].matrix4X4s.Length, buffList[i].materialPropertyBlocks);
                        renderGraphDraws.Add(new RenderGraphDraw
                        {
                            mesh = buffList[i].effectMesh,
                            subMeshIndex = buffList[i].subMeshIndex,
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
                // With no entries, the buffer goes back to the pool and the field is reset, so the
                // next non-empty rebuild fetches a fresh one.
                if (commandBuffer != null)
                {
                    commandBuffer.Clear();
                    CommandBufferPool.Release(commandBuffer);
                    commandBuffer = null;
                }
            }
        }

        /// <summary>
        /// Upserts by the pair (rid, subMeshIndex). Example: adding (7, 0) and then (7, 1) keeps
        /// two entries, while adding (7, 0) again replaces the first entry's mesh, material,
        /// matrices and properties. The matrix array is stored by reference, so later writes into
        /// it appear at the next rebuild. Nothing is drawn differently until
        /// CommandBufferForDrawMeshInstanced runs again.
        /// </summary>
        public void AddCommandBuffer(long rid, Mesh effectMesh, int subMeshIndex, Material material, Matrix4x4[] matrix4X4s,
            MaterialPropertyBlock materialPropertyBlocks)
        {
            for (int i = 0; i < buffList.Count; i++)
            {
                if (buffList[i].rid == rid && buffList[i].subMeshIndex == subMeshIndex)
                {
                    buffList[i].effectMesh = effectMesh;
                    buffList[i].subMeshIndex = subMeshIndex;
                    buffList[i].material = material;
                    buffList[i].matrix4X4s = matrix4X4s;
                    buffList[i].materialPropertyBlocks = materialPropertyBlocks;
                    return;
                }
            }
            buffList.Add(new BufferStruct
            {
                rid = rid,
                effectMesh = effectMesh,
                subMeshIndex = subMeshIndex,
                material = material,
                matrix4X4s = matrix4X4s,
                materialPropertyBlocks = materialPropertyBlocks
            });
        }

        /// <summary>
        /// Removes the entry of this rid and submesh, the key AddCommandBuffer uses. Other submesh
        /// entries for the same rid stay in the list.
        /// </summary>
        public void RemoveCommandBuffer(long rid, int subMeshIndex)
        {
            for (int i = 0; i < buffList.Count; i++)
            {
                if (buffList[i].rid == rid && buffList[i].subMeshIndex == subMeshIndex)
                {
                    buffList.Remove(buffList[i]);
                    return;
                }
            }
        }
	
		internal void ExecuteRenderGraph(RasterCommandBuffer cmd)
		{
			for (int i = 0; i < renderGraphDraws.Count; i++)
			{
				var d = renderGraphDraws[i];
                // Meshes or materials destroyed after the rebuild compare equal to null in Unity,
                // so they are skipped instead of drawn.
                if (d.mesh == null || d.material == null)
                    continue;
				cmd.DrawMeshInstanced(d.mesh, d.subMeshIndex, d.material, -1, d.matrices, d.count, d.properties);
			}
		}

        //初始调用，修改Action引用
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LigarGancho()
        {
            // A lambda is stored rather than a method group, so each invocation reads the Instance
            // field at call time.
            CSLifeTimeController.piLiXuanFengBuffer = () =>
            {
                Instance.CommandBufferForDrawMeshInstanced();
            };
        }
    }
}
