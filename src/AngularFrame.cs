/*
 * Builds a square frame mesh centred on the origin: a band between half-widths inside and outside,
 * depth thick along z. Each side adds four quads (front and back faces, outer and inner walls),
 * giving 16 quads, 64 vertices and 96 indices; no vertex is shared between quads, so recalculated
 * normals give flat, hard-edged faces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HopSlash
{
    public static class AngularFrame
    {
        public static Mesh Ring(float outside, float inside, float depth)
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();

            // r is a half-width; i % 4 picks bottom-left, bottom-right, top-right, top-left, so i
            // + 1 = 4 wraps back to corner 0.
            static Vector3 Corner(int i, float r, float z)
            {
                // A square frame has sharp mitred corners; bevelled tray geometry
                // would read as a rounded consumer bezel.
                return (i % 4) switch
                {
                    0 => new Vector3(-r, -r, z),
                    1 => new Vector3(r, -r, z),
                    2 => new Vector3(r, r, z),
                    _ => new Vector3(-r, r, z)
                };
            }

            // Splits the points into triangles (a, b, c) and (a, c, d), so corner order sets which
            // way the quad faces.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int start = vertices.Count;
                vertices.AddRange(new[] { a, b, c, d });
                indices.AddRange(new[]
                {
                    start, start + 1, start + 2,
                    start, start + 2, start + 3
                });
            }

            float z0 = -depth * 0.5f, z1 = depth * 0.5f;
            for (int i = 0; i < 4; i++)
            {
                int next = i + 1;
                Quad(Corner(i, outside, z0), Corner(i, inside, z0),
                    Corner(next, inside, z0), Corner(next, outside, z0));
                // The back face lists its corners in the opposite order from the front face, so
                // the two face away from each other.
                Quad(Corner(i, outside, z1), Corner(next, outside, z1),
                    Corner(next, inside, z1), Corner(i, inside, z1));
                Quad(Corner(i, outside, z0), Corner(next, outside, z0),
                    Corner(next, outside, z1), Corner(i, outside, z1));
                Quad(Corner(i, inside, z0), Corner(i, inside, z1),
                    Corner(next, inside, z1), Corner(next, inside, z0));
            }

            var mesh = new Mesh { name = "Sharp mitred square frame" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
