/*
 * Checks a JSON release manifest, downloads a newer installer to a cache folder, verifies its size
 * and SHA-256 hash, and starts it with the registry-recorded install folder before quitting the
 * game. CheckNow runs the Check coroutine, which fetches and parses the manifest through
 * TryParseRelease and sets State to Available or Current. StartDownload runs Download, which
 * streams through BoundedDownload into a .partial file, hashes it on a worker thread and renames
 * it once it matches. LaunchInstaller runs Install, which hashes the file again and then starts
 * the process. The coroutines share State, operation, request, partialPath and the canceled and
 * verifyingInstaller flags, and every visible change raises Changed; a fixture can stand in for
 * the network and the process launch.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace HopSlash
{
    /// <summary>
    /// Checks the public manifest, verifies bounded HTTPS installers, and hands off to
    /// the trusted HopSlash Inno Setup self-update mechanism while the game is closed.
    /// </summary>
    public sealed class GameUpdater : MonoBehaviour
    {
        // HOPSLASH_UPDATE_ORIGIN points the updater at another release server (e.g. the local stand-in
        // in stubs/ReleaseServer); without it the fixed host is used.
        static readonly string Origin = (Environment.GetEnvironmentVariable("HOPSLASH_UPDATE_ORIGIN") ?? "https://downloads.example").TrimEnd('/');
        /// <summary>
        /// Built from Origin, so the override variable also moves the manifest location.
        /// </summary>
        public static readonly string ManifestUrl = Origin + "/release.json";
        /// <summary>
        /// 64 KiB cap on the manifest, enforced both while receiving (BoundedDownload) and when
        /// parsing.
        /// </summary>
        public const int ManifestLimit = 64 * 1024;
        /// <summary>
        /// Upper bound for a declared installer size: 2 GiB, one more than int.MaxValue.
        /// </summary>
        public const long InstallerLimit = 2147483648L;
        /// <summary>
        /// Registry subkey whose InstallLocation value ReadInstallLocation reads in each hive and
        /// view.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{17B2BFF8-A815-4FF5-AFA0-32BDF89225E5}_is1";
        /// <summary>
        /// Exactly three dot-separated parts without leading zeros and at most nine digits each, so
        /// int.Parse in CompareVersions cannot overflow; "1.2.10" matches, "01.2.3" and "1.2" do
        /// not.
        /// </summary>
        static readonly Regex VersionPattern = new Regex(@"\A(?:0|[1-9][0-9]{0,8})\.(?:0|[1-9][0-9]{0,8})\.(?:0|[1-9][0-9]{0,8})\z");
        /// <summary>
        /// A SHA-256 digest written as 64 hex digits in either case.
        /// </summary>
        static readonly Regex HashPattern = new Regex(@"\A[0-9a-fA-F]{64}\z");
        /// <summary>
        /// Matches only the final installer name and its .partial twin; IsOwned uses it to keep
        /// deletes and moves to these two names.
        /// </summary>
        static readonly Regex OwnedFilePattern = new Regex(@"\AHopSlash_Setup\.exe(?:\.partial)?\z");

        /// <summary>
        /// Set by Awake and refreshed by Install; IsInstalledBuild reads the fixture value instead
        /// when one is active.
        /// </summary>
        bool installedBuild;
        /// <summary>
        /// Raised by CancelDownload and polled by Download at each frame and during hashing;
        /// StartDownload clears it.
        /// </summary>
        bool canceled;
        /// <summary>
        /// True from LaunchInstaller until Install finishes or Fail runs; it keeps IsWorking true
        /// while State stays Ready.
        /// </summary>
        bool verifyingInstaller;
        /// <summary>
        /// Once set in OnDestroy, Notify stops raising Changed.
        /// </summary>
        bool destroyed;
        /// <summary>
        /// The running coroutine; OnDestroy stops it, and the state-setting paths clear it when
        /// they finish.
        /// </summary>
        Coroutine operation;
        /// <summary>
        /// In-flight web request, kept so CancelDownload and OnDestroy can abort it; cleared right
        /// after each request returns.
        /// </summary>
        UnityWebRequest request;
        /// <summary>
        /// Temporary download file; OnDestroy and the failure paths delete it, and a successful
        /// move clears it.
        /// </summary>
        string partialPath;
        GameUpdateFixture fixture;
        /// <summary>
        /// Last CanInstall value seen by Update, so Changed fires only when that value flips.
        /// </summary>
        bool observedCanInstall;

        internal sealed class GameUpdateFixture
        {
            internal string manifest;
            internal int checks;
            internal int downloads;
            internal int launches;
            internal int folderOpens;
            internal bool launchSucceeds;
            /// <summary>
            /// Bytes written in place of the network download; empty by default.
            /// </summary>
            internal byte[] payload = System.Array.Empty<byte>();
            /// <summary>
            /// Bytes written per frame; Download treats values below 1 as 1.
            /// </summary>
            internal int chunkSize = 4096;
            /// <summary>
            /// Reported by IsInstalledBuild in place of the registry result.
            /// </summary>
            internal bool installed = true;
        }

        public GameUpdateState State { get; private set; }
        public string Status { get; private set; } = "更新を確認できます";
        public GameRelease Release { get; private set; }
        public float Progress { get; private set; }
        public long DownloadedBytes { get; private set; }
        public string CurrentVersion { get { return Application.version; } }
        public string InstallerPath { get; private set; }
        /// <summary>
        /// Checking and Downloading cover the coroutines; verifyingInstaller covers Install, which
        /// runs while State stays Ready.
        /// </summary>
        public bool IsWorking { get { return State == GameUpdateState.Checking ||
                                             State == GameUpdateState.Downloading || verifyingInstaller; } }
        /// <summary>
        /// Needs a manifest strictly newer than the running build; CompareVersions returns 0 for a
        /// malformed version, so a bad version string never allows a download.
        /// </summary>
        public bool CanDownload { get { return Release != null && CompareVersions(Release.version, CurrentVersion) > 0 &&
                                               !IsWorking && State != GameUpdateState.Ready; } }
        /// <summary>
        /// Periodic checks run only in a normal player build outside the isolated, verification and
        /// smoke modes.
        /// </summary>
        public bool AutoCheckEnabled { get { return !Application.isEditor && !GameStorage.Isolated &&
                                                     !VerificationRunner.Active && !ReleaseSmoke.Active; } }
        public bool IsInstalledBuild { get { return fixture != null ? fixture.installed : installedBuild; } }
        /// <summary>
        /// Combines updater state with the game's own activity through SafeInstallContext; Update
        /// polls it each frame because those game flags change without notifying this class.
        /// </summary>
        public bool CanInstall { get { return State == GameUpdateState.Ready && !verifyingInstaller &&
                                              IsInstalledBuild && SafeInstallContext(); } }

        /// <summary>
        /// Raised on every state, status or progress change unless the object has been destroyed.
        /// </summary>
        public event Action Changed;

        void Awake()
        {
            // Detected once at startup; Install detects again before launching to get the folder
            // and hive.
            installedBuild = DetectInstalledBuild(out _, out _);
        }

        IEnumerator Start()
        {
            // The loop condition is re-read on each pass, so leaving the eligible mode stops later
            // checks.
            if (!AutoCheckEnabled) yield break;
            // First check 8 seconds of real time after start, then every 6 hours (21,600 s),
            // unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(8f);
            while (AutoCheckEnabled)
            {
                // A periodic check never interrupts a download or replaces a Ready or Available
                // result.
                if (State == GameUpdateState.Idle || State == GameUpdateState.Current ||
                    State == GameUpdateState.Failed) CheckNow();
                yield return new WaitForSecondsRealtime(6f * 60f * 60f);
            }
        }

        /// <summary>
        /// Raises Changed only on edges of CanInstall, because that value depends on game screens
        /// and lobby state outside this class.
        /// </summary>
        void Update()
        {
            bool current = CanInstall;
            if (current == observedCanInstall) return;
            observedCanInstall = current;
            Notify();
        }

        void OnDestroy()
        {
            destroyed = true;
            // Abort before stopping the coroutine so the native request ends even though the
            // coroutine's using blocks never get to dispose it.
            request?.Abort();
            if (operation != null) StopCoroutine(operation);
            request?.Dispose();
            request = null;
            // The coroutine is gone, so the half-written .partial file is removed here.
            TryDeleteOwned(partialPath);
        }

        void Notify() { if (!destroyed) Changed?.Invoke(); }

        void Set(GameUpdateState state, string text)
        {
            State = state;
            Status = text;
            Notify();
        }

        /// <summary>
        /// Clearing operation and verifyingInstaller drops IsWorking, so CheckNow or StartDownload
        /// can run again.
        /// </summary>
        void Fail(string text)
        {
            operation = null;
            verifyingInstaller = false;
            Set(GameUpdateState.Failed, text);
        }

        /// <summary>
        /// Compares part by part as integers: "1.10.0" against "1.9.3" gives 10 against 9, a
        /// positive result. Either side failing VersionPattern (null included) returns 0, the same
        /// as equal.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            if (!VersionPattern.IsMatch(left ?? "") || !VersionPattern.IsMatch(right ?? "")) return 0;
            string[] a = left.Split('.'), b = right.Split('.');
            for (int i = 0; i < 3; i++)
            {
                int comparison = int.Parse(a[i], CultureInfo.InvariantCulture)
                    .CompareTo(int.Parse(b[i], CultureInfo.InvariantCulture));
                if (comparison != 0) return comparison;
            }
            return 0;
        }

        public static bool TryParseRelease(string json, out GameRelease release, out string error)
        {
            release = null;
            error = "更新情報の形式が正しくありません";
            // Rejects empty text and anything over 64 KiB counted as UTF-8 bytes, not characters.
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > ManifestLimit) return false;
            string trimmed = json.Trim();
            // A cheap outer-shape check before parsing: the trimmed text must be one JSON object.
            if (!trimmed.StartsWith("{", StringComparison.Ordinal) ||
                !trimmed.EndsWith("}", StringComparison.Ordinal)) return false;
            // Each of the six keys must occur exactly once, so a missing key or a repeated key
            // rejects the manifest; the count is over the raw text, so the key pattern inside a
            // string value also counts.
            foreach (string field in new[] { "version", "date", "bytes", "size", "sha256", "download" })
            {
                if (Regex.Matches(json, "\"" + field + "\"\\s*:").Count != 1) return false;
            }
            GameRelease parsed;
            // Parse exceptions become a plain false with the generic format error.
            try { parsed = JsonUtility.FromJson<GameRelease>(json); }
            catch { return false; }
            // The date may use dots or dashes, the byte count must lie in 1..InstallerLimit, and
            // size is free display text of up to 32 characters without control characters or angle
            // brackets.
            if (parsed == null || !VersionPattern.IsMatch(parsed.version ?? "") ||
                (!DateTime.TryParseExact(parsed.date, "yyyy.MM.dd", CultureInfo.InvariantCulture,
                     DateTimeStyles.None, out _) &&
                 !DateTime.TryParseExact(parsed.date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                     DateTimeStyles.None, out _)) ||
                parsed.bytes <= 0 || parsed.bytes > InstallerLimit ||
                !HashPattern.IsMatch(parsed.sha256 ?? "") || string.IsNullOrWhiteSpace(parsed.size) ||
                parsed.size.Length > 32 || HasControl(parsed.size)) return false;
            // Only the download location gets its own error text, separate from the generic format
            // error.
            if (!TryDownloadUri(parsed, out _)) {
                error = "公式サイトの更新ファイルを確認できません";
                return false;
            }
            // Stored in lower case; VerifyFile still compares ignoring case.
            parsed.sha256 = parsed.sha256.ToLowerInvariant();
            release = parsed;
            // A successful parse leaves error as an empty string.
            error = "";
            return true;
        }

        /// <summary>
        /// Besides control characters, '&lt;' and '&gt;' also count as rejected characters.
        /// </summary>
        static bool HasControl(string value)
        {
            foreach (char c in value) if (char.IsControl(c) || c == '<' || c == '>') return true;
            return false;
        }

        /// <summary>
        /// The manifest's download value must be exactly the expected path for its version, either
        /// relative or prefixed with Origin; for version 1.2.3 that is
        /// "/downloads/1.2.3/HopSlash_Setup.exe". The URI is then built from Origin, and the
        /// authority check fails when Origin carries a path, query or other extra parts.
        /// </summary>
        internal static bool TryDownloadUri(GameRelease release, out Uri uri)
        {
            uri = null;
            string path = "/downloads/" + release.version + "/HopSlash_Setup.exe";
            string declared = release.download ?? "";
            if (declared != path && declared != Origin + path) return false;
            return Uri.TryCreate(Origin + path, UriKind.Absolute, out uri) && uri.GetLeftPart(UriPartial.Authority) == Origin &&
                   uri.UserInfo.Length == 0 &&
                   uri.Query.Length == 0 && uri.Fragment.Length == 0;
        }

        public void CheckNow()
        {
            // Ignored while any operation is running, so at most one coroutine uses request and
            // partialPath.
            if (IsWorking) return;
            operation = StartCoroutine(Check());
        }

        IEnumerator Check()
        {
            // Clears the previous result first, so CanDownload is false for the whole check.
            Release = null;
            InstallerPath = null;
            Progress = 0f;
            DownloadedBytes = 0L;
            Set(GameUpdateState.Checking, "更新を確認しています");
            string json;
            if (fixture != null)
            {
                fixture.checks++;
                // Yields once so the fixture path, like the network path, finishes on a later
                // frame.
                yield return null;
                json = fixture.manifest;
            }
            else using (var handler = new BoundedDownload(ManifestLimit))
            using (var web = new UnityWebRequest(ManifestUrl, "GET", handler, null))
            {
                request = web;
                // The outer using disposes the handler after the request, so the request must not
                // dispose it as well.
                web.disposeDownloadHandlerOnDispose = false;
                // With no redirects allowed, a redirect response fails the 200 check below.
                web.redirectLimit = 0;
                web.timeout = 20;
                yield return web.SendWebRequest();
                request = null;
                // A body over the limit aborts inside BoundedDownload and shows up here as
                // Rejected or a failed result.
                if (web.result != UnityWebRequest.Result.Success || web.responseCode != 200 || handler.Rejected)
                {
                    Fail("更新を確認できませんでした。通信状態を確認して再試行してください");
                    yield break;
                }
                json = handler.Text;
            }
            if (!TryParseRelease(json, out GameRelease release, out string error))
            {
                Release = null;
                Fail(error);
            }
            else
            {
                Release = release;
                Progress = 0f;
                DownloadedBytes = 0L;
                InstallerPath = null;
                // Cleared before Set so Changed listeners already see that nothing is running.
                operation = null;
                Set(CompareVersions(release.version, CurrentVersion) > 0 ? GameUpdateState.Available : GameUpdateState.Current,
                    CompareVersions(release.version, CurrentVersion) > 0 ? "新しいバージョン " + release.version + " を利用できます" : "現在のバージョンは最新です");
            }
        }

        public void StartDownload()
        {
            // CanDownload already excludes running work and a finished Ready download.
            if (!CanDownload) return;
            canceled = false;
            operation = StartCoroutine(Download());
        }

        public void CancelDownload()
        {
            // State stays Downloading during hashing too, so a cancel can also arrive while the
            // file is being verified.
            if (State != GameUpdateState.Downloading) return;
            canceled = true;
            // Aborting finishes the pending request, so the Download loop sees the flag on its
            // next frame.
            request?.Abort();
        }

        string CacheRoot()
        {
            // Fixtures use a separate folder, so verification runs never touch real downloads.
            string root = Path.GetFullPath(Path.Combine(GameStorage.Root,
                fixture == null ? "Updates" : "UpdateFixtures"));
            // Checked before and after CreateDirectory, so directories the call itself creates are
            // checked too; any reparse point throws IOException.
            RequireOrdinaryAncestors(root);
            Directory.CreateDirectory(root);
            RequireOrdinaryAncestors(root);
            return root;
        }

        /// <summary>
        /// Walks from the full path up to the root, skipping directories that do not exist yet.
        /// </summary>
        internal static void RequireOrdinaryAncestors(string path)
        {
            for (var directory = new DirectoryInfo(Path.GetFullPath(path)); directory != null; directory = directory.Parent)
            {
                if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("更新用フォルダーを安全に開けません");
            }
        }

        /// <summary>
        /// Calling CacheRoot creates the folder and may throw, so callers wrap this in try blocks.
        /// </summary>
        string OwnedPath() { return Path.Combine(CacheRoot(), "HopSlash_Setup.exe"); }

        /// <summary>
        /// A path counts as owned when its file name matches OwnedFilePattern, its folder equals
        /// CacheRoot ignoring case, and it is not a reparse point if it exists; it can throw
        /// through CacheRoot.
        /// </summary>
        bool IsOwned(string path)
        {
            if (string.IsNullOrEmpty(path) || !OwnedFilePattern.IsMatch(Path.GetFileName(path))) return false;
            string full = Path.GetFullPath(path);
            if (!string.Equals(Path.GetDirectoryName(full), CacheRoot(), StringComparison.OrdinalIgnoreCase)) return false;
            return !File.Exists(full) || !File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint);
        }

        void TryDeleteOwned(string path)
        {
            // Errors are swallowed so cleanup never breaks the caller's flow.
            try { if (IsOwned(path) && File.Exists(path)) File.Delete(path); } catch { }
        }

        IEnumerator Download()
        {
            // Captured locally because a new check could replace Release while this coroutine
            // waits.
            GameRelease release = Release;
            string final;
            try
            {
                final = OwnedPath();
                partialPath = final + ".partial";
                // Both names are checked before anything is written; a stale .partial from an
                // earlier run is then removed.
                if (!IsOwned(final) || !IsOwned(partialPath)) throw new IOException();
                TryDeleteOwned(partialPath);
            }
            catch
            {
                Fail("更新ファイルの保存先を開けません。空き容量とアクセス権を確認してください");
                yield break;
            }
            Progress = 0f;
            DownloadedBytes = 0L;
            Set(GameUpdateState.Downloading, "更新をダウンロードしています");
            string failure = null;
            // Writes one chunk per frame: a 10,000-byte payload with 4096-byte chunks takes three
            // frames of 4096, 4096 and 1808 bytes.
            if (fixture != null)
            {
                fixture.downloads++;
                FileStream file = null;
                try { file = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None); }
                catch { failure = "更新ファイルを保存できませんでした"; }
                if (file != null) using (file)
                {
                    int offset = 0;
                    while (!canceled && offset < fixture.payload.Length)
                    {
                        int count = Math.Min(Math.Max(1, fixture.chunkSize), fixture.payload.Length - offset);
                        // Stops before writing past the declared size, mirroring the limit
                        // BoundedDownload enforces.
                        if (DownloadedBytes + count > release.bytes) { failure = "更新ファイルのサイズが一致しません"; break; }
                        try { file.Write(fixture.payload, offset, count); }
                        catch { failure = "更新ファイルを保存できませんでした"; break; }
                        offset += count;
                        DownloadedBytes += count;
                        Progress = (float)DownloadedBytes / release.bytes;
                        Notify();
                        yield return null;
                    }
                }
            }
            else
            {
                BoundedDownload handler = null;
                // The constructor creates the .partial file, so a failure here is reported as a
                // save failure.
                try { handler = new BoundedDownload(release.bytes, partialPath); }
                catch { failure = "更新ファイルを保存できませんでした"; }
                if (handler != null) using (handler)
                using (var web = new UnityWebRequest(new Uri(Origin + "/downloads/" + release.version + "/HopSlash_Setup.exe"),
                    "GET", handler, null))
                {
                    request = web;
                    web.disposeDownloadHandlerOnDispose = false;
                    web.redirectLimit = 0;
                    // 600-second overall limit; the loop below also aborts a stalled transfer.
                    web.timeout = 600;
                    UnityWebRequestAsyncOperation pending = web.SendWebRequest();
                    // Real time of the last progress; if the byte count stays unchanged for over
                    // 45 seconds the request is aborted.
                    float lastData = Time.realtimeSinceStartup;
                    long previous = 0L;
                    while (!pending.isDone && !canceled)
                    {
                        DownloadedBytes = handler.Count;
                        Progress = (float)DownloadedBytes / release.bytes;
                        if (DownloadedBytes != previous) { previous = DownloadedBytes; lastData = Time.realtimeSinceStartup; }
                        if (Time.realtimeSinceStartup - lastData > 45f)
                        {
                            web.Abort();
                            failure = "ダウンロードが停止しました。通信状態を確認して再試行してください";
                            break;
                        }
                        Notify();
                        yield return null;
                    }
                    // Covers a cancel that arrives in the same frame the request completes.
                    if (canceled) web.Abort();
                    request = null;
                    DownloadedBytes = handler.Count;
                    // Only reports a network failure when no stall or cancel explained the stop.
                    if (!canceled && failure == null && (web.result != UnityWebRequest.Result.Success ||
                        web.responseCode != 200 || handler.Rejected))
                        failure = "ダウンロードできませんでした。通信状態と空き容量を確認してください";
                }
            }
            if (canceled)
            {
                TryDeleteOwned(partialPath);
                partialPath = null;
                operation = null;
                Progress = 0f;
                DownloadedBytes = 0L;
                Set(GameUpdateState.Available, "ダウンロードを中止しました");
                yield break;
            }
            // The byte count must equal the declared size exactly; a shorter body fails here even
            // on a 200 response.
            if (failure == null && DownloadedBytes != release.bytes) failure = "更新ファイルのサイズが一致しません";
            if (failure != null) { TryDeleteOwned(partialPath); partialPath = null; Fail(failure); yield break; }
            Status = "更新ファイルを検証しています";
            Notify();
            // Hashing up to 2 GiB runs on the thread pool so frames keep rendering; the lambda
            // reads the partialPath field.
            Task<bool> verification = Task.Run(() => VerifyFile(partialPath, release));
            while (!verification.IsCompleted && !canceled) yield return null;
            if (canceled || verification.IsFaulted || !verification.Result)
            {
                while (!verification.IsCompleted) yield return null;
                TryDeleteOwned(partialPath);
                partialPath = null;
                operation = null;
                if (canceled) { Progress = 0f; Set(GameUpdateState.Available, "ダウンロードを中止しました"); }
                else Fail("更新ファイルの検証に失敗しました。再ダウンロードしてください");
                yield break;
            }
            try
            {
                // Ownership is checked again before replacing the final file, which is deleted
                // first because File.Move does not overwrite.
                if (!IsOwned(final) || !IsOwned(partialPath)) throw new IOException();
                TryDeleteOwned(final);
                File.Move(partialPath, final);
                partialPath = null;
                InstallerPath = final;
                // Other files in the folder go through TryDeleteOwned, so only names matching
                // OwnedFilePattern, in practice a leftover .partial, are removed.
                foreach (string leftover in Directory.GetFiles(CacheRoot()))
                    if (leftover != final) TryDeleteOwned(leftover);
            }
            catch
            {
                TryDeleteOwned(partialPath);
                partialPath = null;
                Fail("検証済みの更新ファイルを保存できませんでした");
                yield break;
            }
            Progress = 1f;
            operation = null;
            Set(GameUpdateState.Ready, "ダウンロードが完了しました");
        }

        /// <summary>
        /// Checks existence, exact length and that the path is not a reparse point before hashing;
        /// any exception returns false.
        /// </summary>
        internal static bool VerifyFile(string path, GameRelease release)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path) ||
                    new FileInfo(path).Length != release.bytes ||
                    File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) return false;
                // BitConverter writes uppercase pairs joined by dashes, so the dashes are removed
                // and case is ignored when comparing.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var hash = SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "")
                        .Equals(release.sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Installing is blocked by any busy, selection, multiplayer or lobby flag and on the
        /// Playing, Paused, Failing, Loading and Create screens.
        /// </summary>
        internal static bool SafeInstallContext(GameScreen screen, bool busy, bool selecting, bool multiplayer, bool inLobby)
        {
            return !busy && !selecting && !multiplayer && !inLobby && screen != GameScreen.Playing && screen != GameScreen.Paused && screen != GameScreen.Failing && screen != GameScreen.Loading && screen != GameScreen.Create;
        }

        bool SafeInstallContext()
        {
            var app = HopSlashApp.Instance;
            // Without an app instance the answer is false; the multiplayer object may be absent,
            // so its checks are guarded.
            return app ? SafeInstallContext(app.ScreenState, app.Busy || app.YouTubeBusy ||
                (app.Multi && app.Multi.Busy), app.SelectionLoading, app.IsMultiplayerRun,
                app.Multi && app.Multi.Service?.Current != null) : false;
        }

        public void LaunchInstaller()
        {
            // Both checks also run again inside Install after the hash check, because game state
            // can change while the file is hashed.
            if (State != GameUpdateState.Ready || verifyingInstaller) return;
            if (!IsInstalledBuild) { Status = "フォルダー版では自動適用できません。インストール版へ切り替えると次回からゲーム内更新を利用できます"; Notify(); return; }
            if (!SafeInstallContext()) { Status = "プレイや作成を終了し、マルチの部屋を退出してから更新してください"; Notify(); return; }
            // Set before the coroutine starts so IsWorking is already true when this call returns.
            verifyingInstaller = true;
            operation = StartCoroutine(Install());
        }

        public void OpenDownloadFolder()
        {
            // Only a finished Ready download, with no work running, can be opened.
            if (State != GameUpdateState.Ready || IsWorking) return;
            try
            {
                if (!IsOwned(InstallerPath) || !File.Exists(InstallerPath)) throw new IOException();
                if (fixture != null) { fixture.folderOpens++; return; }
                // Opens the cache folder through the shell, not the installer itself.
                var process = new ProcessStartInfo { FileName = Path.GetDirectoryName(InstallerPath), UseShellExecute = true };
                Process.Start(process);
            }
            catch
            {
                Status = "更新ファイルの保存先を開けませんでした"; Notify();
            }
        }

        IEnumerator Install()
        {
            Status = "インストール前に更新ファイルを確認しています"; Notify();
            // Path and release are captured before the first yield so later changes to the
            // properties do not affect this run.
            string path = InstallerPath;
            GameRelease release = Release;
            bool owned;
            // IsOwned runs here, not inside the task, and any exception counts as not owned.
            try { owned = IsOwned(path); } catch { owned = false; }
            // The file is hashed again because it may have changed since the download finished.
            Task<bool> check = Task.Run(() => owned && VerifyFile(path, release));
            while (!check.IsCompleted) yield return null;
            if (check.IsFaulted || !check.Result)
            {
                // A file that fails the check is deleted and the Ready state is dropped through
                // Fail.
                InstallerPath = null; TryDeleteOwned(path);
                Fail("保存した更新ファイルが変更されています。再ダウンロードしてください");
                yield break;
            }
            // Game state may have changed during hashing, so the guards from LaunchInstaller are
            // applied again; State stays Ready for a later retry.
            if (!IsInstalledBuild || !SafeInstallContext())
            {
                verifyingInstaller = false; operation = null;
                Status = "プレイや作成を終了し、マルチの部屋を退出してから更新してください"; Notify();
                yield break;
            }
            bool launched = false;
            try
            {
                if (fixture != null)
                {
                    fixture.launches++;
                    launched = fixture.launchSucceeds;
                }
                else
                {
                    // Reads the registry again to get the install folder and whether the match
                    // came from the machine hive.
                    installedBuild = DetectInstalledBuild(out string directory, out bool allUsers);
                    if (!installedBuild) throw new InvalidOperationException();
                    var process = new ProcessStartInfo { FileName = path, UseShellExecute = true };
                    process.WorkingDirectory = Path.GetDirectoryName(path);
                    process.Arguments = InstallerArguments(directory, allUsers);
                    // A null process from Process.Start counts as a failed launch.
                    using (Process started = Process.Start(process)) launched = started != null;
                }
            }
            catch { launched = false; }
            verifyingInstaller = false; operation = null;
            Status = launched ? "インストーラーを起動しました" : "インストーラーを起動できませんでした。再試行してください";
            Notify();
            // Quitting right after a successful launch closes the game; fixture runs never quit.
            if (launched && fixture == null) Application.Quit();
        }

        /// <summary>
        /// Builds the installer switches: "C:\Games\Example\" with allUsers false gives
        /// /CURRENTUSER /DIR="C:\Games\Example". Relative paths, double quotes, control characters
        /// and angle brackets throw ArgumentException.
        /// </summary>
        internal static string InstallerArguments(string directory, bool allUsers)
        {
            string full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Path.IsPathRooted(directory) || full.IndexOf('"') >= 0 || HasControl(full))
                throw new ArgumentException("Invalid install directory");
            return (allUsers ? "/ALLUSERS" : "/CURRENTUSER") + " /DIR=\"" + full + "\"";
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegGetValueW", SetLastError = false, ExactSpelling = true)]
        static extern int RegGetValueW(IntPtr key, string subkey, string value, uint flags,
            out uint type, [Out] byte[] data, ref uint bytes);

        /// <summary>
        /// Calls RegGetValueW twice: first with no buffer to learn the size, then to fill it. Both
        /// calls require type 1 and an even byte count from 2 to 65536 ending in two zero bytes,
        /// which are dropped; for example 20 bytes give 9 characters. Embedded NULs or control
        /// characters return null.
        /// </summary>
        static string ReadInstallLocation(IntPtr hive, uint view)
        {
            uint bytes = 0;
            if (RegGetValueW(hive, UninstallKey, "InstallLocation", 2u | view, out uint type, null, ref bytes) != 0 ||
                type != 1u || bytes < 2u || bytes > 65536u || (bytes & 1u) != 0u) return null;
            var data = new byte[bytes];
            if (RegGetValueW(hive, UninstallKey, "InstallLocation", 2u | view, out type, data, ref bytes) != 0 ||
                type != 1u || bytes < 2u || bytes > data.Length || (bytes & 1u) != 0u ||
                data[bytes - 2] != 0 || data[bytes - 1] != 0) return null;
            string value = Encoding.Unicode.GetString(data, 0, (int)bytes - 2);
            return value.IndexOf('\0') < 0 && !HasControl(value) ? value : null;
        }

        /// <summary>
        /// The game counts as installed only when its folder, the parent of the data folder,
        /// matches a registry InstallLocation ignoring case and trailing separators. The loop tries
        /// the machine hive then the user hive, two views each, four lookups in all, and the first
        /// match wins.
        /// </summary>
        static bool DetectInstalledBuild(out string directory, out bool allUsers)
        {
            directory = null; allUsers = false;
            if (GameStorage.Isolated) return false;
            string game = Path.GetFullPath(Path.GetDirectoryName(Application.dataPath))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            IntPtr machine = new IntPtr(unchecked((int)0x80000002));
            IntPtr user = new IntPtr(unchecked((int)0x80000001));
            var hives = new[] { machine, user };
            // Exceptions from one lookup are swallowed so the remaining hives and views are still
            // tried.
            for (int hiveIndex = 0; hiveIndex < hives.Length; hiveIndex++) foreach (uint view in new[] { 0x00010000u, 0x00020000u })
            {
                try
                {
                    string configured = ReadInstallLocation(hives[hiveIndex], view);
                    if (string.IsNullOrWhiteSpace(configured)) continue;
                    string installed = Path.GetFullPath(configured)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (string.Equals(game, installed, StringComparison.OrdinalIgnoreCase))
                    { directory = game; allUsers = hives[hiveIndex] == machine; return true; }
                }
                catch { }
            }
            return false;
        }

        /// <summary>Replaces manifest authority with a memory-only release fixture during an explicitly isolated native verification run.</summary>
        internal void UseFixture(GameUpdateFixture value)
        {
            // Fixtures are refused unless the player build is isolated, the verification runner is
            // active and the --verify-updates argument is present.
            if (Application.isEditor || !GameStorage.Isolated || !VerificationRunner.Active ||
                !Array.Exists(Environment.GetCommandLineArgs(), arg => arg == "--verify-updates"))
                throw new InvalidOperationException("Updater fixtures require an explicitly isolated native verification run.");
            if (IsWorking) throw new InvalidOperationException("Finish or cancel the current operation before replacing its fixture.");
            // Earlier results are cleared so nothing from the real manifest carries into the
            // fixture run.
            fixture = value ?? throw new ArgumentNullException(nameof(value));
            Release = null;
            InstallerPath = null;
            Progress = 0f;
            DownloadedBytes = 0L;
            operation = null;
            Set(GameUpdateState.Idle, "更新を確認できます");
        }

        /// <summary>
        /// A download handler that stops the transfer once the byte count would pass a limit; it
        /// buffers in memory, or writes to a file when given a path.
        /// </summary>
        sealed class BoundedDownload : DownloadHandlerScript
        {
            readonly long limit;
            readonly Stream stream;
            public long Count { get; private set; }
            public bool Rejected { get; private set; }
            public string Text { get { return stream is MemoryStream memory ? Encoding.UTF8.GetString(memory.ToArray()) : ""; } }
            /// <summary>
            /// The 64 KiB array given to the base class is the receive buffer reused for each
            /// chunk.
            /// </summary>
            public BoundedDownload(long maximum, string path = null) : base(new byte[65536])
            {
                limit = maximum;
                // With a path the file is created at once, replacing any existing file of that
                // name.
                stream = path != null ? new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None) :
                         (Stream)new MemoryStream();
            }
            /// <summary>
            /// Returning false tells the request to stop; once Rejected, every later chunk is
            /// refused too.
            /// </summary>
            protected override bool ReceiveData(byte[] data, int length)
            {
                if (Rejected) return false;
                if (length <= 0) return true;
                // The check happens before writing, so Count never passes limit.
                if (data == null || length > data.Length || Count + length > limit) { Rejected = true; return false; }
                try { stream.Write(data, 0, length); Count += length; return true; }
                catch { Rejected = true; return false; }
            }
            /// <summary>
            /// A declared length over the limit marks the transfer rejected before any body
            /// arrives.
            /// </summary>
            protected override void ReceiveContentLengthHeader(ulong length)
            {
                if (length > (ulong)limit) Rejected = true;
            }
            protected override void CompleteContent()
            {
                // A flush failure marks the download rejected, so callers treat it as failed.
                try { stream.Flush(); } catch { Rejected = true; }
            }
            /// <summary>
            /// Disposes the stream as well, closing the file so it can be verified or moved.
            /// </summary>
            public override void Dispose() { stream.Dispose(); base.Dispose(); }
        }
    }
}
