/*
 * Runs an end-to-end check inside the real game, then quits with exit code 0 or 1. Begin creates
 * the component before the first scene loads. Start, a coroutine, waits for the app to finish
 * preparing its library and compares every song's seven cached charts with freshly generated jump
 * charts. It then tests chart cache invalidation on a throwaway SongEntry, imports a WAV written
 * by WriteWave, plays it on autoplay and captures a frame. Every outcome goes through Check, and
 * Log turns any logged error or exception into a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HopSlash
{
    /// <summary>
    /// Real-app regression test for every restored song.  It is inert during normal
    /// play and only starts with isolated storage and the verification command line
    /// argument.
    /// </summary>
    public sealed class AllSongsJumpVerification : MonoBehaviour
    {
        /// <summary>
        /// Set to true by the first failed check; it decides the exit code.
        /// </summary>
        bool failed;
        string output;
        /// <summary>
        /// One "PASS " or "FAIL " line per check, in the order made.
        /// </summary>
        readonly List<string> checks = new List<string>();

        /// <summary>
        /// Runs before the first scene loads, so the component exists before the app starts
        /// preparing songs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            if (GameStorage.Isolated &&
                Environment.GetCommandLineArgs().Contains("--verify-all-song-jumps"))
                new GameObject("All song jump verification")
                    .AddComponent<AllSongsJumpVerification>();
        }

        /// <summary>
        /// Rewrites the whole results file after every check, so results so far stay on disk even
        /// if the run quits or hangs later.
        /// </summary>
        void Check(bool ok, string message)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + message);
            File.WriteAllLines(output, checks);
        }

        /// <summary>
        /// Subscribed in Start; any error or exception logged anywhere in the app during the run
        /// counts as a failed check.
        /// </summary>
        void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
                Check(false, "runtime: " + message);
        }

        /// <summary>
        /// Zip stops at the shorter list, so the Count test is what makes lists of different length
        /// unequal; fields are compared exactly, so a regenerated chart must reproduce identical
        /// values.
        /// </summary>
        static bool Same(List<SlashNote> a, List<SlashNote> b)
        {
            return a.Count == b.Count && a.Zip(b, (x, y) =>
                x.time == y.time && x.x == y.x && x.y == y.y &&
                x.direction == y.direction && x.swingDirection == y.swingDirection).All(x => x);
        }

        IEnumerator Start()
        {
            VerificationRunner.Active = true;
            output = Path.Combine(GameStorage.Root, "all-song-checks.txt");
            Application.logMessageReceived += Log;
            // Real time is used so the 180-second limit holds regardless of time scale.
            float deadline = Time.realtimeSinceStartup + 180;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy ||
                   HopSlashApp.Instance.LibraryReady < HopSlashApp.Instance.Songs.Count) &&
                   Time.realtimeSinceStartup < deadline)
                yield return null;
            HopSlashApp app = HopSlashApp.Instance;
            // Re-tested because the wait loop also ends on timeout; here the ready count must
            // match exactly.
            if (!app || app.Busy || app.LibraryReady != app.Songs.Count)
            {
                Check(false, "all songs prepared within timeout");
                Application.Quit(1);
                yield break;
            }

            int expected = JsonUtility.FromJson<LibraryManifest>(
                File.ReadAllText(Path.Combine(GameStorage.Root, "library.json"))).songs.Count;
            Check(app.Songs.Count == expected,
                "all " + expected + " existing songs restored and preloaded");
            Check(Application.version == "0.16.0", "application version remains 0.16.0");

            foreach (SongEntry song in app.Songs)
            {
                // Each song needs HasCurrentCharts and, for difficulties 0 through 6, a non-null
                // cached chart equal to a fresh ChartGenerator result with the song's BPM override
                // and the last argument true.
                Check(song.HasCurrentCharts && Enumerable.Range(0, 7).All(d =>
                    song.charts[d] != null && Same(song.charts[d], ChartGenerator.Generate(
                        song.analysis, d, song.bpmOverride, true))),
                    song.id + ": all seven preloaded charts use standard jumps");
                yield return null;
            }

            SongEntry first = app.Selected;
            // New entries should always request jumps.
            SongEntry missing = new SongEntry { analysis = first.analysis };
            Check(Same(missing.GetChart(2),
                ChartGenerator.Generate(first.analysis, 2, 0, true)),
                "new entries without demo metadata use standard jumps");
            List<SlashNote> noJump =
                ChartGenerator.Generate(first.analysis, 2, 0, false);
            missing.charts[2] = noJump;
            missing.chartWideJumps = false;
            // The && operands run left to right and GetChart has a side effect: the entry must
            // first report stale charts, then GetChart(2) must build a new list instead of
            // returning noJump, and only after that call may HasCurrentCharts be true.
            Check(!missing.HasCurrentCharts && !ReferenceEquals(missing.GetChart(2), noJump) &&
                missing.HasCurrentCharts,
                "old cached charts are replaced automatically");
            List<SlashNote> jump = missing.GetChart(2);
            missing.bpmOverride = 180;
            Check(!missing.HasCurrentCharts &&
                !ReferenceEquals(jump, missing.GetChart(2)) &&
                Same(missing.GetChart(2), ChartGenerator.Generate(first.analysis, 2,
                    180, true)), "BPM override regenerates with standard jumps");
            // Passes only if GetChart returns the same list object after the marker is cleared, so
            // the chart obtained while the marker was set is still accepted as current.
            missing.generationProfile = "wide-jump-demo";
            jump = missing.GetChart(2);
            missing.generationProfile = null;
            Check(ReferenceEquals(jump, missing.GetChart(2)),
                "legacy demo marker cannot disable jump placement");
            // Mutes output and switches to a 1280x800 window at 60 fps before gameplay; the
            // 1.5-second wait gives the resolution change time to take effect.
            app.Settings.fullscreen = false;
            app.Settings.master = 0;
            app.Settings.muteWhenUnfocused = false;
            app.Settings.fps = 60;
            app.ApplySettings(false);
            Screen.SetResolution(1280, 800, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(1.5f);

            string wav = Path.Combine(GameStorage.Root, "SyntheticImport.wav");
            WriteWave(wav);
            int count = app.Songs.Count;
            app.ImportPath(wav, false);
            deadline = Time.realtimeSinceStartup + 60;
            while ((app.Busy || app.Songs.Count == count) && Time.realtimeSinceStartup < deadline)
                yield return null;
            SongEntry imported = app.Selected;
            // The title must equal the file name without its extension; if the selection is null
            // the comparison is false and && stops before HasCurrentCharts.
            bool importOk = app.Songs.Count == count + 1 &&
                imported?.title == "SyntheticImport" && imported.HasCurrentCharts;
            Check(importOk, "new WAV goes through real import and analysis successfully");
            // All remaining steps use the imported entry, so a failed import ends the run with
            // exit code 1.
            if (!importOk)
            {
                Application.Quit(1);
                yield break;
            }
            Check(imported.generationProfile == null && Enumerable.Range(0, 7).All(d =>
                Same(imported.GetChart(d),
                    ChartGenerator.Generate(imported.analysis, d, 0, true))),
                "imported song automatically uses jumps at all seven difficulties");
            app.Difficulty = 2;
            app.Settings.autoPlay = true;
            app.Settings.Clamp();
            app.StartRun();
            Check(app.Running && app.Chart.Count > 10, "newly imported chart starts in actual game");
            yield return new WaitForSecondsRealtime(8);
            // The capture waits for the end of the frame so the rendered image is complete.
            yield return new WaitForEndOfFrame();
            Texture2D frame = ScreenCapture.CaptureScreenshotAsTexture();
            // Samples every 1009th pixel and passes if any sampled channel exceeds 25 of 255; at
            // 1280x800 that is 1015 samples.
            Check(frame.GetPixels32().Where((c, i) => i % 1009 == 0)
                .Any(c => c.r > 25 || c.g > 25 || c.b > 25), "gameplay renders");
            File.WriteAllBytes(Path.Combine(GameStorage.Root, "all-song-gameplay.png"),
                frame.EncodeToPNG());
            Destroy(frame);

            deadline = Time.realtimeSinceStartup + 45;
            while (app.ScreenState != GameScreen.Results && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(app.ScreenState == GameScreen.Results && app.Misses == 0 &&
                app.Hits == app.Chart.Count,
                "imported chart finishes autoplay with every note hit");
            // Autoplay must leave the score at 0 and add no history record.
            Check(app.Score == 0 && app.History.records.Count == 0,
                "test creates no scored records");
            Check(!failed, "all runtime checks complete");
            Application.logMessageReceived -= Log;
            Application.Quit(failed ? 1 : 0);
        }

        static void WriteWave(string path)
        {
            // Writes a 24-second mono 16-bit PCM WAV at 22050 Hz: a 44-byte header and 22050 * 24
            // * 2 = 1,058,400 data bytes.
            const int rate = 22050, seconds = 24;
            using BinaryWriter w = new BinaryWriter(File.Create(path));
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: the 36 remaining header bytes plus
            // the data.
            w.Write(36 + rate * seconds * 2); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            // Format chunk of 16 bytes: PCM format 1, one channel, sample rate, byte rate 22050 *
            // 2 = 44100, block align 2, 16 bits.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate);
            w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write(rate * seconds * 2);
            for (int i = 0; i < rate * seconds; i++)
            {
                // phase restarts every 0.4 seconds, so the decaying 220 Hz kick repeats 2.5 times
                // a second (150 BPM); a decaying 880 Hz tone every 0.2 seconds is added only
                // between 8 and 16 seconds.
                double t = i / (double)rate, phase = t % 0.4;
                double kick = Math.Sin(2 * Math.PI * 220 * t) * Math.Exp(-phase * 35) * .7;
                double hat = t > 8 && t < 16 ?
                    Math.Sin(2 * Math.PI * 880 * t) * Math.Exp(-t % .2 * 55) * .25 : 0;
                // Peaks are at most 0.7 + 0.25 = 0.95, so the scaled sample stays inside the short
                // range.
                w.Write((short)((kick + hat) * 32767));
            }
        }
    }
}
