/*
 * Audits the SKY RUINS stage at runtime in isolated game storage: when started with the
 * verification flag it waits for the bundled demo to load, switches to stage 2, and writes
 * PASS/FAIL lines, captured log errors and a JSON metrics object after every check. Start advances
 * Run by hand so that an exception becomes a failed check, then restores the saved settings and
 * quits with an exit code outside the editor. Run first audits the source prefabs. It then audits
 * the pooled chunks before and after a long simulated flight, runs the cloud A/B renders, the
 * day-night sweep and the screenshots, and ends by comparing snapshotted save files byte for byte.
 * Geometry checks cast rays against actual mesh triangles, using vertex and index copies cached
 * per check in a Dictionary keyed by Mesh. Several stage members are reached by reflection with
 * names given as strings, and the probes that move chunks or change materials, camera settings or
 * the day phase put them back in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace HopSlash
{
    public sealed partial class SkyRuinsVerification : MonoBehaviour
    {
        /// <summary>
        /// Binding flags used by Property, Invoke and the public fields read in
        /// CheckSupportedBridgeLengths; static and non-public members are not found with them.
        /// </summary>
        const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
        /// <summary>
        /// One entry per Capture call. luminance is the mean Rec. 709 luma (weights 0.2126, 0.7152
        /// and 0.0722 on 0–255 bytes, scaled to 0–1) of every 337th pixel, phase is the stage's
        /// DayPhase at that moment, and ambient is RenderSettings.ambientSkyColor.
        /// </summary>
        [Serializable] private sealed class CaptureMetric
        {
            public string name;
            public int width;
            public int height;
            public float luminance;
            public float phase;
            public Color ambient;
        }
        /// <summary>
        /// Serialized whole by JsonUtility into sky-ruins-metrics.json on each Check, so its public
        /// fields form that file's schema. Fields prefixed initial and recycled hold the same
        /// measurement taken before and after the simulated flight in Run; the failure lists gather
        /// labelled per-object reasons from both passes.
        /// </summary>
        [Serializable] private sealed class Metrics
        {
            public string version;
            /// <summary>
            /// Run ticks the stage in 60-second steps until this total is reached, so 6000 gives
            /// 100 Tick calls; the value itself is written to the JSON alongside the results.
            /// </summary>
            public float simulatedSeconds = 6000f;
            public int chunks;
            public int transforms;
            public int renderers;
            public int uniqueMeshes;
            public int uniqueVertices;
            public int enabledRenderers;
            public int cameraFrustumRenderers;
            public long uniqueTriangles;
            public long instanceTriangles;
            public long cameraFrustumTriangles;
            public int towerSlots;
            public int activeTowers;
            public int activeBridges;
            public float smallestTowerHeight;
            public float largestTowerHeight;
            public float lowestBridgePier;
            public int bridgeHeightBands;
            public int cameraFrustumBridges;
            public float lowestBridgeDeck;
            public float highestBridgeDeck;
            public float highestBridgePier;
            public int initialBridgeContacts;
            public int recycledBridgeContacts;
            public List<string> bridgeContactFailures = new List<string>();
            public int bridgeBaySlots;
            public int initialActiveBridgeBays;
            public int recycledActiveBridgeBays;
            public float initialMinimumBayPitch;
            public float initialMaximumBayPitch;
            public float recycledMinimumBayPitch;
            public float recycledMaximumBayPitch;
            public float initialMaximumBayJoinGap;
            public float recycledMaximumBayJoinGap;
            public float initialMinimumBeddingHeight;
            public float initialMaximumBeddingHeight;
            public float recycledMinimumBeddingHeight;
            public float recycledMaximumBeddingHeight;
            public int initialBeddingRays;
            public int recycledBeddingRays;
            public List<string> bridgeBayFailures = new List<string>();
            public int landingSlots;
            public int initialStructuralLandings;
            public int recycledStructuralLandings;
            public List<string> landingContactFailures = new List<string>();
            public float recycledLowestBridgeDeck;
            public float recycledHighestBridgeDeck;
            public int recycledBridgeHeightBands;
            public float initialMinimumBridgeRoadAngle;
            public float recycledMinimumBridgeRoadAngle;
            public int initialTransverseBridges;
            public int recycledTransverseBridges;
            public float initialLowestReinsertFog;
            public float recycledLowestReinsertFog;
            public float initialNearestReinsertBounds;
            public float recycledNearestReinsertBounds;
            public float travelBefore;
            public float travelAfter;
            public float allocatedDeltaMiB;
            public int gameplayFrameSamples;
            public float gameplayMeanFrameMs;
            public float gameplayP95FrameMs;
            public float gameplayWorstFrameMs;
            public int cloudBackgroundPixels;
            public int cloudChangedBackgroundPixels;
            public float cloudBackgroundMeanDifference;
            public float dawnTwilightSeconds;
            public float duskTwilightSeconds;
            public float maximumDayFrameChange;
            public float maximumTwilightFrameChange;
            public float maximumKeyPowerFrameChange;
            public float maximumAmbientFrameChange;
            public float maximumShadowFrameChange;
            /// <summary>
            /// Filled by Capture; a full run adds three entries: initial, recycled and the final
            /// one with UI.
            /// </summary>
            public List<CaptureMetric> captures = new List<CaptureMetric>();
            public List<QualityMetric> cloudQualities = new List<QualityMetric>();
            public List<CloudNoteMetric> cloudNoteDepth = new List<CloudNoteMetric>();
            public List<CloudSurfaceMetric> cloudSurface = new List<CloudSurfaceMetric>();
        }
        [Serializable] private sealed class QualityMetric
        {
            public int quality;
            public int rayStepBudget;
            public int frames;
            public float meanFrameMs;
            public float p95FrameMs;
        }
        /// <summary>
        /// One entry per probe note in CheckCloudNoteDepth. interiorPixels counts the eroded
        /// silhouette pixels compared; the differences are absolute 0–255 channel deltas between
        /// the cloud-on and cloud-off renders, and the mean is NaN when no interior pixel survived
        /// erosion.
        /// </summary>
        [Serializable] private sealed class CloudNoteMetric
        {
            public string name;
            public Vector3 position;
            public int interiorPixels;
            public int maximumChannelDifference;
            public float meanChannelDifference;
        }
        /// <summary>
        /// One entry per lighting and quality pair in CheckCloudSurfaceMist, six in a full run (day
        /// and night at qualities 0 to 2). lowerSide covers the lower half outside the middle 20%
        /// of columns, upperMiddle covers pixels above 60% of the height within the central 25% of
        /// columns, and contactMist is the material value used for the mist-on render.
        /// </summary>
        [Serializable] private sealed class CloudSurfaceMetric
        {
            public string lighting;
            public int quality, width, height;
            public int lowerSidePixels;
            public int changedLowerSidePixels;
            public int upperMiddlePixels;
            public int maximumUpperMiddleDifference;
            public float lowerSideMeanDifference;
            public float contactMist;
        }
        /// <summary>
        /// Copied vertex array and per-submesh triangle indices of one mesh, built by
        /// ContactGeometry. Submeshes with another topology hold empty arrays, so the ray loops
        /// skip them without testing topology again.
        /// </summary>
        private sealed class ContactMesh
        {
            public Vector3[] vertices;
            public int[][] indices;
        }
        /// <summary>
        /// checks keeps every PASS/FAIL line in call order, plus one SCOPE line; errors keeps
        /// messages captured by Log. Check rewrites both to the report on every call, with the
        /// checks first.
        /// </summary>
        private readonly List<string> checks = new();
        private readonly List<string> errors = new();
        private readonly Metrics metrics = new();
        /// <summary>
        /// Maps each absolute path to the bytes read before any test, or to null when the file did
        /// not exist, so CheckFiles can tell a file that stayed absent from one that was created.
        /// </summary>
        private readonly Dictionary<string, byte[]> originalFiles = new();
        private HopSlashApp app;
        /// <summary>
        /// Typed as MonoBehaviour and set in Run once stage 2 is selected. Property and Invoke look
        /// members up on its runtime type, so they cannot be used before it is set.
        /// </summary>
        private MonoBehaviour ruins;
        /// <summary>
        /// Both are set at the start of Start. While report is null, Check still records results
        /// but writes nothing to disk.
        /// </summary>
        private string folder, report;
        /// <summary>
        /// failed is sticky: Check and Log only ever set it, and it decides the final check and the
        /// process exit code. wasActive keeps VerificationRunner.Active so that Start can put it
        /// back.
        /// </summary>
        private bool failed, wasActive;
        /// <summary>
        /// Settings captured as JSON by Run before it changes any setting. Start restores them only
        /// when this is non-null, so a run that timed out before that point leaves the settings
        /// alone.
        /// </summary>
        private string originalSettings;

        /// <summary>
        /// Runs once after the first scene loads. Without isolated storage or the
        /// --verify-sky-ruins argument nothing is created; otherwise the new component's Start
        /// coroutine drives the whole run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-sky-ruins")) return;
            new GameObject("Explicit isolated sky ruins verification").AddComponent<SkyRuinsVerification>();
        }

        void Check(bool ok, string message)
        {
            // A failed check marks the run failed for good; a later passing check cannot clear it.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + message);
            // Results recorded before Start has set the report path stay in memory and are written
            // by the next call after it.
            if (report == null) return;
            // The report and the metrics file are rewritten in full on each call, so an abrupt end
            // still leaves the latest state on disk. ERROR lines follow all PASS/FAIL lines,
            // whenever they were logged.
            File.WriteAllLines(report, checks.Concat(errors.Select(error => "ERROR " + error)));
            File.WriteAllText(Path.Combine(folder, "sky-ruins-metrics.json"),
                JsonUtility.ToJson(metrics, true));
        }
        /// <summary>
        /// Subscribed to Application.logMessageReceived for the duration of Start. Any error,
        /// exception or assert logged by any code fails the run even when every explicit check
        /// passes; warnings and plain logs are ignored.
        /// </summary>
        void Log(string message, string stack, LogType type)
        {
            if (type is not (LogType.Exception or LogType.Error or LogType.Assert)) return;
            errors.Add(message);
            failed = true;
        }
        /// <summary>
        /// Reads a public instance property of the stage by name and returns null when there is
        /// none. Callers that pass the result to Convert.ToSingle then get 0, while a Vector3 cast
        /// of null throws.
        /// </summary>
        object Property(string name) => ruins.GetType().GetProperty(name, PublicInstance)?.GetValue(ruins);
        /// <summary>
        /// Calls a public instance method of the stage by name. A missing method throws
        /// InvalidOperationException, which Start records as a verification exception that ends the
        /// run; an overloaded name makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        void Invoke(string name, params object[] arguments)
        {
            MethodInfo method = ruins.GetType().GetMethod(name, PublicInstance);
            if (method == null) throw new InvalidOperationException("SkyRuinsStage API missing: " + name);
            method.Invoke(ruins, arguments);
        }
        /// <summary>
        /// Returns the first transform under the stage, inactive ones included, whose name matches
        /// exactly, or null when none matches. With duplicate names, hierarchy order decides which
        /// one is returned.
        /// </summary>
        Transform Named(string value) => app.Stage.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == value);
        /// <summary>
        /// False both when nothing has that name and when the match is inactive in the hierarchy.
        /// </summary>
        bool ActiveNamed(string value) => Named(value)?.gameObject.activeInHierarchy == true;
        /// <summary>
        /// True if any active direct child of the stage named Slash node has an enabled renderer
        /// whose world bounds intersect the camera frustum. The AABB test is conservative, so a
        /// bounds box that grazes the frustum counts even when the mesh itself is off screen.
        /// </summary>
        bool VisibleNotes()
        {
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(app.Stage.Camera);
            for (int i = 0; i < app.Stage.transform.childCount; i++)
            {
                Transform child = app.Stage.transform.GetChild(i);
                if (child.name != "Slash node" || !child.gameObject.activeInHierarchy) continue;
                if (child.GetComponentsInChildren<Renderer>().Any(r =>
                        r.enabled && GeometryUtility.TestPlanesAABB(planes, r.bounds)))
                    return true;
            }
            return false;
        }
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        /// <summary>
        /// Counts triangles over triangle-topology submeshes only; line or point submeshes add
        /// nothing, and a null mesh gives 0. Example: submeshes with 36 and 6 indices give 12 + 2 =
        /// 14.
        /// </summary>
        static long Triangles(Mesh mesh)
        {
            if (!mesh) return 0;
            long total = 0;
            for (int i = 0; i < mesh.subMeshCount; i++)
                if (mesh.GetTopology(i) == MeshTopology.Triangles)
                    total += mesh.GetIndexCount(i) / 3;
            return total;
        }
        /// <summary>
        /// Union of the world bounds of enabled, active renderers that have a MeshFilter with a
        /// mesh, so line renderers and similar components are left out. When nothing qualifies the
        /// result is default(Bounds), centred at the origin with zero size.
        /// </summary>
        static Bounds GeometryBounds(Transform root)
        {
            bool found = false;
            Bounds bounds = default;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!r.GetComponent<MeshFilter>()?.sharedMesh) continue;
                // The first renderer seeds the box instead of being encapsulated into default,
                // which would drag the origin into every result.
                if (found)
                    bounds.Encapsulate(r.bounds);
                else
                {
                    bounds = r.bounds;
                    found = true;
                }
            }
            return bounds;
        }
        /// <summary>
        /// Flattens every readable mesh under a prefab into a triangle list in the prefab root's
        /// space, three consecutive points per triangle, and returns their bounds. Unreadable
        /// meshes are skipped silently, so a prefab with none yields an empty list and default
        /// bounds, which the callers' count checks reject.
        /// </summary>
        static void ResourceGeometry(GameObject resource, out Bounds bounds, out List<Vector3> triangleVertices, bool applyMasks = false)
        {
            bounds = default;
            triangleVertices = new List<Vector3>();
            bool initialized = false;
            foreach (MeshFilter filter in resource.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh source = filter.sharedMesh;
                if (!source || !source.isReadable) continue;
                // With applyMasks, SkyRuinsTriangleMasks may supply an optimized copy of each mesh
                // to measure instead; when it returns nothing, the source mesh is used.
                SkyRuinsTriangleMasks masks = applyMasks
                    ? Resources.Load<SkyRuinsTriangleMasks>("SkyRuins/TriangleMasks")
                    : null;
                Mesh optimized = masks ? masks.CreateOptimizedCopy(source) : null;
                if (optimized) source = optimized;
                // Maps filter-local points to world space and then into the root's local space, so
                // the results do not depend on the root's own position, rotation or scale.
                Matrix4x4 toResource = resource.transform.worldToLocalMatrix
                    * filter.transform.localToWorldMatrix;
                // Each vertex is transformed once; the triangles then index into this array.
                Vector3[] points = source.vertices.Select(toResource.MultiplyPoint3x4).ToArray();
                for (int sub = 0; sub < source.subMeshCount; sub++)
                {
                    if (source.GetTopology(sub) != MeshTopology.Triangles) continue;
                    foreach (int index in source.GetTriangles(sub))
                    {
                        Vector3 point = points[index];
                        triangleVertices.Add(point);
                        // Bounds grow only from vertices that triangles actually reference, so
                        // unused vertices do not widen them.
                        if (initialized) bounds.Encapsulate(point);
                        else { bounds = new Bounds(point, Vector3.zero); initialized = true; }
                    }
                }
                // The optimized copy is a new object created here, so it is destroyed after use;
                // the source mesh is not touched.
                if (optimized) UnityEngine.Object.Destroy(optimized);
            }
        }
        /// <summary>
        /// Möller–Trumbore ray test over a flat triangle list: returns true on the first triangle
        /// hit at a distance strictly between 0.0001 and maximum. Both faces count because the sign
        /// of the determinant is not tested. Distances are in multiples of direction, and every
        /// caller passes a unit axis. A trailing partial triangle is ignored through the i + 2
        /// bound.
        /// </summary>
        static bool RayHits(List<Vector3> triangles, Vector3 origin, Vector3 direction, float maximum)
        {
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                Vector3 a = triangles[i], edge1 = triangles[i + 1] - a, edge2 = triangles[i + 2] - a;
                Vector3 h = Vector3.Cross(direction, edge2);
                float determinant = Vector3.Dot(edge1, h);
                // A ray parallel to the triangle's plane (determinant near zero) cannot hit it, so
                // it is skipped before the division.
                if (Mathf.Abs(determinant) < 0.000001f) continue;
                float inverse = 1f / determinant;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, h) * inverse;
                // u and v are barycentric coordinates; outside [0,1], or with u + v above 1, the
                // plane hit lies outside the triangle.
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, edge1);
                float v = Vector3.Dot(direction, q) * inverse;
                if (v < 0f || u + v > 1f) continue;
                float distance = Vector3.Dot(edge2, q) * inverse;
                // The small lower bound keeps a triangle that contains the origin from counting as
                // a hit.
                if (distance > .0001f && distance < maximum) return true;
            }
            return false;
        }
        /// <summary>
        /// Same test as RayHits but returns the nearest hit. distance starts at maximum so farther
        /// hits are rejected, and it stays at maximum when nothing is hit.
        /// </summary>
        static bool ResourceRayDistance(List<Vector3> triangles, Vector3 origin, Vector3 direction,
            float maximum, out float distance)
        {
            bool found = false;
            distance = maximum;
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                Vector3 a = triangles[i], edge1 = triangles[i + 1] - a, edge2 = triangles[i + 2] - a;
                Vector3 h = Vector3.Cross(direction, edge2);
                float determinant = Vector3.Dot(edge1, h);
                if (Mathf.Abs(determinant) < .000001f) continue;
                float inverse = 1f / determinant;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, h) * inverse;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, edge1);
                float v = Vector3.Dot(direction, q) * inverse;
                if (v < 0f || u + v > 1f) continue;
                float hit = Vector3.Dot(edge2, q) * inverse;
                // A later triangle replaces the current one only when it is no farther, which
                // leaves the nearest accepted distance at the end.
                if (hit <= .0001f || hit > distance) continue;
                distance = hit;
                found = true;
            }
            return found;
        }
        /// <summary>
        /// Audits one tower prefab. Its bounds must show a 5–16 footprint in x and z, a base within
        /// 0.08 of y = 0 and a top within 0.7 of the style's expected height. Then three horizontal
        /// rays across the whole width must miss, miss and hit, in that order, at the style's probe
        /// points.
        /// </summary>
        void CheckGothicResource(GameObject resource, int style)
        {
            ResourceGeometry(resource, out Bounds bounds, out List<Vector3> triangles);
            // Any style other than 0 or 1 takes the last value in each of these ternaries.
            float expectedHeight = style == 0 ? 46.58f : style == 1 ? 45.68f : 72.18f;
            Check(triangles.Count > 0 && bounds.size.x > 5f && bounds.size.x < 16f
                  && bounds.size.z > 5f && bounds.size.z < 16f
                  && Mathf.Abs(bounds.min.y) < .08f && Mathf.Abs(bounds.max.y - expectedHeight) < .7f,
                resource.name + " Gothic module retains metre units, upright base origin and detailed spire bounds");
            float centre = style == 0 ? 6.1f : style == 1 ? 7.6f : 8.2f;
            float forward = style == 0 ? 1.2f : style == 1 ? 0f : 1.67f;
            float span = style == 0 ? 30.1f : style == 1 ? 26.1f : 40.2f;
            float halfSpan = style == 0 ? .8496f : style == 1 ? .384f : 1.272f;
            float lowerLancet = style == 0 ? 2.45f : style == 1 ? 1.05f : 3.65f;
            // Rays start 1 unit beyond the right face and run width + 2 to the left, ending 1 unit
            // past the left face. Example: x from -4 to 4 gives a start at x = 5 and a length of
            // 10, reaching x = -5.
            float right = bounds.max.x + 1f, lateral = bounds.size.x + 2f;
            // The first two probes pass only when no triangle lies along the ray; the third needs
            // masonry at the same height but a different depth, so an opening with nothing solid
            // beside it fails.
            bool sideOpen = !RayHits(triangles, new Vector3(right, centre, -forward),
                Vector3.left, lateral);
            bool skyOpening = !RayHits(triangles, new Vector3(right, span, -halfSpan),
                Vector3.left, lateral);
            bool belfryLancet = RayHits(triangles, new Vector3(right, span, -lowerLancet),
                Vector3.left, lateral);
            Check(sideOpen && skyOpening && belfryLancet, resource.name
                + " lower lancet and tracery belfry are genuine through-openings beside solid masonry");
        }
        /// <summary>
        /// Audits the bridge bay prefab: bounds width 4–4.6, depth 12 within 0.001, bottom at -105
        /// within 0.1 and top between 1.05 and 1.25. Rays against its triangles then probe the arch
        /// opening, the piers, the deck and the curved soffit.
        /// </summary>
        void CheckBridgeResource(GameObject resource)
        {
            ResourceGeometry(resource, out Bounds bounds, out List<Vector3> triangles);
            Check(triangles.Count > 0 && bounds.size.x > 4f && bounds.size.x < 4.6f
                  && Mathf.Abs(bounds.size.z - 12f) < .001f
                  && Mathf.Abs(bounds.min.y + 105f) < .1f && bounds.max.y > 1.05f
                  && bounds.max.y < 1.25f,
                "single twelve-metre bridge bay retains metre deck proportions and actual support vertices down to -105m");
            float right = bounds.max.x + 1f, lateral = bounds.size.x + 2f;
            bool arch = true;
            // At y = -4.5, five rays spread across the bay's depth must all pass straight through
            // from side to side.
            foreach (float z in new[] { -4f, -2.5f, 0f, 2.5f, 4f })
                arch &= !RayHits(triangles, new Vector3(right, -4.5f, bounds.center.z + z),
                    Vector3.left, lateral);
            bool solidPiers = true;
            // At y = -90, rays 5.5 either side of the centre must hit, so both pier halves reach
            // that depth.
            foreach (float z in new[] { -5.5f, 5.5f })
                solidPiers &= RayHits(triangles, new Vector3(right, -90f, bounds.center.z + z),
                    Vector3.left, lateral);
            // A downward ray from y = 1, 2 units long, at x = 0 in prefab space must hit a surface
            // between y = 1 and y = -1.
            bool deck = RayHits(triangles, new Vector3(0f, 1f, bounds.center.z), Vector3.down, 2f);
            Check(arch && solidPiers && deck,
                "bridge bay has a genuinely open ten-metre arch, two solid below-cloud pier halves and continuous stone deck");

            // Exercise the actual triangles rather than inferring the curve from transform data.
            bool curved = true;
            foreach (float z in new[] { -4f, -2.5f, 0f, 2.5f, 4f })
            {
                // Soffit height on a circle of radius 5 centred at y = -6.25. Example: z = 0 gives
                // -1.25, and z = ±4 gives -6.25 + 3 = -3.25.
                float expected = -6.25f + Mathf.Sqrt(5f * 5f - z * z);
                // Casting up from y = -10, the hit height is -10 + elevation. Example: an
                // elevation of 8.75 gives -1.25, which matches z = 0 within the 0.16 tolerance.
                curved &= ResourceRayDistance(triangles, new Vector3(0f, -10f, bounds.center.z + z),
                    Vector3.up, 10f, out float elevation)
                          && Mathf.Abs(-10f + elevation - expected) < .16f;
            }
            bool centreSoffit = true;
            // Just below the circle centre and beyond its radius (5.35 > 5) the rays must hit
            // stone, so the curve springs from solid pier faces.
            foreach (float z in new[] { -5.35f, 5.35f })
                centreSoffit &= RayHits(triangles, new Vector3(right, -6.3f, bounds.center.z + z),
                    Vector3.left, lateral);
            Check(curved && centreSoffit,
                "actual stone soffit follows a five-metre-radius half circle and springs onto solid pier capitals");
        }
        /// <summary>
        /// Audits the landing prefab with triangle masks applied. triangles.Count counts points, so
        /// more than 48 means more than 16 triangles.
        /// </summary>
        void CheckLandingResource(GameObject resource)
        {
            ResourceGeometry(resource, out Bounds bounds, out List<Vector3> triangles, true);
            Check(triangles.Count > 48 && bounds.size.x >= 5.5f && bounds.size.x <= 6.8f
                  && bounds.min.z <= -3.5f && bounds.min.z >= -4.8f
                  && bounds.max.z >= 1.5f && bounds.max.z <= 2.8f
                  && bounds.min.y >= -0.8f && bounds.min.y <= -0.6f && bounds.max.y < 6f,
                "receiving landing retains its broad six-metre platform and wall socket, without the removed lower corbels");
            // deck needs a surface between y = 0.2 and y = -0.08 below (0.1, -1.5); embedded needs
            // stone within 3.2 behind z = 3 at y = -0.35; openBelow needs nothing across the full
            // width at y = -5.
            bool deck = RayHits(triangles, new Vector3(.1f, .2f, -1.5f), Vector3.down, .28f);
            bool embedded = RayHits(triangles, new Vector3(.1f, -.35f, 3f), Vector3.back, 3.2f);
            bool openBelow = !RayHits(triangles, new Vector3(bounds.max.x + 1f, -5f, 0f),
                Vector3.left, bounds.size.x + 2f);
            Check(deck && embedded && openBelow,
                "receiving landing has actual paving and embedded slab backing; both triangular corbels are absent");
        }
        /// <summary>
        /// Returns the level deck height of a bridge. It collects vertices within 0.002 of their
        /// mesh's local y = 0 and within 1.66 of local x = 0, takes their world y, and returns the
        /// midpoint of the lowest and highest. It succeeds only with at least 8 such vertices
        /// spread less than 0.01 vertically, so a tilted or vertically stretched deck fails.
        /// </summary>
        static bool BridgeDeckHeight(Transform root, out float height)
        {
            float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
            int count = 0;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (!mesh || !mesh.isReadable || !renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                foreach (Vector3 p in mesh.vertices)
                {
                    // The filter works in each mesh's own local frame, before any transform, so it
                    // selects the same source vertices however the bridge is placed.
                    if (Mathf.Abs(p.y) > .002f || Mathf.Abs(p.x) > 1.66f) continue;
                    float y = filter.transform.TransformPoint(p).y;
                    lowest = Mathf.Min(lowest, y);
                    highest = Mathf.Max(highest, y);
                    count++;
                }
            }
            // NaN when no vertex qualified; callers drop non-finite heights.
            height = count > 0 ? (lowest + highest) * .5f : float.NaN;
            return count >= 8 && Finite(height) && highest - lowest < .01f;
        }
        /// <summary>
        /// Returns the cached copy for a mesh and creates it on first use. Callers make a new
        /// Dictionary per check, so meshes are reread on each check but copied only once within it,
        /// even when many renderers share them.
        /// </summary>
        static ContactMesh ContactGeometry(Mesh mesh, Dictionary<Mesh, ContactMesh> cache)
        {
            if (cache.TryGetValue(mesh, out ContactMesh geometry)) return geometry;
            // mesh.vertices returns a fresh array on each access, so the copy is kept rather than
            // read again for every ray.
            geometry = new ContactMesh { vertices = mesh.vertices, indices = new int[mesh.subMeshCount][] };
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
                geometry.indices[sub] = mesh.GetTopology(sub) == MeshTopology.Triangles
                    ? mesh.GetTriangles(sub) : Array.Empty<int>();
            cache.Add(mesh, geometry);
            return geometry;
        }
        /// <summary>
        /// Hit test without the distance: nearest starts at maximum, so any hit within range
        /// returns true.
        /// </summary>
        static bool HitsContactMesh(ContactMesh mesh, Vector3 origin, Vector3 direction, float maximum)
        {
            float nearest = maximum;
            return ContactDistance(mesh, origin, direction, ref nearest);
        }
        /// <summary>
        /// Möller–Trumbore over indexed submeshes, updating nearest in place. Because nearest is
        /// passed by reference, calling this for several meshes in turn leaves the nearest hit
        /// across all of them. Hits down to 0.0001 behind the origin are accepted, so an origin
        /// lying on a face counts as contact.
        /// </summary>
        static bool ContactDistance(ContactMesh mesh, Vector3 origin, Vector3 direction, ref float nearest)
        {
            bool found = false;
            foreach (int[] triangles in mesh.indices)
            {
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    Vector3 a = mesh.vertices[triangles[i]];
                    Vector3 edge1 = mesh.vertices[triangles[i + 1]] - a;
                    Vector3 edge2 = mesh.vertices[triangles[i + 2]] - a;
                    Vector3 h = Vector3.Cross(direction, edge2);
                    float determinant = Vector3.Dot(edge1, h);
                    if (Mathf.Abs(determinant) < .000001f) continue;
                    float inverse = 1f / determinant;
                    Vector3 s = origin - a;
                    float u = Vector3.Dot(s, h) * inverse;
                    if (u < 0f || u > 1f) continue;
                    Vector3 q = Vector3.Cross(s, edge1);
                    float v = Vector3.Dot(direction, q) * inverse;
                    if (v < 0f || u + v > 1f) continue;
                    float distance = Vector3.Dot(edge2, q) * inverse;
                    // Equal distances are accepted, so a hit at exactly nearest still sets found.
                    if (distance < -.0001f || distance > nearest) continue;
                    nearest = distance;
                    found = true;
                }
            }
            return found;
        }
        /// <summary>
        /// Casts a world-space ray against every enabled, active, readable mesh under root,
        /// optionally limited to materials whose names contain IvoryStone or WeatheredStone. Origin
        /// and direction go through the same world-to-local transform, which preserves the ray
        /// parameter. The returned distance therefore stays in world units for a unit world
        /// direction, even under scaled transforms.
        /// </summary>
        static bool WorldContact(Transform root, Vector3 origin, Vector3 direction, float maximum,
            Dictionary<Mesh, ContactMesh> cache, bool stoneOnly, out float distance)
        {
            bool found = false;
            distance = maximum;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (!mesh || !mesh.isReadable || !renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                Material material = renderer.sharedMaterial;
                // Material filtering is by name substring on the renderer's first shared material
                // only.
                if (stoneOnly && (!material || (!material.name.Contains("IvoryStone")
                                               && !material.name.Contains("WeatheredStone"))))
                    continue;
                Vector3 localOrigin = filter.transform.InverseTransformPoint(origin);
                Vector3 localDirection = filter.transform.worldToLocalMatrix.MultiplyVector(direction);
                found |= ContactDistance(ContactGeometry(mesh, cache), localOrigin, localDirection, ref distance);
            }
            return found;
        }
        /// <summary>
        /// Builds the local-to-ancestor matrix from the local TRS of each transform from mesh up
        /// to, but not including, ancestor, so the ancestor's own pose and everything above it are
        /// ignored. Example: a mesh at local z = 6 under a slot at local z = 12 maps its origin to
        /// z = 18 in the ancestor frame. If ancestor is not above mesh, the walk runs to the
        /// hierarchy root.
        /// </summary>
        static Matrix4x4 MeshToAncestor(Transform mesh, Transform ancestor)
        {
            Matrix4x4 transform = Matrix4x4.identity;
            // Each parent's matrix is multiplied on the left, so the nearest transform applies
            // first.
            for (Transform current = mesh; current && current != ancestor; current = current.parent)
                transform = Matrix4x4.TRS(current.localPosition, current.localRotation, current.localScale) * transform;
            return transform;
        }
        /// <summary>
        /// 2D cross product of b - a and p - a: positive when p is to the left of a→b, negative to
        /// the right, and zero on the line. Example: a = (0,0), b = (1,0), p = (0,1) gives 1.
        /// </summary>
        static double Edge2D(double ax, double ay, double bx, double by, double px, double py)
        {
            return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
        }
        /// <summary>
        /// Double-precision ray–triangle test. It intersects the triangle's plane, then checks the
        /// hit point with edge functions in the 2D projection that drops the normal's largest
        /// component, counting points on an edge as inside. Only hits from distance 0 to nearest
        /// are accepted, with no tolerance behind the origin, and nearest is updated in place in
        /// units of direction length.
        /// </summary>
        static bool LocalTriangleDistance(ContactMesh mesh, Vector3 origin, Vector3 direction,
            ref float nearest)
        {
            bool found = false;
            foreach (int[] triangles in mesh.indices)
            {
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    Vector3 a = mesh.vertices[triangles[i]];
                    Vector3 b = mesh.vertices[triangles[i + 1]];
                    Vector3 c = mesh.vertices[triangles[i + 2]];
                    double e1x = (double)b.x - a.x, e1y = (double)b.y - a.y, e1z = (double)b.z - a.z;
                    double e2x = (double)c.x - a.x, e2y = (double)c.y - a.y, e2z = (double)c.z - a.z;
                    double normalX = e1y * e2z - e1z * e2y;
                    double normalY = e1z * e2x - e1x * e2z;
                    double normalZ = e1x * e2y - e1y * e2x;
                    double denominator = normalX * direction.x + normalY * direction.y + normalZ * direction.z;
                    // A ray parallel to the plane, or a degenerate triangle with a near-zero
                    // normal, gives a near-zero denominator and is skipped.
                    if (Math.Abs(denominator) < .000001) continue;
                    double distance = (normalX * ((double)a.x - origin.x)
                                       + normalY * ((double)a.y - origin.y)
                                       + normalZ * ((double)a.z - origin.z)) / denominator;
                    // Hits behind the origin or beyond the current nearest are discarded before
                    // the costlier inside test.
                    if (distance < 0d || distance > nearest) continue;

                    double px = origin.x + direction.x * distance;
                    double py = origin.y + direction.y * distance;
                    double pz = origin.z + direction.z * distance;
                    double c0, c1, c2;
                    // Projecting away the dominant normal axis keeps the triangle's 2D image as
                    // large as possible. Example: a horizontal deck triangle has its normal along
                    // y, so the test runs in x and z.
                    if (Math.Abs(normalX) >= Math.Abs(normalY) && Math.Abs(normalX) >= Math.Abs(normalZ))
                    {
                        c0 = Edge2D(a.y, a.z, b.y, b.z, py, pz);
                        c1 = Edge2D(b.y, b.z, c.y, c.z, py, pz);
                        c2 = Edge2D(c.y, c.z, a.y, a.z, py, pz);
                    }
                    else if (Math.Abs(normalY) >= Math.Abs(normalZ))
                    {
                        c0 = Edge2D(a.x, a.z, b.x, b.z, px, pz);
                        c1 = Edge2D(b.x, b.z, c.x, c.z, px, pz);
                        c2 = Edge2D(c.x, c.z, a.x, a.z, px, pz);
                    }
                    else
                    {
                        c0 = Edge2D(a.x, a.y, b.x, b.y, px, py);
                        c1 = Edge2D(b.x, b.y, c.x, c.y, px, py);
                        c2 = Edge2D(c.x, c.y, a.x, a.y, px, py);
                    }
                    // Rejected only when the edge values have mixed strict signs; all non-negative
                    // or all non-positive values pass, so either winding works.
                    if ((c0 < 0d || c1 < 0d || c2 < 0d) && (c0 > 0d || c1 > 0d || c2 > 0d)) continue;
                    nearest = (float)distance;
                    found = true;
                }
            }
            return found;
        }
        /// <summary>
        /// Takes a ray in root's local frame and converts it into each mesh's frame through
        /// MeshToAncestor, so probe points such as (4, -4.5, z) mean the same place in every bay,
        /// whatever its world pose. beddingOnly limits hits to WeatheredStone; otherwise IvoryStone
        /// is also accepted. distance is the nearest hit over all meshes, or maximum when there is
        /// none.
        /// </summary>
        static bool LocalGeometryContact(Transform root, Vector3 origin, Vector3 direction,
            float maximum, Dictionary<Mesh, ContactMesh> cache, bool beddingOnly, out float distance)
        {
            bool found = false;
            distance = maximum;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (!mesh || !mesh.isReadable || !renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                Material material = renderer.sharedMaterial;
                if (!material || (!material.name.Contains("WeatheredStone")
                                  && (beddingOnly || !material.name.Contains("IvoryStone"))))
                    continue;
                // The inverse maps root-space points and directions into the mesh's own space;
                // MultiplyPoint3x4 applies translation and MultiplyVector does not.
                Matrix4x4 inverse = MeshToAncestor(filter.transform, root).inverse;
                found |= LocalTriangleDistance(ContactGeometry(mesh, cache),
                    inverse.MultiplyPoint3x4(origin), inverse.MultiplyVector(direction), ref distance);
            }
            return found;
        }
        /// <summary>
        /// Looks for tower stone near a bridge endpoint. For each stone mesh, nine rays start at
        /// three offsets across the deck (-halfWidth, 0, +halfWidth) and three depths below the
        /// endpoint (0.07, 0.35, 0.52), and run along outward. The first hit on any mesh returns
        /// true; with no hit on any mesh the result is false.
        /// </summary>
        static bool StoneContact(Transform tower, Vector3 endpoint, Vector3 outward, Vector3 lateral,
            float halfWidth, Dictionary<Mesh, ContactMesh> cache)
        {
            foreach (MeshFilter filter in tower.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (!mesh || !mesh.isReadable || !renderer || !renderer.enabled ||
                    !renderer.gameObject.activeInHierarchy)
                    continue;
                Material material = renderer.sharedMaterial;
                if (!material || (!material.name.Contains("IvoryStone") && !material.name.Contains("WeatheredStone")))
                    continue;
                ContactMesh geometry = ContactGeometry(mesh, cache);
                foreach (float offset in new[] { -halfWidth, 0f, halfWidth })
                foreach (float height in new[] { .07f, .35f, .52f })
                {
                    Vector3 worldOrigin = endpoint + lateral * offset - Vector3.up * height;
                    Vector3 localOrigin = filter.transform.InverseTransformPoint(worldOrigin);
                    // The reach is the larger horizontal size of the renderer's world bounds plus
                    // 2, which is enough to cross the whole mesh from a start point near it.
                    float range = Mathf.Max(renderer.bounds.size.x, renderer.bounds.size.z) + 2f;
                    // Both ends are moved into local space and the direction is normalized there,
                    // so the local length is the matching reach under any scale.
                    Vector3 worldEnd = filter.transform.InverseTransformPoint(worldOrigin + outward * range);
                    Vector3 direction = worldEnd - localOrigin;
                    float maximum = direction.magnitude;
                    if (maximum > .0001f && HitsContactMesh(geometry, localOrigin, direction / maximum, maximum))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the paved extent of a bay along z. WeatheredStone vertices whose local y is
        /// within 0.0002 of -0.006 are mapped into relativeTo's frame, and their z range is
        /// returned. Example: y = -0.0061 qualifies and y = 0 does not.
        /// </summary>
        static bool StructuralDeckRange(Transform geometry, Transform relativeTo,
            Dictionary<Mesh, ContactMesh> cache, out float minimum, out float maximum)
        {
            minimum = float.PositiveInfinity;
            maximum = float.NegativeInfinity;
            int vertices = 0;
            foreach (MeshFilter filter in geometry.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (!mesh || !mesh.isReadable || !renderer || !renderer.enabled ||
                    !renderer.gameObject.activeInHierarchy || !renderer.sharedMaterial ||
                    !renderer.sharedMaterial.name.Contains("WeatheredStone"))
                    continue;
                Matrix4x4 toRelative = MeshToAncestor(filter.transform, relativeTo);
                foreach (Vector3 vertex in ContactGeometry(mesh, cache).vertices)
                {
                    if (Mathf.Abs(vertex.y + .006f) > .0002f) continue;
                    float z = toRelative.MultiplyPoint3x4(vertex).z;
                    minimum = Mathf.Min(minimum, z);
                    maximum = Mathf.Max(maximum, z);
                    vertices++;
                }
            }
            // With fewer than 4 qualifying vertices this fails; with none, minimum and maximum
            // stay infinite and also fail Finite.
            return vertices >= 4 && Finite(minimum) && Finite(maximum);
        }
        /// <summary>
        /// Downward probe of at most 0.3 against WeatheredStone only, in geometry's own frame. From
        /// y = 0.2 the callers expect a depth of 0.206, which puts the bedding surface at -0.006,
        /// the height that StructuralDeckRange filters on.
        /// </summary>
        static bool StructuralDeckContact(Transform geometry, Vector3 origin,
            Dictionary<Mesh, ContactMesh> cache, out float depth)
        {
            return LocalGeometryContact(geometry, origin, Vector3.down, .3f, cache, true, out depth);
        }
        /// <summary>
        /// Audits one bridge's bay slots. Direct children named Stone arch bay must number 32, and
        /// the active ones are taken in local z order. Each must be a level, unrotated module
        /// stretched only along z and spaced by its own pitch, with paving that meets the previous
        /// bay, open rounded arches and piers reaching y = -90. Returns the AND of the spacing,
        /// paving and arch flags; the summary string is built on success and failure alike.
        /// </summary>
        static bool InspectBridgeBays(Transform bridge, Dictionary<Mesh, ContactMesh> cache,
            out int activeCount, out float smallestPitch, out float largestPitch,
            out string failure, out float maximumGap,
            out float minimumBeddingHeight, out float maximumBeddingHeight, out int beddingRays,
            float expectedLength = -1f)
        {
            // bridge.Cast<Transform>() enumerates direct children only.
            Transform[] slots = bridge.Cast<Transform>()
                .Where(t => t.name.StartsWith("Stone arch bay ", StringComparison.Ordinal)).ToArray();
            Transform[] active = slots.Where(t => t.gameObject.activeInHierarchy)
                .OrderBy(t => t.localPosition.z).ToArray();
            activeCount = active.Length;
            smallestPitch = float.PositiveInfinity;
            largestPitch = float.NegativeInfinity;
            maximumGap = 0f;
            minimumBeddingHeight = float.PositiveInfinity;
            maximumBeddingHeight = float.NegativeInfinity;
            beddingRays = 0;
            // The bridge itself must have unit y and z scale, so the bay frames are the only
            // source of stretching.
            bool unambiguous = slots.Length == 32 && active.Length > 0
                && Mathf.Abs(bridge.localScale.z - 1f) < .0001f
                && Mathf.Abs(bridge.localScale.y - 1f) < .0001f;
            bool widthAndArch = true, structuralDeck = true;
            float first = 0f, previousEnd = 0f, previousPitch = 0f;
            float previousOwnMaximum = 0f;
            for (int i = 0; i < active.Length; i++)
            {
                Transform slot = active[i];
                // The range in the bridge frame gives placement and pitch; the range in the bay's
                // own frame gives the join positions for the bedding probes below.
                bool endpoints = StructuralDeckRange(slot, bridge,
                    cache, out float localMinimum, out float localMaximum);
                bool ownFrame = StructuralDeckRange(slot, slot,
                    cache, out float ownMinimum, out float ownMaximum);
                structuralDeck &= endpoints && ownFrame;
                // If StructuralDeckRange found nothing, this is -∞ - ∞ = -∞, which also fails the
                // pitch bounds.
                float pitch = localMaximum - localMinimum;
                smallestPitch = Mathf.Min(smallestPitch, pitch);
                largestPitch = Mathf.Max(largestPitch, pitch);
                // Pitch must lie between 8.99 and 18.01, with the bay at local y = 0, unit y scale
                // and no local rotation.
                unambiguous &= pitch >= 8.99f && pitch <= 18.01f
                    && Mathf.Abs(slot.localPosition.y) < .0001f
                    && Mathf.Abs(slot.localScale.y - 1f) < .0001f
                    && Quaternion.Angle(slot.localRotation, Quaternion.identity) < .001f;
                // Checks the bay's world axes: up must stay unit length and vertical, and forward
                // must follow the bridge with a length of pitch / 12, so the 12-unit module is
                // stretched exactly to its pitch. Example: a pitch of 15 requires a forward length
                // of 1.25.
                Vector3 worldUp = slot.localToWorldMatrix.MultiplyVector(Vector3.up);
                Vector3 worldAxis = slot.localToWorldMatrix.MultiplyVector(Vector3.forward);
                unambiguous &= Mathf.Abs(worldUp.magnitude - 1f) < .0001f
                               && Vector3.Dot(worldUp.normalized, Vector3.up) > .999f
                               && Vector3.Dot(worldAxis.normalized, bridge.forward) > .999f
                               && Mathf.Abs(worldAxis.magnitude - pitch / 12f) < .0001f;
                // first keeps the first bay's start; after the loop, previousEnd holds the last
                // bay's end, which the expectedLength test uses.
                if (i == 0)
                {
                    first = localMinimum;
                }
                else
                {
                    // Gap between this bay's start and the previous bay's end in the bridge frame;
                    // the paving must meet within 0.0005. Equal spacing also needs the same pitch
                    // within 0.025 and a local z step equal to the pitch. Example: bays at z = 0
                    // and z = 15 with pitch 15 pass.
                    maximumGap = Mathf.Max(maximumGap, Mathf.Abs(localMinimum - previousEnd));
                    structuralDeck &= Mathf.Abs(localMinimum - previousEnd) < .0005f;
                    unambiguous &= Mathf.Abs(pitch - previousPitch) < .025f
                        && Mathf.Abs(slot.localPosition.z - active[i - 1].localPosition.z - pitch) < .025f;
                }
                // Here lateral is a z position in bay space. At y = -4.5 an 8-unit leftward ray
                // from x = 4 must miss, and a ray up from y = -10 must reach the soffit on the
                // radius-5 circle used in CheckBridgeResource.
                foreach (float lateral in new[] { -4f, 0f, 4f })
                {
                    Vector3 lowOrigin = new(4f, -4.5f, lateral);
                    widthAndArch &= !LocalGeometryContact(slot, lowOrigin, Vector3.left,
                        8f, cache, false, out float ignoredLow);
                    Vector3 skyOrigin = new(0f, -10f, lateral);
                    float expectedSoffit = -6.25f + Mathf.Sqrt(25f - lateral * lateral);
                    widthAndArch &= LocalGeometryContact(slot, skyOrigin, Vector3.up,
                        10f, cache, false, out float soffit)
                        && Mathf.Abs(-10f + soffit - expectedSoffit) < .16f;
                }
                // At y = -90, both pier halves, 5.5 either side of the bay centre, must be solid.
                foreach (float lateral in new[] { -5.5f, 5.5f })
                    widthAndArch &= LocalGeometryContact(slot, new Vector3(4f, -90f, lateral),
                        Vector3.left, 8f, cache, false, out float ignoredPier);
                if (i > 0)
                {
                    // At each join, three rays at x = -0.9, 0.1 and 0.9 probe the previous bay at
                    // its own-frame end and the current bay at its own-frame start. Both must find
                    // bedding 0.206 below y = 0.2, within 0.002.
                    foreach (float lateral in new[] { -.9f, .1f, .9f })
                    {
                        bool previous = StructuralDeckContact(active[i - 1],
                            new Vector3(lateral, .2f, previousOwnMaximum), cache, out float previousDepth);
                        bool current = StructuralDeckContact(slot,
                            new Vector3(lateral, .2f, ownMinimum), cache, out float currentDepth);
                        structuralDeck &= previous && current
                            && Mathf.Abs(previousDepth - .206f) < .002f
                            && Mathf.Abs(currentDepth - .206f) < .002f;
                        // Bedding heights are recorded for every hit, including out-of-tolerance
                        // ones, so the metrics show the actual spread.
                        if (previous)
                        {
                            float height = .2f - previousDepth;
                            minimumBeddingHeight = Mathf.Min(minimumBeddingHeight, height);
                            maximumBeddingHeight = Mathf.Max(maximumBeddingHeight, height);
                            beddingRays++;
                        }
                        if (current)
                        {
                            float height = .2f - currentDepth;
                            minimumBeddingHeight = Mathf.Min(minimumBeddingHeight, height);
                            maximumBeddingHeight = Mathf.Max(maximumBeddingHeight, height);
                            beddingRays++;
                        }
                    }
                    // Both bays must also have pier stone at y = -90 exactly at their shared join;
                    // the && skips the current bay's probe when the previous one misses.
                    widthAndArch &= LocalGeometryContact(active[i - 1],
                        new Vector3(4f, -90f, previousOwnMaximum), Vector3.left, 8f,
                        cache, false, out float previousSpring)
                        && LocalGeometryContact(slot,
                        new Vector3(4f, -90f, ownMinimum), Vector3.left, 8f,
                        cache, false, out float currentSpring);
                }
                // Carried into the next iteration for the join and spacing comparisons.
                previousEnd = localMaximum;
                previousPitch = pitch;
                previousOwnMaximum = ownMaximum;
            }
            // A single bay has no joins, so its bedding is probed at z = -5.5, 0 and 5.5 instead.
            if (active.Length == 1)
            {
                Transform slot = active[0];
                foreach (float lateral in new[] { -5.5f, 0f, 5.5f })
                {
                    Vector3 origin = new(.1f, .2f, lateral);
                    bool contact = StructuralDeckContact(slot, origin, cache, out float depth);
                    structuralDeck &= contact && Mathf.Abs(depth - .206f) < .002f;
                    if (!contact) continue;
                    float height = .2f - depth;
                    minimumBeddingHeight = Mathf.Min(minimumBeddingHeight, height);
                    maximumBeddingHeight = Mathf.Max(maximumBeddingHeight, height);
                    beddingRays++;
                }
            }
            // Only CheckSupportedBridgeLengths passes a length, and then the paving must run from
            // -L/2 to +L/2 within 0.025. Example: L = 24 needs first = -12 and previousEnd = 12.
            if (expectedLength >= 0f)
                structuralDeck &= Mathf.Abs(first + expectedLength * .5f) < .025f
                    && Mathf.Abs(previousEnd - expectedLength * .5f) < .025f;
            failure = "slots=" + slots.Length + " / active=" + active.Length
                      + " / pitch=" + smallestPitch.ToString("F2") + ".." + largestPitch.ToString("F2")
                      + " / equal spacing=" + unambiguous + " / continuous paving=" + structuralDeck
                      + " / maximum structural join gap=" + maximumGap.ToString("F6") + "m"
                      + " / bedding rays=" + beddingRays
                      + " / bed height=" + minimumBeddingHeight.ToString("F6") + ".."
                      + maximumBeddingHeight.ToString("F6")
                      + " / rounded open arches and deep join piers=" + widthAndArch;
            return unambiguous && structuralDeck && widthAndArch;
        }
        /// <summary>
        /// Runs InspectBridgeBays on each active bridge with one shared cache and folds the pitch,
        /// gap and bedding ranges into the initial or recycled metrics. It passes when the bridges
        /// hold 1024 slots in total, at least one bridge is active and none fails. With the 32
        /// slots per bridge that InspectBridgeBays requires, 1024 corresponds to 32 bridges.
        /// </summary>
        void CheckBridgeBays(string label, Transform[] bridges, bool initial)
        {
            Transform[] active = bridges.Where(t => t.gameObject.activeInHierarchy).ToArray();
            Dictionary<Mesh, ContactMesh> contactCache = new();
            List<string> failures = new();
            int slots = 0, beddingRays = 0;
            float minimum = float.PositiveInfinity, maximum = float.NegativeInfinity, maximumGap = 0f;
            float beddingLow = float.PositiveInfinity, beddingHigh = float.NegativeInfinity;
            foreach (Transform bridge in active)
            {
                bool ok = InspectBridgeBays(bridge, contactCache,
                    out int activeBays, out float pitchLow, out float pitchHigh, out string failure,
                    out float gap, out float bedLow, out float bedHigh, out int rays);
                slots += activeBays;
                minimum = Mathf.Min(minimum, pitchLow);
                maximum = Mathf.Max(maximum, pitchHigh);
                maximumGap = Mathf.Max(maximumGap, gap);
                beddingLow = Mathf.Min(beddingLow, bedLow);
                beddingHigh = Mathf.Max(beddingHigh, bedHigh);
                beddingRays += rays;
                if (!ok) failures.Add(bridge.parent.name + "/" + bridge.name + " / " + failure);
            }
            // Counted over all bridges, active or not, so the pool size is checked independently
            // of which bridges are in use.
            metrics.bridgeBaySlots = bridges.Sum(t => t.Cast<Transform>().Count(c =>
                c.name.StartsWith("Stone arch bay ", StringComparison.Ordinal)));
            if (initial)
            {
                metrics.initialActiveBridgeBays = slots;
                metrics.initialMinimumBayPitch = minimum;
                metrics.initialMaximumBayPitch = maximum;
                metrics.initialMaximumBayJoinGap = maximumGap;
                metrics.initialMinimumBeddingHeight = beddingLow;
                metrics.initialMaximumBeddingHeight = beddingHigh;
                metrics.initialBeddingRays = beddingRays;
            }
            else
            {
                metrics.recycledActiveBridgeBays = slots;
                metrics.recycledMinimumBayPitch = minimum;
                metrics.recycledMaximumBayPitch = maximum;
                metrics.recycledMaximumBayJoinGap = maximumGap;
                metrics.recycledMinimumBeddingHeight = beddingLow;
                metrics.recycledMaximumBeddingHeight = beddingHigh;
                metrics.recycledBeddingRays = beddingRays;
            }
            metrics.bridgeBayFailures.AddRange(failures.Select(f => label + " / " + f));
            // Only the first six failures go into the check line; all of them are kept in
            // metrics.bridgeBayFailures.
            Check(metrics.bridgeBaySlots == 1024 && active.Length > 0 && failures.Count == 0,
                label + " fixed 1,024 bay slots produce equally spaced round arches, deep joined piers and seamless paving (" + slots + " active bays)"
                + (failures.Count == 0 ? "" : " / " + string.Join("; ", failures.Take(6))));
        }
        /// <summary>
        /// Re-lays out one real pooled span at eleven lengths through the stage's private static
        /// LayoutBridgeBays and audits each layout with InspectBridgeBays, including the
        /// centred-endpoint test. The span is the first element of the first chunk's bridges array,
        /// reached through the private chunks field. If any lookup fails, the check fails without
        /// changing anything.
        /// </summary>
        void CheckSupportedBridgeLengths(Transform[] bridges)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            System.Collections.IList chunks = ruins.GetType().GetField("chunks", flags)?.GetValue(ruins) as System.Collections.IList;
            object template = chunks != null && chunks.Count > 0
                ? (chunks[0].GetType().GetField("bridges", PublicInstance)?.GetValue(chunks[0]) as Array)?.GetValue(0)
                : null;
            MethodInfo layout = ruins.GetType().GetMethod("LayoutBridgeBays", BindingFlags.Static | BindingFlags.NonPublic);
            Transform span = template?.GetType().GetField("root", PublicInstance)?.GetValue(template) as Transform;
            if (!span || layout == null)
            {
                Check(false, "representative bridge-length test can access the existing production span");
                return;
            }

            // Only the span's direct children have their pose and active state saved and put back.
            Transform[] slots = span.Cast<Transform>().ToArray();
            (Vector3 position, Quaternion rotation, Vector3 scale, bool active)[] originalSlots = slots
                .Select(t => (t.localPosition, t.localRotation, t.localScale, t.gameObject.activeSelf)).ToArray();
            bool spanWasActive = span.gameObject.activeSelf;
            // PoolIdentity before and after must match, so relayout must reuse the existing
            // transforms, meshes and materials rather than create or swap them.
            string beforePool = PoolIdentity(ruins.transform);
            Dictionary<Mesh, ContactMesh> contactCache = new();
            List<string> failures = new();
            try
            {
                // Forced active because InspectBridgeBays counts only bays that are active in the
                // hierarchy.
                span.gameObject.SetActive(true);
                // Pairs such as 17.9/18 and 23.75/24 sit close together on either side of a value,
                // and the list reaches up to 349.
                foreach (float representativeLength in new[] { 15f, 17.9f, 18f, 23.75f, 24f, 31f, 48f, 79f, 125f, 241f, 349f })
                {
                    // The method is static, so the target is null; the arguments are the span
                    // record and the length.
                    layout.Invoke(null, new object[] { template, representativeLength });
                    bool exact = InspectBridgeBays(span, contactCache, out _,
                        out _, out _, out string failure, out _, out _, out _, out _, representativeLength);
                    if (!exact)
                        failures.Add(representativeLength.ToString("F2") + " m / " + failure);
                }
            }
            finally
            {
                // Restoration runs even when the layout or an inspection throws.
                for (int i = 0; i < slots.Length; i++)
                {
                    slots[i].localPosition = originalSlots[i].position;
                    slots[i].localRotation = originalSlots[i].rotation;
                    slots[i].localScale = originalSlots[i].scale;
                    slots[i].gameObject.SetActive(originalSlots[i].active);
                }
                span.gameObject.SetActive(spanWasActive);
            }
            Check(failures.Count == 0 && PoolIdentity(ruins.transform) == beforePool,
                "eleven actual span lengths from 15 to 349m retain open rounded arches, equal pier spacing, exact paving endpoints and pooled identities"
                + (failures.Count == 0 ? "" : " / " + string.Join("; ", failures.Take(4))));
        }
        /// <summary>
        /// Handles each active bridge named Side bridge N with N of 0 or 1. It finds towers 2N and
        /// 2N+1 under the same parent, measures the bridge's paved extent from its own mesh
        /// vertices, and requires StoneContact at both ends. Example: Side bridge 1 pairs with
        /// towers 2 and 3.
        /// </summary>
        void CheckBridgeContacts(string label, Transform[] slots, bool initial)
        {
            Transform[] active = slots.Where(t => t.gameObject.activeInHierarchy).ToArray();
            Dictionary<Mesh, ContactMesh> contactCache = new();
            List<string> failures = new();
            int contacts = 0;
            foreach (Transform bridge in active)
            {
                // A non-numeric suffix, or an index outside 0..1, fails this bridge instead of
                // throwing.
                bool numbered = int.TryParse(bridge.name.Substring("Side bridge ".Length), out int index)
                                && index >= 0 && index <= 1;
                Transform seaward = numbered ? bridge.parent.Find("Ruin tower " + index * 2) : null;
                Transform inward = numbered ? bridge.parent.Find("Ruin tower " + (index * 2 + 1)) : null;
                if (!seaward || !inward || !seaward.gameObject.activeInHierarchy || !inward.gameObject.activeInHierarchy)
                {
                    failures.Add(bridge.parent.name + "/" + bridge.name
                                                     + " does not reference two active same-chunk towers");
                    continue;
                }
                // Derive the bridge's own paved extent from its normalized source deck. Both endpoint
                // rays must land on actual stone towers, so transform-only placement cannot pass.
                float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
                // Uses the same vertex filter as BridgeDeckHeight, but gathers the z positions in
                // the bridge's local frame.
                int sourceVertices = 0;
                foreach (MeshFilter filter in bridge.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = filter.sharedMesh;
                    Renderer renderer = filter.GetComponent<Renderer>();
                    if (!mesh || !mesh.isReadable || !renderer || !renderer.enabled ||
                        !renderer.gameObject.activeInHierarchy)
                        continue;
                    foreach (Vector3 point in ContactGeometry(mesh, contactCache).vertices)
                    {
                        if (Mathf.Abs(point.y) > .002f || Mathf.Abs(point.x) > 1.66f) continue;
                        Vector3 local = bridge.InverseTransformPoint(filter.transform.TransformPoint(point));
                        lowest = Mathf.Min(lowest, local.z);
                        highest = Mathf.Max(highest, local.z);
                        sourceVertices++;
                    }
                }
                // At least 8 deck vertices spanning at least 15 along z are required before
                // contact is tested.
                if (sourceVertices < 8 || !Finite(lowest) || !Finite(highest) || highest - lowest < 15f)
                {
                    failures.Add(bridge.parent.name + "/" + bridge.name
                                                     + " lacks actual normalized source paving endpoints");
                    continue;
                }
                // The endpoints lie on the bridge's local centre line at the lowest and highest
                // paved z.
                Vector3 end = bridge.TransformPoint(new Vector3(0, 0, lowest));
                Vector3 other = bridge.TransformPoint(new Vector3(0, 0, highest));
                // outward points from the low-z end toward the other end. The seaward tower is
                // probed from the low end along it, and the inward tower from the high end in
                // reverse.
                Vector3 outward = (other - end).normalized;
                // Horizontal direction across the deck, perpendicular to the span.
                Vector3 lateral = Vector3.Cross(Vector3.up, outward).normalized;
                // The lateral probe offsets follow the bridge's world x scale. Example: a
                // lossyScale.x of -2 gives 3.
                float halfWidth = 1.5f * Mathf.Abs(bridge.lossyScale.x);
                bool seawardHit = StoneContact(seaward, end, outward, lateral, halfWidth, contactCache);
                bool inwardHit = StoneContact(inward, other, -outward, lateral, halfWidth, contactCache);
                if (seawardHit && inwardHit) contacts++;
                else failures.Add(bridge.parent.name + "/" + bridge.name
                                                     + " deck=" + end.y.ToString("F2") + "m / "
                                                     + seaward.name + "=" + seawardHit + " / "
                                                     + inward.name + "=" + inwardHit
                                                     + " / actual endpoints " + end.ToString("F2")
                                                     + " -> " + other.ToString("F2"));
            }
            if (initial) metrics.initialBridgeContacts = contacts;
            else metrics.recycledBridgeContacts = contacts;
            metrics.bridgeContactFailures.AddRange(failures.Select(f => label + " / " + f));
            Check(active.Length > 0 && contacts == active.Length,
                label + " every active bridge crosses actual stone triangles of both paired towers ("
                + contacts + "/" + active.Length + ")"
                + (failures.Count == 0 ? "" : " / " + string.Join("; ", failures.Take(6))));
        }
        /// <summary>
        /// Checks level decks, height spread, full-depth supports and clearance from the road
        /// corridor for the active bridges. Run passes its initial flag as recordMetrics, so the
        /// first pass fills the main deck metrics and the frustum count, and the second fills the
        /// recycled ones.
        /// </summary>
        void CheckBridgePlacement(string label, Transform[] slots, bool recordMetrics)
        {
            Transform[] active = slots.Where(t => t.gameObject.activeInHierarchy).ToArray();
            List<float> heights = new();
            bool exact = true;
            foreach (Transform bridge in active)
            {
                // Each deck must be level according to BridgeDeckHeight, and the bridge must have
                // unit y scale.
                exact &= BridgeDeckHeight(bridge, out float height)
                         && Mathf.Abs(bridge.localScale.y - 1f) < .0001f;
                if (Finite(height)) heights.Add(height);
            }
            Bounds[] bounds = active.Select(GeometryBounds).ToArray();
            // Bands are 8 units tall, with edges at -4, 4, 12 and so on. Example: y = 3.9 is band
            // 0, y = 4 is band 1, and y = -4.1 is band -1.
            int bands = heights.Select(y => Mathf.FloorToInt((y + 4f) / 8f)).Distinct().Count();
            // Spread needs at least three finite heights, three distinct bands and 25 units
            // between the lowest and highest deck.
            bool spread = heights.Count >= 3 && bands >= 3
                          && heights.Max() - heights.Min() >= 25f;
            Check(exact && heights.Count == active.Length && active.Length > 0,
                label + " actual bridge paving stays horizontal without stretching arches and railings vertically");
            Check(spread, label + " active bridge decks occupy at least three height bands over a 25m range");
            // Support bounds must reach down to y ≤ -54.99 and be more than 100 tall.
            Check(bounds.Length > 0 && bounds.All(b => Finite(b.min) && b.min.y <= -54.99f && b.size.y > 100f),
                label + " every active bridge has actual full-depth support bounds at or below -55m");
            // The corridor box spans x from -6.3 to 6.3, y from 0.1 to 4.3 and z from -5 to 161;
            // no active bridge's bounds may touch it.
            Bounds corridor = new(new Vector3(0f, 2.2f, 78f), new Vector3(12.6f, 4.2f, 166f));
            Check(bounds.All(b => !b.Intersects(corridor)),
                label + " raised bridges remain outside the continuous road and note corridor");
            if (recordMetrics && heights.Count > 0)
            {
                metrics.lowestBridgeDeck = heights.Min();
                metrics.highestBridgeDeck = heights.Max();
                metrics.bridgeHeightBands = bands;
                metrics.lowestBridgePier = bounds.Min(b => b.min.y);
                metrics.highestBridgePier = bounds.Max(b => b.min.y);
                // Counts bridges with any enabled renderer, active or not, whose bounds touch the
                // current camera frustum.
                Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(app.Stage.Camera);
                metrics.cameraFrustumBridges = active.Count(t => t.GetComponentsInChildren<Renderer>(true)
                    .Any(r => r.enabled && GeometryUtility.TestPlanesAABB(frustum, r.bounds)));
            }
            else if (heights.Count > 0)
            {
                metrics.recycledLowestBridgeDeck = heights.Min();
                metrics.recycledHighestBridgeDeck = heights.Max();
                metrics.recycledBridgeHeightBands = bands;
            }
        }
        /// <summary>
        /// Measures how far each active bridge turns across the road axis (world z), and checks
        /// that it links two towers on the same side of x = 0 along its own forward direction.
        /// </summary>
        void CheckBridgeDirections(string label, Transform[] bridges, bool initial)
        {
            Transform[] active = bridges.Where(t => t.gameObject.activeInHierarchy).ToArray();
            float minimum = 90f;
            int transverse = 0;
            List<string> failures = new();
            foreach (Transform bridge in active)
            {
                // int.Parse throws on a name without an integer suffix, which Start reports as a
                // verification exception.
                int index = int.Parse(bridge.name.Substring("Side bridge ".Length));
                Transform seaward = bridge.parent.Find("Ruin tower " + index * 2);
                Transform inward = bridge.parent.Find("Ruin tower " + (index * 2 + 1));
                Vector3 span = bridge.forward;
                span.y = 0f;
                span.Normalize();
                // Angle of the horizontal forward away from the z axis. Example: forward (0.5, 0,
                // 0.866) gives asin(0.5) = 30 degrees, and pointing straight across gives 90.
                float angle = Mathf.Asin(Mathf.Clamp01(Mathf.Abs(span.x))) * Mathf.Rad2Deg;
                minimum = Mathf.Min(minimum, angle);
                if (angle >= 55f) transverse++;
                // Chord from the seaward to the inward tower, flattened; a missing tower gives a
                // zero chord, which fails the length test.
                Vector3 chord = (inward && seaward) ? inward.position - seaward.position : Vector3.zero;
                chord.y = 0f;
                // Same side means both towers have x of the same sign; a tower at x = 0 counts as
                // not on the same side.
                bool sameSide = seaward && inward && seaward.position.x * inward.position.x > 0f;
                // The chord must point along the bridge's forward within a dot product of 0.999,
                // so a bridge facing from the inward to the seaward tower fails.
                if (angle < 24.99f || !sameSide || chord.sqrMagnitude < 1f
                    || Vector3.Dot(chord.normalized, span) < .999f)
                    failures.Add(bridge.parent.name + "/" + bridge.name + " angle=" + angle.ToString("F2")
                                 + " / sameSide=" + sameSide);
            }
            if (initial)
            {
                metrics.initialMinimumBridgeRoadAngle = minimum;
                metrics.initialTransverseBridges = transverse;
            }
            else
            {
                metrics.recycledMinimumBridgeRoadAngle = minimum;
                metrics.recycledTransverseBridges = transverse;
            }
            Check(active.Length > 0 && failures.Count == 0,
                label + " actual bridges connect same-side paired towers at least 25 degrees across the forward road"
                + (failures.Count == 0 ? "" : " / " + string.Join("; ", failures.Take(6))));
            // Transverse means at least 55 degrees, and at least half the active bridges must be
            // transverse. Example: 16 active bridges need 8.
            Check(active.Length > 0 && transverse * 2 >= active.Length,
                label + " at least half of actual bridges are predominantly transverse (55 degrees or more; "
                + transverse + "/" + active.Length + ")");
        }
        /// <summary>
        /// Checks the far-only fog. The global fog profile vector must equal the fixed value.
        /// ArchitectureFogAt must be zero at 80, 160 and 220, above 0.995 at 300, and
        /// non-decreasing within [0,1] over depths 0 to 420 in steps of 5 at five heights. Then
        /// each pooled chunk is moved to local z = 336, and the point of every mesh renderer
        /// nearest the camera must get fog of at least 0.995.
        /// </summary>
        void CheckFarHaze(string label, bool initial)
        {
            Vector4 profile = Shader.GetGlobalVector("_SkyRuinsFogProfile");
            Check(Vector4.Distance(profile, new Vector4(230f, 230f, 0f, .035f)) < .00001f, label
                  + " architecture exposes far-only aerial perspective with no near or eye-height fog layer");
            bool clearNearby = true;
            bool concealedPoolBoundary = true;
            bool boundedByZero = true;
            foreach (float height in new[] { -30f, 5f, 60f, 220f, 500f })
            {
                clearNearby &=
                    SkyRuinsStage.ArchitectureFogAt(80f, height) == 0f
                    && SkyRuinsStage.ArchitectureFogAt(160f, height) == 0f
                    && SkyRuinsStage.ArchitectureFogAt(220f, height) == 0f;
                concealedPoolBoundary &= SkyRuinsStage.ArchitectureFogAt(300f, height) > .995f;
                // previous restarts at 0 for each height, so monotonicity is checked per height
                // over 85 samples.
                float previous = 0f;
                for (int depth = 0; depth <= 420; depth += 5)
                {
                    float value = SkyRuinsStage.ArchitectureFogAt(depth, height);
                    boundedByZero &= Finite(value) && value >= previous && value >= 0f && value <= 1f;
                    previous = value;
                }
            }
            Check(clearNearby && concealedPoolBoundary && boundedByZero,
                label + " bounded far-only profile leaves 80m/160m/220m stonework clear and conceals 300m architecture at all sampled heights");
            // Chunks are found by name prefix; the final check requires exactly 16.
            Transform[] instances = ruins.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("Endless skyway chunk ", StringComparison.Ordinal)).ToArray();
            float nearest = float.PositiveInfinity;
            float minimumFog = 1f;
            int bounds = 0;
            foreach (Transform chunk in instances)
            {
                Vector3 original = chunk.localPosition;
                // The try keeps the move temporary: the original position is put back even if a
                // probe throws.
                try
                {
                    // Only z changes, so the lateral and vertical offsets are kept while the
                    // reinsertion distance is tested.
                    chunk.localPosition = new Vector3(original.x, original.y, 336f);
                    foreach (Renderer renderer in chunk.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!renderer.enabled || !renderer.gameObject.activeInHierarchy
                            || !renderer.GetComponent<MeshFilter>()?.sharedMesh) continue;
                        // Distance from the camera to the closest point of the renderer's world
                        // bounds, the nearest that this geometry could appear.
                        float range = Vector3.Distance(app.Stage.Camera.transform.position,
                            renderer.bounds.ClosestPoint(app.Stage.Camera.transform.position));
                        // Fog density is sampled at a height of 10000.
                        float density = SkyRuinsStage.ArchitectureFogAt(range, 10000f);
                        nearest = Mathf.Min(nearest, range);
                        minimumFog = Mathf.Min(minimumFog, density);
                        bounds++;
                    }
                }
                finally { chunk.localPosition = original; }
            }
            if (initial)
            {
                metrics.initialLowestReinsertFog = minimumFog;
                metrics.initialNearestReinsertBounds = nearest;
            }
            else
            {
                metrics.recycledLowestReinsertFog = minimumFog;
                metrics.recycledNearestReinsertBounds = nearest;
            }
            // minimumFog starts at 1, so with no qualifying renderers the fog test alone would
            // pass; bounds > 0 guards against that.
            Check(instances.Length == 16 && bounds > 0 && minimumFog >= .995f,
                label + " all actual pooled architecture bounds are concealed before 336m reinsertion at every height ("
                + "nearest " + nearest.ToString("F2") + "m / lowest fog " + minimumFog.ToString("F5") + ")");
        }
        /// <summary>
        /// Checks the two receiving landings of each active bridge: their pose, stone of the paired
        /// tower just behind each landing, paving shared with the bridge at the landing, and no
        /// landing geometry far below its deck.
        /// </summary>
        void CheckStructuralLandings(string label, Transform[] bridges, Transform[] landings, bool initial)
        {
            Dictionary<Mesh, ContactMesh> contactCache = new();
            List<string> failures = new();
            int contacts = 0;
            Transform[] activeBridges = bridges.Where(b => b.gameObject.activeInHierarchy).ToArray();
            Transform[] activeLandings = landings.Where(t => t.gameObject.activeInHierarchy).ToArray();
            // Requires 64 slots in total and exactly two active landings per active bridge.
            Check(landings.Length == 64 && activeLandings.Length == activeBridges.Length * 2,
                label + " fixed 64 receiving landing slots activate exactly two structures per bridge");
            foreach (Transform bridge in activeBridges)
            {
                // Landing and tower indices are 2N + side; side 0 pairs with the seaward tower of
                // CheckBridgeContacts.
                int index = int.Parse(bridge.name.Substring("Side bridge ".Length));
                Vector3 span = bridge.forward;
                Vector3 lateral = bridge.right;
                for (int side = 0; side < 2; side++)
                {
                    Transform landing = bridge.parent.Find("Bridge landing " + (index * 2 + side));
                    Transform tower = bridge.parent.Find("Ruin tower " + (index * 2 + side));
                    if (!landing || !tower || !landing.gameObject.activeInHierarchy
                        || !tower.gameObject.activeInHierarchy)
                    {
                        failures.Add(bridge.parent.name + "/" + bridge.name + " missing active same-pair receiver " + side);
                        continue;
                    }
                    // Side 0 faces along the bridge's forward and side 1 against it.
                    Vector3 outward = side == 0 ? span : -span;
                    // The landing must face outward, sit at the bridge root's world height within
                    // 0.01 and have unit local scale.
                    bool pose = Vector3.Dot(landing.forward, outward) > .999f
                        && Mathf.Abs(landing.position.y - bridge.position.y) < .01f
                        && Vector3.Distance(landing.localScale, Vector3.one) < .001f;
                    bool firm = pose;
                    int masonryRays = 0;
                    // Nine rays start 0.15 outward from the landing, at three offsets across and
                    // three depths below, and run 2.75 back toward the tower; at least three must
                    // hit its stone.
                    foreach (float across in new[] { -1.05f, 0f, 1.05f })
                    foreach (float height in new[] { .35f, 1.1f, 2.4f })
                    {
                        Vector3 origin = landing.position + lateral * across + outward * .15f
                                         - Vector3.up * height;
                        if (WorldContact(tower, origin, -outward, 2.75f, contactCache, true, out _))
                            masonryRays++;
                    }
                    bool sharedDeck = true;
                    foreach (float lateralOffset in new[] { -.9f, .1f, .9f })
                    {
                        // Three rays, 1.5 along outward and 0.2 above the landing, must find stone
                        // 0.2 below within 0.025 on both the landing and the bridge, so the two
                        // pave the same surface.
                        Vector3 ray = landing.position + outward * 1.5f
                                      + lateral * lateralOffset + Vector3.up * .2f;
                        sharedDeck &= WorldContact(landing, ray, Vector3.down, .28f,
                            contactCache, true, out float partDepth) && Mathf.Abs(partDepth - .2f) < .025f;
                        sharedDeck &= WorldContact(bridge, ray, Vector3.down, .28f,
                            contactCache, true, out float bridgeDepth) && Mathf.Abs(bridgeDepth - .2f) < .025f;
                    }
                    bool noSeparateProps = true;
                    int receiverTriangles = 0;
                    // Every vertex referenced by a landing triangle must be no more than 0.8 below
                    // the landing, and at least one index must exist.
                    foreach (MeshFilter filter in landing.GetComponentsInChildren<MeshFilter>(true))
                    {
                        Mesh mesh = filter.sharedMesh;
                        if (!mesh) continue;
                        Vector3[] points = mesh.vertices;
                        for (int sub = 0; sub < mesh.subMeshCount; sub++)
                            foreach (int triangle in mesh.GetTriangles(sub))
                            {
                                receiverTriangles++;
                                noSeparateProps &= filter.transform.TransformPoint(points[triangle]).y
                                    >= landing.position.y - .8f;
                            }
                    }
                    noSeparateProps &= receiverTriangles > 0;
                    // A landing counts only when all four conditions hold; otherwise the reason is
                    // listed together with its deck height.
                    if (pose && masonryRays >= 3 && sharedDeck && noSeparateProps) contacts++;
                    else failures.Add(bridge.parent.name + "/" + landing.name
                                      + " deck=" + landing.position.y.ToString("F2")
                                      + " / pose=" + pose + " / near-wall masonry rays="
                                      + masonryRays + "/9 / shared paving=" + sharedDeck
                                      + " / corbel-free receiver=" + noSeparateProps);
                }
            }
            metrics.landingSlots = landings.Length;
            if (initial) metrics.initialStructuralLandings = contacts;
            else metrics.recycledStructuralLandings = contacts;
            metrics.landingContactFailures.AddRange(failures.Select(f => label + " / " + f));
            Check(activeLandings.Length > 0 && contacts == activeLandings.Length,
                label + " every bridge end has a horizontal stone receiver with embedded masonry and shared paving ("
                + contacts + "/" + activeLandings.Length + ")"
                + (failures.Count == 0 ? "" : " / " + string.Join("; ", failures.Take(6))));
        }
        /// <summary>
        /// Fails when any enabled, active mesh renderer under the stage, other than the cloud sea,
        /// has world bounds touching the corridor box: x from -3.1 to 3.1, y from 0.1 to 4.3 and z
        /// from -5 to 161. This box is narrower than the one in CheckBridgePlacement.
        /// </summary>
        void ClearCorridor(string label)
        {
            Bounds corridor = new(new Vector3(0f, 2.2f, 78f), new Vector3(6.2f, 4.2f, 166f));
            Renderer[] invaders = ruins.GetComponentsInChildren<Renderer>(true).Where(r =>
                r.enabled && r.gameObject.activeInHierarchy && r.GetComponent<MeshFilter>()?.sharedMesh
                && r.name != "Cloud sea beneath ruins" && r.bounds.Intersects(corridor)).ToArray();
            Check(invaders.Length == 0, label + " central visible note corridor stays clear"
                  + (invaders.Length == 0 ? "" : " / " + string.Join(", ", invaders.Take(8).Select(b => b.name))));
        }
        /// <summary>
        /// Short fingerprint of a hierarchy in the form transforms/renderers/distinct meshes,
        /// inactive objects included, or missing for null.
        /// </summary>
        static string GeometrySignature(Transform root)
        {
            if (!root) return "missing";
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            return root.GetComponentsInChildren<Transform>(true).Length + "/"
                   + root.GetComponentsInChildren<Renderer>(true).Length + "/"
                   + filters.Select(m => m.sharedMesh).Where(m => m).Distinct().Count();
        }
        /// <summary>
        /// Identity string of a hierarchy: the sorted entity ids of every transform, of each
        /// distinct mesh and of each distinct material. Sorting makes it independent of hierarchy
        /// order, so reordering or moving objects keeps it, while creating, destroying or swapping
        /// any of them changes it.
        /// </summary>
        static string PoolIdentity(Transform root)
        {
            string transforms = string.Join(",", root.GetComponentsInChildren<Transform>(true)
                .Select(t => t.GetEntityId().ToString())
                .OrderBy(id => id, StringComparer.Ordinal));
            string meshes = string.Join(",", root.GetComponentsInChildren<MeshFilter>(true)
                .Select(f => f.sharedMesh).Where(m => m).Select(m => m.GetEntityId().ToString()).Distinct()
                .OrderBy(id => id, StringComparer.Ordinal));
            string materials = string.Join(",", root.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m).Select(m => m.GetEntityId().ToString()).Distinct()
                .OrderBy(id => id, StringComparer.Ordinal));
            return transforms + "/" + meshes + "/" + materials;
        }
        /// <summary>
        /// Records the four save files in the isolated storage root before any test runs.
        /// </summary>
        void SnapshotFiles()
        {
            foreach (string name in new[] { "library.json", "collections.json", "play-history.json",
                "play-history.json.bak" })
            {
                string path = Path.Combine(GameStorage.Root, name);
                originalFiles[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
        }
        /// <summary>
        /// One check per snapshotted file: an absent file must still be absent, and a present one
        /// must match byte for byte.
        /// </summary>
        void CheckFiles()
        {
            foreach (var item in originalFiles)
            {
                byte[] current = File.Exists(item.Key) ? File.ReadAllBytes(item.Key) : null;
                Check(item.Value == null ? current == null : current != null && item.Value.SequenceEqual(current),
                    "rendering tests preserve isolated " + Path.GetFileName(item.Key));
            }
        }
        /// <summary>
        /// Saves a screenshot and its metrics. Canvases enabled at the start are hidden unless
        /// includeUI is set. The 0.3 s realtime wait and the end-of-frame wait let the scene settle
        /// and finish rendering before the capture.
        /// </summary>
        IEnumerator Capture(string name, bool includeUI = false)
        {
            Canvas[] canvases = app.UI.GetComponentsInChildren<Canvas>(true).Where(c => c.enabled).ToArray();
            if (!includeUI) foreach (Canvas canvas in canvases) canvas.enabled = false;
            yield return new WaitForSecondsRealtime(.3f);
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                File.WriteAllBytes(Path.Combine(folder, name + ".png"), shot.EncodeToPNG());
                // Samples every 337th pixel from index 0. Example: 1920×1080 has 2,073,600 pixels
                // and gives 6,154 samples.
                var pixels = shot.GetPixels32().Where((p, i) => i % 337 == 0).ToArray();
                metrics.captures.Add(new CaptureMetric
                {
                    name = name,
                    width = shot.width,
                    height = shot.height,
                    luminance = pixels.Average(p => (.2126f * p.r + .7152f * p.g + .0722f * p.b) / 255f),
                    phase = ruins ? Convert.ToSingle(Property("DayPhase")) : 0f,
                    ambient = RenderSettings.ambientSkyColor
                });
                // Passes when at least one sample has a channel above 40, so the frame is not
                // entirely near black.
                Check(pixels.Any(p => p.r > 40 || p.g > 40 || p.b > 40), name + " contains rendered world pixels");
                // Magenta-like samples (red and blue above 220, green below 25) must stay under
                // max(3, 0.5% of the samples); 6,154 samples allow at most 30.
                Check(pixels.Count(p => p.r > 220 && p.b > 220 && p.g < 25) < Mathf.Max(3, pixels.Length * .005f),
                    name + " has no visible missing-shader magenta region");
            }
            finally
            {
                Destroy(shot);
                // Every canvas that was enabled is re-enabled here, including when includeUI left
                // them on, and the texture is destroyed even if writing fails.
                foreach (Canvas canvas in canvases) canvas.enabled = true;
            }
        }
        /// <summary>
        /// Rasterizes a mesh's projected triangles into a width×height mask at pixel centres. Rows
        /// run upward from viewport y = 0, matching the bottom-up row order of GetPixels32, so mask
        /// indices line up with captured pixels. A triangle with any vertex at or before the near
        /// plane is skipped entirely, and an unreadable or missing mesh gives an empty mask.
        /// </summary>
        static bool[] ProjectedSilhouette(Camera camera, MeshFilter filter, int width, int height)
        {
            bool[] mask = new bool[width * height];
            Mesh mesh = filter.sharedMesh;
            if (!mesh || !mesh.isReadable) return mask;
            Vector3[] screen = mesh.vertices.Select(v =>
                camera.WorldToViewportPoint(filter.transform.TransformPoint(v))).ToArray();
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                int[] triangles = mesh.GetTriangles(sub);
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    Vector3 a = screen[triangles[i]], b = screen[triangles[i + 1]],
                        c = screen[triangles[i + 2]];
                    if (a.z <= camera.nearClipPlane || b.z <= camera.nearClipPlane || c.z <= camera.nearClipPlane)
                        continue;
                    // Viewport coordinates scaled to pixels; the z from WorldToViewportPoint is
                    // the depth used by the near-plane test above.
                    double ax = a.x * width, ay = a.y * height, bx = b.x * width, by = b.y * height;
                    double cx = c.x * width, cy = c.y * height;
                    double area = Edge2D(ax, ay, bx, by, cx, cy);
                    if (Math.Abs(area) < 1e-6) continue;
                    // Pixel box of the triangle, clamped to the image, so off-screen parts are not
                    // visited.
                    int startX = Mathf.Clamp((int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))), 0, width - 1);
                    int endX = Mathf.Clamp((int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))), 0, width - 1);
                    int startY = Mathf.Clamp((int)Math.Floor(Math.Min(ay, Math.Min(by, cy))), 0, height - 1);
                    int endY = Mathf.Clamp((int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))), 0, height - 1);
                    for (int y = startY; y <= endY; y++)
                        for (int x = startX; x <= endX; x++)
                        {
                            double px = x + .5, py = y + .5;
                            double c0 = Edge2D(ax, ay, bx, by, px, py);
                            double c1 = Edge2D(bx, by, cx, cy, px, py);
                            double c2 = Edge2D(cx, cy, ax, ay, px, py);
                            // Accepts either winding, and pixel centres on an edge count as
                            // covered.
                            if ((c0 >= 0 && c1 >= 0 && c2 >= 0) || (c0 <= 0 && c1 <= 0 && c2 <= 0))
                                mask[y * width + x] = true;
                        }
                }
            }
            return mask;
        }
        /// <summary>
        /// Keeps set pixels whose whole disc of radius 3 (dx² + dy² ≤ 9, 29 pixels) is also set,
        /// and skips a 3-pixel border. Example: a filled 7×7 square keeps only its centre pixel.
        /// This drops edge pixels, whose colour also depends on what lies behind the note.
        /// </summary>
        static List<int> ErodedInterior(bool[] mask, int width, int height)
        {
            List<int> indices = new();
            for (int y = 3; y < height - 3; y++)
                for (int x = 3; x < width - 3; x++)
                {
                    int index = y * width + x;
                    if (!mask[index]) continue;
                    bool interior = true;
                    // The break leaves the inner loop, and the outer loop's interior test stops
                    // the rest.
                    for (int dy = -3; dy <= 3 && interior; dy++)
                        for (int dx = -3; dx <= 3; dx++)
                            if (dx * dx + dy * dy <= 9 && !mask[(y + dy) * width + x + dx])
                            {
                                interior = false;
                                break;
                            }
                    if (interior) indices.Add(index);
                }
            return indices;
        }
        /// <summary>
        /// Renders the camera once into target through a URP single-camera request, then reads
        /// target into a new RGBA32 texture that the caller must destroy. RenderTexture.active is
        /// restored afterwards, and the texture is destroyed if the readback throws.
        /// </summary>
        static Texture2D NativeCameraCapture(Camera camera, RenderTexture target)
        {
            UniversalRenderPipeline.SingleCameraRequest request = new() { destination = target };
            RenderPipeline.SubmitRenderRequest(camera, request);
            RenderTexture previous = RenderTexture.active;
            Texture2D result = new(target.width, target.height, TextureFormat.RGBA32, false);
            try
            {
                RenderTexture.active = target;
                result.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
                result.Apply(false, false);
                return result;
            }
            catch
            {
                Destroy(result);
                throw;
            }
            finally { RenderTexture.active = previous; }
        }
        /// <summary>
        /// Cloud depth A/B: four probe notes are spawned at fixed near and far positions, and the
        /// camera renders the same frame with the cloud renderer on and off. The eroded interior of
        /// each note's crystal may change by at most 1 per channel, while at least 1% of the rest
        /// of the image must change by more than 2. Post-processing, anti-aliasing, canvases, day
        /// phase, camera target, probe notes and render textures are restored or cleaned up in the
        /// finally block.
        /// </summary>
        void CheckCloudNoteDepth(Renderer cloud)
        {
            if (!cloud)
            {
                Check(false, "cloud depth A/B has its actual cloud renderer");
                return;
            }
            Camera camera = app.Stage.Camera;
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            // The original states are saved before the try, so finally can restore them whatever
            // happens.
            bool cloudWasActive = cloud.enabled, postWasActive = data.renderPostProcessing;
            float originalPhase = Convert.ToSingle(Property("DayPhase"));
            AntialiasingMode originalAa = data.antialiasing;
            RenderTexture originalTarget = camera.targetTexture, previousActive = RenderTexture.active;
            Canvas[] hiddenCanvases = app.UI.GetComponentsInChildren<Canvas>(true).Where(c => c.enabled).ToArray();
            List<GameObject> probes = new();
            RenderTexture offscreen = null;
            Texture2D on = null, off = null;
            try
            {
                // Post-processing and anti-aliasing are turned off so that only the cloud toggle
                // can change pixels.
                data.renderPostProcessing = false;
                data.antialiasing = AntialiasingMode.None;
                foreach (Canvas canvas in hiddenCanvases) canvas.enabled = false;
                Invoke("SetDayPhaseForVerification", .42f);

                // direction is read from probes.Count before each Add, giving 0, 2, 4 and 6.
                probes.Add(app.Stage.SpawnNote(new SlashNote { direction = probes.Count * 2 }, false));
                probes.Add(app.Stage.SpawnNote(new SlashNote { direction = probes.Count * 2 }, false));
                probes.Add(app.Stage.SpawnNote(new SlashNote { direction = probes.Count * 2 }, false));
                probes.Add(app.Stage.SpawnNote(new SlashNote { direction = probes.Count * 2 }, false));
                // Two probes sit at z = 2 and two at z = 20, mirrored in x, with the heights
                // swapped between the near and far pairs; the metric names follow this order.
                probes[0].transform.position = new Vector3(-3f, 1.2f, 2f);
                probes[1].transform.position = new Vector3(3f, 2.8f, 2f);
                probes[2].transform.position = new Vector3(-3f, 2.8f, 20f);
                probes[3].transform.position = new Vector3(3f, 1.2f, 20f);
                // Materials of the probe renderers and of the blade line renderers that use either
                // note shader must include DepthOnly and DepthNormals passes.
                Material[] noteMaterials = probes.SelectMany(n => n.GetComponentsInChildren<Renderer>(true))
                    .Concat(app.Stage.GetComponentsInChildren<LineRenderer>(true)
                        .Where(r => r.name == "Energy blade" || r.name == "White blade core"))
                    .Select(r => r.sharedMaterial).Where(m => m && (m.shader.name == "HopSlash/NoteLit"
                                                               || m.shader.name == "HopSlash/ReadableGlow")).Distinct().ToArray();
                Check(noteMaterials.Any(m => m.shader.name == "HopSlash/NoteLit")
                      && noteMaterials.Any(m => m.shader.name == "HopSlash/ReadableGlow")
                      && noteMaterials.All(m => m.FindPass("DepthOnly") >= 0
                                                && m.FindPass("DepthNormals") >= 0),
                    "actual note crystals, direction marks and saber glow participate in depth and SSAO normal prepasses");
                // The render target is screen-sized so that silhouettes computed at the same size
                // line up pixel for pixel; antiAliasing 1 means no MSAA blending at edges.
                int width = Screen.width, height = Screen.height;
                offscreen = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "Cold cloud-note depth A/B",
                    antiAliasing = 1
                };
                offscreen.Create();
                UniversalRenderPipeline.SingleCameraRequest depthRequest = new() { destination = offscreen };
                // Without render-request support the check fails, and the return still runs the
                // finally block.
                bool nativeCapture = RenderPipeline.SupportsRenderRequest(camera, depthRequest);
                Check(nativeCapture, "native production camera supports synchronous URP single-camera depth comparison");
                if (!nativeCapture) return;
                // Silhouettes are computed before the renders, from the same camera pose; each
                // probe must have a Crystal child with a MeshFilter.
                bool[][] silhouettes = probes.Select(n => ProjectedSilhouette(camera,
                    n.transform.Find("Crystal").GetComponent<MeshFilter>(), width, height)).ToArray();
                // Only cloud.enabled differs between the two renders.
                cloud.enabled = true;
                on = NativeCameraCapture(camera, offscreen);
                cloud.enabled = false;
                off = NativeCameraCapture(camera, offscreen);
                File.WriteAllBytes(Path.Combine(folder, "sky-ruins-note-cloud-on.png"), on.EncodeToPNG());
                File.WriteAllBytes(Path.Combine(folder, "sky-ruins-note-cloud-off.png"), off.EncodeToPNG());
                Color32[] onPixels = on.GetPixels32(), offPixels = off.GetPixels32();
                // Union of all silhouettes, used to exclude every note's pixels from the
                // background comparison.
                bool[] anySilhouette = new bool[width * height];
                for (int note = 0; note < probes.Count; note++)
                {
                    bool[] silhouette = silhouettes[note];
                    for (int i = 0; i < anySilhouette.Length; i++) anySilhouette[i] |= silhouette[i];
                    List<int> interior = ErodedInterior(silhouette, width, height);
                    long sum = 0;
                    int maximum = 0;
                    foreach (int index in interior)
                    {
                        int dr = Math.Abs(onPixels[index].r - offPixels[index].r);
                        int dg = Math.Abs(onPixels[index].g - offPixels[index].g);
                        int db = Math.Abs(onPixels[index].b - offPixels[index].b);
                        maximum = Math.Max(maximum, Math.Max(dr, Math.Max(dg, db)));
                        sum += dr + dg + db;
                    }
                    var metric = new CloudNoteMetric
                    {
                        name = note < 2 ? "near " + (note == 0 ? "left" : "right")
                                        : "far " + (note == 2 ? "left" : "right"),
                        position = probes[note].transform.position,
                        interiorPixels = interior.Count,
                        maximumChannelDifference = maximum,
                        meanChannelDifference = interior.Count > 0 ? sum / (interior.Count * 3f) : float.NaN
                    };
                    metrics.cloudNoteDepth.Add(metric);
                    // Each note needs at least 16 eroded interior pixels and a largest channel
                    // delta of at most 1.
                    Check(interior.Count >= 16 && maximum <= 1,
                        metric.name + " actual note mesh interior is unchanged by clouds (" + interior.Count
                        + " eroded pixels, max RGB delta " + maximum + "/255)");
                }

                // The background is every pixel outside all silhouettes, without erosion.
                long backgroundSum = 0;
                int backgroundHit = 0, backgroundChanged = 0;
                for (int i = 0; i < anySilhouette.Length; i++)
                {
                    if (anySilhouette[i]) continue;
                    backgroundHit++;
                    int dr = Math.Abs(onPixels[i].r - offPixels[i].r);
                    int dg = Math.Abs(onPixels[i].g - offPixels[i].g);
                    int db = Math.Abs(onPixels[i].b - offPixels[i].b);
                    int channel = Math.Max(dr, Math.Max(dg, db));
                    backgroundSum += dr + dg + db;
                    // A pixel counts as changed when any channel differs by more than 2.
                    if (channel > 2) backgroundChanged++;
                }
                metrics.cloudBackgroundPixels = backgroundHit;
                metrics.cloudChangedBackgroundPixels = backgroundChanged;
                metrics.cloudBackgroundMeanDifference = backgroundHit > 0 ? backgroundSum / (backgroundHit * 3f) : 0f;
                // At least 1% of background pixels must change, which shows that the cloud was
                // actually rendered in the A/B.
                Check(backgroundHit > 0 && backgroundChanged >= backgroundHit * .01f,
                    "cloud A/B has a real visible background difference outside the note silhouettes ("
                    + backgroundChanged + "/" + backgroundHit + " pixels >2/255)");
            }
            finally
            {
                // The same restoration runs whichever step failed; probes are despawned, and
                // canvases are re-enabled if they still exist.
                cloud.enabled = cloudWasActive;
                data.renderPostProcessing = postWasActive;
                data.antialiasing = originalAa;
                camera.targetTexture = originalTarget;
                RenderTexture.active = previousActive;
                Invoke("SetDayPhaseForVerification", originalPhase);
                foreach (GameObject probe in probes) app.Stage.Despawn(probe);
                foreach (Canvas canvas in hiddenCanvases) if (canvas) canvas.enabled = true;
                if (on) Destroy(on);
                if (off) Destroy(off);
                if (offscreen)
                {
                    offscreen.Release();
                    Destroy(offscreen);
                }
            }
        }
        /// <summary>
        /// Contact mist A/B: for day and night phases at qualities 0 to 2, renders the view with
        /// the material's mist value and with 0. The lower side regions must change, while the
        /// upper middle must stay within 1 per channel.
        /// </summary>
        void CheckCloudSurfaceMist(Renderer cloud)
        {
            if (!cloud || !cloud.sharedMaterial.HasProperty("_CloudContactMist"))
            {
                Check(false, "cloud surface exposes its bounded below-deck contact mist");
                return;
            }
            Camera camera = app.Stage.Camera;
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            // sharedMaterial is edited, so the change applies to every renderer that uses it until
            // the finally block writes the original value back.
            Material material = cloud.sharedMaterial;
            float originalMist = material.GetFloat("_CloudContactMist");
            float originalQuality = Shader.GetGlobalFloat("_SkyRuinsQuality");
            float originalPhase = Convert.ToSingle(Property("DayPhase"));
            bool cloudWasActive = cloud.enabled, postWasActive = data.renderPostProcessing;
            AntialiasingMode originalAa = data.antialiasing;
            RenderTexture originalTarget = camera.targetTexture, previousActive = RenderTexture.active;
            RenderTexture offscreen = null;
            Texture2D withMist = null, withoutMist = null;
            try
            {
                // The original mist must be above 0 and at most 0.02.
                Check(originalMist > 0f && originalMist <= .02f,
                    "cloud contact mist is thin and bounded rather than a new opaque cloud blanket");
                // Fixed 960-wide target with its height taken from the camera aspect, at least 1.
                // Example: an aspect of 16/9 gives 540.
                int width = 960, height = Mathf.Max(1, Mathf.RoundToInt(width / camera.aspect));
                offscreen = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "Cloud sea contact mist native A/B",
                    antiAliasing = 1
                };
                offscreen.Create();
                UniversalRenderPipeline.SingleCameraRequest request = new() { destination = offscreen };
                bool nativeCapture = RenderPipeline.SupportsRenderRequest(camera, request);
                Check(nativeCapture, "native camera supports matched cloud surface mist A/B rendering");
                if (!nativeCapture) return;
                data.renderPostProcessing = false;
                data.antialiasing = AntialiasingMode.None;
                cloud.enabled = true;
                foreach (var item in new[] { ("day", .42f), ("night", .75f) })
                {
                    Invoke("SetDayPhaseForVerification", item.Item2);
                    for (int quality = 0; quality <= 2; quality++)
                    {
                        // Quality is set through the global shader float; the original value is
                        // restored in finally.
                        Shader.SetGlobalFloat("_SkyRuinsQuality", quality);
                        material.SetFloat("_CloudContactMist", originalMist);
                        withMist = NativeCameraCapture(camera, offscreen);
                        material.SetFloat("_CloudContactMist", 0f);
                        withoutMist = NativeCameraCapture(camera, offscreen);
                        string name = "sky-ruins-surface-" + item.Item1 + "-quality-" + quality;
                        File.WriteAllBytes(Path.Combine(folder, name + "-mist-on.png"), withMist.EncodeToPNG());
                        File.WriteAllBytes(Path.Combine(folder, name + "-mist-off.png"), withoutMist.EncodeToPNG());
                        Color32[] on = withMist.GetPixels32(), off = withoutMist.GetPixels32();
                        var metric = new CloudSurfaceMetric
                        {
                            lighting = item.Item1,
                            quality = quality,
                            width = width,
                            height = height,
                            contactMist = originalMist
                        };
                        long meanSum = 0;
                        for (int y = 0; y < height; y++)
                            for (int x = 0; x < width; x++)
                            {
                                int index = y * width + x;
                                int r = Math.Abs(on[index].r - off[index].r);
                                int g = Math.Abs(on[index].g - off[index].g);
                                int b = Math.Abs(on[index].b - off[index].b);
                                int max = Math.Max(r, Math.Max(g, b));
                                // Texture rows run bottom-up, so y < height / 2 is the lower half
                                // of the image; the middle 20% of columns is excluded.
                                if (y < height / 2 && (x < width * .4f || x > width * .6f))
                                {
                                    metric.lowerSidePixels++;
                                    meanSum += r + g + b;
                                    if (max > 0) metric.changedLowerSidePixels++;
                                }
                                // Upper region: above 60% of the height and inside the central 25%
                                // of columns.
                                if (y > height * .6f && x > width * .375f && x < width * .625f)
                                {
                                    metric.upperMiddlePixels++;
                                    metric.maximumUpperMiddleDifference = Math.Max(
                                        metric.maximumUpperMiddleDifference, max);
                                }
                            }
                        metric.lowerSideMeanDifference = metric.lowerSidePixels > 0
                            ? meanSum / (metric.lowerSidePixels * 3f) : 0f;
                        metrics.cloudSurface.Add(metric);
                        // At least 0.1% of the lower side pixels must change at all. Example: at
                        // 960×540 there are 270 rows × 767 columns = 207,090 pixels, so at least
                        // 208 must change.
                        Check(metric.lowerSidePixels > 0
                              && metric.changedLowerSidePixels >= metric.lowerSidePixels * .001f,
                            item.Item1 + " quality " + quality
                            + " actual below-deck contact mist changes the lower cloud/tower view ("
                            + metric.changedLowerSidePixels + " pixels)");
                        // The upper middle must hold more than 100 pixels and change by at most 1
                        // in any channel.
                        Check(metric.upperMiddlePixels > 100
                              && metric.maximumUpperMiddleDifference <= 1,
                            item.Item1 + " quality " + quality
                            + " below-deck mist leaves the upper central view unchanged (max "
                            + metric.maximumUpperMiddleDifference + "/255)");
                        // Textures are freed on each iteration and the fields nulled, so finally
                        // does not destroy them again.
                        Destroy(withMist);
                        withMist = null;
                        Destroy(withoutMist);
                        withoutMist = null;
                    }
                }
                // Added directly to checks, so it does not affect failed; it reaches the report
                // with the next Check.
                checks.Add("SCOPE Cloud surface A/B proves thin suspended mist is rendered below the viewpoint and does not fog the upper central view. Surface softness and absence of ray bands still require actual image review; this comparison does not certify source-reference fidelity.");
            }
            finally
            {
                // The original mist, the enabled state, camera settings, day phase and global
                // quality are all put back here.
                material.SetFloat("_CloudContactMist", originalMist);
                cloud.enabled = cloudWasActive;
                data.renderPostProcessing = postWasActive;
                data.antialiasing = originalAa;
                camera.targetTexture = originalTarget;
                RenderTexture.active = previousActive;
                Invoke("SetDayPhaseForVerification", originalPhase);
                Shader.SetGlobalFloat("_SkyRuinsQuality", originalQuality);
                if (withMist) Destroy(withMist);
                if (withoutMist) Destroy(withoutMist);
                if (offscreen)
                {
                    offscreen.Release();
                    Destroy(offscreen);
                }
            }
        }
        /// <summary>
        /// Smoothstep written independently of the stage: clamps (value - low) / (high - low) to
        /// [0,1] and returns 3t² - 2t³. Example: low -12, high 10 and value -1 give t = 0.5 and a
        /// result of 0.5. high must differ from low.
        /// </summary>
        static double IndependentSmooth(double low, double high, double value)
        {
            double clipped = Math.Max(0, Math.Min(1, (value - low) / (high - low)));
            return clipped * clipped * (3 - 2 * clipped);
        }
        /// <summary>
        /// Snapshot of the lighting state that the cycle check compares between samples.
        /// </summary>
        private struct CycleSample
        {
            public float day, twilight, power, shadow;
            public Color ambient, zenith, horizon;
            public Light key;
            /// <summary>
            /// power is the larger of the sun and moon intensity globals, and shadow is the current
            /// RenderSettings.sun's strength, or 0 when there is none. key is that light itself, so
            /// a change of reference marks a handover.
            /// </summary>
            public static CycleSample Read() => new()
            {
                day = Shader.GetGlobalFloat("_SkyRuinsDay"),
                twilight = Shader.GetGlobalFloat("_SkyRuinsDusk"),
                power = Mathf.Max(Shader.GetGlobalFloat("_SkyRuinsSunIntensity"),
                    Shader.GetGlobalFloat("_SkyRuinsMoonIntensity")),
                shadow = RenderSettings.sun ? RenderSettings.sun.shadowStrength : 0f,
                key = RenderSettings.sun,
                ambient = RenderSettings.ambientSkyColor,
                zenith = Shader.GetGlobalColor("_SkyRuinsZenithColor"),
                horizon = Shader.GetGlobalColor("_SkyRuinsHorizonColor")
            };
        }
        /// <summary>
        /// Sweeps the day phase over 1001 points from 0 to 1 and compares the stage with values
        /// computed here: daylight and twilight from the sun elevation, sun and moon directions,
        /// light orientations and shadow strengths. Each sample is also compared with the state one
        /// 60 Hz frame later to bound per-frame changes. The original phase is restored in finally.
        /// </summary>
        void CheckTwilightCycle()
        {
            Light sun = ruins.GetComponentsInChildren<Light>(true)
                .FirstOrDefault(l => l.name == "Sky ruins physical sun");
            Light moon = ruins.GetComponentsInChildren<Light>(true)
                .FirstOrDefault(l => l.name == "Sky ruins opposition moon");
            float originalPhase = Convert.ToSingle(Property("DayPhase"));
            // The flags start true and are ANDed over all samples; the counters accumulate across
            // the sweep.
            bool phaseClamp = true, celestial = true, shadows = true;
            int dawnSeconds = 0, duskSeconds = 0, handovers = 0;
            bool fastShadows = true, started = false;
            CycleSample previous = default;
            const double latitude = 0.8988445647770796; // 51.5 degrees
            const double northSlope = 0.20943951023931953; // 12 degrees
            // 1000 intervals sampled at both ends give 1001 points.
            const int samples = 1000;
            try
            {
                for (int i = 0; i <= samples; i++)
                {
                    // Sample one whole orbit; each step stands for 0.6 seconds of the day.
                    float phase = i * .001f;
                    Invoke("SetDayPhaseForVerification", phase);
                    // Hour angle: phase 0.25 gives 0, the highest point, where height =
                    // cos(latitude - northSlope), an elevation of 50.5 degrees. At phase 0.75 the
                    // elevation is -26.5 degrees.
                    double angle = (phase - .25) * 2d * Math.PI;
                    double height = Math.Sin(latitude) * Math.Sin(northSlope)
                                    + Math.Cos(latitude) * Math.Cos(northSlope) * Math.Cos(angle);
                    // Clamped before Asin so that rounding just past ±1 cannot give NaN.
                    double elevation = Math.Asin(Math.Max(-1d, Math.Min(1d, height))) * 180d / Math.PI;
                    // The day factor rises smoothly from an elevation of -12 to 10 degrees.
                    double expectedDay = IndependentSmooth(-12, 10, elevation);
                    // Twilight rises from -14 to -3 degrees and falls from 5 to 18 degrees, so it
                    // peaks near the horizon and is zero at noon and in deep night.
                    double expectedTwilight = IndependentSmooth(-14, -3, elevation)
                                              * (1 - IndependentSmooth(5, 18, elevation));
                    CycleSample observed = CycleSample.Read();
                    // Both the shader globals and the stage's static DaylightAt and TwilightAt
                    // must match within small tolerances.
                    phaseClamp &= Math.Abs(observed.day - expectedDay) < .00004
                        && Math.Abs(observed.twilight - expectedTwilight) < .00004
                        && Math.Abs(SkyRuinsStage.DaylightAt((float)elevation) - expectedDay) < .00001
                        && Math.Abs(SkyRuinsStage.TwilightAt((float)elevation) - expectedTwilight) < .00001;
                    // Count the steps of strong twilight on the rising and the setting side.
                    if (i < samples && expectedTwilight >= .5)
                    {
                        // sin(angle) < 0 for phases before 0.25 or after 0.75, the rising half
                        // toward the highest point. The last sample is skipped because phase 1
                        // repeats phase 0.
                        if (Math.Sin(angle) < 0) dawnSeconds++;
                        else duskSeconds++;
                    }

                    // Independent celestial basis for the fixed site and inclined orbit.
                    double lx = -Math.Cos(northSlope) * Math.Sin(angle);
                    // lx and ly are the horizontal components of the orbit direction at this site;
                    // height is the vertical one.
                    double ly = Math.Cos(latitude) * Math.Sin(northSlope)
                                - Math.Sin(latitude) * Math.Cos(northSlope) * Math.Cos(angle);
                    double tilt = 2.6179938779914944; // 150 degrees
                    // The horizontal pair is rotated by tilt about the vertical axis to give the
                    // expected world sun direction.
                    Vector3 expectedSun = new((float)(Math.Cos(tilt) * lx + Math.Sin(tilt) * ly), (float)height,
                        (float)(-Math.Sin(tilt) * lx + Math.Cos(tilt) * ly));
                    // Casting a missing property's null to Vector3 throws and ends the run.
                    Vector3 shaderSun = (Vector3)Property("SunDirection");
                    Vector3 shaderMoon = (Vector3)Property("MoonDirection");
                    // The moon must be exactly opposite the sun, and each light's forward must
                    // point against its direction, that is from the sky toward the scene.
                    celestial &= sun && moon && Vector3.Distance(shaderSun, expectedSun) < .0001f
                        && Vector3.Distance(shaderMoon, -expectedSun) < .0001f
                        && Vector3.Dot(-sun.transform.forward, expectedSun) > .9999f
                        && Vector3.Dot(-moon.transform.forward, -expectedSun) > .9999f
                        && Vector3.Distance((Vector3)Shader.GetGlobalVector("_SkyRuinsSunDirection"), expectedSun) < .0001f
                        && Vector3.Distance((Vector3)Shader.GetGlobalVector("_SkyRuinsMoonDirection"), -expectedSun) < .0001f;
                    // Sun shadow strength must follow 0.76 times a smoothstep from 0.3 to 7
                    // degrees of elevation, and moon shadow strength 0.82 times the same
                    // smoothstep on negative elevation.
                    shadows &= sun && moon
                        && Math.Abs(sun.shadowStrength - .76 * IndependentSmooth(.3, 7, elevation)) < .00002
                        && Math.Abs(moon.shadowStrength - .82 * IndependentSmooth(.3, 7, -elevation)) < .00002;
                    // started keeps the default first previous sample from counting. The key light
                    // may change only twice per orbit, and both lights must be almost shadowless
                    // when it does.
                    if (started && previous.key != observed.key)
                    {
                        handovers++;
                        // Both opposite lights must be nearly shadowless when the key light changes.
                        fastShadows &= sun && moon && sun.shadowStrength < .002f && moon.shadowStrength < .002f;
                    }
                    // previous holds the main sample, not the frame-later one read below.
                    previous = observed;
                    started = true;

                    // Compare with the state one 60Hz frame later.
                    Invoke("SetDayPhaseForVerification", phase + 1f / 36000f);
                    // With 1000 steps of 0.6 s the cycle lasts 600 s, so 1/36000 of a phase is
                    // 1/60 s.
                    CycleSample frame = CycleSample.Read();
                    metrics.maximumDayFrameChange = Mathf.Max(metrics.maximumDayFrameChange,
                        Mathf.Abs(frame.day - observed.day));
                    metrics.maximumTwilightFrameChange = Mathf.Max(metrics.maximumTwilightFrameChange,
                        Mathf.Abs(frame.twilight - observed.twilight));
                    metrics.maximumKeyPowerFrameChange = Mathf.Max(metrics.maximumKeyPowerFrameChange,
                        Mathf.Abs(frame.power - observed.power));
                    metrics.maximumShadowFrameChange = Mathf.Max(metrics.maximumShadowFrameChange,
                        Mathf.Abs(frame.shadow - observed.shadow));
                    // Colour changes are measured as RGBA distance, and the largest of the
                    // ambient, zenith and horizon changes is kept.
                    float ambientChange = Mathf.Max(Vector4.Distance(frame.ambient, observed.ambient),
                        Vector4.Distance(frame.zenith, observed.zenith),
                        Vector4.Distance(frame.horizon, observed.horizon));
                    metrics.maximumAmbientFrameChange = Mathf.Max(metrics.maximumAmbientFrameChange, ambientChange);
                }

                // Steps times 0.6 s; the 45–70 s window allows 75 to 116 steps of strong twilight
                // on each side.
                metrics.dawnTwilightSeconds = dawnSeconds * .6f;
                metrics.duskTwilightSeconds = duskSeconds * .6f;
                Check(phaseClamp && metrics.dawnTwilightSeconds >= 45f && metrics.dawnTwilightSeconds <= 70f
                    && metrics.duskTwilightSeconds >= 45f && metrics.duskTwilightSeconds <= 70f,
                    "1001 independent orbit samples retain broad morning and evening twilight ("
                    + metrics.dawnTwilightSeconds.ToString("F1") + "s / "
                    + metrics.duskTwilightSeconds.ToString("F1")
                    + "s at >=0.5 warmth)");
                // Exactly two handovers are required over the orbit.
                Check(celestial && shadows && handovers == 2 && fastShadows,
                    "both actual lights and sky follow the independent orbit while two directional handovers occur with negligible shadows");
                Check(metrics.maximumDayFrameChange < .0008f
                      && metrics.maximumTwilightFrameChange < .0016f
                      && metrics.maximumKeyPowerFrameChange < .01f
                      && metrics.maximumShadowFrameChange < .002f
                      && metrics.maximumAmbientFrameChange < .003f,
                    "1001 actual 60Hz state comparisons keep daylight, twilight, key intensity, shadow and ambient/sky colors continuous through the loop");
            }
            finally { Invoke("SetDayPhaseForVerification", originalPhase); }
        }
        /// <summary>
        /// The SKY RUINS pass: waits for the demo song, selects stage 2, audits the authored
        /// source modules and the sixteen pooled chunks, flies the simulated seconds so every
        /// chunk is recycled and audits again, then runs the cloud A/B renders, the day cycle and
        /// captures, and finally requires the library files to be untouched. Without the authored
        /// models there is no geometry to audit, so the pass stops after reporting that.
        /// </summary>
        IEnumerator Run()
        {
            // Waits up to 180 s of realtime for the app to exist, be idle and have a selected song
            // with a clip and analysis; the timeout exception becomes a failed check in Start.
            double deadline = Time.realtimeSinceStartupAsDouble + 180;
            while ((app = HopSlashApp.Instance) == null || app.Busy || app.SelectionLoading || !app.Selected?.clip || app.Selected.analysis == null)
            {
                if (Time.realtimeSinceStartupAsDouble > deadline) throw new TimeoutException("Bundled demo startup exceeded 180 seconds.");
                yield return null;
            }
            // Files and settings are captured before any setting is changed.
            SnapshotFiles();
            originalSettings = JsonUtility.ToJson(app.Settings);
            metrics.version = Application.version;
            // These settings are changed for the run; Start restores the captured JSON and saves
            // it.
            app.Settings.master = 0; app.Settings.muteWhenUnfocused = false; app.Settings.reducedMotion = false;
            yield return SetStage(2);
            // The search includes an inactive stage component; stage stays null when stage 2 has
            // none, which the next check reports.
            SkyRuinsStage stage = app.Stage.GetComponentInChildren<SkyRuinsStage>(true);
            ruins = stage;
            // The stage retries its model modules every three seconds of stage time.
            deadline = Time.realtimeSinceStartupAsDouble + 10;
            while (stage && !stage.ModelsReady && Time.realtimeSinceStartupAsDouble < deadline) yield return null;
            // Also requires exactly 16 chunks.
            Check(stage && stage.ModelsReady && stage.ChunkCount == 16, "SKY RUINS builds its sixteen pooled chunks from the authored model modules");
            // Without models only the file comparison runs; Start still restores the settings and
            // reports.
            if (!stage || !stage.ModelsReady) { CheckFiles(); yield break; }
            string[] towers = { "RuinTowerA", "RuinTowerB", "RuinTowerC" };
            // Style indexes follow the array order, so RuinTowerA uses style 0. A missing resource
            // makes ResourceGeometry throw on null, which ends the run through Start.
            for (int style = 0; style < towers.Length; style++) CheckGothicResource(Resources.Load<GameObject>("SkyRuins/" + towers[style]), style);
            CheckBridgeResource(Resources.Load<GameObject>("SkyRuins/BridgeSpan"));
            CheckLandingResource(Resources.Load<GameObject>("SkyRuins/BridgeLanding"));
            // Collected once with inactive objects included; the recycled pass inspects these same
            // references in their new poses.
            Transform[] all = ruins.GetComponentsInChildren<Transform>(true);
            Transform[] bridges = all.Where(t => t.name.StartsWith("Side bridge ", StringComparison.Ordinal)).ToArray();
            Transform[] landings = all.Where(t => t.name.StartsWith("Bridge landing ", StringComparison.Ordinal)).ToArray();
            metrics.chunks = stage.ChunkCount;
            metrics.transforms = all.Length;
            metrics.renderers = ruins.GetComponentsInChildren<Renderer>(true).Length;
            metrics.landingSlots = landings.Length;
            // Two passes with the same checks, first as built and then after the flight, labelled
            // initial and recycled.
            foreach (bool initial in new[] { true, false })
            {
                string label = initial ? "initial" : "recycled";
                if (!initial)
                {
                    // Sixty-second steps, the stage's own clamp, carry every chunk past the pool
                    // length several times.
                    metrics.travelBefore = stage.Travel;
                    // 100 calls of 60 s for the default 6000 s, with no yield in between.
                    for (float flown = 0; flown < metrics.simulatedSeconds; flown += 60f) stage.Tick(60f, 0f, 0f, false);
                    metrics.travelAfter = stage.Travel;
                    // One frame passes so that the moved pool is rendered before the recycled
                    // checks and capture.
                    yield return null;
                }
                // Order within a pass: bays, tower contacts, placement, directions, fog, landings
                // and the corridor, then a screenshot.
                CheckBridgeBays(label, bridges, initial);
                CheckBridgeContacts(label, bridges, initial);
                CheckBridgePlacement(label, bridges, initial);
                CheckBridgeDirections(label, bridges, initial);
                CheckFarHaze(label, initial);
                CheckStructuralLandings(label, bridges, landings, initial);
                ClearCorridor(label);
                yield return Capture("sky-ruins-" + label);
            }
            // Runs after both passes; it re-lays out one live span and restores it.
            CheckSupportedBridgeLengths(bridges);
            // Found by name; if it is absent, both cloud checks fail at their first step.
            Renderer cloud = ruins.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name == "Cloud sea beneath ruins");
            CheckCloudNoteDepth(cloud);
            CheckCloudSurfaceMist(cloud);
            CheckTwilightCycle();
            // The last screenshot keeps the UI canvases on.
            yield return Capture("sky-ruins-with-ui", true);
            // Save files are compared only after every rendering test.
            CheckFiles();
        }
        /// <summary>
        /// Selects a stage through the settings, applies them and waits two frames before
        /// confirming that the index was kept.
        /// </summary>
        IEnumerator SetStage(int index)
        {
            app.Settings.stage = index;
            app.ApplySettings(false);
            // The two frames let the applied settings take effect before the check reads them
            // back.
            yield return null;
            yield return null;
            Check(app.Settings.stage == index,
                "stage " + index + " remains selected after Clamp and Apply");
        }

        /// <summary>
        /// Runs once the component exists: prepares the output folder, marks VerificationRunner
        /// active, listens to the log and drives Run. It then restores settings and state, writes
        /// the final check and, outside the editor, quits with exit code 1 on failure.
        /// </summary>
        IEnumerator Start()
        {
            folder = Path.Combine(GameStorage.Root, "Verification");
            Directory.CreateDirectory(folder);
            report = Path.Combine(folder, "sky-ruins-verification.txt");
            wasActive = VerificationRunner.Active;
            VerificationRunner.Active = true;
            // Log stays subscribed until the final check has been recorded, so errors logged
            // during restoration also fail the run.
            Application.logMessageReceived += Log;
            // Run is advanced by hand because C# forbids yield inside a try that has a catch;
            // MoveNext is wrapped instead, and the yield happens outside the try.
            IEnumerator run = Run();
            while (true)
            {
                bool moved;
                object current;
                try
                {
                    // Only exceptions raised while Run itself advances are caught here;
                    // enumerators that Run yields, such as SetStage and Capture, are run by Unity
                    // as nested coroutines.
                    moved = run.MoveNext();
                    current = moved ? run.Current : null;
                }
                catch (Exception exception)
                {
                    // GetBaseException gives the innermost cause, such as the stage exception
                    // behind a reflection TargetInvocationException.
                    Check(false, "verification exception: " + exception.GetBaseException().Message);
                    break;
                }
                if (!moved) break;
                yield return current;
            }
            // Restored only when Run reached the settings capture; a running game is finished
            // first.
            if (app && originalSettings != null)
            {
                if (app.Running) app.Finish(false);
                app.Settings = JsonUtility.FromJson<GameSettings>(originalSettings);
                app.ApplySettings(false);
                app.Settings.Save();
            }
            // failed also reflects errors caught by Log, so logged errors fail the run here.
            Check(!failed, "isolated sky ruins regression complete");
            Application.logMessageReceived -= Log;
            VerificationRunner.Active = wasActive;
            // Exit code 1 signals failure to the calling process; in the editor the play session
            // keeps running.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            // Destroys only the component; its GameObject remains.
            Destroy(this);
        }

        /// <summary>
        /// Snapshot of render settings and camera state. Matches compares two snapshots: references
        /// by identity, colours through Near and floats within fixed tolerances.
        /// </summary>
        struct EnvironmentState
        {
            public Material sky;
            public Texture reflection;
            public Light selectedSun;
            public bool cameraDepth;
            public Color fog, ambientSky, ambientEquator, ambientGround;
            public float far, reflectionIntensity, density;
            public AmbientMode mode;
            public static EnvironmentState Read(Camera camera) => new()
            {
                sky = RenderSettings.skybox,
                reflection = RenderSettings.customReflectionTexture,
                selectedSun = RenderSettings.sun,
                cameraDepth = camera.GetUniversalAdditionalCameraData().requiresDepthTexture,
                fog = RenderSettings.fogColor,
                ambientSky = RenderSettings.ambientSkyColor,
                ambientEquator = RenderSettings.ambientEquatorColor,
                ambientGround = RenderSettings.ambientGroundColor,
                far = camera.farClipPlane,
                reflectionIntensity = RenderSettings.reflectionIntensity,
                density = RenderSettings.fogDensity,
                mode = RenderSettings.ambientMode
            };
            /// <summary>
            /// Squared RGBA difference below 0.0001, which is a distance below 0.01. Example: a red
            /// difference of 0.009 alone passes, while 0.011 fails.
            /// </summary>
            private static bool Near(Color a, Color b)
            {
                Vector4 d = new(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
                return d.sqrMagnitude < .0001f;
            }
            public bool Matches(EnvironmentState other) => sky == other.sky
                && reflection == other.reflection && selectedSun == other.selectedSun
                && cameraDepth == other.cameraDepth
                && Near(fog, other.fog) && Near(ambientSky, other.ambientSky)
                && Near(ambientEquator, other.ambientEquator)
                && Near(ambientGround, other.ambientGround)
                && Mathf.Abs(far - other.far) < .01f
                && Mathf.Abs(reflectionIntensity - other.reflectionIntensity) < .001f
                && Mathf.Abs(density - other.density) < .00001f && mode == other.mode;
        }
    }
}
