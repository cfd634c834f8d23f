/*
 * Runs a visual regression of the SkyRuins cloud renderer's temporal history. Once the app has
 * loaded, it fixes the settings and a 1920x1080 window, then steps the stage frame by frame
 * through eight 36-frame moving sequences, FOV and resolution cuts, and a frozen pair with
 * temporal reuse off and then on. Each step reads back GPU history metadata and native screenshots
 * and turns them into PASS/FAIL lines through Check, which rewrites the text report and the JSON
 * metrics after every result. Run fills in the shared fields (app, ruins, provider, tracked chunk,
 * saved originals) that the sequences and the restore in Start depend on. Start drives all nested
 * coroutines on its own stack, so any exception becomes a failed check, then restores what it
 * changed and, outside the editor, quits with exit code 1 on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// Exclusively selected isolated visual regression. It renders the real
    /// 1920x1080 SkyRuins camera through intentional lighting, quality, accumulation,
    /// discontinuity and temporal-switch transitions.
    /// </summary>
    public sealed class SkyCloudTemporalVerification : MonoBehaviour
    {
        /// <summary>
        /// Expected native surface size. It is also the row stride used when indexing the Color32
        /// arrays of captured screenshots.
        /// </summary>
        private const int Width = 1920, Height = 1080;
        /// <summary>
        /// Report lines in the order they were produced; Flush writes the whole list each time.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        private readonly Metrics metrics = new Metrics();
        private HopSlashApp app;
        private SkyRuinsStage ruins;
        private SkyRuinsCloudRendering provider;
        private Transform trackedChunk;
        private Canvas[] hiddenCanvases;
        /// <summary>
        /// folder and report are set at the start of Start; until then Flush writes nothing.
        /// </summary>
        private string folder, report, originalSettings;
        /// <summary>
        /// failed latches to true on the first failing Check and decides the exit code. The
        /// original* fields hold the state that Start puts back.
        /// </summary>
        private bool failed, wasActive, originalAppEnabled, originalTemporal, originalFullResolution, originalOptimization;
        private int originalWidth, originalHeight;
        private FullScreenMode originalMode;
        private float originalPhase, originalFov;
        /// <summary>
        /// 36 frames at Step give 0.6 seconds of simulated time per sequence, which the wind check
        /// relies on.
        /// </summary>
        private const int MotionFrames = 36;
        private const float Step = 1f / 60f;
        /// <summary>
        /// Phase values used to start the crossing sequences near the sun/moon handover; the check
        /// in MovingSequence confirms the handover actually happens between captures.
        /// </summary>
        private const float SunsetCrossing = 0.54404366f;
        private const float SunriseCrossing = 0.95595634f;

        /// <summary>
        /// Unity calls this once after the first scene loads; the new component's Start coroutine
        /// then does all the work.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Runs only with isolated storage and when explicitly requested on the command line.
            if (!GameStorage.Isolated ||
                !Environment.GetCommandLineArgs().Contains("--verify-cloud-temporal")) return;
            var verification = new GameObject("Explicit isolated native cloud temporal verification").AddComponent<SkyCloudTemporalVerification>();
            // Recorded here so Start can still restore the flag if Run stops before it saves the
            // value again.
            verification.originalOptimization = SkyRuinsCloudRendering.SampleOptimizationEnabled;
        }
        /// <summary>
        /// Every result is flushed right away, so a run that ends early still leaves the report and
        /// metrics on disk.
        /// </summary>
        private void Check(bool ok, string description) { failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + description); Flush(); }
        private void Flush()
        {
            // Checks raised before Start sets the path stay in memory and are written by the next
            // Flush.
            if (report == null) return;
            File.WriteAllLines(report, checks);
            File.WriteAllText(Path.Combine(folder, "cloud-temporal-metrics.json"), JsonUtility.ToJson(metrics, true));
        }
        /// <summary>
        /// Hooked to Application.logMessageReceived for the whole run, so any error, exception or
        /// assert logged by the game counts as a failure. Warnings and normal logs are ignored.
        /// </summary>
        private void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Check(false, "runtime: " + message);
        }

        /// <summary>
        /// Statistics from one readback of a cloud history metadata texture.
        /// </summary>
        [Serializable]
        private sealed class HistorySample
        {
            public string name;
            /// <summary>
            /// cloudPixels is the sum of freshPixels and reusedPixels. invalidValues counts every
            /// pixel that breaks one of the rules in ReadHistory.
            /// </summary>
            public int frame, width, height, cloudPixels, freshPixels, reusedPixels, invalidValues;
            /// <summary>
            /// Largest blue-channel value among pixels that passed the range check.
            /// </summary>
            public float maximumAge;
        }
        /// <summary>
        /// CPU-side state of one frame paired with both GPU history readbacks. index is the loop
        /// index inside a sequence, or a label number for cut checks.
        /// </summary>
        [Serializable]
        private sealed class FrameSample
        {
            public string sequence;
            public int index, frame, quality;
            public float dayPhase, sunPower, moonPower;
            public bool upperEligible, seaEligible, sampleOptimizationEnabled;
            public HistorySample upper, sea;
        }
        /// <summary>
        /// Result of Compare: how many pixels were sampled, the largest single-channel difference,
        /// the mean per-channel difference and the Pearson correlation of luminance.
        /// </summary>
        [Serializable]
        private sealed class Difference
        {
            public int pixels, maximumChannelDifference;
            public double meanChannelDifference, luminanceCorrelation;
        }
        /// <summary>
        /// Start and end state, counters, GPU samples and image paths for one MovingSequence run.
        /// </summary>
        [Serializable]
        private sealed class Sequence
        {
            public string name;
            /// <summary>
            /// eligibleSeaCounterDelta is the change in provider.LastTemporalSamplesFrames over the
            /// sequence. The interval fields copy the provider's configured values after the last
            /// frame.
            /// </summary>
            public int quality, frames, upperEligibleFrames, seaEligibleFrames,
                eligibleSeaCounterDelta, chunks, effectiveSeaIntervals, effectiveUpperIntervals,
                upperReusedPixels, seaReusedPixels, rendererCount;
            public float startPhase, endPhase, startTravel, endTravel, maximumHistoryAge;
            public Vector3 startSeaOffset, endSeaOffset, startWindOffset, endWindOffset,
                startChunkPosition, endChunkPosition;
            public bool allPassesExecuted, motionUniformsAgree, rendererCountUnchanged,
                poolIdentityUnchanged, temporalEligibleAcrossCapturedFrames,
                sampleOptimizationEnabled;
            public Difference beforeToCenter, centerToAfter;
            public double stoneBeforeToCenter, stoneCenterToAfter,
                stoneMeanColorBeforeToCenter, stoneMeanColorCenterToAfter;
            public List<FrameSample> gpuSamples = new List<FrameSample>();
            public List<string> images = new List<string>();
        }
        [Serializable]
        private sealed class Metrics
        {
            /// <summary>
            /// Descriptive text only; it is written into the JSON and never checked.
            /// </summary>
            public string scope = "Native 1920x1080, real production camera, all 16 SKY RUINS chunks and 3793 architecture renderers, optimized production cloud shaders. Eight bounded 36-frame sequences call real Tick at 1/60 second: HIGH daytime, night, sunset and sunrise, plus LOW and MEDIUM sunset/sunrise boundaries. Phase is set once at each sequence start; normal orbit, sea advection and upper wind then progress continuously. GPU RGBAFloat metadata readbacks prove actual accepted history pixels and bounded ages separately from CPU eligibility counters. Twenty-four PNGs show three consecutive frames per sequence. Exact mesh/material/object identities remain fixed across quality changes. FOV/size discontinuities and a frozen HIGH temporal-on/off pair remain separate correctness checks. Configured interval maxima are recorded, not actual executed shader iterations. Readback/encoding cannot be used as performance timing.";
            public bool manualVisualReviewNeeded = true;
            public string visualLimit = "Strong adjacent-frame correlation and bounded ages do not certify absence of ghosting or all camera motion. Inspect all twenty-four native images for cloud grain, silhouette detail and LOW/MEDIUM boundary continuity; notes are protected by the separate production SkyRuins regression. This is not a GPU performance benchmark.";
            /// <summary>
            /// metadataReadbacks goes up once per successful ReadHistory, so each ReadFrame adds
            /// two.
            /// </summary>
            public int verifiedFrames, nativeImages, metadataReadbacks;
            public Difference frozenTemporalOffToOn;
            public List<Sequence> sequences = new List<Sequence>();
            /// <summary>
            /// Holds the first frame after each cut and the stabilized frames read after FOV,
            /// resolution and the frozen pair.
            /// </summary>
            public List<FrameSample> invalidations = new List<FrameSample>();
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Copies a metadata render texture to the CPU and validates every pixel. Blue is treated
        /// as history age, alpha above 0.5 as reused, and green above 0.001 as cloud. It throws if
        /// the texture is missing or not created.
        /// </summary>
        private HistorySample ReadHistory(RenderTexture target, string name)
        {
            // The bool cast uses Unity's destroyed-object test, so a destroyed texture is rejected
            // as well as a null one.
            if (!(bool)target || !target.IsCreated()) throw new InvalidOperationException("Actual committed " + name + " GPU metadata is unavailable.");
            HistorySample sample = new HistorySample { name = name, frame = Time.frameCount, width = target.width, height = target.height };
            // ReadPixels reads from RenderTexture.active, so the caller's active target is saved
            // here and put back in finally even if reading throws.
            RenderTexture previous = RenderTexture.active;
            Texture2D readback = null;
            try
            {
                // A float, linear texture keeps ages up to 3 and fractional flags unclamped and
                // free of sRGB conversion.
                readback = new Texture2D(target.width, target.height, TextureFormat.RGBAFloat, false, true);
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0, false);
                readback.Apply(false, false);
                foreach (Color pixel in readback.GetPixels())
                {
                    // Rejects non-finite channels, ages outside roughly 0..3 and alpha outside
                    // 0..1. A tolerance of 0.001 absorbs float noise, so an age of 3.0005 still
                    // passes.
                    if (!Finite(pixel.r) || !Finite(pixel.g) || !Finite(pixel.b) || !Finite(pixel.a) ||
                        pixel.b < -0.001f || pixel.b > 3.001f || pixel.a < -0.001f || pixel.a > 1.001f)
                    { sample.invalidValues++; continue; }
                    // Age is tracked for every in-range pixel, cloud or not.
                    sample.maximumAge = Mathf.Max(sample.maximumAge, pixel.b);
                    // A reused pixel must have age at least about 1 and nonzero cloud coverage.
                    // For example, a=1, b=0.5 counts as invalid.
                    if (pixel.a > 0.5f && (pixel.b < 0.999f || pixel.g <= 0.001f)) sample.invalidValues++;
                    // A pixel that is not reused must have an age of zero.
                    if (pixel.a <= 0.5f && Mathf.Abs(pixel.b) > 0.001f) sample.invalidValues++;
                    // Pixels without cloud coverage are still validated above but are excluded
                    // from the fresh/reused counts.
                    if (pixel.g <= 0.001f) continue;
                    sample.cloudPixels++;
                    if (pixel.a > 0.5f) sample.reusedPixels++; else sample.freshPixels++;
                }
                // Only counted after the whole texture has been read and scanned without an
                // exception.
                metrics.metadataReadbacks++;
            }
            finally
            {
                RenderTexture.active = previous;
                if (readback) Destroy(readback);
            }
            return sample;
        }
        /// <summary>
        /// Snapshot of the current frame. It is meant to be called right after a Frame step, while
        /// the provider's Last* values describe that frame.
        /// </summary>
        private FrameSample ReadFrame(string sequence, int index)
        {
            return new FrameSample
            {
                sequence = sequence, index = index, frame = Time.frameCount,
                dayPhase = ruins.DayPhase, quality = app.Settings.quality,
                sampleOptimizationEnabled = SkyRuinsCloudRendering.SampleOptimizationEnabled,
                sunPower = Shader.GetGlobalFloat("_SkyRuinsSunIntensity"),
                moonPower = Shader.GetGlobalFloat("_SkyRuinsMoonIntensity"),
                upperEligible = provider.LastUpperTemporalEligible,
                seaEligible = provider.LastSeaTemporalEligible,
                upper = ReadHistory(provider.UpperHistoryMetadata, "upper"),
                sea = ReadHistory(provider.SeaHistoryMetadata, "sea")
            };
        }

        /// <summary>
        /// Four corner rectangles in normalized pixel-centre coordinates, leaving out the central
        /// band. For example, x=100 gives u≈0.052, which is inside the left band; x=960 gives
        /// u=0.5, which is outside.
        /// </summary>
        private static bool ROI(int x, int y)
        {
            float u = (x + 0.5f) / Width, v = (y + 0.5f) / Height;
            return ((u > 0.03f && u < 0.34f) || (u > 0.66f && u < 0.97f)) && ((v > 0.04f && v < 0.34f) || (v > 0.70f && v < 0.96f));
        }

        /// <summary>Mean channel change across the broad stone wall/pier face near the
        /// actual sunset/sunrise handover. This measures the world, not the changing
        /// sky/cloud ROI used for ghosting checks.</summary>
        private static double StoneHandoverDifference(Color32[] a, Color32[] b)
        {
            // A fixed 70x200 window (14,000 pixels) in a full 1920x1080 image. The long total
            // cannot overflow, since each pixel adds at most 765.
            long total = 0;
            int pixels = 0;
            for (int y = 620; y < 820; y++)
                for (int x = 1240; x < 1310; x++)
                {
                    int i = y * Width + x;
                    total += Math.Abs(a[i].r - b[i].r) + Math.Abs(a[i].g - b[i].g) +
                             Math.Abs(a[i].b - b[i].b);
                    pixels++;
                }
            return total / (3.0 * pixels);
        }

        /// <summary>Average signed channel delta across the same actual stone face.
        /// This is more robust than a luminance scalar when both the sun key direction
        /// and its color temperature transition simultaneously.</summary>
        private static double StoneMeanColorDifference(Color32[] a, Color32[] b)
        {
            // Signed sums let opposite changes cancel. If half the pixels gain 4 red and half lose
            // 4, red sums to 0, so only an overall colour shift of the face is measured.
            long red = 0, green = 0, blue = 0;
            int pixels = 0;
            for (int y = 620; y < 820; y++)
                for (int x = 1240; x < 1310; x++)
                {
                    int i = y * Width + x;
                    red += a[i].r - b[i].r;
                    green += a[i].g - b[i].g;
                    blue += a[i].b - b[i].b;
                    pixels++;
                }
            // Absolute value of each channel's net shift, averaged over the three channels and all
            // pixels.
            return (Math.Abs(red) + Math.Abs(green) + Math.Abs(blue)) / (3.0 * pixels);
        }

        /// <summary>Difference over the cloud/sky ROI only, excluding the static castle.</summary>
        private static Difference Compare(Color32[] a, Color32[] b)
        {
            // Samples every second row and column inside ROI. On a 1920x1080 image that is about
            // 180,000 pixels, comfortably above the 100,000 the checks require.
            Difference result = new Difference();
            double total = 0, x = 0, y = 0, xx = 0, yy = 0, xy = 0;
            for (int py = 0; py < Height; py += 2)
                for (int px = 0; px < Width; px += 2)
                {
                    if (!ROI(px, py)) continue;
                    int i = py * Width + px;
                    int dr = Math.Abs(a[i].r - b[i].r), dg = Math.Abs(a[i].g - b[i].g), db = Math.Abs(a[i].b - b[i].b);
                    total += dr + dg + db;
                    result.maximumChannelDifference = Math.Max(result.maximumChannelDifference, Math.Max(dr, Math.Max(dg, db)));
                    // Rec. 709 luminance weights on 0..255 channel values.
                    double la = a[i].r * 0.2126 + a[i].g * 0.7152 + a[i].b * 0.0722;
                    double lb = b[i].r * 0.2126 + b[i].g * 0.7152 + b[i].b * 0.0722;
                    // Running sums for a single-pass Pearson correlation.
                    x += la; y += lb; xx += la * la; yy += lb * lb; xy += la * lb; result.pixels++;
                }
            // Avoids dividing by zero below.
            if (result.pixels == 0) throw new InvalidOperationException("Native cloud ROI contains no sampled pixels.");
            // Sum-of-products form of the covariance numerator: Σab − ΣaΣb/n.
            double covariance = xy - x * y / result.pixels;
            // Clamped at zero because cancellation in floating point can make a near-flat variance
            // slightly negative.
            double varianceA = Math.Max(0, xx - x * x / result.pixels);
            double varianceB = Math.Max(0, yy - y * y / result.pixels);
            result.meanChannelDifference = total / (result.pixels * 3);
            // A flat region on either side (variance product at most 1e-6) gives 0, not NaN, so
            // the correlation checks fail instead of passing on undefined values.
            result.luminanceCorrelation = varianceA * varianceB > 1e-6 ? covariance / Math.Sqrt(varianceA * varianceB) : 0;
            return result;
        }

        /// <summary>
        /// Grabs the rendered screen. The caller owns the returned texture and must Destroy it; on
        /// a size mismatch it is destroyed here before the throw.
        /// </summary>
        private Texture2D NativeImage()
        {
            // Screen capture is deliberately outside every timing task; GPU readbacks are
            // inside the complete frame interval and prove real accepted history pixels.
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            if (image.width != Width || image.height != Height)
            {
                Destroy(image);
                throw new InvalidOperationException("Temporal visual evidence must be captured natively at 1920x1080.");
            }
            return image;
        }
        /// <summary>
        /// One verified frame: ticks the stage, then waits for end of frame. Discontinuities and
        /// FrozenPair pass 0 to keep the view fixed across their cuts.
        /// </summary>
        private IEnumerator Frame(float dt)
        {
            ruins.Tick(dt, 0f, 0f, true);
            // After WaitForEndOfFrame the frame has rendered and Time.frameCount has not moved on
            // yet. The pass-frame comparisons, GPU readbacks and screen captures that follow
            // depend on both.
            yield return new WaitForEndOfFrame();
            metrics.verifiedFrames++;
        }
        /// <summary>
        /// Fingerprint of every transform (including inactive ones), distinct shared mesh and
        /// distinct shared material under root. Each list is sorted ordinally so hierarchy order
        /// does not change the hash.
        /// </summary>
        private static string PoolIdentity(Transform root)
        {
            // Not a rendered state: every quality mode must retain the complete shared
            // pool of mesh/material/object identities unchanged.
            string geometry = string.Join(",", root.GetComponentsInChildren<Transform>(true)
                .Select(t => t.GetEntityId().ToString()).OrderBy(v => v, StringComparer.Ordinal));
            string meshes = string.Join(",", root.GetComponentsInChildren<MeshFilter>(true)
                .Select(f => f.sharedMesh).Where(m => m).Select(m => m.GetEntityId().ToString()).Distinct().OrderBy(v => v, StringComparer.Ordinal));
            string materials = string.Join(",", root.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m).Select(m => m.GetEntityId().ToString()).Distinct().OrderBy(v => v, StringComparer.Ordinal));
            return Hash128.Compute(geometry + "/" + meshes + "/" + materials).ToString();
        }

        /// <summary>
        /// One continuous run. It sets quality and phase, cuts history, then ticks 36 frames at
        /// 1/60 s. It samples GPU history at fixed indices, captures frames 18 to 20 as images, and
        /// checks reuse, ages, motion, clock advance, renderer identity and image continuity.
        /// </summary>
        private IEnumerator MovingSequence(string name, float phase, bool crossing, int quality = 2)
        {
            app.Settings.quality = quality;
            // Quality is applied before the phase cut and the invalidation, so the sequence starts
            // fresh at the new quality.
            app.ApplySettings(false);
            SkyRuinsCloudRendering.SampleOptimizationEnabled = true;
            ruins.SetDayPhaseForVerification(phase);
            // Clear only our continuous test lineage; ordinary same-session lighting
            // changes deliberately do not evict this device-local history.
            provider.TemporalEnabled = true;
            provider.InvalidateHistory();
            // Taken before any frame so the end-of-sequence comparison covers all 36 ticks.
            string identity = PoolIdentity(ruins.transform);
            Sequence sequence = new Sequence
            {
                name = name, quality = quality, chunks = ruins.ChunkCount,
                sampleOptimizationEnabled = SkyRuinsCloudRendering.SampleOptimizationEnabled,
                startPhase = ruins.DayPhase, startTravel = ruins.Travel,
                startSeaOffset = ruins.CloudSeaOffset, startWindOffset = ruins.SkyCloudOffset,
                startChunkPosition = trackedChunk.localPosition,
                rendererCount = ruins.GetComponentsInChildren<Renderer>(true).Length,
                allPassesExecuted = true, motionUniformsAgree = true,
                temporalEligibleAcrossCapturedFrames = true
            };
            // Baseline for eligibleSeaCounterDelta.
            int previousCounter = provider.LastTemporalSamplesFrames;
            Texture2D[] images = new Texture2D[3];
            FrameSample[] capturedStates = new FrameSample[3];
            try
            {
                for (int i = 0; i < MotionFrames; i++)
                {
                    // Read before the tick so the difference equals this frame's sea advection.
                    Vector3 beforeSea = ruins.CloudSeaOffset;
                    yield return Frame(Step);
                    sequence.frames++;
                    // Both cloud passes must have rendered in this same frame; one missed pass on
                    // any frame spoils the whole sequence flag.
                    sequence.allPassesExecuted &= provider.LastUpperFrame == Time.frameCount &&
                        provider.LastSeaFrame == Time.frameCount;
                    if (provider.LastUpperTemporalEligible) sequence.upperEligibleFrames++;
                    if (provider.LastSeaTemporalEligible) sequence.seaEligibleFrames++;
                    // Not compared on the first frame, which directly follows InvalidateHistory.
                    if (i > 0)
                    {
                        Vector3 motion = Shader.GetGlobalVector("_SkyRuinsCloudHistoryMotion");
                        Vector3 expected = ruins.CloudSeaOffset - beforeSea;
                        sequence.motionUniformsAgree &= Vector3.Distance(motion, expected) < 0.0005f;
                    }

                    // Seven sampled frames (0, 6, 17, 18, 19, 20, 35), giving 14 metadata
                    // readbacks per sequence.
                    if (i == 0 || i == 6 || i == 17 || (i >= 18 && i <= 20) || i == MotionFrames - 1)
                    {
                        FrameSample gpu = ReadFrame(name, i);
                        sequence.gpuSamples.Add(gpu);
                        sequence.upperReusedPixels += gpu.upper.reusedPixels;
                        sequence.seaReusedPixels += gpu.sea.reusedPixels;
                        sequence.maximumHistoryAge = Mathf.Max(sequence.maximumHistoryAge, Mathf.Max(gpu.upper.maximumAge, gpu.sea.maximumAge));
                        // Frame 0 follows the invalidation above, so neither layer may be eligible
                        // or show reused pixels.
                        if (i == 0)
                            Check(!gpu.upperEligible && !gpu.seaEligible && gpu.upper.reusedPixels == 0 && gpu.sea.reusedPixels == 0,
                                name + " explicit sequence cut starts with fresh GPU integration, not stale history");
                        if (i >= 18 && i <= 20)
                        {
                            // Frames 18, 19 and 20 map to slots 0, 1 and 2: before, center and
                            // after.
                            int slot = i - 18;
                            capturedStates[slot] = gpu;
                            images[slot] = NativeImage();
                            sequence.temporalEligibleAcrossCapturedFrames &= gpu.upperEligible && gpu.seaEligible;
                        }
                    }
                }
                sequence.endPhase = ruins.DayPhase; sequence.endTravel = ruins.Travel;
                sequence.endSeaOffset = ruins.CloudSeaOffset; sequence.endWindOffset = ruins.SkyCloudOffset;
                sequence.endChunkPosition = trackedChunk.localPosition;
                sequence.rendererCountUnchanged = sequence.rendererCount == ruins.GetComponentsInChildren<Renderer>(true).Length;
                sequence.poolIdentityUnchanged = identity == PoolIdentity(ruins.transform);
                sequence.effectiveSeaIntervals = provider.EffectiveSeaIntervals;
                sequence.effectiveUpperIntervals = provider.EffectiveUpperIntervals;
                sequence.eligibleSeaCounterDelta = provider.LastTemporalSamplesFrames - previousCounter;
                // The three captures are always set at this point, because the loop always runs
                // through index 20.
                Color32[] before = images[0].GetPixels32(), center = images[1].GetPixels32(), after = images[2].GetPixels32();
                sequence.beforeToCenter = Compare(before, center);
                sequence.centerToAfter = Compare(center, after);
                Check(sequence.allPassesExecuted && sequence.upperEligibleFrames > 0 && sequence.seaEligibleFrames > 0 &&
                    sequence.eligibleSeaCounterDelta > 0,
                    name + " actual native upper and sea render passes execute and become eligible for temporal reuse");
                Check(sequence.upperReusedPixels > 0 && sequence.seaReusedPixels > 0,
                    name + " actual GPU metadata proves nonzero upper and sea pixel reuse (not just a CPU eligibility counter)");
                Check(sequence.gpuSamples.All(s => s.upper.invalidValues == 0 && s.sea.invalidValues == 0) && sequence.maximumHistoryAge <= 3.001f,
                    name + " sampled real GPU history ages stay within three reused frames and every fresh pixel has age zero");
                // 0.6 is 36 frames times 1/60 s. Sea offset must move exactly as far as the
                // tracked chunk, and upper wind offset by its velocity times elapsed time.
                Check(sequence.motionUniformsAgree &&
                    Vector3.Distance(sequence.endSeaOffset - sequence.startSeaOffset, sequence.endChunkPosition - sequence.startChunkPosition) < 0.003f &&
                    Vector3.Distance(sequence.endWindOffset - sequence.startWindOffset, SkyRuinsStage.SkyCloudWindVelocity * 0.6f) < 0.003f,
                    name + " cloud sea follows actual tower/bridge chunk travel and upper clouds retain their independent wind during reprojection");
                // The 36 ticks must advance DayPhase by exactly 0.001 (1/36000 per frame). Repeat
                // keeps the difference in 0..1 if the phase wraps past 1.
                Check(sequence.rendererCountUnchanged && sequence.poolIdentityUnchanged && sequence.chunks == 16 &&
                    sequence.rendererCount == 3793 && sequence.sampleOptimizationEnabled &&
                    sequence.gpuSamples.All(sample => sample.quality == quality && sample.sampleOptimizationEnabled) &&
                    sequence.effectiveSeaIntervals > 0 && sequence.effectiveUpperIntervals > 0 &&
                    Math.Abs(Mathf.Repeat(sequence.endPhase - sequence.startPhase, 1f) - 0.001f) < 0.00001f,
                    name + " production solar clock advances continuously and complete architecture renderers remain present");
                Check(sequence.temporalEligibleAcrossCapturedFrames,
                    name + " ordinary continuous lighting does not clear history across the three captured frames");
                // Moving-view thresholds are looser than the frozen pair's: correlation above 0.90
                // and mean difference below 12 levels.
                Check(sequence.beforeToCenter.pixels > 100000 && sequence.beforeToCenter.luminanceCorrelation > 0.90 &&
                    sequence.centerToAfter.luminanceCorrelation > 0.90 && sequence.beforeToCenter.meanChannelDifference < 12 &&
                    sequence.centerToAfter.meanChannelDifference < 12,
                    name + " native adjacent-frame cloud/stone ROI stays strongly correlated under real motion (visual ghosting review remains required)");
                if (crossing)
                {
                    FrameSample firstHalf = capturedStates[0], secondHalf = capturedStates[2];
                    // A negative product means sun minus moon intensity changed sign between frame
                    // 18 and frame 20, so the handover fell inside the captured window.
                    Check((firstHalf.sunPower - firstHalf.moonPower) * (secondHalf.sunPower - secondHalf.moonPower) < 0,
                        name + " normal Tick passes through the real sun/moon lighting handover between captured frames");
                    sequence.stoneBeforeToCenter = StoneHandoverDifference(before, center);
                    sequence.stoneCenterToAfter = StoneHandoverDifference(center, after);
                    sequence.stoneMeanColorBeforeToCenter = StoneMeanColorDifference(before, center);
                    sequence.stoneMeanColorCenterToAfter = StoneMeanColorDifference(center, after);
                    // The stone window must shift less than 1 level in mean colour and less than 3
                    // in mean absolute change across each adjacent pair.
                    Check(sequence.stoneMeanColorBeforeToCenter < 1.0 && sequence.stoneMeanColorCenterToAfter < 1.0 &&
                        sequence.stoneBeforeToCenter < 3.0 && sequence.stoneCenterToAfter < 3.0,
                        name + " actual stone-face lighting remains continuous through the directional shadow-map handover");
                }
                string[] names = { "before", "center", "after" };
                for (int i = 0; i < images.Length; i++)
                {
                    // Writes three PNGs per sequence: eight sequences give the 24 images checked
                    // at the end of Run.
                    string path = Path.Combine(folder, "cloud-temporal-" + name + "-" + names[i] + ".png");
                    File.WriteAllBytes(path, images[i].EncodeToPNG()); sequence.images.Add(path); metrics.nativeImages++;
                }
                metrics.sequences.Add(sequence); Flush();
            }
            finally
            {
                // Runs on normal completion, on an exception, or when Start disposes this
                // iterator, so capture textures never outlive the sequence.
                foreach (Texture2D image in images) if (image) Destroy(image);
            }
        }
        /// <summary>
        /// Checks the frame just rendered after a discontinuity: no eligibility, no reuse, zero
        /// ages, no invalid pixels.
        /// </summary>
        private void FreshAfterCut(string name)
        {
            FrameSample first = ReadFrame(name, 0);
            metrics.invalidations.Add(first);
            Check(!first.upperEligible && !first.seaEligible && first.upper.reusedPixels == 0 && first.sea.reusedPixels == 0 &&
                first.upper.maximumAge == 0f && first.sea.maximumAge == 0f && first.upper.invalidValues == 0 && first.sea.invalidValues == 0,
                name + " first actual GPU frame uses fresh integration with no stale reused pixels");
        }
        /// <summary>
        /// Requests a windowed size and waits up to ten frames for both the surface and the
        /// provider's low-resolution buffer to report it.
        /// </summary>
        private IEnumerator ResolutionCut(int width, int height, string name)
        {
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            bool ready = false;
            // Expected buffer size is width and height divided by this divisor and rounded up.
            // With divisor 3, 1600x900 gives 534x300 and 1920x1080 gives 640x360.
            int divisor = Mathf.Clamp(provider.RasterDivisor, 2, 4);
            for (int i = 0; i < 10; i++)
            {
                yield return Frame(0f);
                // The first frame at the requested surface and cloud-buffer size must
                // start from fresh history.
                if (Screen.width == width && Screen.height == height &&
                    provider.LastLowWidth == (width + divisor - 1) / divisor &&
                    provider.LastLowHeight == (height + divisor - 1) / divisor)
                {
                    ready = true;
                    FreshAfterCut(name);
                    break;
                }
            }
            Check(ready, name + " reaches the requested actual surface and cloud-buffer dimensions within ten frames");
            // Start's driver catches this, records it as a failed check and ends the run.
            if (!ready) throw new InvalidOperationException("Requested native surface resize did not complete.");
        }

        /// <summary>
        /// Runs with zero-step frames. Each FOV change and resize must start fresh history, and
        /// reuse must return once the view holds still again.
        /// </summary>
        private IEnumerator Discontinuities()
        {
            // Two still frames let history become eligible before the first cut.
            yield return Frame(0f);
            yield return Frame(0f);
            Check(provider.LastUpperTemporalEligible && provider.LastSeaTemporalEligible, "frozen pre-cut view has eligible history before FOV changes");

            // Set directly on the camera; the saved settings FOV stays 75.
            app.Stage.Camera.fieldOfView = 78f;
            yield return Frame(0f);
            FreshAfterCut("FOV 75 to 78");
            app.Stage.Camera.fieldOfView = 75f;
            yield return Frame(0f);
            FreshAfterCut("FOV 78 to 75");
            // Two more still frames so history can be reused again before reading.
            yield return Frame(0f);
            yield return Frame(0f);
            FrameSample resumed = ReadFrame("FOV stabilized", 1);
            metrics.invalidations.Add(resumed);
            Check(resumed.upperEligible && resumed.seaEligible && resumed.upper.reusedPixels > 0 && resumed.sea.reusedPixels > 0,
                "real GPU history reuse resumes after FOV stabilizes");

            yield return ResolutionCut(1600, 900, "resize to 1600x900");
            yield return ResolutionCut(Width, Height, "restore native 1920x1080");
            // One extra frame after the restore cut, whose first frame was already checked as
            // fresh.
            yield return Frame(0f);
            resumed = ReadFrame("resolution stabilized", 1);
            metrics.invalidations.Add(resumed);
            Check(resumed.upperEligible && resumed.seaEligible && resumed.upper.reusedPixels > 0 && resumed.sea.reusedPixels > 0,
                "real GPU history reuse resumes after native resolution is restored");
        }

        /// <summary>
        /// Captures a fixed view with temporal reuse off as a reference, then the same view after
        /// reuse has warmed up, and requires the sky ROI to match closely.
        /// </summary>
        private IEnumerator FrozenPair()
        {
            Texture2D reference = null, candidate = null;
            try
            {
                // Invalidated as well, so the reference frame has no older history in its
                // metadata.
                provider.TemporalEnabled = false; provider.InvalidateHistory();
                // One comparable first frame without temporal reuse as the reference.
                yield return Frame(0f); FreshAfterCut("temporal disabled fixed-view reference"); reference = NativeImage();
                provider.TemporalEnabled = true; provider.InvalidateHistory();
                yield return Frame(0f); FreshAfterCut("temporal enabled explicit invalidation");
                // Let the history warm up without moving the frozen view.
                for (int i = 0; i < 4; i++) yield return Frame(0f);
                FrameSample gpu = ReadFrame("fixed-view temporal candidate", 4); metrics.invalidations.Add(gpu);
                candidate = NativeImage();
                Check(gpu.upperEligible && gpu.seaEligible && gpu.upper.reusedPixels > 0 && gpu.sea.reusedPixels > 0,
                    "frozen temporal-on comparison actually contains reused GPU pixels");
                metrics.frozenTemporalOffToOn = Compare(reference.GetPixels32(), candidate.GetPixels32());
                Difference pair = metrics.frozenTemporalOffToOn;
                // Much stricter than the moving sequences (0.99 correlation, mean under 2 levels),
                // since nothing moves between the two captures.
                Check(pair.pixels > 100000 && pair.luminanceCorrelation > 0.99 && pair.meanChannelDifference < 2.0,
                    "frozen temporal-on/off native ROI retains strongly matching radiance (not a claim about moving-view ghosting)");
            }
            finally
            {
                // Reuse is switched back on even if the pair fails partway, so later restore
                // starts from a known state.
                provider.TemporalEnabled = true;
                if (reference) Destroy(reference);
                if (candidate) Destroy(candidate);
            }
        }

        /// <summary>
        /// Waits for the app, saves originals, fixes settings and resolution, locates the stage,
        /// then runs the eight sequences, the discontinuities and the frozen pair in that order.
        /// </summary>
        private IEnumerator Run()
        {
            // Real time, so the 180-second limit holds regardless of time scale.
            float deadline = Time.realtimeSinceStartup + 180f;
            // Assigns app while testing; the loop continues until the instance exists, nothing is
            // loading and a selection with a clip is present.
            while (!(app = HopSlashApp.Instance) || app.Busy || app.SelectionLoading || app.LibraryPreloading || !app.Selected?.clip)
            {
                if (Time.realtimeSinceStartup > deadline) { Check(false, "bundled demo startup within 180 seconds"); yield break; }
                yield return null;
            }
            // JSON snapshot taken before any setting changes. Start uses it both to restore the
            // settings and to prove they came back unchanged.
            originalSettings = JsonUtility.ToJson(app.Settings);
            originalAppEnabled = app.enabled;
            originalWidth = Screen.width; originalHeight = Screen.height; originalMode = Screen.fullScreenMode;
            originalFov = app.Stage.Camera.fieldOfView;
            app.Settings.stage = 2; app.Settings.quality = 2;
            app.Settings.fullscreen = false; app.Settings.vSync = false; app.Settings.fps = 120;
            app.Settings.master = 0f; app.Settings.reducedMotion = false; app.Settings.backgroundDim = 0.2f; app.Settings.fov = 75f;
            // Settings are applied with false before going home and forcing 1920x1080; the
            // real-time wait then lets the window and stage settle.
            app.ApplySettings(false); app.GoHome();
            Screen.SetResolution(Width, Height, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.7f);
            ruins = app.Stage.GetComponentInChildren<SkyRuinsStage>(true);
            provider = ruins ? ruins.CloudRendering : null;
            Check(ruins && ruins.ModelsReady && provider && provider.Ready && Screen.width == Width && Screen.height == Height,
                "complete production SKY RUINS stage and native Full HD camera are ready");
            // The rest of Run needs both objects ready; Start still runs its restore after this
            // early exit.
            if (!ruins || !ruins.ModelsReady || !provider || !provider.Ready) yield break;
            originalPhase = ruins.DayPhase; originalTemporal = provider.TemporalEnabled;
            // Overwrites the value Begin recorded with the state just before the run changes it.
            originalFullResolution = provider.ForceFullResolution; originalOptimization = SkyRuinsCloudRendering.SampleOptimizationEnabled;
            provider.ForceFullResolution = false;
            // Follows the chunk with the largest local z. First throws if no chunk matches, which
            // Start records as a failure.
            trackedChunk = ruins.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("Endless skyway chunk ", StringComparison.Ordinal))
                .OrderByDescending(t => t.localPosition.z).First();
            // Only canvases that were enabled are kept, so the restore does not enable ones that
            // were already off.
            hiddenCanvases = app.UI.GetComponentsInChildren<Canvas>(true).Where(c => c.enabled).ToArray();
            foreach (Canvas canvas in hiddenCanvases) canvas.enabled = false;
            // From here the stage is advanced by the explicit Tick in Frame.
            app.enabled = false;

            // Explicitly cut to each natural solar phase, then exercise its continuous
            // three-consecutive-frame handover using the real application Tick.
            yield return MovingSequence("day", 0.25f, false);
            yield return MovingSequence("night", 0.75f, false);
            // Start twenty frames before each actual solar handover so that it falls
            // between the captured frames.
            float startOffset = 1f / 1800f;
            yield return MovingSequence("sunset", SunsetCrossing - startOffset, true);
            yield return MovingSequence("sunrise", SunriseCrossing - startOffset, true);
            foreach (int quality in new[] { 0, 1 })
            {
                string label = quality == 0 ? "low" : "medium";
                yield return MovingSequence(label + "-sunset", SunsetCrossing - startOffset, true, quality);
                yield return MovingSequence(label + "-sunrise", SunriseCrossing - startOffset, true, quality);
            }
            // Puts quality back to HIGH and cuts history so the discontinuity checks start from a
            // known state.
            app.Settings.quality = 2;
            app.ApplySettings(false);
            provider.InvalidateHistory();

            yield return Discontinuities();
            yield return FrozenPair();
            // Eight sequences give 288 frames; Discontinuities adds 9 to 27 (each resize takes 1
            // to 10), and FrozenPair adds 6. That makes 303 to 321 frames, inside the 288 to 330
            // bound.
            Check(metrics.nativeImages == 24 && metrics.sequences.Count == 8 &&
                metrics.verifiedFrames >= 288 && metrics.verifiedFrames <= 330,
                "bounded verification produces twenty-four native Full HD images and 288 to 330 tested frames without a raw frame dump");
        }

        /// <summary>
        /// Unity runs this as the component's coroutine. It executes Run with a manual
        /// nested-coroutine driver, then restores all changed state, writes the final result and
        /// quits outside the editor.
        /// </summary>
        private IEnumerator Start()
        {
            folder = Path.Combine(GameStorage.Root, "Verification"); Directory.CreateDirectory(folder);
            report = Path.Combine(folder, "cloud-temporal-checks.txt");
            // The previous VerificationRunner.Active value is put back at the end.
            wasActive = VerificationRunner.Active; VerificationRunner.Active = true;
            Application.logMessageReceived += Log;
            // Yielded IEnumerators are pushed and stepped here instead of being handed to Unity,
            // so an exception at any depth reaches the single catch below.
            var routines = new Stack<IEnumerator>(); routines.Push(Run());
            while (routines.Count > 0)
            {
                bool more; object current;
                // MoveNext and Current are read inside the try so a throw from either ends the run
                // as one failed check.
                try { more = routines.Peek().MoveNext(); current = more ? routines.Peek().Current : null; }
                catch (Exception exception) { Check(false, "verification exception: " + exception.GetBaseException().Message); break; }
                // Finished iterators are disposed and popped so the parent resumes on the next
                // pass.
                if (!more) { (routines.Pop() as IDisposable)?.Dispose(); continue; }
                // Non-enumerator yields (null, WaitForEndOfFrame, WaitForSecondsRealtime) go to
                // Unity; the loop resumes after them.
                if (current is IEnumerator nested) routines.Push(nested); else yield return current;
            }
            while (routines.Count > 0) (routines.Pop() as IDisposable)?.Dispose();

            // Restoration runs whether Run passed, failed or stopped early; every step checks that
            // its object exists first.
            SkyRuinsCloudRendering.SampleOptimizationEnabled = originalOptimization;
            if (provider)
            {
                provider.TemporalEnabled = originalTemporal;
                provider.ForceFullResolution = originalFullResolution;
                provider.InvalidateHistory();
            }
            if (ruins && originalSettings != null) ruins.SetDayPhaseForVerification(originalPhase);
            if (hiddenCanvases != null) foreach (Canvas canvas in hiddenCanvases) if (canvas) canvas.enabled = true;
            if (app && originalSettings != null)
            {
                // Overwrites the existing Settings object in place, then reapplies it; the check
                // below compares its JSON with the snapshot taken in Run.
                JsonUtility.FromJsonOverwrite(originalSettings, app.Settings);
                app.ApplySettings(false); app.Stage.Camera.fieldOfView = originalFov; app.enabled = originalAppEnabled;
                Screen.SetResolution(originalWidth, originalHeight, originalMode);
                Check(JsonUtility.ToJson(app.Settings) == originalSettings, "isolated settings restored without saving verification changes");
            }
            // Added without Check, so it is not a pass or fail; the next Check's Flush writes it
            // to disk.
            checks.Add("SCOPE GPU metadata and adjacent-frame correlations are correctness evidence; readback/PNG costs are not performance measurements. Twenty-four native images require manual review for cloud grain, moving silhouettes, ghosting and LOW/MEDIUM phase boundaries.");
            // Log stays subscribed until after this check, so errors raised during restoration
            // also fail the run.
            Check(!failed, "isolated native cloud temporal regression complete"); Application.logMessageReceived -= Log;
            VerificationRunner.Active = wasActive;
            // Exit code 1 when any check failed, 0 otherwise; in the editor the object is only
            // destroyed.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(gameObject);
        }
    }
}
