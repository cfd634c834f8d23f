/*
 * Builds a closed rounded cube from three kinds of patch: six flat face quads inset by the
 * rounding radius, twelve quarter-cylinder strips along the edges, and eight curved triangular
 * corner patches. Every patch feeds two local helpers. One appends a vertex and its normal in
 * lockstep. The other emits a triangle and fixes its winding from those normals. The filled lists
 * are then copied into a Unity Mesh whose bounds are recalculated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HopSlash
{
    // A compact cube with rounded edges and corners. It is deterministic, fully
    // indexed and has consistent outward winding in every direction.
    public static class RoundedNoteMesh
    {
        public static Mesh Create()
        {
            List<Vector3> positions = new(600), normals = new(600);
            List<int> indices = new(2148);
            // Returns the index the new vertex will have, so positions and normals always stay the
            // same length and index-aligned, as SetVertices and SetNormals expect.
            int Vertex(Vector3 position, Vector3 normal) { int index = positions.Count; positions.Add(position); normals.Add(normal); return index; }
            void Triangle(int a, int b, int c)
            {
                // Swaps the last two corners when the geometric normal points against the sum of
                // the three vertex normals, so callers may pass corners in any order and every
                // triangle still faces the same way relative to its normals.
                if (Vector3.Dot(Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]),
                        normals[a] + normals[b] + normals[c]) < 0f) (b, c) = (c, b);
                indices.Add(a); indices.Add(b); indices.Add(c);
            }
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            // inner + radius = 0.5, so the flat faces end exactly where the rounded edges begin
            // and the cube spans -0.5 to 0.5 on every axis.
            const float inner = 0.37f, radius = 0.13f;
            const int segments = 8;
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    // u and v are the other two axes in cyclic order scaled to the inset, giving
                    // each face a 0.74-wide quad at distance 0.5 from the centre.
                    Vector3 direction = axes[axis] * sign, u = axes[(axis + 1) % 3] * inner, v = axes[(axis + 2) % 3] * inner;
                    Vector3 center = direction * 0.5f;
                    int a = Vertex(center - u - v, direction), b = Vertex(center + u - v, direction),
                        c = Vertex(center + u + v, direction), d = Vertex(center - u + v, direction);
                    Triangle(a, b, c); Triangle(a, c, d);
                }
            for (int axis = 0; axis < 3; axis++)
                for (int i = -1; i <= 1; i += 2)
                    for (int j = -1; j <= 1; j += 2)
                    {
                        // Each edge runs along axis at one of four (i, j) sign pairs; its core
                        // line sits at inner on both other axes and spans ±inner along axis.
                        Vector3 u = axes[(axis + 1) % 3] * i, v = axes[(axis + 2) % 3] * j;
                        Vector3 center = (u + v) * inner, track = axes[axis] * inner;
                        int first = positions.Count;
                        for (int step = 0; step <= segments; step++)
                        {
                            // The normal sweeps from u at step 0 to v at step 8; at step 0 the
                            // vertex sits at 0.5 along u and 0.37 along v, exactly on the face
                            // quad's border.
                            Vector3 normal = (u * (segments - step) / (float)segments + v * step / (float)segments).normalized;
                            Vertex(center + normal * radius - track, normal);
                            Vertex(center + normal * radius + track, normal);
                            if (step > 0)
                            {
                                // Each step adds a pair at first + 2·step; the two triangles join
                                // it to the previous pair, giving 8 quads per edge.
                                int first0 = first + step * 2, first1 = first0 - 2;
                                Triangle(first1, first0, first0 + 1);
                                Triangle(first1, first0 + 1, first1 + 1);
                            }
                        }
                    }
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 offset = new Vector3(sx, sy, sz) * inner;
                        int[,] grid = new int[segments + 1, segments + 1];
                        // The triangular grid with a + b ≤ 8 holds 45 vertices per corner; normal
                        // weights are a, b and 8 − a − b, so a = b = 0 points purely along z.
                        for (int a = 0; a <= segments; a++)
                            for (int b = 0; b <= segments - a; b++)
                            {
                                Vector3 normal = new Vector3(sx * a, sy * b, sz * (segments - a - b)).normalized;
                                grid[a, b] = Vertex(offset + normal * radius, normal);
                            }
                        for (int a = 0; a < segments; a++)
                            for (int b = 0; b < segments - a; b++)
                            {
                                Triangle(grid[a, b], grid[a + 1, b], grid[a, b + 1]);
                                // The second triangle needs grid[a + 1, b + 1], which exists only
                                // when b < segments − a − 1; this gives 36 + 28 = 64 triangles per
                                // corner.
                                if (b < segments - a - 1) Triangle(grid[a + 1, b], grid[a + 1, b + 1], grid[a, b + 1]);
                            }
                    }
            Mesh mesh = new() { name = "Smooth rounded crystal" };
            // Totals are 24 + 216 + 360 = 600 vertices and 36 + 576 + 1536 = 2148 indices,
            // matching the list capacities.
            mesh.SetVertices(positions); mesh.SetNormals(normals); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
