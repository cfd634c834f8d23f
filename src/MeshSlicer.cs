/*
 * Cuts a mesh along a plane into two new meshes, one for each side. Each piece holds the clipped
 * surface in submesh 0 and a cap over the cut in submesh 1. Slice clips each triangle against the
 * plane and fan-triangulates what remains. It also gathers the points lying on the plane into a
 * ring, which is sorted by angle and fanned from its mean point. AddTriangle gives every output
 * triangle three fresh vertices, so no vertex is shared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HopSlash
{
    public static class MeshSlicer
    {
        /// <summary>
        /// Index 0 holds the part on the plane's positive side and index 1 the part on its negative
        /// side.
        /// </summary>
        public static Mesh[] Slice(Mesh source, Plane plane)
        {
            var vertices = source.vertices;
            var triangles = source.triangles;
            var normals = source.normals;
            var pieces = new Mesh[2];
            for (int side = 0; side < 2; side++)
            {
                var outVertices = new List<Vector3>();
                var outNormals = new List<Vector3>();
                var outside = new List<int>();
                var capTriangles = new List<int>();
                var ring = new List<Vector3>();
                // Negating every distance on pass 1 lets the same code keep the negative half. A
                // vertex is kept when its signed distance is at least -0.00001.
                float inside = side == 0 ? 1f : -1f;
                for (int t = 0; t < triangles.Length; t += 3)
                {
                    var polygon = new List<SurfaceVertex>(4);
                    Vector3 triangleNormal = Vector3.Cross(
                        vertices[triangles[t + 1]] - vertices[triangles[t]],
                        vertices[triangles[t + 2]] - vertices[triangles[t]]).normalized;
                    for (int e = 0; e < 3; e++)
                    {
                        int a = triangles[t + e], b = triangles[t + (e + 1) % 3];
                        var pa = vertices[a]; var pb = vertices[b];
                        // Source normals are used only when there is one per vertex; otherwise
                        // both ends take the flat face normal.
                        var na = normals.Length == vertices.Length ? normals[a] : triangleNormal;
                        var nb = normals.Length == vertices.Length ? normals[b] : triangleNormal;
                        float da = plane.GetDistanceToPoint(pa) * inside;
                        float db = plane.GetDistanceToPoint(pb) * inside;
                        // Walking the three edges adds each kept start vertex and then any
                        // crossing, which gives the clipped polygon in order. That is 3 points
                        // when one or three vertices are kept, 4 when two are kept and none when
                        // no vertex is kept.
                        if (da >= -0.00001f) polygon.Add(new SurfaceVertex(pa, na));
                        // A vertex lying on the plane is itself a point of the cap outline.
                        if (Mathf.Abs(da) <= 0.00001f && !ring.Exists(p => (p - pa).sqrMagnitude < 0.000001f)) ring.Add(pa);
                        if ((da > 0f && db < 0f) || (da < 0f && db > 0f))
                        {
                            // This is the fraction from pa to the zero crossing: da = 2 and db =
                            // -1 give 2/3. The normal is blended with the same fraction and
                            // renormalized.
                            float amount = da / (da - db);
                            var cut = Vector3.LerpUnclamped(pa, pb, amount);
                            polygon.Add(new SurfaceVertex(cut,
                                Vector3.LerpUnclamped(na, nb, amount).normalized));
                            // A point within 0.001 of an existing ring point is skipped, so a cut
                            // on an edge shared by two triangles enters the ring once.
                            if (!ring.Exists(p => (p - cut).sqrMagnitude < 0.000001f)) ring.Add(cut);
                        }
                    }
                    for (int i = 1; i + 1 < polygon.Count; i++)
                        AddTriangle(outVertices, outNormals, outside, polygon[0], polygon[i], polygon[i + 1]);
                }
                // Fewer than three points enclose no area, so the cap submesh stays empty.
                if (ring.Count >= 3)
                {
                    Vector3 center = Vector3.zero;
                    foreach (var p in ring) center += p;
                    center /= ring.Count;
                    // The cap faces the removed half. Vector3.right replaces Vector3.up when
                    // outward is nearly vertical, which keeps the cross product away from zero.
                    // Tangent and bitangent then span the cut plane.
                    Vector3 outward = -plane.normal * inside;
                    Vector3 tangent = Vector3.Cross(outward,
                        Mathf.Abs(outward.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                    Vector3 bitangent = Vector3.Cross(outward, tangent);
                    // Ordering by angle about the center makes consecutive ring points plus the
                    // center form a fan, and the modulo below closes it.
                    ring.Sort((a, b) => Mathf.Atan2(Vector3.Dot(a - center, bitangent), Vector3.Dot(a - center, tangent))
                        .CompareTo(Mathf.Atan2(Vector3.Dot(b - center, bitangent), Vector3.Dot(b - center, tangent))));
                    for (int i = 0; i < ring.Count; i++)
                        AddTriangle(outVertices, outNormals, capTriangles,
                            new SurfaceVertex(center, outward),
                            new SurfaceVertex(ring[i], outward),
                            new SurfaceVertex(ring[(i + 1) % ring.Count], outward));
                }
                pieces[side] = new Mesh { name = "Saber-plane slice" };
                if (outVertices.Count > 65535) pieces[side].indexFormat = IndexFormat.UInt32;
                pieces[side].SetVertices(outVertices);
                pieces[side].SetNormals(outNormals);
                // Separate submeshes let a renderer give the cut face its own material.
                pieces[side].subMeshCount = 2;
                pieces[side].SetTriangles(outside, 0);
                pieces[side].SetTriangles(capTriangles, 1);
                pieces[side].RecalculateBounds();
            }
            return pieces;
        }

        private readonly struct SurfaceVertex
        {
            public readonly Vector3 position;
            public readonly Vector3 normal;
            public SurfaceVertex(Vector3 position, Vector3 normal)
            {
                this.position = position;
                this.normal = normal;
            }
        }

        private static void AddTriangle(List<Vector3> v, List<Vector3> n, List<int> t,
            SurfaceVertex a, SurfaceVertex b, SurfaceVertex c)
        {
            // Triangles with an area below about 5e-8 are dropped, such as the slivers left when a
            // cut point falls on or beside a kept vertex.
            if (Vector3.Cross(b.position - a.position, c.position - a.position).sqrMagnitude < 0.00000000000001f)
                return;
            int start = v.Count;
            v.Add(a.position); v.Add(b.position); v.Add(c.position);
            n.Add(a.normal); n.Add(b.normal); n.Add(c.normal);
            t.Add(start); t.Add(start + 1); t.Add(start + 2);
        }
    }
}
