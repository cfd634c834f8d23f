/*
 * Builds a copy of a single-submesh mesh with authored triangles removed. Each part matches one
 * source mesh by reference. The mesh's current geometry hash must equal the part's stored hash,
 * and the removal offsets must pass validation; any mismatch returns null instead of a copy.
 * GeometryHash produces the digest compared against each stored value.
 */
using System;
using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// Authored triangle submask. The asset records the exact source
    /// geometry hash, so imported mesh topology changes cannot silently reuse stale triangle indices.
    /// </summary>
    public sealed class SkyRuinsTriangleMasks : ScriptableObject
    {
        [Serializable]
        public sealed class Part
        {
            public Mesh source;
            public string geometryHash;
            public int[] removedTriangleOffsets;
            public int removedTriangles;
        }

        public Part[] parts = Array.Empty<Part>();

        public Mesh CreateOptimizedCopy(Mesh source)
        {
            foreach (var part in parts)
            {
                // Only the first matching part with removals is used, because every path after
                // this check returns.
                if (part.source != source || part.removedTriangles <= 0) continue;
                if (source.subMeshCount != 1 || GeometryHash(source) != part.geometryHash) return null;
                int[] triangles = source.GetTriangles(0);
                int[] removed = part.removedTriangleOffsets;
                if (removed == null || removed.Length != part.removedTriangles) return null;
                int previousMask = -1;
                foreach (int maskOffset in removed)
                {
                    // Offsets must strictly increase, be multiples of 3, and name a triangle that
                    // lies fully inside the index buffer. Sorted order lets the single-cursor pass
                    // below skip each one. For example, offsets {0, 6} over 12 indices keep the
                    // triangles at 3 and 9, which leaves 6 indices.
                    if (maskOffset <= previousMask || maskOffset % 3 != 0 || maskOffset < 0 || maskOffset + 2 >= triangles.Length) return null;
                    previousMask = maskOffset;
                }
                // The size is exact because validation makes each offset a distinct triangle.
                int[] optimised = new int[triangles.Length - removed.Length * 3];
                int target = 0, maskCursor = 0;
                for (int source0 = 0; source0 < triangles.Length; source0 += 3)
                {
                    if (maskCursor < removed.Length && removed[maskCursor] == source0) { maskCursor++; continue; }
                    optimised[target++] = triangles[source0];
                    optimised[target++] = triangles[source0 + 1];
                    optimised[target++] = triangles[source0 + 2];
                }
                // The edited triangles go onto a copy, so the source mesh asset is left unchanged.
                Mesh copy = Instantiate(source);
                copy.name = source.name + " (authored triangle exclusions)";
                copy.SetTriangles(optimised, subMesh: 0, calculateBounds: false);
                return copy;
            }
            return null;
        }

        /// <summary>FNV-1a over every vertex and submesh triangle, including nonfinite source floats exactly.</summary>
        public static string GeometryHash(Mesh mesh)
        {
            ulong hash = 14695981039346656037UL;
            // Each int is folded in as its 32-bit pattern: xor, then multiply by the FNV prime.
            void Add(int value) => hash = (hash ^ unchecked((uint)value)) * 1099511628211UL;
            Add(mesh.vertexCount);
            Add(mesh.subMeshCount);
            foreach (Vector3 v in mesh.vertices)
            {
                // Raw float bits are hashed rather than values, so +0 and -0, or NaNs with
                // different payloads, give different hashes.
                Add(BitConverter.SingleToInt32Bits(v.x));
                Add(BitConverter.SingleToInt32Bits(v.y));
                Add(BitConverter.SingleToInt32Bits(v.z));
            }
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
                foreach (int index in mesh.GetTriangles(subMesh)) Add(index);
            return hash.ToString("x16");
        }
    }
}
