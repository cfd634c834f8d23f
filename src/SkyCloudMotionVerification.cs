/*
 * Runs an isolated, command-line-triggered capture of the SkyRuins stage that records frame
 * timing, PNG frame sequences and pass/fail checks to disk. Begin spawns the component, and Start
 * sets up the output folder and a log hook before driving Run through its own enumerator stack.
 * Run waits for the app to finish loading, saves the settings and screen state, forces a windowed
 * 960x540 surface, then runs six sequences: two quality levels, each at three day phases. Each
 * SequenceRun hides the UI, warms up, measures uncapped frame timing, then captures 120 frames
 * while tracking cloud-region luminance change, phase, travel and shader time. Start restores
 * everything afterwards, records the final result and quits with an exit code in player builds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace HopSlash
{
    public sealed class SkyCloudMotionVerification : MonoBehaviour
    {
        /// <summary>
        /// Per-sequence record serialized into the metrics JSON; width, height and requestedFps are
        /// initialized from the class constants so each record carries its capture targets.
        /// </summary>
        [Serializable]
        private sealed class Sequence
        {
            public string name, directory;
            public int quality, frames, timingSamples, gpuSamples;
            public float phase;
            public float frameMeanMs, frameP95Ms, gpuMeanMs, gpuP95Ms;
            public float startTravel, endTravel, startCloudTime, endCloudTime;
            public float captureWallSeconds, captureMeanIntervalMs;
            public float minimumPhase, maximumPhase;
            public float meanCloudRegionFrameDifference, maximumCloudRegionFrameDifference;
            public bool phaseFixed, geometryStable;
            public float width = Width, height = Height, requestedFps = RequestedFps;
        }

        [Serializable]
        private sealed class Metrics
        {
            public string scope = "Real production SkyRuins camera and shaders. Uncapped frame timing excludes captures; sequence cadence includes PNG readback/encoding and may be slower than requested 30fps. Visual review of motion is required; numerical checks do not certify absence of cloud bands.";
            public List<Sequence> sequences = new List<Sequence>();
        }

        /// <summary>
        /// At the requested 30 fps, 120 frames is a nominal 4 seconds of capture per sequence.
        /// </summary>
        private const int Width = 960, Height = 540, Frames = 120, RequestedFps = 30;
        private HopSlashApp app;
        private SkyRuinsStage ruins;
        /// <summary>
        /// originalSettings stays null until Run snapshots the settings, and Start uses that to
        /// decide whether anything needs restoring.
        /// </summary>
        private string folder, report, originalSettings;
        private readonly List<string> checks = new List<string>();
        private readonly Metrics metrics = new Metrics();
        /// <summary>
        /// Single-element buffer reused for every GetLatestTimings call.
        /// </summary>
        private readonly FrameTiming[] timing = new FrameTiming[1];
        private bool failed, wasActive;
        private int previousTargetRate, previousVSync, previousWidth, previousHeight;
        private FullScreenMode previousMode;
        private Canvas[] canvases;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Both conditions are required: isolated storage and the explicit flag on the command
            // line.
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-cloud-motion")) return;
            new GameObject("Explicit isolated production cloud motion verification").AddComponent<SkyCloudMotionVerification>();
        }

        /// <summary>
        /// failed is sticky, so one failing check fails the whole run; every check rewrites the
        /// report immediately.
        /// </summary>
        private void Check(bool ok, string description)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + description);
            Flush();
        }

        private void Flush()
        {
            // Does nothing until Start assigns the report path; both files are rewritten whole
            // each time, so an aborted run still leaves the latest state on disk.
            if (report == null) return;
            File.WriteAllLines(report, checks);
            File.WriteAllText(Path.Combine(folder, "cloud-motion-metrics.json"), JsonUtility.ToJson(metrics, true));
        }

        private void Log(string text, string stack, LogType type)
        {
            // Any error, exception or assert logged while the run is subscribed becomes a failed
            // check.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Check(false, "runtime: " + text);
        }

        private static float P95(List<float> values)
        {
            if (values.Count == 0) return 0f;
            var sorted = values.OrderBy(v => v).ToArray();
            // Nearest-rank percentile, e.g. 10 values gives ceil(9.5) - 1 = index 9, the largest;
            // the clamp keeps a single value at index 0.
            return sorted[Mathf.Clamp(Mathf.CeilToInt(sorted.Length * 0.95f) - 1, 0, sorted.Length - 1)];
        }

        private static float[] CloudRegion(Texture2D image)
        {
            // Samples 8 rows by 16 columns, giving 128 luminance points from two vertical strips.
            var values = new float[8 * 16];
            int n = 0;
            for (int y = 0; y < 8; y++)
            for (int x = 0; x < 16; x++)
            {
                // Columns 0-7 span u 0.02 to 0.293 and columns 8-15 span u 0.71 to 0.976; rows
                // span v 0.03 to 0.303.
                float u = x < 8 ? 0.02f + x * 0.039f : 0.71f + (x - 8) * 0.038f;
                Color c = image.GetPixelBilinear(u, 0.03f + y * 0.039f);
                // Rec. 709 luma weights reduce each sample to a single brightness value.
                values[n++] = c.r * 0.2126f + c.g * 0.7152f + c.b * 0.0722f;
            }
            return values;
        }

        private IEnumerator SequenceRun(int quality, string light, float phase)
        {
            app.Settings.quality = quality;
            app.ApplySettings(false);
            // Only canvases enabled at this point are collected, so only those are re-enabled
            // afterwards.
            canvases = app.UI.GetComponentsInChildren<Canvas>(true).Where(c => c.enabled).ToArray();
            foreach (var canvas in canvases) canvas.enabled = false;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // The phase is re-applied every warm-up and measurement frame so timing and captures
            // all see the same celestial phase.
            ruins.SetDayPhaseForVerification(phase);
            float warmUntil = Time.realtimeSinceStartup + 1.2f;
            while (Time.realtimeSinceStartup < warmUntil) { ruins.SetDayPhaseForVerification(phase); yield return null; }

            var frameTimes = new List<float>();
            var gpuTimes = new List<float>();
            // GetLatestTimings can report the same frame again; comparing frameStartTimestamp
            // keeps a GPU sample from being counted twice.
            double lastGpuFrame = -1;
            float measureUntil = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < measureUntil)
            {
                ruins.SetDayPhaseForVerification(phase);
                FrameTimingManager.CaptureFrameTimings();
                yield return null;
                float unscaled = Time.unscaledDeltaTime * 1000f;
                // Zero, NaN and infinite deltas are dropped so they cannot skew the mean or P95.
                if (unscaled > 0f && !float.IsNaN(unscaled) && !float.IsInfinity(unscaled)) frameTimes.Add(unscaled);
                if (FrameTimingManager.GetLatestTimings(1, timing) > 0 && timing[0].frameStartTimestamp != lastGpuFrame)
                {
                    lastGpuFrame = timing[0].frameStartTimestamp;
                    double gpu = timing[0].gpuFrameTime;
                    if (gpu > 0 && !double.IsNaN(gpu) && !double.IsInfinity(gpu)) gpuTimes.Add((float)gpu);
                }
            }

            // Quality 2 is named "high" and any other value "balanced", e.g. quality 1 with
            // "night" gives "balanced-night".
            string name = (quality == 2 ? "high" : "balanced") + "-" + light;
            string framesFolder = Path.Combine(folder, name + "-frames");
            Directory.CreateDirectory(framesFolder);
            var sample = new Sequence
            {
                name = name, directory = framesFolder, quality = quality, phase = phase,
                timingSamples = frameTimes.Count, gpuSamples = gpuTimes.Count,
                frameMeanMs = frameTimes.Count > 0 ? frameTimes.Average() : 0f,
                frameP95Ms = P95(frameTimes),
                gpuMeanMs = gpuTimes.Count > 0 ? gpuTimes.Average() : 0f,
                gpuP95Ms = P95(gpuTimes),
                startTravel = ruins.Travel,
                startCloudTime = Shader.GetGlobalFloat("_SkyRuinsTime"),
                minimumPhase = phase, maximumPhase = phase
            };
            // Adding the record and flushing before capture means the timing results survive even
            // if the capture later throws.
            metrics.sequences.Add(sample);
            Flush();
            // Transform count snapshot, compared after capture to set geometryStable.
            int objects = ruins.GetComponentsInChildren<Transform>(true).Length;

            // Capture runs capped at 30 fps, unlike the uncapped timing window above.
            Application.targetFrameRate = RequestedFps;
            float start = Time.realtimeSinceStartup;
            float[] previous = null;
            float sumDifference = 0f;
            for (int frame = 0; frame < Frames; frame++)
            {
                ruins.SetDayPhaseForVerification(phase);
                // Waiting for end of frame ensures the screenshot contains the fully rendered
                // frame.
                yield return new WaitForEndOfFrame();
                var image = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                    // The exception propagates to Start's enumerator loop, which records it as a
                    // failed check; the finally block still destroys the texture.
                    if (image.width != Width || image.height != Height) throw new InvalidOperationException("Native cloud sequence resolution changed.");
                    float[] region = CloudRegion(image);
                    // The first frame has no predecessor; later frames add the mean absolute
                    // luminance change over all 128 points.
                    if (previous != null)
                    {
                        float difference = 0f;
                        for (int i = 0; i < region.Length; i++) difference += Mathf.Abs(region[i] - previous[i]);
                        difference /= region.Length;
                        sumDifference += difference;
                        sample.maximumCloudRegionFrameDifference = Mathf.Max(sample.maximumCloudRegionFrameDifference, difference);
                    }
                    previous = region;
                    // D4 padding names files frame-0000 to frame-0119 so they sort in capture
                    // order.
                    File.WriteAllBytes(Path.Combine(framesFolder, "frame-" + frame.ToString("D4") + ".png"), image.EncodeToPNG());
                    // The first frame is also saved at the top level as a preview image for the
                    // sequence.
                    if (frame == 0) File.WriteAllBytes(Path.Combine(folder, "cloud-" + name + ".png"), image.EncodeToPNG());
                    sample.frames++;
                    sample.minimumPhase = Mathf.Min(sample.minimumPhase, ruins.DayPhase);
                    sample.maximumPhase = Mathf.Max(sample.maximumPhase, ruins.DayPhase);
                }
                finally { UnityEngine.Object.Destroy(image); }
                // Resumes in the next frame's update, so the phase is re-applied there before the
                // next end-of-frame capture.
                yield return null;
            }
            sample.captureWallSeconds = Time.realtimeSinceStartup - start;
            // This interval includes PNG encoding and disk writes, so it can exceed the requested
            // 33.3 ms.
            sample.captureMeanIntervalMs = sample.captureWallSeconds * 1000f / sample.frames;
            // Divides by the 119 frame-to-frame differences, not by 120 frames.
            sample.meanCloudRegionFrameDifference = sumDifference / (Frames - 1);
            sample.endTravel = ruins.Travel;
            sample.endCloudTime = Shader.GetGlobalFloat("_SkyRuinsTime");
            // Phase counts as fixed only if its observed range over all captures is below 0.0001.
            sample.phaseFixed = sample.maximumPhase - sample.minimumPhase < 0.0001f;
            sample.geometryStable = ruins.GetComponentsInChildren<Transform>(true).Length == objects;
            Check(sample.frames == Frames && sample.phaseFixed, name + " saves 120 consecutive native frames with fixed celestial phase");
            // Travel and the shader's cloud time must both advance, showing the scene kept
            // animating while the phase was held.
            Check(sample.geometryStable && sample.endTravel > sample.startTravel && sample.endCloudTime > sample.startCloudTime, name + " retains the real architecture pool while production travel/weather progress");
            Check(sample.timingSamples >= 10 && sample.frameMeanMs > 0f, name + " records warmed uncapped frame samples without screenshot/readback work");
            // INFO lines bypass Check, so a missing GPU sample never fails the run; it is written
            // by the Flush below.
            checks.Add("INFO " + name + " GPU samples=" + sample.gpuSamples + (sample.gpuSamples == 0 ? "; platform GPU timing unavailable, not treated as zero GPU cost" : ""));
            // Clearing canvases afterwards keeps Start from re-enabling them a second time;
            // destroyed canvases are skipped.
            foreach (var canvas in canvases) if (canvas) canvas.enabled = true;
            canvases = null;
            Flush();
        }

        private IEnumerator Run()
        {
            float deadline = Time.realtimeSinceStartup + 180f;
            // Waits up to 180 real seconds for the app instance to exist, finish loading and have
            // an analysed clip selected.
            while ((app = HopSlashApp.Instance) == null || app.Busy || app.SelectionLoading || app.LibraryPreloading || app.Selected?.clip == null || app.Selected.analysis == null)
            {
                if (Time.realtimeSinceStartup > deadline) { Check(false, "bundled demo startup within 180 seconds"); yield break; }
                yield return null;
            }

            // The JSON snapshot serves both for restoration and for the equality check at the end
            // of Start.
            originalSettings = JsonUtility.ToJson(app.Settings);
            previousTargetRate = Application.targetFrameRate;
            previousVSync = QualitySettings.vSyncCount;
            previousWidth = Screen.width;
            previousHeight = Screen.height;
            previousMode = Screen.fullScreenMode;
            app.Settings.stage = 2;
            app.Settings.fullscreen = false;
            app.Settings.vSync = false;
            app.Settings.fps = -1;
            app.Settings.reducedMotion = false;
            app.Settings.muteWhenUnfocused = false;
            app.Settings.backgroundDim = .20f;
            app.Settings.fov = 75f;
            app.ApplySettings(false);
            app.GoHome();
            // The 0.7 s real-time wait gives the resize and the return home time to take effect
            // before the stage is checked.
            Screen.SetResolution(Width, Height, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.7f);
            ruins = app.Stage.GetComponentInChildren<SkyRuinsStage>(true);
            Check(ruins && ruins.gameObject.activeInHierarchy && ruins.ModelsReady && Screen.width == Width && Screen.height == Height,
                "real SKY RUINS camera, authored architecture and native 960x540 surface are ready");
            // A resolution mismatch fails the check above but does not stop here; the capture's
            // own size check then throws.
            if (!ruins || !ruins.ModelsReady) yield break;

            // Runs high quality first, then balanced, each at phases 0.42, 0.53 and 0.75.
            foreach (int quality in new[] { 2, 1 })
            {
                // Yielding the enumerator lets Start push it and run it inline, with its
                // exceptions caught.
                yield return SequenceRun(quality, "reference-day", .42f);
                yield return SequenceRun(quality, "sunset", .53f);
                yield return SequenceRun(quality, "night", .75f);
            }
        }

        private IEnumerator Start()
        {
            folder = Path.Combine(GameStorage.Root, "Verification");
            Directory.CreateDirectory(folder);
            report = Path.Combine(folder, "cloud-motion-checks.txt");
            // The prior VerificationRunner.Active value is restored at the end.
            wasActive = VerificationRunner.Active;
            VerificationRunner.Active = true;
            Application.logMessageReceived += Log;
            // This stack-based loop runs nested enumerators itself: a yielded IEnumerator is
            // pushed and stepped directly, while any other yield value is handed to Unity.
            var routines = new Stack<IEnumerator>();
            routines.Push(Run());
            while (routines.Count > 0)
            {
                bool hasItem;
                object item;
                // An exception from any nesting level is caught here, recorded as a failure, and
                // ends the loop.
                try { hasItem = routines.Peek().MoveNext(); item = hasItem ? routines.Peek().Current : null; }
                catch (Exception e) { Check(false, "verification exception: " + e.GetBaseException().Message); break; }
                // A finished enumerator is popped and disposed, and its parent resumes on the next
                // pass.
                if (!hasItem) { (routines.Pop() as IDisposable)?.Dispose(); continue; }
                if (item is IEnumerator next) routines.Push(next); else yield return item;
            }
            while (routines.Count > 0) (routines.Pop() as IDisposable)?.Dispose();
            // Re-enables the UI if a sequence aborted before it could restore the canvases itself.
            if (canvases != null) foreach (var canvas in canvases) if (canvas) canvas.enabled = true;
            // Restoration is skipped when Run never reached the settings snapshot.
            if (app && originalSettings != null)
            {
                app.Settings = JsonUtility.FromJson<GameSettings>(originalSettings);
                app.ApplySettings(false);
                Application.targetFrameRate = previousTargetRate;
                QualitySettings.vSyncCount = previousVSync;
                Screen.SetResolution(previousWidth, previousHeight, previousMode);
                Check(JsonUtility.ToJson(app.Settings) == originalSettings, "isolated settings restored without persisting verification changes");
            }
            checks.Add("SCOPE Actual foreground note/cloud depth is covered by the separate --verify-sky-ruins run on the same final binary. These bounded scenery sequences isolate continuity and cannot replace that regression.");
            Check(!failed, "isolated cloud motion capture complete");
            Application.logMessageReceived -= Log;
            VerificationRunner.Active = wasActive;
            // In player builds, exit code 1 signals failure and 0 success.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
