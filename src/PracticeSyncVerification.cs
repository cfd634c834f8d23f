/*
 * Drives an end-to-end self-test of the running game. It covers practice A/B range handling, the
 * audio synchronization guide, and the results-screen shortcut to practice a range. It runs only
 * when an isolated storage root and the "--verify-practice-sync" argument are both present. It
 * first runs pure static checks of the range, time-axis, time-parsing and flash helpers. It then
 * waits for the live app, and uses reflection on private HopSlashApp and GameUI members, simulated
 * button presses and synthesized pointer and keyboard events to exercise real UI and audio. Each
 * result is appended to a report file, and the process exits with a status that reflects whether
 * any check failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace HopSlash
{
    /// <summary>
    /// Deterministic isolated verification of solo A/B looping and the audio synchronization guide.
    /// </summary>
    public sealed class PracticeSyncVerification : MonoBehaviour
    {
        /// <summary>
        /// Binding flags for the private instance fields, properties and methods of HopSlashApp and
        /// GameUI that the checks read, write or invoke through reflection.
        /// </summary>
        static readonly BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// The live application instance. It is assigned only after the readiness wait in Start
        /// succeeds, so every reflection helper below depends on that wait having run first.
        /// </summary>
        HopSlashApp app;
        /// <summary>
        /// Output folder for screenshots and the path of the text report inside it; both are set at
        /// the start of Start before any Check call writes the report.
        /// </summary>
        string directory, report;
        /// <summary>
        /// Ordered PASS/FAIL lines; the whole list is rewritten to the report on every check.
        /// </summary>
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// Sticky failure flag: once any check fails it stays true and decides the exit code in
        /// Finish.
        /// </summary>
        bool failed;
        /// <summary>
        /// Generated 24-second clip used by the practice fixture song, destroyed near the end of
        /// the run.
        /// </summary>
        AudioClip fixture;

        /// <summary>
        /// Runs before the first scene loads, so the verifier exists before the app starts
        /// preparing its library.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            // Both conditions are required; a normal launch or a non-isolated storage root leaves
            // the game untouched.
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-practice-sync")) return;
            VerificationRunner.Active = true;
            // The component lives on its own new GameObject; its Start coroutine then drives the
            // whole sequence.
            new GameObject("Explicit isolated training verification").AddComponent<PracticeSyncVerification>();
        }

        /// <summary>
        /// Records one result. It writes the full list each time so the report on disk is current
        /// even if the process stops partway through the sequence.
        /// </summary>
        void Check(bool ok, string text)
        {
            // Bitwise OR keeps the flag set once any check has failed; a later pass never clears
            // it.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + text);
            File.WriteAllLines(report, checks);
        }

        /// <summary>
        /// Hooked to Application.logMessageReceived in Start. Any error, exception or assert logged
        /// anywhere during the run becomes a failed check, while warnings and ordinary logs are
        /// ignored.
        /// </summary>
        void Log(string text, string stack, LogType type)
        {
            if (type is LogType.Error or LogType.Exception or LogType.Assert) Check(false, "runtime: " + text);
        }

        /// <summary>
        /// Reads a private instance field of the app by name. Read and Set require app to be
        /// assigned.
        /// </summary>
        object Read(string name) => typeof(HopSlashApp).GetField(name, Hidden).GetValue(app);
        void Set(string name, object value) => typeof(HopSlashApp).GetField(name, Hidden).SetValue(app, value);
        /// <summary>
        /// Moves playback to a given song time through the private Schedule method, passing 0 as
        /// its second argument. It then writes the same time into the private prevFrameSongTime
        /// field so that field matches the new position.
        /// </summary>
        void Seek(float time)
        {
            typeof(HopSlashApp).GetMethod("Schedule", Hidden).Invoke(app, new object[] { time, 0f });
            Set("prevFrameSongTime", time);
        }
        /// <summary>
        /// Live note objects currently spawned by the app, read from its private "active" list.
        /// </summary>
        List<HopSlashApp.LiveNote> Notes => (List<HopSlashApp.LiveNote>)Read("active");
        /// <summary>
        /// Returns null when no active button has this name. Press relies on that to report a
        /// missing button instead of throwing.
        /// </summary>
        Button Button(string name) => app.UI.GetComponentsInChildren<Button>()
            .FirstOrDefault(b => b.name == name && b.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Button, this uses First, so a missing active slider throws rather than returning
        /// null. Slider objects are looked up by their base name with " slider" appended.
        /// </summary>
        Slider Slider(string name) => app.UI.GetComponentsInChildren<Slider>()
            .First(s => s.name == name + " slider" && s.gameObject.activeInHierarchy);
        AudioSyncGuide Guide => app.UI.GetComponentInChildren<AudioSyncGuide>();
        /// <summary>
        /// Only active selectors match, so the same name can resolve to different graphs as popups
        /// open and close.
        /// </summary>
        PracticeRangeSelector RangeGraph(string name) => app.UI.GetComponentsInChildren<PracticeRangeSelector>()
            .First(s => s.name == name && s.gameObject.activeInHierarchy);
        /// <summary>
        /// Time input fields are named with an "Input " prefix before the label used here.
        /// </summary>
        InputField TimeField(string name) => app.UI.GetComponentsInChildren<InputField>()
            .First(s => s.name == "Input " + name && s.gameObject.activeInHierarchy);
        /// <summary>
        /// Builds a left-button pointer event at a normalized position along the graph.
        /// PracticeTimeAxis.Position turns the fraction into a local x, centred vertically, which
        /// is converted to world and then to screen space. The null camera corresponds to a
        /// screen-space overlay canvas.
        /// </summary>
        PointerEventData GraphPointer(PracticeRangeSelector graph, float normalized)
        {
            RectTransform rect = (RectTransform)graph.transform;
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null,
                rect.TransformPoint(new Vector3(PracticeTimeAxis.Position(rect.rect, normalized),
                    rect.rect.center.y, 0)));
            return new PointerEventData(EventSystem.current) { position = screen,
                button = PointerEventData.InputButton.Left };
        }
        /// <summary>
        /// A simulated click is pointer down followed directly by pointer up at the same spot, with
        /// no drag events between them.
        /// </summary>
        void GraphClick(PracticeRangeSelector graph, float normalized)
        {
            PointerEventData data = GraphPointer(graph, normalized);
            ExecuteEvents.Execute(graph.gameObject, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(graph.gameObject, data, ExecuteEvents.pointerUpHandler);
        }
        /// <summary>
        /// Invokes the button's onClick listeners directly, so the selection state or
        /// interactability of the button plays no part.
        /// </summary>
        void Press(string name)
        {
            Button b = Button(name);
            if (!b) { Check(false, "missing button: " + name); return; }
            b.onClick.Invoke();
        }

        /// <summary>
        /// Static helper checks that need no running scene. For example, Clamp with a 24-second
        /// song turns A = -4 and B = 40 into 0 and 24, and turns a reversed 23.8 to 10 into 23 to
        /// 24, keeping the one-second minimum.
        /// </summary>
        void PureChecks()
        {
            float start = -4f, end = 40f; PracticeRange.Clamp(24f, ref start, ref end);
            Check(start == 0f && end == 24f, "negative A and excessive B clamp to the song boundaries");
            start = 23.8f; end = 10f; PracticeRange.Clamp(24f, ref start, ref end);
            Check(start == 23f && end == 24f, "reversed or too-short range keeps at least one second");
            start = float.NaN; end = float.PositiveInfinity; PracticeRange.Clamp(24f, ref start, ref end);
            Check(start == 0f && end == 24f, "invalid range values produce a finite full-song range");
            // With a 0.4-second song the one-second minimum cannot fit, so the expected result is
            // the whole 0 to 0.4 range.
            start = 2f; end = 2f; PracticeRange.Clamp(0.4f, ref start, ref end);
            Check(start == 0f && Math.Abs(end - 0.4f) < 1E-3,
                "short durations have no inverted range");
            // Duration 0 stands for an unloaded song; both ends must collapse to 0.
            start = 5f; end = 10f; PracticeRange.Clamp(0f, ref start, ref end);
            Check(start == 0f && end == 0f, "unloaded song has an empty finite range");
            // TimeAt scales a normalized graph position by the duration: 0.25 × 24 = 6 and 0.75 ×
            // 24 = 18.
            Check(PracticeRangeSelector.TimeAt(0.25f, 24f) == 6f &&
                PracticeRangeSelector.TimeAt(0.75f, 24f) == 18f,
                "graph points map to the real song time axis");
            Check(PracticeRangeSelector.TimeAt(-1f, 24f) == 0f &&
                PracticeRangeSelector.TimeAt(2f, 24f) == 24f &&
                PracticeRangeSelector.TimeAt(float.NaN, 24f) == 0f,
                "graph coordinates clamp at both edges and reject invalid input");
            // A deliberately narrow, off-origin plot (xMin -17, width 102, so xMax 85) tests that
            // converting a time to a drawing position and back keeps precision for an 1800-second
            // song.
            Rect plot = new Rect(-17f, -10f, 102f, 30f);
            float markerDrawing = PracticeTimeAxis.Position(plot, 1440f, 1800f);
            float markerTime = PracticeRangeSelector.TimeAt(
                PracticeTimeAxis.NormalizedAt(plot, markerDrawing), 1800f);
            Check(Mathf.Abs(markerTime - 1440f) < 1E-3f,
                "a marker in a narrow graph for a thirty-minute song maps back to its exact selected time");
            // The end of the song is drawn at xMax - 2 = 83 rather than 85, yet a pointer at xMax
            // still normalizes to 1. Drawing and hit-testing therefore share one axis that
            // reserves room for the marker.
            Check(PracticeTimeAxis.Position(plot, 0f, 1800f) == plot.xMin &&
                PracticeTimeAxis.Position(plot, 1800f, 1800f) == plot.xMax - 2f &&
                PracticeTimeAxis.NormalizedAt(plot, plot.xMax) == 1f,
                "drawn endpoints and pointer bounds use the same reserved-marker time axis");
            // Normalize orders the two points and enforces the same one-second minimum: 0 and 0
            // become 0 to 1, and 24 and 24 become 23 to 24.
            start = 18f; end = 6f; PracticeRangeSelector.Normalize(24f, ref start, ref end);
            Check(start == 6f && end == 18f, "two points can be selected in either order");
            start = end = 0f; PracticeRangeSelector.Normalize(24f, ref start, ref end);
            Check(start == 0f && end == 1f, "two coincident points select the minimum one-second range");
            start = end = 24f; PracticeRangeSelector.Normalize(24f, ref start, ref end);
            Check(start == 23f && end == 24f, "a zero-width selection at the final edge remains playable");
            start = 0f; end = .1f; PracticeRangeSelector.Normalize(.4f, ref start, ref end);
            Check(start == 0f && Mathf.Abs(end - .4f) < 1E-3f,
                "short songs select their entire available duration");
            float parsed;
            // "1:23.4" is 1 × 60 + 23.4 = 83.4 seconds, the same value as the plain "83.4".
            Check(GameUI.TryPracticeTime("1:23.4", out parsed) && Mathf.Abs(parsed - 83.4f) < 1E-3f &&
                GameUI.TryPracticeTime("83.4", out parsed) && Mathf.Abs(parsed - 83.4f) < 1E-3f,
                "time inputs accept minutes with tenths or plain seconds");
            // Seconds of 70 in a minute form, NaN, negative and empty text must all be rejected.
            Check(!GameUI.TryPracticeTime("1:70", out parsed) && !GameUI.TryPracticeTime("NaN", out parsed) &&
                !GameUI.TryPracticeTime("-1", out parsed) && !GameUI.TryPracticeTime("", out parsed),
                "invalid time text cannot enter the practice draft");
            // The offset is in milliseconds and is added to the beat time: 10 + 125 / 1000 =
            // 10.125, and with -125 the result is 9.875.
            Check(Math.Abs(AudioSyncGuide.VisualBeatTime(10, 125) - 10.125) < 1E-6,
                "positive synchronization moves the visual arrival later than audio");
            Check(Math.Abs(AudioSyncGuide.VisualBeatTime(10, -125) - 9.875) < 1E-6,
                "negative synchronization moves the visual arrival earlier than audio");
            Check(AudioSyncGuide.FlashAt(10.125, 10, 125) == 1f &&
                (AudioSyncGuide.FlashAt(9.875, 10, -125)) == 1f,
                "guide flashes exactly on the corrected visual arrival");
            // With a zero offset and an origin of 10, a flash is 1 on whole-second beats (11) and
            // 0 at the half-second midpoint (10.5).
            Check(AudioSyncGuide.FlashAt(10.5, 10, 0) == 0f &&
                AudioSyncGuide.FlashAt(11, 10, 0) == 1f,
                "one-second beats have a quiet midpoint and repeat without clock drift");
            Check(AudioSyncGuide.FlashAt(double.NaN, 10, 0) == 0f &&
                AudioSyncGuide.FlashAt(10, 10, float.NaN) == 0f,
                "invalid flash clock cannot produce a visible NaN");
        }

        /// <summary>
        /// Waits for the end of the frame so the capture contains the fully rendered UI. It fails
        /// the check if the texture size differs from the expected resolution, which defaults to
        /// 1920x1080 and is set to the target size during the resize tests.
        /// </summary>
        IEnumerator Capture(string name, int width = 1920, int height = 1080)
        {
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            Check(shot.width == width && shot.height == height, name + " captured natively at " +
                width + "x" + height);
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), shot.EncodeToPNG());
            // The screenshot texture is destroyed once it has been encoded.
            Destroy(shot);
        }

        /// <summary>
        /// Polls once per frame until the condition holds or the deadline passes, then checks the
        /// condition again. Unscaled time keeps the timeout running even while the game's time
        /// scale is paused.
        /// </summary>
        IEnumerator WaitFor(Func<bool> condition, float seconds, string text)
        {
            double deadline = Time.unscaledTimeAsDouble + seconds;
            while (!condition() && Time.unscaledTimeAsDouble < deadline) yield return null;
            Check(condition(), text);
        }

        /// <summary>
        /// Main sequence. Each step depends on the UI state left by the one before, so reordering
        /// steps changes what the button and slider lookups find.
        /// </summary>
        IEnumerator Start()
        {
            directory = Path.Combine(GameStorage.Root, "PracticeSync");
            Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "practice-sync-checks.txt");
            // The log hook is attached before any live interaction, so runtime errors from the
            // whole session count as failures.
            Application.logMessageReceived += Log;
            PureChecks();
            // Allows up to 180 seconds for the app to finish loading, selecting and preloading,
            // with the selected song holding a clip.
            yield return WaitFor(() => HopSlashApp.Instance && !HopSlashApp.Instance.Busy &&
                !HopSlashApp.Instance.SelectionLoading && !HopSlashApp.Instance.LibraryPreloading &&
                HopSlashApp.Instance.Selected?.clip, 180f, "prepared real demo available");
            app = HopSlashApp.Instance;
            // Without a ready app the live checks cannot run, so the sequence finishes with the
            // failure already recorded.
            if (!app || !app.Selected?.clip) { Finish(); yield break; }
            // Fixes windowed mode, keeps audio running without focus, and sets fixed quality,
            // frame rate and volume values so captures and timing are repeatable.
            app.Settings.fullscreen = false; app.Settings.muteWhenUnfocused = false;
            app.Settings.stage = 1; app.Settings.quality = 1; app.Settings.fps = 120
                ; app.Settings.vSync = false; app.Settings.effects = .45f
                ; app.Settings.master = .30f; app.ApplySettings(false);
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.4f);
            app.GoHome();
            app.Settings.menuPlayback = true;
            app.Preview();
            yield return null;
            app.UI.OpenSettings();
            // Writes the private tab index 2 and rebuilds the settings page directly, which is the
            // page whose guide button is checked next.
            typeof(GameUI).GetField("settingTab", Hidden).SetValue(app.UI, 2);
            typeof(GameUI).GetMethod("RebuildSettings", Hidden).Invoke(app.UI, null);
            Check(Button("Button 音ズレ調整ガイド") != null,
                "Audio options expose the synchronization guide");
            // The menu music state is saved first so a later check can compare it after the guide
            // closes.
            bool musicWasPlaying = app.MenuMusic.isPlaying;
            int samplesBefore = app.MenuMusic.timeSamples;
            float originalOffset = app.Settings.offsetMs;
            Press("Button 音ズレ調整ガイド");
            yield return null;
            Check(Guide && app.AudioSyncGuideOpen && !app.MenuMusic.isPlaying,
                "opening guide pauses menu music without changing its preference");
            Check(EventSystem.current.currentSelectedGameObject ==
                Button("Button CANCEL").gameObject,
                "guide initially focuses an available cancel control");
            // 125 ms goes into the guide's draft only; the saved offsetMs must stay at its
            // original value.
            Slider("Sync guide offset").value = 125;
            yield return null;
            Check(Guide.OffsetMs == 125 && app.Settings.offsetMs == originalOffset,
                "offset slider previews a draft without writing the saved setting");
            // 125 - 1 + 10 = 134, showing the buttons work in single milliseconds.
            Press("Button −1");
            Press("Button +10");
            Check(Guide.OffsetMs == 134, "fine and coarse buttons adjust the draft in milliseconds");
            // Out-of-range assignments are clamped to ±250 rather than rejected.
            Guide.OffsetMs = 999f;
            Check(Guide.OffsetMs == 250, "guide draft is bounded at positive 250 milliseconds");
            Guide.OffsetMs = -999f;
            Check(Guide.OffsetMs == -250, "guide draft is bounded at negative 250 milliseconds");
            // The draft is reset to 125 before the navigation and audio checks.
            Slider("Sync guide offset").value = 125;
            Check(Guide.GetComponentsInChildren<Selectable>().All(s => s.navigation.mode == Navigation.Mode.Explicit &&
                s.navigation.selectOnDown && s.navigation.selectOnDown.transform.IsChildOf(Guide.transform)),
                "guide keyboard navigation stays inside the modal");
            // Scheduling has started once the last scheduled beat lies past the beat origin; this
            // is allowed up to 3 seconds.
            yield return WaitFor(() => Guide && Guide.LastScheduledBeat > Guide.BeatOrigin, 3f,
                "real audio sources schedule consecutive beats on the DSP clock");
            // Exactly two click voices are expected, each generated at the output sample rate and
            // shorter than 40 ms.
            AudioSource[] voices = Guide.GetComponents<AudioSource>();
            Check(voices.Length == 2 && voices.All(s => s.clip &&
                s.clip.frequency == AudioSettings.outputSampleRate && s.clip.length < .04f),
                "guide uses two short PCM click voices at the output sample rate");
            // Samples the output of both voices every frame for 2.3 seconds and keeps the largest
            // absolute sample. A peak above 0.001 shows the scheduled clicks actually produced
            // sound.
            float[] output = new float[512]; float maximum = 0;
            double until = Time.unscaledTimeAsDouble + 2.3;
            while (Time.unscaledTimeAsDouble < until)
            {
                foreach (AudioSource source in voices)
                {
                    source.GetOutputData(output, 0);
                    foreach (float sample in output) maximum = Mathf.Max(maximum, Mathf.Abs(sample));
                }
                yield return null;
            }
            Check(maximum > .001f, "scheduled guide tone produces actual nonzero audio-source output");
            yield return Capture("sync-guide");
            // The first press stops the running preview and the second press starts it again; a
            // restart must schedule its beat origin in the future on the DSP clock.
            Press("Sync guide preview");
            yield return null;
            Check(!Guide.PreviewPlaying && voices.All(s => !s.isPlaying),
                "stopping preview cancels every pending tone");
            Press("Sync guide preview");
            yield return null;
            Check(Guide.PreviewPlaying && Guide.BeatOrigin > AudioSettings.dspTime,
                "restarting preview creates a future scheduled beat");
            Press("Button CANCEL");
            yield return null;
            // Cancel must leave the saved offset exactly as it was before the guide opened.
            Check(!Guide && !app.AudioSyncGuideOpen && app.Settings.offsetMs == originalOffset,
                "cancel closes guide and retains original offset");
            // The sample position may only stay the same or move forward; it must never rewind.
            Check(app.MenuMusic.isPlaying == musicWasPlaying && app.MenuMusic.timeSamples >= samplesBefore,
                "closing guide restores the menu's previous playback state and position");
            Press("Button 音ズレ調整ガイド");
            yield return null;
            // -73 goes through Apply, and GameSettings.Load confirms the value was also persisted,
            // not only kept in memory.
            Slider("Sync guide offset").value = -73;
            Press("Button 適用");
            yield return null;
            Check(app.Settings.offsetMs == -73 && GameSettings.Load().offsetMs == -73,
                "apply commits the chosen offset through the existing persistent setting");
            // Pausing the menu music before opening the guide tests that closing does not start
            // music that was not playing.
            app.MenuMusic.Pause();
            Press("Button 音ズレ調整ガイド");
            yield return null;
            app.UI.ClosePopup();
            yield return null;
            Check(!Guide && !app.MenuMusic.isPlaying && !app.AudioSyncGuideOpen,
                "Escape close path preserves stopped menu music and releases guide state");
            app.UI.CloseSettings();

            // A 250 ms offset is set so the practice-speed judgement check below has a known value
            // to compare against.
            app.Settings.offsetMs = 250f;
            app.Settings.noFail = false; app.Settings.hardcore = true; app.Settings.autoPlay = false;
            app.ApplySettings(false);
            // 48000 × 24 mono samples at 48 kHz gives a 24-second clip, matching the analysis
            // duration. The 240 analysis frames at a 0.1-second step also cover 24 seconds.
            fixture = AudioClip.Create("Isolated practice timing fixture", 48000 * 24, 1, 48000, false);
            SongEntry song = new SongEntry
            {
                id = "practice-sync-fixture",
                title = "苦手区間のループ練習",
                artist = "Isolated native QA",
                clip = fixture,
                analysis = new SongAnalysis { duration = 24f, bpm = 120f,
                    energy = new float[240], intensity = new float[240], frameStep = .1f },
                chartWideJumps = true,
                chartBpm = 0,
                charts = new List<SlashNote>[8]
            };
            // Every difficulty gets the same chart, so the tests do not depend on which difficulty
            // is selected. Notes at 2.9 and 6 sit just outside a 3-to-6 range, 3 sits exactly on
            // A, and 23.95 falls in the final second.
            foreach (int difficulty in Enumerable.Range(0, 8)) song.charts[difficulty] = new List<SlashNote>
                {
                    new SlashNote { time=2.9f, x=-1, y=1, direction=2 },
                    new SlashNote { time=3, x=-1, y=1, direction=2 },
                    new SlashNote { time=4, x=1, y=-1, direction=2 },
                    new SlashNote { time=5, x=-1, y=-1, direction=2 },
                    new SlashNote { time=5.95f, x=1, y=1, direction=2 },
                    new SlashNote { time=6, x=-1, y=1, direction=2 },
                    new SlashNote { time=7, x=1, y=-1, direction=2 },
                    new SlashNote { time=23.95f, x=1, y=-1, direction=2 }
                };
            app.MenuMusic.Stop();
            app.Selected = song;
            app.Songs.Add(song);
            app.ResetPracticeRange();
            app.GoLibrary();
            yield return null;
            app.UI.OpenPractice();
            // These edits go into the practice draft; the check below confirms the committed
            // start, loop and speed stay unchanged until the start button is pressed.
            Slider("Practice start").value = 3;
            Slider("Practice end").value = 6;
            Slider("Practice speed").value = .80f;
            Press("Practice loop toggle");
            Check(app.PracticeStart == 0 && !app.PracticeLoop && app.PlaybackSpeed == 1,
                "practice edits stay in the draft until applied");
            yield return Capture("practice-loop");
            Press("Button CANCEL");
            yield return null;
            Check(!app.PracticeLoop && app.PracticeStart == 0,
                "cancelling practice keeps the previous run configuration");
            app.UI.OpenPractice();
            Slider("Practice start").value = 3;
            Slider("Practice end").value = 6;
            Slider("Practice speed").value = .80f;
            Press("Practice loop toggle");
            Press("Button 練習を開始");
            yield return null;
            // Snapshots the history JSON and stores a sentinel under the run's record key. Later
            // checks compare against both to prove that practice never writes scores.
            string history = JsonUtility.ToJson(app.History);
            string key = app.RunRecordKey;
            string sentinel = "unchanged existing personal best";
            GamePrefs.SetString(key, sentinel); GamePrefs.Save();
            Check(app.Running && app.PracticeLoopActive && app.IsPractice &&
                app.RunStart == 3 && app.LoopEnd == 6 && app.PracticeIteration == 1,
                "starting loop enters unrecorded gameplay at A with a bounded B");
            // Divides the private JudgementOffset by the effective speed. At 0.8 speed a 250 ms
            // offset must equal 0.2 song-seconds, so the quotient is 0.25 and the offset stays
            // constant in real time.
            Check(Mathf.Abs((float)typeof(HopSlashApp).GetProperty("JudgementOffset", Hidden).GetValue(app) /
                app.EffectiveSpeed - 0.25f) < 1E-5f, "configured real-millisecond offset stays constant at reduced practice speed");
            // Waits until song time passes 4.15, after which the pitch and the audio cursor are
            // compared against the DSP-based song time.
            yield return WaitFor(() => app.SongTime >= 4.15f, 7f, "loop audio advances at the chosen speed");
            Check(Mathf.Abs(app.Music.pitch - .80f) < .001f && Mathf.Abs(app.Music.time - app.SongTime) < .10f,
                "real music cursor and DSP-based song time agree at practice speed");
            // Live notes must fall within [3, 6), while the note at exactly 6 must still be
            // present in the chart.
            Check(Notes.All(n => n.data.time >= 3 && n.data.time < 6) &&
                app.Chart.Any(n => n.time == 6), "notes include A but exclude B and all notes outside the chosen range");
            app.Pause();
            float paused = app.SongTime;
            yield return new WaitForSecondsRealtime(.25f);
            Check(app.ScreenState == GameScreen.Paused && app.SongTime == paused && !app.Music.isPlaying,
                "pausing freezes loop time and audio");
            app.UI.OpenSettings();
            // Opens the guide from the paused game with a null offset argument, to confirm that
            // opening and closing it does not restart either audio source.
            app.UI.OpenSyncGuide(null, true);
            yield return null;
            app.UI.ClosePopup();
            app.UI.CloseSettings();
            yield return null;
            Check(app.ScreenState == GameScreen.Paused && app.SongTime == paused && !app.MenuMusic.isPlaying,
                "sync guide from paused practice leaves gameplay and menu audio paused");
            app.Resume();
            yield return new WaitForSecondsRealtime(.2f);
            // During the resume countdown song time may drift by at most 15 ms.
            Check(Mathf.Abs(app.SongTime - paused) < .015f && app.Countdown > 0,
                "resume countdown keeps the practice cursor frozen");
            // Reaching iteration 2 instead of the results screen shows that reaching B loops back
            // to A.
            yield return WaitFor(() => app.PracticeIteration == 2, 7f,
                "B returns to A automatically rather than entering results");
            Check(app.Running && app.RunStart == 3 && app.IsPractice && app.Judged == 0 &&
                app.CutSamples.Count == 0 && app.Score == 0 && app.Health == 1,
                "new iteration clears score, combo, cuts and health including a no-fail override for loop practice");
            Check(app.Countdown > 0 && Notes.Count == 0, "loop restart clears live note objects before a fresh count-in");
            // Both the history snapshot and the sentinel must be unchanged after automatic
            // repetitions.
            Check(JsonUtility.ToJson(app.History) == history && GamePrefs.GetString(key, "") == sentinel,
                "automatic repetitions never modify history or existing personal best");
            yield return Capture("practice-gameplay");
            yield return WaitFor(() => app.PracticeIteration == 3, 7f,
                "the same range repeats for multiple consecutive passes");
            // Pause followed by StartRun acts as a retry and must reset the iteration to 1 at A.
            app.Pause(); app.StartRun();
            yield return null;
            Check(app.PracticeIteration == 1 && app.Score == 0 && app.RunStart == 3,
                "retry resets the iteration and restarts at A");
            // 6.26 lies just past B = 6, in the tail after the final note. Pausing and resuming
            // there must begin the next loop with a count-in.
            Seek(6.26f);
            app.Pause(); app.Resume();
            yield return null;
            Check(app.PracticeIteration == 2 && app.Running && app.Countdown > 0 &&
                app.RunStart == 3, "pause at the delayed final-note tail resumes with a valid new loop count-in");
            Check(app.UI.transform.Find("Gameplay")?.gameObject.activeInHierarchy == true &&
                Button("Button RESUME") == null,
                "late-tail resume rebuilds the gameplay HUD and removes the paused menu");
            // Forcing the private anchor past PlaybackEnd, with the DSP anchor set to now, lets
            // Finish reach the results screen immediately.
            Set("anchorTime", app.PlaybackEnd + .1f);
            Set("dspAnchor", AudioSettings.dspTime);
            Set("resumed", false);
            app.Finish();
            yield return null;
            Check(app.ScreenState == GameScreen.Results && JsonUtility.ToJson(app.History) == history &&
                GamePrefs.GetString(key, "") == sentinel && !app.NewBest,
                "even a completed loop session cannot write score or history");
            Check(Button("Button ミス区間を練習") != null,
                "results offer a keyboard-focusable shortcut to practice near misses");

            // Replaces the recorded cuts with four entries at 2, 14, 15 and 16 seconds and
            // rebuilds the results screen from them.
            app.CutSamples.Clear();
            app.CutSamples.AddRange(new[] {
                new CutSample(2f, 0, true), new CutSample(14f, 0, true),
                new CutSample(15f, 0, true), new CutSample(16f, 0, true)
            });
            app.UI.Results();
            // The committed A and B are saved here so each cancel path can be checked against
            // them.
            float previousA = app.PracticeStart, previousB = app.PracticeEnd;
            Press("Button ミス区間を練習");
            yield return null;
            PracticeRangeSelector emptyGraph = RangeGraph("Practice miss graph");
            Check(!emptyGraph.HasSelection && !emptyGraph.SelectionComplete &&
                TimeField("Practice A time").text == "" && TimeField("Practice B time").text == "",
                "an unselected result shortcut opens an empty A/B draft rather than choosing an automatic miss cluster");
            Press("Button 適用");
            yield return null;
            Check(app.PracticeStart == previousA && app.PracticeEnd == previousB &&
                !emptyGraph.SelectionComplete && Button("Button 練習を開始") != null,
                "an unselected graph cannot apply a range or close the selector");
            // On the 24-second fixture, 0.2 × 24 = 4.8 seconds, shown as "0:04.8"; the second
            // click at 0.8 gives 19.2 seconds.
            GraphClick(emptyGraph, 0.2f);
            yield return null;
            Check(emptyGraph.HasSelection && !emptyGraph.SelectionComplete &&
                emptyGraph.StartTime == 4.8f && TimeField("Practice A time").text == "0:04.8" &&
                TimeField("Practice B time").text == "",
                "the empty draft's first actual point becomes A and leaves B unselected");
            GraphClick(emptyGraph, 0.8f);
            yield return null;
            Check(emptyGraph.SelectionComplete && emptyGraph.StartTime == 4.8f &&
                emptyGraph.EndTime == 19.2f,
                "the empty draft requires the user's second actual point to complete the range");
            Press("Button CANCEL");
            yield return null;
            Check(app.PracticeStart == previousA && app.PracticeEnd == previousB,
                "cancelling the user-selected shortcut draft retains the prior practice configuration");
            // On the results graph, clicks at 0.25 and 0.75 give 6 and 18 seconds.
            PracticeRangeSelector resultGraph = RangeGraph("Cut position distribution");
            GraphClick(resultGraph, .25f);
            yield return null;
            Check(resultGraph.HasSelection && !resultGraph.SelectionComplete &&
                resultGraph.StartTime == 6f && Button("Button 練習を開始") == null &&
                app.PracticeStart == previousA,
                "the first result point visibly anchors A and waits for B without starting or committing practice");
            GraphClick(resultGraph, .75f);
            yield return null;
            Check(resultGraph.SelectionComplete && resultGraph.StartTime == 6f &&
                resultGraph.EndTime == 18f, "a second real pointer point completes the shaded six-to-eighteen-second range");
            // Dragging from 0.25 to 1/3 moves A from 6 to 8 seconds (24 / 3 = 8), while B stays at
            // 18.
            PointerEventData beginData = GraphPointer(resultGraph, .25f);
            ExecuteEvents.Execute(resultGraph.gameObject, beginData, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(resultGraph.gameObject, beginData, ExecuteEvents.beginDragHandler);
            PointerEventData moveData = GraphPointer(resultGraph, 1f / 3f);
            ExecuteEvents.Execute(resultGraph.gameObject, moveData, ExecuteEvents.dragHandler);
            ExecuteEvents.Execute(resultGraph.gameObject, moveData, ExecuteEvents.endDragHandler);
            ExecuteEvents.Execute(resultGraph.gameObject, moveData, ExecuteEvents.pointerUpHandler);
            Check(resultGraph.StartTime == 8f && resultGraph.EndTime == 18f,
                "dragging A changes only its endpoint while B stays fixed");
            // The graph is selected first so it receives move and submit events. Left moves A from
            // 8 to 7, Enter switches the active endpoint to B, and Right moves B from 18 to 19,
            // one second per step.
            EventSystem.current.SetSelectedGameObject(resultGraph.gameObject);
            ExecuteEvents.Execute(resultGraph.gameObject, new AxisEventData(EventSystem.current)
                { moveDir = MoveDirection.Left }, ExecuteEvents.moveHandler);
            ExecuteEvents.Execute(resultGraph.gameObject, new BaseEventData(EventSystem.current),
                ExecuteEvents.submitHandler);
            ExecuteEvents.Execute(resultGraph.gameObject, new AxisEventData(EventSystem.current)
                { moveDir = MoveDirection.Right }, ExecuteEvents.moveHandler);
            Check(resultGraph.StartTime == 7f && resultGraph.EndTime == 19f,
                "keyboard arrows adjust the active endpoint and Enter switches from A to B");
            yield return Capture("result-selected-range");
            Press("Button ミス区間を練習");
            yield return null;
            PracticeRangeSelector practiceGraph = RangeGraph("Practice miss graph");
            Check(practiceGraph.StartTime == 7f && practiceGraph.EndTime == 19f &&
                Slider("Practice start").value == 7f && Slider("Practice end").value == 19f &&
                TimeField("Practice A time").text == "0:07.0" && TimeField("Practice B time").text == "0:19.0",
                "opening practice carries both graph endpoints into its sliders and readable time fields");
            // onEndEdit is invoked directly with text, bypassing typing, to set A to 8.2 and B to
            // 20.5 seconds.
            TimeField("Practice A time").onEndEdit.Invoke("0:08.2");
            TimeField("Practice B time").onEndEdit.Invoke("0:20.5");
            Check(Mathf.Abs(practiceGraph.StartTime - 8.2f) < .001f && practiceGraph.EndTime == 20.5f,
                "editing either time field updates the shaded graph endpoints immediately");
            // A click at 0.5 (12 seconds) starts a new first point, then a drag from 0.25 to 0.125
            // (6 to 3 seconds) completes it. The expected range is 3 to 12.
            GraphClick(practiceGraph, .5f);
            PointerEventData earlier = GraphPointer(practiceGraph, .25f);
            ExecuteEvents.Execute(practiceGraph.gameObject, earlier, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(practiceGraph.gameObject, earlier, ExecuteEvents.beginDragHandler);
            PointerEventData passed = GraphPointer(practiceGraph, .125f);
            ExecuteEvents.Execute(practiceGraph.gameObject, passed, ExecuteEvents.dragHandler);
            ExecuteEvents.Execute(practiceGraph.gameObject, passed, ExecuteEvents.endDragHandler);
            ExecuteEvents.Execute(practiceGraph.gameObject, passed, ExecuteEvents.pointerUpHandler);
            Check(practiceGraph.StartTime == 3f && practiceGraph.EndTime == 12f,
                "dragging an earlier second point retains the original twelve-second anchor instead of replacing it with the sorted six-second endpoint");
            // Four clicks form two pairs, 18 then 6, and 12 then 6. The last pair is given in
            // reverse order and must become A = 6 and B = 12 in the graph, sliders and fields.
            GraphClick(practiceGraph, .75f); GraphClick(practiceGraph, .25f);
            GraphClick(practiceGraph, .5f); GraphClick(practiceGraph, .25f);
            yield return null;
            Check(practiceGraph.StartTime == 6f && practiceGraph.EndTime == 12f &&
                Slider("Practice start").value == 6f && Slider("Practice end").value == 12f &&
                TimeField("Practice A time").text == "0:06.0" &&
                TimeField("Practice B time").text == "0:12.0",
                "reversed two-point selection in the modal updates the ordered A/B fields and sliders automatically");
            Check(practiceGraph.GetComponent<PracticeRangeSelector>().navigation.mode ==
                Navigation.Mode.Explicit && practiceGraph.navigation.selectOnDown,
                "practice graph participates in the modal keyboard focus order");
            yield return Capture("practice-miss-range");
            Press("Button CANCEL");
            yield return null;
            Check(app.PracticeStart == previousA && app.PracticeEnd == previousB,
                "cancelling graph edits preserves the previously applied range");
            // Repeats the 12-then-6 selection, and this time pressing the apply button commits 6
            // to 12 and enables looping.
            Press("Button ミス区間を練習");
            practiceGraph = RangeGraph("Practice miss graph");
            GraphClick(practiceGraph, .5f); GraphClick(practiceGraph, .25f);
            Press("Button 適用");
            yield return null;
            Check(app.PracticeStart == 6f && app.PracticeEnd == 12f && app.PracticeLoop,
                "only explicit apply commits the selected graph interval and enables looping");
            yield return Capture("practice-results");

            // For each window size, a draft value of 7.3 must survive the resize, and the guide is
            // then reopened at a 125 ms offset and resized to the other size.
            foreach (Vector2Int size in new[] { new Vector2Int(1440, 900), new Vector2Int(1680, 720) })
            {
                app.UI.OpenPractice();
                Slider("Practice start").value = 7.3f;
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(.45f);
                Check(Mathf.Abs(Slider("Practice start").value - 7.3f) < .01f,
                    "practice draft survives native resize to " + size);
                Check(RangeGraph("Practice miss graph").SelectionComplete &&
                    Mathf.Abs(RangeGraph("Practice miss graph").StartTime - 7.3f) < .01f &&
                    TimeField("Practice A time").text == "0:07.3",
                    "graph highlight and automatic time fields survive native aspect change to " + size);
                yield return Capture("practice-" + size.x + "x" + size.y, size.x, size.y);
                Press("Button CANCEL");
                app.UI.OpenSyncGuide(125f, false);
                // Swaps to the other tested size: 1440x900 becomes 1680x720 and 1680x720 becomes
                // 1440x900.
                Screen.SetResolution(size.x == 1440 ? 1680 : 1440, size.x == 1440 ? 720 : 900,
                    FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(.45f);
                Check(Guide && Guide.OffsetMs == 125 && !Guide.PreviewPlaying,
                    "sync offset and stopped preview survive native aspect change");
                // The capture is named and checked using the actual current screen size.
                yield return Capture("sync-" + Screen.width + "x" + Screen.height, Screen.width, Screen.height);
                app.UI.ClosePopup();
            }
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.4f);
            app.GoLibrary();
            app.UI.OpenPractice();
            // The reset button and apply together must clear the loop, start and speed.
            Press("Button 全曲に戻す");
            Press("Button 適用");
            yield return null;
            Check(!app.PracticeLoop && app.PracticeStart == 0 && app.PlaybackSpeed == 1,
                "full-song reset removes all practice-only playback settings");
            app.StartRun();
            yield return null;
            Check(!app.PracticeLoopActive && !app.IsPractice,
                "ordinary full-song start remains eligible for normal scoring");
            app.GoLibrary();
            // A non-loop range from 23 to 24 tests a start inside the final second; after seeking
            // to 23.7, the note at 23.95 must still be live.
            app.ConfigurePractice(23f, 24f, false);
            app.StartRun();
            yield return null;
            Check(app.RunStart == 23f && app.IsPractice && !app.PracticeLoopActive,
                "non-loop practice respects a chosen start in the final second");
            Seek(23.7f);
            yield return null;
            Check(Notes.Any(n => Mathf.Abs(n.data.time - 23.95f) < .001f),
                "non-loop practice retains notes in the first second after A rather than skipping them");
            app.GoLibrary();
            app.ConfigurePractice(3f, 6f, true);
            // Invokes the private BeginPracticeLoop with true, the path the check labels a
            // multiplayer start; runPracticeLoop must then read false.
            typeof(HopSlashApp).GetMethod("BeginPracticeLoop", Hidden).Invoke(app, new object[] { true });
            Check(!(bool)Read("runPracticeLoop"), "a multiplayer start always ignores solo loop settings");
            app.GoHome();
            if (fixture) Destroy(fixture);
            Finish();
        }

        /// <summary>
        /// Detaches the log hook and records the overall result. Outside the editor it quits with
        /// exit code 1 if any check failed and 0 otherwise, then removes this component.
        /// </summary>
        void Finish()
        {
            Application.logMessageReceived -= Log;
            Check(!failed, "isolated practice and sync verification complete");
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }
    }
}
