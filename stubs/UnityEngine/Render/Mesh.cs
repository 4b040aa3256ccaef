// Stand-in for Unity's Mesh and MeshFilter (not the engine): vertex data, sub-meshes and bounds are kept.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        List<Vector3> m_Vertices = new List<Vector3>();
        List<Vector3> m_Normals = new List<Vector3>();
        List<Color> m_Colors = new List<Color>();
        List<Vector2>[] m_UVs = NewUVs();
        List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };

        sealed class SubMesh
        {
            public int[] indices = Array.Empty<int>();
            public MeshTopology topology = MeshTopology.Triangles;
            public SubMesh Copy() => new SubMesh { indices = (int[])indices.Clone(), topology = topology };
        }

        internal MeshFilter m_Owner;    // the filter this mesh is the instance of (MeshFilter.mesh)

        public Mesh() { name = ""; }

        static List<Vector2>[] NewUVs()
        {
            var a = new List<Vector2>[8];
            for (int i = 0; i < a.Length; i++) a[i] = new List<Vector2>();
            return a;
        }

        internal override void AfterClone()
        {
            m_Vertices = new List<Vector3>(m_Vertices);
            m_Normals = new List<Vector3>(m_Normals);
            m_Colors = new List<Color>(m_Colors);
            var uvs = NewUVs();
            for (int i = 0; i < uvs.Length; i++) uvs[i].AddRange(m_UVs[i]);
            m_UVs = uvs;
            m_SubMeshes = m_SubMeshes.ConvertAll(s => s.Copy());
            m_Owner = null;
        }

        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Count;

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMesh());
            }
        }

        public Vector3[] vertices { get => m_Vertices.ToArray(); set => SetVertices(value); }
        public Vector3[] normals { get => m_Normals.ToArray(); set => SetNormals(value); }
        public Color[] colors { get => m_Colors.ToArray(); set => SetColors(value); }
        public Vector2[] uv { get => m_UVs[0].ToArray(); set => SetUVs(0, value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (SubMesh s in m_SubMeshes) if (s.topology == MeshTopology.Triangles) all.AddRange(s.indices);
                return all.ToArray();
            }
            set
            {
                if (!IndicesFit(value, 0, value?.Length ?? 0, 0)) return;
                subMeshCount = 1;
                m_SubMeshes[0] = new SubMesh { indices = (int[])value.Clone(), topology = MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        public void SetVertices(Vector3[] inVertices) => SetVertices(inVertices, 0, inVertices?.Length ?? 0);
        public void SetVertices(Vector3[] inVertices, int start, int length) { m_Vertices.Clear(); if (inVertices != null) m_Vertices.AddRange(new ArraySegment<Vector3>(inVertices, start, length)); }
        public void SetVertices(List<Vector3> inVertices) { m_Vertices.Clear(); if (inVertices != null) m_Vertices.AddRange(inVertices); }
        public void SetVertices(List<Vector3> inVertices, int start, int length) { m_Vertices.Clear(); m_Vertices.AddRange(inVertices.GetRange(start, length)); }
        public void SetVertices<T>(NativeArray<T> inVertices) where T : struct => SetVertices(inVertices, 0, inVertices.Length);
        public void SetVertices<T>(NativeArray<T> inVertices, int start, int length) where T : struct
        {
            m_Vertices.Clear();
            m_Vertices.AddRange(Reinterpret<T, Vector3>(inVertices, start, length));
        }

        public void SetNormals(Vector3[] inNormals) { m_Normals.Clear(); if (inNormals != null) m_Normals.AddRange(inNormals); }
        public void SetNormals(List<Vector3> inNormals) { m_Normals.Clear(); if (inNormals != null) m_Normals.AddRange(inNormals); }

        public void SetColors(Color[] inColors) => SetColors(inColors, 0, inColors?.Length ?? 0);
        public void SetColors(Color[] inColors, int start, int length) { m_Colors.Clear(); if (inColors != null) m_Colors.AddRange(new ArraySegment<Color>(inColors, start, length)); }
        public void SetColors(List<Color> inColors) { m_Colors.Clear(); if (inColors != null) m_Colors.AddRange(inColors); }

        public void SetUVs(int channel, Vector2[] uvs) => SetUVs(channel, uvs, 0, uvs?.Length ?? 0);
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) { m_UVs[channel].Clear(); if (uvs != null) m_UVs[channel].AddRange(new ArraySegment<Vector2>(uvs, start, length)); }
        public void SetUVs(int channel, List<Vector2> uvs) { m_UVs[channel].Clear(); if (uvs != null) m_UVs[channel].AddRange(uvs); }
        public void SetUVs<T>(int channel, NativeArray<T> uvs) where T : struct => SetUVs(channel, uvs, 0, uvs.Length);
        public void SetUVs<T>(int channel, NativeArray<T> uvs, int start, int length) where T : struct
        {
            m_UVs[channel].Clear();
            m_UVs[channel].AddRange(Reinterpret<T, Vector2>(uvs, start, length));
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles, 0, triangles?.Length ?? 0, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(indices, 0, indices?.Length ?? 0, topology, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (!IndicesFit(indices, indicesStart, indicesLength, baseVertex)) return;
            var part = new int[indicesLength];
            for (int i = 0; i < indicesLength; i++) part[i] = indices[indicesStart + i] + baseVertex;
            m_SubMeshes[submesh] = new SubMesh { indices = part, topology = topology };
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])m_SubMeshes[submesh].indices.Clone();
        public int[] GetTriangles(int submesh) => m_SubMeshes[submesh].topology == MeshTopology.Triangles ? GetIndices(submesh) : Array.Empty<int>();
        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;

        // As in the engine, indices that point past the vertices are refused with an error.
        bool IndicesFit(int[] indices, int start, int length, int baseVertex)
        {
            if (indices == null) return true;
            for (int i = start; i < start + length; i++)
            {
                int v = indices[i] + baseVertex;
                if (v < 0 || v >= m_Vertices.Count)
                {
                    Debug.LogError("Mesh.SetIndices/triangles: some indices are referencing out of bounds vertices. IndexCount: "
                        + length + ", VertexCount: " + m_Vertices.Count);
                    return false;
                }
            }
            return true;
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here; in Unity true keeps the mesh's vertex attribute layout
        /// and false resets it to the default layout, while this stub clears the same lists either
        /// way.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices.Clear(); m_Normals.Clear(); m_Colors.Clear();
            foreach (var u in m_UVs) u.Clear();
            foreach (SubMesh s in m_SubMeshes) s.indices = Array.Empty<int>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Count == 0) { bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Count];
            foreach (SubMesh s in m_SubMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < s.indices.Length; i += 3)
                {
                    int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals.Clear();
            m_Normals.AddRange(n);
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where it marks the mesh for frequent updates so the
        /// engine uses dynamic buffers for it.
        /// </summary>
        public void MarkDynamic() { }

        static TTo[] Reinterpret<TFrom, TTo>(NativeArray<TFrom> src, int start, int length) where TFrom : struct where TTo : struct
        {
            Span<TFrom> span = src.AsSpan().Slice(start, length);
            if (Marshal.SizeOf<TFrom>() != Marshal.SizeOf<TTo>())
                throw new ArgumentException("Type passed to the mesh has a different size from " + typeof(TTo).Name);
            return MemoryMarshal.Cast<TFrom, TTo>(span).ToArray();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // As in the engine, reading mesh makes (once) a copy that belongs to this filter, or a new mesh if none is set.
        public Mesh mesh
        {
            get
            {
                Mesh m = sharedMesh;
                if (m is null || !m) sharedMesh = new Mesh { m_Owner = this };
                else if (!ReferenceEquals(m.m_Owner, this))
                {
                    var copy = Object.Instantiate(m);
                    copy.name = m.name + " Instance";
                    copy.m_Owner = this;
                    sharedMesh = copy;
                }
                return sharedMesh;
            }
            set
            {
                sharedMesh = value;
                if (value is not null) value.m_Owner = this;
            }
        }
    }
}
