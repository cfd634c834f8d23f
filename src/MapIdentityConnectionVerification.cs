/*
 * Drives the live app through map-identity and connection-cancel scenarios and writes PASS/FAIL
 * lines to a report file. It runs only when storage is isolated and the "--verify-map-identity"
 * argument is present. Begin spawns the component after scene load. Start is a coroutine that
 * waits for a selected song with analysis and current charts, then prepares room maps from copies
 * of that song, resolves and installs them, and compares the results against the library. It then
 * swaps in ConnectionFixture as the multiplayer service, holds connect and join open, and presses
 * cancel controls; outside the editor Finish quits with exit code 1 if any check failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
namespace HopSlash
{
    // Debug-only isolated audio-sharing/cancel verifier. It never runs unless explicitly requested.
    public sealed class MapIdentityConnectionVerification : MonoBehaviour
    {
        /// <summary>
        /// In-memory room service with a single room. While connectHold or joinHold is non-null,
        /// Connect or Join awaits it; while null they finish at once. Join records the generation
        /// on entry, and CancelPendingConnection bumps it, so a cancel made during the hold makes
        /// Join throw OperationCanceledException instead of setting Current and Lobby.
        /// </summary>
        private sealed class ConnectionFixture : ILobbyRoomService, IRoomService, IDisposable, ICancelableRoomConnection
        {
            /// <summary>
            /// The only listing Search returns, and the room passed to the join dialog and to Enter
            /// below.
            /// </summary>
            public readonly RoomListing room = new RoomListing
            { id = "identity-room", ownerId = "host", name = "Cancel fixture", hostName = "Host", members = 1, limit = 8 };
            /// <summary>
            /// The scenarios complete these with TrySetResult after cancelling, to simulate a
            /// server answer that arrives too late.
            /// </summary>
            public TaskCompletionSource<bool> connectHold, joinHold;
            int generation;
            /// <summary>
            /// Read by the checks: cancels must be exactly 1 after one cancel press, and joins must
            /// stay 0 after a cancelled connect.
            /// </summary>
            public int joins, cancels;
            public bool Connected { get; private set; }
            public RoomListing Current { get; private set; }
            public LobbySnapshot Lobby { get; private set; }
            public string LocalUserId => "local";
            public event Action Changed;
            /// <summary>
            /// Has no generation check, so a connect released after a cancel still sets Connected;
            /// ignoring that late result is left to the caller.
            /// </summary>
            public async Task Connect(MultiplayerProfile profile)
            {
                if (connectHold != null)
                    await connectHold.Task;
                Connected = true;
            }
            public Task<IReadOnlyList<RoomListing>> Search() => Task.FromResult<IReadOnlyList<RoomListing>>(new[] { room });
            public Task Create(HostRoomSettings settings, MultiplayerProfile profile) => Task.CompletedTask;
            public async Task Join(RoomListing value, string password, MultiplayerProfile profile)
            {
                joins++;
                // Example: joins becomes 1 and revision is 0; a cancel during the hold makes
                // generation 1; on release 0 != 1, so it throws and membership stays null.
                int revision = generation;
                if (joinHold != null)
                    await joinHold.Task;
                if (revision != generation)
                    throw new OperationCanceledException();
                Current = value;
                // The snapshot lists both "host" and "local", so the local user appears as a
                // member after a successful join.
                Lobby = new LobbySnapshot { roomId = value.id, ownerId = value.ownerId, name = value.name, members = new List<LobbyMember> { new LobbyMember { id = "host", name = "Host" }, new LobbyMember { id = "local", name = "Local" } } };
                Changed?.Invoke();
            }
            public void CancelPendingConnection() { generation++; cancels++; }
            public Task Leave() { Current = null; Lobby = null; Changed?.Invoke(); return Task.CompletedTask; }
            public Task Act(LobbyAction action) => Task.CompletedTask;
            public Task KickMember(string id) => Task.CompletedTask;
            /// <summary>
            /// Returns a faulted task, so any download attempted in these scenarios surfaces as an
            /// error instead of quietly succeeding.
            /// </summary>
            public Task<string> DownloadMap(RoomMap map, Action<float> progress) => Task.FromException<string>(new InvalidOperationException("Unexpected download in identity fixture"));
            public void Tick() { }
            public void Dispose() { }
        }

        /// <summary>
        /// Accumulated report lines. The failed flag only ever moves from false to true, so one
        /// FAIL decides the exit code.
        /// </summary>
        readonly List<string> checks = new List<string>();
        HopSlashApp app;
        string directory, report;
        bool failed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (GameStorage.Isolated && Environment.GetCommandLineArgs().Contains("--verify-map-identity"))
            {
                VerificationRunner.Active = true;
                new GameObject("Isolated map identity and connection cancellation").AddComponent<MapIdentityConnectionVerification>();
            }
        }
        /// <summary>
        /// Rewrites the whole report on every check, so the file still holds every result recorded
        /// so far if the run stops early.
        /// </summary>
        void Check(bool ok, string text) { failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + text); File.WriteAllLines(report, checks); }
        /// <summary>
        /// Turns any logged error or exception into a FAIL, so a runtime error fails the run even
        /// when every explicit check passes.
        /// </summary>
        void Log(string message, string stack, LogType type) { if (type == LogType.Error || type == LogType.Exception) Check(false, "runtime: " + message); }
        /// <summary>
        /// Returns the first active button whose GameObject name matches exactly, or null. This is
        /// why callers test the result before invoking it.
        /// </summary>
        Button Control(string name) => app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == name && b.gameObject.activeInHierarchy);
        /// <summary>
        /// Polls once per frame for up to 90 real seconds. A timed-out task is not completed
        /// successfully and is recorded as FAIL; a faulted task appends its base exception message.
        /// The trailing frame lets UI reacting to the result update.
        /// </summary>
        IEnumerator Wait(Task work, string text)
        {
            float until = Time.realtimeSinceStartup + 90;
            while (!work.IsCompleted && Time.realtimeSinceStartup < until) yield return null;
            Check(work.IsCompletedSuccessfully, text + (work.IsFaulted ? " / " + work.Exception.GetBaseException().Message : ""));
            yield return null;
        }
        /// <summary>
        /// Builds a new library entry with a fresh GUID id but the same audio path, analysis and
        /// content hash. Each note is copied through a JSON round trip, so editing the copy's notes
        /// leaves the source chart untouched. Null chart slots stay null.
        /// </summary>
        static SongEntry Copy(SongEntry song, string title, string artist) => new SongEntry
        {
            id = Guid.NewGuid().ToString("N"), title = title, artist = artist, mapper = "Identity QA",
            path = song.path, imagePath = song.imagePath, difficultyMask = song.difficultyMask,
            analysis = song.analysis, contentHash = song.contentHash, bpmOverride = song.bpmOverride,
            charts = song.charts.Select(c => c == null ? null : c.Select(n => JsonUtility.FromJson<SlashNote>(JsonUtility.ToJson(n))).ToList()).ToArray(),
            chartBpm = song.chartBpm, chartWideJumps = song.chartWideJumps
        };
        /// <summary>
        /// Independent copy through JSON round trip, so a field changed on the clone does not alter
        /// the map it came from.
        /// </summary>
        static RoomMap Clone(RoomMap map) => JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(map));

        IEnumerator Start()
        {
            directory = GameStorage.Root;
            Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "identity-connection-checks.txt");
            Application.logMessageReceived += Log;
            // Gives the app up to 180 real seconds to finish loading and to select a song with
            // analysis and current charts.
            float deadline = Time.realtimeSinceStartup + 180;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading || HopSlashApp.Instance.LibraryPreloading
                    || HopSlashApp.Instance.Selected?.analysis == null || !HopSlashApp.Instance.Selected.HasCurrentCharts)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            app = HopSlashApp.Instance;
            // Without a prepared source song none of the scenarios can run, so this records one
            // failure and stops.
            if (!app || app.Selected?.analysis == null)
            {
                Check(false, "native source map prepared");
                Finish();
                yield break;
            }
            SongEntry source = app.Selected;
            // Calls GetChart for every difficulty slot from 0 to 7 that the song has, before the
            // availability check below.
            for (int difficulty = 0; difficulty < 8; difficulty++)
                if (source.HasDifficulty(difficulty))
                    source.GetChart(difficulty);
            Check(source.HasCurrentCharts && File.Exists(source.path), "native source audio and charts are available");

            // Same content under a different name and artwork.
            SongEntry renamed = Copy(source, "Remote renamed same content", "Identity Fixture Artist");
            // Packages difficulty 2 with the Mirror mod. The copy differs from the source only in
            // id, title, artist and mapper, so its content identities should match the library
            // entry.
            Task<RoomMap> prepare = LobbyMapTransfer.Prepare(renamed, 2, PlayMods.Mirror);
            yield return Wait(prepare, "remote identity package prepared");
            // Every later step needs the prepared map, so a failed preparation ends the run here.
            if (!prepare.IsCompletedSuccessfully) { Finish(); yield break; }
            RoomMap map = prepare.Result;
            Check(LobbyMapTransfer.IsHash(map.audioHash) && LobbyMapTransfer.IsHash(map.chartHash) && LobbyMapTransfer.IsHash(map.metadataHash) && map.duration > 0,
                "advertised audio/chart/metadata identities and duration are present");
            Task<SongEntry> exact = LobbyMapTransfer.ResolveLocal(map, app.Songs);
            yield return Wait(exact, "existing local audio and exact charts resolve without download");
            Check(exact.Result == source && app.Multi.HasMap(map), "same content with different remote title and artwork reuses the existing library entry");
            // Baseline count: installing the same content must leave it unchanged, and the custom
            // variant below must raise it by exactly one.
            int count = app.Songs.Count;
            Task<SongEntry> install = app.InstallLobbyMap(map, LobbyMapTransfer.PackagePath(map.packageHash), null);
            yield return Wait(install, "same-content install returns existing map");
            Check(install.Result == source && app.Songs.Count == count, "same audio/chart identity never creates a second song");

            // Title and artist shortcut.
            RoomMap byName = Clone(map);
            byName.title = source.title;
            byName.artist = source.artist;
            // Filler 64-character values that cannot match the source's hashes, so any match can
            // only come from title and artist.
            byName.audioHash = new string('c', 64);
            byName.chartHash = new string('d', 64);
            byName.packageHash = new string('e', 64);
            Check(LobbyMapTransfer.FindLocalSource(byName, app.Songs, false) == source, "complete nonempty title and artist match explicitly reuses the user's existing map despite different remote hashes");
            RoomMap cased = Clone(byName);
            // Upper-cases the title and adds a trailing space; an exact comparison must then
            // reject it.
            cased.title = source.title.ToUpperInvariant() + " ";
            Check(LobbyMapTransfer.FindLocalSource(cased, new[] { source }, false) == null, "name matching is exact and does not normalize case or whitespace");
            SongEntry noArtist = Copy(source, source.title, "");
            RoomMap blankArtist = Clone(byName);
            blankArtist.artist = "";
            Check(LobbyMapTransfer.FindLocalSource(blankArtist, new[] { noArtist }, false) == null, "empty artists do not reduce duplicate detection to a title-only match");
            SongEntry missingDifficulty = Copy(source, source.title, source.artist);
            // A mask of 1 keeps only bit 0, so difficulty 2, which the map requests, is absent
            // from this entry.
            missingDifficulty.difficultyMask = 1;
            Check(LobbyMapTransfer.FindLocalSource(byName, new[] { missingDifficulty }, false) == null, "title/artist shortcut requires the requested difficulty to exist");

            // Custom chart over the same audio.
            SongEntry custom = Copy(source, "Remote exact custom chart", "Custom Fixture Artist");
            // Moves the first note of difficulty 2 by 0.5 on the copy only, giving the same audio
            // a different chart.
            custom.charts[2][0].x += 0.5f;
            Task<RoomMap> customPrepare = LobbyMapTransfer.Prepare(custom, 2, PlayMods.NoFail);
            yield return Wait(customPrepare, "custom chart variant package prepared");
            if (!customPrepare.IsCompletedSuccessfully) { Finish(); yield break; }
            RoomMap variant = customPrepare.Result;
            Check(variant.audioHash == map.audioHash && variant.chartHash != map.chartHash, "same audio with an edited custom note receives a different chart identity");
            RoomMap renamedVariant = Clone(variant);
            renamedVariant.title = "Different old custom title";
            renamedVariant.artist = "Different old custom artist";
            // Saves y, edits the note in place, checks that the cached chart identity no longer
            // matches, then restores y so the later lookups and installs use the chart the variant
            // was prepared from.
            float y = custom.charts[2][0].y;
            custom.charts[2][0].y += 0.25f;
            Check(LobbyMapTransfer.FindLocalSource(renamedVariant, new[] { custom }, false) == null, "in-place note edits invalidate cached chart identity even without replacing the charts array");
            custom.charts[2][0].y = y;
            Task<SongEntry> lookup = LobbyMapTransfer.ResolveLocal(variant, app.Songs);
            yield return Wait(lookup, "custom chart lookup completes");
            Check(lookup.Result == null, "different custom charts are not mislabeled as an exact content match");
            Task<SongEntry> audio = LobbyMapTransfer.ResolveAudio(variant, app.Songs);
            yield return Wait(audio, "existing audio resolves for metadata-only download");
            Check(audio.Result == source, "custom chart shares the existing verified audio instead of retransmitting it");
            // Validates the metadata package that Prepare stored for this package hash, before it
            // is installed.
            yield return Wait(LobbyMapTransfer.ValidateMetadata(variant, LobbyMapTransfer.MetadataPath(variant.packageHash)), "metadata package passes size/hash/chart/whitelist validation");
            // Passes the source's audio path, so the install reuses existing audio instead of
            // needing a downloaded audio file.
            Task<SongEntry> installed = app.InstallLobbyMap(variant, LobbyMapTransfer.MetadataPath(variant.packageHash), source.path);
            yield return Wait(installed, "metadata-only variant installs with existing audio");
            if (!installed.IsCompletedSuccessfully) { Finish(); yield break; }
            // The new entry must point at the source audio path, and no audio.wav may be written
            // into the installed map folder.
            Check(installed.Result != source && installed.Result.path == source.path && app.Songs.Count == count + 1
                  && !File.Exists(Path.Combine(GameStorage.Root, "Online", "InstalledMaps", variant.packageHash, "audio.wav")),
                "custom variant adds one chart entry while retaining the same audio file path");
            // Compares serialized note arrays, so any change to any note field makes the strings
            // differ.
            Check(JsonUtility.ToJson(new LobbyMapTransfer.ChartData { notes = installed.Result.GetChart(2).ToArray() }) == JsonUtility.ToJson(new LobbyMapTransfer.ChartData { notes = custom.GetChart(2).ToArray() }),
                "metadata-only install preserves every original custom note");
            // JSON round trip stands in for library serialization; TryRestore must rebuild the
            // entry with the shared audio path and the edited note.
            SongEntry restored = JsonUtility.FromJson<SongEntry>(JsonUtility.ToJson(installed.Result));
            Check(LobbyMapTransfer.TryRestore(restored) && restored.path == source.path && restored.GetChart(2)[0].x == custom.GetChart(2)[0].x, "shared-audio custom charts restore after library serialization");
            Task<SongEntry> repeat = app.InstallLobbyMap(variant, LobbyMapTransfer.MetadataPath(variant.packageHash), source.path);
            yield return Wait(repeat, "repeated metadata-only install resolves existing chart entry");
            Check(repeat.Result == installed.Result && app.Songs.Count == count + 1, "repeated custom variant does not create another entry");

            // Cancelling a pending connection.
            var fixture = new ConnectionFixture { connectHold = new TaskCompletionSource<bool>() };
            app.Multi.UseVerificationService(fixture);
            app.Multi.SaveProfile("Local");
            app.Multi.Page = MultiPage.Rooms;
            app.GoMulti();
            Task search = app.Multi.Refresh();
            // One frame lets the UI build the cancel button before it is looked up.
            yield return null;
            Button cancel = Control("Multiplayer connection cancel");
            Check(app.Multi.Busy && app.Multi.ConnectionPending && cancel && cancel.interactable, "connection-in-progress exposes an enabled native cancel control");
            if (cancel) cancel.onClick.Invoke();
            yield return null;
            Check(!app.Multi.Busy && !app.Multi.ConnectionPending && app.Multi.Page == MultiPage.Rooms && fixture.cancels == 1, "cancel immediately releases the connecting UI without waiting for timeout");
            // Released only after the cancel, to check that a connect finishing late is ignored.
            fixture.connectHold.TrySetResult(true);
            yield return Wait(search, "canceled search task completes safely");
            yield return null;
            Check(app.Multi.Page == MultiPage.Rooms && app.Multi.Error.Length == 0 && fixture.joins == 0, "late connect completion cannot start a room join or restore a canceled screen");
            // Cleared so later Connect calls complete at once and only the join holds can stall.
            fixture.connectHold = null;
            yield return Wait(app.Multi.Refresh(), "room browser refresh after cancellation succeeds");

            // Cancelling a pending join from the dialog.
            fixture.joinHold = new TaskCompletionSource<bool>();
            // Opens the private join dialog through reflection, the same dialog a user reaches
            // from the room list.
            typeof(GameUI).GetMethod("JoinRoomDialog", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(app.UI, new object[] { fixture.room });
            Control("Join room confirm")?.onClick.Invoke();
            yield return null;
            Button back = Control("Join connection back");
            // Join is now awaiting joinHold, so the connection must still be pending while the
            // back button stays usable.
            Check(app.Multi.ConnectionPending && back && back.interactable, "joining dialog retains an enabled back button while waiting");
            if (back) back.onClick.Invoke();
            yield return null;
            Check(!app.Multi.Busy && Control("Join room confirm") == null && app.Multi.Page == MultiPage.Rooms, "join back dismisses the modal and cancels its pending connection");
            // Join resumes after this and throws because the generation changed; the two frames
            // below give that continuation and any UI update time to run.
            fixture.joinHold.TrySetResult(true);
            yield return null;
            yield return null;
            Check(fixture.Current == null && fixture.Lobby == null && app.Multi.Page == MultiPage.Rooms && app.Multi.Error.Length == 0, "late joining fixture callback cannot resurrect canceled membership");

            // Cancelling a pending join through navigation.
            fixture.joinHold = new TaskCompletionSource<bool>();
            // Starts a join without the dialog; Back is pressed while joinHold keeps it pending,
            // and the hold is released afterwards.
            Task enter = app.Multi.Enter(fixture.room, "");
            yield return null;
            app.Multi.Back();
            yield return null;
            fixture.joinHold.TrySetResult(true);
            yield return Wait(enter, "footer back cancels joining operation");
            Check(!app.Multi.ConnectionPending && !app.Multi.Busy && fixture.Current == null, "navigation back remains usable during a pending join");

            // Fixed window size so the screenshot of the room browser after cancellation has a
            // known 1920x1080 layout.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            app.Multi.Page = MultiPage.Rooms;
            app.GoMulti();
            yield return null;
            // CaptureScreenshotAsTexture needs a fully rendered frame, which is only guaranteed at
            // end of frame.
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(directory, "connection-cancel-browser-1920x1080.png"), shot.EncodeToPNG());
            // The texture is created for the capture and is not needed once the PNG is written, so
            // it is destroyed here.
            Destroy(shot);
            // Summary line that fails if any earlier check or logged error failed.
            Check(!failed, "isolated identity and cancellation regression complete");
            Finish();
        }

        void Finish()
        {
            // Unhooks the log handler first, so errors logged during shutdown are not added to the
            // report.
            Application.logMessageReceived -= Log;
            // In the editor the app keeps running and only the component is removed; in a player
            // build the exit code reports the overall result.
            if (!Application.isEditor)
                Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }

        public MapIdentityConnectionVerification()
        {
        }
    }
}
