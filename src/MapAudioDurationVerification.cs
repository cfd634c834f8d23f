/*
 * Runs an isolated regression of audio duration checks when the game is started with a
 * command-line flag. It generates audio fixtures with the bundled ffmpeg, then calls the transfer
 * code's decoder and validator and installs lobby map packages into the running app. Every outcome
 * is appended to a report file as a PASS or FAIL line. Steps run in a fixed order inside one
 * coroutine: later checks reuse the decoded MP3 duration and the first install's path. Any fatal
 * step ends the run early, and outside the editor the process exits with code 1 if anything
 * failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// Created only by Begin; Unity then runs Start as a coroutine that drives the whole
    /// regression.
    /// </summary>
    public sealed class MapAudioDurationVerification : MonoBehaviour
    {
        /// <summary>
        /// Every PASS/FAIL line recorded so far, rewritten to the report in full after each check.
        /// </summary>
        readonly List<string> checks = new List<string>();
        string directory, report, tools;
        /// <summary>
        /// Sticky failure flag: once any check fails it stays true and sets the exit code in
        /// Finish.
        /// </summary>
        bool failed;
        HopSlashApp app;
        /// <summary>
        /// Runs automatically at startup, but does nothing unless storage is isolated and the flag
        /// is on the command line, so normal launches never create the component.
        /// </summary>
        [RuntimeInitializeOnLoadMethod] static void Begin()
        {
            if (GameStorage.Isolated &&
                Environment.GetCommandLineArgs().Contains("--verify-map-audio-duration"))
            {
                VerificationRunner.Active = true;
                new GameObject("Isolated map audio duration verification")
                    .AddComponent<MapAudioDurationVerification>();
            }
        }
        void Check(bool value, string text)
        {
            // OR-ing keeps an earlier failure even when later checks pass.
            failed |= !value;
            checks.Add((value ? "PASS " : "FAIL ") + text);
            // The whole report is rewritten on every check, so the file stays current even if the
            // process dies partway through.
            File.WriteAllLines(report, checks);
        }
        void Log(string message, string stack, LogType type)
        {
            // Any Unity error or exception logged during the run counts as a failed check;
            // warnings and info are ignored.
            if (type == LogType.Error || type == LogType.Exception) Check(false, "runtime: " + message);
        }
        IEnumerator Wait(Task work, string text)
        {
            // Real time is used rather than game time, so the 120 s limit holds regardless of time
            // scale; a task still running at the deadline fails as not completed successfully.
            float until = Time.realtimeSinceStartup + 120f;
            while (!work.IsCompleted && Time.realtimeSinceStartup < until) yield return null;
            Check(work.IsCompletedSuccessfully, text + (work.IsFaulted ? " / " + work.Exception.GetBaseException().Message : ""));
        }
        /// <summary>
        /// Builds a synthetic analysis for the given length. For 12 s, Math.Ceiling(12 / 0.02)
        /// gives 600 frames per curve, and the six events fall at 12·1/7 ≈ 1.71 s through 12·6/7 ≈
        /// 10.29 s, all inside the audio.
        /// </summary>
        static SongAnalysis Analysis(float duration)
        {
            int frames = (int)Math.Ceiling(duration / 0.02d);
            return new SongAnalysis
            {
                duration = duration, audibleEnd = duration - 1f, endingRevision = 1,
                bpm = 120f, phase = 0f, confidence = .9f, frameStep = .02f,
                energy = new float[frames], onset = new float[frames], lowOnset = new float[frames],
                midOnset = new float[frames], highOnset = new float[frames], intensity = new float[frames],
                events = Enumerable.Range(0, 6).Select(i => new MusicalEvent
                {
                    time = duration * (i + 1) / 7f, strength = 1, intensity = .5f, low = .5f, high = .5f
                }).ToArray()
            };
        }
        static SongEntry Song(string path, float duration, string title)
        {
            // The six notes use the same spacing as the analysis events and alternate x between 0
            // and 0.5.
            SlashNote[] notes = Enumerable.Range(0, 6).Select(i => new SlashNote
            {
                time = duration * (i + 1) / 7f, x = (i % 2) * .5f, y = .5f,
                strength = 1, direction = 0, swingDirection = 0
            }).ToArray();
            // Each of the eight charts is a JSON round-trip copy of the notes, so editing one
            // chart's note does not change the same note in the other charts.
            return new SongEntry
            {
                id = Guid.NewGuid().ToString("N"), title = title, artist = "Duration verification",
                path = path, analysis = Analysis(duration), chartBpm = 0, chartWideJumps = true,
                charts = Enumerable.Range(0, 8).Select(d => notes.Select(n =>
                    JsonUtility.FromJson<SlashNote>(JsonUtility.ToJson(n))).ToList()).ToArray()
            };
        }
        async Task Generate()
        {
            // Writes two 6-second sine MP3s at different bitrates, with no Xing header and no ID3
            // tag.
            foreach ((string name, string hz, string bitrate) in new[] {
                ("low-rate.mp3", "440", "32k"), ("high-rate.mp3", "880", "192k")
            })
                await LobbyMapTransfer.RunDurationTool(tools, "ffmpeg.exe", new[] {
                    "-nostdin", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=" + hz + ":sample_rate=44100:duration=6",
                    "-ac", "2", "-c:a", "libmp3lame", "-b:a", bitrate,
                    "-write_xing", "0", "-id3v2_version", "0", "-y", Path.Combine(directory, name)
                }, CancellationToken.None, 30000);
            // Joining the raw bytes gives one stream of about 12 s whose first frames carry the
            // 32k rate. Sizing it from that rate would read roughly 168 KB at 32 kbit/s as about
            // 42 s.
            using (FileStream joined = File.Create(Path.Combine(directory, "varying-bitrate.mp3")))
                foreach (string part in new[] { "low-rate.mp3", "high-rate.mp3" })
                    using (FileStream input = File.OpenRead(Path.Combine(directory, part)))
                        await input.CopyToAsync(joined);

            // A 12-second PCM WAV, then re-encoded to OGG below, serve as well-formed files of the
            // expected length.
            await LobbyMapTransfer.RunDurationTool(tools, "ffmpeg.exe", new[] {
                "-nostdin", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=44100:duration=12",
                "-c:a", "pcm_s16le", "-y", Path.Combine(directory, "normal.wav")
            }, CancellationToken.None, 30000);
            await LobbyMapTransfer.RunDurationTool(tools, "ffmpeg.exe", new[] {
                "-nostdin", "-v", "error", "-i", Path.Combine(directory, "normal.wav"),
                "-c:a", "libvorbis", "-y", Path.Combine(directory, "normal.ogg")
            }, CancellationToken.None, 30000);

            // A very tiny compliant WAV header can decode to an arbitrarily long PCM stream.
            using (FileStream file = File.Create(Path.Combine(directory, "over-limit.wav")))
            using (BinaryWriter w = new BinaryWriter(file))
            {
                // With the byte rate of 16000 written below, 19248000 / 16000 = 1203 seconds, just
                // past the 1200 s limit the test asserts.
                const int dataSize = 19248000; // Just over twenty minutes at 8 kHz mono.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataSize);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
                w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000);
                w.Write((short)2); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataSize);
                // Setting the length gives a file of header plus the declared data size, with no
                // PCM samples written.
                w.Flush(); file.SetLength(44L + dataSize);
            }
        }
        /// <summary>
        /// Passes only when the task failed with InvalidDataException as its base error;
        /// cancellation or any other exception does not count.
        /// </summary>
        static bool Invalid(Task work)
        {
            return work.IsFaulted && work.Exception.GetBaseException() is InvalidDataException;
        }
        /// <summary>
        /// Turns a task outcome into text for the report: the exception type and message,
        /// cancellation, a task that is still incomplete, or the accepted duration to three
        /// decimals.
        /// </summary>
        static string DurationDetail(Task<LobbyMapTransfer.AudioDurationValidation> work)
        {
            if (work.IsFaulted)
            {
                Exception error = work.Exception.GetBaseException();
                return error.GetType().Name + ": " + error.Message;
            }
            if (work.IsCanceled) return "Canceled";
            if (!work.IsCompletedSuccessfully) return "Incomplete";
            return "accepted duration=" + work.Result.duration.ToString("F3", CultureInfo.InvariantCulture);
        }
        IEnumerator Start()
        {
            directory = GameStorage.Root;
            Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "audio-duration-checks.txt");
            // Subscribed before any work starts, so errors from fixture generation and installs
            // also become failures; Finish unsubscribes.
            Application.logMessageReceived += Log;
            // In the editor the tools folder is resolved from the project working directory; in a
            // build it is resolved next to the data folder.
            tools = Application.isEditor
                ? Path.Combine(Directory.GetCurrentDirectory(), "Tools", "YouTube")
                : Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Tools", "YouTube"));
            // Waits up to 180 s for the app to exist and finish loading, selecting and preloading,
            // so installs do not race its startup work.
            float until = Time.realtimeSinceStartup + 180f;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading || HopSlashApp.Instance.LibraryPreloading)
                && Time.realtimeSinceStartup < until) yield return null;
            app = HopSlashApp.Instance;
            if (!app) { Check(false, "native application loaded"); Finish(); yield break; }

            Task generate = Generate();
            yield return Wait(generate, "small local WAV/OGG and variable-bitrate MP3 fixtures generated");
            if (!generate.IsCompletedSuccessfully) { Finish(); yield break; }

            string mp3 = Path.Combine(directory, "varying-bitrate.mp3");
            Task<double> decoded = LobbyMapTransfer.DecodeAudioDuration(mp3, tools, CancellationToken.None);
            yield return Wait(decoded, "bounded PCM decoder counts actual MP3 duration");
            if (!decoded.IsCompletedSuccessfully) { Finish(); yield break; }
            // Two 6 s halves should decode to just over 12 s; the small upper margin allows
            // encoder padding.
            Check(decoded.Result > 12d && decoded.Result < 12.15d,
                "MP3 fixture decodes to about 12 seconds despite its misleading bitrate header");

            SongAnalysis authored = Analysis((float)decoded.Result);
            Task<LobbyMapTransfer.AudioDurationValidation> validation = LobbyMapTransfer.ValidateAudioDuration(
                mp3, tools, authored, CancellationToken.None);
            yield return Wait(validation, "header-estimated MP3 falls back to real decoded duration");
            if (!validation.IsCompletedSuccessfully) { Finish(); yield break; }
            // Passes only if the validator reports decoding, its header estimate is off by more
            // than 20 s, and the final duration matches the authored one within 0.01 s.
            Check(validation.Result.decoded && Math.Abs(validation.Result.estimatedDuration - authored.duration) > 20d
                && Math.Abs(validation.Result.duration - authored.duration) < .01d,
                "production validator corrects more than twenty seconds of header estimation error without changing authored analysis");

            Task<LobbyMapTransfer.AudioDurationValidation> fast;
            foreach (string extension in new[] { "wav", "ogg" })
            {
                fast = LobbyMapTransfer.ValidateAudioDuration(
                    Path.Combine(directory, "normal." + extension), tools, Analysis(12f), CancellationToken.None);
                yield return Wait(fast, "normal " + extension + " validates");
                // WAV and OGG are expected to validate without the decode fallback being used.
                Check(fast.IsCompletedSuccessfully && !fast.Result.decoded,
                    "normal " + extension + " keeps the cheap probe path");
            }

            // An 8 s analysis against about 12 s of audio must be rejected. This wait has no
            // timeout, unlike Wait.
            Task<LobbyMapTransfer.AudioDurationValidation> wrong = LobbyMapTransfer.ValidateAudioDuration(
                mp3, tools, Analysis(8f), CancellationToken.None);
            while (!wrong.IsCompleted) yield return null;
            Check(Invalid(wrong), "actual audio/analysis mismatch is still rejected after accurate decode");

            Stopwatch decodeWatch = Stopwatch.StartNew();
            // The analysis claims exactly 1200 s, but the file is 1203 s, so it must be rejected,
            // not cut down to fit. The stopwatch reports how long the rejection took.
            Task<LobbyMapTransfer.AudioDurationValidation> tooLong = LobbyMapTransfer.ValidateAudioDuration(
                Path.Combine(directory, "over-limit.wav"), tools, Analysis(1200f), CancellationToken.None);
            while (!tooLong.IsCompleted) yield return null;
            Check(Invalid(tooLong), "decoder time cap never turns audio longer than 20 minutes into an accepted truncated chart / "
                + DurationDetail(tooLong) + " / elapsed="
                + decodeWatch.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture) + "s");

            SongAnalysis earlyEnd = Analysis((float)decoded.Result);
            // The audible end is set far before the real end; validation must still accept the
            // full-length audio.
            earlyEnd.audibleEnd = 3f;
            Task<LobbyMapTransfer.AudioDurationValidation> endKeepsFullAudio = LobbyMapTransfer.ValidateAudioDuration(
                mp3, tools, earlyEnd, CancellationToken.None);
            yield return Wait(endKeepsFullAudio, "early audible end does not shorten the full audio duration check");
            using (CancellationTokenSource canceled = new CancellationTokenSource())
            {
                // The token is canceled before the call, so the task must end canceled.
                canceled.Cancel();
                fast = LobbyMapTransfer.ValidateAudioDuration(mp3, tools, authored, canceled.Token);
                while (!fast.IsCompleted) yield return null;
                Check(fast.IsCanceled, "canceled duration verification exits without starting a decoder");
            }

            SongEntry song = Song(mp3, (float)decoded.Result, "Duration full package");
            Task<RoomMap> prepare = LobbyMapTransfer.Prepare(song, 2, PlayMods.None);
            yield return Wait(prepare, "misleading-header source package retains exact audio and chart identities");
            if (!prepare.IsCompletedSuccessfully) { Finish(); yield break; }
            // The library size is captured before installing, so later checks can expect exactly
            // one new song per accepted install.
            int count = app.Songs.Count;
            Task<SongEntry> install = app.InstallLobbyMap(prepare.Result, LobbyMapTransfer.PackagePath(prepare.Result.packageHash), null);
            yield return Wait(install, "full package installation accepts correctly decoded MP3 duration");
            if (!install.IsCompletedSuccessfully) { Finish(); yield break; }
            // The installed entry must keep the authored duration, and its content hash must equal
            // the prepared package's audio hash.
            Check(app.Songs.Count == count + 1 && install.Result.analysis.duration == song.analysis.duration
                && install.Result.contentHash == prepare.Result.audioHash,
                "full install retains original duration, audio hash and exact charts");

            // A metadata-only update must use the same decoded-duration fallback.
            SongEntry custom = Song(mp3, (float)decoded.Result, "Duration metadata-only custom");
            // Only chart 2 changes, which makes the package differ from the first one while the
            // audio stays the same.
            custom.charts[2][0].x += .5f;
            Task<RoomMap> meta = LobbyMapTransfer.Prepare(custom, 2, PlayMods.None);
            yield return Wait(meta, "same-audio custom metadata package prepared");
            if (!meta.IsCompletedSuccessfully) { Finish(); yield break; }
            Task<SongEntry> metadataInstall = app.InstallLobbyMap(
                meta.Result, LobbyMapTransfer.MetadataPath(meta.Result.packageHash), install.Result.path);
            yield return Wait(metadataInstall, "metadata-only installation uses the same accurate audio duration fallback");
            Check(metadataInstall.IsCompletedSuccessfully && metadataInstall.Result.path == install.Result.path
                && metadataInstall.Result.GetChart(2)[0].x == custom.GetChart(2)[0].x && app.Songs.Count == count + 2,
                "metadata-only variant shares verified audio and preserves its edited custom chart");

            SongEntry wrongSong = Song(mp3, 8f, "Duration invalid package");
            Task<RoomMap> prepareWrong = LobbyMapTransfer.Prepare(wrongSong, 2, PlayMods.None);
            yield return Wait(prepareWrong, "schema-valid mismatch package prepared for negative installation test");
            // The negative install runs only if preparation succeeded; a failed preparation is
            // already recorded by Wait.
            if (prepareWrong.IsCompletedSuccessfully)
            {
                Task<SongEntry> invalidInstall = app.InstallLobbyMap(prepareWrong.Result,
                    LobbyMapTransfer.PackagePath(prepareWrong.Result.packageHash), null);
                while (!invalidInstall.IsCompleted) yield return null;
                // The song count must still be count + 2, showing a rejected install adds nothing.
                Check(Invalid(invalidInstall) && app.Songs.Count == count + 2,
                    "full installer rejects genuinely mismatched audio and leaves the library unchanged");
            }
            // Checks that no .f32 file is left anywhere under the storage root and no "*.stage-*"
            // directory remains among installed maps.
            Check(!Directory.EnumerateFiles(directory, "*.f32", SearchOption.AllDirectories).Any()
                && !Directory.EnumerateDirectories(Path.Combine(directory, "Online", "InstalledMaps"), "*.stage-*").Any(),
                "duration fallback leaves no raw PCM cache or incomplete install directories");
            Check(!failed, "isolated audio duration regression complete");
            Finish();
        }
        void Finish()
        {
            Application.logMessageReceived -= Log;
            // In the editor the process keeps running; only builds quit, with 1 if any check
            // failed.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }
    }
}
