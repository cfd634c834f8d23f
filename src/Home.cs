/*
 * Runs three pieces of home-screen UI and testing code. A mesh effect bends caption glyphs onto a
 * curve measured in a reference rect. A graphic draws a closed outline icon from line quads and
 * round joints. A harness starts only with isolated storage and a command-line flag. Its Start
 * drives Run through a hand-made stack of nested enumerators: Run waits for the app, snapshots
 * settings, screen and focus state, checks frame-pacing policy, then measures two stages under
 * three pacing policies and captures a screenshot after each stage. Restore then puts the snapshot
 * back, and every Check rewrites the result files at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>
    /// Treats each run of four vertices as one glyph quad. It rotates each quad about its own
    /// center to match the curve's slope and moves that center onto a baseline below the curve,
    /// working in the home rect's space.
    /// </summary>
    public sealed class HomeCurvedCaption : BaseMeshEffect
    {
        /// <summary>
        /// Reference rect for the curve; while it is null or destroyed the mesh is left as
        /// generated.
        /// </summary>
        public RectTransform home;
        /// <summary>
        /// Fraction of home's height added below the curve top; with height 1000 the default puts
        /// the baseline 70 units lower.
        /// </summary>
        public float belowRibbon = 0.07f;

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || !home || vh.currentVertCount == 0) return;
            RectTransform text = (RectTransform)transform;
            UIVertex vertex = UIVertex.simpleVert;
            // Paired matrices let the curve math run in home's local space, then convert the
            // result back into the text's own local space.
            Matrix4x4 toHome = home.worldToLocalMatrix * text.localToWorldMatrix;
            Matrix4x4 toText = text.worldToLocalMatrix * home.localToWorldMatrix;
            float width = home.rect.width, height = home.rect.height;
            // The v + 3 bound only visits complete quads; with 6 vertices only the first four move
            // and the trailing two stay put.
            for (int v = 0; v + 3 < vh.currentVertCount; v += 4)
            {
                // Center is the plain average of the quad's four corners in home space, so every
                // corner is rotated around the same point.
                Vector3 center = Vector3.zero;
                for (int i = 0; i < 4; i++)
                {
                    vh.PopulateUIVertex(ref vertex, v + i);
                    center += toHome.MultiplyPoint3x4(vertex.position) * .25f;
                }
                // Normalized horizontal position across home; with xMin -500, width 1000 and
                // center.x 0, u is 0.5. Max(1, width) keeps a collapsed rect from dividing by
                // zero.
                float u = (center.x - home.rect.xMin) / Mathf.Max(1f, width);
                // Scales ScreenCurveSlope by height against width to get an angle in rect units.
                // With slope 0.1, height 500 and width 1000, Atan2(-50, 1000) is about -2.9
                // degrees.
                float angle = Mathf.Atan2(-MenuRainbowWave.ScreenCurveSlope(u) * height, width);
                float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                // The curve top counts downward from yMax in fractions of height; with yMax 500,
                // top 0.2, belowRibbon 0.07 and height 1000 the baseline is 500 - 270 = 230.
                float baseline = home.rect.yMax - (MenuRainbowWave.ScreenCurveTop(u) + belowRibbon) * height;
                for (int i = 0; i < 4; i++)
                {
                    vh.PopulateUIVertex(ref vertex, v + i);
                    // Offset from the quad center, so rotation keeps the glyph's shape and size.
                    Vector3 p = toHome.MultiplyPoint3x4(vertex.position) - center;
                    // X keeps the glyph's horizontal center, y moves to the baseline, and z keeps
                    // its depth offset; only the x/y offset is rotated.
                    Vector3 curved = new Vector3(center.x + p.x * cos - p.y * sin, baseline + p.x * sin + p.y * cos, center.z + p.z);
                    vertex.position = toText.MultiplyPoint3x4(curved);
                    vh.SetUIVertex(vertex, v + i);
                }
            }
        }
    }

    /// <summary>
    /// Builds its whole mesh in code, so the geometry depends only on the rect size and color.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HomeIcon : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            // Half stroke width is 4.3% of the smaller side; a 100 by 200 rect gives 4.3 units.
            float radius = Mathf.Min(r.width, r.height) * .043f;
            // Maps normalized 0..1 coordinates onto the rect, with (0,0) at its bottom-left
            // corner.
            Vector2 Point(Vector2 p) { return r.min + Vector2.Scale(p, r.size); }
            // A fan of 16 triangles around a center vertex; the 17 rim vertices include angle 0
            // and 2π at the same spot, closing the disc. The discs fill the gaps where line quads
            // meet at corners.
            void Joint(Vector2 p)
            {
                int center = vh.currentVertCount;
                vh.AddVert(p, color, Vector2.zero);
                for (int i = 0; i <= 16; i++)
                {
                    float angle = i * Mathf.PI / 8f;
                    vh.AddVert(p + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, color, Vector2.zero);
                    // Triangle i joins the rim vertex of step i-1 (center + i) to that of step i
                    // (center + i + 1).
                    if (i > 0) vh.AddTriangle(center, center + i, center + i + 1);
                }
            }
            // Takes normalized points and converts them itself; if both points map to the same
            // spot the normal is zero and the quad collapses.
            void Line(Vector2 a, Vector2 b)
            {
                a = Point(a); b = Point(b);
                // Perpendicular to the segment, scaled to the half width, so the quad is 2 *
                // radius thick.
                Vector2 normal = new Vector2(-(b - a).y, (b - a).x).normalized * radius;
                int q = vh.currentVertCount;
                vh.AddVert(a - normal, color, Vector2.zero); vh.AddVert(a + normal, color, Vector2.zero);
                vh.AddVert(b + normal, color, Vector2.zero); vh.AddVert(b - normal, color, Vector2.zero);
                vh.AddTriangle(q, q + 1, q + 2); vh.AddTriangle(q, q + 2, q + 3);
            }
            // Eleven normalized corners: a roof peak at (.5, .9), eaves at .48, walls down to .12
            // and a notch from .4 to .6 rising to .37.
            Vector2[] outline =
            {
                new Vector2(.07f, .48f), new Vector2(.5f, .9f), new Vector2(.93f, .48f),
                new Vector2(.81f, .48f), new Vector2(.81f, .12f), new Vector2(.6f, .12f),
                new Vector2(.6f, .37f), new Vector2(.4f, .37f), new Vector2(.4f, .12f),
                new Vector2(.19f, .12f), new Vector2(.19f, .48f)
            };
            for (int i = 0; i < outline.Length; i++)
            {
                // The modulo links the last corner back to the first to close the outline. Joint
                // gets an already mapped point, while Line takes normalized ones.
                Line(outline[i], outline[(i + 1) % outline.Length]);
                Joint(Point(outline[i]));
            }
        }
    }

    public sealed class HomeLoadVerification : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-home-load")) return;
            // Keeps the earlier VerificationRunner.Active value so Start can restore it when the
            // run ends.
            new GameObject("Explicit isolated home frame pacing and load verification").AddComponent<HomeLoadVerification>().previousVerification = VerificationRunner.Active;
            VerificationRunner.Active = true;
        }

        /// <summary>
        /// Defaults describe the empty case, so a window with no valid samples still serializes
        /// readable text.
        /// </summary>
        [Serializable]
        sealed class Timing { public bool available; public int samples; public string meanMs = "unavailable"; public string p95Ms = "unavailable"; public string status = "No valid native frame timings"; }
        [Serializable]
        sealed class Window
        {
            public string stage, policy, cpuStatus = "unavailable", processCpuSeconds = "unavailable", machineCapacityPercent = "unavailable", singleCoreEquivalentPercent = "unavailable";
            public int width, height, quality, targetFps, vSyncCount, observedFrames;
            public double wallSeconds, observedFps;
            public bool appControllerFrozen, canvasActive, focused, sceneStable;
            public Timing cpuFrame = new Timing(), gpuFrame = new Timing();
        }
        [Serializable]
        sealed class Report
        {
            public string utc, unityVersion, cpu, gpu, graphicsApi, processCpuExplanation;
            public int logicalProcessors, width, height;
            public bool isolated, savedPreferencesUnchanged, settingsRestored;
            public string scope = "Native 1920x1080 HIGH home screen with the real home UI and UI controllers active. The app controller is disabled to keep the camera and scenery fixed; Stage.Tick with zero delta and MenuRhythm.Tick run once per observed frame. Focus labels simulate the game's focus callback and pacing policy; they do not activate other desktop windows. Windows are warmed for 1.2 seconds then measured for at least 3 seconds. No notes, screenshots, or readbacks occur during timing. CPU is the entire HopSlash process across all threads, normalized by logical processor count; it is not CPU main-thread time. FrameTiming values are optional and unavailable values stay textual. This does not reproduce or measure browser livestream playback, gameplay FPS, or the earlier UI-disabled frozen-scenery benchmark.";
            public List<Window> windows = new List<Window>();
        }
        const int Width = 1920, Height = 1080;
        const double WarmSeconds = 1.2, MeasureSeconds = 3;
        /// <summary>
        /// Reflection flags for the non-public HopSlashApp members that Run looks up.
        /// </summary>
        static readonly BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        HopSlashApp app;
        MethodInfo refresh;
        FieldInfo audioFocused;
        readonly List<string> checks = new List<string>();
        readonly Report metrics = new Report();
        /// <summary>
        /// One-element buffer reused each frame for the latest native frame timing.
        /// </summary>
        readonly FrameTiming[] nativeTiming = new FrameTiming[1];
        string directory, checksPath, originalSettings, originalSavedSettings;
        /// <summary>
        /// haveSnapshot turns true only after every original value is captured, so Restore never
        /// applies a partial snapshot.
        /// </summary>
        bool failed, previousVerification, originalEnabled, originalFocused, haveSnapshot;
        int originalWidth, originalHeight, originalTarget, originalVsync;
        FullScreenMode originalMode;
        Canvas[] canvases;
        bool[] originalCanvasEnabled;

        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        static bool Positive(double value) { return Finite(value) && value > 0; }
        /// <summary>
        /// Invariant culture, at most four decimals: 12.345678 becomes "12.3457".
        /// </summary>
        static string Format(double value) { return value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Mean uses the unsorted list; p95 uses nearest rank on a sorted copy. With 20 samples the
        /// index is ceil(19) - 1 = 18, and with 1 sample it is 0.
        /// </summary>
        static Timing Summarize(List<double> values)
        {
            Timing result = new Timing { available = values.Count > 0, samples = values.Count };
            if (values.Count == 0) return result;
            List<double> sorted = new List<double>(values); sorted.Sort();
            result.meanMs = Format(values.Average());
            result.p95Ms = Format(sorted[Math.Min(sorted.Count - 1, (int)Math.Ceiling(sorted.Count * .95) - 1)]);
            result.status = "Valid unique native FrameTiming samples";
            return result;
        }
        /// <summary>
        /// Rewrites both files whole each time, and writes nothing before Start has set checksPath.
        /// </summary>
        void Flush()
        {
            if (checksPath == null) return;
            File.WriteAllLines(checksPath, checks);
            File.WriteAllText(System.IO.Path.Combine(directory, "home-load-metrics.json"), JsonUtility.ToJson(metrics, true));
        }
        /// <summary>
        /// A failure stays set for the rest of the run, and each result is flushed at once so
        /// partial output survives a later exception.
        /// </summary>
        void Check(bool ok, string message) { failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + message); Flush(); }
        /// <summary>
        /// Errors, asserts and exceptions logged anywhere during the run count as failed checks;
        /// warnings and plain logs are ignored.
        /// </summary>
        void Log(string message, string stack, LogType type) { if (type == LogType.Error || type == LogType.Assert || type == LogType.Exception) Check(false, "runtime: " + message); }
        void ForcePolicy() { refresh.Invoke(app, new object[] { true }); }
        /// <summary>
        /// Delivers the focus callback by message, then reapplies pacing so the checks see the
        /// result at once.
        /// </summary>
        void Focus(bool focused) { app.SendMessage("OnApplicationFocus", focused); ForcePolicy(); }
        bool VisibleCanvas
        {
            get
            {
                return canvases != null && canvases.Any((Canvas c) => c && c.enabled && c.gameObject.activeInHierarchy);
            }
        }
        /// <summary>
        /// With the app controller disabled, this is the only per-frame driver: the stage ticks
        /// with zero delta and the menu rhythm ticks once.
        /// </summary>
        void TickFrozenScene()
        {
            app.Stage.Tick(0, 0, app.Selected.analysis, false);
            MenuRhythm.Tick(app);
        }

        /// <summary>
        /// Runs while app.enabled is false. The saved string is read before fps and vSync are
        /// changed in memory, and beforeSettings is taken after, so the later comparisons test that
        /// pacing itself writes nothing.
        /// </summary>
        void PolicyChecks()
        {
            string beforeSaved = GamePrefs.GetString("HopSlash.Settings.v2", ""); app.Settings.fps = -1; app.Settings.vSync = true;
            string beforeSettings = JsonUtility.ToJson(app.Settings);
            app.GoHome(); Focus(true);
            Check(Application.targetFrameRate == 60 && QualitySettings.vSyncCount == 0, "focused Home caps unlimited preference at 60 and disables vSync so the cap applies");
            app.GoLibrary(); ForcePolicy();
            Check(Application.targetFrameRate == 60 && QualitySettings.vSyncCount == 0, "focused Library shares the same 60 FPS menu policy");
            // Each of these screens is expected to follow the same 60 FPS menu cap as Home.
            foreach (var screen in new[] { GameScreen.Create, GameScreen.Loading, GameScreen.Paused, GameScreen.Results, GameScreen.Multiplayer })
            {
                app.ScreenState = screen; ForcePolicy();
                Check(Application.targetFrameRate == 60 && QualitySettings.vSyncCount == 0, screen + " follows the menu frame cap without changing the gameplay preference");
            }
            app.GoHome(); Focus(false);
            Check(Application.targetFrameRate == 30 && QualitySettings.vSyncCount == 0, "OnApplicationFocus(false) selects 30 FPS background pacing");
            Focus(true);
            Check(Application.targetFrameRate == 60 && QualitySettings.vSyncCount == 0, "regaining focus restores Home to 60 FPS");
            Check(JsonUtility.ToJson(app.Settings) == beforeSettings && GamePrefs.GetString("HopSlash.Settings.v2", "") == beforeSaved, "automatic menu and focus pacing does not alter settings or saved preferences");

            // On the Playing screen the expected targets come straight from Settings.fps and
            // Settings.vSync.
            app.ScreenState = GameScreen.Playing; app.Settings.fps = 144; app.Settings.vSync = true; ForcePolicy();
            Check(Application.targetFrameRate == 144 && QualitySettings.vSyncCount == 1, "Playing preserves the selected 144 FPS request and enabled vSync");
            app.Settings.vSync = false; ForcePolicy();
            Check(Application.targetFrameRate == 144 && QualitySettings.vSyncCount == 0, "Playing preserves a 144 FPS request when vSync is disabled");
            app.Settings.fps = -1; ForcePolicy();
            Check(Application.targetFrameRate == -1 && QualitySettings.vSyncCount == 0, "Playing preserves Unlimited exactly rather than applying the menu cap");
            Focus(false);
            // Still expects the Playing screen after focus loss, as well as 30 FPS pacing.
            Check(app.ScreenState == GameScreen.Playing && Application.targetFrameRate == 30 && QualitySettings.vSyncCount == 0, "explicit QA focus loss applies background pacing while the QA guard prevents a synthetic gameplay pause");
            // Focus returns by writing the private field directly before reapplying, and the check
            // then expects the earlier Unlimited value.
            audioFocused.SetValue(app, true); ForcePolicy();
            Check(Application.targetFrameRate == -1 && QualitySettings.vSyncCount == 0, "regaining gameplay focus restores the previous Unlimited preference");
            Check(GamePrefs.GetString("HopSlash.Settings.v2", "") == beforeSaved, "gameplay pacing checks leave the isolated saved preference unchanged");
            // Calls the policy evaluation directly rather than through the app, expecting a
            // requested 45 to stay 45 with vSync off.
            FramePacingPolicy menuCapped = FramePacingPolicy.Evaluate(true, false, 45, true);
            Check(menuCapped.fps == 45 && menuCapped.vSyncCount == 0, "menu policy never raises a positive requested limit below 60");
            app.GoHome();
        }

        /// <summary>
        /// Sets focus from the policy name and forces uncapped pacing by hand. It warms for 1.2 s,
        /// then records frames until at least 3 s of real time have passed.
        /// </summary>
        IEnumerator Measure(string stage, string policy, SkyRuinsStage ruins)
        {
            bool focused = policy != "background30";
            Focus(focused);
            if (policy == "uncapped") { QualitySettings.vSyncCount = 0; Application.targetFrameRate = -1; }
            // Target frame rate each policy must show: -1 for uncapped, 60 for menu60, 30 for
            // background30.
            int expected = policy == "uncapped" ? -1 : policy == "menu60" ? 60 : 30;
            Check(Application.targetFrameRate == expected && QualitySettings.vSyncCount == 0, stage + " " + policy + " uses the intended actual desktop pacing");
            // Scene values taken before the windows so sceneStable can show the frozen scene did
            // not move.
            float travel = ruins ? ruins.Travel : 0, phase = ruins ? ruins.DayPhase : 0;
            double warmUntil = Time.realtimeSinceStartupAsDouble + WarmSeconds;
            while (Time.realtimeSinceStartupAsDouble < warmUntil) { TickFrozenScene(); FrameTimingManager.CaptureFrameTimings(); yield return null; }

            List<double> cpuFrames = new List<double>(2048), gpuFrames = new List<double>(2048);
            System.Diagnostics.Process process = null; double cpuStart = 0; string cpuError = null;
            // A failure to read process CPU time is kept as text and reported in cpuStatus instead
            // of ending the run.
            try { process = System.Diagnostics.Process.GetCurrentProcess(); cpuStart = process.TotalProcessorTime.TotalSeconds; }
            catch (Exception e) { cpuError = e.GetBaseException().Message; }
            int frames = 0; double start = Time.realtimeSinceStartupAsDouble, lastFrameStamp = -1;
            while (Time.realtimeSinceStartupAsDouble - start < MeasureSeconds)
            {
                TickFrozenScene();
                FrameTimingManager.CaptureFrameTimings();
                yield return null;
                frames++;
                // Uses the frame start timestamp to skip a native sample already taken; only
                // positive finite CPU and GPU times are kept. frames counts every yield either
                // way.
                if (FrameTimingManager.GetLatestTimings(1, nativeTiming) > 0 && nativeTiming[0].frameStartTimestamp != lastFrameStamp)
                {
                    lastFrameStamp = nativeTiming[0].frameStartTimestamp;
                    if (Positive(nativeTiming[0].cpuFrameTime)) cpuFrames.Add(nativeTiming[0].cpuFrameTime);
                    if (Positive(nativeTiming[0].gpuFrameTime)) gpuFrames.Add(nativeTiming[0].gpuFrameTime);
                }
            }
            double wall = Time.realtimeSinceStartupAsDouble - start;
            double cpuSeconds = double.NaN;
            try { if (process != null) cpuSeconds = process.TotalProcessorTime.TotalSeconds - cpuStart; }
            catch (Exception e) { cpuError = e.GetBaseException().Message; }
            finally { process?.Dispose(); }
            // observedFps is frames over wall time: 180 frames in 3.0 s gives 60. With no ruins,
            // as on stage 1, sceneStable is true.
            Window w = new Window { stage = stage, policy = policy, width = Screen.width, height = Screen.height, quality = app.Settings.quality, targetFps = Application.targetFrameRate, vSyncCount = QualitySettings.vSyncCount, observedFrames = frames, wallSeconds = wall, observedFps = Positive(wall) ? frames / wall : 0, appControllerFrozen = !app.enabled, canvasActive = VisibleCanvas, focused = (bool)audioFocused.GetValue(app), sceneStable = !ruins || (Math.Abs(ruins.Travel - travel) < .00001 && Math.Abs(ruins.DayPhase - phase) < .00001), cpuFrame = Summarize(cpuFrames), gpuFrame = Summarize(gpuFrames) };
            // With 1.5 CPU seconds over 3 wall seconds on 8 logical processors, single-core
            // equivalent is 50 and machine capacity 6.25.
            if (Finite(cpuSeconds) && cpuSeconds >= 0 && Positive(wall) && metrics.logicalProcessors > 0)
            {
                w.cpuStatus = "Available: process CPU time / elapsed wall time; total across all process threads";
                w.processCpuSeconds = Format(cpuSeconds); w.singleCoreEquivalentPercent = Format(cpuSeconds / wall * 100);
                w.machineCapacityPercent = Format(cpuSeconds / wall / metrics.logicalProcessors * 100);
            }
            else w.cpuStatus = "unavailable: " + (cpuError ?? "no finite process CPU sample");
            metrics.windows.Add(w); Flush();

            // Quality 2 and the size are the values Run applies before measuring.
            Check(w.width == Width && w.height == Height && w.quality == 2, stage + " " + policy + " measures native 1920x1080 HIGH");
            Check(w.appControllerFrozen && w.canvasActive && w.sceneStable, stage + " " + policy + " retains the actual visible Home UI with a fixed production scene");
            Check(Positive(w.wallSeconds) && Finite(w.observedFps) && w.observedFrames >= 10, stage + " " + policy + " records a finite observed frame window");
            Check(w.cpuStatus.StartsWith("Available", StringComparison.Ordinal), stage + " " + policy + " records native whole-process CPU usage without substituting main-thread timing");
            // Upper bound only: menu60 fails above 75 FPS and background30 above 45; uncapped has
            // no ceiling.
            if (policy != "uncapped") Check(w.observedFps <= expected + 15, stage + " " + policy + " stays below a tolerant cap ceiling; this is not a minimum-FPS guarantee");
            // An INFO line is written and flushed but leaves failed unchanged.
            if (!w.gpuFrame.available) { checks.Add("INFO " + stage + " " + policy + " GPU frame timing unavailable in this player; no zero-cost GPU claim"); Flush(); }
        }

        /// <summary>
        /// Waits for end of frame and runs after the timing windows. The texture is destroyed even
        /// if the check or file write throws.
        /// </summary>
        IEnumerator Capture(string name)
        {
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            try { Check(shot.width == Width && shot.height == Height, name + " preview captured natively outside the timing window"); File.WriteAllBytes(System.IO.Path.Combine(directory, name + ".png"), shot.EncodeToPNG()); }
            finally { Destroy(shot); }
        }

        /// <summary>
        /// Waits up to 180 s for the app to be idle with a selected clip and analysis. A timeout
        /// throws, and Start catches it as a failed check.
        /// </summary>
        IEnumerator Run()
        {
            double deadline = Time.realtimeSinceStartupAsDouble + 180;
            while ((app = HopSlashApp.Instance) == null || app.Busy || app.SelectionLoading || app.LibraryPreloading || app.Selected?.clip == null || app.Selected.analysis == null)
            { if (Time.realtimeSinceStartupAsDouble > deadline) throw new TimeoutException("Prepared demo did not become available within 180 seconds"); yield return null; }
            // Private members located by name; either missing stops the run with an exception
            // before any state changes.
            refresh = typeof(HopSlashApp).GetMethod("RefreshFramePacing", Hidden);
            audioFocused = typeof(HopSlashApp).GetField("audioFocused", Hidden);
            if (refresh == null || audioFocused == null) throw new MissingMemberException("Frame pacing integration or focus field unavailable");
            originalSettings = JsonUtility.ToJson(app.Settings); originalSavedSettings = GamePrefs.GetString("HopSlash.Settings.v2", "");
            originalEnabled = app.enabled; originalFocused = (bool)audioFocused.GetValue(app);
            originalWidth = Screen.width; originalHeight = Screen.height; originalMode = Screen.fullScreenMode; originalTarget = Application.targetFrameRate; originalVsync = QualitySettings.vSyncCount;
            // Records each canvas's enabled flag so Restore can reset it by index.
            canvases = app.UI.GetComponentsInChildren<Canvas>(true); originalCanvasEnabled = canvases.Select(c => c.enabled).ToArray(); haveSnapshot = true;
            // Stops the app controller's own updates so only TickFrozenScene advances the scene;
            // the measurements later check for this.
            app.enabled = false;

            Check(GameStorage.Isolated, "home load verification requires an isolated profile");
            Check(Application.runInBackground, "background processing remains enabled for audio and multiplayer networking");
            PolicyChecks();

            app.Settings.fullscreen = false; app.Settings.fps = -1; app.Settings.vSync = false; app.Settings.quality = 2;
            app.Settings.fov = 75; app.Settings.backgroundDim = .2f; app.Settings.reducedMotion = false; app.Settings.muteWhenUnfocused = false;
            app.ApplySettings(false);
            // The resolution change is not immediate, so a half second of real time passes before
            // the first stage.
            Screen.SetResolution(Width, Height, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.5f);
            foreach (int stage in new[] { 1, 2 })
            {
                app.Settings.stage = stage; app.ApplySettings(false); app.GoHome(); Focus(true);
                // Only stage 2 looks up its ruins component; stage 1 passes null through to
                // Measure.
                SkyRuinsStage ruins = stage == 2 ? app.Stage.GetComponentInChildren<SkyRuinsStage>(true) : null;
                if (stage == 2)
                {
                    // Waits up to 120 s for models and chunks. The check records the outcome, and
                    // the throw ends the run if geometry never appears.
                    deadline = Time.realtimeSinceStartupAsDouble + 120;
                    while ((!ruins || !ruins.ModelsReady || ruins.ChunkCount == 0) && Time.realtimeSinceStartupAsDouble < deadline) yield return null;
                    Check(ruins != null && ruins.ModelsReady && ruins.ChunkCount > 0, "Sky Ruins production tower and bridge geometry is ready before sampling");
                    if (ruins == null || !ruins.ModelsReady || ruins.ChunkCount == 0) throw new InvalidOperationException("Sky Ruins geometry unavailable");
                    // Fixes the day phase so the measured scene matches across policies.
                    ruins.SetDayPhaseForVerification(.42f);
                }
                string name = stage == 1 ? "OCEAN" : "SKY RUINS";
                // The yielded Measure enumerators are pushed onto Start's stack and run to
                // completion in order. background30 leaves focus off, hence the Focus(true) before
                // the capture.
                foreach (string policy in new[] { "uncapped", "menu60", "background30" }) yield return Measure(name, policy, ruins);
                Focus(true);
                yield return Capture(stage == 1 ? "ocean-home-load" : "sky-home-load");
            }
            metrics.savedPreferencesUnchanged = GamePrefs.GetString("HopSlash.Settings.v2", "") == originalSavedSettings;
            // Two stages times three policies gives exactly six windows.
            Check(metrics.windows.Count == 6 && metrics.windows.All(w => Positive(w.wallSeconds) && Finite(w.observedFps)), "six actual Home load windows cover Ocean and Sky Ruins at uncapped, menu60 and background30");
            Check(metrics.savedPreferencesUnchanged, "load observations do not write a user's FPS, stage, audio or other saved preferences");
        }

        /// <summary>
        /// Does nothing if the snapshot was never completed or the app is gone. Frame rate and
        /// vSync are set last so the originals override anything ApplySettings or the focus message
        /// changed.
        /// </summary>
        void Restore()
        {
            if (!haveSnapshot || !app) return;
            app.ScreenState = GameScreen.Home;
            JsonUtility.FromJsonOverwrite(originalSettings, app.Settings);
            app.ApplySettings(false); app.GoHome(); app.SendMessage("OnApplicationFocus", originalFocused);
            for (int i = 0; i < canvases.Length; i++) if (canvases[i]) canvases[i].enabled = originalCanvasEnabled[i];
            app.enabled = originalEnabled;
            Screen.SetResolution(originalWidth, originalHeight, originalMode); Application.targetFrameRate = originalTarget; QualitySettings.vSyncCount = originalVsync;
            // Compares serialized settings, so any changed field marks restoration as failed.
            metrics.settingsRestored = JsonUtility.ToJson(app.Settings) == originalSettings;
            Check(metrics.settingsRestored && GamePrefs.GetString("HopSlash.Settings.v2", "") == originalSavedSettings, "original in-memory settings and saved preference are restored after the bounded native observations");
        }

        IEnumerator Start()
        {
            directory = System.IO.Path.Combine(GameStorage.Root, "HomeLoad"); Directory.CreateDirectory(directory); checksPath = System.IO.Path.Combine(directory, "home-load-checks.txt");
            metrics.utc = DateTime.UtcNow.ToString("O"); metrics.isolated = GameStorage.Isolated; metrics.unityVersion = Application.unityVersion;
            metrics.cpu = SystemInfo.processorType; metrics.gpu = SystemInfo.graphicsDeviceName; metrics.graphicsApi = SystemInfo.graphicsDeviceType.ToString(); metrics.logicalProcessors = Environment.ProcessorCount;
            metrics.width = Width; metrics.height = Height;
            metrics.processCpuExplanation = "machineCapacityPercent = process CPU seconds / measurement wall seconds / logical processors * 100. singleCoreEquivalentPercent omits division by logical processors and can exceed 100. Neither measures GPU utilization or browser playback.";
            Application.logMessageReceived += Log;
            // C# cannot place yield return inside a try with a catch, so MoveNext is called by
            // hand. That way an exception in any nested routine becomes a failed check.
            Stack<IEnumerator> routines = new Stack<IEnumerator>(); routines.Push(Run());
            while (routines.Count > 0)
            {
                bool advanced; object current;
                try { advanced = routines.Peek().MoveNext(); current = advanced ? routines.Peek().Current : null; }
                catch (Exception e) { Check(false, "native home load exception: " + e.GetBaseException().Message); break; }
                if (!advanced) { (routines.Pop() as IDisposable)?.Dispose(); continue; }
                // A yielded enumerator runs nested before its parent resumes; other yields, such
                // as null, real-time waits and end-of-frame, pass through to Unity.
                if (current is IEnumerator child) routines.Push(child); else yield return current;
            }
            while (routines.Count > 0) (routines.Pop() as IDisposable)?.Dispose();
            // Restore runs whether Run finished or threw, and a failure inside it becomes a check.
            try { Restore(); } catch (Exception e) { Check(false, "restoration: " + e.GetBaseException().Message); }
            Application.logMessageReceived -= Log;
            VerificationRunner.Active = previousVerification;
            Check(!failed, "isolated home load verification complete");
            // A standalone player exits with code 1 on any failure and 0 otherwise; the editor
            // only removes the harness object.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            else Destroy(gameObject);
        }
    }
}
