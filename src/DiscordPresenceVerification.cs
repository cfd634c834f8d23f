/*
 * Runs a Discord Rich Presence self-test inside a native player build and exits with code 0 if
 * every check passed or 1 otherwise. It starts only when storage is isolated and the process was
 * launched with the verify flag. Start wraps Exercise, which first tests the pure field and
 * activity builders and then drives the real app through song loading, Home, practice play, pause
 * and results. At each phase it waits for Discord to acknowledge a SET_ACTIVITY with the expected
 * payload, and it finally sends two multiplayer probes directly. Every check is appended to a
 * report file in the storage root, and settings are restored before quitting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace HopSlash
{
    public sealed partial class DiscordPresenceVerification : MonoBehaviour
    {
        /// <summary>
        /// No byte-order mark, and invalid input throws instead of being replaced, which is what
        /// lets ValidField catch lone surrogates.
        /// </summary>
        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Runs once after the first scene loads, and only outside the editor, with isolated
        /// storage and the explicit command-line flag, so normal launches never create the
        /// component.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (Application.isEditor || !GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-discord-presence")) return;
            // The prior VerificationRunner.Active value is handed to the new component so Start's
            // finally block can put it back.
            bool previous = VerificationRunner.Active;
            VerificationRunner.Active = true;
            new GameObject("Explicit isolated Discord presence verification").AddComponent<DiscordPresenceVerification>().previousVerification = previous;
        }

        /// <summary>
        /// Thrown only after a failing Check has already been recorded; it unwinds Exercise, and
        /// Start swallows it without recording a second failure.
        /// </summary>
        sealed class CheckFailed : Exception { }

        /// <summary>
        /// A publishable activity field: not blank, no control characters, no lone surrogate
        /// (strict UTF-8 encoding throws on one) and at most Discord's 128 UTF-8 bytes.
        /// </summary>
        static bool ValidField(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl)) return false;
            // Example: 124 ASCII letters plus one 4-byte emoji is 128 bytes and passes, while 125
            // letters plus the emoji is 129 bytes and fails.
            try { return StrictUtf8.GetByteCount(value) <= 128; }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// Set only after the app instance appears, so Start's cleanup tests it before touching
        /// audio or settings.
        /// </summary>
        HopSlashApp app;
        DiscordPresence presence;
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// originalSettings is a JSON snapshot taken before the test changes volumes and modifiers;
        /// if it is still null, no restore is attempted.
        /// </summary>
        string report, originalSettings;
        bool failed, previousVerification;
        /// <summary>
        /// Counted by RuntimeLog over the whole run and reported as a single check at the end.
        /// </summary>
        int runtimeErrors;

        async void Start()
        {
            Directory.CreateDirectory(GameStorage.Root);
            report = Path.Combine(GameStorage.Root, "discord-presence-checks.txt");
            // Subscribed before Exercise so that errors logged by the game during any phase are
            // counted, and unsubscribed first in finally so the cleanup itself is not counted.
            Application.logMessageReceived += RuntimeLog;
            try { await Exercise(); }
            catch (CheckFailed) { }
            catch (Exception exception) { Check(false, "verification exception type: " + exception.GetType().Name); }
            finally
            {
                Application.logMessageReceived -= RuntimeLog;
                if (app && originalSettings != null)
                {
                    // Music is stopped before the saved settings are reapplied, and ApplySettings
                    // is called with false as it is during setup.
                    app.Music.Stop(); app.MenuMusic.Stop();
                    app.Settings = JsonUtility.FromJson<GameSettings>(originalSettings);
                    app.ApplySettings(false);
                }
                Check(runtimeErrors == 0, "native runtime errors and exceptions: " + runtimeErrors.ToString(CultureInfo.InvariantCulture));
                // This summary line fails whenever any earlier check failed, including the
                // runtime-error check just above.
                Check(!failed, "ALL CHECKS PASSED");
                VerificationRunner.Active = previousVerification;
                // The exit code is 1 if any check failed and 0 otherwise.
                Application.Quit(failed ? 1 : 0);
            }
        }

        void Check(bool ok, string message)
        {
            // failed is sticky: one false result keeps it set for the rest of the run.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + message);
            // The whole report is rewritten on every call, so the file reflects all progress so
            // far even if the process stops mid-run.
            File.WriteAllLines(report, checks);
        }
        /// <summary>
        /// Errors, exceptions and failed asserts all count; warnings and plain logs do not.
        /// </summary>
        void RuntimeLog(string message, string stack, LogType type) { if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) runtimeErrors++; }

        /// <summary>
        /// Checks the static helpers with fixed inputs before any Discord connection exists, so
        /// formatting rules are verified on their own.
        /// </summary>
        void FieldChecks()
        {
            Check(DiscordPresence.ShouldPublish(false, true, false, "HopSlash.exe", "--data-dir=FriendTest") &&
                  DiscordPresence.ShouldPublish(false, true, false, "HopSlash.exe"),
                "ordinary friend data-folder and direct executable launches both enable Discord presence");
            Check(!DiscordPresence.ShouldPublish(true, true, false) && !DiscordPresence.ShouldPublish(false, false, false) &&
                  !DiscordPresence.ShouldPublish(false, true, true, "--data-dir=QA") &&
                  !DiscordPresence.ShouldPublish(false, true, false, "--verify-lobby") &&
                  !DiscordPresence.ShouldPublish(false, true, false, "--release-smoke") &&
                  !DiscordPresence.ShouldPublish(false, true, false, "--startup-report=QA.json") &&
                  !DiscordPresence.ShouldPublish(false, true, false, "--selection-report=QA.json") &&
                  DiscordPresence.ShouldPublish(false, true, true, "--verify-discord-presence"),
                "unsupported platforms, editor and other explicit QA stay silent while the deliberate Discord test is enabled");
            // The phrase is repeated 16 times so the text far exceeds 128 UTF-8 bytes; the result
            // must still be a valid field and an unchanged prefix of the input.
            string text = string.Concat(Enumerable.Repeat("星空のリズム 🎵 猫の足跡 🐾 é ", 16));
            string field = DiscordPresence.Field(text);
            Check(ValidField(field) && text.StartsWith(field, StringComparison.Ordinal), "long Japanese and emoji text fits 128 UTF-8 bytes without a broken surrogate or changed prefix");
            // 125 one-byte letters plus a 4-byte emoji make 129 bytes, so the expected result
            // drops the whole emoji rather than half of its surrogate pair.
            Check(DiscordPresence.Field(new string('a', 125) + "🎵") == new string('a', 125) && ValidField(DiscordPresence.Field(new string('a', 125) + "🎵")), "an emoji that crosses the byte limit is omitted as a complete character");
            Check(DiscordPresence.Field(new string('a', 124) + "🎵") == new string('a', 124) + "🎵", "an emoji exactly at the 128-byte limit is preserved");
            // Null and whitespace-only input must both produce the "HopSlash" fallback, and text
            // containing newline and tab must still pass ValidField.
            Check(DiscordPresence.Field(null) == "HopSlash" && DiscordPresence.Field("  ") == "HopSlash" && ValidField(DiscordPresence.Field("音楽\nから\t作成")), "empty fields have a safe fallback and control characters cannot enter activity text");
            var multiplayerLobby = DiscordPresence.BuildActivity(GameScreen.Multiplayer, null, null, 1, true, false, false, false, 3, 8, MultiPage.Profile);
            Check((string)multiplayerLobby["details"] == "マルチプレイ" && (string)multiplayerLobby["state"] == "ロビーで待機中" && (int)multiplayerLobby["party"]["size"][0] == 3 && (int)multiplayerLobby["party"]["size"][1] == 8, "multiplayer lobby publishes its phase and bounded occupancy without a room identity");
            var observer = DiscordPresence.BuildActivity(GameScreen.Playing, "Fixture song", "Fixture artist", 7, true, true, false, false, 3, 0, MultiPage.Profile);
            // The capacity argument here is 0, yet the expected party size maximum is 64.
            Check((string)observer["details"] == "Fixture song — Fixture artist" && (string)observer["state"] == "マルチプレイ / HELL / 観戦中" && (int)observer["party"]["size"][1] == 64, "multiplayer spectator publishes the song, HELL and observer status with unlimited room capacity bounded to 64");
            var failed = DiscordPresence.BuildActivity(GameScreen.Results, "Fixture song", null, 1, true, false, true, false, 0, 0, MultiPage.Profile);
            // With zero occupants on the results screen, the party object must be absent entirely.
            Check((string)failed["state"] == "マルチプレイ / FLOW / FAILED" && failed["party"] == null, "failed multiplayer result cannot be displayed as an active successful play or a stale party");
            Check((string)DiscordPresence.BuildActivity(GameScreen.Paused, "Fixture song", null, 1, true, false, false, false, 0, 0, MultiPage.Profile).SelectToken("state") == "マルチプレイ / FLOW / メニュー表示中", "multiplayer menu correctly describes an ongoing synchronized match rather than pausing it");
        }

        /// <summary>
        /// Builds the failure suffix. Only known status strings and error codes are echoed
        /// verbatim; any other error is kept only if it has at most 20 characters made of digits
        /// and hyphens, so "4000" survives while any other text becomes "unavailable".
        /// </summary>
        string Diagnostic()
        {
            var transport = presence?.Transport;
            if (transport == null) return "transport=unavailable";
            var statuses = new[] { "Waiting for Discord", "Connecting to Discord", "Connected to Discord", "Stopped", "Discord connection timed out", "Discord IPC is unavailable", "Invalid Discord IPC response", "Discord IPC is unsupported", "Discord activity rejected", "Windows desktop required" };
            var status = statuses.Contains(transport.Status) ? transport.Status : "unavailable";
            string error = transport.LastErrorCode;
            var codes = new[] { "timeout", "ipc", "access", "json", "encoding", "unsupported", "activity" };
            if (string.IsNullOrEmpty(error)) error = "none";
            else if (!codes.Contains(error) && (error.Length > 20 || !error.All(c => (c >= '0' && c <= '9') || c == '-'))) error = "unavailable";
            return "ready=" + transport.IsReady + ", acknowledgements=" + transport.ActivityAcknowledgements + ", status=" + status + ", error=" + error;
        }

        async Task Wait(Func<bool> condition, double seconds, string message)
        {
            // Uses the real-time clock, and a negative timeout is clamped to zero so that an
            // exhausted shared deadline still evaluates the condition once.
            double deadline = Time.realtimeSinceStartupAsDouble + Math.Max(0, seconds);
            while (!condition() && Time.realtimeSinceStartupAsDouble < deadline) await Task.Delay(50);
            // The condition is evaluated again after the loop, so a result that arrives just at
            // the deadline still passes; a failure records the diagnostic and aborts the run.
            bool ok = condition(); Check(ok, message + (ok ? "" : " / " + Diagnostic())); if (!ok) throw new CheckFailed();
        }

        JObject Activity()
        {
            // Returns null when nothing has been published or the JSON cannot be parsed, which
            // lets the wait conditions simply pattern-match on JObject.
            if (string.IsNullOrEmpty(presence?.LastActivityJson)) return null;
            try { return JObject.Parse(presence.LastActivityJson); } catch { return null; }
        }

        void PayloadChecks(string label, JObject payload)
        {
            string[] expected = { "name", "type", "status_display_type", "assets", "instance", "details", "state" };
            // party is optional, but when present it joins the exact set of allowed property
            // names.
            if (payload?["party"] != null) expected = expected.Concat(new[] { "party" }).ToArray();
            // Names are compared as sorted lists with ordinal ordering, so property order does not
            // matter, but any extra or missing field fails.
            Check(payload != null && payload.Properties().Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(expected.OrderBy(n => n, StringComparer.Ordinal)), label + " has only the intended public activity fields");
            // Stops here on a null payload because every following check indexes into it.
            if (payload == null) throw new CheckFailed();
            Check((string)payload["name"] == "HopSlash" && (int?)payload["type"] == 0 && (int?)payload["status_display_type"] == 0 && (bool?)payload["instance"] == false, label + " displays HopSlash as a Playing activity");
            Check(ValidField((string)payload["details"]) && ValidField((string)payload["state"]) && !((string)payload["details"]).Contains("音楽から") && payload["timestamps"] == null, label + " publishes bounded current song and phase text without the old marketing description");
            Check((string)payload["assets"]?["large_image"] == "hopslash_logo" && (string)payload["assets"]?["large_text"] == "HopSlash", label + " uses the configured HopSlash image key");
            // Lowercasing makes the forbidden-substring test case-insensitive.
            string serialized = payload.ToString(Formatting.None).ToLowerInvariant();
            // In serialized JSON a backslash is escaped as two, so a drive path such as C:\
            // appears as a colon followed by two backslashes, which is the verbatim string in this
            // list.
            string[] forbidden = { "token", "password", "secret", "join", "spectate", "user", "profile", @":\\", "file:", "http:", "https:" };
            Check(!forbidden.Any(serialized.Contains), label + " contains no credentials, profile data, invitation data or local paths");
            if (payload["party"] is JObject party)
            {
                bool exactShape = party.Properties().Select(property => property.Name).SequenceEqual(new[] { "size" });
                var size = party["size"] as JArray;
                // Requires exactly the "size" key, two entries, a current count of at least 1, and
                // a maximum between the current count and 64.
                Check(exactShape && size != null && size.Count == 2 && (int)size[0] > 0 && (int)size[1] >= (int)size[0] && (int)size[1] <= 64, label + " party consists only of bounded occupancy counts");
            }
        }

        /// <summary>
        /// before is the acknowledgement count captured before the action, so only an
        /// acknowledgement received afterwards can satisfy the wait.
        /// </summary>
        async Task Acknowledged(GameScreen screen, Func<JObject, bool> desired, int before, string label, double seconds = 30)
        {
            await Wait(() => app.ScreenState == screen && presence.Transport != null && presence.Transport.IsReady && presence.Transport.ActivityAcknowledgements > before && Activity() is JObject current && desired(current), seconds, label + " reaches its desired payload and receives a real Discord SET_ACTIVITY acknowledgement");
            // The STATE line is appended directly rather than through Check, so it documents the
            // transport state without affecting pass or fail.
            PayloadChecks(label, Activity()); checks.Add("STATE " + label + " / " + Diagnostic()); File.WriteAllLines(report, checks);
        }

        async Task Exercise()
        {
            FieldChecks();
            // One 180-second budget is shared by the three startup waits, each receiving only the
            // time that remains.
            double startupDeadline = Time.realtimeSinceStartupAsDouble + 180;
            await Wait(() => HopSlashApp.Instance && HopSlashApp.Instance.Settings != null && HopSlashApp.Instance.UI, 180, "native isolated application and real UI initialize");
            app = HopSlashApp.Instance;
            originalSettings = JsonUtility.ToJson(app.Settings);
            // Audio is silenced and modifiers are cleared so the run is quiet and deterministic;
            // these changes are undone in Start's finally block.
            app.Settings.master = app.Settings.music = app.Settings.effects = app.Settings.menuVolume = 0;
            app.Settings.muteWhenUnfocused = app.Settings.autoPlay = false; app.Settings.noFail = true;
            app.Settings.hardcore = app.Settings.nightcore = app.Settings.halfTime = false;
            app.ApplySettings(false);
            // Also mutes every AudioSource on the app object directly, in addition to the volume
            // settings.
            foreach (var source in app.GetComponents<AudioSource>()) source.mute = true;
            await Wait(() => !app.Busy && !app.SelectionLoading && !app.LibraryArtworkPreloading && !app.LibraryPreloading && app.Selected?.clip && app.Selected.analysis != null, startupDeadline - Time.realtimeSinceStartupAsDouble, "real bundled songs finish native preparation within 180 seconds");

            SongEntry firstLight = app.Songs.FirstOrDefault(s => s.id == "first-light");
            Check(firstLight != null && File.Exists(firstLight.path) && app.Multi.Match == null && !app.IsMultiplayerRun, "bundled First Light is available for real solo gameplay without an active multiplayer match");
            // Repeats the conditions of the check above so that a failure stops the run before the
            // song is used.
            if (firstLight == null || !File.Exists(firstLight.path) || app.Multi.Match != null || app.IsMultiplayerRun) throw new CheckFailed();

            app.ChooseSong(firstLight);
            await Wait(() => app.Selected == firstLight && !app.Busy && !app.SelectionLoading && firstLight.clip && firstLight.analysis != null && firstLight.HasCurrentCharts,
                       startupDeadline - Time.realtimeSinceStartupAsDouble, "real ChooseSong finishes loading the bundled First Light audio and charts within the startup deadline");

            app.GoHome();
            presence = app.GetComponent<DiscordPresence>();
            Check(presence && presence.enabled && DiscordRpcTransport.IsSupported, "production DiscordPresence is attached and enabled in the explicit Windows native fixture");
            if (!presence || !presence.enabled || !DiscordRpcTransport.IsSupported) throw new CheckFailed();
            // The READY wait and the Home acknowledgement share this 30-second window.
            double ipcDeadline = Time.realtimeSinceStartupAsDouble + 30;
            await Wait(() => presence.Transport != null && presence.Transport.IsReady, 30, "running desktop Discord sends a real READY handshake within 30 seconds after the app is ready");
            // Passing 0 as the baseline means the first acknowledgement after READY is enough for
            // Home.
            await Acknowledged(GameScreen.Home, p => (string)p["name"] == "HopSlash" && (string)p["details"] == "ホーム", 0, "Home", ipcDeadline - Time.realtimeSinceStartupAsDouble);

            // Saved preferences, profile and history are snapshotted so that afterwards it can be
            // confirmed that practice play wrote nothing.
            string savedSettings = GamePrefs.GetString("HopSlash.Settings.v2", "");
            string savedProfile = GamePrefs.GetString("HopSlash.Multi.Profile", "");
            string savedHistory = JsonUtility.ToJson(app.History);
            app.PlaybackSpeed = 1f;
            app.ConfigurePractice(0.25f, app.PlaybackEnd, false);
            app.StartRun();
            Check(app.Running && app.IsPractice && app.Selected == firstLight, "real StartRun enters unrecorded First Light practice");
            if (!app.Running || !app.IsPractice) throw new CheckFailed();
            // Read after StartRun, so the snapshot uses the record key of the run that has just
            // started.
            string savedRecord = GamePrefs.GetString(app.RunRecordKey, "");
            int before = presence.Transport.ActivityAcknowledgements;
            await Acknowledged(GameScreen.Playing, p => ((string)p["details"]).Contains(firstLight.title) && ((string)p["state"]).Contains("ソロプレイ") && ((string)p["state"]).Contains("プレイ中"), before, "Playing", 30);
            string playingActivity = presence.LastActivityJson;
            // The baseline is read before Pause so an acknowledgement triggered by the pause
            // cannot be missed.
            before = presence.Transport.ActivityAcknowledgements; app.Pause();
            await Acknowledged(GameScreen.Paused, p => ((string)p["state"]).Contains("一時停止中"), before, "Paused", 30);
            // Compares the raw JSON with the playing activity to prove that the pause produced a
            // different payload.
            Check(presence.LastActivityJson != playingActivity, "real pause changes the published activity");
            // Resume and Finish run back to back, and the Results payload is then expected to show
            // FAILED.
            before = presence.Transport.ActivityAcknowledgements; app.Resume(); app.Finish(true);
            await Acknowledged(GameScreen.Results, p => ((string)p["details"]).Contains(firstLight.title) && ((string)p["state"]).Contains("FAILED"), before, "Results", 30);
            Check(app.IsPractice && app.Failed && !app.NewBest && JsonUtility.ToJson(app.History) == savedHistory && GamePrefs.GetString(app.RunRecordKey, "") == savedRecord, "practice and failed finish leave play history and the personal best unchanged");
            Check(GamePrefs.GetString("HopSlash.Settings.v2", "") == savedSettings && GamePrefs.GetString("HopSlash.Multi.Profile", "") == savedProfile, "activity verification does not save settings or modify the multiplayer profile");
            // Sends one lobby probe and one spectator probe built locally, bypassing the game
            // screens, so multiplayer payloads reach Discord without a real match.
            foreach (bool observing in new[] { false, true })
            {
                var probe = DiscordPresence.BuildActivity(observing ? GameScreen.Playing : GameScreen.Multiplayer, "Fixture song", "Fixture artist", 7, true, observing, false, false, 3, 8, MultiPage.Profile);
                before = presence.Transport.ActivityAcknowledgements;
                // SetActivity returns false when the transport does not accept the payload, and
                // that result is recorded as a check.
                Check(presence.Transport.SetActivity(probe.ToString(Formatting.None)), "multiplayer activity probe is accepted by the real RPC transport");
                await Wait(() => presence.Transport.IsReady && presence.Transport.ActivityAcknowledgements > before, 30, (observing ? "multiplayer spectator" : "multiplayer lobby") + " receives a real Discord SET_ACTIVITY acknowledgement");
                // The locally built probe is validated here, not presence.LastActivityJson, since
                // the probe was sent directly through the transport.
                PayloadChecks(observing ? "Multiplayer spectator probe" : "Multiplayer lobby probe", probe);
            }
        }
    }
}
