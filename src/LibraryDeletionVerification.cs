/*
 * Runs an automated regression pass over map deletion and library sorting, but only when the game
 * starts in the isolated storage profile with the --verify-library-deletion argument. Start waits
 * for the app to finish loading the demo library. It then clones the bundled first-light entry
 * into synthetic four-map fixtures and drives real app and UI calls: ChooseSong, DeleteMap, and
 * the sort menu buttons. After each step it reads back the visible rows, private GameUI filter
 * fields, the saved library.json and files on disk. Every result is appended as a PASS or FAIL
 * line to a report in the profile folder, with screenshots for chosen cases. Finish restores the
 * input devices and, outside the editor, quits with exit code 1 if any check failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>
    /// Component created by Begin; its coroutine Start runs the whole sequence, and Update keeps
    /// the synthetic pointer parked in a corner throughout.
    /// </summary>
    public sealed class LibraryDeletionVerification : MonoBehaviour
    {
        /// <summary>
        /// Cached once the app is ready; every helper below reads state through it and assumes it
        /// is non-null.
        /// </summary>
        private HopSlashApp app;
        /// <summary>
        /// The loaded first-light entry whose path, clip, analysis and charts every synthetic
        /// fixture shares.
        /// </summary>
        private SongEntry source;
        /// <summary>
        /// sourceHash is the SHA-256 of the source audio taken before any deletion, compared again
        /// at the end to prove the file was never modified.
        /// </summary>
        private string directory, report, sourceHash;
        /// <summary>
        /// Accumulated PASS/FAIL lines; the report file is rewritten from this whole list on every
        /// check.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        /// <summary>
        /// Sticky flag: once any check fails it stays true and decides the exit code.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Incremented by Four so each fixture set gets fresh IDs.
        /// </summary>
        private int fixtureNumber;
        /// <summary>
        /// previousMouse is the device that was current before isolation; testMouse is the added
        /// virtual mouse that replaces it until RestoreInput.
        /// </summary>
        private Mouse previousMouse, testMouse;
        private bool previousMouseEnabled;
        /// <summary>
        /// The input settings asset in use before isolation; a clone replaces it so the original
        /// asset is never edited.
        /// </summary>
        private InputSettings originalInputSettings;
        /// <summary>
        /// Flags for reaching GameUI's private instance fields in Get and Set.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Indexed by the same sort number written to librarySort, and also the exact option labels
        /// ClickSort searches for.
        /// </summary>
        private static readonly string[] SortNames = { "TITLE", "ARTIST", "DATE ADDED", "STARS" };
        /// <summary>
        /// Expected ascending key order for each sort under Four's data. Title gives a,b,c,d.
        /// Artist gives d (Alpha), b (Bravo), c (Yankee), a (Zulu). Date added gives b,d,a,c, the
        /// reverse of the c,a,d,b order the fixtures are registered in. Stars follows the mask bits
        /// a=1, c=2, d=4, b=8, giving a,c,d,b.
        /// </summary>
        private static readonly string[][] Ascending = {
            new[] { "a", "b", "c", "d" }, new[] { "d", "b", "c", "a" },
            new[] { "b", "d", "a", "c" }, new[] { "a", "c", "d", "b" }
        };

        /// <summary>
        /// Runs after the first scene loads. Both conditions are required, so a normal launch or a
        /// launch against the real profile never creates the verifier.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Requiring the isolated profile keeps the synthetic registrations and deletions away
            // from the player's real library.
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-library-deletion"))
                return;
            VerificationRunner.Active = true;
            new GameObject("Explicit isolated library deletion verification").AddComponent<LibraryDeletionVerification>();
        }

        /// <summary>
        /// Runs as a coroutine, so each yield return of a helper enumerator runs that helper to
        /// completion before the next step.
        /// </summary>
        IEnumerator Start()
        {
            // All outputs (report, screenshots, stored audio copies) go under the isolated root,
            // and library.json is read back from this same folder.
            directory = GameStorage.Root;
            Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "library-deletion-checks.txt");
            // From here on, any error or exception logged by any code becomes a FAIL line.
            Application.logMessageReceived += Log;

            // Allows up to 180 seconds of real time for startup. The loop exits early once the app
            // exists, is idle, and has a selected song with clip, analysis and current charts.
            float deadline = Time.realtimeSinceStartup + 180f;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading
                    || HopSlashApp.Instance.LibraryPreloading || HopSlashApp.Instance.Selected?.clip == null
                    || HopSlashApp.Instance.Selected.analysis == null || !HopSlashApp.Instance.Selected.HasCurrentCharts)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            app = HopSlashApp.Instance;
            // After a timeout the conditions are re-tested; a startup that never settled fails at
            // once instead of running fixtures on a half-loaded app.
            if (!app || !app.UI || app.Busy || app.SelectionLoading || app.LibraryPreloading
                || app.Selected?.clip == null || app.Selected.analysis == null)
            {
                Check(false, "clean demo startup before deletion fixtures");
                Finish();
                yield break;
            }
            // Only a fully loaded first-light entry will do, since fixtures reuse its clip,
            // analysis and charts instead of loading audio themselves.
            source = app.Songs.FirstOrDefault(s => s.id == "first-light" && s.clip && s.analysis != null
                                                   && s.HasCurrentCharts);
            if (source == null || !File.Exists(source.path))
            {
                Check(false, "only the bundled First Light supplies read-only fixture audio");
                Finish();
                yield break;
            }

            Check(GameStorage.Isolated,
                "all synthetic registrations and preferences use the explicit isolated profile");
            // Hashed before anything runs so the final check can detect any write to the shared
            // source file.
            sourceHash = Hash(source.path);
            // Must precede any row checks: VerifySelection asserts no row is hovered, which needs
            // the real mouse disabled and the virtual one parked.
            IsolatePointer();
            EventSystem.current?.SetSelectedGameObject(null);
            // Mutes output and fixes a windowed 1600x900 frame at 60 fps. Screenshots and row
            // positions then come from a stable layout, and an unfocused window keeps playing.
            app.Settings.master = 0f;
            app.Settings.fullscreen = false;
            app.Settings.fps = 60;
            app.Settings.muteWhenUnfocused = false;
            app.ApplySettings(false);
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            // One real-time second lets the resolution change and settings take effect before the
            // first layout is read.
            yield return new WaitForSecondsRealtime(1f);

            yield return SortChecks();

            Dictionary<string, SongEntry> f;
            // Covers 4 sorts × 2 directions × removing the second or the last row, which makes 16
            // deletion cases.
            foreach (int sort in Enumerable.Range(0, 4))
            foreach (bool descending in new[] { false, true })
            foreach (bool last in new[] { false, true })
            {
                f = Four();
                // In descending mode the expected display order is simply the ascending table
                // reversed, and "ascending" here holds that displayed order.
                string[] ascending = descending
                    ? Ascending[sort].Reverse().ToArray()
                    : Ascending[sort];
                // Registration order c,a,d,b deliberately differs from every expected display
                // order, so a list that is not re-sorted fails the order check.
                Setup(new[] { f["c"], f["a"], f["d"], f["b"] }, sort, descending);
                yield return Stable("four-map setup settles");
                // Middle removes displayed index 1 and expects index 2 next; last removes index 3
                // and expects index 2, the row above. Example, title ascending: middle deletes b
                // and selects c, last deletes d and selects c.
                int index = last ? ascending.Length - 1 : 1;
                SongEntry removed = f[ascending[index]];
                SongEntry expected = f[ascending[last ? index - 1 : index + 1]];
                yield return Select(removed);
                Check(SortCaption() == "SORT  " + SortNames[sort] + (descending ? " ↓" : " ↑"),
                    "correct " + SortNames[sort] + " sort caption before deletion");
                // Screenshots are taken only for the title-sort cases (sort 0) to keep the output
                // small.
                yield return Delete(removed, expected,
                    ascending.Select(k => f[k].id).ToArray(),
                    "delete-" + SortNames[sort].ToLowerInvariant() + "-"
                    + (descending ? "descending" : "ascending") + "-"
                    + (last ? "last" : "middle"), sort == 0);
            }

            f = Four();
            // Title descending shows d,c,b,a. With a selected, deleting b must leave a selected
            // because the deleted map was not the selection.
            Setup(new[] { f["c"], f["a"], f["d"], f["b"] }, 0, true);
            yield return Stable("nonselected setup settles");
            yield return Select(f["a"]);
            yield return Delete(f["b"], f["a"], new[] { "d", "c", "b", "a" }.Select(k => f[k].id).ToArray(),
                "delete-nonselected-retains-selection");

            f = Four();
            // Prefixing only a, b and d makes the search "Find" hide c. The visible title order is
            // a,b,d, so deleting b should select d, skipping the hidden c.
            foreach (string key in new[] { "a", "b", "d" })
                f[key].title = "Find " + f[key].title;
            Setup(new[] { f["c"], f["a"], f["d"], f["b"] });
            yield return Stable("search setup settles");
            // Assigning text to the first input field, taken to be the library search box, drives
            // the search the same way typing would.
            app.UI.GetComponentsInChildren<InputField>().First().text = "Find";
            yield return Select(f["b"]);
            yield return Delete(f["b"], f["d"], new[] { "a", "b", "d" }.Select(k => f[k].id).ToArray(),
                "delete-search-skips-hidden-row", true);

            f = Four();
            Setup(new[] { f["c"], f["a"], f["d"], f["b"] });
            yield return Stable("collection setup settles");
            // Collection holds b, d and a but not c. Under title order the visible rows are a,b,d,
            // and deleting b must jump to d.
            MapCollection collection = new MapCollection
            {
                id = "deletion-fixture-collection",
                name = "Fixture collection",
                songIds = new List<string> { f["b"].id, f["d"].id, f["a"].id }
            };
            app.Collections.items.Add(collection);
            // The collection filter is written straight into GameUI's private field, then
            // Library() rebuilds the view with it.
            Set("collectionId", collection.id);
            app.UI.Library();
            yield return Select(f["b"]);
            yield return Delete(f["b"], f["d"], new[] { "a", "b", "d" }.Select(k => f[k].id).ToArray(),
                "delete-collection-skips-hidden-row", true);
            // The deleted ID must be removed from the collection's member list while other members
            // stay.
            Check(!collection.songIds.Contains(f["b"].id) && collection.songIds.Contains(f["d"].id),
                "deletion updates only the removed collection member");

            f = Four();
            // Mask 5 sets bits 0 and 2, so d has two difficulty levels, and the next check expects
            // Difficulty 2 rather than the lower bit 0.
            f["d"].difficultyMask = 5;
            Setup(new[] { f["c"], f["a"], f["d"], f["b"] }, 3);
            yield return Stable("star filter setup settles");
            // With the star range set to 2–3 the expected rows are only c and d in star order, so
            // a and b are hidden. Deleting c must select d.
            app.UI.GetComponentInChildren<StarRangeSlider>().SetRange(2, 3, true);
            yield return Select(f["c"]);
            yield return Delete(f["c"], f["d"], new[] { f["c"].id, f["d"].id},
                "delete-stars-skips-hidden-row", true);
            Check(app.Difficulty == 2, "next map's active difficulty moves to its first level inside the preserved star range");

            f = Four();
            Setup(new[] { f["c"], f["a"], f["d"], f["b"] });
            yield return Stable("single search result setup settles");
            // "Bravo" matches only b, whose title and artist are both Bravo. Deleting it leaves no
            // visible row, so the expected selection is null.
            app.UI.GetComponentsInChildren<InputField>().First().text = "Bravo";
            yield return Select(f["b"]);
            yield return Delete(f["b"], null, new[] { f["b"].id }, "delete-only-visible-clears-selection", true);
            Check(app.Songs.Count == 3, "hidden maps remain registered when the only matching result is deleted");

            f = Four();
            // A library of one map: deleting it must empty the registry and show the no-results
            // element.
            Setup(new[] { f["b"] });
            yield return Stable("single registration setup settles");
            yield return Select(f["b"]);
            yield return Delete(f["b"], null, new[] { f["b"].id },
                "delete-final-registration-empty-library", true);
            Check(app.Songs.Count == 0 && app.UI.GetComponentsInChildren<RectTransform>().Any(t =>
                t.name == "No matching maps"), "empty library displays its no-results state without enabling PLAY");

            int[] sortIndices = new[] { 0, 1 };
            // Ties test: sorting by title (0) and artist (1) with all four names equal. The
            // expected order is registration order c,a,d,b ascending and its exact reverse
            // descending, so equal keys keep a stable relative order.
            foreach (int sortIndex in sortIndices)
            foreach (bool descending in new[] { false, true })
            {
                Dictionary<string, SongEntry> fixtures = Four();
                foreach (SongEntry equal in fixtures.Values)
                {
                    equal.title = "Duplicate title";
                    equal.artist = "Duplicate artist";
                }
                string[] ascending = descending
                    ? new[] { "b", "d", "a", "c" }
                    : new[] { "c", "a", "d", "b" };
                Setup(new[] { fixtures["c"], fixtures["a"], fixtures["d"], fixtures["b"] }, sortIndex, descending);
                yield return Stable("equal-name sort setup settles");

                // Deletes displayed index 1 and expects index 2. Example, ascending: remove a,
                // expect d.
                yield return Select(fixtures[ascending[1]]);
                yield return Delete(fixtures[ascending[1]], fixtures[ascending[2]],
                    ascending.Select(k => fixtures[k].id).ToArray(),
                    "delete-equal-names-sort-" + sortIndex + "-"
                    + (descending ? "descending" : "ascending"), false);
            }

            // Title order a,b,c,d with b selected; c is then stripped of its loaded data so
            // deletion must trigger a real asynchronous load of the neighbour.
            f = Four();
            Setup(new[] { f["c"], f["a"], f["d"], f["b"] });
            yield return Stable("unloaded neighbour setup settles");
            yield return Select(f["b"]);
            SongEntry unloaded = f["c"];
            unloaded.clip = null;
            unloaded.analysis = null;
            unloaded.charts = null;
            // Confirms the neighbour is really unloaded and points at the bundled file, so the
            // load reads only demo audio.
            Check(!unloaded.clip && unloaded.analysis == null && unloaded.path == source.path,
                "next synthetic ID is unloaded and refers only to bundled demo audio");
            string filterState = FilterState();
            string sortCaption = SortCaption();
            // Calls DeleteMap directly rather than through Delete, because the neighbour may still
            // be pending at first and needs its own checks.
            app.DeleteMap(f["b"]);
            // Right after the call the neighbour may be either pending or already selected; both
            // count.
            Check(app.PendingSelection == unloaded || app.Selected == unloaded,
                "deleting the selected map requests the correct unloaded visible neighbour");
            // 90 seconds gives room for real audio decoding and analysis, and the short wait after
            // lets the UI catch up before it is inspected.
            yield return Stable("unloaded neighbour completes the real asynchronous loading path", 90f);
            yield return new WaitForSecondsRealtime(0.7f);
            Check(unloaded.clip && unloaded.analysis != null && unloaded.HasCurrentCharts
                  && app.Selected == unloaded, "unloaded neighbour becomes the actual prepared selection");
            Check(FilterState() == filterState && SortCaption() == sortCaption
                  && VisibleIds().SequenceEqual(new[] { f["a"].id, unloaded.id, f["d"].id }),
                "asynchronous neighbour load preserves sort and the remaining displayed order");
            VerifySelection(unloaded, "delete-unloaded-neighbour");
            yield return Capture("delete-unloaded-neighbour");

            // Stored-audio cases run last because they replace the library with their own
            // fixtures.
            yield return StoredAudioChecks();
            Check(File.Exists(source.path) && Hash(source.path) == sourceHash,
                "all deletion cases leave bundled source audio byte-for-byte unchanged");
            // Proves the whole run never started gameplay or wrote a score.
            Check(app.History.records.Count == 0 && !app.Running,
                "verification does not start gameplay or add a scored record");
            Finish();
        }

        /// <summary>
        /// Rewrites the full report on every call, so the file stays current even if the process
        /// stops mid-run.
        /// </summary>
        private void Check(bool ok, string message)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + message);
            File.WriteAllLines(report, checks);
        }

        /// <summary>
        /// Subscribed in Start; turns every logged error or exception into a failure, whatever code
        /// logged it.
        /// </summary>
        private void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
                Check(false, "runtime: " + message);
        }

        private void Finish()
        {
            // Final summary line; it records FAIL when any earlier check failed.
            Check(!failed, "isolated library deletion regression complete");
            Application.logMessageReceived -= Log;
            RestoreInput();
            // In the editor the process keeps running and only this component is destroyed. In a
            // build the exit code reports the result.
            if (!Application.isEditor)
                Application.Quit(failed ? 1 : 0);
            // Destroying the component triggers OnDestroy, which repeats the unsubscribe and
            // RestoreInput. Both are harmless the second time because RestoreInput nulls the
            // fields it used.
            Destroy(this);
        }

        private void IsolatePointer()
        {
            // The settings are cloned before IgnoreFocus is set so the project's settings asset is
            // left as it was and can be put back in RestoreInput.
            originalInputSettings = InputSystem.settings;
            InputSystem.settings = Instantiate(originalInputSettings);
            // IgnoreFocus keeps input events processed while the window lacks focus, so the queued
            // pointer state still applies in an unattended run.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            previousMouse = Mouse.current;
            previousMouseEnabled = previousMouse != null && previousMouse.enabled;
            // A dedicated virtual mouse becomes current and the real one is disabled, so a
            // physical cursor can't hover rows and alter what VerifySelection sees.
            testMouse = InputSystem.AddDevice<Mouse>("Library deletion verification pointer");
            testMouse.MakeCurrent();
            if (previousMouseEnabled)
                InputSystem.DisableDevice(previousMouse);
            QueueSafePointer();
        }
        /// <summary>
        /// Re-queues the pointer at (4,4) screen pixels, a corner away from the map rows. It does
        /// nothing once RestoreInput has cleared testMouse.
        /// </summary>
        private void QueueSafePointer()
        {
            if (testMouse == null)
                return;
            testMouse.MakeCurrent();
            InputSystem.QueueStateEvent(testMouse, new MouseState { position = new Vector2(4f, 4f) });
            UiFocusInput.PointerUsed();
        }
        /// <summary>
        /// Re-asserted each frame so the virtual mouse stays current and parked while the UI
        /// rebuilds.
        /// </summary>
        private void Update() { QueueSafePointer(); }
        /// <summary>
        /// Undoes IsolatePointer in reverse. Each part is guarded and its field cleared, so calling
        /// it twice or before isolation is harmless.
        /// </summary>
        private void RestoreInput()
        {
            if (testMouse != null && testMouse.added)
                InputSystem.RemoveDevice(testMouse);
            testMouse = null;
            if (previousMouse != null && previousMouse.added)
            {
                // The previous mouse is re-enabled only if it was enabled before isolation.
                if (previousMouseEnabled)
                    InputSystem.EnableDevice(previousMouse);
                previousMouse.MakeCurrent();
            }
            previousMouse = null;
            if (originalInputSettings)
            {
                InputSettings temporary = InputSystem.settings;
                InputSystem.settings = originalInputSettings;
                // Only the runtime clone is destroyed, never the original settings asset.
                if (temporary != originalInputSettings)
                    Destroy(temporary);
                originalInputSettings = null;
            }
        }

        private void OnDestroy()
        {
            Application.logMessageReceived -= Log;
            RestoreInput();
        }

        /// <summary>
        /// Returns the file's SHA-256 as uppercase hex with BitConverter's dashes removed, used
        /// only to compare file contents before and after.
        /// </summary>
        private static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        /// <summary>
        /// Reads and writes GameUI private fields by name. The names must match exactly, or
        /// GetField returns null and the call throws.
        /// </summary>
        private void Set(string name, object value) { typeof(GameUI).GetField(name, Private).SetValue(app.UI, value); }
        private object Get(string name) { return typeof(GameUI).GetField(name, Private).GetValue(app.UI); }

        /// <summary>
        /// Snapshots sort, direction, search, collection and star range as "name:value" pairs
        /// joined by "|", so one string comparison checks that deletion or sorting kept every
        /// filter.
        /// </summary>
        private string FilterState()
        {
            return string.Join("|", new[] { "librarySort", "sortDescending", "search", "collectionId",
                "minimumStars", "maximumStars" }.Select(n => n + ":" + Get(n)));
        }

        /// <summary>
        /// Map rows are active buttons named "Map &lt;id&gt;". Ordering by negated anchored y lists
        /// them top to bottom, as displayed.
        /// </summary>
        private Button[] Rows()
        {
            return app.UI.GetComponentsInChildren<Button>()
                .Where(b => b.gameObject.activeInHierarchy && b.name.StartsWith("Map ", StringComparison.Ordinal))
                .OrderBy(b => -((RectTransform)b.transform).anchoredPosition.y)
                .ToArray();
        }

        private string[] VisibleIds()
        {
            // Drops the four-character "Map " prefix to leave the song ID.
            return Rows().Select(b => b.name.Substring(4)).ToArray();
        }

        /// <summary>
        /// The caption text is found by its "SORT  " prefix (two spaces). The result is null when
        /// no active caption exists, and that then fails the equality checks.
        /// </summary>
        private string SortCaption()
        {
            return app.UI.GetComponentsInChildren<Text>()
                .FirstOrDefault(t => t.gameObject.activeInHierarchy
                                     && t.text.StartsWith("SORT  ", StringComparison.Ordinal))?.text;
        }

        /// <summary>
        /// Fixtures share the source's audio path, artwork, clip, analysis, charts and content
        /// hash. Deleting one therefore must not remove the shared file, which Delete checks.
        /// </summary>
        private SongEntry Entry(string id, string title, string artist, int mask)
        {
            return new SongEntry
            {
                id = id, title = title, artist = artist, mapper = "Isolated regression fixture",
                path = source.path, imagePath = source.imagePath, difficultyMask = mask,
                mapRevision = 2, analysis = source.analysis, contentHash = source.contentHash,
                clip = source.clip, charts = source.charts, chartBpm = source.chartBpm,
                chartWideJumps = source.chartWideJumps
            };
        }

        /// <summary>
        /// The incrementing prefix keeps IDs unique across calls, so a tombstone recorded for an
        /// earlier fixture never matches a later one. The masks set one bit each (a=bit 0, c=bit 1,
        /// d=bit 2, b=bit 3), which gives the star order a,c,d,b.
        /// </summary>
        private Dictionary<string, SongEntry> Four()
        {
            string prefix = "deletion-fixture-" + (++fixtureNumber) + "-";
            return new Dictionary<string, SongEntry>
            {
                ["a"] = Entry(prefix + "a", "Alpha", "Zulu", 1),
                ["b"] = Entry(prefix + "b", "Bravo", "Bravo", 1 << 3),
                ["c"] = Entry(prefix + "c", "Charlie", "Yankee", 1 << 1),
                ["d"] = Entry(prefix + "d", "Delta", "Alpha", 1 << 2)
            };
        }

        /// <summary>
        /// Resets the app to a known library: music stopped, the given entries registered in order,
        /// collections and pending requests cleared, and the first entry selected at its first
        /// difficulty. Filters are then reset to the given sort, direction and collection, an empty
        /// search, stars 1–8 and scroll 0, before GoLibrary rebuilds the view.
        /// </summary>
        private void Setup(IEnumerable<SongEntry> entries, int sort = 0,
            bool descending = false, string collection = "")
        {
            app.Music.Stop();
            app.MenuMusic.Stop();
            app.Songs.Clear();
            app.Songs.AddRange(entries);
            app.Collections.items.Clear();
            app.PendingSelection = null;
            app.PendingMap = null;
            app.Selected = app.Songs.FirstOrDefault();
            app.Difficulty = app.Selected != null ? app.Selected.FirstDifficulty : 0;
            Set("librarySort", sort);
            Set("sortDescending", descending);
            Set("search", String.Empty);
            Set("collectionId", collection);
            Set("minimumStars", 1);
            Set("maximumStars", 8);
            Set("songScroll", 0f);
            app.GoLibrary();
        }

        /// <summary>
        /// Polls each frame until the app is neither busy, loading a selection nor preloading, or
        /// until the timeout. It records the settled state as a check, then yields one more frame
        /// so the UI can update after loading ends.
        /// </summary>
        private IEnumerator Stable(string description, float seconds = 20f)
        {
            float deadline = Time.realtimeSinceStartup + seconds;
            while ((app.Busy || app.SelectionLoading || app.LibraryPreloading)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(!app.Busy && !app.SelectionLoading && !app.LibraryPreloading, description);
            yield return null;
        }

        /// <summary>
        /// Selects through the app's normal ChooseSong path, then waits 0.15 seconds so both the
        /// app's selection and the library's highlighted song reflect it.
        /// </summary>
        private IEnumerator Select(SongEntry entry)
        {
            app.ChooseSong(entry);
            yield return Stable("fixture selected through ChooseSong");
            yield return new WaitForSecondsRealtime(0.15f);
            Check(app.Selected == entry && app.LibrarySong == entry,
                "requested synthetic fixture is selected before deletion");
        }

        /// <summary>
        /// Checks every visible sign of the selection together: app state with no pending request,
        /// no hovered row, exactly one row with rim and outline emphasis, the detail panel title
        /// and PLAY. For a null expectation, no row is emphasized, the detail panel shows its
        /// placeholder title, and PLAY must not be interactable.
        /// </summary>
        private void VerifySelection(SongEntry expected, string name)
        {
            Check(app.Selected == expected && app.LibrarySong == expected && app.PendingSelection == null,
                name + " selection matches the expected visible neighbour");
            Button[] rows = Rows();
            // Assumes every row carries ButtonPressMotion; a row without it would throw here.
            Check(rows.All(b => !b.GetComponent<ButtonPressMotion>().Hovered),
                name + " isolated pointer remains outside all map hit rectangles");
            Button[] selectedRim = rows.Where(b => (b.targetGraphic as GlassSurface)?.overlayRim == true).ToArray();
            Check(expected == null ? selectedRim.Length == 0
                : selectedRim.Length == 1 && selectedRim[0].name == "Map " + expected.id,
                name + " only the expected map has selected banner emphasis");
            Button[] selectedOutline = rows.Where(b =>
                b.transform.Find("Selected map outline")?.GetComponent<NeonSurface>()?.enabled == true)
                .ToArray();
            Check(expected == null ? selectedOutline.Length == 0
                : selectedOutline.Length == 1 && selectedOutline[0].name == "Map " + expected.id,
                name + " only the expected map has the selection outline");
            RectTransform detail = app.UI.GetComponentsInChildren<RectTransform>()
                .FirstOrDefault(t => t.name == "Selected map information" && t.gameObject.activeInHierarchy);
            Check(detail && detail.GetComponentsInChildren<Text>().Any(t =>
                t.text == (expected?.title ?? "曲を選択")), name + " detail title agrees with selection");
            Button play = app.UI.GetComponentsInChildren<Button>()
                .FirstOrDefault(b => b.gameObject.activeInHierarchy
                                     && b.GetComponentInChildren<Text>()?.text == "PLAY  ›");
            Check(play && (expected == null ? !play.interactable : play.interactable),
                name + " PLAY availability agrees with selection");
        }

        /// <summary>
        /// before is the exact displayed ID order expected prior to deletion. Afterwards the same
        /// order minus the removed ID is expected, so any reordering of the remaining rows fails.
        /// </summary>
        private IEnumerator Delete(SongEntry removed, SongEntry expected, string[] before, string name, bool capture = false)
        {
            Check(VisibleIds().SequenceEqual(before), name + " initial displayed order matches fixed expectation");
            string state = FilterState();
            string caption = SortCaption();
            // The filter state and caption are captured just before deletion and compared after it
            // completes.
            app.DeleteMap(removed);
            yield return Stable(name + " deletion and neighbour loading complete", 90f);
            // 0.65 seconds after loading ends lets animations and the rebuilt list settle before
            // the rows are read.
            yield return new WaitForSecondsRealtime(0.65f);
            Check(!app.Songs.Contains(removed) && VisibleIds().SequenceEqual(before.Where(id => id != removed.id)),
                name + " only the deleted row disappears and remaining display order is preserved");
            Check(FilterState() == state && SortCaption() == caption,
                name + " sort caption, direction, query, collection and star range are preserved");
            Check(File.Exists(source.path)
                  && (String.IsNullOrEmpty(source.imagePath) || File.Exists(source.imagePath)),
                  name + " deleting a registration keeps shared source audio and artwork");
            // Reads the saved manifest directly from the isolated folder. Removal must show both
            // as absence from songs and as an entry in deletedIds.
            LibraryManifest saved = JsonUtility.FromJson<LibraryManifest>(
                File.ReadAllText(Path.Combine(directory, "library.json")));
            Check(saved.deletedIds.Contains(removed.id) && saved.songs.All(s => s.id != removed.id),
                name + " isolated saved library removes the synthetic ID and records its tombstone");
            VerifySelection(expected, name);
            if (capture)
                yield return Capture(name);
        }

        private IEnumerator Capture(string name)
        {
            // Waiting for end of frame ensures the capture contains the fully rendered frame; the
            // texture is destroyed afterwards to free its memory.
            yield return new WaitForEndOfFrame();
            Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), texture.EncodeToPNG());
            Destroy(texture);
        }

        /// <summary>
        /// Two real button clicks: the caption button opens the menu, then the option whose text
        /// matches exactly. First throws if either button is missing, which Log then records as a
        /// failure.
        /// </summary>
        private void ClickSort(string option)
        {
            app.UI.GetComponentsInChildren<Button>().First(b =>
                b.gameObject.activeInHierarchy
                && b.GetComponentInChildren<Text>()?.text.StartsWith("SORT  ",
                    StringComparison.Ordinal) == true).onClick.Invoke();
            app.UI.GetComponentsInChildren<Button>().First(b =>
                b.gameObject.activeInHierarchy
                && b.GetComponentInChildren<Text>()?.text == option).onClick.Invoke();
        }

        private IEnumerator SortChecks()
        {
            foreach (int sort in Enumerable.Range(0, 4))
            foreach (bool descending in new[] { false, true })
            {
                Dictionary<string, SongEntry> f = Four();
                // Starting one sort past the target ((sort+1)%4) ensures the click actually
                // changes the sort.
                Setup(new[] { f["c"], f["a"], f["d"], f["b"] }, (sort + 1) % 4, descending);
                yield return Stable("sort-option setup settles");

                // Selecting c, scrolling the list to 150 and disabling centering makes the
                // expected jump to the top and to the new first map observable.
                yield return Select(f["c"]);
                ((RectTransform)Get("songList")).anchoredPosition = new Vector2(0f, 150f);
                Set("centerSelection", false);
                ClickSort(SortNames[sort]);
                yield return Stable("sort-option first map loads");
                yield return new WaitForSecondsRealtime(0.5f);
                string[] expected = descending
                    ? Ascending[sort].Reverse().ToArray()
                    : Ascending[sort];
                string name = "sort-" + SortNames[sort]
                    + "-" + (descending ? "descending" : "ascending");
                Check(VisibleIds().SequenceEqual(expected.Select(k => f[k].id))
                      && SortCaption() == "SORT  " + SortNames[sort] + (descending ? " ↓" : " ↑"),
                    name + " actual menu button changes the displayed order and preserves direction");
                // After a sort click the first displayed map must become the selection.
                VerifySelection(f[expected[0]], name);
                Check(Mathf.Abs(((RectTransform)Get("songList")).anchoredPosition.y) < 0.1f
                      && ((SmoothScrollRect)Get("libraryScroll")).velocity.sqrMagnitude < 0.01f,
                    name + " viewport returns to the top with no scroll inertia");
            }

            Dictionary<string, SongEntry> directionFixtures = Four();
            // Mask 0xff gives d all eight levels, so Difficulty 7 is valid for it.
            directionFixtures["d"].difficultyMask = 0xff;
            Setup(new[] { directionFixtures["c"], directionFixtures["a"], directionFixtures["d"], directionFixtures["b"] });
            yield return Stable("sort direction setup settles");
            yield return Select(directionFixtures["d"]);
            app.Difficulty = 7;
            app.UI.SelectionChanged();
            yield return new WaitForSecondsRealtime(0.6f);
            // From title ascending, the check below expects the caption to read TITLE ↓, with d
            // still selected at difficulty 7 and the list at the top.
            ClickSort("ASCENDING ↑");
            yield return Stable("sort direction first map loads");
            yield return new WaitForSecondsRealtime(0.5f);
            VerifySelection(directionFixtures["d"], "sort-direction");
            Check(SortCaption() == "SORT  TITLE ↓" && app.Difficulty == 7
                  && Mathf.Abs(((RectTransform)Get("songList")).anchoredPosition.y) < 0.1f,
                "direction change keeps the selected high difficulty and resets the viewport instead of centering that difficulty");

            Dictionary<string, SongEntry> unloaded = Four();
            Setup(new[] { unloaded["c"], unloaded["a"], unloaded["d"], unloaded["b"] });
            yield return Stable("unloaded sort setup settles");
            yield return Select(unloaded["c"]);
            // a is first in title order. After its loaded data is cleared, re-clicking TITLE must
            // select it at once and load it asynchronously.
            unloaded["a"].clip = null;
            unloaded["a"].analysis = null;
            unloaded["a"].charts = null;
            ClickSort("TITLE");
            Check(app.LibrarySong == unloaded["a"],
                "sort immediately selects the correct unloaded first map");
            yield return Stable("sort first map completes asynchronous loading", 90f);
            yield return new WaitForSecondsRealtime(0.6f);
            VerifySelection(unloaded["a"], "sort-unloaded-first-map");
            Check(Mathf.Abs(((RectTransform)Get("songList")).anchoredPosition.y) < 0.1f,
                "unloaded first map stays at the viewport top after audio loading finishes");

            Dictionary<string, SongEntry> empty = Four();
            Setup(new[] { empty["c"], empty["a"], empty["d"], empty["b"] });
            yield return Stable("empty filtered sort setup settles");
            // A query matching nothing leaves no rows; sorting must still update the caption and
            // keep the list at the top.
            app.UI.GetComponentsInChildren<InputField>().First().text = "No matching fixture";
            ClickSort("STARS");
            yield return new WaitForSecondsRealtime(0.3f);
            Check(Rows().Length == 0 && SortCaption() == "SORT  STARS ↑"
                  && Mathf.Abs(((RectTransform)Get("songList")).anchoredPosition.y) < 0.1f,
                "sort handles an empty filtered list while retaining the query");
        }

        /// <summary>
        /// Copies the bundled audio into the profile at the given relative path, creating folders
        /// and overwriting an older copy, so stored-audio cases never touch the source file.
        /// </summary>
        private string StoredCopy(string relative)
        {
            string path = Path.Combine(directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(source.path, path, true);
            return path;
        }

        /// <summary>
        /// Each case registers keep alongside the fixture and selects keep first, so deletion is
        /// tested without a selected-map change. The last case is the exception and selects the map
        /// it deletes.
        /// </summary>
        private IEnumerator StoredAudioChecks()
        {
            SongEntry keep = Entry("storage-fixture-keep", "Keep demo", "Fixture", 1);
            // The non-ASCII filename checks that deletion handles Unicode paths under the Songs
            // folder.
            string owned = StoredCopy(Path.Combine("Songs", "stored-delete-🧸🤍.wav"));
            SongEntry removed = Entry("storage-fixture-owned", "Owned copy", "Fixture", 1);
            removed.path = owned;
            Setup(new[] { keep, removed });
            yield return Stable("owned audio deletion fixture settles");
            yield return Select(keep);
            app.DeleteMap(removed);
            yield return Stable("owned audio deletion completes");
            yield return new WaitForSecondsRealtime(1f);
            Check(!File.Exists(owned) && File.Exists(source.path),
                "DELETE removes the app-owned Unicode audio copy and retains the bundled source");

            string shared = StoredCopy(Path.Combine("Songs", "stored-shared.wav"));
            SongEntry first = Entry("storage-fixture-shared-first", "First chart", "Fixture", 1);
            first.path = shared;
            SongEntry second = Entry("storage-fixture-shared-second", "Second chart", "Fixture", 1);
            // Points at the same file as first through a "." segment and an uppercased name. These
            // match only on a case-insensitive file system such as Windows, and the file must
            // survive until both charts are gone.
            second.path = Path.Combine(Path.GetDirectoryName(shared), ".",
                Path.GetFileName(shared).ToUpperInvariant());
            Setup(new[] { keep, first, second });
            yield return Stable("shared audio fixture settles");
            yield return Select(keep);
            app.DeleteMap(first);
            yield return Stable("first shared chart deletion completes");
            yield return new WaitForSecondsRealtime(0.5f);
            Check(File.Exists(shared) && app.Songs.Contains(second),
                "DELETE retains audio referenced by another chart using an equivalent Windows path");
            app.DeleteMap(second);
            yield return Stable("last shared chart deletion completes");
            yield return new WaitForSecondsRealtime(1f);
            Check(!File.Exists(shared), "DELETE removes the shared stored audio once its last registered chart is removed");

            // A copy under Online/InstalledMaps must also be deleted once nothing else refers to
            // it.
            string installed = StoredCopy(Path.Combine("Online", "InstalledMaps",
                "storage-fixture-package", "audio.wav"));
            removed = Entry("storage-fixture-transferred", "Downloaded audio", "Fixture", 1);
            removed.path = installed;
            Setup(new[] { keep, removed });
            yield return Stable("downloaded audio fixture settles");
            yield return Select(keep);
            app.DeleteMap(removed);
            yield return Stable("downloaded map deletion completes");
            yield return new WaitForSecondsRealtime(1f);
            Check(!File.Exists(installed), "DELETE also removes an unshared audio copy saved by multiplayer downloads");

            // A file in a folder outside Songs and Online/InstalledMaps must survive deletion
            // unchanged, so its hash is compared.
            string external = StoredCopy(Path.Combine("Originals", "keep-original.wav"));
            removed = Entry("storage-fixture-external", "Original source", "Fixture", 1);
            removed.path = external;
            string originalHash = Hash(external);
            Setup(new[] { keep, removed });
            yield return Stable("external source fixture settles");
            yield return Select(keep);
            app.DeleteMap(removed);
            yield return Stable("external source map deletion completes");
            yield return new WaitForSecondsRealtime(0.5f);
            Check(File.Exists(external) && Hash(external) == originalHash,
                "DELETE never changes the original file outside app-owned audio folders");
            // OwnedAudioPath must return null both for a path that climbs out of Songs with ".."
            // and for a sibling folder whose name merely starts with "Songs".
            Check(LibraryAudioStorage.OwnedAudioPath(Path.Combine(directory, "Songs", "..",
                      "Originals", "keep-original.wav"), directory) == null
                  && LibraryAudioStorage.OwnedAudioPath(Path.Combine(directory, "Songs-copy",
                      "audio.wav"), directory) == null,
                "stored-audio ownership rejects normalized traversal and folders with a similar prefix");

            string streaming = StoredCopy(Path.Combine("Songs", "stored-streaming.wav"));
            removed = Entry("storage-fixture-streaming", "Streaming source", "Fixture", 1);
            removed.path = streaming;
            // Clearing clip makes selection load a separate AudioClip from the copied file, so
            // deletion must release it before the file can be removed.
            removed.clip = null;
            Setup(new[] { keep, removed });
            yield return Stable("streaming audio fixture settles");
            yield return Select(removed);
            Check(removed.clip && removed.clip != source.clip,
                "streaming deletion fixture owns a separately loaded native AudioClip");
            app.DeleteMap(removed);
            yield return Stable("selected streaming audio deletion and next-map load complete", 90f);
            yield return new WaitForSecondsRealtime(1f);
            // After deleting the selected map, keep is the only remaining entry and must become
            // the loaded selection.
            Check(!File.Exists(streaming) && app.Selected == keep && keep.clip,
                "selected streaming DELETE releases its file handle, removes the saved audio and selects the next map");
        }
    }
}
