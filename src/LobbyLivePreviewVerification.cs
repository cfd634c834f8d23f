/*
 * Runs a scripted, self-checking pass against the live EOS room service when the game starts in
 * isolated storage with a specific command-line flag. A component created before scene load waits
 * for app startup, loads up to three local songs that have cover files, and publishes a hosted
 * room with them queued. It then drives the lobby and room-list screens at 1600x900 and 1280x720,
 * taking screenshots and checking rendered text, icons and thumbnails. Each check appends PASS or
 * FAIL to a report file that is rewritten after every result, and the shared failed flag sets the
 * exit code once the room has been left and polled out of the directory.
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
    public sealed class LobbyLivePreviewVerification : MonoBehaviour
    {
        /// <summary>
        /// Assigned only after the startup wait succeeds, so Visible and VerifyRoomDisplay must not
        /// run before that point.
        /// </summary>
        private HopSlashApp app;
        /// <summary>
        /// Report lines in the order they were recorded; the whole list is written to disk on each
        /// check.
        /// </summary>
        private readonly List<string> checks = new();
        private string directory, report;
        /// <summary>
        /// failed is sticky: once any check fails it stays true. lockedPreview picks the
        /// password-protected variant and is the expected value for every lock-state check.
        /// </summary>
        private bool failed, lockedPreview;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Begin()
        {
            // Both conditions are required; without isolated storage or the flag nothing is
            // created and the game runs normally.
            if (!GameStorage.Isolated ||
                !Environment.GetCommandLineArgs().Contains("--verify-lobby-live-preview")) return;
            VerificationRunner.Active = true;
            new GameObject("Explicit isolated live EOS preview").AddComponent<LobbyLivePreviewVerification>();
        }

        /// <summary>
        /// Rewriting the full report after every result keeps it current even if the process quits
        /// or hangs partway through.
        /// </summary>
        private void Check(bool ok, string name)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            File.WriteAllLines(report, checks);
        }
        private IEnumerator WaitTask(Task task, string name)
        {
            // Real-time cap of 150 seconds; a task still running at the deadline fails the check,
            // as does a faulted or canceled one.
            float until = Time.realtimeSinceStartup + 150;
            while (!task.IsCompleted && Time.realtimeSinceStartup < until) yield return null;
            Check(task.IsCompleted && !task.IsFaulted && !task.IsCanceled, name);
        }
        private IEnumerator Capture(string name)
        {
            // Capturing after the end of the frame makes the screenshot include the fully rendered
            // UI; the texture is destroyed afterwards to release it.
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), tex.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);
        }
        private Transform Visible(string name)
        {
            // Returns the first active transform under the UI with exactly this name, or null when
            // none is shown.
            return app.UI.GetComponentsInChildren<Transform>().FirstOrDefault(t =>
                t.gameObject.activeInHierarchy && t.name == name);
        }
        private void VerifyRoomDisplay(Transform view, string name)
        {
            // Unity's implicit bool makes a missing or destroyed view fail here, and the early
            // return skips the text checks.
            Check(view, name + " is rendered");
            if (!view) return;
            Text[] texts = view.GetComponentsInChildren<Text>();
            // Passes only when the capitalized label appears and no lowercase variant does.
            Check(texts.Any(t => t.text.StartsWith("Avg ✪", StringComparison.Ordinal)) &&
                !texts.Any(t => t.text.StartsWith("avg ✪", StringComparison.Ordinal)),
                name + " uses the capitalized Avg difficulty label");
            // Lock state is shown two ways; both the badge text and the lock icon must equal
            // lockedPreview, so a stray badge on an open room fails too.
            bool shownLocked = texts.Any(t => t.text == "参加可能（パスワード付き）");
            bool shownLock = view.GetComponentsInChildren<SymbolGraphic>().Any(g =>
                g.symbol == UiSymbol.Lock && g.gameObject.activeInHierarchy);
            Check(shownLocked == lockedPreview && shownLock == lockedPreview,
                name + " password badge and lock icon match actual EOS privacy metadata");
        }

        private IEnumerator Start()
        {
            directory = GameStorage.Root;
            Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "live-preview-checks.txt");
            lockedPreview = Environment.GetCommandLineArgs()
                .Contains("--preview-locked-room");
            // Waits up to 180 seconds for the app to exist, finish work and have a selected song
            // with a loaded clip.
            float until = Time.realtimeSinceStartup + 180;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy ||
                   HopSlashApp.Instance.SelectionLoading ||
                   !HopSlashApp.Instance.Selected?.clip) &&
                   Time.realtimeSinceStartup < until) yield return null;
            app = HopSlashApp.Instance;
            // Repeats the test because the loop may have ended on timeout instead of readiness.
            if (!app || app.Busy || !app.Selected?.clip)
            {
                Check(false, "clean profile startup");
                Application.Quit(1);
                yield break;
            }
            // Silences audio and fixes a windowed 60 fps setup so screenshots are consistent; the
            // one-second wait lets the resolution change settle.
            app.Settings.master = 0; app.Settings.fullscreen = false; app.Settings.fps = 60;
            app.Settings.muteWhenUnfocused = false; app.ApplySettings(false);
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(1f);

            // Keeps only songs whose cover and audio files exist on disk, taking the first three
            // in library order.
            var songs = app.Songs
                .Where(s => !string.IsNullOrEmpty(s.imagePath) &&
                       File.Exists(s.imagePath) && File.Exists(s.path))
                .Take(3).ToArray();
            Check(songs.Length >= 2, "at least two real local maps with configured cover artwork");
            var selected = new List<(SongEntry song, int diff)>();
            foreach (SongEntry song in songs)
            {
                app.ChooseSong(song);
                until = Time.realtimeSinceStartup + 180;
                // Each song gets its own 180-second wait until it is selected and has analysis and
                // current charts.
                while ((app.Busy || app.SelectionLoading || app.Selected != song ||
                       !song.HasCurrentCharts || song.analysis == null) && Time.realtimeSinceStartup < until)
                    yield return null;
                bool usable = app.Selected == song && song.analysis != null &&
                              song.HasCurrentCharts && song.clip;
                Check(usable, "selected real local map loads and generates charts: " + song.title);
                Check(CoverArt.Get(song.imagePath), "configured cover can be rendered: " + song.title);
                if (usable)
                    selected.Add((song, song.HasDifficulty(7) ? 7 : song.FirstDifficulty));
            }
            // With fewer than two usable songs the run exits with code 1 before any room is
            // published.
            if (selected.Count < 2)
            {
                Check(false, "real map preview preparation");
                Application.Quit(1);
                yield break;
            }

            app.Multi.Profile.name = "Stray";
            // The password is set only for the locked variant and left empty otherwise.
            app.Multi.Host = new HostRoomSettings
            {
                name = lockedPreview ? "HopSlash パスワード付きプレビュー" : "HopSlash ロビープレビュー",
                playerLimit = 4, startMode = RoomStartMode.ReadyCheck,
                password = lockedPreview ? "preview2026" : ""
            };
            foreach ((SongEntry song, int diff) in selected) app.Multi.Host.queue.Add(RoomMap.From(song, diff, app.Settings));
            yield return WaitTask(app.Multi.Publish(), "publish completes with the native EOS service");
            // Live requires the EOS service type, a connection, a current room and a lobby; on
            // failure the service error is appended to the check name.
            bool live = app.Multi.Service is EosRoomService && app.Multi.Service.Connected &&
                        app.Multi.Service.Current != null && app.Multi.Lobby != null;
            Check(live, "a real EOS room with selected local maps is active" + (live ? "" :
                " / " + app.Multi.Error));
            // When not live, every UI step is skipped, but leaving and directory cleanup below
            // still run.
            if (live)
            {
                Check(app.Multi.Service.Current.locked == lockedPreview,
                    "native EOS room reports the requested password protection state");
                // The queue must hold one entry per selected song and every artwork path must
                // still exist.
                Check(app.Multi.Lobby.queue.Count == selected.Count &&
                      app.Multi.Lobby.queue.All(m => File.Exists(m.artworkPath)),
                      "real covers are retained in the lobby queue");
                app.GoMulti();
                yield return new WaitForSecondsRealtime(2f);
                yield return Capture("lobby-real-maps-1600x900");
                Transform lobbyHeader = Visible("Lobby header");
                VerifyRoomDisplay(lobbyHeader, "actual EOS lobby header at 1600x900");

                Text roomName = app.UI.GetComponentsInChildren<Text>().FirstOrDefault(t =>
                    t.name == "Lobby room name");
                // More than four vertices means more than one glyph quad was generated for the
                // room name.
                Check(roomName && roomName.cachedTextGenerator.vertexCount > 4,
                      "the actual Japanese room name renders without vertical truncation");
                // At least as many thumbnails with artwork as queued maps must be rendered.
                Check(app.UI.GetComponentsInChildren<LobbyRoundedGraphic>()
                      .Count(g => g.artwork) >= selected.Count,
                      "real map thumbnails are present in the rendered lobby");

                string roomId = app.Multi.Service.Current.id;
                bool found = false;
                // Up to seven searches, 1.7 seconds apart; each attempt records its own PASS or
                // FAIL, and a match needs the same id, one member, the host's name and the
                // expected lock state.
                for (int attempt = 0; attempt < 7 && !found; attempt++)
                {
                    yield return new WaitForSecondsRealtime(1.7f);
                    yield return WaitTask(app.Multi.Refresh(), "native EOS room search attempt " + (attempt + 1));
                    found = app.Multi.Rooms.Any(r => r.id == roomId &&
                        r.members == 1 && r.name == app.Multi.Host.name &&
                        r.locked == lockedPreview);
                }
                Check(found, "the active real EOS room is returned by JOIN directory search");
                // Jumps straight to the room list and rebuilds the UI before capturing it.
                app.Multi.Page = MultiPage.Rooms; app.ScreenState = GameScreen.Multiplayer; app.UI.Multiplayer();
                yield return new WaitForSecondsRealtime(3f);
                yield return Capture("join-real-eos-room-1600x900");
                Transform joinView = Visible("Online room " + roomId);
                VerifyRoomDisplay(joinView, "actual EOS JOIN listing at 1600x900");
                if (lockedPreview)
                {
                    Transform row = Visible("Online room " + roomId);
                    if (row && EventSystem.current)
                    {
                        EventSystem.current.SetSelectedGameObject(row.gameObject);
                        // Selects the row and sends a submit event to it, as keyboard or
                        // controller input would.
                        ExecuteEvents.Execute(row.gameObject, new BaseEventData(EventSystem.current),
                            ExecuteEvents.submitHandler);
                        yield return new WaitForSecondsRealtime(0.4f);
                        Transform dialog = Visible("Join room panel");
                        InputField passwordField = dialog ? dialog.GetComponentInChildren<InputField>() : null;
                        // The dialog must contain a masked password field that starts empty.
                        Check(dialog && passwordField && passwordField.contentType ==
                              InputField.ContentType.Password && passwordField.text.Length == 0,
                              "locked real room opens a blank masked password entry dialog");
                        yield return Capture("join-password-entry-1600x900");
                        // Dismissal passes only if ClosePopup reports success, the panel is gone
                        // and the host still owns the same room.
                        bool dismissed = app.UI.ClosePopup();
                        yield return null;
                        Check(dismissed && !Visible("Join room panel") &&
                              app.Multi.Service.Current?.id == roomId,
                              "password preview can be dismissed without joining or replacing the host room");
                    }
                    else Check(false, "real locked room row is available for the password dialog preview");
                }

                // Repeats the listing and lobby checks at the smaller resolution.
                Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(1.3f);
                yield return Capture("join-real-eos-room-1280x720");
                Transform joinR = Visible("Online room " + roomId);
                VerifyRoomDisplay(joinR, "actual EOS JOIN listing at 1280x720");
                app.Multi.Page = MultiPage.Lobby; app.UI.Multiplayer();
                yield return new WaitForSecondsRealtime(1f);
                yield return Capture("lobby-real-maps-1280x720");
                Transform lobbyHeaderR = Visible("Lobby header");
                VerifyRoomDisplay(lobbyHeaderR, "actual EOS lobby header at 1280x720");
            }

            // Runs whether or not the room went live, so a partly published room is still left.
            yield return WaitTask(app.Multi.Leave(), "preview host leaves and destroys the real EOS room");
            Check(app.Multi.Service.Current == null && app.Multi.Lobby == null,
                  "no preview lobby remains active locally");
            bool gone = false;
            // Matches by room name rather than id; an empty result list counts as gone because All
            // is true on no elements.
            for (int attempt = 0; attempt < 7 && !gone; attempt++)
            {
                yield return new WaitForSecondsRealtime(1.7f);
                yield return WaitTask(app.Multi.Refresh(), "native EOS cleanup search attempt " + (attempt + 1));
                gone = app.Multi.Rooms.All(r => r.name != app.Multi.Host.name);
            }
            Check(gone, "the temporary room disappears from the real EOS directory");
            // Added directly rather than through Check, so it never affects failed.
            checks.Add("SCOPE One real Windows Device ID; no independent second PC, peer join, chat or map transfer is claimed.");
            // Summarizes every earlier result; the exit code is 1 if any check failed, including
            // this one.
            Check(!failed, "real-cover and actual-EOS JOIN preview complete");
            Application.Quit(failed ? 1 : 0);
        }
    }
}
