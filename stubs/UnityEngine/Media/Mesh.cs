// Stand-in for Unity's Mesh, MeshFilter and MeshRenderer (not the real engine): vertex, index and submesh data kept as arrays, with real bounds, normals and combining.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector4 lightmapScaleOffset { get; set; }
        public Vector4 realtimeLightmapScaleOffset { get; set; }
    }

    public sealed class Mesh : Object
    {
        sealed class SubMesh
        {
            public int[] indices = Array.Empty<int>();
            public MeshTopology topology = MeshTopology.Triangles;
            public int baseVertex;
        }

        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Color[] m_Colors = Array.Empty<Color>();
        readonly Vector4[][] m_UVs = new Vector4[8][];
        readonly int[] m_UVDimension = new int[8];
        List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };
        Bounds m_Bounds;

        public Mesh() { m_Name = ""; }

        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMesh());
            }
        }

        // ---- vertex attributes ----
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => SetVertexArray(value ?? Array.Empty<Vector3>());
        }
        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = CheckAttribute(value, "normals");
        }
        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set => m_Tangents = CheckAttribute(value, "tangents");
        }
        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = CheckAttribute(value, "colors");
        }
        public Color32[] colors32
        {
            get { var c = new Color32[m_Colors.Length]; for (int i = 0; i < c.Length; i++) c[i] = m_Colors[i]; return c; }
            set
            {
                if (value == null) { m_Colors = Array.Empty<Color>(); return; }
                var c = new Color[value.Length]; for (int i = 0; i < c.Length; i++) c[i] = value[i];
                m_Colors = CheckAttribute(c, "colors");
            }
        }
        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV2(2, value); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV2(3, value); }

        T[] CheckAttribute<T>(T[] value, string what)
        {
            if (value == null) return Array.Empty<T>();
            if (value.Length != 0 && value.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return Array.Empty<T>();
            }
            return (T[])value.Clone();
        }

        void SetVertexArray(Vector3[] value)
        {
            bool sizeChanged = value.Length != m_Vertices.Length;
            m_Vertices = (Vector3[])value.Clone();
            if (sizeChanged)
            {
                // Attributes of another size no longer describe these vertices.
                if (m_Normals.Length != m_Vertices.Length) m_Normals = Array.Empty<Vector3>();
                if (m_Tangents.Length != m_Vertices.Length) m_Tangents = Array.Empty<Vector4>();
                if (m_Colors.Length != m_Vertices.Length) m_Colors = Array.Empty<Color>();
                for (int i = 0; i < 8; i++) if (m_UVs[i] != null && m_UVs[i].Length != m_Vertices.Length) m_UVs[i] = null;
            }
            if (m_SubMeshes.Count == 1 && m_SubMeshes[0].indices.Length == 0) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertexArray(inVertices?.ToArray() ?? Array.Empty<Vector3>());
        public void SetVertices(Vector3[] inVertices) => SetVertexArray(inVertices ?? Array.Empty<Vector3>());
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = CheckAttribute(inNormals?.ToArray(), "normals");
        public void SetNormals(Vector3[] inNormals) => m_Normals = CheckAttribute(inNormals, "normals");
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = CheckAttribute(inTangents?.ToArray(), "tangents");
        public void SetTangents(Vector4[] inTangents) => m_Tangents = CheckAttribute(inTangents, "tangents");
        public void SetColors(List<Color> inColors) => m_Colors = CheckAttribute(inColors?.ToArray(), "colors");
        public void SetColors(Color[] inColors) => m_Colors = CheckAttribute(inColors, "colors");
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void GetColors(List<Color> colors) { colors.Clear(); colors.AddRange(m_Colors); }

        // ---- UVs: up to 8 channels of 2 to 4 components ----
        void SetUV(int channel, Vector4[] values, int dimension)
        {
            if (channel < 0 || channel > 7) throw new ArgumentException("The uv index is invalid. Must be in the range 0 to 7.");
            if (values == null || values.Length == 0) { m_UVs[channel] = null; return; }
            if (values.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh.uv" + (channel == 0 ? "" : (channel + 1).ToString()) + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            m_UVs[channel] = values;
            m_UVDimension[channel] = dimension;
        }
        Vector2[] GetUV2(int channel)
        {
            Vector4[] src = m_UVs[channel];
            if (src == null) return Array.Empty<Vector2>();
            var r = new Vector2[src.Length]; for (int i = 0; i < r.Length; i++) r[i] = src[i]; return r;
        }
        void SetUV2(int channel, Vector2[] values)
        {
            if (values == null) { m_UVs[channel] = null; return; }
            var v = new Vector4[values.Length]; for (int i = 0; i < v.Length; i++) v[i] = values[i];
            SetUV(channel, v, 2);
        }

        public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => SetUV2(channel, uvs);
        public void SetUVs(int channel, List<Vector3> uvs)
        {
            if (uvs == null) { SetUV(channel, null, 3); return; }
            var v = new Vector4[uvs.Count]; for (int i = 0; i < v.Length; i++) v[i] = uvs[i]; SetUV(channel, v, 3);
        }
        public void SetUVs(int channel, Vector3[] uvs) => SetUVs(channel, uvs == null ? null : new List<Vector3>(uvs));
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV(channel, uvs?.ToArray(), 4);
        public void SetUVs(int channel, Vector4[] uvs) => SetUV(channel, (Vector4[])uvs?.Clone(), 4);
        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear(); Vector4[] src = m_UVs[channel];
            if (src != null) foreach (Vector4 v in src) uvs.Add(v);
        }
        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear(); Vector4[] src = m_UVs[channel];
            if (src != null) foreach (Vector4 v in src) uvs.Add(v);
        }
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear(); Vector4[] src = m_UVs[channel];
            if (src != null) uvs.AddRange(src);
        }

        // ---- indices ----
        SubMesh Sub(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return m_SubMeshes[submesh];
        }

        /// <summary>All triangle indices of every triangle submesh, in submesh order.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (SubMesh s in m_SubMeshes)
                    if (s.topology == MeshTopology.Triangles) foreach (int i in s.indices) all.Add(i + s.baseVertex);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<SubMesh> { new SubMesh() };
                SetIndexArray(value ?? Array.Empty<int>(), MeshTopology.Triangles, 0, true, 0);
            }
        }

        void SetIndexArray(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            SubMesh s = Sub(submesh);
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            foreach (int i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            s.indices = (int[])indices.Clone();
            s.topology = topology;
            s.baseVertex = baseVertex;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(int[] triangles, int subMesh) => SetTriangles(triangles, subMesh, true, 0);
        public void SetTriangles(int[] triangles, int subMesh, bool calculateBounds) => SetTriangles(triangles, subMesh, calculateBounds, 0);
        public void SetTriangles(int[] triangles, int subMesh, bool calculateBounds, int baseVertex) =>
            SetIndexArray(triangles ?? Array.Empty<int>(), MeshTopology.Triangles, subMesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int subMesh) => SetTriangles(triangles?.ToArray(), subMesh, true, 0);
        public void SetTriangles(List<int> triangles, int subMesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), subMesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int subMesh, bool calculateBounds, int baseVertex) => SetTriangles(triangles?.ToArray(), subMesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex) =>
            SetIndexArray(indices ?? Array.Empty<int>(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);
        public int[] GetTriangles(int submesh, bool applyBaseVertex)
        {
            SubMesh s = Sub(submesh);
            if (s.topology != MeshTopology.Triangles) return Array.Empty<int>();
            return Offset(s, applyBaseVertex);
        }
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public int[] GetIndices(int submesh) => GetIndices(submesh, true);
        public int[] GetIndices(int submesh, bool applyBaseVertex) => Offset(Sub(submesh), applyBaseVertex);
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(GetIndices(submesh)); }
        public uint GetIndexCount(int submesh) => (uint)Sub(submesh).indices.Length;
        public uint GetIndexStart(int submesh)
        {
            Sub(submesh);
            uint start = 0;
            for (int i = 0; i < submesh; i++) start += (uint)m_SubMeshes[i].indices.Length;
            return start;
        }
        public uint GetBaseVertex(int submesh) => (uint)Sub(submesh).baseVertex;
        public MeshTopology GetTopology(int submesh) => Sub(submesh).topology;

        static int[] Offset(SubMesh s, bool applyBaseVertex)
        {
            var r = (int[])s.indices.Clone();
            if (applyBaseVertex && s.baseVertex != 0) for (int i = 0; i < r.Length; i++) r[i] += s.baseVertex;
            return r;
        }

        // ---- derived data ----
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * .5f, max - min);
        }

        /// <summary>Smooth normals per vertex: the sum of the area-weighted normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (SubMesh s in m_SubMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                for (int t = 0; t + 2 < s.indices.Length; t += 3)
                {
                    int a = s.indices[t] + s.baseVertex, b = s.indices[t + 1] + s.baseVertex, c = s.indices[t + 2] + s.baseVertex;
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Tangents from the first UV channel (per-triangle UV derivatives, averaged per vertex, w = handedness).</summary>
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var tan = new Vector3[count]; var bit = new Vector3[count];
            Vector4[] uv = m_UVs[0];
            if (uv == null || m_Normals.Length != count) { m_Tangents = new Vector4[count]; return; }
            foreach (SubMesh s in m_SubMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                for (int t = 0; t + 2 < s.indices.Length; t += 3)
                {
                    int a = s.indices[t] + s.baseVertex, b = s.indices[t + 1] + s.baseVertex, c = s.indices[t + 2] + s.baseVertex;
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    float s1 = uv[b].x - uv[a].x, s2 = uv[c].x - uv[a].x, t1 = uv[b].y - uv[a].y, t2 = uv[c].y - uv[a].y;
                    float d = s1 * t2 - s2 * t1;
                    float r = Math.Abs(d) < 1e-12f ? 0f : 1f / d;
                    Vector3 sdir = (e1 * t2 - e2 * t1) * r, tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = m_Normals[i];
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, tan[i]), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>(); m_Colors = Array.Empty<Color>();
            for (int i = 0; i < 8; i++) m_UVs[i] = null;
            m_SubMeshes = new List<SubMesh> { new SubMesh() };
            m_Bounds = default;
        }

        public void MarkDynamic() { }
        public void MarkModified() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        /// <summary>Reordering indices for the GPU's vertex cache changes nothing a script can observe here.</summary>
        public void OptimizeIndexBuffers() { }
        public void Optimize() { }
        public void OptimizeReorderVertexBuffer() { }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);

        /// <summary>Appends each instance's submesh (transformed by its matrix when useMatrices) into this mesh: one submesh in all
        /// when mergeSubMeshes, else one submesh per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            if (combine == null) throw new ArgumentNullException(nameof(combine));
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var tangents = new List<Vector4>(); var colors = new List<Color>();
            var uvs = new List<Vector4>[8];
            var dims = new int[8];
            bool anyNormals = false, anyTangents = false, anyColors = false;
            var anyUV = new bool[8];
            foreach (CombineInstance ci in combine)
                if (ci.mesh)
                {
                    anyNormals |= ci.mesh.m_Normals.Length > 0; anyTangents |= ci.mesh.m_Tangents.Length > 0; anyColors |= ci.mesh.m_Colors.Length > 0;
                    for (int c = 0; c < 8; c++) if (ci.mesh.m_UVs[c] != null) { anyUV[c] = true; dims[c] = Math.Max(dims[c], ci.mesh.m_UVDimension[c]); }
                }
            for (int c = 0; c < 8; c++) if (anyUV[c]) uvs[c] = new List<Vector4>();
            var parts = new List<SubMesh>();
            var merged = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (!m) continue;
                if (ci.subMeshIndex < 0 || ci.subMeshIndex >= m.subMeshCount) { Debug.LogError("Submesh index " + ci.subMeshIndex + " is invalid for mesh " + m.name); continue; }
                int start = vertices.Count;
                Matrix4x4 matrix = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 normalMatrix = matrix.inverse.transpose;
                for (int i = 0; i < m.m_Vertices.Length; i++)
                {
                    vertices.Add(matrix.MultiplyPoint3x4(m.m_Vertices[i]));
                    if (anyNormals) normals.Add(m.m_Normals.Length > 0 ? normalMatrix.MultiplyVector(m.m_Normals[i]).normalized : Vector3.zero);
                    if (anyTangents)
                    {
                        if (m.m_Tangents.Length > 0)
                        {
                            Vector3 t = matrix.MultiplyVector(m.m_Tangents[i]).normalized;
                            tangents.Add(new Vector4(t.x, t.y, t.z, m.m_Tangents[i].w));
                        }
                        else tangents.Add(Vector4.zero);
                    }
                    if (anyColors) colors.Add(m.m_Colors.Length > 0 ? m.m_Colors[i] : Color.white);
                    for (int c = 0; c < 8; c++) if (anyUV[c]) uvs[c].Add(m.m_UVs[c] != null ? m.m_UVs[c][i] : Vector4.zero);
                }
                SubMesh src = m.m_SubMeshes[ci.subMeshIndex];
                var indices = new int[src.indices.Length];
                for (int i = 0; i < indices.Length; i++) indices[i] = src.indices[i] + src.baseVertex + start;
                if (mergeSubMeshes) merged.AddRange(indices);
                else parts.Add(new SubMesh { indices = indices, topology = src.topology });
            }
            Clear();
            m_Vertices = vertices.ToArray();
            if (anyNormals) m_Normals = normals.ToArray();
            if (anyTangents) m_Tangents = tangents.ToArray();
            if (anyColors) m_Colors = colors.ToArray();
            for (int c = 0; c < 8; c++) if (anyUV[c]) { m_UVs[c] = uvs[c].ToArray(); m_UVDimension[c] = dims[c]; }
            if (vertices.Count > 65535) indexFormat = IndexFormat.UInt32;
            m_SubMeshes = mergeSubMeshes ? new List<SubMesh> { new SubMesh { indices = merged.ToArray() } } : parts.Count > 0 ? parts : new List<SubMesh> { new SubMesh() };
            RecalculateBounds();
        }

        internal override Object CloneObject()
        {
            var copy = new Mesh
            {
                m_Vertices = (Vector3[])m_Vertices.Clone(), m_Normals = (Vector3[])m_Normals.Clone(), m_Tangents = (Vector4[])m_Tangents.Clone(),
                m_Colors = (Color[])m_Colors.Clone(), m_Bounds = m_Bounds, indexFormat = indexFormat, hideFlags = hideFlags
            };
            for (int c = 0; c < 8; c++) { copy.m_UVs[c] = (Vector4[])m_UVs[c]?.Clone(); copy.m_UVDimension[c] = m_UVDimension[c]; }
            copy.m_SubMeshes = new List<SubMesh>();
            foreach (SubMesh s in m_SubMeshes) copy.m_SubMeshes.Add(new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology, baseVertex = s.baseVertex });
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        /// <summary>The filter's own copy of its mesh, made on first access (as in Unity).</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh && !m_Owned)
                {
                    m_Mesh = Instantiate(m_Mesh);
                    m_Mesh.name = m_Mesh.name.Replace("(Clone)", " Instance");
                    m_Owned = true;
                }
                else if (!m_Mesh) { m_Mesh = new Mesh(); m_Owned = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }
        bool m_Owned;
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }

        internal override Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter && filter.sharedMesh ? filter.sharedMesh.bounds : default;
        }
    }
}
