/*
 * When the game runs from isolated storage with the --verify-cloud-quality argument, this
 * component benchmarks and compares two cloud sampling paths in the SKY RUINS stage. Start steps
 * Run through a hand-made coroutine stack, so any exception becomes a failed check; it then
 * restores the app and quits with exit code 1 on any failure. For day and night at each of three
 * qualities, Run calls Measure for the "old" and then the "new" variant. Measure times frames,
 * then CaptureImage stores a screenshot and cloud buffers in the shared captured field, which Run
 * turns into a Pair. Every Check appends PASS or FAIL and rewrites the text and JSON reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace HopSlash {
public sealed class CloudQualityVerification : MonoBehaviour {
    const int Width = 1920, Height = 1080;
    /// <summary>
    /// Both windows use real time. Each variant first renders for one second before timing, then
    /// times for at least two seconds, since the measuring loop checks elapsed time only between
    /// frames.
    /// </summary>
    const double WarmSeconds = 1.0, MeasureSeconds = 2.0;
    /// <summary>
    /// The whole JSON report. Flush re-serializes it after every check, so the file on disk always
    /// holds the latest state.
    /// </summary>
    readonly Metrics metrics = new Metrics();
    readonly List<string> checks = new List<string>();
    /// <summary>
    /// One-element buffer reused by every FrameTimingManager.GetLatestTimings call, which asks only
    /// for the most recent timing.
    /// </summary>
    readonly FrameTiming[] nativeTiming = new FrameTiming[1];
    /// <summary>
    /// Render counters that are open for the Measure call in progress. CloseWorkload empties the
    /// list, either into a Window or, after an abort in Start, just by disposing them.
    /// </summary>
    readonly List<WorkloadCapture> activeWorkload = new List<WorkloadCapture>();
    HopSlashApp app; SkyRuinsStage ruins; SkyRuinsCloudRendering provider; Material cloudMaterial;
    Canvas[] canvases; bool[] originalCanvasEnabled;
    string folder, checksPath, originalSettings, originalSavedSettings;
    /// <summary>
    /// failed is sticky: Check only ORs into it, so a single FAIL makes the exit code 1.
    /// haveSnapshot tells Restore that every original value below has been recorded.
    /// </summary>
    bool failed, previousVerification, haveSnapshot, originalEnabled, originalTemporal, originalSpatial, originalFullResolution, originalOptimization;
    int originalWidth, originalHeight, originalTarget, originalVsync;
    float originalPhase, originalQuadrature;
    FullScreenMode originalMode;
    /// <summary>
    /// Handoff from CaptureImage to Run: Run reads it straight after each Measure call and clears
    /// it once the Pair is built.
    /// </summary>
    Capture captured;
    /// <summary>
    /// One unique native frame timing. A time of -1 stands in for a value that was not positive and
    /// finite, and the valid flags say which times count.
    /// </summary>
    [Serializable] sealed class NativeSample {
        public int unityFrame; public string frameStartTimestamp;
        public bool cpuValid, gpuValid;
        public double cpuFrameMs = -1, gpuFrameMs = -1;
    }
    /// <summary>
    /// Summary of one timing series. The default field values are what Summarize returns when no
    /// valid samples exist, so an absent GPU time reads as "unavailable" instead of zero.
    /// </summary>
    [Serializable] sealed class Timing {
        public bool available; public int samples;
        public string meanMs = "unavailable", p95Ms = "unavailable", status = "No valid native samples";
    }
    /// <summary>
    /// Record of one Measure call: the configuration it observed, its timings, CPU use and
    /// counters, and the self-checks, all serialized into metrics.windows.
    /// </summary>
    [Serializable] sealed class Window {
        public string lighting, qualityName, variant, image, cpuStatus = "unavailable", processCpuSeconds = "unavailable", machineCapacityPercent = "unavailable", singleCoreEquivalentPercent = "unavailable";
        public int quality, width, height, cloudWidth, cloudHeight, rasterDivisor, observedFrames, targetFps, vSyncCount, measuredFrame, lastUpperFrame, lastSeaFrame, effectiveSeaIntervals, effectiveUpperIntervals;
        public float phase, travel, cloudTime, fov, quadrature;
        public double wallSeconds, observedFps;
        public bool sampleOptimization, spatialReconstruction, temporalDuringTiming, temporalDuringCapture, fixedScene, completePool, emptyNoteCorridor;
        public float renderedOptimization;
        public Timing cpuFrame = new Timing(), gpuFrame = new Timing();
        public List<NativeSample> nativeSamples = new List<NativeSample>();
        public List<Workload> renderWorkload = new List<Workload>();
    }
    [Serializable] sealed class Workload {
        public string name, status = "unavailable";
        public bool available;
        public int samples;
        public double mean = -1, maximum = -1;
    }
    /// <summary>
    /// Wraps one Render-category ProfilerRecorder and keeps running statistics. It stays valid as a
    /// record even when the counter cannot be started, in which case only status says why.
    /// </summary>
    sealed class WorkloadCapture : IDisposable {
        public readonly Workload metric;
        ProfilerRecorder recorder; double total;
        public WorkloadCapture(string name) {
            metric = new Workload { name = name };
            try {
                // A capacity of 1 keeps only the latest per-frame value, so LastValue in Sample is
                // the counter for the frame that just finished.
                recorder = ProfilerRecorder.StartNew(ProfilerCategory.Render, name, 1, ProfilerRecorderOptions.Default);
                if (!recorder.Valid) metric.status = "unavailable: render counter is not exposed in this player";
            } catch (Exception e) { metric.status = "unavailable: " + e.GetBaseException().Message; }
        }
        public void Sample() {
            // Frames without a recorded value are skipped rather than counted as zero.
            if (!recorder.Valid || !recorder.IsRunning || recorder.Count == 0) return;
            double value = recorder.LastValue;
            if (!Finite(value) || value < 0) return;
            // maximum starts at -1, so the first accepted value (always at least 0) replaces it.
            // The mean is the running total divided by the accepted count, e.g. values 100 and 140
            // give a mean of 120.
            metric.available = true; metric.samples++; total += value;
            metric.maximum = Math.Max(metric.maximum, value);
            metric.mean = total / metric.samples;
            metric.status = "Actual native Render-category counter sampled outside screenshot/readback windows";
        }
        public void Dispose() { if (recorder.Valid) recorder.Dispose(); }
    }
    /// <summary>
    /// Result of comparing two same-sized pixel buffers. The means are per channel, in 0–255 units
    /// for RGB and raw float units for radiance.
    /// </summary>
    [Serializable] sealed class Difference {
        public int pixels, changedPixels, invalidValues;
        public double maximumChannelDifference, meanChannelDifference;
    }
    /// <summary>
    /// Comparison of the old and new variants for one lighting and quality: image and radiance
    /// differences plus configured interval budgets and mean GPU time.
    /// </summary>
    [Serializable] sealed class Pair {
        public string lighting, qualityName;
        public int quality;
        public Difference nativeRgb, presentedUpperRadiance, rawSeaRadiance;
        public bool validGpuComparison, gpuMeanImproved;
        public int shippedSeaIntervals, optimizedSeaIntervals, shippedUpperIntervals, optimizedUpperIntervals;
        public string gpuComparisonStatus = "unavailable", shippedMeanGpuMs = "unavailable", optimizedMeanGpuMs = "unavailable", gpuMeanRatioShippedOverOptimized = "unavailable";
    }
    [Serializable] sealed class Metrics {
        public string utc, unityVersion, cpu, gpu, graphicsApi, colorSpace;
        public string initialPoolIdentity, initialLayoutIdentity;
        public int logicalProcessors, nativeImages, initialChunks, initialArchitectureRenderers;
        public bool isolated, savedPreferencesUnchanged, settingsRestored;
        /// <summary>
        /// Fixed description text written into the JSON next to the measured data. The code
        /// enforces it only where a Check tests the same condition.
        /// </summary>
        public string scope = "Native 1920x1080, FOV 75, production SKY RUINS with all 16 chunks and 3793 architecture renderers. Day phase .42 and night .75 are set once per sequence; zero-delta production Stage.Tick keeps the camera, geometry, cloud advection and lighting fixed. At every quality the old variant reproduces the currently shipped cloud path with SampleOptimizationEnabled=false, spatial reconstruction on and quadrature 2. The new variant enables the optimized sample path while keeping the same spatial reconstruction, quadrature, camera and architecture. HIGH may change cloud sampling too, so no exact-HIGH-identity claim is made. Every variant warms for 1 second then measures at least 2 seconds uncapped with vSync off and production temporal reuse on. UI is hidden; screenshots, GPU readbacks, image comparison and PNG encoding are excluded from timing. Native unique CPU/GPU FrameTiming samples and available Render-category workload counters are recorded; effective interval budgets are configured maxima, not measured shader iterations or texture fetch counts because rays exit early. Twelve native RGB PNGs disable temporal reuse only for image comparison. Stable provider textures supply presented upper-cloud radiance and committed raw sea radiance. The sea reconstruction is graph-transient, so its displayed result is reviewed in native PNGs; rawSeaRadiance is explicitly unfiltered. Independent SSAO blue-noise can vary between image frames.";
        public int width = Width, height = Height;
        public bool manualVisualReviewNeeded = true;
        public string visualLimit = "Changed pixels establish that an optimized cloud path executes, not that every cloud looks good or that lower configured budgets guarantee a GPU improvement. Inspect all twelve native images for cloud grain, smoothness, tower contacts and silhouettes. This fixed-scene run does not certify motion or ghosting; the separate cloud-temporal regression covers continuous motion and LOW/MEDIUM phase boundaries. FrameTiming CPU is entire frame time, not main-thread execution; whole-process CPU includes every thread. GPU unavailability is reported explicitly and is never replaced with wall FPS or zero. Whole-image workload counters include architecture and post-processing; they do not count cloud shader texture fetches.";
        public List<Window> windows = new List<Window>();
        public List<Pair> comparisons = new List<Pair>();
    }
    /// <summary>
    /// Buffers read back by CaptureImage for one variant: 8-bit screen RGB plus float cloud
    /// radiance from the upper and sea render targets.
    /// </summary>
    sealed class Capture {
        public Color32[] rgb;
        public Color[] upper, sea;
    }

    /// <summary>
    /// Unity calls this automatically when the runtime initializes. Without isolated storage and
    /// the exact command-line flag, nothing is created.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    static void Begin() {
        if (!GameStorage.Isolated) return;
        var args = Environment.GetCommandLineArgs();
        if (!args.Contains("--verify-cloud-quality")) return;
        var runner = new GameObject("Explicit isolated cloud quality verification")
            .AddComponent<CloudQualityVerification>();
        // Stores the prior global flag so Start can put it back when the run ends.
        runner.previousVerification = VerificationRunner.Active;
        VerificationRunner.Active = true;
    }

    static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    static bool Positive(double value) { return Finite(value) && value > 0; }
    static string Format(double value) { return value.ToString("0.####", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Keeps only positive finite values, sorts them and takes the nearest-rank 95th percentile.
    /// With 40 samples the index is ceil(38)-1 = 37, and with 1 sample it is ceil(0.95)-1 = 0. An
    /// empty set yields the default "unavailable" Timing.
    /// </summary>
    static Timing Summarize(IEnumerable<double> source) {
        var samples = source.Where(Positive).OrderBy(v => v).ToArray();
        if (samples.Length == 0) return new Timing();
        int p95 = Math.Min(samples.Length - 1, (int)Math.Ceiling(samples.Length * 0.95) - 1);
        return new Timing {
            available = true, samples = samples.Length,
            meanMs = Format(samples.Average()), p95Ms = Format(samples[p95]),
            status = "Valid unique native FrameTiming samples"
        };
    }

    /// <summary>
    /// Does nothing until Start has set checksPath. After that it rewrites both report files whole
    /// each time, so an aborted run still leaves the checks and metrics written so far.
    /// </summary>
    void Flush() {
        if (checksPath == null) return;
        File.WriteAllLines(checksPath, checks);
        File.WriteAllText(Path.Combine(folder, "cloud-quality-metrics.json"), JsonUtility.ToJson(metrics, true));
    }
    void Check(bool ok, string message) { failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + message); Flush(); }
    /// <summary>
    /// Subscribed in Start for the whole run, so any error, exception or assert logged by any code
    /// during verification counts as a failed check.
    /// </summary>
    void Log(string message, string stack, LogType type) {
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            Check(false, "runtime: " + message);
    }
    /// <summary>
    /// Hashes the sorted entity IDs of every transform under the root (inactive ones included),
    /// plus the distinct shared meshes and materials. Ordinal sorting makes it independent of
    /// hierarchy order, so it changes only when an object, mesh or material is added, removed or
    /// replaced.
    /// </summary>
    static string PoolIdentity(Transform root) {
        string instances = string.Join(",", root.GetComponentsInChildren<Transform>(true)
            .Select(t => t.GetEntityId().ToString()).OrderBy(v => v, StringComparer.Ordinal));
        string meshes = string.Join(",", root.GetComponentsInChildren<MeshFilter>(true)
            .Select(f => f.sharedMesh).Where(m => m).Select(m => m.GetEntityId().ToString())
            .Distinct().OrderBy(v => v, StringComparer.Ordinal));
        string materials = string.Join(",", root.GetComponentsInChildren<Renderer>(true)
            .SelectMany(r => r.sharedMaterials).Where(m => m).Select(m => m.GetEntityId().ToString())
            .Distinct().OrderBy(v => v, StringComparer.Ordinal));
        return Hash128.Compute(instances + "/" + meshes + "/" + materials).ToString();
    }
    /// <summary>
    /// Only direct children with the chunk-name prefix count, and GetComponentsInChildren also
    /// yields the chunk itself. Values are appended in hierarchy order without sorting, so
    /// reordering, toggling activeSelf or any change to a local position, rotation or scale changes
    /// the hash.
    /// </summary>
    static string LayoutIdentity(Transform root) {
        var builder = new StringBuilder();
        foreach (Transform chunk in root) {
            if (!chunk.name.StartsWith("Endless skyway chunk ", StringComparison.Ordinal)) continue;
            foreach (Transform child in chunk.GetComponentsInChildren<Transform>(true)) {
                builder.Append(child.GetEntityId().ToString()).Append(':').Append(child.gameObject.activeSelf).Append(':');
                float[] values = { child.localPosition.x, child.localPosition.y, child.localPosition.z, child.localRotation.x, child.localRotation.y, child.localRotation.z, child.localRotation.w, child.localScale.x, child.localScale.y, child.localScale.z };
                // The "R" round-trip format keeps each float exact, so even a one-bit change in a
                // placement alters the hash.
                foreach (float v in values) builder.Append(v.ToString("R", CultureInfo.InvariantCulture)).Append(',');
            }
        }
        return Hash128.Compute(builder.ToString()).ToString();
    }
    /// <summary>
    /// True when no enabled, active renderer with an assigned mesh, other than the cloud sea, has
    /// world bounds that touch a fixed box. The box is centred at (0, 2.2, 78) with size (6.2, 4.2,
    /// 166), so it spans x -3.1 to 3.1, y 0.1 to 4.3 and z -5 to 161.
    /// </summary>
    bool EmptyCorridor() {
        var corridor = new Bounds(new Vector3(0, 2.2f, 78), new Vector3(6.2f, 4.2f, 166));
        return !ruins.GetComponentsInChildren<Renderer>(true).Any(r =>
            r.enabled && r.gameObject.activeInHierarchy && r.name != "Cloud sea beneath ruins" &&
            r.GetComponent<MeshFilter>()?.sharedMesh && r.bounds.Intersects(corridor));
    }
    /// <summary>
    /// Ticks the stage with zero time arguments, which should leave travel, day phase and cloud
    /// time unchanged. Measure checks that afterwards through fixedScene.
    /// </summary>
    void TickFrozenScene() { app.Stage.Tick(0f, 0f, app.Selected.analysis, false); }
    /// <summary>
    /// Pass the window to keep the counter results. Start calls it without one only to release
    /// recorders left open by an aborted Measure.
    /// </summary>
    void CloseWorkload(Window window = null) {
        foreach (var capture in activeWorkload) {
            if (window != null) window.renderWorkload.Add(capture.metric);
            capture.Dispose();
        }
        activeWorkload.Clear();
    }
    static void CompareGpu(Pair pair, Window shipped, Window optimized) {
        pair.shippedSeaIntervals = shipped.effectiveSeaIntervals;
        pair.optimizedSeaIntervals = optimized.effectiveSeaIntervals;
        pair.shippedUpperIntervals = shipped.effectiveUpperIntervals;
        pair.optimizedUpperIntervals = optimized.effectiveUpperIntervals;
        var shippedGpu = shipped.nativeSamples.Where(s => s.gpuValid).Select(s => s.gpuFrameMs).ToArray();
        var optimizedGpu = optimized.nativeSamples.Where(s => s.gpuValid).Select(s => s.gpuFrameMs).ToArray();
        // Twenty valid GPU samples per variant is the minimum for a comparison. Below it, the mean
        // fields stay "unavailable".
        pair.validGpuComparison = shippedGpu.Length >= 20 && optimizedGpu.Length >= 20;
        if (!pair.validGpuComparison) {
            pair.gpuComparisonStatus = "unavailable: fewer than twenty valid unique native GPU samples in one or both variants";
            return;
        }
        double shippedMean = shippedGpu.Average(), optimizedMean = optimizedGpu.Average();
        pair.shippedMeanGpuMs = Format(shippedMean);
        pair.optimizedMeanGpuMs = Format(optimizedMean);
        // A ratio above 1 means the new path was faster: a 10 ms mean for shipped and 8 ms for
        // optimized gives 1.25. Every value passed the Positive check, so the divisor is never
        // zero.
        pair.gpuMeanRatioShippedOverOptimized = Format(shippedMean / optimizedMean);
        pair.gpuMeanImproved = optimizedMean < shippedMean;
        pair.gpuComparisonStatus = "Measured native GPU whole-frame comparison; an observed ratio is not a guaranteed minimum gain or isolated cloud-shader duration";
    }
    /// <summary>
    /// Start forwards the WaitForEndOfFrame to Unity, so a frozen frame has finished rendering
    /// before the next step, which the screenshot relies on.
    /// </summary>
    IEnumerator FrozenFrame() { TickFrozenScene(); yield return new WaitForEndOfFrame(); }
    /// <summary>
    /// Alpha is ignored. A pixel differing by (3, 0, 1) adds 1 changed pixel, 4 to the sum and at
    /// most 3 to the maximum, and the mean divides the sum by pixels × 3. A size mismatch throws,
    /// which Start reports as a failed check.
    /// </summary>
    static Difference CompareRgb(Color32[] before, Color32[] after) {
        if (before.Length != after.Length) throw new InvalidOperationException("Native comparison image sizes differ.");
        var result = new Difference { pixels = before.Length };
        double sum = 0;
        for (int i = 0; i < before.Length; i++) {
            int r = Math.Abs(before[i].r-after[i].r), g = Math.Abs(before[i].g-after[i].g), b = Math.Abs(before[i].b-after[i].b);
            if (r+g+b != 0) result.changedPixels++;
            sum += r + g + b;
            result.maximumChannelDifference = Math.Max(result.maximumChannelDifference, Math.Max(r, Math.Max(g,b)));
        }
        result.meanChannelDifference = sum / (before.Length*3);
        return result;
    }
    static Difference CompareRadiance(Color[] before, Color[] after) {
        if (before.Length != after.Length) throw new InvalidOperationException("Actual cloud radiance buffer sizes differ.");
        var result = new Difference { pixels = before.Length };
        double sum = 0;
        for (int i = 0; i < before.Length; i++) {
            var a = before[i]; var b = after[i];
            // A non-finite channel in either buffer skips the pixel and counts it. The mean still
            // divides by all pixels × 4, skipped ones included.
            if (!Finite(a.r) || !Finite(a.g) || !Finite(a.b) || !Finite(a.a) || !Finite(b.r) || !Finite(b.g) || !Finite(b.b) || !Finite(b.a)) {
                result.invalidValues++; continue;
            }
            double dr = Math.Abs(a.r-b.r), dg = Math.Abs(a.g-b.g), db = Math.Abs(a.b-b.b), da = Math.Abs(a.a-b.a);
            if (dr+dg+db+da > 0) result.changedPixels++;
            sum += dr+dg+db+da;
            result.maximumChannelDifference = Math.Max(result.maximumChannelDifference, Math.Max(Math.Max(dr,dg),Math.Max(db,da)));
        }
        result.meanChannelDifference = sum / (before.Length*4);
        return result;
    }
    /// <summary>
    /// Reads a cloud render target back to the CPU as linear RGBAFloat, so HDR values above 1
    /// survive. It throws unless the target exists, has been created and matches the expected
    /// low-resolution size.
    /// </summary>
    Color[] ReadCloud(RenderTexture target, string label, int expectedWidth, int expectedHeight) {
        if (!target || !target.IsCreated() || target.width != expectedWidth || target.height != expectedHeight)
            throw new InvalidOperationException("Actual GPU " + label + " texture is unavailable or has unexpected dimensions.");
        var previous = RenderTexture.active;
        Texture2D read = null;
        try {
            read = new Texture2D(target.width, target.height, TextureFormat.RGBAFloat, false, true);
            RenderTexture.active = target;
            read.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
            read.Apply(false, false);
            return read.GetPixels();
        } finally {
            RenderTexture.active = previous;
            if (read) Destroy(read);
        }
    }
    IEnumerator CaptureImage(Window window) {
        // Temporal reuse is switched off and history discarded so the preview shows freshly
        // integrated clouds. Two frozen frames then pass before capture so that state reaches the
        // screen.
        provider.TemporalEnabled = false;
        provider.InvalidateHistory();
        yield return FrozenFrame();
        yield return FrozenFrame();
        Texture2D last = null, png = null;
        try {
            // Called after FrozenFrame's end-of-frame wait, so the texture holds the completed
            // frame. The resulting texture is destroyed in the finally block.
            last = ScreenCapture.CaptureScreenshotAsTexture();
            if (last.width != Width || last.height != Height)
                throw new InvalidOperationException("Preview must be captured natively at 1920x1080.");
            // At quality 2 (HIGH) the upper radiance is read from the upper history target instead
            // of the presented target. The sea is always read from its history target.
            var upperTarget = window.quality == 2 ? provider.UpperHistoryRadiance : provider.PresentedUpperRadiance;
            var seaTarget = provider.SeaHistoryRadiance;
            captured = new Capture {
                rgb = last.GetPixels32(),
                upper = ReadCloud(upperTarget, "presented upper cloud radiance", window.cloudWidth, window.cloudHeight),
                sea = ReadCloud(seaTarget, "committed raw sea cloud radiance", window.cloudWidth, window.cloudHeight)
            };
            png = new Texture2D(Width, Height, TextureFormat.RGB24, false);
            png.SetPixels32(captured.rgb);
            png.Apply(false, false);
            // The file name combines lighting, lowercase quality name and variant, e.g.
            // sky-ruins-day-low-old-1920x1080.png.
            window.image = Path.Combine(folder, "sky-ruins-" + window.lighting + "-" + window.qualityName.ToLowerInvariant() + "-" + window.variant + "-1920x1080.png");
            File.WriteAllBytes(window.image, png.EncodeToPNG());
            metrics.nativeImages++;
            window.temporalDuringCapture = provider.TemporalEnabled;
            Check(!window.temporalDuringCapture, window.lighting + " " + window.qualityName + " " + window.variant + " native RGB preview uses frozen fresh integration outside timing");
        } finally {
            if (last) Destroy(last);
            if (png) Destroy(png);
            // The finally block always turns temporal reuse back on and invalidates history, so
            // the next Measure starts timing from the production configuration even if this
            // capture threw.
            provider.TemporalEnabled = true;
            provider.InvalidateHistory();
        }
    }
    IEnumerator Measure(string lighting, int quality, string variant) {
        // The sample-optimization flag is a static switch on the renderer type, so it applies to
        // every cloud renderer until Restore puts the saved value back.
        SkyRuinsCloudRendering.SampleOptimizationEnabled = variant == "new";
        app.Settings.quality = quality;
        app.ApplySettings(false);
        provider.SpatialReconstructionEnabled = true;
        // Every variant and quality is forced back to spatial reconstruction, quadrature 2 and
        // reduced resolution after ApplySettings, so the two variants differ only in the
        // optimization flag.
        cloudMaterial.SetFloat("_CloudQuadrature", 2f);
        provider.TemporalEnabled = true;
        provider.ForceFullResolution = false;
        provider.InvalidateHistory();
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        // Baselines taken before warm-up. fixedScene later requires that travel, phase and cloud
        // time stay within 0.00001 of them.
        float phase = ruins.DayPhase, travel = ruins.Travel, cloudTime = Shader.GetGlobalFloat("_SkyRuinsTime");
        double warmUntil = Time.realtimeSinceStartupAsDouble + WarmSeconds;
        while (Time.realtimeSinceStartupAsDouble < warmUntil) {
            TickFrozenScene(); FrameTimingManager.CaptureFrameTimings();
            yield return null;
        }
        // The Window is filled after warm-up, so it records the configuration actually in effect
        // while timing. qualityName maps 0, 1, 2 to LOW, MEDIUM, HIGH.
        var window = new Window {
            lighting = lighting, quality = quality, qualityName = new[] { "LOW", "MEDIUM", "HIGH" }[quality],
            variant = variant, width = Screen.width, height = Screen.height,
            phase = phase, travel = travel, cloudTime = cloudTime, fov = app.Stage.Camera.fieldOfView,
            quadrature = cloudMaterial.GetFloat("_CloudQuadrature"),
            spatialReconstruction = provider.SpatialReconstructionEnabled,
            temporalDuringTiming = provider.TemporalEnabled, targetFps = Application.targetFrameRate,
            vSyncCount = QualitySettings.vSyncCount, sampleOptimization = SkyRuinsCloudRendering.SampleOptimizationEnabled
        };
        string[] workloadNames = { "Draw Calls Count", "SetPass Calls Count", "Triangles Count", "Vertices Count" };
        // Counters start only after warm-up and stop before CaptureImage, so warm-up frames and
        // screenshot or readback frames are never sampled.
        foreach (string name in workloadNames) activeWorkload.Add(new WorkloadCapture(name));
        var seenTimestamps = new HashSet<ulong>();
        ulong precedingStamp = 0;
        // Timestamps at or before the last frame seen before the window are rejected, so warm-up
        // frames cannot leak into the samples.
        if (FrameTimingManager.GetLatestTimings(1, nativeTiming) > 0) precedingStamp = nativeTiming[0].frameStartTimestamp;
        Process process = null;
        double cpuStart = 0;
        string cpuError = null;
        try {
            process = Process.GetCurrentProcess();
            // Whole-process CPU time counts every thread. If reading it fails, the message is kept
            // and CPU is reported as unavailable instead of aborting the run.
            cpuStart = process.TotalProcessorTime.TotalSeconds;
        } catch (Exception e) { cpuError = e.GetBaseException().Message; }
        double start = Time.realtimeSinceStartupAsDouble;
        while (Time.realtimeSinceStartupAsDouble - start < MeasureSeconds) {
            TickFrozenScene();
            // CaptureFrameTimings must run every frame for GetLatestTimings to return data.
            // Results are read after the yield, once the frame has advanced.
            FrameTimingManager.CaptureFrameTimings();
            yield return null;
            window.observedFrames++;
            foreach (var capture in activeWorkload) capture.Sample();
            if (FrameTimingManager.GetLatestTimings(1, nativeTiming) == 0) continue;
            FrameTiming timing = nativeTiming[0];
            // GetLatestTimings can return the same frame on consecutive polls, so each start
            // timestamp is accepted once.
            if (timing.frameStartTimestamp <= precedingStamp || !seenTimestamps.Add(timing.frameStartTimestamp)) continue;
            window.nativeSamples.Add(new NativeSample {
                unityFrame = Time.frameCount,
                frameStartTimestamp = timing.frameStartTimestamp.ToString(CultureInfo.InvariantCulture),
                cpuValid = Positive(timing.cpuFrameTime), gpuValid = Positive(timing.gpuFrameTime),
                cpuFrameMs = Positive(timing.cpuFrameTime) ? timing.cpuFrameTime : -1,
                gpuFrameMs = Positive(timing.gpuFrameTime) ? timing.gpuFrameTime : -1
            });
        }
        window.wallSeconds = Time.realtimeSinceStartupAsDouble - start;
        // Counts every loop frame, including those without native timings, so this rate is
        // separate from the FrameTiming samples.
        window.observedFps = window.observedFrames / window.wallSeconds;
        CloseWorkload(window);
        double processCpu = double.NaN;
        try {
            if (process != null) processCpu = process.TotalProcessorTime.TotalSeconds - cpuStart;
        } catch (Exception e) { cpuError = e.GetBaseException().Message; }
        finally { process?.Dispose(); }
        if (Finite(processCpu) && processCpu >= 0 && Positive(window.wallSeconds) && metrics.logicalProcessors > 0) {
            window.cpuStatus = "Available: native whole-process CPU across all threads";
            window.processCpuSeconds = Format(processCpu);
            // Example: 3 CPU seconds over 2 wall seconds on 8 logical processors gives 150% of a
            // single core and 18.75% of machine capacity.
            window.machineCapacityPercent = Format(processCpu / window.wallSeconds / metrics.logicalProcessors * 100);
            window.singleCoreEquivalentPercent = Format(processCpu / window.wallSeconds * 100);
        } else window.cpuStatus = "unavailable: " + (cpuError ?? "no valid process CPU sample");
        window.cpuFrame = Summarize(window.nativeSamples.Where(s => s.cpuValid).Select(s => s.cpuFrameMs));
        window.gpuFrame = Summarize(window.nativeSamples.Where(s => s.gpuValid).Select(s => s.gpuFrameMs));
        window.cloudWidth = provider.LastLowWidth; window.cloudHeight = provider.LastLowHeight;
        // The clamp keeps the divisor between 2 and 4. The size check below needs ceil(1920/d) ×
        // ceil(1080/d) within 640×360, so d = 3 gives exactly 640×360, d = 4 gives 480×270, and d
        // = 2 (960×540) fails.
        window.rasterDivisor = Mathf.Clamp(provider.RasterDivisor, 2, 4);
        window.effectiveSeaIntervals = provider.EffectiveSeaIntervals;
        window.effectiveUpperIntervals = provider.EffectiveUpperIntervals;
        window.renderedOptimization = cloudMaterial.GetFloat("_CloudOptimization");
        window.measuredFrame = Time.frameCount;
        window.lastUpperFrame = provider.LastUpperFrame;
        window.lastSeaFrame = provider.LastSeaFrame;
        // app.enabled is false because Run disabled the app, and that is part of what keeps the
        // scene frozen.
        window.fixedScene = app.enabled == false &&
            Math.Abs(ruins.Travel - travel) < 0.00001 &&
            Math.Abs(ruins.DayPhase - phase) < 0.00001 &&
            Math.Abs(Shader.GetGlobalFloat("_SkyRuinsTime") - cloudTime) < 0.00001;
        window.completePool = PoolIdentity(ruins.transform) == metrics.initialPoolIdentity &&
            LayoutIdentity(ruins.transform) == metrics.initialLayoutIdentity &&
            ruins.GetComponentsInChildren<Renderer>(true).Length == metrics.initialArchitectureRenderers;
        window.emptyNoteCorridor = EmptyCorridor();
        metrics.windows.Add(window);
        string label = lighting + " " + window.qualityName + " " + variant;
        Check(window.width == Width && window.height == Height && Math.Abs(window.fov-75f) < .001 && window.targetFps == -1 && window.vSyncCount == 0,
            label + " native production surface uses FOV 75 with uncapped frame pacing");
        Check(window.fixedScene && window.completePool && window.emptyNoteCorridor && ruins.ChunkCount == metrics.initialChunks,
            label + " frozen complete tower/bridge pool, exact instance/material/mesh identities and placements, and empty note corridor are retained");
        // The material's _CloudOptimization must read 1 for "new" and 0 for "old", so the check
        // confirms the shader input, not only the static flag.
        Check(window.sampleOptimization == (variant == "new") && Math.Abs(window.renderedOptimization - (variant == "new" ? 1 : 0)) < .001 &&
            window.spatialReconstruction && Math.Abs(window.quadrature - 2) < .001 && window.effectiveSeaIntervals > 0 && window.effectiveUpperIntervals > 0,
            label + " actually selects shipped/optimized cloud sampling while preserving the currently shipped reconstruction and two-sample quadrature");
        Check(window.cloudWidth == (Width+window.rasterDivisor-1)/window.rasterDivisor && window.cloudHeight == (Height+window.rasterDivisor-1)/window.rasterDivisor && window.cloudWidth <= 640 && window.cloudHeight <= 360 &&
            window.lastUpperFrame >= window.measuredFrame - 1 && window.lastSeaFrame >= window.measuredFrame - 1,
            label + " real sparse upper/sea passes execute at actual " + window.cloudWidth + "x" + window.cloudHeight + " bounded to 640x360");
        Check(window.temporalDuringTiming && window.observedFrames >= 5 && Positive(window.wallSeconds) && Finite(window.observedFps),
            label + " records a bounded warmed timing window with production temporal reuse");
        // Missing native timings are written as INFO lines, not failures, since some players or
        // APIs report no GPU FrameTiming.
        if (!window.gpuFrame.available) { checks.Add("INFO " + label + " GPU FrameTiming unavailable; observed FPS is not a GPU time measurement"); Flush(); }
        if (!window.cpuFrame.available) { checks.Add("INFO " + label + " native CPU FrameTiming unavailable; whole-process CPU is reported separately when available"); Flush(); }
        // This always runs after CloseWorkload, so the readback and PNG encoding fall outside both
        // the timing and the counter windows.
        yield return CaptureImage(window);
        Flush();
    }
    IEnumerator Run() {
        double deadline = Time.realtimeSinceStartupAsDouble + 180;
        // Waits up to 180 real seconds for the app to exist, finish loading and have a selected
        // clip with analysis. The TimeoutException surfaces in Start as a failed check.
        while ((app = HopSlashApp.Instance) == null || app.Busy || app.SelectionLoading || app.LibraryPreloading || !app.Selected?.clip || app.Selected.analysis == null) {
            if (Time.realtimeSinceStartupAsDouble > deadline) throw new TimeoutException("Bundled demo startup exceeded 180 seconds.");
            yield return null;
        }
        // The in-memory settings and the saved preference string are both snapshotted. Restore and
        // the final checks compare against them to show nothing was persisted.
        originalSettings = JsonUtility.ToJson(app.Settings);
        originalSavedSettings = GamePrefs.GetString("HopSlash.Settings.v2", "");
        originalEnabled = app.enabled; originalWidth = Screen.width; originalHeight = Screen.height;
        originalMode = Screen.fullScreenMode; originalTarget = Application.targetFrameRate; originalVsync = QualitySettings.vSyncCount;
        app.Settings.stage = 2; app.Settings.quality = 2; app.Settings.fov = 75;
        app.Settings.backgroundDim = .2f; app.Settings.fullscreen = false; app.Settings.vSync = false;
        app.Settings.fps = -1; app.Settings.master = 0; app.Settings.reducedMotion = false; app.Settings.muteWhenUnfocused = false;
        app.ApplySettings(false);
        app.GoHome();
        Screen.SetResolution(Width, Height, FullScreenMode.Windowed);
        // Gives the resolution change and the return home time to take effect before the screen
        // size is checked below.
        yield return new WaitForSecondsRealtime(.7f);
        ruins = app.Stage.GetComponentInChildren<SkyRuinsStage>(true);
        provider = ruins ? ruins.CloudRendering : null;
        if (!ruins || !ruins.ModelsReady || ruins.ChunkCount == 0 || !provider || !provider.Ready || Screen.width != Width || Screen.height != Height)
            throw new InvalidOperationException("Complete production SKY RUINS and native Full HD cloud renderer are unavailable.");
        // The cloud material is taken from the sea renderer. First throws if that renderer is
        // missing, which ends the run as a failed check.
        cloudMaterial = ruins.GetComponentsInChildren<Renderer>(true).First(r => r.name == "Cloud sea beneath ruins").sharedMaterial;
        originalPhase = ruins.DayPhase;
        originalQuadrature = cloudMaterial.GetFloat("_CloudQuadrature");
        originalTemporal = provider.TemporalEnabled;
        originalSpatial = provider.SpatialReconstructionEnabled;
        originalFullResolution = provider.ForceFullResolution;
        originalOptimization = SkyRuinsCloudRendering.SampleOptimizationEnabled;
        canvases = app.UI.GetComponentsInChildren<Canvas>(true);
        originalCanvasEnabled = canvases.Select(c => c.enabled).ToArray();
        foreach (var canvas in canvases) canvas.enabled = false;
        app.enabled = false;
        // Set only after every original value above is recorded, so Restore never reads a partial
        // snapshot.
        haveSnapshot = true;
        metrics.initialChunks = ruins.ChunkCount;
        metrics.initialArchitectureRenderers = ruins.GetComponentsInChildren<Renderer>(true).Length;
        metrics.initialPoolIdentity = PoolIdentity(ruins.transform);
        metrics.initialLayoutIdentity = LayoutIdentity(ruins.transform);
        Check(GameStorage.Isolated && metrics.initialChunks == 16 && metrics.initialArchitectureRenderers == 3793,
            "isolated run keeps all sixteen authored chunks and 3793 production architecture renderers");
        // Two phases × three qualities × two variants gives the twelve windows and images, and six
        // Pairs, that the final check expects.
        foreach (var phase in new[] { ("day", .42f), ("night", .75f) }) {
            ruins.SetDayPhaseForVerification(phase.Item2);
            for (int quality = 0; quality <= 2; quality++) {
                yield return Measure(phase.Item1, quality, "old");
                // captured is overwritten by the next Measure call, so each variant's buffers are
                // taken right after its own call.
                var before = captured;
                var shippedWindow = metrics.windows.Last();
                yield return Measure(phase.Item1, quality, "new");
                var after = captured;
                var optimizedWindow = metrics.windows.Last();
                var pair = new Pair {
                    lighting = phase.Item1, quality = quality, qualityName = new[] { "LOW", "MEDIUM", "HIGH" }[quality],
                    nativeRgb = CompareRgb(before.rgb, after.rgb),
                    presentedUpperRadiance = CompareRadiance(before.upper, after.upper),
                    rawSeaRadiance = CompareRadiance(before.sea, after.sea)
                };
                CompareGpu(pair, shippedWindow, optimizedWindow);
                metrics.comparisons.Add(pair);
                captured = null;
                Check(pair.presentedUpperRadiance.invalidValues == 0 && pair.rawSeaRadiance.invalidValues == 0,
                    phase.Item1 + " " + pair.qualityName + " actual presented upper and raw sea cloud buffers contain finite old/new radiance");
                Check(pair.nativeRgb.changedPixels > 0 && pair.presentedUpperRadiance.changedPixels + pair.rawSeaRadiance.changedPixels > 0,
                    phase.Item1 + " " + pair.qualityName + " optimized path changes actual cloud radiance; no exact HIGH identity or visual-quality claim is inferred");
                // Compares configured maximum interval counts only. Actual shader work can differ
                // because rays exit early, which is what the GPU timing is for.
                Check(pair.optimizedSeaIntervals <= pair.shippedSeaIntervals && pair.optimizedUpperIntervals <= pair.shippedUpperIntervals,
                    phase.Item1 + " " + pair.qualityName + " optimized configured interval maxima do not exceed the currently shipped sampling budgets; early-exit work is measured separately by GPU timing");
                checks.Add("INFO " + phase.Item1 + " " + pair.qualityName + " GPU comparison: " + pair.gpuComparisonStatus + "; shipped mean ms=" + pair.shippedMeanGpuMs + ", optimized mean ms=" + pair.optimizedMeanGpuMs + ", ratio=" + pair.gpuMeanRatioShippedOverOptimized);
                Flush();
            }
        }
        // The saved preference string must be unchanged after all twelve ApplySettings calls.
        metrics.savedPreferencesUnchanged = GamePrefs.GetString("HopSlash.Settings.v2", "") == originalSavedSettings;
        Check(metrics.nativeImages == 12 && metrics.windows.Count == 12 && metrics.comparisons.Count == 6,
            "twelve native RGB previews and twelve timing windows cover day/night at every quality");
        Check(metrics.savedPreferencesUnchanged, "verification leaves saved appearance preferences unchanged");
    }
    /// <summary>
    /// Puts back the snapshot in reverse dependency order: settings first, then the renderer,
    /// material and phase overrides that ApplySettings may have replaced. Canvases destroyed in the
    /// meantime are skipped, and the result is checked against the saved JSON.
    /// </summary>
    void Restore() {
        if (!haveSnapshot || !app) return;
        JsonUtility.FromJsonOverwrite(originalSettings, app.Settings);
        app.ApplySettings(false);
        SkyRuinsCloudRendering.SampleOptimizationEnabled = originalOptimization;
        provider.TemporalEnabled = originalTemporal;
        provider.SpatialReconstructionEnabled = originalSpatial;
        provider.ForceFullResolution = originalFullResolution;
        cloudMaterial.SetFloat("_CloudQuadrature", originalQuadrature);
        ruins.SetDayPhaseForVerification(originalPhase);
        provider.InvalidateHistory();
        for (int i = 0; i < canvases.Length; i++) if (canvases[i]) canvases[i].enabled = originalCanvasEnabled[i];
        app.enabled = originalEnabled;
        Screen.SetResolution(originalWidth, originalHeight, originalMode);
        Application.targetFrameRate = originalTarget; QualitySettings.vSyncCount = originalVsync;
        metrics.settingsRestored = JsonUtility.ToJson(app.Settings) == originalSettings;
        Check(metrics.settingsRestored && GamePrefs.GetString("HopSlash.Settings.v2", "") == originalSavedSettings,
            "isolated in-memory settings and diagnostics are restored without saving");
    }
    IEnumerator Start() {
        folder = Path.Combine(GameStorage.Root, "CloudQuality");
        Directory.CreateDirectory(folder);
        checksPath = Path.Combine(folder, "cloud-quality-checks.txt");
        metrics.utc = DateTime.UtcNow.ToString("O");
        metrics.isolated = GameStorage.Isolated;
        metrics.unityVersion = Application.unityVersion;
        metrics.cpu = SystemInfo.processorType;
        metrics.gpu = SystemInfo.graphicsDeviceName;
        metrics.graphicsApi = SystemInfo.graphicsDeviceType.ToString();
        metrics.colorSpace = QualitySettings.activeColorSpace.ToString();
        metrics.logicalProcessors = Environment.ProcessorCount;
        // Unsubscribed near the end of Start, after restoration, so errors during Restore still
        // count as failures.
        Application.logMessageReceived += Log;
        // A manual trampoline: MoveNext runs inside try/catch, which C# does not allow around
        // yield. A nested IEnumerator is pushed and run inline, and any other yielded value is
        // passed on to Unity.
        var routine = new Stack<IEnumerator>();
        routine.Push(Run());
        while (routine.Count > 0) {
            bool advanced;
            object current;
            try { advanced = routine.Peek().MoveNext(); current = advanced ? routine.Peek().Current : null; }
            catch (Exception e) { Check(false, "quality verification exception: " + e.GetBaseException().Message); break; }
            if (!advanced) { (routine.Pop() as IDisposable)?.Dispose(); continue; }
            if (current is IEnumerator nested) routine.Push(nested);
            else yield return current;
        }
        while (routine.Count > 0) (routine.Pop() as IDisposable)?.Dispose();
        // Releases any profiler recorders left open if a Measure call was interrupted.
        CloseWorkload();
        try { Restore(); } catch (Exception e) { Check(false, "restoration: " + e.GetBaseException().Message); }
        Application.logMessageReceived -= Log;
        VerificationRunner.Active = previousVerification;
        Check(!failed, "isolated native cloud quality comparison complete; manual native-image review required");
        // In a player build, the exit code signals the result: 1 if any check failed, otherwise 0.
        if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
        Destroy(gameObject);
    }
}
}
