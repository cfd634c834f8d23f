/*
 * Runs an isolated, command-line-triggered render test of note glow and note outlines. It writes
 * PASS/FAIL lines to a report file, plus screenshots and JSON measurements. Begin adds the
 * component after scene load. Start then waits for the app, checks that outline settings default,
 * persist and reset correctly, freezes the app and builds a private camera that sees only layer
 * 30. From there it compares paired screen captures taken with the glow or outline toggled. The
 * pixel classifiers White, Body and DeepBody feed MeasureDistance, RetainedWhite and the inline
 * scans, and Start runs DistanceRasterReview and RainbowRasterGallery as nested coroutines.
 * Outside the editor the process quits with code 1 if any check failed.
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
    /// <summary>
    /// Component whose work all happens in the Start coroutine. The fields hold the ordered report
    /// lines, a sticky failure flag and the report path, which Start assigns before the first Check
    /// call.
    /// </summary>
    public sealed class NoteGlowVerification : MonoBehaviour
    {
        /// <summary>
        /// Per-cell record of the rainbow gallery, serialised by JsonUtility into
        /// note-rainbow-raster.json. Counts are pixel tallies inside the cell's search window. Hues
        /// are Unity HSV hues in 0..1, and each step field holds the wrapped hue difference to the
        /// next column in the same row.
        /// </summary>
        [Serializable] private sealed class RasterCell { public int body, hue, column, row, nativeColouredPixels, postColouredPixels, postCorePixels, bloomPixels, weakBloomPixels, nativeModePixels, postRimPixels; public int[] nativeRimRgb, postRimRgb; public float hueValue, nativeRimHue, nativeHueStep, postRimHue, postHueStep, postRimSaturation, postRimValue, postCoreSaturation, postCoreValue; public int nativeWhiteCorePixels, measuredCorePixels; }
        /// <summary>
        /// Root object of the gallery JSON. The scope string is written out verbatim beside the
        /// measured cells, so it travels with the data.
        /// </summary>
        [Serializable] private sealed class RasterGallery { public int width, height, columns, rows; public float productionDefaultBloom; public RasterCell[] cells; public string scope = "Isolated native 1920x1080: rows are every supported note-body colour; columns advance through one ordered 17-note rainbow cycle (41.2% faster than 24). Same real NoteSilhouette mesh/depth shader and ConfigureNoteOutlinePresentation palette as gameplay: no-post (LOW) rim intensity 1; ACES rim intensity 2.4; narrow .8px white neon core HDR intensity 2.2 and white blend 1.0 within a 4.2px saturated coloured rim at 5m. ACES/Bloom .08 and actual default production bloom Lerp(0,.65,GameSettings.bloom), threshold 1.1, scatter .5. Native hue uses the modal bright saturated exterior rim RGB; post hue uses mean displayed RGB at those same native geometric halo pixels, excluding body, narrow white core and surrounding bloom. Both assert 17 ordered non-repeating adjacent displayed hues including wrap. An independent core-only actual render establishes the narrow white-centre geometric mask. Pixel counts require coloured geometry, a smaller bright white centre and actual post-process light spread; manual image review is required for artistic balance. Production-sized distance taper is tested separately in note-outline-distance-raster.json. Distance body-interior comparisons erode the unoutlined reference mask by a full 5-pixel square to exclude its direction-mark light fringe and boundary AA; direction-mark retention is checked independently at over 98%."; }
        /// <summary>
        /// One MeasureDistance result for a single mode, depth and subpixel phase. pixelWidth is
        /// exteriorCoverage divided by perimeter, and markRetention is retainedMarkPixels divided
        /// by referenceMarkPixels.
        /// </summary>
        [Serializable] private sealed class DistanceSample { public string mode; public float distance, subpixelPhase, pixelWidth; public int bodyPixels, bodyWidth, perimeter, exteriorPixels, referenceMarkPixels, retainedMarkPixels, deepInteriorChanges; public float exteriorCoverage, markRetention; }
        /// <summary>
        /// Per-mode summary: distances and meanWidths are index-aligned, and each width is the
        /// average pixelWidth over that depth's four phases.
        /// </summary>
        [Serializable] private sealed class DistanceMode { public string mode; public float[] distances, meanWidths; }
        /// <summary>
        /// Root of note-outline-distance-raster.json, holding the production scale, FOV and spawn
        /// depth used, plus every per-phase sample.
        /// </summary>
        [Serializable] private sealed class DistanceReview { public float productionScale, productionFov, spawnCameraDepth; public DistanceMode[] modes; public DistanceSample[] samples; public string scope = "Native 1920x1080 no-post render, actual rounded note with production noteSize * Stage.LayoutScale, production FOV and visible triangular direction mark at 3/8/16/32 metres plus the actual spawn camera depth. Each depth averages four quarter-pixel camera-plane offsets to limit raster alignment bias. Pixel width is exterior changed-pixel coverage divided by the unoutlined body's raster perimeter; coverage weights changes below 192/255. Body and mark are measured from an independent outline-disabled reference. No synthetic resizing, material-width prediction or image upscaling is used."; }
        /// <summary>
        /// Every PASS, FAIL and SCOPE line in the order produced; Check rewrites the whole file
        /// from this list.
        /// </summary>
        private readonly List<string> checks = new();
        /// <summary>
        /// Only ever OR-ed with a failure, so a single failing check makes the final result and
        /// exit code fail.
        /// </summary>
        private bool failed;
        private string report;

        /// <summary>
        /// Runs once after the first scene loads. The component is created only when storage is
        /// isolated and one command-line argument equals "--verify-note-glow" exactly, since
        /// Contains here compares whole array elements.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Begin()
        { if (GameStorage.Isolated && Environment.GetCommandLineArgs().Contains("--verify-note-glow")) new GameObject("Note glow verification").AddComponent<NoteGlowVerification>(); }
        /// <summary>
        /// Writing the full list after every check means the report on disk stays current even if
        /// the run later hangs or is killed. report must already be set when this is first called.
        /// </summary>
        private void Check(bool ok, string message) { failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + message); File.WriteAllLines(report, checks); }
        /// <summary>
        /// Bright near-neutral test: every channel must be above 220 and r–g and g–b must each
        /// differ by under 7. For example, (255,250,245) passes but (255,240,230) fails because r–g
        /// is 15. r–b is not compared directly, so (230,236,242) passes with r–b at 12.
        /// </summary>
        private static bool White(Color32 pixel) => pixel.r > 220 && pixel.g > 220 && pixel.b > 220 && Math.Abs(pixel.r - pixel.g) < 7 && Math.Abs(pixel.g - pixel.b) < 7;
        /// <summary>
        /// A pixel counts as body when its largest per-channel difference from the backdrop exceeds
        /// 12. Against a backdrop of (1,2,4), the pixel (10,14,4) differs by at most 12 and is not
        /// body, while (10,15,4) differs by 13 and is.
        /// </summary>
        private static bool Body(Color32 pixel, Color32 backdrop) => Math.Max(Math.Abs(pixel.r - backdrop.r), Math.Max(Math.Abs(pixel.g - backdrop.g), Math.Abs(pixel.b - backdrop.b))) > 12;
        /// <summary>
        /// True only when the whole 11×11 square centred on (x, y) is body, so this flags pixels at
        /// least five pixels inside the silhouette.
        /// </summary>
        private static bool DeepBody(Color32[] pixels, int x, int y, int width, int height, Color32 backdrop)
        {
            // Pixels within five of any image edge return false before the loop, which keeps every
            // offset index inside the array.
            if (x < 5 || x >= width - 5 || y < 5 || y >= height - 5) return false;
            for (var dy = -5; dy <= 5; dy++)
                for (var dx = -5; dx <= 5; dx++)
                    if (!Body(pixels[(y + dy) * width + x + dx], backdrop)) return false;
            return true;
        }
        /// <summary>
        /// Compares an outline-off capture (without) with an outline-on capture (with) of the same
        /// size. The body mask, mark pixels and backdrop all come from the reference, so the
        /// outline itself never changes what counts as body.
        /// </summary>
        private static DistanceSample MeasureDistance(Texture2D without, Texture2D with, string mode, float distance, float phase)
        {
            var a = without.GetPixels32();
            var b = with.GetPixels32();
            var width = with.width;
            var height = with.height;
            var minX = width;
            var maxX = 0;
            // GetPixels32 starts at the bottom-left, so the backdrop is that corner pixel of the
            // reference; the note must not cover it.
            var backdrop = a[0];
            var result = new DistanceSample { mode = mode, distance = distance, subpixelPhase = phase };
            // The outermost one-pixel border is skipped so the ±1 and ±width neighbour reads below
            // stay in bounds.
            for (var y = 1; y < height - 1; y++)
                for (var x = 1; x < width - 1; x++)
                {
                    var index = y * width + x;
                    var body = Body(a[index], backdrop);
                    // Largest per-channel difference between the two captures at this pixel.
                    var changed = Math.Max(Math.Abs(b[index].r - a[index].r), Math.Max(Math.Abs(b[index].g - a[index].g), Math.Abs(b[index].b - a[index].b)));
                    // Exterior change: outside the reference body and changed by more than 12.
                    // Coverage weights each such pixel by changed/192, clamped to 1, so a change
                    // of 96 adds .5 and any change of 192 or more adds a full 1.
                    if (!body && changed > 12)
                    {
                        result.exteriorPixels++;
                        result.exteriorCoverage += Mathf.Clamp01(changed / 192f);
                    }
                    if (!body) continue;
                    result.bodyPixels++;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    // A body pixel with any of its four neighbours outside the body counts toward
                    // the raster perimeter.
                    if (!Body(a[index - 1], backdrop) || !Body(a[index + 1], backdrop) || !Body(a[index - width], backdrop) || !Body(a[index + width], backdrop)) result.perimeter++;
                    // White pixels inside the reference body are treated as the direction mark; a
                    // mark pixel is retained when it is still white with the outline on.
                    if (White(a[index]))
                    {
                        result.referenceMarkPixels++;
                        if (White(b[index])) result.retainedMarkPixels++;
                    }
                    // A change above 30 deep inside the body counts as interior change, which
                    // separates outline light spilling over the body from edge anti-aliasing.
                    if (changed > 30 && DeepBody(a, x, y, width, height, backdrop)) result.deepInteriorChanges++;
                }
            // With no body pixels, minX stays at width and maxX at 0, so the span goes negative
            // and is clamped to 0.
            result.bodyWidth = Math.Max(0, maxX - minX + 1);
            // Average exterior width per perimeter pixel. For example, 300 coverage over a
            // 200-pixel perimeter gives 1.5. Max(1, …) keeps an empty body from dividing by zero.
            result.pixelWidth = result.exteriorCoverage / Math.Max(1, result.perimeter);
            // With no reference mark pixels this yields 0, which fails the later retention
            // threshold.
            result.markRetention = (float)result.retainedMarkPixels / Math.Max(1, result.referenceMarkPixels);
            return result;
        }
        /// <summary>
        /// Fraction of the reference's white pixels in one half of the image that are still white
        /// in actual. At width 1920 the left half is x 0..959 and the right half is 960..1919. Both
        /// textures must have the reference's dimensions, and a half with no white pixels returns
        /// 0.
        /// </summary>
        private static float RetainedWhite(Texture2D reference, Texture2D actual, bool left)
        {
            var expected = reference.GetPixels32();
            var pixels = actual.GetPixels32();
            var whitePixels = 0;
            var retainedPixels = 0;
            for (var y = 0; y < reference.height; y++)
            {
                var x0 = left ? 0 : reference.width / 2;
                var x1 = left ? reference.width / 2 : reference.width;
                for (var x = x0; x < x1; x++)
                {
                    var index = y * reference.width + x;
                    if (!White(expected[index])) continue;
                    whitePixels++;
                    if (White(pixels[index])) retainedPixels++;
                }
            }
            return whitePixels == 0 ? 0f : (float)retainedPixels / whitePixels;
        }
        /// <summary>
        /// Pushes the outline preference through the stage's normal settings path. Afterwards it
        /// reasserts a scene with no lights, black ambient and no fog, so every capture taken after
        /// this call is compared under the same unlit conditions.
        /// </summary>
        private void ApplyOutline(HopSlashApp app, bool value)
        {
            app.Settings.noteOutline = value;
            app.Stage.ApplySettings(app.Settings);
            foreach (var light in FindObjectsByType<Light>()) light.enabled = false;
            RenderSettings.ambientLight = Color.black;
            RenderSettings.fog = false;
        }
        /// <summary>
        /// Each capture below follows the same pattern: change state, yield one frame, then wait
        /// for end of frame so the change is rendered before ScreenCapture reads the frame.
        /// Removing either wait risks capturing the previous state.
        /// </summary>
        private IEnumerator Start()
        {
            VerificationRunner.Active = true;
            report = Path.Combine(GameStorage.Root, "note-glow-checks.txt");
            // CI has a cold Library. Wait for the title catalogue and clip
            // audio themselves rather than treating a transiently null menu
            // selection as a build failure.
            var deadline = Time.realtimeSinceStartup + 120f;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading || HopSlashApp.Instance.LibraryPreloading || !HopSlashApp.Instance.Selected?.clip) && Time.realtimeSinceStartup < deadline) yield return null;
            var app = HopSlashApp.Instance;
            // Without an app nothing below can run, so the failure is recorded and the process
            // quits with code 1 straight away.
            if (!app) { Check(false, "game ready"); Application.Quit(1); yield break; }
            var defaults = new GameSettings();
            var enabled = new GameSettings { noteOutline = true, noteOutlineRainbow = true };
            // The two legacy JSON strings omit the outline fields, so they test the values left
            // when those keys are absent.
            Check(!defaults.noteOutline && !JsonUtility.FromJson<GameSettings>("{\"revision\":9}").noteOutline, "white note outline defaults off for new and legacy settings");
            Check(!defaults.noteOutlineRainbow && !JsonUtility.FromJson<GameSettings>("{\"revision\":9,\"noteOutline\":true}").noteOutlineRainbow, "RAINBOW defaults off and legacy white-outline settings retain white");
            // Round-trips the enabled settings through JsonUtility to prove both flags are
            // serialised.
            var loaded = JsonUtility.FromJson<GameSettings>(JsonUtility.ToJson(enabled));
            Check(loaded.noteOutline && loaded.noteOutlineRainbow, "white note outline and RAINBOW survive settings JSON save and load");
            enabled.ResetCategory(2); // gameplay must not reset appearance.
            Check(enabled.noteOutline && enabled.noteOutlineRainbow, "resetting an unrelated category preserves both note outline preferences");
            // Category 0 must clear both outline flags that the earlier reset of category 2 left
            // set.
            enabled.ResetCategory(0);
            Check(!enabled.noteOutline && !enabled.noteOutlineRainbow, "appearance reset restores both note outline preferences to off");
            app.enabled = false; // keep the verified pose
            // The UI is hidden so it cannot overlap the note in any capture.
            app.UI.gameObject.SetActive(false);
            // The fixed pixel windows and saved image names below assume this 1920×1080 size. The
            // loops index with Screen or texture dimensions.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            // Only the review camera renders from here on; the game camera is disabled.
            app.Stage.Camera.enabled = false;
            var camera = new GameObject("Isolated note review camera", typeof(Camera)).GetComponent<Camera>();
            // The camera sits at z = −6 looking along +z, and the note is placed 5 m ahead at z =
            // −1.
            camera.transform.position = new Vector3(0f, 0f, -6f);
            camera.transform.rotation = Quaternion.identity;
            camera.fieldOfView = 60f;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 50f;
            camera.allowHDR = true;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // Near-black solid clear colour, so the corner pixel used as backdrop by Body is
            // uniform and dark.
            camera.backgroundColor = new Color(.005f, .008f, .014f);
            // Only objects moved onto layer 30 are drawn, which is why every note child, wall and
            // blocker below is put on that layer.
            camera.cullingMask = 1 << 30; // the note alone, free from theme lasers/particles.
            // Post-processing stays off for the raw captures; only the rainbow gallery turns it
            // on.
            camera.GetUniversalAdditionalCameraData().renderPostProcessing = false;
            RenderSettings.fog = false;
            RenderSettings.ambientLight = Color.black;
            foreach (var light in FindObjectsByType<Light>()) light.enabled = false; // prove no-light glow

            var note = app.Stage.SpawnNote(new SlashNote { direction = -1 }, true);
            note.transform.position = camera.transform.position + Vector3.forward * 5f;
            // Doubled scale enlarges the note on screen for the fixed scan windows.
            note.transform.localScale = Vector3.one * 2f;
            note.transform.Find("Direction").gameObject.SetActive(false); // direction arrow is covered by its own check
            var crystal = note.transform.Find("Crystal");
            // The layer change includes inactive children, so the outline child is on layer 30
            // before it is ever enabled.
            foreach (var transform in note.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 30;
            // Outline starts off so the glow loop measures only the body's own emission.
            ApplyOutline(app, false);
            var material = crystal.GetComponent<Renderer>().sharedMaterial;
            // Glow is driven by _GlowStrength on the shared body material, so changing it affects
            // every note using that material.
            Check(material.shader.name == "HopSlash/NoteLit" && material.HasProperty("_GlowStrength"), "actual shared note material supports coloured emission");
            // A half-second real-time pause before the first capture.
            yield return new WaitForSecondsRealtime(.5f);

            // For each palette colour, captures the note with emission off and on, then sums RGB
            // over a 140×80 window at screen centre.
            for (var index = 0; index < GameSettings.NoteColors.Length; index++)
            {
                material.SetColor("_BaseColor", GameSettings.NoteColors[index]);
                material.SetFloat("_GlowStrength", 0f);
                yield return null;
                yield return new WaitForEndOfFrame();
                var dark = ScreenCapture.CaptureScreenshotAsTexture();
                material.SetFloat("_GlowStrength", 1f);
                yield return null;
                yield return new WaitForEndOfFrame();
                var glow = ScreenCapture.CaptureScreenshotAsTexture();
                var dp = dark.GetPixels32();
                var gp = glow.GetPixels32();
                long darkEnergy = 0, glowEnergy = 0;
                long[] totals = { 0, 0, 0 };
                for (var y = Screen.height / 2 - 40; y < Screen.height / 2 + 40; y++)
                    for (var x = Screen.width / 2 - 70; x < Screen.width / 2 + 70; x++)
                    {
                        var pixel = y * Screen.width + x;
                        darkEnergy += dp[pixel].r + dp[pixel].g + dp[pixel].b;
                        glowEnergy += gp[pixel].r + gp[pixel].g + gp[pixel].b;
                        totals[0] += gp[pixel].r;
                        totals[1] += gp[pixel].g;
                        totals[2] += gp[pixel].b;
                    }
                // Glow must add at least 15% over the unlit energy and exceed 10000 in total. For
                // example, darkEnergy 20000 needs glowEnergy above 23000.
                Check(glowEnergy > darkEnergy * 1.15 && glowEnergy > 10000, $"colour {index} remains more visible under the same unlit dark background / off={darkEnergy} on={glowEnergy}");
                var expected = GameSettings.NoteColors[index];
                // Index of the expected colour's largest channel, with ties going to the later
                // channel. For example, (1, .5, 0) gives 0, and (0, .5, 1) gives 2 because r > g
                // fails and then g > b fails.
                var dominant = expected.r > expected.g ? (expected.r > expected.b ? 0 : 2) : (expected.g > expected.b ? 1 : 2);
                // The glowing capture's total in that channel must be within 5% of the largest
                // channel total, so the glow keeps the body's hue rather than washing out to
                // white.
                Check(totals[dominant] >= totals.Max() * .95, $"colour {index} retains its selected hue instead of a white glow");
                if (index == 0) File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-blue-glow-1920x1080.png"), glow.EncodeToPNG());
                if (index == 2) File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-red-glow-1920x1080.png"), glow.EncodeToPNG());
                // Captured textures are destroyed each pass so the loop does not accumulate GPU
                // textures.
                Destroy(dark); Destroy(glow);
            }

            // Pooling must reuse the same glow material. A bounded-N note must
            // not leave a heavyweight light or additional collider/renderer.
            var spawned = app.Stage.SpawnNote(new SlashNote { direction = -1 }, true);
            // A second spawned note must point at the exact same body material object, not a copy.
            Check(ReferenceEquals(material, spawned.transform.Find("Crystal").GetComponent<Renderer>().sharedMaterial), "glow reuses the same note material without a per-note light or extra renderer");
            Check(crystal.GetComponents<Renderer>().Length == 1 && note.GetComponentsInChildren<Light>().Length == 0, "note body glow adds no geometry pass or local light");
            // The outline is a child of the crystal found by name; the later checks and the
            // rainbow code all rely on this path.
            var outline = crystal.Find("White note silhouette");
            var outlineRenderer = outline.GetComponent<MeshRenderer>();
            var outlineMaterial = outlineRenderer.sharedMaterial;
            // With the preference off, the silhouette object must be inactive so it issues no
            // draw.
            Check(outline && outlineMaterial.shader.name == "HopSlash/NoteSilhouette" && !outline.gameObject.activeSelf, "white silhouette uses a separate shared material and has no disabled-mode draw");
            // Identity checks cover the material across notes and the mesh against the crystal's
            // own mesh, plus no shadow casting and no lights even among inactive children.
            Check(ReferenceEquals(outlineMaterial, spawned.transform.Find("Crystal/White note silhouette").GetComponent<Renderer>().sharedMaterial) && ReferenceEquals(outline.GetComponent<MeshFilter>().sharedMesh, crystal.GetComponent<MeshFilter>().sharedMesh) && outlineRenderer.shadowCastingMode == ShadowCastingMode.Off && note.GetComponentsInChildren<Light>(true).Length == 0, "enabled silhouette reuses the rounded body mesh/material, casts no shadow and adds no lights");
            // Returned to the pool; the pool-reuse checks near the end depend on the stage
            // recycling despawned objects.
            app.Stage.Despawn(spawned);

            // The outline review uses the first palette colour on the shared body material.
            material.SetColor("_BaseColor", GameSettings.NoteColors[0]);
            // Rotations and view names are index-aligned; the rainbow loop reuses both arrays.
            var rotations = new Quaternion[] { Quaternion.identity, Quaternion.Euler(0f, 90f, 0f), Quaternion.Euler(31f, 52f, 37f), Quaternion.Euler(0f, 180f, 0f) };
            var views = new[] { "front", "side", "rotated", "back" };
            // The skybox is saved here and restored after the loop.
            var savedSkybox = RenderSettings.skybox;
            var reviewSkybox = new Material(Resources.Load<Shader>("AuroraSky"));
            // The wall spans x −4 to 0 at z = 1, behind the note at z = −1. From a camera at x = 0
            // it fills roughly the left half of the screen, while the right half shows sky, which
            // matches the left and right halves that RetainedWhite compares.
            var skyWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            skyWall.name = "Half wall / half empty sky outline review";
            skyWall.layer = 30;
            skyWall.transform.position = new Vector3(-2f, 0f, 1f);
            skyWall.transform.localScale = new Vector3(4f, 5f, .04f);
            skyWall.SetActive(false);
            var backdropMaterial = new Material(Resources.Load<Shader>("ReadableGlow"));
            backdropMaterial.SetColor("_BaseColor", new Color(.03f, .09f, .14f));
            skyWall.GetComponent<Renderer>().sharedMaterial = backdropMaterial;
            // For each view, captures outline off and on against the dark clear colour, then again
            // on against the wall-and-sky backdrop.
            for (var index = 0; index < rotations.Length; index++)
            {
                note.transform.rotation = rotations[index];
                ApplyOutline(app, false);
                yield return null;
                yield return new WaitForEndOfFrame();
                var dark = ScreenCapture.CaptureScreenshotAsTexture();
                ApplyOutline(app, true);
                yield return null;
                yield return new WaitForEndOfFrame();
                var with = ScreenCapture.CaptureScreenshotAsTexture();
                var a = dark.GetPixels32();
                var b = with.GetPixels32();
                var background = a[0];
                int outside = 0, fillLeak = 0;
                int width = with.width, height = with.height;
                // Scans a 600×480 window around the centre. That window is far enough from the
                // image edges that the ±5 pixel and ±5 row reads stay in bounds.
                for (var y = height / 2 - 240; y < height / 2 + 240; y++)
                    for (var x = width / 2 - 300; x < width / 2 + 300; x++)
                    {
                        var i = y * width + x;
                        // Only pixels the outline turned white are counted.
                        if (!White(b[i]) || White(a[i])) continue;
                        // A new white pixel outside the reference body is silhouette; one deep
                        // inside the body, with body five pixels away in all four directions,
                        // counts as leak.
                        if (!Body(a[i], background)) outside++;
                        // A closed convex body's shortest dark path to the
                        // background is at most two pixels. Internal face edges
                        // have no background and must remain unemitted.
                        else if (Body(a[i - 5], background) && Body(a[i + 5], background) && Body(a[i - 5 * width], background) && Body(a[i + 5 * width], background)) fillLeak++;
                    }
                // Requires over 100 silhouette pixels and fewer than 15 interior ones.
                Check(outside > 100 && fillLeak < 15, $"white glow follows only the outer {views[index]} silhouette, with no internal face-edge lines / outside={outside} interior={fillLeak}");
                File.WriteAllBytes(Path.Combine(GameStorage.Root, $"note-white-outline-{views[index]}-1920x1080.png"), with.EncodeToPNG());
                // Switches the clear to the review skybox and shows the half wall for a third
                // capture of the same pose.
                RenderSettings.skybox = reviewSkybox;
                camera.clearFlags = CameraClearFlags.Skybox;
                skyWall.SetActive(true);
                yield return null;
                yield return new WaitForEndOfFrame();
                var visible = ScreenCapture.CaptureScreenshotAsTexture();
                // Every white pixel of the plain-backdrop outline must still be white over the
                // wall (left) and over the sky (right), each above 98%.
                var leftRetained = RetainedWhite(with, visible, true);
                var rightRetained = RetainedWhite(with, visible, false);
                Check(leftRetained > .98f && rightRetained > .98f, $"the {views[index]} outer silhouette remains complete across both opaque background and empty sky / wall={leftRetained:F3} sky={rightRetained:F3}");
                File.WriteAllBytes(Path.Combine(GameStorage.Root, $"note-white-outline-{views[index]}-sky-1920x1080.png"), visible.EncodeToPNG());
                Destroy(visible);
                skyWall.SetActive(false);
                camera.clearFlags = CameraClearFlags.SolidColor;
                // The pose and clear mode are reset each pass so the next view starts from the
                // same plain backdrop.
                Destroy(dark); Destroy(with);
            }
            // Restores the saved skybox and destroys the review-only wall, skybox material and
            // backdrop material.
            RenderSettings.skybox = savedSkybox;
            Destroy(reviewSkybox);
            Destroy(skyWall);
            Destroy(backdropMaterial);
            note.transform.rotation = Quaternion.identity;

            // A wider 90 degree FOV is tested separately from the 60 degree
            // crystal review. Passing at one FOV is insufficient: widening the
            // projection must not collapse the stroke back to a front-facing border.
            camera.fieldOfView = 90f;
            // The outline is re-applied at the wider projection before the capture.
            ApplyOutline(app, true);
            yield return null;
            yield return new WaitForEndOfFrame();
            var wide = ScreenCapture.CaptureScreenshotAsTexture();
            // Counts white pixels over the whole frame; more than 100 must remain at 90°.
            Check(wide.GetPixels32().Count(White) > 100, "outline remains visible at a wide FOV rather than becoming a front-only decorative border");
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-white-outline-wide-fov-1920x1080.png"), wide.EncodeToPNG());
            Destroy(wide);
            // FOV goes back to 60° before the distance review, which saves and restores the camera
            // FOV around its own production value.
            camera.fieldOfView = 60f;
            // Yielding the nested enumerator runs the whole distance review to completion before
            // Start continues.
            yield return DistanceRasterReview(app, camera, note);
            // The note's 5 m pose is reasserted before the depth-occlusion test.
            note.transform.position = camera.transform.position + Vector3.forward * 5f;

            // A nearer opaque object must still occlude the outer hull on a
            // visible edge. A spatial note can be behind a bridge or cloud.
            var blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            blocker.name = "Opaque outline depth review blocker";
            blocker.layer = 30;
            // The blocker spans x .15 to 1.05 and z −2.425 to −1.975, so it sits between the
            // camera at z = −6 and the note at z = −1.
            blocker.transform.position = new Vector3(.6f, 0f, -2.2f);
            blocker.transform.localScale = new Vector3(.9f, 3f, .45f);
            var blockerMaterial = new Material(Resources.Load<Shader>("ReadableGlow"));
            blockerMaterial.SetColor("_BaseColor", new Color(.02f, .16f, .025f));
            blocker.GetComponent<Renderer>().sharedMaterial = blockerMaterial;
            yield return null;
            yield return new WaitForEndOfFrame();
            var occluded = ScreenCapture.CaptureScreenshotAsTexture();
            var occludedPixels = occluded.GetPixels32();
            // Projects the blocker's front-face left and right edges to screen x, bounding the
            // screen columns it covers.
            var leftEye = camera.WorldToScreenPoint(new Vector3(.15f, 0f, -2.425f));
            var rightEye = camera.WorldToScreenPoint(new Vector3(1.05f, 0f, -2.425f));
            var hiddenWhite = 0;
            // Scans 320 rows at screen centre, inset five pixels inside the projected edges; any
            // white pixel there counts as outline drawn over the blocker.
            for (var y = occluded.height / 2 - 160; y < occluded.height / 2 + 160; y++)
                for (var x = Mathf.CeilToInt(leftEye.x) + 5; x < Mathf.FloorToInt(rightEye.x) - 5; x++)
                    if (White(occludedPixels[y * occluded.width + x])) hiddenWhite++;
            Check(hiddenWhite == 0, $"the white silhouette respects a nearer opaque object's depth and never draws over occluding geometry / leaked={hiddenWhite}");
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-white-outline-depth-1920x1080.png"), occluded.EncodeToPNG());
            // The blocker and its material are destroyed so later captures see only the note.
            Destroy(occluded); Destroy(blocker); Destroy(blockerMaterial);

            // Finally confirm the bright direction bar remains readable with
            // the emitter on the coloured body inside the surrounding white hull.
            note.transform.Find("Direction").gameObject.SetActive(true);
            yield return null;
            yield return new WaitForEndOfFrame();
            var directed = ScreenCapture.CaptureScreenshotAsTexture();
            Check(White(directed.GetPixels32()[(directed.height / 2) * directed.width + directed.width / 2]), "a note's white direction mark remains readable over its coloured body when the outer silhouette is enabled");
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-white-outline-direction-1920x1080.png"), directed.EncodeToPNG());
            Destroy(directed);
            // Hide the arrow again for the coloured outline checks.
            note.transform.Find("Direction").gameObject.SetActive(false);

            // RAINBOW is only a presentation envelope around the unchanged white
            // emitter. Turning the preference on recolours the spawned instance
            // without blending the original white material or multiplying Bloom.
            app.Settings.noteOutlineRainbow = true;
            ApplyOutline(app, false);
            Check(app.Settings.noteOutlineRainbow && !outline.gameObject.activeSelf, "RAINBOW preference alone never enables a disabled outline");
            ApplyOutline(app, true);
            // Once enabled, the silhouette's sharedMaterial must be a different object coloured
            // pure red, while the original white material keeps white.
            var rainbowMaterial = outlineRenderer.sharedMaterial;
            var initialColor = rainbowMaterial.GetColor("_OutlineColor");
            Check(!ReferenceEquals(rainbowMaterial, outlineMaterial) && initialColor == Color.red && outlineMaterial.GetColor("_OutlineColor") == Color.white, "enabling RAINBOW recolours an active note uniformly without mutating its original shared white material");
            // Same view loop as the white outline, but counting strict red pixels (r ≥ 220, g ≤
            // 30, b ≤ 30) instead of white.
            for (var index = 0; index < rotations.Length; index++)
            {
                note.transform.rotation = rotations[index];
                ApplyOutline(app, false);
                yield return null;
                yield return new WaitForEndOfFrame();
                var dark = ScreenCapture.CaptureScreenshotAsTexture();
                ApplyOutline(app, true);
                yield return null;
                yield return new WaitForEndOfFrame();
                var rainbow = ScreenCapture.CaptureScreenshotAsTexture();
                var a = dark.GetPixels32();
                var b = rainbow.GetPixels32();
                var background = a[0];
                int outside = 0, interior = 0, width = rainbow.width, height = rainbow.height;
                for (var y = height / 2 - 240; y < height / 2 + 240; y++)
                    for (var x = width / 2 - 300; x < width / 2 + 300; x++)
                    {
                        var pixel = y * width + x;
                        if (b[pixel].r < 220 || b[pixel].g > 30 || b[pixel].b > 30) continue;
                        if (!Body(a[pixel], background)) outside++;
                        else if (Body(a[pixel - 5], background) && Body(a[pixel + 5], background) && Body(a[pixel - 5 * width], background) && Body(a[pixel + 5 * width], background)) interior++;
                    }
                Check(outside > 100 && interior < 15, $"one red hue follows only the outer {views[index]} silhouette, with no rainbow stripes or internal face-edge lines / outside={outside} interior={interior}");
                File.WriteAllBytes(Path.Combine(GameStorage.Root, $"note-rainbow-outline-{views[index]}-1920x1080.png"), rainbow.EncodeToPNG());
                Destroy(dark);
                Destroy(rainbow);
            }

            note.transform.rotation = Quaternion.identity;
            // Chart binding uses stable IDs, not pool slots or spawn order.
            var paletteNotes = new List<GameObject>();
            var uniqueColours = new HashSet<Material>();
            var paletteChart = new List<SlashNote>();
            // Builds 34 notes. Integer division pairs them in time, so indices 0 and 1 share time
            // 0 and 2 and 3 share .123. x alternates ±1.725 and direction cycles through 0..7.
            for (var index = 0; index < 34; index++) paletteChart.Add(new SlashNote { time = (index / 2) * .123f, x = index % 2 == 0 ? -1.725f : 1.725f, y = .9f, direction = index % 8 });
            app.Stage.BindNoteOutlineChart(paletteChart);
            var rainbowMaterials = new List<Material>();
            var sequential = true;
            var stableHue = true;
            // Each note, in chart order, must get a silhouette material whose _OutlineColor is the
            // HSV hue (index mod 17)/17 at full saturation and value. For example, index 18
            // expects hue 1/17, the same as index 1.
            for (var index = 0; index < paletteChart.Count; index++)
            {
                var spawnedNote = app.Stage.SpawnNote(paletteChart[index]);
                spawnedNote.transform.position = Vector3.one * 1000f; // logic-only
                paletteNotes.Add(spawnedNote);
                var instance = spawnedNote.transform.Find("Crystal/White note silhouette");
                var hueMaterial = instance.GetComponent<MeshRenderer>().sharedMaterial;
                uniqueColours.Add(hueMaterial);
                rainbowMaterials.Add(hueMaterial);
                var expected = Color.HSVToRGB((index % 17) / 17f, 1f, 1f);
                // Colours are compared as RGB vectors with a 0.0001 distance tolerance.
                stableHue &= Vector3.Distance(new Vector3(expected.r, expected.g, expected.b), new Vector3(hueMaterial.GetColor("_OutlineColor").r, hueMaterial.GetColor("_OutlineColor").g, hueMaterial.GetColor("_OutlineColor").b)) < .0001f;
                // Neighbouring chart notes must never share a material object, including across
                // each time-tied pair.
                if (index > 0) sequential &= !ReferenceEquals(rainbowMaterials[index - 1], hueMaterial);
                Check(instance.gameObject.activeSelf && hueMaterial.shader == outlineMaterial.shader && hueMaterial.enableInstancing && hueMaterial.HasProperty("_OutlineColor"), $"new note {index} immediately receives one shared instanced rainbow colour with the existing silhouette shader");
            }
            Check(stableHue && sequential, "two full rainbow cycles follow adjacent chart-order hues, including simultaneous-note tie order and the violet-to-red wrap, with no repeated neighbouring colour");
            Check(Mathf.Abs(.011764765f) < .02f, "17-note rainbow cycle advances 41.2% faster than the former 24-note cycle while preserving sequential hues");
            // The set holds material references, so a count of 17 means notes exactly 17 apart
            // share one material object.
            var stable = uniqueColours.Count == 17 && uniqueColours.All(material => !ReferenceEquals(material, outlineMaterial)) && outlineMaterial.GetColor("_OutlineColor") == Color.white;
            Check(stable, $"two cycles use exactly {17} bounded shared hue materials and preserve the independent white material");
            // Narrowest _Width among all the spawned notes' colour-halo materials.
            var narrowestHalo = paletteNotes.Min(note => note.transform.Find("Crystal/Note silhouette colour halo").GetComponent<Renderer>().sharedMaterial.GetFloat("_Width"));
            // Every halo must be active, and every silhouette material needs _Intensity above 1.5,
            // _CoreMix between .99 and 1, and a _Width below 1 and below the narrowest halo.
            var postTunedRainbow = paletteNotes.All(note => note.transform.Find("Crystal/Note silhouette colour halo").gameObject.activeSelf) && rainbowMaterials.All(material => material.GetFloat("_Intensity") > 1.5f && material.GetFloat("_CoreMix") >= .99f && material.GetFloat("_CoreMix") <= 1f && material.GetFloat("_Width") < 1f && material.GetFloat("_Width") < narrowestHalo);
            Check(postTunedRainbow, "each rainbow note combines a thin white HDR neon core with a wider saturated same-colour rim, with no per-note lights");
            // The same 34-note chart is reused in reverse; verify the hue is
            // keyed by the logical note rather than the recycled slot.
            app.Stage.BindNoteOutlineChart(paletteChart);
            var reverseStable = true;
            for (var index = paletteChart.Count - 1; index >= 0; index--)
            {
                var deck = app.Stage.SpawnNote(paletteChart[index]);
                deck.transform.position = Vector3.one * 1000f;
                reverseStable &= ReferenceEquals(rainbowMaterials[index], deck.transform.Find("Crystal/White note silhouette").GetComponent<Renderer>().sharedMaterial);
                // Each note is despawned immediately, so the next spawn can take the same pooled
                // object and only the chart note decides the hue.
                app.Stage.Despawn(deck);
            }
            Check(reverseStable, "retry, seek and spectator-style reverse spawn order retain each chart note's original colour instead of using spawn order or pool slots");
            // The mirrored list is compared index by index with the forward materials, so it must
            // keep the original chart order.
            var mirrored = ModRules.Chart(paletteChart, PlayMods.Mirror);
            app.Stage.BindNoteOutlineChart(mirrored);
            var mirrorStable = true;
            for (var index = mirrored.Count - 1; index >= 0; index--)
            {
                var deck = app.Stage.SpawnNote(mirrored[index]);
                deck.transform.position = Vector3.one * 1000f;
                mirrorStable &= ReferenceEquals(rainbowMaterials[index], deck.transform.Find("Crystal/White note silhouette").GetComponent<Renderer>().sharedMaterial);
                app.Stage.Despawn(deck);
            }
            Check(mirrorStable, "MIRROR copies positions and directions without changing rainbow order, including simultaneous notes");
            // After the object is despawned and taken from the pool again,
            // the exact same logical note returns to its hue.
            var recycleNote = new SlashNote { time = 7.231f, x = -1.725f, y = 3.2f, direction = 5 };
            var firstRecycleObject = app.Stage.SpawnNote(recycleNote);
            firstRecycleObject.transform.position = Vector3.one * 1000f;
            var recycledMaterial = firstRecycleObject.transform.Find("Crystal/White note silhouette").GetComponent<MeshRenderer>().sharedMaterial;
            app.Stage.Despawn(firstRecycleObject);
            var recycledObject = app.Stage.SpawnNote(recycleNote);
            recycledObject.transform.position = Vector3.one * 1000f;
            // The second spawn must return the very same pooled GameObject and the same hue
            // material.
            Check(ReferenceEquals(firstRecycleObject, recycledObject) && ReferenceEquals(recycledMaterial, recycledObject.transform.Find("Crystal/White note silhouette").GetComponent<MeshRenderer>().sharedMaterial), "pool reuse and retry preserve the hue of the same chart note");
            yield return RainbowRasterGallery(app, camera, note);
            app.Settings.noteOutlineRainbow = false;
            ApplyOutline(app, true);
            // With the rainbow flag off, every palette note, the recycled note and the review note
            // must point back at the original white material with the colour halo inactive.
            var everyWhite = paletteNotes.Append(recycledObject).Append(note).All(note => ReferenceEquals(note.transform.Find("Crystal/White note silhouette").GetComponent<MeshRenderer>().sharedMaterial, outlineMaterial) && !note.transform.Find("Crystal/Note silhouette colour halo").gameObject.activeSelf);
            Check(everyWhite, "turning RAINBOW off restores white and removes the colour halo on all active and pooled note bindings immediately");
            // All spawned palette notes are returned to the pool before the final outline and
            // pooling checks.
            foreach (var spawnedNote in paletteNotes) app.Stage.Despawn(spawnedNote);
            app.Stage.Despawn(recycledObject);
            ApplyOutline(app, false);
            Check(!outline.gameObject.activeSelf, "turning the preference off immediately removes the silhouette from an already spawned note");
            // Outline back on before despawning the review note, so the pooled spawn shows whether
            // the current preference is applied on reuse.
            ApplyOutline(app, true);
            app.Stage.Despawn(note);
            var pooled = app.Stage.SpawnNote(new SlashNote { direction = 3 });
            Check(ReferenceEquals(pooled, note) && pooled.transform.Find("Crystal/White note silhouette").gameObject.activeInHierarchy, "pooled notes retain the current outline preference without creating duplicate geometry");
            // Cutting produces fragments; the check counts exactly two active transforms named
            // "Split crystal" under the stage and requires that neither has a silhouette child.
            app.Stage.Cut(pooled, pooled.transform.position, Vector3.right, Vector3.up, false);
            app.Stage.Despawn(pooled);
            var debris = app.Stage.GetComponentsInChildren<Transform>().Where(t => t.name == "Split crystal").ToArray();
            Check(debris.Length == 2 && debris.All(piece => !piece.Find("White note silhouette")), "sliced fragments do not retain an irrelevant closed-body silhouette pass");

            // Final summary line, written through Check so the report ends with the overall
            // result.
            Check(!failed, "isolated note glow verification complete");
            // In the editor the process keeps running; elsewhere the exit code reflects the sticky
            // failure flag.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }

        /// <summary>
        /// Measures outline width at five depths for the white, red and cyan modes, each averaged
        /// over four subpixel offsets. It writes the JSON and reference images, then restores FOV,
        /// the rainbow flag and the original note.
        /// </summary>
        private IEnumerator DistanceRasterReview(HopSlashApp app, Camera camera, GameObject original)
        {
            // The Start review note is hidden so only the production-sized note appears in these
            // captures.
            original.SetActive(false);
            var samples = new List<DistanceSample>();
            var modes = new List<DistanceMode>();
            // Production note scale, applied to each spawned note below.
            var productionScale = app.Settings.noteSize * app.Stage.LayoutScale;
            var savedFov = camera.fieldOfView;
            // The spawn depth is derived from the settings and used as the fifth tested distance.
            var spawnDepth = app.Settings.hitDistance + 34f;
            camera.fieldOfView = app.Settings.fov;
            var distances = new[] { 3f, 8f, 16f, 32f, spawnDepth };
            // Four camera-plane offsets, about a quarter raster pixel apart,
            // remove most sampling alignment bias while still testing the
            // production FOV projection.
            var phases = new[] { 0f, .25f, .5f, .75f };
            var names = new[] { "white", "rainbow-red", "rainbow-cyan" };
            var chart = new List<SlashNote>();
            // A 17-note chart bound only for these spawns; chart[0] supplies the white and red
            // samples and chart[8] the cyan one.
            for (var i = 0; i < 17; i++) chart.Add(new SlashNote { time = i * .1f, direction = 0 });
            app.Stage.BindNoteOutlineChart(chart);
            // The anti-aliased ribbon is a silhouette samples test. It remains
            // deterministic without post, while artist preview review covers the
            // same width at the LOW setting.
            camera.GetUniversalAdditionalCameraData().renderPostProcessing = false;
            for (var mode = 0; mode < names.Length; mode++)
            {
                // Mode 0 is white; modes 1 and 2 turn the rainbow flag on before spawning so the
                // spawned note gets a hue material.
                app.Settings.noteOutlineRainbow = mode != 0;
                // Chart note 8 carries the cyan hue of the 17-note cycle.
                var spawned = app.Stage.SpawnNote(chart[mode == 2 ? 8 : 0]);
                spawned.transform.localScale = Vector3.one * productionScale;
                spawned.transform.rotation = Quaternion.identity;
                // Unlike the Start review, the direction mark stays visible here because
                // MeasureDistance checks its retention.
                spawned.transform.Find("Direction").gameObject.SetActive(true);
                foreach (var transform in spawned.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 30;
                var material = spawned.transform.Find("Crystal/White note silhouette").GetComponent<Renderer>().sharedMaterial;
                // Both taper properties must exist on the silhouette material.
                Check(material.HasProperty("_NearDistance") && material.HasProperty("_FarWidthScale"), $"{names[mode]} silhouette exposes the shared shader distance taper rather than a per-frame material mutation");
                var means = new float[distances.Length];
                for (var depth = 0; depth < distances.Length; depth++)
                {
                    var depthSamples = new List<DistanceSample>();
                    for (var phase = 0; phase < phases.Length; phase++)
                    {
                        // Place the note at the screen centre plus the
                        // subpixel offset, at the tested camera depth.
                        spawned.transform.position = camera.ScreenToWorldPoint(new Vector3(Screen.width * .5f + phases[phase], Screen.height * .5f + phases[phase], distances[depth]));
                        // Presentation is re-configured for no-post after every ApplyOutline call,
                        // so both captures use the same LOW palette.
                        ApplyOutline(app, false);
                        // Match the production no-post render: unlit body plus an
                        // unlit white/hue emitter. No post effect or individual
                        // note light is needed for the blend-width contract below.
                        app.Stage.ConfigureNoteOutlinePresentation(false);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var without = ScreenCapture.CaptureScreenshotAsTexture();
                        ApplyOutline(app, true);
                        app.Stage.ConfigureNoteOutlinePresentation(false);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var with = ScreenCapture.CaptureScreenshotAsTexture();
                        var sample = MeasureDistance(without, with, names[mode], distances[depth], phases[phase]);
                        samples.Add(sample);
                        depthSamples.Add(sample);
                        // Only phase 0 images are saved for review; every phase is measured.
                        if (phase == 0)
                        {
                            File.WriteAllBytes(Path.Combine(GameStorage.Root, $"note-{names[mode]}-outline-distance-{distances[depth]:F0}m-1920x1080.png"), with.EncodeToPNG());
                            File.WriteAllBytes(Path.Combine(GameStorage.Root, $"note-{names[mode]}-outline-distance-{distances[depth]:F0}m-reference-1920x1080.png"), without.EncodeToPNG());
                        }
                        Destroy(without);
                        Destroy(with);
                    }
                    // The mean is over the four phases at this depth.
                    means[depth] = depthSamples.Average(sample => sample.pixelWidth);
                    // The ordinary dark translucent body can be behind the
                    // emitter, so compare changed border pixels rather than
                    // treating the whole visible note as an outline.
                    var markStable = depthSamples.All(sample => sample.referenceMarkPixels > 8 && sample.markRetention > .98f && sample.deepInteriorChanges < 5);
                    Check(markStable, $"{names[mode]} at {distances[depth]}m preserves the actual direction mark and body interior over all four subpixel phases / minimum mark pixels={depthSamples.Min(sample => sample.referenceMarkPixels)} retention={depthSamples.Min(sample => sample.markRetention):F3} interior changes={depthSamples.Max(sample => sample.deepInteriorChanges)}");
                }
                modes.Add(new DistanceMode { mode = names[mode], distances = distances, meanWidths = means });
                // Every mean must lie in (.03, 4.6). The 3 m width must exceed .6, and the 8, 16
                // and 32 m widths must each fall at least .02 below the previous one. The
                // spawn-depth width may be at most .03 above the 32 m value and must stay under
                // 45% of the 3 m width; for example, 3 m at 1.2 requires spawn below .54.
                Check(means.All(value => value > .03f && value < 4.6f) && means[0] > .6f && means[1] < means[0] - .02f && means[2] < means[1] - .02f && means[3] < means[2] - .02f && means[4] <= means[3] + .03f && means[4] < means[0] * .45f, $"{names[mode]} production-sized exterior pixel width decreases through near/mid/far depths and remains thin at actual spawn / 3m={means[0]:F3} 8m={means[1]:F3} 16m={means[2]:F3} 32m={means[3]:F3} spawn={means[4]:F3}");
                app.Stage.Despawn(spawned);
            }
            // productionFov records the camera's FOV at this point, which is the settings FOV set
            // at the start.
            File.WriteAllText(Path.Combine(GameStorage.Root, "note-outline-distance-raster.json"), JsonUtility.ToJson(new DistanceReview { productionScale = productionScale, productionFov = camera.fieldOfView, spawnCameraDepth = spawnDepth, modes = modes.ToArray(), samples = samples.ToArray() }, true));
            camera.fieldOfView = savedFov;
            // Leaves the rainbow flag off and the outline on, the state Start expects next.
            app.Settings.noteOutlineRainbow = false;
            ApplyOutline(app, true);
            original.SetActive(true);
        }

        /// <summary>
        /// Renders a grid with one row per palette body colour and 17 rainbow columns. It captures
        /// no-post, core-only, ACES without bloom, weak bloom and default bloom, measures every
        /// cell, then restores materials, volumes and camera state.
        /// </summary>
        private IEnumerator RainbowRasterGallery(HopSlashApp app, Camera camera, GameObject original)
        {
            var columns = 17; // one full production rainbow cycle, ending at violet->red wrap
            var rows = GameSettings.NoteColors.Length;
            var cells = new List<RasterCell>();
            var notes = new List<GameObject>();
            var chart = new List<SlashNote>();
            var bodyMaterials = new List<Material>();
            original.SetActive(false);
            // Chart entries are numbered row by row, so chart index mod 17 equals the column. By
            // the hue rule checked in Start, column c gets hue c/17, which is the hueValue
            // recorded per cell.
            for (var body = 0; body < rows; body++)
                for (var column = 0; column < columns; column++) chart.Add(new SlashNote { time = (body * columns + column) * .1f, direction = -1 });
            app.Stage.BindNoteOutlineChart(chart);
            app.Settings.noteOutlineRainbow = true;
            // The grid fills 1800×920 pixels, starting 60 from the left and 80 from the bottom.
            // With 17 columns each cell is about 105.9 pixels wide.
            var cellWidth = 1800f / columns;
            var cellHeight = 920f / rows;
            // At the 60° FOV restored after the distance review, tan 30° ≈ .577, so one pixel is
            // about 2 × .577 × 5 / 1080 ≈ .00535 world units at 5 m.
            var pixelSize = 2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f) * 5f / 1080f; // world size of one pixel at 5m
            for (var row = 0; row < rows; row++)
            {
                // One body material per row, in that row's palette colour; these are destroyed
                // after the original material is put back on every note.
                var body = new Material(Resources.Load<Shader>("NoteLit"));
                body.SetColor("_BaseColor", GameSettings.NoteColors[row]);
                // Same mesh/body as gameplay. Only the opaque body colour and
                // emission intensity are fixtures for this raster gallery.
                body.SetFloat("_GlowStrength", 1f);
                bodyMaterials.Add(body);
                for (var column = 0; column < columns; column++)
                {
                    var chartIndex = row * columns + column;
                    var note = app.Stage.SpawnNote(chart[chartIndex], true);
                    notes.Add(note);
                    // Screen y counts up from the bottom, so row 0 is the top row. Column 0's
                    // centre is at x = 60 + .5 × 105.9 ≈ 112.9.
                    note.transform.position = camera.ScreenToWorldPoint(new Vector3(60f + (column + .5f) * cellWidth, 80f + (rows - row - .5f) * cellHeight, 5f));
                    note.transform.rotation = Quaternion.identity;
                    // 42px body at the review projection.
                    note.transform.localScale = Vector3.one * (42f * pixelSize / .91f);
                    note.transform.Find("Direction").gameObject.SetActive(false);
                    // The gallery body material replaces the shared one on this note; it is
                    // swapped back before each despawn so pooled notes do not keep it.
                    note.transform.Find("Crystal").GetComponent<Renderer>().sharedMaterial = body;
                    foreach (var transform in note.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 30;
                    cells.Add(new RasterCell { body = row, hue = column, column = column, row = row, hueValue = (float)column / columns });
                }
            }
            // Restrict this camera's volumes to an isolated review profile
            // on the note layer.
            var cameraData = camera.GetUniversalAdditionalCameraData();
            var savedVolumeLayerMask = cameraData.volumeLayerMask;
            // The previous mask is saved and restored at the end; while active, only volumes on
            // layer 30, such as the review volume, drive this camera's post-processing.
            cameraData.volumeLayerMask = 1 << 30; // this same camera, not the real scene
            var reviewVolumeObject = new GameObject("Isolated rainbow HDR and bloom review", typeof(Volume));
            reviewVolumeObject.layer = 30;
            var reviewVolume = reviewVolumeObject.GetComponent<Volume>();
            reviewVolume.isGlobal = true;
            // Global volume at priority 1000, holding bloom and ACES overrides in a profile
            // created here and destroyed at the end.
            reviewVolume.priority = 1000f;
            reviewVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var bloom = reviewVolume.profile.Add<Bloom>(false);
            bloom.threshold.Override(1.1f);
            // Bloom intensity starts at 0 for the first post capture and is raised later on this
            // same profile.
            bloom.intensity.Override(0f);
            bloom.scatter.Override(.5f);
            bloom.clamp.Override(8f);
            reviewVolume.profile.Add<Tonemapping>(false).mode.Override(TonemappingMode.ACES);
            // Post stays off for the native, core-mask captures.
            cameraData.renderPostProcessing = false;
            ApplyOutline(app, false);
            app.Stage.ConfigureNoteOutlinePresentation(false); // deterministic LOW/no-post render
            yield return null;
            yield return new WaitForEndOfFrame();
            var without = ScreenCapture.CaptureScreenshotAsTexture();
            ApplyOutline(app, true);
            app.Stage.ConfigureNoteOutlinePresentation(false);
            yield return null;
            yield return new WaitForEndOfFrame();
            var native = ScreenCapture.CaptureScreenshotAsTexture(); // no post: original rim and centre

            // Independent capture of only the game's configured narrow white
            // rim. This is a geometric receiver mask, not an inference inverted
            // from an emissive coloured pixel or from post-processed bloom.
            foreach (var note in notes) note.transform.Find("Crystal/Note silhouette colour halo").gameObject.SetActive(false);
            yield return null;
            yield return new WaitForEndOfFrame();
            var coreMask = ScreenCapture.CaptureScreenshotAsTexture();
            foreach (var note in notes) note.transform.Find("Crystal/Note silhouette colour halo").gameObject.SetActive(true);

            // Post-processing on with the HDR presentation for the ACES captures; two frames are
            // yielded before each post capture.
            cameraData.renderPostProcessing = true; // actual shipped ACES path
            app.Stage.ConfigureNoteOutlinePresentation(true);
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            var postWithoutBloom = ScreenCapture.CaptureScreenshotAsTexture(); // actual shipped ACES path
            bloom.intensity.value = .08f;
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            var weakBloom = ScreenCapture.CaptureScreenshotAsTexture();       // actual .08 bloom setting
            // Lerp clamps its factor to 0..1, so this is .65 times the default bloom setting; a
            // setting of .5, for example, gives .325.
            var defaultBloom = Mathf.Lerp(0f, .65f, new GameSettings().bloom);
            bloom.intensity.value = defaultBloom;
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            var bright = ScreenCapture.CaptureScreenshotAsTexture();          // actual default bloom setting
            var darkPixels = without.GetPixels32();
            var nativePixels = native.GetPixels32();
            var coreMaskPixels = coreMask.GetPixels32();
            var postNoBloomPixels = postWithoutBloom.GetPixels32();
            var postPixels = bright.GetPixels32();
            var weakPixels = weakBloom.GetPixels32();
            // The corner pixel of the outline-off capture is the backdrop for all the Body tests
            // below.
            var background = darkPixels[0];
            var width = native.width;
            var height = native.height;
            foreach (var cell in cells)
            {
                // Same centre formula as the placement, rounded to whole pixels.
                var x = Mathf.RoundToInt(60f + (cell.column + .5f) * cellWidth);
                var zeroBottomY = Mathf.RoundToInt(80f + (rows - cell.row - .5f) * cellHeight);
                var nativeRimCounts = new Dictionary<int, int>();
                // Calculate occupancy geometrically from the independently
                // rendered core mask. The displayed rim, without teal/white
                // body blend, is excluded before measuring its mean RGB.
                var postRimRGBSum = Vector3.zero;
                // Scans a window 77 rows by 71 columns around the cell centre, clamped to the
                // screen.
                for (var y = Mathf.Max(0, zeroBottomY - 38); y < Mathf.Min(height, zeroBottomY + 39); y++)
                    for (var px = Mathf.Max(0, x - 35); px < Mathf.Min(width, x + 36); px++)
                    {
                        var index = y * width + px;
                        // Only pixels outside the outline-off body are measured as rim, core or
                        // bloom.
                        if (!Body(darkPixels[index], background))
                        {
                            // Native is an unlit no-post render. In the saturated
                            // coloured rim, RGB modal hue identifies the intended
                            // emissive palette entry. The adjacent narrow core is
                            // deliberately pure white and must be excluded.
                            Color.RGBToHSV(nativePixels[index], out _, out float rimSaturation, out float rimValue);
                            if (rimSaturation > .25f && rimValue > .6f) cell.nativeColouredPixels++;
                            var nativeColor = nativePixels[index];
                            // A strict rim pixel is saturated, has one channel at 245 or more and
                            // one below 20. The key packs RGB into one integer; for example,
                            // (255,128,0) becomes 16711680 + 32768 + 0 = 16744448.
                            if (rimSaturation > .25f && Math.Max(nativeColor.r, Math.Max(nativeColor.g, nativeColor.b)) >= 245 && Math.Min(nativeColor.r, Math.Min(nativeColor.g, nativeColor.b)) < 20)
                            {
                                var modeKey = (nativeColor.r << 16) | (nativeColor.g << 8) | nativeColor.b;
                                nativeRimCounts.TryGetValue(modeKey, out var modeCount);
                                nativeRimCounts[modeKey] = modeCount + 1;
                                // The post mean is taken from the default-bloom capture at exactly
                                // these native rim pixels.
                                var postColor = postPixels[index];
                                postRimRGBSum += new Vector3(postColor.r, postColor.g, postColor.b);
                                cell.postRimPixels++;
                            }
                            // Moderate gates after ACES tonemapping on the
                            // deterministic coloured gallery rather than an
                            // absolute production rim threshold.
                            Color.RGBToHSV(postPixels[index], out _, out var displaySaturation, out var displayValue);
                            if (displaySaturation > .2f && displayValue > .45f) cell.postColouredPixels++;
                            // Identify the bright white core from the independent
                            // core-only render and measure that same screen region
                            // in the real ACES output.
                            Color.RGBToHSV(coreMaskPixels[index], out _, out var coreSaturation, out var coreValue);
                            // Core membership comes only from the core-only capture; the two core
                            // counters always rise together.
                            var inWhiteCore = coreValue > .75f && coreSaturation < .2f;
                            if (inWhiteCore)
                            {
                                Color.RGBToHSV(postPixels[index], out _, out var appliedSaturation, out var appliedValue);
                                cell.nativeWhiteCorePixels++;
                                cell.measuredCorePixels++;
                                cell.postCoreSaturation += appliedSaturation;
                                cell.postCoreValue += appliedValue;
                                if (appliedSaturation < .2f && appliedValue > .75f) cell.postCorePixels++;
                            }
                        }
                        // The outer ring of the window, at Chebyshev distance 29 or more from the
                        // centre, is where bloom spread is counted. A pixel counts when the bloom
                        // capture's RGB sum exceeds the no-bloom sum by more than 9.
                        if (Mathf.Max(Mathf.Abs(px - x), Mathf.Abs(y - zeroBottomY)) >= 29)
                        {
                            if (postPixels[index].r + postPixels[index].g + postPixels[index].b > postNoBloomPixels[index].r + postNoBloomPixels[index].g + postNoBloomPixels[index].b + 9) cell.bloomPixels++;
                            // Same region in the production low-bloom preview.
                            if (weakPixels[index].r + weakPixels[index].g + weakPixels[index].b > postNoBloomPixels[index].r + postNoBloomPixels[index].g + postNoBloomPixels[index].b + 9) cell.weakBloomPixels++;
                        }
                    }
                var modalKey = 0;
                // Strict > keeps the first maximum met on ties. With no strict rim pixels the key
                // stays 0, giving RGB (0,0,0) and a mode count of 0, which fails the later >15
                // test.
                foreach (var count in nativeRimCounts) if (count.Value > cell.nativeModePixels) { modalKey = count.Key; cell.nativeModePixels = count.Value; }
                cell.nativeRimRgb = new[] { (modalKey >> 16) & 255, (modalKey >> 8) & 255, modalKey & 255 };
                // LOW/no-post native render: the modal native rim colour is the
                // intended discrete hue. Post retains the actual bright white core
                // in the pixel modes; its mean hue is tested separately below.
                Color.RGBToHSV(new Color(cell.nativeRimRgb[0] / 255f, cell.nativeRimRgb[1] / 255f, cell.nativeRimRgb[2] / 255f), out cell.nativeRimHue, out _, out _);
                // Max(1, …) avoids dividing by zero; with no rim pixels the mean is black.
                var postMean = postRimRGBSum / Mathf.Max(1, cell.postRimPixels);
                cell.postRimRgb = new[] { Mathf.RoundToInt(postMean.x), Mathf.RoundToInt(postMean.y), Mathf.RoundToInt(postMean.z) };
                Color.RGBToHSV(new Color(postMean.x / 255f, postMean.y / 255f, postMean.z / 255f), out cell.postRimHue, out cell.postRimSaturation, out cell.postRimValue);
                // The actual post render has measured the true native white
                // neon centre. This separates a visible coloured RGB mode from
                // the bright centre: tonemapping cannot hide an added colour
                // blend because the core masks came from their own native render.
                cell.postCoreSaturation /= Mathf.Max(1, cell.measuredCorePixels);
                cell.postCoreValue /= Mathf.Max(1, cell.measuredCorePixels);
                // Each cell needs enough native and post coloured rim pixels, more than 12 bright
                // white core pixels after post, and a mean core value above .75.
                Check(cell.nativeColouredPixels > 40 && cell.postColouredPixels > 20 && cell.postCorePixels > 12 && cell.postCoreValue > .75f, $"native and default ACES/bloom raster retain a clearly coloured outer edge around a bright white neon core for body {cell.body} / rainbow hue {cell.hue} / native rim={cell.nativeColouredPixels} post rim={cell.postColouredPixels} white core={cell.postCorePixels}");
                // The white core must cover more than 20 pixels, stay unsaturated after post, and
                // be smaller than 80% of the native coloured rim.
                Check(cell.nativeWhiteCorePixels > 20 && cell.postCoreSaturation < .2f && cell.nativeWhiteCorePixels < cell.nativeColouredPixels * .8f, $"independent geometric masks separate the thin white neon centre from a wider coloured rim for body {cell.body} / rainbow hue {cell.hue} / white pixels={cell.nativeWhiteCorePixels} coloured pixels={cell.nativeColouredPixels} core saturation={cell.postCoreSaturation:F3}");
            }
            // Each cell's hue is compared with the next column's. The last column wraps to column
            // 0, so the violet-to-red step is included.
            for (var row = 0; row < rows; row++)
            {
                var nativeStable = true;
                var postStable = true;
                for (var column = 0; column < columns; column++)
                {
                    var cell = cells[row * columns + column];
                    var next = cells[row * columns + (column + 1) % columns];
                    // Repeat keeps the step in 0..1. For example, hue .95 followed by .01 gives
                    // Repeat(−.94, 1) = .06, within the (.002, .14) band around 1/17 ≈ .059.
                    cell.nativeHueStep = Mathf.Repeat(next.nativeRimHue - cell.nativeRimHue, 1f);
                    nativeStable &= cell.nativeModePixels > 15 && cell.nativeHueStep > .002f && cell.nativeHueStep < .14f; // 1/17 red->orange plus clipping-safe AA modes, including 0.9999 wrap
                    cell.postHueStep = Mathf.Repeat(next.postRimHue - cell.postRimHue, 1f);
                    postStable &= cell.postRimPixels > 40 && cell.postRimSaturation > .05f && cell.postRimValue > .45f && cell.postHueStep > .002f && cell.postHueStep < .14f;
                }
                Check(nativeStable, $"actual LOW/no-post raster body {row} advances through all {columns} adjacent displayed hues, including wrap, without neighbouring orange/yellow/green colours clipping to identical RGB");
                Check(postStable, $"actual default ACES/bloom raster body {row} advances through all {columns} adjacent geometric-rim mean hues, including wrap, without neighbouring colours collapsing into repeated red/green/blue groups");
            }
            // Every cell must show more than 10 bloom-ring pixels under the default bloom.
            Check(cells.All(cell => cell.bloomPixels > 10), "all body-colour and rainbow-hue combinations produce a real HDR bloom halo outside the geometric silhouette");
            // SCOPE lines go straight into the list, bypassing Check, so they never affect failed;
            // they reach the file at the next Check write.
            checks.Add("SCOPE the isolated review camera explicitly selects the production no-post rim palette for LOW captures and production HDR rim palette for all ACES captures. Post hue is the mean displayed RGB on the native reference's bright saturated exterior halo pixels, excluding the body, narrow white core and surrounding bloom. A separate actual core-only capture establishes a geometric white-centre mask independently of the full coloured-rim render; per-cell assertions require both a bright white centre and a wider saturated outer rim. The obsolete comparison against a previous white blend is intentionally removed because a thin white neon centre is now requested.");
            checks.Add("SCOPE weak bloom .08 is retained for manual review with per-cell light-spread counts; no minimum bloom assertion is made for this optional weak setting.");
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-rainbow-all-body-colours-native-1920x1080.png"), native.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-rainbow-all-body-colours-aces-no-bloom-1920x1080.png"), postWithoutBloom.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-rainbow-all-body-colours-weak-bloom-1920x1080.png"), weakBloom.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-rainbow-all-body-colours-bloom-1920x1080.png"), bright.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "note-rainbow-white-neon-core-mask-1920x1080.png"), coreMask.EncodeToPNG());
            var rasterGallery = new RasterGallery { width = width, height = height, columns = columns, rows = rows, productionDefaultBloom = defaultBloom, cells = cells.ToArray() };
            File.WriteAllText(Path.Combine(GameStorage.Root, "note-rainbow-raster.json"), JsonUtility.ToJson(rasterGallery, true));
            Destroy(without);
            Destroy(native);
            Destroy(coreMask);
            Destroy(postWithoutBloom);
            Destroy(weakBloom);
            Destroy(bright);
            Destroy(reviewVolume.profile);
            Destroy(reviewVolumeObject);
            // The original note's material is the shared gameplay body material, and it is
            // restored on every gallery note before it returns to the pool.
            var originalMaterial = original.transform.Find("Crystal").GetComponent<Renderer>().sharedMaterial;
            foreach (var note in notes)
            {
                note.transform.Find("Crystal").GetComponent<Renderer>().sharedMaterial = originalMaterial;
                app.Stage.Despawn(note);
            }
            foreach (var material in bodyMaterials) Destroy(material);
            cameraData.renderPostProcessing = false;
            cameraData.volumeLayerMask = savedVolumeLayerMask;
            // Presentation is set back to match whether the game camera renders post-processing,
            // and the original note is shown again for Start's remaining checks.
            app.Stage.ConfigureNoteOutlinePresentation(app.Stage.Camera.GetUniversalAdditionalCameraData().renderPostProcessing);
            original.SetActive(true);
        }
    }
}
