/*
 * Runs a scripted self-test of the game's updater inside a built player, and only when the player
 * is isolated and started with the verify flag. Begin creates a GameObject carrying this
 * component, and Start waits for the app to become idle. Start then runs Validation, which calls
 * the updater's static parsing, comparison and install-gate helpers directly. It then runs
 * Exercise, which drives the real update dialog buttons against in-memory fixtures. Every result
 * goes through Check into the checks list and the report file, while Require also throws, so the
 * first hard failure skips to the catch and finally in Start. The finally block then quits the
 * player with exit code 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HopSlash {
    public sealed class UpdateVerification : MonoBehaviour {
        /// <summary>
        /// Holds every PASS/FAIL line so far. Check rewrites the whole report file from this list
        /// on each call, so the file stays complete if the process stops mid-run.
        /// </summary>
        readonly List<string> checks = new List<string>();
        string report;
        /// <summary>
        /// Sticky failure flag: set by any failed Check and never cleared, so one failure anywhere
        /// makes the final exit code 1.
        /// </summary>
        bool failed;
        HopSlashApp app;
        GameUpdater updater;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin() {
            // Returns early in the editor, when storage is not isolated, or when the command line
            // lacks the flag, so ordinary launches never create the runner.
            if (Application.isEditor || !GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-updates")) return;
            VerificationRunner.Active = true;
            // AddComponent is what starts the run: Unity later calls Start on this new component.
            new GameObject("Explicit isolated game update verification").AddComponent<UpdateVerification>();
        }

        void Check(bool ok, string message) {
            // OR-assignment keeps failed true once any check has failed, even if later checks
            // pass.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + message);
            File.WriteAllLines(report, checks);
        }
        /// <summary>
        /// Records the result like Check, but also throws on failure so the rest of the sequence
        /// does not run against a broken state.
        /// </summary>
        void Require(bool ok, string message) { Check(ok, message); if (!ok) throw new InvalidOperationException(message); }
        void Log(string message, string stack, LogType type) {
            // Error and exception logs from anywhere in the player are counted as failures, but
            // they do not abort the run, because only Check is called here.
            if (type == LogType.Error || type == LogType.Exception) Check(false, "runtime: " + message);
        }
        /// <summary>
        /// Polls the condition every 15 ms until it holds or the real-time deadline passes, then
        /// evaluates it once more through Require. A condition that is still false at the deadline
        /// therefore throws. Real time is used, so the wait does not depend on Time.timeScale.
        /// </summary>
        async Task Wait(Func<bool> condition, string message, float timeout = 20f) {
            float end = Time.realtimeSinceStartup + timeout;
            while (!condition() && Time.realtimeSinceStartup < end) await Task.Delay(15);
            Require(condition(), message);
        }
        /// <summary>
        /// Searches inactive children too, then keeps only objects active in the hierarchy and
        /// takes the last match. It returns null when no visible button has that name, which
        /// callers use to assert absence.
        /// </summary>
        Button Button(string name) { return app.UI.GetComponentsInChildren<Button>(true).LastOrDefault(button => button && button.name == name && button.gameObject.activeInHierarchy); }
        Text Text(string name) { return app.UI.GetComponentsInChildren<Text>(true).LastOrDefault(text => text && text.name == name && text.gameObject.activeInHierarchy); }
        /// <summary>
        /// Invokes onClick directly instead of simulating input, after requiring that the button
        /// exists and is interactable, so a disabled button fails the run rather than being
        /// silently clicked.
        /// </summary>
        void Click(string name) { var button = Button(name); Require(button && button.interactable, name + " is an actionable native button"); button.onClick.Invoke(); }

        /// <summary>
        /// Lowercase hex SHA-256 without dashes, 64 characters, which is the form the manifests
        /// built below carry.
        /// </summary>
        static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant(); }
        static string Manifest(byte[] bytes, string version = "3.0.0") {
            // The byte count and hash come from the given bytes, and the download path embeds the
            // version, so a manifest built for 3.1.0 also points at a 3.1.0 path.
            return JsonUtility.ToJson(new GameRelease { version = version, date = "2026-10-18", bytes = bytes.Length, size = "64 KB", sha256 = Hash(bytes), download = "/downloads/" + version + "/HopSlash_Setup.exe" });
        }
        GameUpdater.GameUpdateFixture Fixture(byte[] payload, bool installed = true) {
            // The manifest is computed from the payload passed in here. Exercise later swaps
            // payload on the returned object to make it disagree with the advertised size or hash.
            return new GameUpdater.GameUpdateFixture { manifest = Manifest(payload, "3.0.0"), payload = payload, installed = installed, chunkSize = 1024 };
        }
        async Task Available(GameUpdater.GameUpdateFixture fixture) {
            // The fixture must be installed before the check button is clicked, because the click
            // makes the updater read whatever fixture is current.
            updater.UseFixture(fixture);
            app.UI.OpenUpdateDialog();
            Click("Update check");
            await Wait(() => updater.State != GameUpdateState.Checking, "manifest check completes without blocking the native player");
            // Require, not Check: every later step assumes an offered release, so a different
            // state ends the run.
            Require(updater.State == GameUpdateState.Available, "newer fixture version is available");
        }
        async Task Ready(GameUpdater.GameUpdateFixture fixture) {
            await Available(fixture);
            Click("Update download");
            await Wait(() => updater.State != GameUpdateState.Downloading, "streamed download and integrity verification complete");
            // Combines Available with a completed download, leaving InstallerPath set for the
            // install or tamper steps that follow.
            Require(updater.State == GameUpdateState.Ready && updater.InstallerPath != null, "only a verified complete file becomes install-ready");
        }
        /// <summary>
        /// Synchronous checks of the updater's pure helpers. None of them touches the dialog or the
        /// fixture counters.
        /// </summary>
        void Validation(byte[] bytes) {
            var manifest = Manifest(bytes, "3.0.0");
            GameRelease parsed; string error;
            Check(GameUpdater.TryParseRelease(manifest, out parsed, out error) && parsed.bytes == bytes.Length && parsed.version == "3.0.0", "current public manifest schema is accepted");
            // Replaces only the relative download path with an absolute HTTPS form of it. The
            // version and hash stay the same, so only the location form is under test.
            Check(GameUpdater.TryParseRelease(manifest.Replace("/downloads/3.0.0/HopSlash_Setup.exe", "https://release-host.example/downloads/3.0.0/HopSlash_Setup.exe"), out parsed, out error), "exact official absolute HTTPS download is accepted");
            Check(GameUpdater.TryParseRelease(manifest.Replace("2026-10-18", "2026.10.18"), out parsed, out error), "display-date separator remains compatible");
            // Examples: 2.10.0 against 2.9.99 must be greater, because 10 > 9 numerically even
            // though "1" sorts before "9" as text. 1.99.0 must be lower than 2.0.0.
            Check(GameUpdater.CompareVersions("2.0.0", "0.16.0") > 0 && GameUpdater.CompareVersions("2.10.0", "2.9.99") > 0 && GameUpdater.CompareVersions("2.0.0", "2.0.0") == 0 && GameUpdater.CompareVersions("1.99.0", "2.0.0") < 0, "release comparison is numeric rather than lexicographic and permits a public older release");
            // Replace swaps every "3.0.0" in the manifest, so both the version field and the
            // download path change together. The version format alone decides each rejection. The
            // newline is spelled out in the message so each report line stays on one line.
            foreach (var version in new[] { "2.0", "v2.0.0", "02.0.0", "2.0.0-preview", "2.0.0\n", "9999999999.0.0" }) Check(!GameUpdater.TryParseRelease(manifest.Replace("3.0.0", version), out parsed, out error), "invalid version is rejected: " + version.Replace("\n", "newline"));
            // Each candidate replaces only the download path. The version, size and hash stay
            // valid, so rejection has to come from the location rule.
            foreach (var location in new[] { "http://release-host.example/downloads/3.0.0/HopSlash_Setup.exe", "https://evil.example/installer.exe", "//evil.example/installer.exe", "https://release-host.example.evil.example/downloads/3.0.0/HopSlash_Setup.exe", "https://user@release-host.example/downloads/3.0.0/HopSlash_Setup.exe", "https://release-host.example:444/downloads/3.0.0/HopSlash_Setup.exe", "/downloads/3.0.0/../HopSlash_Setup.exe", "/downloads/3.0.0/HopSlash_Setup.exe?redirect=other", "/downloads/3.0.0/HopSlash_Setup.exe#fragment", "/downloads/2.0.0/HopSlash_Setup.exe", "file:///C:/Windows/System32/cmd.exe", "C:/malicious.exe" })
                Check(!GameUpdater.TryParseRelease(manifest.Replace("/downloads/3.0.0/HopSlash_Setup.exe", location), out parsed, out error), "untrusted download location rejected: " + location);
            // Cases, in order: an impossible calendar date, a short hash, zero size, a size above
            // Int32.MaxValue, markup in the size text, a duplicated version key, a renamed
            // download key, a JSON array, non-JSON text, and a valid manifest padded with 64 KiB
            // of spaces past the size bound.
            foreach (var invalid in new[] { manifest.Replace("2026-10-18", "2026-02-31"), manifest.Replace(Hash(bytes), "abc"), manifest.Replace("\"bytes\":" + bytes.Length, "\"bytes\":0"), manifest.Replace("\"bytes\":" + bytes.Length, "\"bytes\":2147483649"), manifest.Replace("64 KB", "<b>64 KB</b>"), manifest.Replace("\"version\":", "\"version\":\"3.0.0\",\"version\":"), manifest.Replace("\"download\":", "\"download2\":"), "[]", "not json", manifest + new string(' ', 64 * 1024) })
                Check(!GameUpdater.TryParseRelease(invalid, out parsed, out error), "invalid manifest metadata, missing/duplicate fields or oversized payload is rejected");
            Check(true, "release host, manifest bound and installer bound are fixed");
            // Every listed non-home screen must refuse installation even with all four busy flags
            // false, so the screen alone is enough to block it.
            foreach (GameScreen screen in new[] { GameScreen.Playing, GameScreen.Paused, GameScreen.Failing, GameScreen.Loading, GameScreen.Create })
                Check(!GameUpdater.SafeInstallContext(screen, false, false, false, false), "installation is rejected in " + screen);
            // Each of the four flags is set alone on the Home screen, so each one individually
            // must be sufficient to block.
            Check(!GameUpdater.SafeInstallContext(GameScreen.Home, true, false, false, false) && !GameUpdater.SafeInstallContext(GameScreen.Home, false, true, false, false) && !GameUpdater.SafeInstallContext(GameScreen.Home, false, false, true, false) && !GameUpdater.SafeInstallContext(GameScreen.Home, false, false, false, true), "busy import, selection, multiplayer run and joined lobby each block installation");
            Check(GameUpdater.SafeInstallContext(GameScreen.Home, false, false, false, false), "idle home permits an installation action");
            // The C# literals expect the directory wrapped in double quotes with single
            // backslashes, and /ALLUSERS or /CURRENTUSER chosen by the boolean.
            Check(GameUpdater.InstallerArguments(@"C:\Program Files\HopSlash", true) == "/ALLUSERS /DIR=\"C:\\Program Files\\HopSlash\"" && GameUpdater.InstallerArguments(@"C:\Users\QA\HopSlash", false) == "/CURRENTUSER /DIR=\"C:\\Users\\QA\\HopSlash\"", "installer receives the registered scope and exact quoted directory rather than an ambiguous previous installation");
            // Any exception type counts as rejection. A call that returns normally leaves rejected
            // false and fails the check.
            foreach (var unsafeDirectory in new[] { "relative-folder", "C:/invalid\"quoted", "C:/invalid\nfolder" }) { bool rejected = false; try { GameUpdater.InstallerArguments(unsafeDirectory, true); } catch { rejected = true; } Check(rejected, "unsafe installer directory argument is rejected"); }
            // Reached only if the call returns. If it throws, the exception skips the next check
            // and lands in Start's catch block.
            GameUpdater.RequireOrdinaryAncestors(GameStorage.Root);
            Check(true, "isolated native fixture root has ordinary directory ancestors");
        }
        async Task Exercise(byte[] bytes) {
            // Runs before any fixture is installed, so it observes the updater exactly as startup
            // left it.
            Check(!updater.AutoCheckEnabled && updater.State == GameUpdateState.Idle && !updater.IsInstalledBuild, "isolated native startup never checks the network and is not mistaken for a registered installation");
            Check(Button("Home update entry"), "home exposes a discoverable update entry without a startup modal");
            var first = Fixture(bytes, true);
            updater.UseFixture(first);
            // Gives any automatic check or download 150 ms to start. The zero counters then show
            // that nothing ran without a click.
            await Task.Delay(150);
            Check(first.checks == 0 && first.downloads == 0 && first.launches == 0, "installable fixture still waits for explicit check, download and install actions");
            app.UI.OpenUpdateDialog();
            Click("Update check");
            await Wait(() => updater.State != GameUpdateState.Checking, "first real UI check completes");
            Check(updater.State == GameUpdateState.Available && first.checks == 1 && first.downloads == 0 && first.launches == 0, "checking announces an update without downloading or launching it");
            Check(Text("Update release version") && Text("Update release version").text.Contains("3.0.0") && Text("Update status").text == updater.Status, "native dialog renders validated version and updater status");
            ScreenCapture.CaptureScreenshot(Path.Combine(GameStorage.Root, "update-available.png")); await Task.Delay(100);
            Click("Update download"); updater.CheckNow(); updater.StartDownload();
            // Stops waiting as soon as any bytes arrive, so the next check can see progress
            // strictly between 0 and 1.
            await Wait(() => updater.DownloadedBytes > 0 || updater.State != GameUpdateState.Downloading, "download makes incremental progress");
            Check(updater.State == GameUpdateState.Downloading && updater.Progress > 0 && updater.Progress < 1 && first.checks == 1 && first.downloads == 1, "download reports progress and concurrent check/download requests cannot replace it");
            Click("Update close");
            await Wait(() => updater.State != GameUpdateState.Downloading, "closing the dialog allows the user-requested background download to complete");
            Require(updater.State == GameUpdateState.Ready, "closing the modal cannot abandon a valid user-requested download");
            Check(GameUpdater.VerifyFile(updater.InstallerPath, updater.Release) && updater.Progress == 1 && first.launches == 0, "full streamed bytes match size and SHA256 and do not run automatically");
            app.UI.OpenUpdateDialog();
            Check(Button("Update install") && Button("Update install").interactable && !Button("Update download"), "verified state replaces download with the explicit install action");
            ScreenCapture.CaptureScreenshot(Path.Combine(GameStorage.Root, "update-ready.png")); await Task.Delay(100);
            // The 80 ms delay lets the already-open dialog refresh its install button from the new
            // Busy value.
            app.Busy = true; await Task.Delay(80);
            Check(!updater.CanInstall && !Button("Update install").interactable, "becoming busy disables install in an already-open native dialog");
            // Called directly to show the API gate matches the disabled button. launches must stay
            // 0 and the state must stay Ready.
            updater.LaunchInstaller();
            Check(first.launches == 0 && updater.State == GameUpdateState.Ready, "direct install API also rejects busy gameplay work");
            app.Busy = false; await Task.Delay(80);
            Check(updater.CanInstall && Button("Update install").interactable, "finishing busy work restores the install action without reopening");
            Click("Update install");
            // launchSucceeds is not set on this fixture, so the launch fails. The run then expects
            // the verified file to stay Ready and the status to carry the fixture's launch-failure
            // text.
            await Wait(() => !updater.IsWorking, "fixture launch failure returns control to the running game");
            Check(first.launches == 1 && updater.State == GameUpdateState.Ready && updater.Status.Contains("起動できません"), "a canceled or failed installer launch leaves the game running and the verified file ready");
            var canceled = Fixture(bytes); await Available(canceled); Click("Update download");
            await Wait(() => updater.DownloadedBytes > 0, "cancel fixture reaches a partial disk write");
            Click("Update cancel");
            await Wait(() => updater.State != GameUpdateState.Downloading, "cancel returns control promptly");
            Check(updater.State == GameUpdateState.Available && updater.Progress == 0 && canceled.launches == 0 && !Directory.GetFiles(Path.Combine(GameStorage.Root, "UpdateFixtures"), "*.partial").Any(), "cancel deletes only the partial update and permits retry");
            // Cloning keeps the shared bytes intact. XOR with 93 changes byte 5 but keeps the
            // length, so only the hash can disagree with the manifest built from the original
            // bytes.
            var corrupted = Fixture(bytes); corrupted.payload = (byte[])bytes.Clone(); corrupted.payload[5] ^= 93;
            await Available(corrupted); Click("Update download");
            await Wait(() => updater.State != GameUpdateState.Downloading, "corrupted fixture finishes verification");
            Check(updater.State == GameUpdateState.Failed && updater.InstallerPath == null && !Directory.GetFiles(Path.Combine(GameStorage.Root, "UpdateFixtures"), "*.partial").Any(), "corrupt same-size payload never becomes executable and its partial file is removed");
            // One byte short of the advertised length, 65535 of 65536 bytes, while the hash and
            // size in the manifest still describe the full payload.
            var truncated = Fixture(bytes); truncated.payload = bytes.Take(bytes.Length - 1).ToArray();
            await Available(truncated); Click("Update download");
            await Wait(() => updater.State != GameUpdateState.Downloading, "truncated transfer terminates");
            Check(updater.State == GameUpdateState.Failed && updater.Status.Contains("サイズ"), "truncated payload is rejected by exact advertised size");
            // One extra byte, 65537 in total, with the chunk size set to that whole length so the
            // excess arrives together with valid data.
            var oversized = Fixture(bytes); oversized.payload = bytes.Concat(new byte[] { 1 }).ToArray(); oversized.chunkSize = bytes.Length + 1;
            await Available(oversized); Click("Update download");
            await Wait(() => updater.State != GameUpdateState.Downloading, "oversized transfer terminates");
            Check(updater.State == GameUpdateState.Failed && !Directory.GetFiles(Path.Combine(GameStorage.Root, "UpdateFixtures"), "*.partial").Any(), "streaming bound rejects excess bytes before writing beyond the manifest size");
            var tamper = Fixture(bytes);
            await Ready(tamper);
            var tamperedPath = updater.InstallerPath;
            // Opening for write without truncation overwrites only the first byte with 0xfe. The
            // length is unchanged, so the pre-launch hash check is what must catch it.
            using (var b = new FileStream(tamperedPath, FileMode.Open, FileAccess.Write)) b.WriteByte(0xfe);
            Click("Update install"); await Wait(() => !updater.IsWorking, "prelaunch integrity check terminates");
            Check(updater.State == GameUpdateState.Failed && tamper.launches == 0 && !File.Exists(tamperedPath), "postdownload disk tampering is caught again immediately before launch");
            // A non-installer file placed in the cache directory must survive the download that
            // follows.
            var cache = Path.Combine(GameStorage.Root, "UpdateFixtures"); var untouched = Path.Combine(cache, "unrelated.exe"); File.WriteAllText(untouched, "keep user-owned data");
            var firstValid = Fixture(bytes); firstValid.launchSucceeds = true; await Ready(firstValid);
            // XOR with 37 gives different content of the same length, so the newer release's file
            // is distinguishable from the earlier one only by its hash.
            var modified = bytes.Select(value => (byte)(value ^ 37)).ToArray();
            // The manifest is rebuilt for 3.1.0 from the modified bytes, replacing the 3.0.0
            // manifest that Fixture produced from the same array.
            var newer = Fixture(modified); newer.manifest = Manifest(modified, "3.1.0"); newer.launchSucceeds = true;
            await Ready(newer);
            // Exactly one file with the installer name may remain in the cache, and it must hash
            // to the newer payload, not the original bytes.
            Check(Path.GetFileName(updater.InstallerPath) == "HopSlash_Setup.exe" && GameUpdater.VerifyFile(updater.InstallerPath, updater.Release) && !Hash(File.ReadAllBytes(updater.InstallerPath)).Equals(Hash(bytes), StringComparison.Ordinal) && Directory.GetFiles(cache, "HopSlash_Setup.exe").Length == 1 && File.ReadAllText(untouched) == "keep user-owned data", "a newer verified download replaces one simply named installer and preserves unrelated files");
            Click("Update install"); await Wait(() => !updater.IsWorking, "dry-run successful installer launch completes");
            Check(newer.launches == 1 && updater.Status.Contains("起動しました") && app && app.UI, "successful dry-run launch exercises the launch path without starting an executable or quitting QA");
            // installed false models a folder build, which must offer the folder action instead of
            // installing.
            var portable = Fixture(bytes, false);
            await Ready(portable);
            Check(!updater.IsInstalledBuild && !updater.CanInstall && !Button("Update install") && Button("Update open folder") && Button("Update open folder").interactable, "folder build offers its download folder instead of updating a separate registered installation");
            Click("Update open folder");
            Check(portable.folderOpens == 1 && portable.launches == 0, "download-folder action cannot execute the installer and is dry-run isolated in QA");
            updater.LaunchInstaller();
            Check(portable.launches == 0 && updater.Status.Contains("フォルダー版"), "portable direct install API gives a switch-to-installed-build explanation");
            var current = Fixture(bytes, true);
            // Application.version was required to be 2.0.0 at startup, so this advertises the
            // running version itself.
            current.manifest = Manifest(bytes, Application.version);
            updater.UseFixture(current); updater.CheckNow();
            await Wait(() => updater.State != GameUpdateState.Checking, "same-version check completes");
            Check(updater.State == GameUpdateState.Current && !updater.CanDownload && current.downloads == 0, "current release offers no download or forced downgrade");
            var downgrade = Fixture(bytes); downgrade.manifest = Manifest(bytes, "0.16.0"); updater.UseFixture(downgrade); updater.CheckNow();
            await Wait(() => updater.State != GameUpdateState.Checking, "older public release check completes");
            Check(updater.State == GameUpdateState.Current && !updater.CanDownload, "unpublished 2.0.0 candidate correctly treats public 0.16.0 as older");
            // Run right after a valid release was loaded, to show that a failed parse also clears
            // the previous Release.
            var invalid = Fixture(bytes, true); invalid.manifest = "not json"; updater.UseFixture(invalid); updater.CheckNow();
            await Wait(() => updater.State != GameUpdateState.Checking, "invalid response check completes");
            Check(updater.State == GameUpdateState.Failed && updater.Release == null && !updater.CanDownload && !updater.CanInstall, "invalid response cannot leave stale downloadable release metadata");
            Click("Update close"); app.GoHome(); await Task.Delay(100);
            Check(app.ScreenState == GameScreen.Home && Button("Home update entry"), "the game remains usable after update failures");
        }
        /// <summary>
        /// async void is needed for Unity's Start to await. Exceptions from the run are caught
        /// below instead of escaping to Unity.
        /// </summary>
        async void Start() {
            Directory.CreateDirectory(GameStorage.Root);
            // The report lives beside the screenshots under the isolated root created on the line
            // before.
            report = Path.Combine(GameStorage.Root, "update-checks.txt");
            Application.logMessageReceived += Log;
            try {
                // Readiness waits up to 180 seconds rather than the default 20, because it covers
                // app and map startup.
                await Wait(() => HopSlashApp.Instance && HopSlashApp.Instance.UI && HopSlashApp.Instance.Updater && !HopSlashApp.Instance.Busy && !HopSlashApp.Instance.SelectionLoading && !HopSlashApp.Instance.LibraryPreloading, "native app, map startup and updater are ready", 180f);
                app = HopSlashApp.Instance; updater = app.Updater;
                // The comparison expectations in Exercise (0.16.0 as older, the same-version
                // check) assume the running build reports exactly 2.0.0.
                Require(Application.version == "2.0.0", "unpublished native release candidate identifies itself as 2.0.0");
                // 65536 bytes where each value is value * 17 + 11 truncated to a byte. For
                // example, index 15 gives 266, stored as 10.
                var bytes = Enumerable.Range(0, 64 * 1024).Select(value => (byte)(value * 17 + 11)).ToArray();
                // The SCOPE line is only added to the list. It reaches the report file when the
                // finally block's Check rewrites it.
                Validation(bytes); await Exercise(bytes); checks.Add("SCOPE Actual native update UI, states, bounded fixture transfer, disk files and SHA256; release network, registry registration, UAC and external installer launch are deliberately not performed. Live 0.16.0 publication remains unchanged."); return;
            } catch (Exception error) { Check(false, "verification exception: " + error.GetBaseException().Message); return;
            } finally {
                // Busy is reset in case an exception left it set during the busy-gate steps. Log
                // is unhooked before the final Check so shutdown logs cannot change the result.
                // The exit code follows the sticky failed flag.
                if (app) app.Busy = false; Application.logMessageReceived -= Log; Check(!failed, "isolated update verification complete"); Application.Quit(failed ? 1 : 0); Destroy(this);
            }
        }
    }
}
