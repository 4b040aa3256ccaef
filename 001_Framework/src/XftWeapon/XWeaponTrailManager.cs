/*
 * Batches weapon trails into shared native buffers where each trail owns one slot index. Add and
 * Remove only queue changes, and Update applies them before scheduling two jobs. A transform job
 * reads each trail's start and end points, and a parallel job shifts that trail's frame history
 * and builds its vertices along a Catmull-Rom curve. LateUpdate completes the work, copies each
 * slot's vertex range into a pooled Mesh and draws it with a per-trail material copy. Removal
 * swaps the last slot into the freed one, so live slots stay packed from 0.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Jobs;
using Unity.Mathematics;
using Unity.Jobs;
using Unity.Collections;
using Framework;

namespace XftWeapon
{
    public class XWeaponTrailManager : MonoSingleton<XWeaponTrailManager>
    {
        /// <summary>
        /// Frame stride per slot in m_Frames; a trail's own MaxFrame is clamped to it. Buffer sizes
        /// are computed from these statics, so they should stay fixed once trails exist.
        /// </summary>
        public static int maxFrame = 16;
        /// <summary>
        /// Sample stride per slot; each sample makes 3 vertices, so a slot spans 3 × 60 = 180
        /// vertices.
        /// </summary>
        public static int maxGranularity = 60;
        /// <summary>
        /// Slots added per growth step: adding the 17th trail grows m_Datas from 16 to 32 entries.
        /// </summary>
        public static int increaseCount = 16;

        private List<XWeaponTrail> m_XWeaponTrailToAdd = new List<XWeaponTrail>();
        /// <summary>
        /// Holds slot indices rather than trails, because Remove clears the trail's index at once.
        /// </summary>
        private List<int> m_XWeaponTrailToRemove = new List<int>();
        /// <summary>
        /// Slot i ties together m_Renderers[i], m_Datas[i], point entries 2i and 2i+1, and the
        /// frame and vertex ranges at i times their stride; m_Renderers.Count is the number of live
        /// slots.
        /// </summary>
        private List<XWeaponTrailRenderer> m_Renderers = new List<XWeaponTrailRenderer>();

        /// <summary>
        /// Capacity-sized, grown in steps of increaseCount, so only the first m_Renderers.Count
        /// entries are live.
        /// </summary>
        private NativeArray<XWeaponTrailData> m_Datas;
        /// <summary>
        /// Start point of slot i at 2i, end point at 2i+1, written by UpdateDataJob.
        /// </summary>
        private NativeArray<float3> m_PointPositions;
        /// <summary>
        /// Grows and shrinks with each add and remove, so it holds exactly two transforms per live
        /// slot.
        /// </summary>
        private TransformAccessArray m_Points;

        /// <summary>
        /// maxFrame entries per slot; the slot's first entry is the newest sample.
        /// </summary>
        private NativeArray<FrameData> m_Frames;
        private NativeArray<float3> m_Vertices;
        private NativeArray<float2> m_UVs;

        private JobHandle m_Job;
        /// <summary>
        /// Update returns early while this is false, so no queue is applied and no buffer resized
        /// while a job may still use them.
        /// </summary>
        private bool m_JobCompleted = true;

        
        private void OnEnable()
        {
            // Buffers start empty; the first DoAdd grows them.
            m_Datas = new NativeArray<XWeaponTrailData>(0, Allocator.Persistent);
            m_PointPositions = new NativeArray<float3>(0, Allocator.Persistent);
            m_Points = new TransformAccessArray(0);

            m_Frames = new NativeArray<FrameData>(0, Allocator.Persistent);
            m_Vertices = new NativeArray<float3>(0, Allocator.Persistent);
            m_UVs = new NativeArray<float2>(0, Allocator.Persistent);
        }

        private void OnDisable()
        {
            // Any scheduled job must finish before its buffers are disposed below.
            m_Job.Complete();

            // The slots go with the buffers: each trail still in the manager is queued again, so
            // OnEnable's empty buffers take it back (its history starting anew).
            for (var i = 0; i < m_Renderers.Count; ++i)
            {
                // Releases the material copy and returns the mesh to the shared pool.
                m_Renderers[i].Destroy();
                if (m_Renderers[i].weaponTrail.index != -1)
                {
                    m_Renderers[i].weaponTrail.index = -1;
                    m_XWeaponTrailToAdd.Add(m_Renderers[i].weaponTrail);
                }
            }
            m_Renderers.Clear();
            // Queued indices name slots that vanish with the buffers; trails already removed have
            // index -1 and are not requeued above.
            m_XWeaponTrailToRemove.Clear();

            m_Datas.Dispose();
            m_PointPositions.Dispose();
            m_Points.Dispose();

            m_Frames.Dispose();
            m_Vertices.Dispose();
            m_UVs.Dispose();
        }

        /// <summary>
        /// Only queued; the trail receives its slot in the next Update, and Remove treats index -1
        /// as not yet added.
        /// </summary>
        public void Add(XWeaponTrail weaponTrail)
        {
            m_XWeaponTrailToAdd.Add(weaponTrail);
        }

        /// <summary>
        /// A slotted trail has its index queued and cleared at once, so StopSmoothly and SetColor
        /// with its old index return early; a trail still waiting is just dropped from the add
        /// queue.
        /// </summary>
        public void Remove(XWeaponTrail weaponTrail)
        {
            var index = weaponTrail.index;
            if (index != -1)
            {
                m_XWeaponTrailToRemove.Add(index);
                weaponTrail.index = -1;
            }
            else
            {
                m_XWeaponTrailToAdd.Remove(weaponTrail);
            }
        }

        /// <summary>
        /// index is the trail's slot number; -1 means not in a slot and is ignored.
        /// </summary>
        public void StopSmoothly(int index, float fadeTime, string colorProperty, float startFadingAlpha)
        {
            if (index == -1)
            {
                return;
            }
            m_Renderers[index].StopSmoothly(fadeTime, colorProperty, startFadingAlpha);
        }

        public void SetColor(int index, Color color)
        {
            if (index == -1)
            {
                return;
            }
            m_Renderers[index].SetColor(color);
        }

        /// <summary>
        /// Runs only while no job is pending; adds go first and append at the end, so they never
        /// move an existing slot.
        /// </summary>
        private void UpdateData()
        {
            if (m_XWeaponTrailToAdd.Count > 0)
            {
                for (var i = 0; i < m_XWeaponTrailToAdd.Count; ++i)
                {
                    DoAdd(m_XWeaponTrailToAdd[i]);
                }
                m_XWeaponTrailToAdd.Clear();
            }

            if (m_XWeaponTrailToRemove.Count > 0)
            {
                // Removing from the highest index down means the swapped-in last slot is never one
                // still queued. Ascending would break: with 5 slots and {1, 4} queued, removing 1
                // moves slot 4 into 1, then index 4 no longer exists.
                m_XWeaponTrailToRemove.Sort();
                for (var i = m_XWeaponTrailToRemove.Count - 1; i >= 0; --i)
                {
                    DoRemove(m_XWeaponTrailToRemove[i]);
                }
                m_XWeaponTrailToRemove.Clear();
            }

            // Copies the fade factor computed during the previous LateUpdate's Render into the
            // data the job reads.
            for (var i = 0; i < m_Renderers.Count; ++i)
            {
                var data = m_Datas[i];
                data.fadeT = m_Renderers[i].fadeT;
                m_Datas[i] = data;
            }
        }

        private void DoAdd(XWeaponTrail weaponTrail)
        {
            // A new trail always takes the next slot at the end.
            var index = m_Renderers.Count;
            weaponTrail.index = index;
            m_Renderers.Add(new XWeaponTrailRenderer(weaponTrail));

            // All buffers grow together by increaseCount slots; at 16 slots this gives 32 point
            // positions, 256 frames and 2880 vertices and UVs. m_Points grows by its own Add calls
            // below.
            if (m_Datas.Length < index + 1)
            {
                var length = m_Datas.Length + increaseCount;
                m_Datas.Resize(length, Allocator.Persistent);
                m_PointPositions.Resize(length * 2, Allocator.Persistent);

                m_Frames.Resize(maxFrame * length, Allocator.Persistent);
                m_Vertices.Resize(length * 3 * maxGranularity, Allocator.Persistent);
                m_UVs.Resize(length * 3 * maxGranularity, Allocator.Persistent);
            }

            var startPosition = (float3)weaponTrail.PointStart.position;
            var endPosition = (float3)weaponTrail.PointEnd.position;
            // The trail's width is the distance between its two points at add time; the data keeps
            // half of it.
            var data = new XWeaponTrailData(weaponTrail, math.distance(startPosition, endPosition));
            m_Datas[index] = data;

            // Fills the slot's whole history with the current pose, so the first job sees no
            // motion, with every distance 0, instead of leftovers from an earlier occupant of the
            // slot.
            var startFrameIndex = maxFrame * index;
            var endFrameIndex = startFrameIndex + data.maxFrame;
            for (var i = startFrameIndex; i < endFrameIndex; ++i)
            {
                m_Frames[i] = new FrameData(startPosition, endPosition);
            }

            // Start before end so they land at 2·index and 2·index+1, matching m_PointPositions.
            m_Points.Add(weaponTrail.PointStart);
            m_Points.Add(weaponTrail.PointEnd);
        }

        private void DoRemove(int index)
        {
            var rendererCount = m_Renderers.Count;

            // Destroyed before the swap, while m_Renderers[index] is still the trail being
            // removed.
            m_Renderers[index].Destroy();
            RemoveAtSwapBack(m_Renderers, index);
            var lastIndex = rendererCount - 1;
            // The trail moved in from the last slot must learn its new index, or later
            // StopSmoothly and SetColor calls would reach the wrong renderer.
            if (lastIndex != index)
            {
                m_Renderers[index].weaponTrail.index = index;
            }

            if (m_Datas.RemoveAtSwapBack(index, rendererCount))
            {
                // Copies the last slot's frame history into the freed range, using the maxFrame
                // now stored at m_Datas[index].
                NativeArray<FrameData>.Copy(m_Frames, maxFrame * lastIndex, m_Frames, maxFrame * index, m_Datas[index].maxFrame);
            }

            // End point goes first: removing 2i+1 swaps in the last end point, and the list then
            // ends with the last start point, which removing 2i swaps in, so the pair stays in
            // start/end order. The reverse order would swap them.
            m_Points.RemoveAtSwapBack(index * 2 + 1);
            m_Points.RemoveAtSwapBack(index * 2);
        }

        private static void RemoveAtSwapBack(List<XWeaponTrailRenderer> list, int index)
        {
            // Also works when index is the last element: it assigns to itself, then is removed.
            var lastIndex = list.Count - 1;
            list[index] = list[lastIndex];
            list.RemoveAt(lastIndex);
        }

        public void Update()
        {
            if (!m_JobCompleted)
            {
                return;
            }

            UpdateData();

            // With no trails nothing is scheduled; LateUpdate completes the old, finished handle
            // and loops over nothing.
            if (m_Renderers.Count == 0)
            {
                return;
            }

            var pointsJob = new UpdateDataJob()
            {
                pointPositions = m_PointPositions
            };
            // The job index is the position in m_Points, so slot i's points land at 2i and 2i+1.
            var pointsHandle = pointsJob.Schedule(m_Points);

            var verticesJob = new UpdateVerticesJob()
            {
                maxFrame = maxFrame,
                maxGranularity = maxGranularity,
                datas = m_Datas,
                pointPositions = m_PointPositions,
                frames = m_Frames,
                vertices = m_Vertices,
                uvs = m_UVs
            };
            // One trail per work item; it depends on pointsHandle so positions are written before
            // vertices are built.
            m_Job = verticesJob.Schedule(m_Renderers.Count, 1, pointsHandle);
            m_JobCompleted = false;
        }

        public void LateUpdate()
        { 
            // Must complete before the vertex and UV buffers are read on the main thread.
            m_Job.Complete();
            m_JobCompleted = true;

            for (var i = 0; i < m_Renderers.Count; ++i)
            {
                // Slot 2 reads from vertex 2 × 3 × 60 = 360.
                m_Renderers[i].UpdateMesh(ref m_Vertices, ref m_UVs, i * 3 * maxGranularity, m_Datas[i].granularity);
            }

            for (var i = 0; i < m_Renderers.Count; ++i)
            { 
                // Render also advances each trail's fade, and the next Update passes the result to
                // the job.
                m_Renderers[i].Render();
            }
        }

        /// <summary>
        /// Main-thread state per trail: its own material copy, so colour and fade changes touch
        /// only this trail, a pooled mesh and a fade timer.
        /// </summary>
        private class XWeaponTrailRenderer
        { 
            public XWeaponTrail weaponTrail;
            public Material material;
            public Mesh mesh;
            public int layer;

            public float fadeElapsedTime;
            public bool isFading;
            public float fadeTime;
            public int colorPropertyID;
            public float startFadingAlpha;
            public float fadeT;

            private static int[] m_Indices;
            private static Color[] m_Colors;
            private static Stack<Mesh> m_MeshPool = new Stack<Mesh>();

            public XWeaponTrailRenderer(XWeaponTrail weaponTrail)
            {
                this.weaponTrail = weaponTrail;
                this.material = new Material(weaponTrail.MyMaterial);
                this.mesh = null;
                this.layer = weaponTrail.gameObject.layer;
                this.fadeElapsedTime = 0;
                this.isFading = false;
                this.fadeTime = 1;
                this.colorPropertyID = Shader.PropertyToID("_TintColor");
                this.startFadingAlpha = 0;
                // 1 means no fade; UpdateFade lowers it once StopSmoothly is called.
                this.fadeT = 1;
            }

            public void UpdateMesh(ref NativeArray<float3> vertices, ref NativeArray<float2> uvs, int start, int granularity)
            {
                bool reset = false;
                if (this.mesh == null)
                {
                    this.mesh = AllocMesh();
                    this.mesh.hideFlags = HideFlags.HideAndDontSave;
                    reset = true;
                }

                var count = granularity * 3;

                // A pooled mesh may carry another trail's vertex count; Clear drops its data
                // before arrays of a new size are assigned.
                if (this.mesh.vertexCount != count)
                {
                    this.mesh.Clear();
                }

                mesh.SetVertices(vertices, start, count);
                mesh.SetUVs(0, uvs, start, count);
                // The colour array is shared by all renderers and holds 180 entries; only the
                // first count are used.
                mesh.SetColors(GetColors(weaponTrail.MyColor), 0, count);

                if (reset)
                {
                    // Indices are set only when a mesh is first taken for this renderer.
                    // Granularity 60 uses the first 59 × 12 = 708 shared indices, which is 236
                    // triangles.
                    this.mesh.SetIndices(GetIndices(), 0, (granularity - 1) * 12, MeshTopology.Triangles, 0, false, 0);
                }

                this.mesh.RecalculateBounds();
            }

            /// <summary>
            /// Each pair of consecutive samples forms two quads, one from the + edge to the centre
            /// and one from the centre to the − edge. For i = 0 the triangles are (3,4,0), (4,1,0),
            /// (4,5,1) and (5,2,1).
            /// </summary>
            private static int[] GetIndices()
            {
                if (m_Indices == null)
                {
                    m_Indices = new int[maxGranularity * 12 - 12];
                    for (var i = 0; i < maxGranularity - 1; ++i)
                    {
                        var index = i * 12;
                        var start = i * 3;

                        m_Indices[index] = start + 3;
                        m_Indices[index + 1] = start + 4;
                        m_Indices[index + 2] = start;

                        m_Indices[index + 3] = start + 4;
                        m_Indices[index + 4] = start + 1;
                        m_Indices[index + 5] = start;

                        m_Indices[index + 6] = start + 4;
                        m_Indices[index + 7] = start + 5;
                        m_Indices[index + 8] = start + 1;

                        m_Indices[index + 9] = start + 5;
                        m_Indices[index + 10] = start + 2;
                        m_Indices[index + 11] = start + 1;
                    }
                }
                return m_Indices;
            }

            private static Color[] GetColors(Color color)
            {
                if (m_Colors == null)
                {
                    m_Colors = new Color[maxGranularity * 3];
                }
                // Refills only when the first entry differs, so trails of equal colour reuse the
                // array without a refill.
                if (m_Colors[0] != color)
                {
                    for (var i = 0; i < m_Colors.Length; ++i)
                    {
                        m_Colors[i] = color;
                    }
                }
                return m_Colors;
            }

            public void Render()
            {
                UpdateFade();
                // Identity matrix because the job writes vertices in world space from transform
                // positions.
                Graphics.DrawMesh(mesh, Matrix4x4.identity, material, layer);
            }

            public void Destroy()
            {
                Object.Destroy(this.material);
                // The mesh goes back to the pool with its data; the next user clears or overwrites
                // it.
                RecycleMesh(mesh);
            }

            private void UpdateFade()
            {
                if (!isFading)
                {
                    return;
                }
                this.fadeElapsedTime += Time.deltaTime;
                // With fadeTime 0.5, after 0.25 s fadeT is 0.5 and alpha becomes 0.5 ×
                // startFadingAlpha.
                this.fadeT = 1 - this.fadeElapsedTime / this.fadeTime;
                if (this.fadeT < 0)
                {
                    // Once fadeT drops below 0 the trail's Deactivate is called, and the alpha
                    // below is set to startFadingAlpha.
                    this.weaponTrail.Deactivate();
                }

                if (this.material != null && this.colorPropertyID != 0)
                {
                    this.SetAlpha(this.fadeT < 0 ? this.startFadingAlpha : this.fadeT * this.startFadingAlpha);
                }
            }

            public void SetAlpha(float alpha)
            {
                // Keeps the material's current RGB and changes only alpha.
                var color = this.material.GetColor(this.colorPropertyID);
                color.a = alpha;
                this.SetColor(color);
            }

            public void SetColor(Color color)
            {
                if (!ReferenceEquals(this.material, null))
                {
                    this.material.SetColor(this.colorPropertyID, color);
                }
            }

            public void StopSmoothly(float fadeTime, string colorProperty, float startFadingAlpha)
            {
                // fadeElapsedTime is not reset, so a second call continues from the time already
                // elapsed.
                this.isFading = true;
                this.fadeTime = fadeTime;
                colorPropertyID = Shader.PropertyToID(colorProperty);
                this.startFadingAlpha = startFadingAlpha;
            }

            private static Mesh AllocMesh()
            {
                // The pool is static and shared by every renderer.
                if (m_MeshPool.Count > 0)
                {
                    return m_MeshPool.Pop();
                }
                return new Mesh
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            private static void RecycleMesh(Mesh mesh)
            {
                // Unity's bool check skips null or destroyed meshes, so they never enter the pool.
                if (mesh)
                {
                    m_MeshPool.Push(mesh);
                }
            }
        }

        /// <summary>
        /// Per-slot values the job reads; fadeT is refreshed every Update.
        /// </summary>
        private struct XWeaponTrailData
        {
            public int maxFrame;
            public int granularity;
            public float fadeT;
            public float halfTrailWidth;

            public XWeaponTrailData(XWeaponTrail weaponTrail, float trailWidth)
            {
                // Clamped so the trail's history fits its slot stride: a MaxFrame of 20 becomes
                // 16.
                this.maxFrame = Mathf.Min(weaponTrail.MaxFrame, XWeaponTrailManager.maxFrame);
                this.granularity = Mathf.Min(weaponTrail.Granularity, XWeaponTrailManager.maxGranularity);
                this.fadeT = 1;
                this.halfTrailWidth = trailWidth * 0.5f;
            }
        }
        /// <summary>
        /// position is the midpoint of the two points; normal is the full start-to-end vector, not
        /// unit length; distance is the path length from the newest frame.
        /// </summary>
        private struct FrameData
        {
            public float3 position;
            public float3 normal;
            public float distance;

            public FrameData(float3 start, float3 end)
            {
                this.position = (start + end) * 0.5f;
                this.normal = end - start;
                distance = 0;
            }
        }

        private struct UpdateDataJob : IJobParallelForTransform
        {
            public NativeArray<float3> pointPositions;

            public void Execute(int index, TransformAccess transform)
            {
                pointPositions[index] = transform.position;
            }

            public void Execute(int index, Transform transform)
            {
                pointPositions[index] = transform.position;
            }
        }

        private struct UpdateVerticesJob : IJobParallelFor
        {
            public int maxFrame;
            public int maxGranularity;

            [ReadOnly]
            public NativeArray<XWeaponTrailData> datas;
            [ReadOnly]
            public NativeArray<float3> pointPositions;

            /// <summary>
            /// Each work item writes only its own slot's frame range and vertex and UV range, so
            /// the per-index write restriction is lifted.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public NativeArray<FrameData> frames;
            [NativeDisableParallelForRestriction]
            public NativeArray<float3> vertices;
            [NativeDisableParallelForRestriction]
            public NativeArray<float2> uvs;


            public void Execute(int index)
            {
                var data = datas[index];
                var startPosition = pointPositions[index * 2];
                var endPosition = pointPositions[index * 2 + 1];

                var startFrameIndex = maxFrame * index;
                var endFrameIndex = startFrameIndex + data.maxFrame;
                // Shifts the history back by one, dropping the oldest frame, so the new pose can
                // go in first.
                for (var i = endFrameIndex - 1; i > startFrameIndex; --i)
                {
                    frames[i] = frames[i - 1];
                }
                frames[startFrameIndex] = new FrameData(startPosition, endPosition);
                // Running path length from the newest frame: midpoints at 0, 1 and 3 along a line
                // give distances 0, 1 and 3.
                for (var i = startFrameIndex + 1; i < endFrameIndex; ++i)
                {
                    var frame = frames[i];
                    frame.distance = frames[i - 1].distance + math.distance(frame.position, frames[i - 1].position);
                    frames[i] = frame;
                }

                // Counted in samples; each sample's three vertices start at i × 3. A granularity
                // of 0 leaves the slot without vertices.
                var startVertexIndex = maxGranularity * index;
                var endVertexIndex = startVertexIndex + data.granularity;
                if (startVertexIndex >= endVertexIndex)
                {
                    return;
                }

                var distance = frames[endFrameIndex - 1].distance;
                for (var i = startVertexIndex; i < endVertexIndex; ++i)
                {
                    // rate goes from 0 at the newest frame to (g−1)/g, so with 60 samples the last
                    // sits at 59/60 of the length.
                    var rate = (i - startVertexIndex) / (float)data.granularity;
                    // A falling fadeT pulls every sample toward the newest frame, shortening the
                    // trail; a negative fadeT clamps to 0 and puts all of them there.
                    var targetDistance = distance * Mathf.Clamp01(data.fadeT * rate);
                    var frameIndex = startFrameIndex;
                    // targetDistance never exceeds the last frame's distance, so the search always
                    // stops inside the range.
                    for (; frameIndex < endFrameIndex; ++frameIndex)
                    {
                        if (frames[frameIndex].distance >= targetDistance)
                        {
                            break;
                        }
                    }
                    var scale = 0f;
                    if (frameIndex != startFrameIndex)
                    {
                        // The frame before satisfies distance < target, so the divisor is
                        // positive. With distances 0, 1, 3 and target 2, the search stops at frame
                        // 2 and scale is (2−1)/(3−1) = 0.5.
                        scale = (targetDistance - frames[frameIndex - 1].distance) / (frames[frameIndex].distance - frames[frameIndex - 1].distance);
                        // scale is measured from frameIndex - 1, so that frame starts the span.
                        --frameIndex;
                    }

                    var t0 = frames[frameIndex].position;
                    // At either end of the history a missing neighbour is replaced by the current
                    // frame.
                    var t1 = frameIndex > startFrameIndex ? frames[frameIndex - 1].position : t0;
                    var t2 = frameIndex + 1 < endFrameIndex ? frames[frameIndex + 1].position : t0;
                    var t3 = frameIndex + 2 < endFrameIndex ? frames[frameIndex + 2].position : t0;
                    var position = CatmulRom(t1, t0, t2, t3, scale);

                    var n0 = frames[frameIndex].normal;
                    var n1 = frameIndex > startFrameIndex ? frames[frameIndex - 1].normal : n0;
                    var n2 = frameIndex + 1 < endFrameIndex ? frames[frameIndex + 1].normal : n0;
                    var n3 = frameIndex + 2 < endFrameIndex ? frames[frameIndex + 2].normal : n0;
                    var normal = CatmulRom(n1, n0, n2, n3, scale);

                    // The interpolated start-to-end vector is rescaled to half the width, so the
                    // trail keeps the width measured when it was added.
                    var edgeOffset = normal * (data.halfTrailWidth / math.length(normal));
                    var vertexIndex = i * 3;
                    // + edge, centre and − edge get u values 0, 0.5 and 1; v is the sample's rate
                    // along the trail.
                    vertices[vertexIndex] = position + edgeOffset;
                    uvs[vertexIndex] = new float2(0, rate);
                    vertices[vertexIndex + 1] = position;
                    uvs[vertexIndex + 1] = new float2(0.5f, rate);
                    vertices[vertexIndex + 2] = position - edgeOffset;
                    uvs[vertexIndex + 2] = new float2(1, rate);
                }
            }

            /// <summary>
            /// Uniform Catmull-Rom between P0 and P1 with T0 and T1 as the outer neighbours, in
            /// nested form: f = 0 gives P0 and f = 1 gives P1.
            /// </summary>
            public static float3 CatmulRom(float3 T0, float3 P0, float3 P1, float3 T1, float f)
            {
                var _3t2 = -0.5f * T0 + 0.5f * P1;
                var _3t3 = T0 - 2.5f * P0 + 2f * P1 - 0.5f * T1;
                var _3t4 = -0.5f * T0 + 1.5f * P0 - 1.5f * P1 + 0.5f * T1;
                return P0 + (_3t2 + (_3t3 + _3t4 * f) * f) * f;
            }
        }
    }

}
