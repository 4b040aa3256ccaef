using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GpuGrass
{
    /// <summary>
    /// Agrupa instâncias uniformes (mesmo Mesh/Material/layer/shadow/probe
    /// flags) que compartilham o renderer, emitindo o número mínimo de
    /// Graphics.RenderMeshInstanced (máx. 1023 instâncias por chamada). Cada
    /// "batch" é um sub-grupo lógico de um grupo.
    /// </summary>
    public sealed class GrassBatchGroup : IDisposable
    {
        /// <summary>
        /// Each RenderMeshInstanced call here draws at most this many instances; larger batches are
        /// split into chunks of this size.
        /// </summary>
        public const int MaxInstancesPerDraw = 1023;
        public const ulong DefaultSceneCullingMask = 0x8000000000000000;

        // Arrays por instância do shader da grama (_UVXStart/_UVXScal),
        // fatiados por chunk em AddBatch.
        private readonly int[] m_InstancedFloatArrays;
        private readonly List<Batch> m_Batches = new List<Batch>();
        private bool m_Disposed;

        /// <summary>
        /// Ids of the float-array properties that AddBatch slices per chunk; other properties in
        /// customProps are not copied. Null means none.
        /// </summary>
        public GrassBatchGroup(params int[] instancedFloatArrays)
        {
            m_InstancedFloatArrays = instancedFloatArrays ?? Array.Empty<int>();
        }

        /// <summary>Adiciona um batch (sub-grupo) e retorna seu índice.</summary>
        public int AddBatch(Mesh mesh, int subMeshIndex, Material material,
            int layer, ShadowCastingMode castShadows, bool receiveShadows, bool invertCulling,
            Bounds bounds, int instanceCount, MaterialPropertyBlock customProps,
            GameObject associatedSceneObject, ulong sceneCullingMask = DefaultSceneCullingMask)
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(GrassBatchGroup));
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (instanceCount < 0) throw new ArgumentOutOfRangeException(nameof(instanceCount));

            // Only non-inverted culling, no scene object and the default mask are accepted; other
            // values throw rather than being ignored.
            if (invertCulling) throw new NotSupportedException("GrassBatchGroup: invertCulling nao implementado");
            if (associatedSceneObject != null || sceneCullingMask != DefaultSceneCullingMask)
                throw new NotSupportedException("GrassBatchGroup: so o objeto de cena nulo e a mascara padrao");

            // Instanced drawing needs this flag; it is set on the material itself, so every user
            // of that material sees the change.
            if (!material.enableInstancing) material.enableInstancing = true;

            var batch = new Batch
            {
                mesh = mesh,
                subMeshIndex = subMeshIndex,
                material = material,
                layer = layer,
                castShadows = castShadows,
                receiveShadows = receiveShadows,
                bounds = bounds,
                instanceCount = instanceCount,
                matrices = new Matrix4x4[instanceCount],
            };

            // Um MaterialPropertyBlock por chunk de ≤1023 (um RenderMeshInstanced
            // por chunk), pois o limite 1023/draw vale também p/ propriedades de
            // instância: cada chunk recebe só a sua fatia dos arrays.
            int numChunks = (instanceCount + MaxInstancesPerDraw - 1) / MaxInstancesPerDraw;
            // Ceiling division: 2500 instances give 3 chunks of 1023, 1023 and 454; zero instances
            // give no chunks and nothing is drawn.
            batch.chunkProps = new MaterialPropertyBlock[numChunks];
            for (int chunk = 0; chunk < numChunks; chunk++)
            {
                int start = chunk * MaxInstancesPerDraw;
                int count = Math.Min(MaxInstancesPerDraw, instanceCount - start);
                var props = new MaterialPropertyBlock();
                if (customProps != null)
                {
                    foreach (int arrId in m_InstancedFloatArrays)
                    {
                        // Arrays absent from customProps are skipped, so that chunk's block simply
                        // lacks the property.
                        float[] src = customProps.GetFloatArray(arrId);
                        if (src == null) continue;
                        var slice = new float[count];
                        // Copies only what src holds from start; a shorter source leaves the rest
                        // of the slice at zero, and a start past its end copies nothing.
                        Array.Copy(src, start, slice, 0, Math.Max(0, Math.Min(count, src.Length - start)));
                        props.SetFloatArray(arrId, slice);
                    }
                }
                batch.chunkProps[chunk] = props;
            }

            // Reuses the first slot freed by RemoveBatch, so indices handed out earlier keep
            // pointing at their batch; freed slots hold null.
            int index = m_Batches.IndexOf(null);
            if (index < 0) { index = m_Batches.Count; m_Batches.Add(batch); }
            else m_Batches[index] = batch;
            return index;
        }

        /// <summary>
        /// Returns the live array, sized to instanceCount; callers fill it after AddBatch and
        /// before Submit. A removed or out-of-range index throws.
        /// </summary>
        public Matrix4x4[] GetBatchMatrices(int batchIndex) => m_Batches[batchIndex].matrices;
        /// <summary>
        /// Counts live batches only, not list slots, since removed slots stay as null.
        /// </summary>
        public int GetNumBatches()
        {
            int n = 0;
            foreach (var b in m_Batches) if (b != null) n++;
            return n;
        }
        public void RemoveBatch(int index)
        {
            // Out-of-range indices are ignored, and removing the same index twice has no further
            // effect.
            if (index < 0 || index >= m_Batches.Count) return;
            m_Batches[index] = null;
        }

        public void Dispose()
        {
            // After this, AddBatch throws and Submit does nothing.
            m_Batches.Clear();
            m_Disposed = true;
        }

        /// <summary>Emite as draw calls de TODOS os batches deste frame:
        /// um Graphics.RenderMeshInstanced por chunk de até 1023 instâncias,
        /// cada um com o PropertyBlock da sua fatia.
        /// </summary>
        public void Submit()
        {
            if (m_Disposed) return;
            for (int i = 0; i < m_Batches.Count; i++)
            {
                var batch = m_Batches[i];
                if (batch == null || batch.instanceCount == 0) continue;
                if (batch.mesh == null || batch.material == null) continue;

                // One RenderParams serves every chunk of the batch; only matProps changes per
                // chunk. A null camera draws in all cameras.
                var renderParams = new RenderParams(batch.material)
                {
                    layer = batch.layer,
                    shadowCastingMode = batch.castShadows,
                    receiveShadows = batch.receiveShadows,
                    worldBounds = batch.bounds,
                    lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off,
                    reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off,
                    camera = null,
                };
                // start and count mirror AddBatch, so chunk N draws matrices from N*1023 with the
                // property slice built for that range.
                for (int chunk = 0; chunk < batch.chunkProps.Length; chunk++)
                {
                    int start = chunk * MaxInstancesPerDraw;
                    int count = Math.Min(MaxInstancesPerDraw, batch.instanceCount - start);
                    renderParams.matProps = batch.chunkProps[chunk];
                    Graphics.RenderMeshInstanced(renderParams, batch.mesh, batch.subMeshIndex, batch.matrices, count, start);
                }
            }
        }

        private sealed class Batch
        {
            public Mesh mesh;
            public int subMeshIndex;
            public Material material;
            public int layer;
            public ShadowCastingMode castShadows;
            public bool receiveShadows;
            public Bounds bounds;
            public int instanceCount;
            // Matrizes das instâncias deste batch, escritas direto por GrassSceneData.UpdateRenderGroup via GetBatchMatrices.
            public Matrix4x4[] matrices;
            // Props por instância (_UVXStart/_UVXScal), fatiado POR chunk (≤1023
            // instâncias); chunkProps[chunkIndex] vai como matProps do
            // RenderMeshInstanced daquele chunk.
            public MaterialPropertyBlock[] chunkProps;
        }
    }
}
