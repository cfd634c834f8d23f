/*
 * Runs an opt-in benchmark and capture pass that compares a legacy and a candidate cloud
 * reconstruction on a frozen sky ruins scene at 1920x1080. A hook that runs before the first scene
 * load adds the component, and its Start coroutine then steps Run through a hand-made stack of
 * nested iterators, so Measure and Capture act as sub-routines and all their exceptions are caught
 * in one place. Run snapshots settings, camera, chunk positions, canvases and private stage
 * clocks, freezes them, then runs four timing windows and four captures for each lighting and
 * quality. Each check rewrites the checks file and the JSON report, and Restore puts the snapshot
 * back before the run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace HopSlash
{
    public sealed class CloudReconstructionVerification : MonoBehaviour
    {
        /// <summary>
        /// Target resolution. Run forces the window to it, and every timing window and every
        /// screenshot is checked against it.
        /// </summary>
        const int Width = 1920, Height = 1080;
        /// <summary>
        /// Real-time durations in seconds: Measure ticks for WarmSeconds without recording, then
        /// records for MeasureSeconds, which is also the minimum wallSeconds a window must reach to
        /// pass.
        /// </summary>
        const double WarmSeconds = 2, MeasureSeconds = 3;
        /// <summary>
        /// Used to look up private fields on SkyRuinsStage by their exact names so the stage clocks
        /// can be read and overwritten.
        /// </summary>
        const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Summary of one sample stream, built by Summarize; when no usable samples exist,
        /// available stays false, the -1 fields stay unchanged and scope starts with "unavailable".
        /// </summary>
        [Serializable] sealed class Timing
        {
            public bool available;
            public int samples;
            public double meanMs = -1, p95Ms = -1, minimumMs = -1, maximumMs = -1;
            public string scope;
        }

        /// <summary>
        /// One unique native FrameTiming record; the ulong frame start timestamp is kept as an
        /// invariant-culture string, and cpuMs or gpuMs is -1 when the native value was not
        /// positive and finite.
        /// </summary>
        [Serializable] struct NativeSample
        {
            public int unityFrame;
            public string timestamp;
            public double cpuMs, gpuMs;
        }

        /// <summary>
        /// Record of one timing window; repeat is 0 for ordinals 0 and 1 and 1 for ordinals 2 and
        /// 3, marking the second half of the legacy, candidate, candidate, legacy order.
        /// </summary>
        [Serializable] sealed class Window
        {
            public string lighting, variant, qualityName;
            public int quality, ordinal, repeat;
            public int width, height, cloudWidth, cloudHeight;
            public int frames, seaIntervals, upperIntervals;
            public bool requestedLightReconstruction, actualLightReconstruction;
            public bool variantApiAvailable, temporalEnabled;
            public float phase, travel, shaderClock;
            public Vector3 seaOffset, windOffset, cameraPosition;
            public Quaternion cameraRotation;
            /// <summary>
            /// processCpuSeconds and cpuMachineCapacityPercent keep their -1 defaults when the
            /// process CPU time cannot be read.
            /// </summary>
            public double wallSeconds, processCpuSeconds = -1, cpuMachineCapacityPercent = -1;
            public Timing wallFrame, cpuFrame, gpuWholeFrame;
            public string layoutIdentity;
            public List<NativeSample> nativeSamples = new List<NativeSample>();
        }
        /// <summary>
        /// Statistics of one read-back render texture; the means, coverages, gradient and high-pass
        /// values are divided by the count of pixels with all four channels finite, and the
        /// coverages are the shares with alpha above 0.01, 0.1 and 0.5.
        /// </summary>
        [Serializable] sealed class Radiance
        {
            public string name, status, file;
            public bool available; public int width, height, pixels, invalidValues;
            public double meanR, meanG, meanB, meanAlpha, alphaP95;
            public double alphaMinimum, alphaMaximum;
            public double alphaCoverage001, alphaCoverage01, alphaCoverage05;
            public double alphaGradientMean, luminanceHighPassMean;
        }
        /// <summary>
        /// Averages over one screen region of a screenshot, filled by ImageRegion.
        /// </summary>
        [Serializable] sealed class Region
        {
            public string name; public int pixels;
            public double meanR, meanG, meanB, meanLuminance, luminanceHighPassMean;
        }
        /// <summary>
        /// One saved screenshot with the state it was taken in, its two region summaries and up to
        /// four buffer summaries.
        /// </summary>
        [Serializable] sealed class Image
        {
            public string lighting, qualityName, variant, mode, file;
            public int quality, width, height, frame;
            public bool temporalEnabled, requestedLightReconstruction, actualLightReconstruction;
            public float phase, travel, shaderClock;
            public List<Region> regions = new List<Region>();
            public List<Radiance> buffers = new List<Radiance>();
        }
        /// <summary>
        /// Root object serialized by JsonUtility into cloud-reconstruction-metrics.json; a complete
        /// run leaves 24 windows and 24 images in it.
        /// </summary>
        [Serializable] sealed class Report
        {
            public string schema = "hopslash-cloud-reconstruction-v1";
            public string scope = "Opt-in isolated native 1920x1080, FOV75, complete production architecture. World clock, sea travel and sky wind are exactly zero. Day .42 and night .75, each quality 0/1/2. Each scene has legacy/candidate/candidate/legacy (ABBA) two-second warm-up and three-second uncapped timing windows with temporal reuse on. Native positive unique FrameTiming GPU/CPU and whole-process CPU are measured before any screenshot/readback/EXR encoding. Twenty-four full-resolution PNGs retain fresh temporal-off and bounded converged temporal-on presentation, plus actual raw/presented cloud RGBAFloat buffers saved as ZIP-compressed float EXR. Alpha statistics describe the retained buffer, not an independent authored-density proof.";
            public string limits = "GPU timing is entire-frame FrameTiming, never isolated cloud shader time; unavailable native GPU values stay unavailable. Wall frame latency is not GPU time. High-pass energy is a grain diagnostic, not artistic acceptance or evidence of unchanged density. Visual review of cloud forms, thinness, depth silhouettes and moving temporal behavior remains required. The separate existing temporal/handover suites cover moving clouds.";
            public string utc, unityVersion, cpu, gpu, graphicsApi, colorSpace;
            public int logicalProcessors, chunks, architectureRenderers, nativeImages;
            public bool isolated;
            public bool variantApiAvailable, presentedSeaApiAvailable;
            public bool settingsRestored, preferencesUnchanged;
            public bool fixedClocks, fixedCamera, fixedLayout;
            public string initialLayoutIdentity;
            public List<Window> windows = new List<Window>();
            public List<Image> images = new List<Image>();
        }

        /// <summary>
        /// Runs before any scene loads. It creates the runner only in isolated storage and only
        /// when the command line carries the flag, and it stores the previous
        /// VerificationRunner.Active value so Start can put it back at the end.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            if (!GameStorage.Isolated
                || !Environment.GetCommandLineArgs().Contains("--verify-cloud-reconstruction")) return;
            GameObject runner = new GameObject("Explicit isolated cloud reconstruction verification");
            var verification = runner.AddComponent<CloudReconstructionVerification>();
            verification.previousVerification = VerificationRunner.Active;
            VerificationRunner.Active = true;
        }

        readonly Report report = new Report();
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// Single-element buffer that every GetLatestTimings call reuses; only the newest frame
        /// timing is ever read.
        /// </summary>
        readonly FrameTiming[] frameTiming = new FrameTiming[1];
        HopSlashApp app;
        SkyRuinsStage ruins;
        SkyRuinsCloudRendering provider;
        /// <summary>
        /// Reflection handles resolved once in Run; Restore and ClocksFixed depend on them, so they
        /// must not be used before Run sets them.
        /// </summary>
        FieldInfo clockField, windField, travelField;
        PropertyInfo lightProperty, captureProperty, seaProperty;
        string folder, checksPath, originalSettings, originalPrefs;
        /// <summary>
        /// snapshot becomes true only after Run has recorded the original scene state, and Restore
        /// resets the scene only when it is set; failed stays true once any check fails.
        /// </summary>
        bool failed, previousVerification, snapshot, originalAppEnabled;
        bool originalTemporal, originalFullResolution, originalSpatial, originalOptimization;
        bool originalLight, originalCapture;
        int originalWidth, originalHeight, originalTarget, originalVsync;
        float originalPhase, originalTravel;
        object originalClock, originalWind;
        FullScreenMode originalMode;
        Vector3 originalCameraPosition;
        Quaternion originalCameraRotation;
        /// <summary>
        /// Parallel arrays: originalChunkPositions[i] belongs to chunks[i], and
        /// originalCanvasEnabled[i] belongs to canvases[i].
        /// </summary>
        Transform[] chunks;
        Vector3[] originalChunkPositions;
        Canvas[] canvases;
        bool[] originalCanvasEnabled;

        static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        static bool Positive(double v) { return Finite(v) && v > 0; }
        /// <summary>
        /// Drops NaN, infinite, zero and negative values, sorts the rest and takes the nearest-rank
        /// 95th percentile. With 20 values, ceil(19) - 1 = 18 picks the 19th smallest; with one
        /// value, ceil(0.95) - 1 = 0 picks it, and the Math.Min keeps the index in range.
        /// </summary>
        static Timing Summarize(IEnumerable<double> source, string scope)
        {
            var values = source.Where(Positive).OrderBy(v => v).ToArray();
            if (values.Length == 0)
                return new Timing { scope = "unavailable: no valid positive samples; " + scope };
            return new Timing
            {
                available = true, samples = values.Length, meanMs = values.Average(),
                p95Ms = values[Math.Min(values.Length - 1, (int)Math.Ceiling(values.Length * .95) - 1)],
                minimumMs = values[0], maximumMs = values[values.Length - 1], scope = scope
            };
        }
        /// <summary>
        /// Does nothing until Start sets checksPath. Otherwise it rewrites both output files in
        /// full, so the files on disk reflect every check made so far even if the run stops early.
        /// </summary>
        void Flush()
        {
            if (checksPath == null) return;
            File.WriteAllLines(checksPath, checks);
            File.WriteAllText(Path.Combine(folder, "cloud-reconstruction-metrics.json"),
                JsonUtility.ToJson(report, true));
        }
        /// <summary>
        /// Records a PASS or FAIL line and saves it at once; failed only ever goes from false to
        /// true.
        /// </summary>
        void Check(bool ok, string text)
        {
            failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + text); Flush();
        }
        /// <summary>
        /// Subscribed in Start for the whole run: any error, exception or assert logged anywhere
        /// turns into a failed check, while warnings and plain logs are ignored.
        /// </summary>
        void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                Check(false, "runtime: " + message);
        }
        /// <summary>
        /// Static properties are invoked with a null target and instance ones on the current
        /// provider.
        /// </summary>
        object PropertyTarget(PropertyInfo property)
        {
            return property.GetMethod.IsStatic ? null : provider;
        }
        /// <summary>
        /// A missing property reads as false, so callers can treat an absent API like a disabled
        /// one.
        /// </summary>
        bool ReadBool(PropertyInfo property)
        {
            return property != null && (bool)property.GetValue(PropertyTarget(property));
        }
        /// <summary>
        /// Writing to a missing property does nothing, which lets Run and Restore call it without
        /// checking.
        /// </summary>
        void WriteBool(PropertyInfo property, bool value)
        {
            if (property != null) property.SetValue(PropertyTarget(property), value);
        }
        /// <summary>
        /// Returns the property only if it is a readable and writable bool, public or not; any
        /// other result is null, which the rest of the code treats as the API being absent.
        /// </summary>
        static PropertyInfo BoolProperty(string name)
        {
            var property = typeof(SkyRuinsCloudRendering).GetProperty(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return property != null && property.PropertyType == typeof(bool)
                && property.CanRead && property.CanWrite ? property : null;
        }
        /// <summary>
        /// Builds a fingerprint of the skyway layout: chunks sorted by ordinal name, then each
        /// transform below them, inactive ones included, with its name, active flag, local
        /// position, rotation and scale in round-trip "R" format, plus mesh name, vertex count and
        /// submesh count. Any change in these alters the Hash128, so comparing two results shows
        /// whether the layout moved.
        /// </summary>
        string LayoutIdentity()
        {
            var builder = new StringBuilder();
            foreach (Transform chunk in chunks.OrderBy(c => c.name, StringComparer.Ordinal))
                foreach (Transform t in chunk.GetComponentsInChildren<Transform>(true))
                {
                    builder.Append(t.name).Append(':').Append(t.gameObject.activeSelf).Append(':');
                    foreach (float value in new[] {t.localPosition.x, t.localPosition.y, t.localPosition.z,
                        t.localRotation.x, t.localRotation.y, t.localRotation.z, t.localRotation.w,
                        t.localScale.x, t.localScale.y, t.localScale.z})
                        builder.Append(value.ToString("R", CultureInfo.InvariantCulture)).Append(',');
                    Mesh mesh = t.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh) builder.Append(mesh.name).Append(':').Append(mesh.vertexCount)
                        .Append(':').Append(mesh.subMeshCount);
                    builder.Append(';');
                }
            return Hash128.Compute(builder.ToString()).ToString();
        }
        /// <summary>
        /// Advances the stage by hand, passing zero for the first two arguments and the selected
        /// analysis, and is called once for every frame the verification renders.
        /// </summary>
        void FrozenTick()
        {
            app.Stage.Tick(0, 0, app.Selected.analysis, false);
        }
        /// <summary>
        /// Exact comparisons: Travel, both offsets, the global shader time and the two reflected
        /// private clocks must all be zero. The casts match the float and double values Run writes
        /// into those fields.
        /// </summary>
        bool ClocksFixed()
        {
            return ruins.Travel == 0 && ruins.CloudSeaOffset == Vector3.zero
                && ruins.SkyCloudOffset == Vector3.zero
                && Shader.GetGlobalFloat("_SkyRuinsTime") == 0
                && (float)clockField.GetValue(ruins) == 0 && (double)windField.GetValue(ruins) == 0;
        }
        /// <summary>
        /// Switches the reconstruction variant through the optional API and invalidates the
        /// provider history so the next frames do not reuse history built under the other variant.
        /// </summary>
        void SelectVariant(bool candidate)
        {
            WriteBool(lightProperty, candidate);
            provider.InvalidateHistory();
        }
        /// <summary>
        /// One frozen tick, then a wait until the frame has rendered; Capture yields this 2 or 12
        /// times before taking its screenshot.
        /// </summary>
        IEnumerator FrozenFrame()
        {
            FrozenTick();
            yield return new WaitForEndOfFrame();
        }
        /// <summary>
        /// Timing window for one variant: an uncapped warm-up with temporal reuse on, then three
        /// seconds of per-frame wall latency and unique native FrameTiming samples plus process CPU
        /// time. No screenshot, readback or encoding happens inside it. The window is then
        /// summarized, appended to the report and checked against the fixed clock, layout, camera
        /// and variant.
        /// </summary>
        IEnumerator Measure(string lighting, int quality, bool candidate, int ordinal)
        {
            SelectVariant(candidate);
            provider.TemporalEnabled = true;
            // Turns off vsync and the frame cap so the windows time frames as fast as they render;
            // Restore puts the original values back.
            QualitySettings.vSyncCount = 0; Application.targetFrameRate = -1;
            double warmUntil = Time.realtimeSinceStartupAsDouble + WarmSeconds;
            while (Time.realtimeSinceStartupAsDouble < warmUntil)
            {
                // CaptureFrameTimings is called every frame so the FrameTimingManager keeps
                // producing data for later GetLatestTimings queries.
                FrozenTick(); FrameTimingManager.CaptureFrameTimings();
                yield return null;
            }
            // State is recorded after warm-up, right before timing starts; phase is compared with
            // the end-of-window value in the clock check.
            var window = new Window
            {
                lighting = lighting, quality = quality, qualityName = new[] {"LOW", "MEDIUM", "HIGH"}[quality],
                variant = candidate ? "candidate" : "legacy", ordinal = ordinal, repeat = ordinal >= 2 ? 1 : 0,
                requestedLightReconstruction = candidate, actualLightReconstruction = ReadBool(lightProperty),
                variantApiAvailable = lightProperty != null, width = Screen.width, height = Screen.height,
                phase = ruins.DayPhase, travel = ruins.Travel, shaderClock = Shader.GetGlobalFloat("_SkyRuinsTime"),
                seaOffset = ruins.CloudSeaOffset, windOffset = ruins.SkyCloudOffset,
                cameraPosition = app.Stage.Camera.transform.position,
                cameraRotation = app.Stage.Camera.transform.rotation,
                temporalEnabled = provider.TemporalEnabled
            };
            var wall = new List<double>(4096);
            var samples = new List<NativeSample>(4096);
            // Frame start timestamps already taken; together with preceding, this stops the same
            // native frame from being counted twice when consecutive queries return it again.
            var timestamps = new HashSet<ulong>();
            // Start timestamp of the newest frame before the window, or 0 if none is reported;
            // only strictly later frames are counted.
            ulong preceding = FrameTimingManager.GetLatestTimings(1, frameTiming) > 0
                ? frameTiming[0].frameStartTimestamp : 0;
            Process process = null; double cpuStart = -1;
            // If the process or its CPU time cannot be read, process stays null and
            // processCpuSeconds keeps -1.
            try { process = Process.GetCurrentProcess(); cpuStart = process.TotalProcessorTime.TotalSeconds; }
            catch { process?.Dispose(); process = null; }
            double start = Time.realtimeSinceStartupAsDouble;
            while (Time.realtimeSinceStartupAsDouble - start < MeasureSeconds)
            {
                FrozenTick(); FrameTimingManager.CaptureFrameTimings();
                yield return null;
                // Counted after the yield, so each increment stands for one frame that has
                // finished.
                ++window.frames;
                // unscaledDeltaTime is in seconds; for example 0.0042 s becomes 4.2 ms.
                double wallMs = Time.unscaledDeltaTime * 1000f;
                if (Positive(wallMs)) wall.Add(wallMs);
                if (FrameTimingManager.GetLatestTimings(1, frameTiming) > 0)
                {
                    FrameTiming f = frameTiming[0];
                    if (f.frameStartTimestamp > preceding && timestamps.Add(f.frameStartTimestamp))
                        samples.Add(new NativeSample
                        {
                            unityFrame = Time.frameCount,
                            timestamp = f.frameStartTimestamp.ToString(CultureInfo.InvariantCulture),
                            cpuMs = Positive(f.cpuFrameTime) ? f.cpuFrameTime : -1,
                            gpuMs = Positive(f.gpuFrameTime) ? f.gpuFrameTime : -1
                        });
                }
            }
            window.wallSeconds = Time.realtimeSinceStartupAsDouble - start;
            try
            {
                if (process != null) window.processCpuSeconds =
                    process.TotalProcessorTime.TotalSeconds - cpuStart;
            }
            catch { window.processCpuSeconds = -1; }
            finally { process?.Dispose(); }
            // Share of the whole machine used by the process; for example 3 CPU seconds over 3
            // wall seconds on 8 logical processors gives 3 / 3 / 8 * 100 = 12.5 percent. Math.Max
            // keeps a processor count of 0 from dividing by zero.
            if (window.processCpuSeconds >= 0)
                window.cpuMachineCapacityPercent = window.processCpuSeconds / window.wallSeconds
                    / Math.Max(1, Environment.ProcessorCount) * 100;
            window.nativeSamples = samples;
            window.wallFrame = Summarize(wall,
                "Unity unscaled frame latency; no screenshot/readback work; not GPU duration");
            window.cpuFrame = Summarize(samples.Select(s => s.cpuMs),
                "Native unique FrameTiming whole-frame CPU, may include pacing waits");
            window.gpuWholeFrame = Summarize(samples.Select(s => s.gpuMs),
                "Native unique FrameTiming entire-frame GPU; not isolated cloud shader cost");
            // Cloud target size and interval counts are read after the window, describing the
            // state the window ran in.
            window.cloudWidth = provider.LastLowWidth; window.cloudHeight = provider.LastLowHeight;
            window.seaIntervals = provider.EffectiveSeaIntervals;
            window.upperIntervals = provider.EffectiveUpperIntervals;
            window.layoutIdentity = LayoutIdentity();
            report.windows.Add(window);
            string prefix = lighting + " " + window.qualityName + " ABBA " + ordinal + " " + window.variant;
            // The phase must still equal the value recorded at window start within 0.00001.
            Check(ClocksFixed() && Math.Abs(ruins.DayPhase - window.phase) < .00001f,
                prefix + " exact fixed clock, sea offset, wind and celestial phase");
            // Layout hash, chunk count and renderer count must all match the values recorded in
            // Run right after freezing.
            Check(window.layoutIdentity == report.initialLayoutIdentity
                && ruins.ChunkCount == report.chunks
                && ruins.GetComponentsInChildren<Renderer>(true).Length == report.architectureRenderers,
                prefix + " complete production architecture layout is unchanged");
            Check(Screen.width == Width && Screen.height == Height
                && Math.Abs(app.Stage.Camera.fieldOfView - 75) < .001f
                && app.Stage.Camera.transform.position == new Vector3(0, 2.1f, -6)
                && app.Stage.Camera.transform.rotation == Quaternion.identity,
                prefix + " actual native Full HD camera stays fixed at FOV75");
            // A window needs at least 10 frames, some valid wall samples and at least the full
            // three seconds.
            Check(provider.TemporalEnabled && window.frames >= 10 && window.wallFrame.available
                && window.wallSeconds >= MeasureSeconds,
                prefix + " warmed temporal production timing excludes all capture/encoding/readback");
            // When the variant property is missing, both labels run the same path and this check
            // passes without comparing.
            Check(lightProperty == null || window.actualLightReconstruction == candidate,
                prefix + " reconstruction selector matches the requested variant or baseline API is explicitly absent");
            // INFO lines are written without calling Check, so a missing native GPU time never
            // sets failed.
            if (!window.gpuWholeFrame.available)
            {
                checks.Add("INFO " + prefix + " native GPU timing unavailable; wall latency is not substituted");
                Flush();
            }
        }
        /// <summary>
        /// Linear luminance with the Rec. 709 weights, used both for screenshots and read-back
        /// buffers.
        /// </summary>
        static double Luminance(Color c)
        {
            return c.r * .2126 + c.g * .7152 + c.b * .0722;
        }
        /// <summary>
        /// Tests the pixel centre in normalized coordinates against two side bands, u in 0.03 to
        /// 0.34 or 0.66 to 0.97. "sea-sides" uses v in 0.08 to 0.42, and any other name uses v in
        /// 0.68 to 0.95. For example, x = 100 of 1920 gives u = 100.5 / 1920 ≈ 0.052, inside the
        /// left band.
        /// </summary>
        static bool InRegion(string region, int x, int y, int width, int height)
        {
            double u = (x + .5) / width, v = (y + .5) / height;
            bool side = (u > .03 && u < .34) || (u > .66 && u < .97);
            return side && (region == "sea-sides" ? v > .08 && v < .42 : v > .68 && v < .95);
        }
        /// <summary>
        /// Sums colour and luminance over the region's pixels. Border rows and columns are skipped
        /// so all four neighbours exist, and the high-pass value is the absolute difference between
        /// a pixel's luminance and the mean of its four neighbours.
        /// </summary>
        static Region ImageRegion(Color[] colors, int width, int height, string name)
        {
            var region = new Region { name = name };
            for (int y = 1; y < height - 1; ++y) for (int x = 1; x < width - 1; ++x)
            {
                if (!InRegion(name, x, y, width, height)) continue;
                int i = y * width + x;
                Color c = colors[i];
                ++region.pixels; region.meanR += c.r; region.meanG += c.g; region.meanB += c.b;
                double luminance = Luminance(c);
                region.meanLuminance += luminance;
                double neighbors = (Luminance(colors[i - 1]) + Luminance(colors[i + 1])
                    + Luminance(colors[i - width]) + Luminance(colors[i + width])) * .25;
                region.luminanceHighPassMean += Math.Abs(luminance - neighbors);
            }
            // An empty region keeps zero pixels and zero means instead of dividing by zero.
            if (region.pixels > 0)
            {
                region.meanR /= region.pixels; region.meanG /= region.pixels;
                region.meanB /= region.pixels; region.meanLuminance /= region.pixels;
                region.luminanceHighPassMean /= region.pixels;
            }
            return region;
        }
        /// <summary>
        /// Reads a GPU render texture back into a linear RGBAFloat texture, computes statistics
        /// over the finite pixels and writes the texture as a ZIP-compressed float EXR. A null or
        /// uncreated target yields a record marked unavailable with no file. The active render
        /// texture is restored and the temporary texture destroyed even when a step throws.
        /// </summary>
        Radiance ReadRadiance(RenderTexture target, string name, string prefix)
        {
            var b = new Radiance
            {
                name = name,
                status = "unavailable: actual stable provider target not exposed"
            };
            if (!target || !target.IsCreated()) return b;
            Texture2D texture = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                // The last argument marks the texture as linear, so no sRGB conversion is applied
                // to the read values.
                texture = new Texture2D(target.width, target.height, TextureFormat.RGBAFloat, false, true);
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
                texture.Apply(false, false);
                Color[] colors = texture.GetPixels();
                var alpha = new List<double>(colors.Length);
                b.available = true; b.width = target.width; b.height = target.height;
                // Infinity start values let the first finite alpha set both the minimum and the
                // maximum.
                b.pixels = colors.Length; b.alphaMinimum = double.PositiveInfinity;
                b.alphaMaximum = double.NegativeInfinity;
                for (int i = 0; i < colors.Length; ++i)
                {
                    Color c = colors[i];
                    // A pixel with any non-finite channel is only counted in invalidValues and is
                    // left out of every sum, the alpha list and the coverages.
                    if (!Finite(c.r) || !Finite(c.g) || !Finite(c.b) || !Finite(c.a))
                    {
                        ++b.invalidValues; continue;
                    }
                    b.meanR += c.r; b.meanG += c.g; b.meanB += c.b; b.meanAlpha += c.a;
                    b.alphaMinimum = Math.Min(b.alphaMinimum, c.a);
                    b.alphaMaximum = Math.Max(b.alphaMaximum, c.a); alpha.Add(c.a);
                    if (c.a > .01) ++b.alphaCoverage001;
                    if (c.a > .1) ++b.alphaCoverage01;
                    if (c.a > .5) ++b.alphaCoverage05;
                    // Recovers x and y from the row-major index, so the neighbour work runs only
                    // for interior pixels.
                    int x = i % target.width, y = i / target.width;
                    if (x > 0 && x < target.width - 1 && y > 0 && y < target.height - 1)
                    {
                        double neighbors = (Luminance(colors[i - 1]) + Luminance(colors[i + 1])
                            + Luminance(colors[i - target.width])
                            + Luminance(colors[i + target.width])) * .25;
                        b.luminanceHighPassMean += Math.Abs(Luminance(c) - neighbors);
                        // Alpha gradient is the mean of the absolute differences to the left
                        // neighbour and the neighbour one row away.
                        b.alphaGradientMean += (Math.Abs(c.a - colors[i - 1].a)
                            + Math.Abs(c.a - colors[i - target.width].a)) * .5;
                    }
                }
                // The divisor is the count of finite pixels, including border ones, even for the
                // gradient and high-pass sums that only interior pixels add to.
                int valid = alpha.Count;
                if (valid > 0)
                {
                    alpha.Sort();
                    // Same nearest-rank 95th percentile rule as Summarize, applied to the sorted
                    // finite alphas.
                    b.alphaP95 = alpha[Math.Min(valid - 1,
                        (int)Math.Ceiling(valid * .95) - 1)];
                    b.meanR /= valid; b.meanG /= valid; b.meanB /= valid; b.meanAlpha /= valid;
                    b.alphaCoverage001 /= valid; b.alphaCoverage01 /= valid; b.alphaCoverage05 /= valid;
                    b.alphaGradientMean /= valid; b.luminanceHighPassMean /= valid;
                }
                else b.alphaMinimum = b.alphaMaximum = -1;
                b.file = prefix + "-" + name + ".exr";
                // The EXR is encoded after the statistics, inside Capture, which never runs during
                // a timing window.
                File.WriteAllBytes(Path.Combine(folder, b.file), texture.EncodeToEXR(
                    Texture2D.EXRFlags.CompressZIP | Texture2D.EXRFlags.OutputAsFloat));
                b.status = "Actual provider RGBAFloat readback; premultiplied linear radiance and cloud opacity; ZIP-compressed float EXR, outside timing";
                return b;
            }
            finally
            {
                RenderTexture.active = previous;
                if (texture) UnityEngine.Object.Destroy(texture);
            }
        }
        /// <summary>
        /// Takes one capture for a variant, either fresh with temporal reuse off after 2 frames or
        /// with temporal reuse on after 12 frames. It saves the screenshot as a PNG, summarizes two
        /// screen regions and reads back four provider buffers. The finally block always turns
        /// temporal reuse back on and invalidates history, so each later Measure or Capture starts
        /// from the same provider state.
        /// </summary>
        IEnumerator Capture(string lighting, int quality, bool candidate, bool temporal)
        {
            SelectVariant(candidate);
            provider.TemporalEnabled = temporal; provider.InvalidateHistory();
            int frames = temporal ? 12 : 2;
            for (int i = 0; i < frames; ++i) yield return FrozenFrame();
            string name = lighting + "-" + new[] {"low", "medium", "high"}[quality] + "-"
                + (candidate ? "candidate" : "legacy") + "-" + (temporal ? "temporal" : "fresh");
            var image = new Image
            {
                lighting = lighting, quality = quality, qualityName = new[] {"LOW", "MEDIUM", "HIGH"}[quality],
                variant = candidate ? "candidate" : "legacy", mode = temporal ? "temporal-on-12-frames" : "fresh-temporal-off",
                file = name + "-1920x1080.png", width = Screen.width, height = Screen.height,
                frame = Time.frameCount, phase = ruins.DayPhase, travel = ruins.Travel,
                shaderClock = Shader.GetGlobalFloat("_SkyRuinsTime"), temporalEnabled = provider.TemporalEnabled,
                requestedLightReconstruction = candidate, actualLightReconstruction = ReadBool(lightProperty)
            };
            Texture2D screenshot = null;
            try
            {
                // The screenshot is taken after the frozen frames have ended, and its size and the
                // zero clocks are checked before any statistics.
                screenshot = ScreenCapture.CaptureScreenshotAsTexture();
                Check(screenshot.width == Width && screenshot.height == Height && ClocksFixed(),
                    name + " captures actual native Full HD at exact zero advection clocks");
                File.WriteAllBytes(Path.Combine(folder, image.file), screenshot.EncodeToPNG());
                Color[] colors = screenshot.GetPixels();
                image.regions.Add(ImageRegion(colors, screenshot.width, screenshot.height, "sky-sides"));
                image.regions.Add(ImageRegion(colors, screenshot.width, screenshot.height, "sea-sides"));
                image.buffers.Add(ReadRadiance(provider.UpperHistoryRadiance, "raw-upper", name));
                image.buffers.Add(ReadRadiance(provider.SeaHistoryRadiance, "raw-sea", name));
                image.buffers.Add(ReadRadiance(provider.PresentedUpperRadiance, "display-upper", name));
                // The displayed sea target is read through reflection; when the property is
                // absent, the value is null and the buffer is recorded as unavailable.
                var displayedSea = seaProperty?.GetValue(seaProperty.GetMethod.IsStatic ? null : provider) as RenderTexture;
                image.buffers.Add(ReadRadiance(displayedSea, "display-sea", name));
                report.images.Add(image); report.nativeImages++;
                // The first three buffers are required to be available and fully finite; the
                // fourth is checked only when its API exists, otherwise an INFO line is written.
                Check(image.buffers.Take(3).All(b => b.available && b.invalidValues == 0),
                    name + " retains finite actual raw/upper-display RGBA and opacity statistics");
                if (seaProperty != null)
                    Check(image.buffers.Last().available && image.buffers.Last().invalidValues == 0,
                        name + " retains actual displayed sea RGBA without a synthetic reconstruction");
                else { checks.Add("INFO " + name + " displayed sea target unavailable; no raw-to-display substitution"); Flush(); }
            }
            finally
            {
                if (screenshot) UnityEngine.Object.Destroy(screenshot);
                provider.TemporalEnabled = true; provider.InvalidateHistory();
            }
        }
        /// <summary>
        /// Main sequence: waits up to 180 real seconds for the app to finish loading a selection,
        /// snapshots every value it will change, forces the fixed scene and then runs two lighting
        /// phases times three qualities. After the loop it confirms the clocks, camera and layout
        /// are still fixed and that 24 windows and 24 images exist.
        /// </summary>
        IEnumerator Run()
        {
            double deadline = Time.realtimeSinceStartupAsDouble + 180;
            while (!(app = HopSlashApp.Instance) || app.Busy || app.SelectionLoading
                || app.LibraryPreloading || !app.Selected?.clip || app.Selected.analysis == null)
            {
                if (Time.realtimeSinceStartupAsDouble > deadline) throw new TimeoutException("Bundled demo startup exceeded 180 seconds.");
                yield return null;
            }
            // Settings are kept as JSON so Restore can overwrite them back and compare the round
            // trip with this exact string.
            originalSettings = JsonUtility.ToJson(app.Settings);
            originalPrefs = GamePrefs.GetString("HopSlash.Settings.v2", "");
            originalAppEnabled = app.enabled;
            originalWidth = Screen.width; originalHeight = Screen.height; originalMode = Screen.fullScreenMode;
            originalTarget = Application.targetFrameRate; originalVsync = QualitySettings.vSyncCount;
            // Forced run settings; ApplySettings(false) and GoHome apply them before the
            // resolution change.
            app.Settings.stage = 2; app.Settings.quality = 2; app.Settings.fov = 75;
            app.Settings.backgroundDim = .2f; app.Settings.master = 0; app.Settings.reducedMotion = false;
            app.Settings.muteWhenUnfocused = false; app.Settings.fullscreen = false; app.Settings.vSync = false;
            app.Settings.fps = -1; app.ApplySettings(false); app.GoHome();
            Screen.SetResolution(Width, Height, FullScreenMode.Windowed);
            // Waits in real time so the resolution change has taken effect before Screen.width and
            // Screen.height are checked.
            yield return new WaitForSecondsRealtime(.7f);
            ruins = app.Stage.GetComponentInChildren<SkyRuinsStage>(true);
            provider = ruins ? ruins.CloudRendering : null;
            if (!ruins || !ruins.ModelsReady || !provider || !provider.Ready || Screen.width != Width || Screen.height != Height)
                throw new InvalidOperationException("Complete production SKY RUINS and native Full HD renderer unavailable.");
            originalTemporal = provider.TemporalEnabled; originalSpatial = provider.SpatialReconstructionEnabled;
            originalFullResolution = provider.ForceFullResolution;
            originalOptimization = SkyRuinsCloudRendering.SampleOptimizationEnabled;
            originalPhase = ruins.DayPhase; originalTravel = ruins.Travel;
            // The private stage clocks and the compiler-generated backing field of Travel are
            // resolved by name; if any is missing the run stops, since the scene could not be
            // frozen.
            clockField = typeof(SkyRuinsStage).GetField("clock", PrivateInstance);
            windField = typeof(SkyRuinsStage).GetField("cloudWindClock", PrivateInstance);
            travelField = typeof(SkyRuinsStage).GetField("<Travel>k__BackingField", PrivateInstance);
            if (clockField == null || windField == null || travelField == null)
                throw new InvalidOperationException("Isolated QA cannot freeze the actual stage clocks.");
            originalClock = clockField.GetValue(ruins); originalWind = windField.GetValue(ruins);
            lightProperty = BoolProperty("LightReconstructionEnabled");
            captureProperty = BoolProperty("CapturePresentedRadiance");
            seaProperty = typeof(SkyRuinsCloudRendering).GetProperty("PresentedSeaRadiance",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            report.variantApiAvailable = lightProperty != null;
            report.presentedSeaApiAvailable = seaProperty != null;
            originalLight = ReadBool(lightProperty); originalCapture = ReadBool(captureProperty);
            // Presented-radiance capture is turned on for the whole run and set back to its
            // original value in Restore.
            WriteBool(captureProperty, true);
            Camera camera = app.Stage.Camera; originalCameraPosition = camera.transform.position;
            originalCameraRotation = camera.transform.rotation;
            // Chunks are found by their name prefix; the numeric suffix is parsed below to place
            // each one.
            chunks = ruins.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("Endless skyway chunk ", StringComparison.Ordinal)).ToArray();
            originalChunkPositions = chunks.Select(c => c.localPosition).ToArray();
            canvases = app.UI.GetComponentsInChildren<Canvas>(true);
            originalCanvasEnabled = canvases.Select(c => c.enabled).ToArray();
            // snapshot is set before any scene state is changed, so Restore resets everything even
            // if a later step throws; the canvases are disabled to keep the UI out of the
            // screenshots.
            snapshot = true; app.enabled = false;
            foreach (Canvas c in canvases) c.enabled = false;
            // Travel between 0 and 20 is required at the time of the snapshot.
            Check(originalTravel >= 0 && originalTravel < 20f,
                "startup architecture has not crossed its first pool reinsertion");
            foreach (Transform chunk in chunks)
            {
                // The name suffix must parse as an index from 0 to 15. Each chunk is placed at z =
                // -36 + 24 * index, so index 0 sits at -36 and index 15 at 324, giving the same
                // layout on every run.
                if (!int.TryParse(chunk.name.Substring("Endless skyway chunk ".Length),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                    || index < 0 || index >= 16) throw new InvalidOperationException("Authored skyway chunk identity is unavailable.");
                chunk.localPosition = new Vector3(0, 0, -36 + index * 24);
            }
            // Values are boxed as float, double and float to match the field types that
            // ClocksFixed casts back.
            clockField.SetValue(ruins, 0f); windField.SetValue(ruins, 0d); travelField.SetValue(ruins, 0f);
            camera.transform.SetPositionAndRotation(new Vector3(0, 2.1f, -6), Quaternion.identity);
            camera.fieldOfView = 75; provider.ForceFullResolution = false;
            provider.SpatialReconstructionEnabled = true;
            SkyRuinsCloudRendering.SampleOptimizationEnabled = true;
            // One tick applies the frozen state before the history is cleared and the reference
            // layout hash, chunk count and renderer count are recorded.
            FrozenTick(); provider.InvalidateHistory();
            report.chunks = ruins.ChunkCount;
            report.architectureRenderers = ruins.GetComponentsInChildren<Renderer>(true).Length;
            report.initialLayoutIdentity = LayoutIdentity();
            // The scene must hold 16 chunks and more than 1000 renderers.
            Check(GameStorage.Isolated && report.chunks == 16 && report.architectureRenderers > 1000,
                "isolated exact complete production architecture retained without surrogate clouds or geometry");
            if (lightProperty == null)
            {
                checks.Add("INFO reconstruction API absent in this instrumented baseline; both labels intentionally run the current production path");
                Flush();
            }
            // Phase .42 labels the day scene and .75 the night scene.
            foreach (var light in new[] {new { name = "day", phase = .42f }, new { name = "night", phase = .75f }})
            {
                ruins.SetDayPhaseForVerification(light.phase);
                for (int quality = 0; quality < 3; ++quality)
                {
                    // Changing quality goes through ApplySettings, so the camera pose and FOV are
                    // set again afterwards to keep every scene identical.
                    app.Settings.quality = quality; app.ApplySettings(false);
                    camera.transform.SetPositionAndRotation(new Vector3(0, 2.1f, -6), Quaternion.identity);
                    camera.fieldOfView = 75;
                    // Legacy, candidate, candidate, legacy: each variant is timed once early and
                    // once late in the scene.
                    bool[] order = {false, true, true, false};
                    for (int ordinal = 0; ordinal < order.Length; ++ordinal) yield return Measure(light.name, quality, order[ordinal], ordinal);
                    // Four captures per scene: each variant fresh and temporal, which over six
                    // scenes gives the 24 images the final check expects.
                    foreach (bool candidate in new[] {false, true})
                    {
                        yield return Capture(light.name, quality, candidate, false);
                        yield return Capture(light.name, quality, candidate, true);
                    }
                }
            }
            report.fixedClocks = ClocksFixed();
            report.fixedCamera = camera.transform.position == new Vector3(0, 2.1f, -6)
                && camera.transform.rotation == Quaternion.identity;
            report.fixedLayout = LayoutIdentity() == report.initialLayoutIdentity;
            Check(report.windows.Count == 24 && report.nativeImages == 24 && report.fixedClocks
                && report.fixedCamera && report.fixedLayout,
                "six lighting/quality scenes retain ABBA timing and fresh/temporal images with identical fixed scene state");
        }
        /// <summary>
        /// Puts the scene back only if Run got as far as the snapshot, and puts settings, day
        /// phase, app state, resolution, frame cap and vsync back whenever settings were recorded.
        /// It then checks that settings serialize to the same JSON as before and that the saved
        /// preference string is unchanged.
        /// </summary>
        void Restore()
        {
            if (snapshot && provider && ruins)
            {
                clockField.SetValue(ruins, originalClock); windField.SetValue(ruins, originalWind);
                travelField.SetValue(ruins, originalTravel);
                for (int i = 0; i < chunks.Length; ++i) if (chunks[i]) chunks[i].localPosition = originalChunkPositions[i];
                WriteBool(lightProperty, originalLight); WriteBool(captureProperty, originalCapture);
                provider.TemporalEnabled = originalTemporal; provider.ForceFullResolution = originalFullResolution;
                provider.SpatialReconstructionEnabled = originalSpatial;
                SkyRuinsCloudRendering.SampleOptimizationEnabled = originalOptimization;
                app.Stage.Camera.transform.SetPositionAndRotation(originalCameraPosition, originalCameraRotation);
                for (int i = 0; i < canvases.Length; ++i) if (canvases[i]) canvases[i].enabled = originalCanvasEnabled[i];
            }
            if (app && originalSettings != null)
            {
                JsonUtility.FromJsonOverwrite(originalSettings, app.Settings); app.ApplySettings(false);
                if (snapshot) ruins.SetDayPhaseForVerification(originalPhase);
                app.enabled = originalAppEnabled;
                Screen.SetResolution(originalWidth, originalHeight, originalMode);
                Application.targetFrameRate = originalTarget; QualitySettings.vSyncCount = originalVsync;
                report.settingsRestored = JsonUtility.ToJson(app.Settings) == originalSettings;
                report.preferencesUnchanged = GamePrefs.GetString("HopSlash.Settings.v2", "") == originalPrefs;
                Check(report.settingsRestored && report.preferencesUnchanged,
                    "in-memory settings and saved appearance preferences remain unchanged");
            }
        }
        /// <summary>
        /// Creates the output folder, fills the report header, forwards runtime errors to Check and
        /// steps Run to completion. It then restores state, reports the overall result and, outside
        /// the editor, quits with exit code 1 if any check failed or 0 otherwise.
        /// </summary>
        IEnumerator Start()
        {
            folder = Path.Combine(GameStorage.Root, "CloudReconstruction");
            Directory.CreateDirectory(folder); checksPath = Path.Combine(folder, "cloud-reconstruction-checks.txt");
            report.utc = DateTime.UtcNow.ToString("O"); report.isolated = GameStorage.Isolated;
            report.unityVersion = Application.unityVersion; report.cpu = SystemInfo.processorType;
            report.gpu = SystemInfo.graphicsDeviceName; report.graphicsApi = SystemInfo.graphicsDeviceType.ToString();
            report.colorSpace = QualitySettings.activeColorSpace.ToString();
            report.logicalProcessors = Environment.ProcessorCount;
            Application.logMessageReceived += Log;
            // A nested IEnumerator yielded by any routine is pushed and stepped directly, in the
            // same frame; any other yielded value, such as null or a wait, is handed to Unity. An
            // exception at any level records a failed check and ends the loop.
            var routines = new Stack<IEnumerator>(new[] {Run()});
            while (routines.Count > 0)
            {
                bool moved;
                object current;
                try { moved = routines.Peek().MoveNext(); current = moved ? routines.Peek().Current : null; }
                catch (Exception exception) { Check(false, "verification exception: " + exception.GetBaseException().Message); break; }
                // A finished routine is popped and disposed so its caller resumes on the next
                // pass.
                if (!moved) { (routines.Pop() as IDisposable)?.Dispose(); continue; }
                if (current is IEnumerator nested) routines.Push(nested);
                else yield return current;
            }
            while (routines.Count > 0) (routines.Pop() as IDisposable)?.Dispose();
            // Restore runs whether Run finished or failed, and an exception inside it becomes a
            // failed check instead of stopping the shutdown.
            try { Restore(); }
            catch (Exception exception) { Check(false, "restore: " + exception.GetBaseException().Message); }
            Application.logMessageReceived -= Log;
            // Gives VerificationRunner.Active back the value Begin stored before it forced the
            // flag on.
            VerificationRunner.Active = previousVerification;
            Check(!failed, "isolated native cloud reconstruction comparison complete; native visual review required");
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(gameObject);
        }
    }
}
