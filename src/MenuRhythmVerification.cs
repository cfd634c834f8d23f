/*
 * Runs an opt-in, in-game verification of the menu's rhythm lighting and writes a PASS/FAIL
 * report, PNG screenshots and a JSON capture log under the isolated storage root. It starts only
 * when launched in isolated storage with --verify-menu-rhythm. Start first runs pure math checks
 * on MenuRhythm's pulse functions, then waits for the app to be ready and snapshots its settings,
 * song, clip and screen mode. It then drives a synthetic PCM fixture and the real menu song
 * through play, pause, seek and metadata changes, and captures previews at several resolutions.
 * Finish restores everything, sets the exit code and removes the component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>
    /// Every failure path in Start ends in Finish, which restores app state and quits the player
    /// with an exit code.
    /// </summary>
    public sealed class MenuRhythmVerification : MonoBehaviour
    {
        /// <summary>
        /// One line per check, prefixed PASS or FAIL. The whole list is rewritten to the report
        /// file after each check.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        /// <summary>
        /// Grows by one entry per Capture and is serialized to JSON after every capture, so partial
        /// results exist if the run stops early.
        /// </summary>
        private readonly CaptureReport captures = new CaptureReport();
        private HopSlashApp app;
        private SongEntry originalSong;
        private AudioClip originalClip, fixtureClip;
        /// <summary>
        /// originalSettings is the JSON snapshot of app.Settings. It stays null until Start has
        /// captured state, and Finish uses that to decide whether there is anything to restore.
        /// </summary>
        private string directory, report, originalSettings;
        /// <summary>
        /// failed is sticky: any single failing check makes the final result and the exit code a
        /// failure.
        /// </summary>
        private bool failed, originalPlaying, previousActive;
        private int originalSamples, originalWidth, originalHeight;
        private FullScreenMode originalMode;
        /// <summary>
        /// Found by FindCaptureExtremes on the real menu song. Capture seeks to them, and the
        /// dirty-vertex test seeks to the peak time.
        /// </summary>
        private double capturePeakTime, captureTroughTime;
        private float capturePeakPulse, captureTroughPulse;

        /// <summary>
        /// Wrapper type needed because JsonUtility cannot serialize a top-level list.
        /// </summary>
        [Serializable]
        private sealed class CaptureReport { public List<CaptureState> captures = new List<CaptureState>(); }
        [Serializable]
        private sealed class CaptureState { public string name; public int width, height; public float pulse, motionScale; public double bpm, phase, sourceTime; public bool music, hovered, audioSignalAvailable; }

        /// <summary>
        /// Runs once after the first scene loads. The component is created only in isolated storage
        /// with the explicit flag, so normal launches are unaffected. The prior
        /// VerificationRunner.Active value is kept so Finish can restore it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-menu-rhythm")) return;
            new GameObject("Explicit isolated menu rhythm verification").AddComponent<MenuRhythmVerification>().previousActive = VerificationRunner.Active;
            VerificationRunner.Active = true;
        }

        /// <summary>
        /// report is assigned in Start before the first check. The null test covers checks raised
        /// before that assignment.
        /// </summary>
        private void Check(bool ok, string message)
        {
            failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + message);
            if (report != null) File.WriteAllLines(report, checks);
        }

        /// <summary>
        /// Subscribed to Application.logMessageReceived for the duration of the run, so any error,
        /// assert or exception logged by the game turns into a failing check.
        /// </summary>
        private void Log(string message, string stack, LogType type)
        {
            if (type is LogType.Exception or LogType.Assert or LogType.Error) Check(false, "runtime: " + message);
        }

        /// <summary>
        /// Converts the clip's current sample position to seconds and requires MenuRhythm's source
        /// time to match it within 40 ms. The pulse must equal EvaluateAudioPulse at that source
        /// time, and Bpm and Phase must be zero, which shows no beat grid is in use while music
        /// plays.
        /// </summary>
        private void CheckMusicClock(string description, SongAnalysis analysis)
        {
            double playingTime = (double)app.MenuMusic.timeSamples / app.MenuMusic.clip.frequency;
            float expected = MenuRhythm.EvaluateAudioPulse(analysis, MenuRhythm.SourceTime);
            Check(MenuRhythm.UsesMusic && MenuRhythm.AudioSignalAvailable && MenuRhythm.Bpm == 0 && MenuRhythm.Phase == 0
                && Math.Abs(MenuRhythm.SourceTime - playingTime) < 0.04 && !MenuRhythm.Transitioning
                && Mathf.Abs(MenuRhythm.Pulse - expected) < 0.0001f,
                description + " samples the actual PCM-derived envelope at the playing clip's sample position without a BPM grid");
        }

        /// <summary>
        /// Compares the shader globals against MenuRhythm's current values, so this is meaningful
        /// only after a frame has let MenuRhythm publish them.
        /// </summary>
        private void CheckGlobals(string description)
        {
            Check(Mathf.Abs(Shader.GetGlobalFloat("_HopSlashMenuPulse") - MenuRhythm.Pulse) < 0.0001f
                && Mathf.Abs(Shader.GetGlobalFloat("_HopSlashMenuMotion") - MenuRhythm.MotionScale) < 0.0001f,
                description + " publishes one pulse and motion scale to the wave, map rims and button contours");
        }

        /// <summary>
        /// Pure checks need no scene. A 5 s analysis is built with 250 frames of 20 ms, and only
        /// frames 15, 48 and 91 hold signal, at levels 1, .25 and .65.
        /// </summary>
        private void PureChecks()
        {
            SongAnalysis a = new SongAnalysis { duration = 5, frameStep = .02f, windowOffset = .04f,
                energy = new float[250], onset = new float[250], bpm = 120, phase = .125f };
            foreach ((int frame, float signal) in new[] { (15, 1f), (48, .25f), (91, .65f) }) { a.energy[frame] = signal; a.onset[frame] = signal; }
            // Times just after a frame's onset, including twice the window offset. For example,
            // exact = 15 × .02 + .04 × 2 + .001 = .381 s and echo = 48 × .02 + .08 + .001 = 1.041
            // s.
            double exact = 15 * a.frameStep + a.windowOffset * 2 + .001, echo = 48 * a.frameStep + a.windowOffset * 2 + .001;
            float bright = MenuRhythm.EvaluateAudioPulse(a, exact);
            float quiet = MenuRhythm.EvaluateAudioPulse(a, echo);
            Check(bright > .8f && quiet > .3f && quiet < bright * .7f,
                "irregular observed transients retain their different loudness instead of equal metronome flashes");
            // exact - .022 = .359 s lies before frame 15's onset time, so it must be dark. .125
            // and .625 fall on the 120 BPM grid, where frame data is empty.
            Check(MenuRhythm.EvaluateAudioPulse(a, exact - .022) == 0 && MenuRhythm.EvaluateAudioPulse(a, .125) == 0 && MenuRhythm.EvaluateAudioPulse(a, .625) == 0,
                "future onset frames and empty 120 BPM grid positions never generate a predicted flash");
            // 2.6 and 3.4 s are well past frame 91 (about 1.9 s), so any release must have ended.
            Check(MenuRhythm.EvaluateAudioPulse(a, 2.6) == 0 && MenuRhythm.EvaluateAudioPulse(a, 3.4) == 0,
                "playing silence produces no fallback flashes after the causal transient release");
            // Changing bpm and phase must leave the result bit-identical, because the audio pulse
            // depends on frame data only.
            a.bpm = 247; a.phase = .44f;
            Check(MenuRhythm.EvaluateAudioPulse(a, exact) == bright, "playing content response is independent of analyzed BPM and phase metadata");
            Check(MenuRhythm.EvaluateAudioPulse(a, double.NaN) == 0 && MenuRhythm.EvaluateAudioPulse(a, double.MaxValue) == 0
                && MenuRhythm.EvaluateAudioPulse(new SongAnalysis { frameStep = float.NaN }, 1) == 0 && MenuRhythm.EvaluateAudioPulse(null, 1) == 0,
                "missing or invalid audio signal data remains quiet without a synthetic fallback");

            // At 130 BPM one beat lasts 60/130 ≈ .4615 s. Ten beats later the stopped-clock pulse
            // must be the same value.
            double period = 60d / 130d;
            Check(Math.Abs(MenuRhythm.EvaluatePulse(.123, 130, 0) - MenuRhythm.EvaluatePulse(.123 + period * 10, 130, 0)) < .0001,
                "stopped pulse repeats every 60/130 seconds without drift");
            bool phaseStable = true, bounded = true, smooth = true;
            // Each BPM is tested for continuity across the beat boundary (±epsilon around 0) and
            // around 92% of the interval, which the code treats as the decay point.
            foreach (double bpm in new[] { 50.0, 105, 130, 240 })
            {
                double interval = 60 / bpm, epsilon = interval * 1e-6;
                phaseStable &= Math.Abs(MenuRhythm.EvaluatePulse(-epsilon, bpm, 0) - MenuRhythm.EvaluatePulse(epsilon, bpm, 0)) < 1e-4;
                double decayPhase = interval * .92;
                phaseStable &= Math.Abs(MenuRhythm.EvaluatePulse(decayPhase - epsilon, bpm, 0) - MenuRhythm.EvaluatePulse(decayPhase + epsilon, bpm, 0)) < 1e-4;
                float last = 1;
                // Samples one beat at 500 points. The first 458 (about 91.8% of the interval, just
                // before the .92 point) must never rise by more than 1e-5, which shows the decay
                // does not flicker. All 500 samples must stay within 0..1 and not be NaN.
                for (int i = 0; i < 500; i++)
                {
                    float p = MenuRhythm.EvaluatePulse(i * interval / 499, bpm, 0);
                    bounded &= p >= 0 && p <= 1 && !float.IsNaN(p);
                    if (i < 458) smooth &= p <= last + .00001f;
                    last = p;
                }
            }
            Check(phaseStable && bounded && smooth, "beat envelope is continuous, bounded and decays smoothly before its next rise");
            Check(MenuRhythm.EvaluatePulse(double.NaN, 130, 0) == 0 && MenuRhythm.EvaluatePulse(1, double.PositiveInfinity, 0) == 0
                && MenuRhythm.EvaluatePulse(1, 0, 0) == 0 && MenuRhythm.EvaluatePulse(1, 130, double.NaN) == 0
                && MenuRhythm.EvaluatePulse(double.MaxValue, 130, 0) == 0, "invalid stopped-clock timing cannot produce a shader NaN or flash");
        }

        /// <summary>
        /// Scans every analysis frame, evaluated .15 frame after its start, and keeps the brightest
        /// and darkest pulse and their times. The first .3 s and last .5 s are skipped so captures
        /// do not seek to the clip edges. Starting values of -1 and 2 ensure the first frame in
        /// range replaces both.
        /// </summary>
        private void FindCaptureExtremes(SongAnalysis analysis)
        {
            capturePeakPulse = -1; captureTroughPulse = 2;
            int frames = Math.Min(analysis.energy.Length, analysis.onset.Length);
            for (int f = 0; f < frames; f++)
            {
                double time = (f + .15) * analysis.frameStep + analysis.windowOffset * 2;
                if (time < .3 || time > analysis.duration - .5) continue;
                float p = MenuRhythm.EvaluateAudioPulse(analysis, time);
                if (p > capturePeakPulse) { capturePeakPulse = p; capturePeakTime = time; }
                if (p < captureTroughPulse) { captureTroughPulse = p; captureTroughTime = time; }
            }
            // The song must reach at least .2 and differ by more than .12 between extremes, or the
            // peak and trough screenshots would look alike.
            Check(capturePeakPulse > .2f && capturePeakPulse - captureTroughPulse > .12f,
                "prepared real song contains distinct observed bright and quiet passages for native previews");
        }

        /// <summary>
        /// Seeks 12 ms before the chosen extreme so the envelope rises into it. Music peak targets
        /// need 68% of the found peak, and troughs need at most trough + .06. Stopped-clock targets
        /// are .8 and .06. The loop waits up to 8 s of real time for transitions to end and the
        /// target to be met, then checks the result; a timeout shows as a FAIL rather than a hang.
        /// </summary>
        private IEnumerator Capture(string name, bool peak, bool music, bool hovered = false, int width = 1920, int height = 1080)
        {
            if (music)
            {
                double desired = peak ? capturePeakTime : captureTroughTime;
                // The clamp keeps the seek inside the clip: 0 to samples - 1.
                app.MenuMusic.timeSamples = Mathf.Clamp((int)((desired - .012) * app.MenuMusic.clip.frequency), 0, app.MenuMusic.clip.samples - 1);
                yield return null;
            }
            float target = music ? (peak ? capturePeakPulse * .68f : captureTroughPulse + .06f) : peak ? .8f : .06f;
            double settled = Time.unscaledTimeAsDouble + 8;
            while ((MenuRhythm.Transitioning || (peak ? MenuRhythm.Pulse < target : MenuRhythm.Pulse > target)) && Time.unscaledTimeAsDouble < settled) yield return null;
            Check(!MenuRhythm.Transitioning && (peak ? MenuRhythm.Pulse >= target : MenuRhythm.Pulse <= target),
                name + " reaches its requested observed-content/stopped brightness");
            // The coroutine must reach end of frame before
            // ScreenCapture.CaptureScreenshotAsTexture can grab the finished frame.
            yield return new WaitForEndOfFrame();
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            Check(image.width == width && image.height == height, name + string.Format(" is captured natively at {0}x{1}", width, height));
            Check(MenuRhythm.UsesMusic == music, name + " uses the requested music/stopped clock");
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            captures.captures.Add(new CaptureState { name = name, width = image.width, height = image.height, pulse = MenuRhythm.Pulse, motionScale = MenuRhythm.MotionScale,
                bpm = MenuRhythm.Bpm, phase = MenuRhythm.Phase, sourceTime = MenuRhythm.SourceTime, music = MenuRhythm.UsesMusic, hovered = hovered,
                audioSignalAvailable = MenuRhythm.AudioSignalAvailable });
            File.WriteAllText(Path.Combine(directory, "menu-rhythm-captures.json"), JsonUtility.ToJson(captures, true));
            // The screenshot texture is destroyed right after encoding so repeated captures do not
            // accumulate textures.
            Destroy(image);
        }

        /// <summary>
        /// Removes the log hook first, so errors raised while restoring are not recorded as
        /// failures after the final verdict.
        /// </summary>
        private void Finish()
        {
            Application.logMessageReceived -= Log;
            if (app && originalSettings != null)
            {
                // Restore order matters: stop playback, put back the song and clip, overwrite
                // settings from the snapshot and apply them, then restore the position and play
                // state if the original clip exists.
                app.MenuMusic.Stop(); app.Selected = originalSong; app.MenuMusic.clip = originalClip;
                JsonUtility.FromJsonOverwrite(originalSettings, app.Settings); app.ApplySettings(false);
                // The saved sample position is clamped to the restored clip's length.
                if (originalClip) { app.MenuMusic.timeSamples = Mathf.Clamp(originalSamples, 0, originalClip.samples - 1); if (originalPlaying) app.MenuMusic.Play(); }
                Screen.SetResolution(originalWidth, originalHeight, originalMode); app.Settings.Save();
            }
            if (fixtureClip) Destroy(fixtureClip);
            VerificationRunner.Active = previousActive;
            // The verdict is recorded as a check too, so the report file ends with it.
            Check(!failed, "isolated menu rhythm verification complete");
            // In a player build the exit code is 1 on any failure and 0 otherwise. In the editor
            // the process keeps running and only the component is removed.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }

        /// <summary>
        /// Also unhooks the log handler if the component is destroyed without reaching Finish.
        /// Removing a handler twice has no effect.
        /// </summary>
        private void OnDestroy() { Application.logMessageReceived -= Log; }

        private IEnumerator Start()
        {
            // Output goes in a MenuRhythm folder under the storage root, which CreateDirectory
            // creates if missing.
            directory = Path.Combine(GameStorage.Root, "MenuRhythm"); Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "menu-rhythm-checks.txt");
            Application.logMessageReceived += Log;
            PureChecks();
            // Waits up to 180 s of unscaled time for an app instance that is idle, not loading,
            // and has a selected song with both a clip and an analysis.
            double deadline = Time.unscaledTimeAsDouble + 180;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading || HopSlashApp.Instance.LibraryPreloading
                || !HopSlashApp.Instance.Selected?.clip || HopSlashApp.Instance.Selected.analysis == null) && Time.unscaledTimeAsDouble < deadline) yield return null;
            // Checked again after the wait, because the loop also exits on timeout.
            if (!(app = HopSlashApp.Instance) || app.Busy || app.SelectionLoading || app.LibraryPreloading || !app.Selected?.clip || app.Selected.analysis == null)
            {
                Check(false, "prepared menu source available before runtime checks"); Finish(); yield break;
            }
            originalSong = app.Selected; originalClip = app.MenuMusic.clip;
            originalSamples = originalClip ? app.MenuMusic.timeSamples : 0; originalPlaying = app.MenuMusic.isPlaying;
            // From here on, originalSettings is non-null, so Finish will restore these values.
            originalSettings = JsonUtility.ToJson(app.Settings); originalWidth = Screen.width; originalHeight = Screen.height; originalMode = Screen.fullScreenMode;
            // Fixes the settings these checks depend on: master 0, no mute when unfocused, full
            // motion, stage 0, 120 fps without vSync, windowed. The window is then resized to
            // 1920×1080 and given .4 s to settle.
            app.Settings.master = 0; app.Settings.muteWhenUnfocused = false; app.Settings.reducedMotion = false; app.Settings.fullscreen = false;
            app.Settings.stage = 0; app.Settings.fps = 120; app.Settings.vSync = false; app.ApplySettings(false);
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.4f);
            // Eight seconds of mono 48 kHz PCM. The ten attacks are spaced irregularly with
            // differing levels, so no steady BPM fits them.
            float[] samples = new float[48000 * 8];
            double[] attackTimes = { .31, .89, 1.77, 2.58, 3.01, 3.72, 5.13, 6.24, 6.49, 7.43 };
            float[] attackLevels = { 1, .24f, .7f, .42f, .90f, .35f, .95f, .5f, .82f, .65f };
            for (int attack = 0; attack < attackTimes.Length; attack++)
            {
                // Each attack lasts .065 × 48000 = 3120 samples: a 180 Hz sine with an exponential
                // decay of e^(-65t), scaled by its level. Writes are bounded by the buffer end.
                int start = (int)(attackTimes[attack] * 48000), length = (int)(.065 * 48000);
                for (int i = 0; i < length && start + i < samples.Length; i++)
                {
                    double t = i / 48000d;
                    samples[start + i] = (float)(Math.Sin(t * Math.PI * 360) * Math.Exp(-t * 65) * attackLevels[attack]);
                }
            }
            // The production analyzer runs on a worker thread, and the coroutine polls it each
            // frame so the main thread keeps rendering.
            Task<SongAnalysis> analyzed = Task.Run(() => ChartGenerator.Analyze(samples, 1, 48000));
            while (!analyzed.IsCompleted) yield return null;
            if (analyzed.IsFaulted) { Check(false, "irregular PCM fixture analysis completed"); Finish(); yield break; }
            SongAnalysis fixtureAnalysis = analyzed.Result;
            fixtureClip = AudioClip.Create("Isolated irregular PCM menu attacks", samples.Length, 1, 48000, false);
            fixtureClip.SetData(samples, 0);
            SongEntry fixture = new SongEntry { id = "menu-rhythm-fixture", title = "Irregular audible attack fixture", clip = fixtureClip, analysis = fixtureAnalysis };
            float[] measuredAttacks = new float[attackTimes.Length]; bool noiseGatesClosed = true;
            for (int attack = 0; attack < attackTimes.Length; attack++)
            {
                // The pre-attack darkness test (35 ms before) is applied only when the previous
                // attack was more than .42 s earlier. With closer pairs, such as 6.24 and 6.49,
                // the earlier attack may still be fading.
                if (attack == 0 || attackTimes[attack] - attackTimes[attack - 1] > .42)
                    noiseGatesClosed &= MenuRhythm.EvaluateAudioPulse(fixtureAnalysis, attackTimes[attack] - .035) < .015f;
                // Records the brightest pulse in the window from 5 ms to 215 ms after each attack,
                // in 5 ms steps.
                for (double offset = .005; offset < .22; offset += .005)
                    measuredAttacks[attack] = Mathf.Max(measuredAttacks[attack], MenuRhythm.EvaluateAudioPulse(fixtureAnalysis, attackTimes[attack] + offset));
            }
            Check(noiseGatesClosed && measuredAttacks.All(v => v > .15f),
                "production-analyzed irregular PCM attacks all create content flashes while their pre-attack silence stays dark");
            // Attack 0 (level 1) must beat attack 1 (level .24) by 15%. Attack 6 (level .95)
            // follows the 3.72–5.13 s gap and must exceed .5, and 4.6 s sits inside that gap and
            // must be exactly zero.
            Check(measuredAttacks[0] > measuredAttacks[1] * 1.15f && measuredAttacks[6] > .5f
                && MenuRhythm.EvaluateAudioPulse(fixtureAnalysis, 4.6) == 0,
                "real PCM attack dynamics and the long silent passage survive audio-reactive evaluation");
            app.MenuMusic.Stop(); app.Selected = fixture; app.MenuMusic.clip = fixtureClip; app.Settings.menuPlayback = true;
            // 12240 samples is .255 s, just before the first attack at .31 s.
            app.MenuMusic.timeSamples = 12240;
            app.MenuMusic.Play();
            yield return new WaitForSecondsRealtime(.2f);
            CheckMusicClock("playing irregular fixture", fixtureAnalysis); CheckGlobals("playing fixture");
            // The first toggle pauses the preview. The check runs one frame later to catch the
            // easing transition before it finishes.
            app.TogglePreview(); yield return null;
            Check(MenuRhythm.Transitioning, "switching from playing to stopped clock eases the light instead of resetting it");
            yield return new WaitForSecondsRealtime(.2f);
            int pausedSample = app.MenuMusic.timeSamples;
            // While paused, the stopped clock runs on its own at 130 BPM.
            Check(!app.MenuMusic.isPlaying && !MenuRhythm.UsesMusic && MenuRhythm.Bpm == 130,
                "pausing audio selects independent 130 BPM illumination");
            float minimum = 1, maximum = 0;
            // Over 1.15 s, about 2.5 beats at 130 BPM, the pulse must swing from under .08 to over
            // .45 while the paused sample position does not move.
            double ownedAnimation = Time.unscaledTimeAsDouble + 1.15;
            while (Time.unscaledTimeAsDouble < ownedAnimation)
            {
                minimum = Mathf.Min(minimum, MenuRhythm.Pulse); maximum = Mathf.Max(maximum, MenuRhythm.Pulse); yield return null;
            }
            Check(app.MenuMusic.timeSamples == pausedSample && minimum < .08f && maximum > .45f && maximum - minimum > .35f,
                "stopped illumination keeps pulsing while the paused audio position stays frozen");
            app.TogglePreview(); yield return null;
            Check(MenuRhythm.Transitioning, "switching back to the music clock eases the light before locking to the real beat");
            yield return new WaitForSecondsRealtime(.2f);
            CheckMusicClock("resumed fixture", fixtureAnalysis);
            Check(app.MenuMusic.timeSamples > pausedSample, "resuming continues audio rather than resetting its sample position");
            // 251040 samples is 5.23 s, 100 ms after the attack at 5.13 s.
            app.MenuMusic.timeSamples = 251040; yield return null;
            CheckMusicClock("seeked irregular attack", fixtureAnalysis);
            // Changing the BPM override and analysis metadata while playing must not move the
            // pulse off the PCM envelope.
            fixture.bpmOverride = 247; fixtureAnalysis.bpm = 91; fixtureAnalysis.phase = .417f; yield return null;
            CheckMusicClock("changed BPM/phase metadata", fixtureAnalysis); fixture.bpmOverride = 0;
            // 213600 samples is 4.45 s, inside the silent gap between 3.72 s and 5.13 s.
            app.MenuMusic.timeSamples = 213600; // Actual PCM silence between attacks.
            yield return new WaitForSecondsRealtime(.28f);
            Check(MenuRhythm.UsesMusic && MenuRhythm.AudioSignalAvailable && MenuRhythm.Pulse < .005f && MenuRhythm.Bpm == 0,
                "actually playing silent PCM remains dark instead of running the stopped 130 BPM metronome");
            // 239039 samples is just under 4.98 s, about 150 ms before the 5.13 s attack, so the
            // output must still be dark.
            app.MenuMusic.timeSamples = 239039; yield return null;
            Check(MenuRhythm.UsesMusic && MenuRhythm.Pulse < .005f,
                "seeking immediately before a future irregular sound cannot create an early predicted flash");
            // A selection with analysis but no clip stands in for a song still loading. The lights
            // must keep following the audio that is actually playing.
            app.Selected = new SongEntry { id = "menu-rhythm-pending", analysis = new SongAnalysis { bpm = 220, phase = .4f } };
            yield return new WaitForSecondsRealtime(.2f);
            CheckMusicClock("old playing audio during pending selection", fixtureAnalysis);
            // Removing the analysis from the playing song must leave the light at zero, with no
            // BPM fallback.
            app.Selected = fixture; fixture.analysis = null;
            yield return new WaitForSecondsRealtime(.2f);
            Check(app.MenuMusic.isPlaying && MenuRhythm.UsesMusic && !MenuRhythm.AudioSignalAvailable && MenuRhythm.Bpm == 0 && MenuRhythm.Pulse == 0,
                "playing audio with missing signal metadata stays quiet until analysis exists and never uses a BPM fallback");
            fixture.analysis = fixtureAnalysis; app.Selected = fixture;
            app.Settings.reducedMotion = true;
            yield return new WaitForSecondsRealtime(.2f);
            Check(MenuRhythm.UsesMusic && MenuRhythm.MotionScale > 0 && MenuRhythm.MotionScale <= .3f, "reduced motion preserves timing while reducing glow variation and rainbow travel");
            CheckGlobals("reduced motion");
            // Switches back to the prepared menu song with normal motion and menu playback enabled
            // before taking the visual captures.
            app.MenuMusic.Stop(); app.Selected = originalSong; app.MenuMusic.clip = originalSong.clip; app.Settings.reducedMotion = false; app.Settings.menuPlayback = true;
            app.GoHome(); yield return new WaitForSecondsRealtime(.4f);
            Check(MenuRhythm.UsesMusic && app.MenuMusic.clip == originalSong.clip, "visual captures use the actual prepared menu song");
            CheckMusicClock("actual prepared First Light playback", originalSong.analysis);
            FindCaptureExtremes(originalSong.analysis);

            // Collects the NeonSurface of every active button. Buttons without one are dropped
            // before the shared-contour and shared-material checks.
            var menuSurfaces = app.UI.GetComponentsInChildren<Button>().Where(b => b.gameObject.activeInHierarchy)
                .Select(b => b.GetComponent<NeonSurface>()).Where(s => s).ToArray();
            Check(menuSurfaces.Length >= 4 && menuSurfaces.All(s => s.rhythmHover && s.SharedRhythmContour),
                "Home and toolbar buttons opt their hovered/focused rainbow contour into the shared beat");
            Check(menuSurfaces.All(s => s.material == menuSurfaces[0].material), "menu buttons share one Neon material instead of allocating per-widget animated materials");
            yield return Capture("home-music-peak", true, true); yield return Capture("home-music-trough", false, true);
            app.GoLibrary(); yield return new WaitForSecondsRealtime(.5f);
            // The PLAY button is found by its exact GameObject name. If it is missing, the library
            // captures and the dirty-vertex test are skipped, and the count checks below then
            // fail.
            Button play = app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == "Button PLAY  ›" && b.gameObject.activeInHierarchy);
            Check(play && play.interactable, "map-list PLAY is available for outline captures");
            if (play)
            {
                // Clearing the selection and sending pointer exit removes both focus and hover, so
                // the normal capture starts from hover near zero after easing.
                var eventData = new PointerEventData(EventSystem.current);
                EventSystem.current.SetSelectedGameObject(null);
                ExecuteEvents.Execute(play.gameObject, eventData, ExecuteEvents.pointerExitHandler);
                yield return new WaitForSecondsRealtime(.3f);
                Check(play.GetComponent<NeonSurface>().hover < .1f, "normal PLAY capture has no hover highlight");
                NeonSurface selectedRim = app.UI.GetComponentsInChildren<NeonSurface>()
                    .FirstOrDefault(s => s.name == "Selected map outline" && s.isActiveAndEnabled);
                Check(selectedRim && selectedRim.outlineOnly && selectedRim.rhythmPulse && selectedRim.SharedRhythmContour
                    && selectedRim.material == play.GetComponent<NeonSurface>().material,
                    "selected map banner rim pulses on the same shared Neon clock/material as PLAY");
                yield return Capture("library-music-peak", true, true); yield return Capture("library-music-trough", false, true);
                ExecuteEvents.Execute(play.gameObject, eventData, ExecuteEvents.pointerEnterHandler);
                yield return new WaitForSecondsRealtime(.3f);
                Check(play.GetComponent<NeonSurface>().hover > .9f, "hover PLAY capture uses the real eased hover state");
                yield return Capture("library-hover-music-peak", true, true, true); yield return Capture("library-hover-music-trough", false, true, true);
                ExecuteEvents.Execute(play.gameObject, eventData, ExecuteEvents.pointerExitHandler);
                yield return new WaitForSecondsRealtime(.75f);
                // An in-place alpha update must not rebuild either the Button or Selectable outline canvases.
                int contourDirty = 0;
                UnityEngine.Events.UnityAction onDirty = () => contourDirty++;
                NeonSurface playSurface = play.GetComponent<NeonSurface>();
                playSurface.RegisterDirtyVerticesCallback(onDirty);
                if (selectedRim) selectedRim.RegisterDirtyVerticesCallback(onDirty);
                float startingPulse = MenuRhythm.Pulse, pulseDifference = 0;
                double alphaOnly = Time.unscaledTimeAsDouble + .75;
                app.MenuMusic.timeSamples = Mathf.Clamp((int)(capturePeakTime * app.MenuMusic.clip.frequency), 0, app.MenuMusic.clip.samples - 1);
                while (Time.unscaledTimeAsDouble < alphaOnly)
                {
                    pulseDifference = Mathf.Max(pulseDifference, Mathf.Abs(MenuRhythm.Pulse - startingPulse));
                    yield return null;
                }
                playSurface.UnregisterDirtyVerticesCallback(onDirty);
                if (selectedRim) selectedRim.UnregisterDirtyVerticesCallback(onDirty);
                Check(pulseDifference > .08f && contourDirty == 0,
                    "a settled PLAY and selected map rim continue pulsing without dirtying their Canvas vertices");
            }
            // Going home and toggling the preview switches to the stopped clock for the last pair
            // of Full HD captures.
            app.GoHome(); app.TogglePreview();
            yield return new WaitForSecondsRealtime(.3f); yield return Capture("home-stopped-peak", true, false); yield return Capture("home-stopped-trough", false, false);
            // Eight captures in total: home peak and trough, library peak and trough, hovered
            // library peak and trough, and stopped home peak and trough.
            Check(captures.captures.Count == 8, "eight bounded native Full HD previews cover playing, stopped and hover illumination");

            // 1440×900 is 16:10 and 1680×720 is 21:9. Each resize gets .4 s to apply before the
            // home screen is reopened and captured at that size.
            foreach (Vector2Int size in new[] { new Vector2Int(1440, 900), new Vector2Int(1680, 720) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(.4f);
                app.GoHome(); yield return new WaitForSecondsRealtime(.3f);
                string prefix = string.Format("home-{0}x{1}-stopped", size.x, size.y);
                yield return Capture(prefix + "-peak", true, false, false, size.x, size.y);
                yield return Capture(prefix + "-trough", false, false, false, size.x, size.y);
            }
            // Twelve captures means the eight Full HD ones plus two per extra resolution.
            Check(captures.captures.Count == 12, "twelve original captures include actual 16:10 and 21:9 player resizes");
            Finish();
        }
    }
}
