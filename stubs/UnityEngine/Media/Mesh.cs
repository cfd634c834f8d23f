// Stand-in for Unity's Mesh, MeshFilter and MeshRenderer (not the real engine): vertex, index and submesh data kept as arrays, with real bounds, normals and combining.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds mesh data as plain arrays: vertex positions, per-vertex attributes, up to eight UV
    /// channels and one triangle index array per submesh, with bounds and normals computed on the
    /// CPU. Attribute setters take only arrays matching the vertex count, and assigning vertices
    /// drops attributes of another length, so vertices go in before normals, colours, UVs and
    /// triangles. CombineMeshes gathers the instances' submeshes into fresh arrays, offsetting
    /// indices by each mesh's vertex start. MeshRenderer takes its local bounds from the
    /// MeshFilter's sharedMesh.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Color32[] m_Colors = Array.Empty<Color32>();
        readonly Vector4[][] m_UVs = new Vector4[8][];
        List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() }; // triangle indices of each submesh
        Bounds m_Bounds;

        public Mesh() { m_Name = ""; }

        /// <summary>
        /// Always true in this stub, unlike Unity, which gives false once a mesh has been uploaded
        /// and marked no longer readable.
        /// </summary>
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
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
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
        /// <summary>
        /// Read-only in this stub, unlike Unity, where tangents also has a setter; here tangents
        /// can only be assigned through SetTangents.
        /// </summary>
        public Vector4[] tangents => (Vector4[])m_Tangents.Clone();
        public Color32[] colors32
        {
            get => (Color32[])m_Colors.Clone();
            set => m_Colors = CheckAttribute(value, "colors");
        }

        T[] CheckAttribute<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            if (value.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return Array.Empty<T>();
            }
            return (T[])value.Clone();
        }

        void SetVertexArray(Vector3[] value)
        {
            m_Vertices = (Vector3[])value.Clone();
            // Attributes of another size no longer describe these vertices.
            if (m_Normals.Length != m_Vertices.Length) m_Normals = Array.Empty<Vector3>();
            if (m_Tangents.Length != m_Vertices.Length) m_Tangents = Array.Empty<Vector4>();
            if (m_Colors.Length != m_Vertices.Length) m_Colors = Array.Empty<Color32>();
            for (int i = 0; i < 8; i++) if (m_UVs[i] != null && m_UVs[i].Length != m_Vertices.Length) m_UVs[i] = null;
            if (m_SubMeshes.TrueForAll(s => s.Length == 0)) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertexArray(inVertices?.ToArray() ?? Array.Empty<Vector3>());
        public void SetNormals(List<Vector3> inNormals) => m_Normals = CheckAttribute(inNormals?.ToArray(), "normals");
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = CheckAttribute(inTangents?.ToArray(), "tangents");
        public void SetColors(List<Color32> inColors) => m_Colors = CheckAttribute(inColors?.ToArray(), "colors");

        // ---- UVs: up to 8 channels ----
        void SetUV(int channel, Vector4[] values)
        {
            if (channel < 0 || channel > 7) throw new ArgumentException("The uv index is invalid. Must be in the range 0 to 7.");
            m_UVs[channel] = CheckAttribute(values, "uv" + (channel == 0 ? "" : (channel + 1).ToString()));
            if (m_UVs[channel].Length == 0) m_UVs[channel] = null;
        }
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs?.ConvertAll(v => (Vector4)v).ToArray());
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV(channel, uvs?.ToArray());
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (m_UVs[channel] != null) uvs.AddRange(m_UVs[channel]);
        }

        // ---- indices ----
        int[] Sub(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return m_SubMeshes[submesh];
        }

        /// <summary>The triangle indices of every submesh, in submesh order; setting them makes one submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { Array.Empty<int>() };
                SetTriangles(value, 0, true);
            }
        }

        public void SetTriangles(List<int> triangles, int subMesh) => SetTriangles(triangles?.ToArray(), subMesh, true);
        public void SetTriangles(int[] triangles, int subMesh, bool calculateBounds = true)
        {
            Sub(subMesh);
            triangles = triangles ?? Array.Empty<int>();
            if (triangles.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + triangles.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            m_SubMeshes[subMesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])Sub(submesh).Clone();
        public uint GetIndexCount(int submesh) => (uint)Sub(submesh).Length;
        /// <summary>
        /// Always Triangles in this stub, after checking the index, unlike Unity, which reports the
        /// topology each submesh was given.
        /// </summary>
        public MeshTopology GetTopology(int submesh) { Sub(submesh); return MeshTopology.Triangles; }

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
            foreach (int[] s in m_SubMeshes)
                for (int t = 0; t + 2 < s.Length; t += 3)
                {
                    int a = s[t], b = s[t + 1], c = s[t + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>(); m_Colors = Array.Empty<Color32>();
            for (int i = 0; i < 8; i++) m_UVs[i] = null;
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            m_Bounds = default;
        }

        /// <summary>Reordering indices for the GPU's vertex cache changes nothing a script can observe here.</summary>
        public void OptimizeIndexBuffers() { }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);

        /// <summary>Appends each instance's submesh (transformed by its matrix when useMatrices) into this mesh: one submesh in all
        /// when mergeSubMeshes, else one submesh per instance. Attributes missing from some meshes are filled with zeros (white colours).</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            // hasLightmapData is never read in this stub, unlike Unity, which uses it to transform
            // the combined meshes' lightmap UVs.
            if (combine == null) throw new ArgumentNullException(nameof(combine));
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var tangents = new List<Vector4>(); var colors = new List<Color32>();
            var uvs = new List<Vector4>[8];
            bool anyNormals = false, anyTangents = false, anyColors = false;
            foreach (CombineInstance ci in combine)
                if (ci.mesh)
                {
                    anyNormals |= ci.mesh.m_Normals.Length > 0; anyTangents |= ci.mesh.m_Tangents.Length > 0; anyColors |= ci.mesh.m_Colors.Length > 0;
                    for (int c = 0; c < 8; c++) if (ci.mesh.m_UVs[c] != null && uvs[c] == null) uvs[c] = new List<Vector4>();
                }
            var parts = new List<int[]>();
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
                        Vector4 t = m.m_Tangents.Length > 0 ? m.m_Tangents[i] : Vector4.zero;
                        Vector3 d = matrix.MultiplyVector(t).normalized;
                        tangents.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (anyColors) colors.Add(m.m_Colors.Length > 0 ? m.m_Colors[i] : new Color32(255, 255, 255, 255));
                    for (int c = 0; c < 8; c++) uvs[c]?.Add(m.m_UVs[c] != null ? m.m_UVs[c][i] : Vector4.zero);
                }
                int[] src = m.m_SubMeshes[ci.subMeshIndex];
                var indices = new int[src.Length];
                for (int i = 0; i < indices.Length; i++) indices[i] = src[i] + start;
                if (mergeSubMeshes) merged.AddRange(indices);
                else parts.Add(indices);
            }
            Clear();
            m_Vertices = vertices.ToArray();
            if (anyNormals) m_Normals = normals.ToArray();
            if (anyTangents) m_Tangents = tangents.ToArray();
            if (anyColors) m_Colors = colors.ToArray();
            for (int c = 0; c < 8; c++) m_UVs[c] = uvs[c]?.ToArray();
            if (vertices.Count > 65535) indexFormat = IndexFormat.UInt32;
            m_SubMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : parts.Count > 0 ? parts : new List<int[]> { Array.Empty<int>() };
            RecalculateBounds();
        }

        internal override Object CloneObject()
        {
            var copy = new Mesh
            {
                m_Vertices = (Vector3[])m_Vertices.Clone(), m_Normals = (Vector3[])m_Normals.Clone(), m_Tangents = (Vector4[])m_Tangents.Clone(),
                m_Colors = (Color32[])m_Colors.Clone(), m_Bounds = m_Bounds, indexFormat = indexFormat, hideFlags = hideFlags,
                m_SubMeshes = m_SubMeshes.ConvertAll(s => (int[])s.Clone())
            };
            for (int c = 0; c < 8; c++) copy.m_UVs[c] = (Vector4[])m_UVs[c]?.Clone();
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter && filter.sharedMesh ? filter.sharedMesh.bounds : default;
        }
    }
}
