/*
 * Runs an isolated regression of the sky shader's moon and writes pass/fail lines plus JSON
 * metrics to a verification folder. Begin creates the component only when storage is isolated and
 * the command line asks for it. Start then builds an offscreen camera with the sky material and
 * saves the global shader values it will overwrite. It runs RenderCases and
 * CheckHiddenAndOccluded, then restores those values in a finally block. Each case renders twice,
 * with moon visibility 0 and then 1, and the pixels that change are treated as the moon. Any
 * failed check makes a player build exit with code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HopSlash
{
    public sealed class MoonProjectionVerification : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Nothing is spawned unless both conditions hold, so ordinary play never runs the
            // verifier.
            if (!GameStorage.Isolated ||
                !Environment.GetCommandLineArgs().Contains("--verify-moon-projection")) return;
            VerificationRunner.Active = true;
            var controller = new GameObject("Explicit isolated lunar projection verification");
            controller.AddComponent<MoonProjectionVerification>();
        }

        [Serializable]
        private sealed class Sample
        {
            public string name;
            public int width, height, visiblePixels, diameterX, diameterY;
            public float fov, roll, expectedDiameter, expectedX, expectedY;
            public float measuredX, measuredY, radialAspect, circularFill;
        }

        [Serializable]
        private sealed class Metrics
        {
            public List<Sample> samples = new List<Sample>();
        }

        /// <summary>
        /// Result lines in the order the checks ran; Check rewrites the report file with all of
        /// them each time.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        private readonly Metrics metrics = new Metrics();
        private string folder, report;
        /// <summary>
        /// Set by the first failing check and never cleared; it decides the final summary and the
        /// exit code.
        /// </summary>
        private bool failed;

        /// <summary>
        /// Both files are rewritten on every call, so they reflect progress even if the run stops
        /// partway. This needs folder and report, which Start sets before subscribing Log or
        /// running any check.
        /// </summary>
        private void Check(bool ok, string description)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + description);
            File.WriteAllLines(report, checks);
            File.WriteAllText(Path.Combine(folder, "moon-projection-metrics.json"),
                JsonUtility.ToJson(metrics, true));
        }

        /// <summary>
        /// While subscribed, any error, exception or failed assert logged anywhere becomes a
        /// failing check.
        /// </summary>
        private void Log(string text, string stack, LogType type)
        {
            if (type is LogType.Error or LogType.Exception or LogType.Assert)
                Check(false, "runtime: " + text);
        }

        /// <summary>
        /// Renders the camera synchronously into target through a URP single-camera request. The
        /// result is copied into a new CPU-readable texture that the caller must destroy. The
        /// previously active render texture is restored either way, and the new texture is
        /// destroyed if readback throws.
        /// </summary>
        private static Texture2D Capture(Camera camera, RenderTexture target)
        {
            RenderPipeline.SubmitRenderRequest(camera, new UniversalRenderPipeline.SingleCameraRequest
            { destination = target });
            var previous = RenderTexture.active; var image = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false);
            try { RenderTexture.active = target; image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false); image.Apply(false, false); return image; }
            catch { UnityEngine.Object.Destroy(image); throw; }
            finally { RenderTexture.active = previous; }
        }

        /// <summary>
        /// Largest absolute difference over red, green and blue, ignoring alpha. For example,
        /// (10,20,30) against (15,18,40) gives 10.
        /// </summary>
        private static int Difference(Color32 a, Color32 b) => Math.Max(Math.Abs(a.r - b.r),
            Math.Max(Math.Abs(a.g - b.g), Math.Abs(a.b - b.b)));

        /// <summary>
        /// Pixels whose Difference between the moon-on and moon-off renders is 12 or more count as
        /// moon. From them it gathers the bounding box, the count and the first and second moments
        /// of pixel centers, then derives the disc's shape and position.
        /// </summary>
        private static Sample Measure(string name, Texture2D on, Texture2D off,
            float fov, float roll, Vector2 center)
        {
            int width = on.width, height = on.height;
            var a = on.GetPixels32(); var b = off.GetPixels32();
            int minX = width, maxX = -1, minY = height, maxY = -1, count = 0;
            double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                if (Difference(a[i], b[i]) < 12) continue;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); count++;
                // Pixel centers sit at +0.5, so the moments use the same coordinates as the box
                // midpoint.
                double px = x + 0.5, py = y + 0.5;
                sx += px; sy += py; sxx += px * px; syy += py * py; sxy += px * py;
            }
            // With no moon pixels, maxX stays -1 and minX stays width, so the clamp gives 0 and
            // circularFill later becomes 0.
            int dx = Math.Max(0, maxX - minX + 1), dy = Math.Max(0, maxY - minY + 1);
            double mx = count > 0 ? sx / count : 0, my = count > 0 ? sy / count : 0;
            double vx = count > 0 ? sxx / count - mx * mx : 0, vy = count > 0 ? syy / count - my * my : 0;
            // vx, vy and vxy form the covariance of the moon pixels, and small and large are its
            // two eigenvalues. So sqrt(large/small) is the ratio of the principal axes: 1 for a
            // disc and larger for an ellipse. The 1e-6 floor keeps the division finite for a line
            // or a single pixel.
            double vxy = count > 0 ? sxy / count - mx * my : 0, root = Math.Sqrt(
                Math.Max(0, (vx - vy) * (vx - vy) + 4 * vxy * vxy));
            double small = Math.Max(1e-6, (vx + vy - root) * .5), large = Math.Max(1e-6, (vx + vy + root) * .5);
            float discRadius = 0.13f;
            // The expected diameter ignores fov. Read as the sine of the angular radius,
            // r/sqrt(1-r²) is its tangent, and dividing by tan(37.5°) scales it to a 75-degree
            // vertical view. For height 576 this is 576 × 0.1311 / 0.7673 ≈ 98.4 px. discRadius
            // must match the radius RenderCases sets.
            float expected = height * discRadius / Mathf.Sqrt(1 - discRadius * discRadius) /
                Mathf.Tan(Mathf.Deg2Rad * 37.5f);
            // The measured center is the bounding-box midpoint, so minX 10 and maxX 19 give 15.0.
            // circularFill divides the count by the area of the ellipse inscribed in the box,
            // π·dx·dy/4, so a filled disc scores near 1.
            return new Sample
            {
                name = name, width = width, height = height, fov = fov, roll = roll,
                visiblePixels = count, diameterX = dx, diameterY = dy,
                expectedDiameter = expected, expectedX = center.x * width,
                expectedY = center.y * height, measuredX = (minX + maxX + 1) * .5f,
                measuredY = (minY + maxY + 1) * .5f, radialAspect = (float)Math.Sqrt(large / small),
                circularFill = dx > 0 && dy > 0 ? count / (Mathf.PI * dx * dy * .25f) : 0
            };
        }

        /// <summary>
        /// The sample is stored before checking, so failing samples still reach the metrics file.
        /// The checks require roundness (over 1000 pixels, sides within 2 px, axis ratio at most
        /// 1.025, fill within 4%). They also require a diameter within 3 px of the expected one and
        /// a center within 1.5 px of the viewport point in pixels.
        /// </summary>
        private void CheckSample(Sample sample)
        {
            metrics.samples.Add(sample);
            Check(sample.visiblePixels > 1000 && Math.Abs(sample.diameterX - sample.diameterY) <= 2 &&
                  sample.radialAspect <= 1.025f && sample.circularFill > .96f && sample.circularFill < 1.04f,
                sample.name + " production moon is circular in native pixels (" + sample.diameterX + "x" +
                sample.diameterY + ", axis ratio " + sample.radialAspect.ToString("F4") + ")");
            Check(Math.Abs(sample.diameterX - sample.expectedDiameter) <= 3 &&
                  Math.Abs(sample.diameterY - sample.expectedDiameter) <= 3,
                sample.name + " apparent lunar diameter retains the 75-degree reference size across FOV/aspect (expected " +
                sample.expectedDiameter.ToString("F2") + "px)");
            Check(Math.Abs(sample.measuredX - sample.expectedX) <= 1.5f &&
                  Math.Abs(sample.measuredY - sample.expectedY) <= 1.5f,
                sample.name + " lunar center follows the projected world direction including camera roll");
        }

        /// <summary>
        /// Pins the sky's global inputs so only the moon differs between renders: blank noise, full
        /// day, zero sun and moon intensity and dark sky colors. It then sweeps three resolutions
        /// of height 576, four fields of view, two rolls and four viewport points. That gives 96
        /// samples, each measured from an off and an on capture.
        /// </summary>
        private void RenderCases(Camera camera, Texture3D blank)
        {
            Shader.SetGlobalTexture("_SkyRuinsCloudNoise", blank);
            Shader.SetGlobalTexture("_OceanMoonTexture", Resources.Load<Texture2D>("Environment/MoonAlbedo"));
            Shader.SetGlobalFloat("_SkyRuinsMoonDiscRadius", .13f);
            Shader.SetGlobalFloat("_SkyRuinsDay", 1); Shader.SetGlobalFloat("_SkyRuinsDusk", 0);
            Shader.SetGlobalFloat("_SkyRuinsDim", 0); Shader.SetGlobalFloat("_SkyRuinsQuality", 0);
            Shader.SetGlobalFloat("_SkyRuinsSunIntensity", 0); Shader.SetGlobalFloat("_SkyRuinsMoonIntensity", 0);
            Shader.SetGlobalVector("_SkyRuinsSunDirection", new Vector3(0, .6f, -.8f));
            Shader.SetGlobalColor("_SkyRuinsZenithColor", new Color(.01f, .02f, .03f));
            Shader.SetGlobalColor("_SkyRuinsHorizonColor", new Color(.01f, .02f, .03f));
            var resolutions = new[] { new Vector2Int(1024, 576), new Vector2Int(768, 576),
                new Vector2Int(1344, 576) };
            // Widescreen anchor plus 4:3 and ultrawide FOV/roll/corner anchors. Every
            // visibility-off and visibility-on render uses synchronous native pixels.
            var centers = new Vector2[] { new Vector2(.5f, .5f), new Vector2(.2f, .73f),
                new Vector2(.8f, .73f), new Vector2(.15f, .83f) };
            foreach (var resolution in resolutions)
            {
                var target = new RenderTexture(resolution.x, resolution.y, 24,
                    RenderTextureFormat.ARGB32) { antiAliasing = 1 };
                target.Create(); camera.targetTexture = target;
                // Set explicitly so the projection uses the target's width-to-height ratio.
                camera.aspect = (float)resolution.x / resolution.y;
                try
                {
                    foreach (float fov in new[] { 55f, 75f, 100f, 120f })
                    foreach (var roll in new[] { 0f, 27f })
                    {
                        camera.fieldOfView = fov; camera.transform.rotation = Quaternion.Euler(0, 0, roll);
                        for (int center = 0; center < centers.Length; center++)
                        {
                            var viewport = centers[center];
                            // The direction is taken after fov and roll are applied, so a correct
                            // projection centers the disc on this viewport point. With roll 27,
                            // the same point maps to a rotated world direction.
                            Shader.SetGlobalVector("_SkyRuinsMoonDirection", camera.ViewportPointToRay(
                                new Vector3(viewport.x, viewport.y, 0)).direction);
                            Texture2D on = null, off = null;
                            try
                            {
                                // Only visibility changes between these two captures, so any
                                // difference comes from the moon.
                                Shader.SetGlobalFloat("_SkyRuinsMoonVisibility", 0);
                                off = Capture(camera, target);
                                Shader.SetGlobalFloat("_SkyRuinsMoonVisibility", 1);
                                on = Capture(camera, target);
                                string label = resolution.x + "x" + resolution.y + "-fov" + fov +
                                    "-roll" + roll + "-center" + center;
                                CheckSample(Measure(label, on, off, fov, roll, viewport));
                                // PNGs are kept for two unrolled views per resolution: the
                                // 75-degree centered one and the 120-degree corner one.
                                if (roll == 0f && ((fov == 75f && center == 0) || (fov == 120f && center == 3)))
                                    File.WriteAllBytes(Path.Combine(folder, "moon-" + label + ".png"), on.EncodeToPNG());
                            }
                            finally
                            {
                                if (on) UnityEngine.Object.Destroy(on);
                                if (off) UnityEngine.Object.Destroy(off);
                            }
                        }
                    }
                }
                finally
                {
                    // Each resolution's target is detached, released and destroyed even when a
                    // capture throws.
                    camera.targetTexture = null; target.Release(); UnityEngine.Object.Destroy(target);
                }
            }
        }

        /// <summary>
        /// Runs three A/B comparisons at 1024x576 and 75 degrees, each allowing at most 1 of
        /// difference in any pixel. A moon behind the camera must leave the frame unchanged, and
        /// moving the camera must not change a moon straight ahead. An opaque quad must also hide
        /// the moon.
        /// </summary>
        private void CheckHiddenAndOccluded(Camera camera)
        {
            var target = new RenderTexture(1024, 576, 24, RenderTextureFormat.ARGB32) { antiAliasing = 1 };
            target.Create(); camera.targetTexture = target; camera.aspect = 16f / 9f;
            // The rotation is reset because RenderCases leaves the last roll of 27 applied.
            camera.fieldOfView = 75f; camera.transform.rotation = Quaternion.identity;
            Texture2D on = null, off = null; GameObject probe = null; Material probeMaterial = null;
            try
            {
                Shader.SetGlobalVector("_SkyRuinsMoonDirection", -camera.transform.forward);
                Shader.SetGlobalFloat("_SkyRuinsMoonVisibility", 0); off = Capture(camera, target);
                Shader.SetGlobalFloat("_SkyRuinsMoonVisibility", 1); on = Capture(camera, target);
                Check(on.GetPixels32().Zip(off.GetPixels32(), Difference).Max() <= 1,
                    "moon behind the camera never mirrors onto the front of the sky");
                UnityEngine.Object.Destroy(on); on = null; UnityEngine.Object.Destroy(off); off = null;

                Shader.SetGlobalVector("_SkyRuinsMoonDirection", camera.transform.forward);
                // Visibility stays 1 from the step above, so only the camera position differs
                // between these two captures.
                on = Capture(camera, target);
                camera.transform.position = new Vector3(120f, 40f, -900f); off = Capture(camera, target);
                Check(on.GetPixels32().Zip(off.GetPixels32(), Difference).Max() <= 1,
                    "camera translation never displaces or reshapes the infinitely distant lunar image");
                UnityEngine.Object.Destroy(on); on = null; UnityEngine.Object.Destroy(off); off = null;

                probe = GameObject.CreatePrimitive(PrimitiveType.Quad);
                probe.name = "Isolated opaque moon depth probe"; probe.layer = 30;
                // The quad is placed 2 units ahead of the moved camera, inside the 0.1–50 clip
                // range. Its half-width of 0.6 spans about 16.7 degrees, more than the moon's
                // angular radius of about 7.5 degrees, so it covers the whole disc.
                probe.transform.position = camera.transform.position + camera.transform.forward * 2f;
                probe.transform.localScale = new Vector3(1.2f, 1.2f, 1f);
                probeMaterial = new Material(Resources.Load<Shader>("SkyRuinsLit"));
                probe.GetComponent<Renderer>().sharedMaterial = probeMaterial;
                // Only layer 30 is drawn, so the quad is the sole geometry in front of the sky.
                camera.cullingMask = 1 << 30;
                Shader.SetGlobalFloat("_SkyRuinsMoonVisibility", 0); off = Capture(camera, target);
                Shader.SetGlobalFloat("_SkyRuinsMoonVisibility", 1); on = Capture(camera, target);
                Check(on.GetPixels32().Zip(off.GetPixels32(), Difference).Max() <= 1,
                    "production stone shader remains opaque in front of the circular background moon");
                File.WriteAllBytes(Path.Combine(folder, "moon-opaque-stone-occlusion.png"), on.EncodeToPNG());
            }
            finally
            {
                camera.cullingMask = 0; camera.targetTexture = null;
                if (on) UnityEngine.Object.Destroy(on);
                if (off) UnityEngine.Object.Destroy(off);
                if (probe) UnityEngine.Object.Destroy(probe);
                if (probeMaterial) UnityEngine.Object.Destroy(probeMaterial);
                target.Release(); UnityEngine.Object.Destroy(target);
            }
        }

        private IEnumerator Start()
        {
            // The folder is created first because every Check writes into it.
            folder = Path.Combine(GameStorage.Root, "Verification");
            Directory.CreateDirectory(folder);
            report = Path.Combine(folder, "moon-projection-checks.txt");
            Application.logMessageReceived += Log;
            yield return null;
            var camera = new GameObject("Isolated moon rendering camera").AddComponent<Camera>();
            // A disabled camera draws only when Capture submits a request. Clearing to the skybox
            // makes the sky shader the whole background, and culling mask 0 keeps scene objects
            // out.
            camera.enabled = false; camera.clearFlags = CameraClearFlags.Skybox; camera.cullingMask = 0;
            camera.nearClipPlane = .1f; camera.farClipPlane = 50f; camera.allowHDR = false;
            camera.allowMSAA = false;
            // Post-processing and anti-aliasing are off, so pixel differences come from the sky
            // shader alone.
            var cameraData = camera.GetUniversalAdditionalCameraData();
            cameraData.renderPostProcessing = false;
            cameraData.antialiasing = AntialiasingMode.None;
            var sky = new Material(Resources.Load<Shader>("SkyRuinsSky"));
            camera.gameObject.AddComponent<Skybox>().material = sky;
            // This 2x2x2 texture of default colors replaces the cloud noise, so both captures of a
            // pair see the same constant noise.
            var blank = new Texture3D(2, 2, 2, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            var pixels = new Color[8]; blank.SetPixels(pixels); blank.Apply(false, false);
            // Every global that RenderCases or CheckHiddenAndOccluded writes is saved here and
            // restored in the finally block.
            var oldNoise = Shader.GetGlobalTexture("_SkyRuinsCloudNoise");
            var oldMoon = Shader.GetGlobalTexture("_OceanMoonTexture");
            var oldDirection = Shader.GetGlobalVector("_SkyRuinsMoonDirection");
            var oldSun = Shader.GetGlobalVector("_SkyRuinsSunDirection");
            string[] colorNames = { "_SkyRuinsZenithColor", "_SkyRuinsHorizonColor" };
            var oldColors = colorNames.Select(Shader.GetGlobalColor).ToArray();
            string[] floatNames = { "_SkyRuinsMoonDiscRadius", "_SkyRuinsMoonVisibility",
                "_SkyRuinsDay", "_SkyRuinsDusk", "_SkyRuinsDim", "_SkyRuinsQuality",
                "_SkyRuinsSunIntensity", "_SkyRuinsMoonIntensity" };
            var oldFloats = floatNames.Select(Shader.GetGlobalFloat).ToArray();
            // Any exception becomes a failing check carrying its full text, and the run still
            // restores state, reports and exits.
            try
            {
                Check(Resources.Load<Texture2D>("Environment/MoonAlbedo") != null,
                    "uses the existing credited OCEAN lunar albedo resource");
                // Without render-request support nothing can be captured, so the rendering checks
                // are skipped and this check records the failure.
                bool renderRequests = RenderPipeline.SupportsRenderRequest(camera,
                    new UniversalRenderPipeline.SingleCameraRequest { destination = null });
                Check(renderRequests, "URP supports native-pixel synchronous moon A/B renders");
                if (renderRequests)
                {
                    RenderCases(camera, blank);
                    CheckHiddenAndOccluded(camera);
                }
            }
            catch (Exception exception) { Check(false, exception.ToString()); }
            finally
            {
                Shader.SetGlobalTexture("_SkyRuinsCloudNoise", oldNoise);
                Shader.SetGlobalTexture("_OceanMoonTexture", oldMoon);
                Shader.SetGlobalVector("_SkyRuinsMoonDirection", oldDirection);
                Shader.SetGlobalVector("_SkyRuinsSunDirection", oldSun);
                for (int i = 0; i < colorNames.Length; i++) Shader.SetGlobalColor(colorNames[i], oldColors[i]);
                for (int i = 0; i < floatNames.Length; i++) Shader.SetGlobalFloat(floatNames[i], oldFloats[i]);
                UnityEngine.Object.Destroy(camera.gameObject);
                UnityEngine.Object.Destroy(sky);
                UnityEngine.Object.Destroy(blank);
                Application.logMessageReceived -= Log;
            }
            // The summary passes only if no earlier check failed; it is written after Log is
            // unsubscribed.
            Check(!failed, "isolated native lunar projection regression complete");
            // Outside the editor the process exits with 1 on any failure and 0 otherwise.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(gameObject);
        }
    }
}
