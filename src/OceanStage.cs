/*
 * Builds and animates an ocean scene: one large water mesh, 176 floating lanterns made from
 * combined cube meshes, and eight point lights. Initialize must run first; it creates the GPU
 * spectrum, the materials, the meshes and the objects, and it records each lantern's rest
 * position. Each Tick advances a shared clock and a travel distance, drives the spectrum, and
 * pushes time, travel and flash values to global shader properties. It then wraps every lantern
 * along z relative to travel, bobs and tilts it, and hands the lights to nearby lanterns.
 * OnDestroy disposes the spectrum and frees the materials and meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GpuOcean = HopSlash.OceanSpectrum;

namespace HopSlash
{
    /// <summary>
    /// Builds the ocean surface and the drifting lanterns, and animates them.
    /// </summary>
    public sealed class OceanStage : MonoBehaviour
    {
        /// <summary>
        /// `lanterns` and `rests` are filled in step, so index i in one list always matches index i
        /// in the other.
        /// </summary>
        private readonly List<Transform> lanterns = new();
        private readonly List<Light> lights = new();
        private readonly List<Vector3> rests = new();
        private Mesh waterMesh;
        private Mesh woodMesh;
        private Mesh paperMesh;
        private Material water;
        private Material paper;
        private Material wood;
        private float clock;
        private GpuOcean spectrum;

        public GpuOcean Spectrum => spectrum;
        public float Travel { get; private set; }

        public void Initialize()
        {
            spectrum = new GpuOcean();
            water = new Material(Resources.Load<Shader>("OceanWater"));
            paper = new Material(Resources.Load<Shader>("LanternPaper"));
            wood = new Material(Resources.Load<Shader>("ArchitectureLit"));
            wood.SetColor("_BaseColor", new Color(0.105f, 0.058f, 0.025f));
            wood.SetFloat("_Smoothness", 0.36f); wood.SetFloat("_Metallic", 0.12f);

            // Mostly cubic vertex spacing: dense near the stern, sparse to the horizon.
            var vertices = new Vector3[341 * 341];
            // There are 341² = 116,281 vertices, which is more than 16-bit indices can reach, so
            // the mesh uses UInt32 indices.
            var indices = new int[340 * 340 * 6];
            for (int z = 0; z <= 340; z++)
            for (int x = 0; x <= 340; x++)
            {
                // x is spaced by signed square, not cube: x=255 gives nx=0.5 and a position of
                // 0.25·760 = 190, while z=170 gives nz=0.5 and a position of −50 + 0.125·1390 =
                // 123.75.
                float nx = x / 340f * 2f - 1f;
                float nz = z / 340f;
                vertices[z * 341 + x] = new Vector3(
                    Mathf.Sign(nx) * nx * nx * 760f, -3.15f, -50f + nz * nz * nz * 1390f);
            }
            int o = 0;
            for (int z = 0; z < 340; z++) for (int x = 0; x < 340; x++)
            {
                // `i` is a vertex and `j` is the vertex one row further in z, so each cell becomes
                // two triangles that share the i+1/j edge.
                int i = z * 341 + x, j = i + 341;
                indices[o++] = i; indices[o++] = j; indices[o++] = i + 1;
                indices[o++] = i + 1; indices[o++] = j; indices[o++] = j + 1;
            }
            waterMesh = new Mesh
            {
                name = "Ocean surface with rolling wave geometry",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = vertices, triangles = indices,
            };
            waterMesh.RecalculateNormals(); waterMesh.RecalculateBounds();
            // The generated mesh is flat, so its bounds have no height. The bounds are replaced
            // with a box of fixed height 6, slightly wider than the 1520×1390 grid, so that
            // culling doesn't rely on the flat extent.
            waterMesh.bounds = new Bounds(waterMesh.bounds.center, new Vector3(1530f, 6f, 1400f));
            var ocean = MeshObject("Bioluminescent ocean", waterMesh, this.water, transform);
            // Layer 4 is Unity's built-in Water layer.
            ocean.layer = 4;
            ocean.GetComponent<Renderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;

            var parts = new List<CombineInstance>();
            var templateObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The primitive's shared mesh is Unity's built-in cube asset, so the template object
            // can be destroyed while the mesh is still combined below.
            Mesh cubeMesh = templateObject.GetComponent<MeshFilter>().sharedMesh;
            void Timber(Vector3 at, Vector3 size) => parts.Add(new CombineInstance
            {
                mesh = cubeMesh,
                transform = Matrix4x4.TRS(at, Quaternion.identity, size)
            });
            Destroy(templateObject);
            // The frame is one base plate, four corner posts, and eight rails: two heights × two
            // sides × two directions.
            Timber(new Vector3(0f, .035f, 0f), new Vector3(.88f, .09f, .88f));
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
                Timber(new Vector3(x * .32f, .43f, z * .32f), new Vector3(.045f, .79f, .045f));
            foreach (float at in new float[] { .105f, .800f })
            foreach (int c in new[] { -1, 1 })
            {
                Timber(new Vector3(0f, at, c * .32f), new Vector3(.68f, .045f, .045f));
                Timber(new Vector3(c * .32f, at, 0f), new Vector3(.045f, .045f, .68f));
            }
            woodMesh = new Mesh { name = "Floating lantern cedar frame" };
            woodMesh.CombineMeshes(parts.ToArray());
            parts.Clear();
            // An inset translucent volume survives grazing, downstream, and
            // inside-out views; the four proud cedar lattice faces still cap it.
            Timber(new Vector3(0f, .440f, 0f), new Vector3(.602f, .660f, .602f));
            paperMesh = new Mesh { name = "Translucent washi panels" };
            paperMesh.CombineMeshes(parts.ToArray());

            // A fixed seed gives the same lantern layout on every run.
            var rng = new System.Random(310219);
            for (int n = 0; n < 176; n++)
            {
                float z = 1f + (float)rng.NextDouble() * 255f;
                // The spread in x widens with distance: the half-width is 18 + 0.58z, for example
                // ±76 at z = 100.
                float x = ((float)rng.NextDouble() * 2f - 1f) * (18f + z * .58f);
                // Lanterns within 3.8 of the centre line and closer than z = 34 are pushed out to
                // ±4.8, which keeps a clear lane near the start.
                if (Mathf.Abs(x) < 3.8f && z < 34f) x = Mathf.Sign(x) * 4.8f;
                Transform t = new GameObject("Floating lantern " + n).transform;
                t.SetParent(transform);
                t.position = new Vector3(x, -3.12f, z);
                t.rotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
                float scale = .8f + (float)rng.NextDouble() * .75f;
                t.localScale = Vector3.one * scale;
                MeshObject("Cedar lattice", woodMesh, wood, t);
                MeshObject("Warm paper light", paperMesh, paper, t);
                lanterns.Add(t); rests.Add(t.position);
            }
            for (int n = 0; n < 8; n++)
            {
                Light light = new GameObject("Lantern reflected bounce").AddComponent<Light>();
                light.transform.SetParent(transform);
                light.type = LightType.Point;
                light.color = new Color(1f, .39f, .095f);
                light.intensity = 5f; light.range = 9f;
                lights.Add(light);
            }
        }

        private static GameObject MeshObject(string name, Mesh mesh, Material material,
            Transform parent)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<Renderer>().sharedMaterial = material;
            return go;
        }

        public void Tick(float dt, float flash, GameSettings settings, float speed)
        {
            clock += dt; Travel += dt * speed;
            spectrum?.Tick(clock);
            Shader.SetGlobalFloat("_OceanTime", clock);
            Shader.SetGlobalFloat("_OceanTravel", Travel);
            // The environment setting is capped at 2 before it scales the flash.
            Shader.SetGlobalFloat("_OceanFlash", flash * Mathf.Min(settings.environment, 2f));
            int active = 0;
            for (int i = 0; i < lanterns.Count; i++)
            {
                Vector3 p = rests[i];
                // Positions wrap into [−12, 276) as travel grows. For example, a rest z of 10 with
                // Travel 30 gives Repeat(−8, 288) = 280, minus 12 = 268, so a passed lantern
                // reappears far ahead.
                p.z = Mathf.Repeat(p.z + 12f - Travel, 288f) - 12f;
                float absolute = p.z + Travel;
                // The bob adds two sine waves of amplitude 0.12 and 0.065, so y stays within 0.185
                // of the rest height.
                p.y += Mathf.Sin((p.x * .28f + absolute * .96f) * .34f - clock * .92f) * .12f +
                       Mathf.Sin((p.x * -.48f + absolute * .88f) * .63f - clock * 1.25f + 1.7f) * .065f;
                lanterns[i].position = p;
                Vector3 e = lanterns[i].eulerAngles;
                // This keeps the lantern's random yaw and adds a sway of up to 2.1° and 2.5°,
                // offset by index so that lanterns don't move in step.
                lanterns[i].rotation = Quaternion.Euler(Mathf.Sin(clock + i) * 2.1f, e.y,
                    Mathf.Cos(clock * .75f + i) * 2.5f);
                // Lights go to the first lanterns, in list order, that fall inside the near window
                // of z < 40 and |x| < 16; once all eight are used, later lanterns get none.
                if (active < lights.Count && p.z < 40f && Mathf.Abs(p.x) < 16f)
                {
                    lights[active].transform.position = p + Vector3.up * .6f;
                    lights[active].intensity = 4.5f + Mathf.Sin(clock * 3f + i) * .4f;
                    active++;
                }
            }
        }

        private void OnDestroy()
        {
            // Disposing also sets `_OceanSpectral` to 0. The null checks cover the case where
            // Initialize never ran.
            spectrum?.Dispose();
            foreach (var material in new[] { water, paper, wood })
                if (material) Destroy(material);
            foreach (var mesh in new[] { waterMesh, woodMesh, paperMesh })
                if (mesh) Destroy(mesh);
        }
    }
}
