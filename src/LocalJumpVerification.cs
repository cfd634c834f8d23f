using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed partial class LobbyVerification : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that exercises the lobby map picker's difficulty buttons against a fixture
        /// hub, then restores the hub's queue, readiness and the app's selection. The fixture queue
        /// must hold at least one map, because saved[0] is read unguarded, and at least two
        /// members, because members 0 and 1 are set ready below.
        /// </summary>
        IEnumerator<object> VerifyDifficultyDoubleClick(FixtureHub doubleClickHub)
        {
            // ToList makes a separate list, so assigning it back at the end restores the queue's
            // original entries and order even after maps are added or skipped.
            List<RoomMap> saved = doubleClickHub.state.queue.ToList();
            bool[] readyStates = doubleClickHub.state.members.Select(m => m.ready).ToArray();
            SongEntry previous = app.Selected;
            // The first queued map is resolved to an installed song; without one, nothing can be
            // picked, so the test stops after recording a failure.
            SongEntry savedChart = LobbyMapTransfer.FindLocalSource(saved[0], app.Songs, false);
            Check(savedChart != null, "difficulty double-click fixture has a saved installed map");
            if (savedChart == null) yield break;
            // Two members are forced ready before the picker opens, so the later checks can prove
            // that adding, editing and skipping a map leave readiness untouched.
            doubleClickHub.state.members[0].ready = true;
            doubleClickHub.state.members[1].ready = true;
            doubleClickHub.Broadcast();
            // This snapshot, taken after the broadcast, is the expected readiness for every later
            // comparison; readyStates holds the pre-test values used for restoring.
            bool[] playerReady = doubleClickHub.state.members.Select(m => m.ready).ToArray();

            yield return Click("Lobby ADD MAP");
            app.ChooseSong(savedChart);
            // Waits up to 45 real seconds for the chosen song to become selected and finish
            // loading, then a short settle so the difficulty buttons exist.
            float deadline = Time.realtimeSinceStartup + 45f;
            while ((app.Selected != savedChart || app.Busy || app.SelectionLoading) && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(0.4f);
            // The difficulty row is looked up by a name built from the song id, and the
            // null-conditional leaves the button null when the row is missing.
            RectTransform difficulties =
                Rect("Difficulties " + savedChart.id);
            Button targetDifficulty =
                difficulties?.GetComponentsInChildren<Button>()
                    .FirstOrDefault(button => button.name == "Difficulty 1" &&
                                              button.IsInteractable());
            // Passing requires both an interactable "Difficulty 1" button and a
            // DifficultyDoubleClick component on it.
            Check(targetDifficulty &&
                  targetDifficulty.GetComponent<DifficultyDoubleClick>(),
                "lobby picker uses the selected map's interactable difficulty double-click handler as solo");
            if (targetDifficulty)
            {
                // A left click with clickCount 1 must only select the difficulty: the app stays in
                // the picker, the queue length is unchanged and Difficulty becomes 1.
                PointerClick(PointerEventData.InputButton.Left, 1);
                yield return new WaitForSecondsRealtime(0.03f);
                Check(app.ScreenState == GameScreen.Library && app.Multi.Page == MultiPage.MapPicker &&
                      doubleClickHub.state.queue.Count == saved.Count && app.Difficulty == 1,
                    "single difficulty click selects the chart without adding a map or starting gameplay");
                // A right button with clickCount 2 checks that a double-click counts only for the
                // left button.
                PointerClick(PointerEventData.InputButton.Right, 2);
                yield return new WaitForSecondsRealtime(0.03f);
                Check(doubleClickHub.state.queue.Count == saved.Count,
                    "right difficulty click cannot add a map");
                // Two left click events with counts 2 then 3 are sent, and the following check
                // requires the queue to grow by exactly one.
                PointerClick(PointerEventData.InputButton.Left, 2);
                PointerClick(PointerEventData.InputButton.Left, 3);
                // Waits until the picker closes, the multiplayer service is idle and the queue has
                // grown, or 45 seconds pass; one more frame follows so the lobby state settles.
                deadline = Time.realtimeSinceStartup + 45f;
                while ((app.Multi.Busy || app.Multi.Page == MultiPage.MapPicker ||
                        doubleClickHub.state.queue.Count == saved.Count) &&
                       Time.realtimeSinceStartup < deadline) yield return null;
                yield return null;

                // The new entry is expected at the end of the queue and must carry difficulty 1,
                // the local user as author, and resolve to the installed saved chart.
                RoomMap added = doubleClickHub.state.queue.LastOrDefault();
                Check(app.ScreenState == GameScreen.Multiplayer && app.Multi.Page == MultiPage.Lobby &&
                      doubleClickHub.state.queue.Count == saved.Count + 1 && added?.difficulty == 1 &&
                      added.addedById == app.Multi.LocalUserId &&
                      LobbyMapTransfer.IsInstalled(added, new[] { savedChart }),
                    "difficulty double-click adds the exact selected chart once and returns to the connected lobby");
                Check(doubleClickHub.state.members.Select(m => m.ready).SequenceEqual(playerReady),
                    "native picker addition preserves all manually selected ready and waiting states");
                // The native picker preserves the full identity needed later to
                // reopen the same chart's mods and to remove that same entry.
                if (added != null && doubleClickHub.state.queue.Count > saved.Count)
                {
                    // Changing the new entry to difficulty 2 with Mirror goes through its id,
                    // which checks that the id captured from the picker is still usable for
                    // editing.
                    yield return Wait(app.Multi.EditLobbyMap(added.id, 2, PlayMods.Mirror), "new double-click map remains editable by its author", true);
                    Check(doubleClickHub.state.members.Select(m => m.ready).SequenceEqual(playerReady),
                        "native chart and MODS editing retains every member's manual readiness");
                    // Skipping by the same id must bring the queue ids back to the saved sequence
                    // in order, with readiness still matching the snapshot.
                    yield return Wait(((ILobbyRoomService)app.Multi.Service).Act(new LobbyAction { kind = "skip", mapId = added.id }), "double-click map can be removed by its captured identity", true);
                    Check(doubleClickHub.state.queue.Select(m => m.id).SequenceEqual(saved.Select(m => m.id)) &&
                          doubleClickHub.state.members.Select(m => m.ready).SequenceEqual(playerReady),
                        "native selected SKIP preserves following order and manual readiness");
                }
            }
            // Restoration runs whether or not the button was found; readiness is restored by
            // index, so it assumes the member count did not change during the test.
            doubleClickHub.state.queue = saved;
            for (int i = 0; i < readyStates.Length; i++) doubleClickHub.state.members[i].ready = readyStates[i];
            doubleClickHub.Broadcast();
            // Leaves the picker if still open and returns to the multiplayer screen before
            // reselecting the song that was selected before the test.
            if (app.Multi.Page == MultiPage.MapPicker) app.Multi.Back();
            app.GoMulti();
            if (previous != null && app.Selected != previous) app.ChooseSong(previous);
            // Waits up to 45 seconds for that reselection to finish loading so the next step
            // starts from an idle app.
            deadline = Time.realtimeSinceStartup + 45f;
            while ((app.Busy || app.SelectionLoading) && Time.realtimeSinceStartup < deadline) yield return null;

            // Sends a synthetic pointer-click event straight to the found difficulty button,
            // bypassing raycasts; it is only called inside the branch where targetDifficulty is
            // non-null.
            void PointerClick(
                PointerEventData.InputButton inputButton,
                int clickCount)
            {
                PointerEventData eventData =
                    new PointerEventData(EventSystem.current) { button = inputButton, clickCount = clickCount };
                ExecuteEvents.Execute(targetDifficulty.gameObject, eventData, ExecuteEvents.pointerClickHandler);
            }
        }
    }

    /// <summary>
    /// Standalone verification run that checks the wide-jump demo's charts, the library information
    /// panel and empty-search state at several window sizes, then auto-plays the demo to results,
    /// writing PASS/FAIL lines and screenshots and quitting with exit code 1 on any failure.
    /// </summary>
    public sealed class LocalJumpVerification : MonoBehaviour
    {
        /// <summary>
        /// Collects every PASS/FAIL line in order; failed becomes true on the first failing check
        /// and stays true.
        /// </summary>
        readonly System.Collections.Generic.List<string> checks = new();
        bool failed; string output;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Created after scene load only when storage is isolated and the --verify-local-jump
            // argument is present, so normal launches never spawn it.
            if (GameStorage.Isolated &&
                Environment.GetCommandLineArgs().Contains("--verify-local-jump"))
                new GameObject("Local jump verification").AddComponent<LocalJumpVerification>();
        }
        void Check(bool ok, string message)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + message);
            // The whole list is rewritten on every check, so ui-checks.txt holds all results so
            // far even if the process ends early.
            File.WriteAllLines(Path.Combine(output, "ui-checks.txt"), checks);
        }
        void Log(string message, string stack, LogType type)
        {
            // Hooked to Unity's log stream in Start, this turns any logged error or exception into
            // a failed check; warnings and plain logs are ignored.
            if (type == LogType.Error || type == LogType.Exception)
                Check(false, "runtime: " + message);
        }
        IEnumerator Capture(string name)
        {
            // Waiting for end of frame lets rendering finish before the screen is grabbed.
            yield return new WaitForEndOfFrame();
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            // Samples every 1009th pixel and passes if any sampled pixel has a channel above 25,
            // so a near-black frame fails.
            Check(image.GetPixels32().Where((c, i) => i % 1009 == 0)
                      .Any(c => c.r > 25 || c.g > 25 || c.b > 25), "rendered pixels: " + name);
            File.WriteAllBytes(Path.Combine(output, name + ".png"), image.EncodeToPNG());
            // The captured texture is destroyed after saving because it is not freed
            // automatically.
            Destroy(image);
        }
        /// <summary>
        /// World-space centre of a rect, so two rects can be compared regardless of their anchors
        /// or pivots.
        /// </summary>
        static Vector3 Center(RectTransform rect) => rect.TransformPoint(rect.rect.center);
        IEnumerator Start()
        {
            VerificationRunner.Active = true;
            output = Path.Combine(GameStorage.Root, "Verification");
            Directory.CreateDirectory(output);
            Application.logMessageReceived += Log;
            // Waits up to 90 real seconds for the app to exist, be idle and have an analysed
            // selected song; otherwise it records a failure and quits with code 1.
            float deadline = Time.realtimeSinceStartup + 90f;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy ||
                    HopSlashApp.Instance.Selected?.analysis == null) &&
                   Time.realtimeSinceStartup < deadline) yield return null;
            HopSlashApp app = HopSlashApp.Instance;
            if (!app || app.Selected?.analysis == null)
            {
                Check(false, "demo loaded within timeout");
                Application.Quit(1);
                yield break;
            }
            Check(Application.version == "0.16.0", "application version remains 0.16.0");
            Check(app.Songs.Count(s => s.WideJumpDemo) == 1, "original demo metadata remains intact");
            SongEntry song = app.Selected;
            // A mask of 127 has bits 0 to 6 set, matching the seven difficulties the loop below
            // checks.
            Check(song.WideJumpDemo && song.difficultyMask == 127,
                "selected demo exposes all seven difficulties");
            for (int difficulty = 0; difficulty < 7; difficulty++)
            {
                var notes = song.GetChart(difficulty);
                // Pairs each note with the one before it: for index i this gives note i+1 minus
                // note i, with dx made absolute.
                var movements = notes.Skip(1).Select((n, i) =>
                    (dx: Mathf.Abs(n.x - notes[i].x), dy: n.y - notes[i].y,
                        dt: n.time - notes[i].time)).ToArray();
                // A jump is a vertical move over 2.29 with almost no horizontal change; for
                // example notes at y 0 and 2.5 in the same column count. Each difficulty needs
                // five or more, with at least one up and one down.
                int rawJumps = movements.Count(m =>
                    m.dx < 0.01f && Mathf.Abs(m.dy) > 2.29f);
                Check(rawJumps >= 5 &&
                      movements.Any(m => m.dx < 0.01f && m.dy > 2.29f) &&
                      movements.Any(m => m.dx < 0.01f && m.dy < -2.29f),
                    "difficulty " + difficulty + ": middle-row-skipping vertical jumps in both directions (" + rawJumps + ")");
                // Notes less than 0.25 s apart must have squared distance at most 2.67, so the 2.5
                // vertical jump above (6.25) is only allowed when slower.
                Check(movements.Where(m => m.dt < .25f)
                        .All(m => m.dx * m.dx + m.dy * m.dy <= 2.67f),
                    "difficulty " + difficulty + ": rapid notes stay adjacent");
            }
            // Windowed 1280x800 at 60 fps with audio kept on when unfocused gives a predictable
            // window before the resolution loop.
            app.Settings.fullscreen = false;
            app.Settings.muteWhenUnfocused = false;
            app.Settings.fps = 60;
            app.ApplySettings(false);
            Screen.SetResolution(1280, 800, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(1.5f);
            app.Difficulty = 2;
            // With --verify-local-jump-chart the size list is empty, so all layout checks are
            // skipped.
            var sizes = Environment.GetCommandLineArgs().Contains("--verify-local-jump-chart")
                ? Array.Empty<Vector2Int>()
                : new[]
                {
                    new Vector2Int(1600, 900), new Vector2Int(1280, 720),
                    new Vector2Int(1280, 1024), new Vector2Int(2560, 1080)
                };
            foreach (Vector2Int size in sizes)
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(1.2f);
                app.GoLibrary();
                yield return new WaitForSecondsRealtime(.6f);
                Check(Screen.width == size.x && Screen.height == size.y,
                    "actual resolution " + Screen.width + "x" + Screen.height);
                RectTransform plate = app.UI.GetComponentsInChildren<RectTransform>()
                    .Single(r => r.name == "Selected map information");
                Text title = plate.GetComponentsInChildren<Text>().Single(t => t.text == song.title);
                Text artist = plate.GetComponentsInChildren<Text>().Single(t => t.text == song.artist);
                // The title fits when its preferred height fits the rect and every character is
                // generated as visible.
                Check(title.preferredHeight <= title.rectTransform.rect.height &&
                      title.cachedTextGenerator.characterCountVisible >= title.text.Length,
                    size + ": full song title renders without truncation");
                // Title and artist must be direct children of the panel, and the panel must also
                // contain the text SURGE.
                Check(title.transform.parent == plate && artist.transform.parent == plate &&
                      plate.GetComponentsInChildren<Text>().Any(t => t.text == "SURGE"),
                    size + ": title, artist and difficulty share one navy panel");
                Text[] placed = plate.GetComponentsInChildren<Text>();
                Check(placed.All(t =>
                    {
                        RectTransform r = t.rectTransform;
                        // Treats the negated anchored y as the offset from the panel's top: each
                        // text must start at or below the top and end within the panel height,
                        // with 0.1 tolerance.
                        return -r.anchoredPosition.y >= 0 &&
                               -r.anchoredPosition.y + r.rect.height <= plate.rect.height + .1f;
                    }), size + ": all information stays inside panel");
                // Sorting by distance from the top lets each row's bottom be compared with the
                // next row's top, again with 0.1 tolerance.
                Text[] sorted = placed.OrderBy(t => -t.rectTransform.anchoredPosition.y).ToArray();
                Check(sorted.Skip(1).Select((t, i) =>
                        -sorted[i].rectTransform.anchoredPosition.y +
                        sorted[i].rectTransform.rect.height <=
                        -t.rectTransform.anchoredPosition.y + .1f).All(x => x),
                    size + ": information rows do not overlap");
                yield return Capture("information-" + size.x + "x" + size.y);
                InputField query = app.UI.GetComponentsInChildren<InputField>().First();
                // Scrolling the library down before filtering lets the empty-state check show that
                // the stored offset is reset to zero.
                app.UI.GetComponentsInChildren<SmoothScrollRect>()
                    .Single(s => s.transform.parent.name == "Library").content.anchoredPosition =
                    new Vector2(0, 1500);
                // This query is expected to match no map, so the "No matching maps" element must
                // appear.
                query.text = "no-map-638dec65";
                yield return new WaitForSecondsRealtime(.4f);
                var empty = app.UI.GetComponentsInChildren<RectTransform>()
                    .Single(r => r.name == "No matching maps");
                var emptyText = empty.GetComponentInChildren<Text>();
                Check(Vector3.Distance(Center(empty), Center(emptyText.rectTransform)) < .5f,
                    size + ": no-results message is centred in visible map area");
                var emptyScroll = empty.GetComponentInParent<SmoothScrollRect>();
                Check(!emptyScroll.vertical && emptyScroll.content.anchoredPosition == Vector2.zero,
                    size + ": empty state ignores previous scroll offset");
                yield return Capture("empty-" + size.x + "x" + size.y);
                // The second query must match maps: the empty element must be gone and vertical
                // scrolling enabled again.
                query.text = "PPPP";
                yield return new WaitForSecondsRealtime(.5f);
                Check(!app.UI.GetComponentsInChildren<RectTransform>()
                          .Any(r => r.name == "No matching maps") &&
                      app.UI.GetComponentsInChildren<SmoothScrollRect>()
                          .Single(s => s.transform.parent.name == "Library").vertical,
                    size + ": clearing filter restores maps and scrolling");
            }
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(1f);

            // With generationProfile cleared, GetChart(2) must return the very same list object as
            // the demo chart, checked by reference.
            var demo = song.GetChart(2);
            song.generationProfile = null;
            var ordinary = song.GetChart(2);
            Check(ReferenceEquals(demo, ordinary), "ordinary songs use the same jump placement as the approved demo");
            // Setting the profile back while chartWideJumps is false must yield a different list
            // and set chartWideJumps to true.
            song.generationProfile = "wide-jump-demo"; song.chartWideJumps = false;
            Check(!ReferenceEquals(ordinary, song.GetChart(2)) && song.chartWideJumps,
                "old chart cache regenerates with standard jump placement");
            // With --verify-local-jump-ui the run ends here, before gameplay, with the exit code
            // reflecting all checks so far.
            if (Environment.GetCommandLineArgs().Contains("--verify-local-jump-ui"))
            {
                Check(!failed, "all local UI checks complete");
                Application.logMessageReceived -= Log;
                Application.Quit(failed ? 1 : 0);
                yield break;
            }
            // Autoplay is enabled so the run can finish without input; the chart used must have
            // the same note count as difficulty 2's demo chart.
            app.Settings.autoPlay = true;
            app.Settings.Clamp();
            app.StartRun();
            Check(app.Running && app.Chart.Count == demo.Count, "demo starts in actual game with correct chart");
            yield return new WaitForSecondsRealtime(12f);
            yield return Capture("jump-gameplay");
            // Waits up to 180 seconds for results, then requires zero misses, a hit for every
            // note, and no score or history record left behind.
            deadline = Time.realtimeSinceStartup + 180f;
            while (app.ScreenState != GameScreen.Results && Time.realtimeSinceStartup < deadline) yield return null;
            Check(app.ScreenState == GameScreen.Results && app.Misses == 0 &&
                  app.Hits == demo.Count, "full demo autoplay reaches results with every note cut");
            Check(app.Score == 0 && app.History.records.Count == 0, "verification leaves no scored records");
            yield return new WaitForSecondsRealtime(.5f);
            yield return Capture("jump-results");
            Check(!failed, "all local checks complete");
            // The log hook is removed before quitting so later shutdown messages do not add
            // checks.
            Application.logMessageReceived -= Log;
            Application.Quit(failed ? 1 : 0);
        }
    }
}
