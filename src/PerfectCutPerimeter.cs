/*
 * Builds a flat ribbon that follows the rim of the cap polygon in submesh 1 of a given mesh and
 * reaches inward toward the polygon's centre. Initialize attaches it with a MeshFilter and a
 * shadowless MeshRenderer. Build takes the second vertex of each triangle in that submesh as one
 * rim point, in triangle order. The component keeps the generated mesh and destroys it in
 * OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace HopSlash
{
    public sealed class PerfectCutPerimeter : MonoBehaviour
    {
        /// <summary>
        /// Inward width of the ribbon in mesh units.
        /// </summary>
        public const float Width = .168f;
        Mesh mesh;
        public void Initialize(Mesh half, Material material)
        {
            mesh = Build(half);
            MeshFilter filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        public static Mesh Build(Mesh half)
        {
            int[] triangles = half.GetTriangles(1);
            Vector3[] vertices = half.vertices;
            int count = triangles.Length / 3;
            Mesh result = new Mesh { name = "Perfect inward cap ribbon" };
            // Fewer than three rim points yield an empty mesh.
            if (count < 3) return result;
            Vector3[] rim = new Vector3[count];
            Vector3 center = Vector3.zero;
            for (int i = 0; i < count; i++) { rim[i] = vertices[triangles[i * 3 + 1]]; center += rim[i]; }
            center /= count;
            // The facing of the normal depends on the winding of the first two rim points.
            Vector3 normal = Vector3.Cross(rim[0] - center, rim[1] - center).normalized;
            List<Vector3> outVertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> outTriangles = new List<int>();
            // Runs to count inclusive, so the first rim point is emitted again with u = 1 to close
            // the loop.
            for (int step = 0; step <= count; step++)
            {
                int i = step % count;
                Vector3 point = rim[i];
                Vector3 previous = Vector3.Cross(normal, (point - rim[(i + count - 1) % count]).normalized).normalized;
                Vector3 next = Vector3.Cross(normal, (rim[(i + 1) % count] - point).normalized).normalized;
                // Both edge perpendiculars are flipped if needed so they point toward the centre.
                if (Vector3.Dot(previous, center - point) < 0) previous = -previous;
                if (Vector3.Dot(next, center - point) < 0) next = -next;
                Vector3 miter = (previous + next).normalized;
                // Dividing by the dot keeps the band Width wide along each edge; at a right-angle
                // corner the dot is about .707, giving about .238. The .25 floor limits this to 4
                // × Width, and the next line caps it at 45% of the distance to the centre.
                float length = Width / Mathf.Max(.25f, Vector3.Dot(miter, previous));
                length = Mathf.Min(length, Vector3.Distance(center, point) * .45f);
                // Lifted .0008 along the normal so the ribbon sits just above the cap surface.
                outVertices.Add(point + normal * .0008f);
                outVertices.Add(point + miter * length + normal * .0008f);
                uvs.Add(new Vector2(step / (float)count, 0));
                uvs.Add(new Vector2(step / (float)count, 1));
                if (step < count)
                {
                    int vertex = step * 2;
                    outTriangles.AddRange(new[] { vertex, vertex + 1, vertex + 2, vertex + 2, vertex + 1, vertex + 3 });
                }
            }
            result.SetVertices(outVertices);
            result.SetUVs(0, uvs);
            result.SetTriangles(outTriangles, 0);
            result.RecalculateBounds();
            return result;
        }
        void OnDestroy() { if (mesh) Object.Destroy(mesh); }
    }
}
