// Stand-in for Unity's built-in primitive meshes (not the real engine): built in code with Unity's sizes (unit cube, unit-diameter sphere,
// cylinder of height 2, unit quad) for GameObject.CreatePrimitive.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        public static Mesh Get(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh mesh) && mesh) return mesh;
            mesh = Build(type);
            mesh.name = type.ToString();
            mesh.hideFlags = HideFlags.DontSave;
            s_Meshes[type] = mesh;
            return mesh;
        }

        static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            // A quad from origin spanning right and up; front faces are clockwise seen from the side its normal points to.
            void Quad(Vector3 origin, Vector3 right, Vector3 up)
            {
                int b = v.Count;
                Vector3 normal = Vector3.Cross(up, right).normalized;
                v.Add(origin); v.Add(origin + right); v.Add(origin + up); v.Add(origin + right + up);
                for (int i = 0; i < 4; i++) n.Add(normal);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1));
                t.Add(b); t.Add(b + 2); t.Add(b + 1); t.Add(b + 2); t.Add(b + 3); t.Add(b + 1);
            }
            switch (type)
            {
                case PrimitiveType.Quad:
                    Quad(new Vector3(-.5f, -.5f, 0), Vector3.right, Vector3.up);
                    break;
                case PrimitiveType.Cube:
                    Quad(new Vector3(-.5f, -.5f, -.5f), Vector3.right, Vector3.up);        // -z
                    Quad(new Vector3(.5f, -.5f, .5f), Vector3.left, Vector3.up);           // +z
                    Quad(new Vector3(-.5f, -.5f, .5f), Vector3.back, Vector3.up);          // -x
                    Quad(new Vector3(.5f, -.5f, -.5f), Vector3.forward, Vector3.up);       // +x
                    Quad(new Vector3(-.5f, .5f, -.5f), Vector3.right, Vector3.forward);    // +y
                    Quad(new Vector3(-.5f, -.5f, .5f), Vector3.right, Vector3.back);       // -y
                    break;
                case PrimitiveType.Sphere:
                {
                    const int rings = 16, segments = 24;
                    for (int r = 0; r <= rings; r++)
                    {
                        float phi = Mathf.PI * r / rings;
                        for (int s = 0; s <= segments; s++)
                        {
                            float theta = 2 * Mathf.PI * s / segments;
                            var dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                            v.Add(dir * .5f); n.Add(dir);
                            uv.Add(new Vector2((float)s / segments, 1f - (float)r / rings));
                        }
                    }
                    for (int r = 0; r < rings; r++)
                        for (int s = 0; s < segments; s++)
                        {
                            int a = r * (segments + 1) + s, b = a + segments + 1;
                            t.Add(a); t.Add(a + 1); t.Add(b); t.Add(b); t.Add(a + 1); t.Add(b + 1);
                        }
                    break;
                }
                case PrimitiveType.Cylinder:
                {
                    const int segments = 24;
                    for (int s = 0; s <= segments; s++)
                    {
                        float theta = 2 * Mathf.PI * s / segments;
                        var dir = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta));
                        v.Add(dir * .5f + Vector3.down); n.Add(dir); uv.Add(new Vector2((float)s / segments, 0));
                        v.Add(dir * .5f + Vector3.up); n.Add(dir); uv.Add(new Vector2((float)s / segments, 1));
                    }
                    for (int s = 0; s < segments; s++)
                    {
                        int a = s * 2;
                        t.Add(a); t.Add(a + 1); t.Add(a + 2); t.Add(a + 2); t.Add(a + 1); t.Add(a + 3);
                    }
                    foreach (float y in new[] { 1f, -1f })
                    {
                        int centre = v.Count;
                        v.Add(new Vector3(0, y, 0)); n.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(.5f, .5f));
                        for (int s = 0; s <= segments; s++)
                        {
                            float theta = 2 * Mathf.PI * s / segments;
                            v.Add(new Vector3(Mathf.Cos(theta) * .5f, y, Mathf.Sin(theta) * .5f)); n.Add(new Vector3(0, y, 0));
                            uv.Add(new Vector2(Mathf.Cos(theta) * .5f + .5f, Mathf.Sin(theta) * .5f + .5f));
                        }
                        for (int s = 0; s < segments; s++)
                        {
                            if (y > 0) { t.Add(centre); t.Add(centre + s + 2); t.Add(centre + s + 1); }
                            else { t.Add(centre); t.Add(centre + s + 1); t.Add(centre + s + 2); }
                        }
                    }
                    break;
                }
            }
            var mesh = new Mesh();
            // Only positions, normals, one UV set and triangles are filled in. Unity's built-in
            // primitive meshes also carry tangents, so a normal-mapped shader finds no tangents on
            // these meshes.
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            return mesh;
        }
    }
}
