/*
 * Runs an end-to-end check of the multiplayer room directory inside an isolated standalone build
 * started with a command-line flag. After the app finishes loading, it swaps the controller's room
 * service for an in-process fixture whose searches and leaves can be held open through
 * TaskCompletionSource gates. It then drives controller methods and real UI buttons through host
 * leave, stale and overlapping search results, page navigation and guest rejoin, checking that
 * retired room IDs never come back. Every Check rewrites a text list and a JSON report, and the
 * app exits with code 1 if any check failed.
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
    /// <summary>
    /// Isolated verification run for the multiplayer room directory. It drives the
    /// actual controller and UGUI against a local fixture service with delayed and
    /// stale results, then writes a check list and a JSON report.
    /// </summary>
    public sealed class RoomDirectoryVerification : MonoBehaviour
    {
        /// <summary>
        /// Reflection flags for the private instance fields and methods of MultiplayerController
        /// and EosRoomService that the run reads, sets or invokes.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Storage root that receives the check list, the JSON report and the screenshot; it is set
        /// in Start before the first Check can run.
        /// </summary>
        string directory;
        string reportPath;
        /// <summary>
        /// Sticky failure flag: Check only ever ORs failures into it, so a later pass cannot clear
        /// an earlier failure, and it picks the process exit code.
        /// </summary>
        bool failed;
        HopSlashApp app;
        FixtureService service;
        /// <summary>
        /// oldRoom and newRoom share the local owner and the same name but have different IDs,
        /// while liveRoom belongs to another user; the checks rely on this to show that filtering
        /// matches IDs, not names or owners.
        /// </summary>
        RoomListing oldRoom;
        RoomListing liveRoom;
        RoomListing newRoom;
        /// <summary>
        /// Full list of PASS/FAIL lines, rewritten to disk whole on every Check.
        /// </summary>
        readonly List<string> checks = new List<string>();
        readonly Report report = new Report();

        /// <summary>
        /// Only usable after Run assigns app; any earlier access would throw.
        /// </summary>
        MultiplayerController Multi => app.Multi;

        /// <summary>
        /// Runs after the first scene loads and creates the verification object only when all three
        /// gates hold: not the editor, isolated storage, and the flag on the command line.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (Application.isEditor || !GameStorage.Isolated ||
                !Environment.GetCommandLineArgs().Contains("--verify-room-directory"))
                return;
            // Set before the component exists, so it is already in place when Start runs on a
            // later frame.
            VerificationRunner.Active = true;
            new GameObject("Native closed room directory verification").AddComponent<RoomDirectoryVerification>();
        }

        /// <summary>
        /// Records one result and rewrites both report files, so an abort partway through still
        /// leaves everything up to the last check on disk. Service counters stay zero in the report
        /// until the fixture exists.
        /// </summary>
        void Check(bool ok, string name)
        {
            // Compound OR keeps failed true once any check has failed.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            report.passed = !failed;
            report.checks = checks.Count;
            if (service != null)
            {
                report.searches = service.searches;
                report.joins = service.joins;
                report.leaves = service.leaves;
            }
            File.WriteAllLines(reportPath, checks);
            File.WriteAllText(Path.Combine(directory, "room-directory-report.json"), JsonUtility.ToJson(report, true));
        }

        /// <summary>
        /// Subscribed to Unity's log stream for the whole run, so any error, exception or assert
        /// logged by game code becomes a failed check; warnings and plain logs are ignored.
        /// </summary>
        void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                Check(false, "runtime: " + message);
        }

        /// <summary>
        /// Polls the condition between yields until it holds or the real-time deadline passes, then
        /// tests it once more, so a condition that turns true at the last moment still passes. It
        /// records a check either way and adds " / timeout" to the name on failure. Real time is
        /// used so a changed time scale cannot stretch or shrink the 15-second default.
        /// </summary>
        async Task<bool> Wait(Func<bool> ready, string description, float seconds = 15f)
        {
            float deadline = Time.realtimeSinceStartup + seconds;
            while (!ready() && Time.realtimeSinceStartup < deadline)
                await Task.Yield();
            bool ok = ready();
            Check(ok, description + (ok ? "" : " / timeout"));
            return ok;
        }

        /// <summary>
        /// Plain real-time wait between yields, with no check recorded; used to let continuations
        /// of released gates run.
        /// </summary>
        async Task Delay(float seconds)
        {
            float deadline = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < deadline)
                await Task.Yield();
        }

        /// <summary>
        /// Waits up to 15 seconds for the task to finish. On timeout it records a failure and
        /// throws, which aborts Run into Start's catch. Otherwise it awaits the task so its
        /// exception, if any, surfaces here.
        /// </summary>
        async Task Complete(Task task, string description)
        {
            if (!await Wait(() => task.IsCompleted, description))
                throw new TimeoutException(description);
            await task;
        }

        /// <summary>
        /// Finds the first active Button under the app UI whose GameObject has this exact name, or
        /// null if there is none.
        /// </summary>
        Button Control(string name)
        {
            return app.UI.GetComponentsInChildren<Button>()
                .FirstOrDefault(button => button.gameObject.activeInHierarchy && button.name == name);
        }

        /// <summary>
        /// A room counts as shown only if its banner button, named after the room ID, is active.
        /// Has checks controller data instead, so checks can compare the two.
        /// </summary>
        bool Row(string id) => Control("Online room " + id) != null;

        bool Has(string id) => Multi.Rooms.Any(room => room.id == id);

        /// <summary>
        /// Clicks through onClick, as a user would. A missing or non-interactable control throws
        /// instead of being skipped, which aborts the run.
        /// </summary>
        void Press(string name)
        {
            Button button = Control(name);
            if (button == null || !button.IsInteractable())
                throw new InvalidOperationException("Required real native control unavailable: " + name);
            button.onClick.Invoke();
        }

        /// <summary>
        /// Sets the private refreshAt field to -1 and runs the private Update once by hand. The
        /// controller is disabled in Run, so Update runs only when called like this; the checks
        /// after each Poll expect exactly one new automatic search.
        /// </summary>
        void Poll()
        {
            typeof(MultiplayerController).GetField("refreshAt", Hidden).SetValue(Multi, -1f);
            typeof(MultiplayerController).GetMethod("Update", Hidden).Invoke(Multi, null);
        }

        /// <summary>
        /// Reads the controller's private retiredRooms set directly, so a retirement can be checked
        /// even when no UI shows it.
        /// </summary>
        bool Retired(string id)
        {
            var retired = (HashSet<string>)typeof(MultiplayerController).GetField("retiredRooms", Hidden).GetValue(Multi);
            return retired.Contains(id);
        }

        /// <summary>
        /// Builds a one-member, eight-slot listing. The host name depends on whether the owner is
        /// the fixture's local user ID, "directory-local".
        /// </summary>
        static RoomListing Listing(string id, string owner, string name)
        {
            return new RoomListing
            {
                id = id,
                ownerId = owner,
                name = name,
                hostName = owner == "directory-local" ? "Directory QA" : "Other host",
                members = 1,
                limit = 8,
                songTitle = "First Light",
                averageDifficulty = 2f,
                startMode = RoomStartMode.HostOnly,
            };
        }

        /// <summary>
        /// Async void because Unity calls Start as a message. All Run failures are caught here, and
        /// the finally block always disposes the fixture, which cancels any held gates, then
        /// unsubscribes the log hook, records the overall result and quits with 0 or 1.
        /// </summary>
        async void Start()
        {
            directory = GameStorage.Root;
            Directory.CreateDirectory(directory);
            reportPath = Path.Combine(directory, "room-directory-checks.txt");
            Application.logMessageReceived += Log;
            try
            {
                await Run();
            }
            catch (Exception exception)
            {
                Check(false, "verification exception: " + exception.GetBaseException().Message);
            }
            finally
            {
                service?.Dispose();
                Application.logMessageReceived -= Log;
                Check(!failed, "isolated native room directory regression complete");
                Application.Quit(failed ? 1 : 0);
                Destroy(this);
            }
        }

        async Task Run()
        {
            // Waits up to 180 seconds for the app to finish startup and load a selected clip. On
            // timeout the failure is already recorded, so Run simply returns.
            if (!await Wait(() => HopSlashApp.Instance != null && !HopSlashApp.Instance.Busy &&
                    !HopSlashApp.Instance.SelectionLoading && !HopSlashApp.Instance.LibraryArtworkPreloading &&
                    !HopSlashApp.Instance.LibraryPreloading && HopSlashApp.Instance.Selected?.clip != null,
                    "actual native demo startup is ready", 180f))
                return;

            app = HopSlashApp.Instance;
            // Stops Unity from calling the controller's Update, so automatic searches start only
            // when Poll or a direct Update invoke asks for them.
            Multi.enabled = false;
            service = new FixtureService();
            Multi.UseVerificationService(service);
            // Mutes audio, uses a windowed 1920x1080 display and a fixed frame rate; the
            // screenshot check later expects exactly 1920x1080.
            app.Settings.master = 0f;
            app.Settings.fullscreen = false;
            app.Settings.vSync = false;
            app.Settings.fps = 60;
            app.Settings.muteWhenUnfocused = false;
            app.ApplySettings(false);
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            // Gives the resolution change a moment to apply before Screen size is copied into the
            // report.
            await Delay(0.25f);
            report.width = Screen.width;
            report.height = Screen.height;

            oldRoom = Listing("directory-closed-host", service.LocalUserId, "Same name room");
            liveRoom = Listing("directory-live-other", "directory-other", "Other live room");
            newRoom = Listing("directory-new-host", service.LocalUserId, oldRoom.name);
            // Ungated searches return a copy of this array taken when they start.
            service.results = new[] { oldRoom, liveRoom };
            Multi.Profile.name = "Directory QA";
            Multi.Profile.avatarPath = "";
            // Starts from the profile page with an empty back stack, so the first JOIN press opens
            // the room browser from a known state.
            Multi.Page = MultiPage.Profile;
            Multi.BackStack.Clear();
            app.GoMulti();

            Check(Control("Button JOIN") != null, "actual multiplayer profile provides the JOIN control");
            Press("Button JOIN");
            await Wait(() => !Multi.Busy && Has(oldRoom.id) && Has(liveRoom.id),
                "actual JOIN initially displays both fixture directory records");
            Check(Row(oldRoom.id) && Row(liveRoom.id), "initial native room banners match the controller directory");

            // Holds an automatic search open across the host leave. The fixture counts a search
            // before its first await, so the count is already updated when Poll returns. A quiet
            // poll must not set Busy.
            var oldPoll = new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            service.nextSearch = oldPoll;
            int searches = service.searches;
            Poll();
            Check(service.searches == searches + 1 && !Multi.Busy, "a quiet automatic search starts before hosting and leaving");

            // Joining oldRoom, which the local user owns, makes the local user the host for the
            // Leave that follows.
            service.SetCurrent(oldRoom);
            Multi.Navigate(MultiPage.Lobby);
            var hostLeaveGate = new TaskCompletionSource<bool>();
            service.nextLeave = hostLeaveGate;
            // Leave is gated, so the checks below observe the controller while the remote deletion
            // is still pending.
            Task hostLeave = Multi.Leave();
            Check(service.leaves == 1 && !hostLeave.IsCompleted && Multi.Busy, "actual host Leave is held before remote destruction completes");
            Check(Retired(oldRoom.id), "host room ID is retired synchronously at the start of actual Leave");
            Check(!Has(oldRoom.id), "host room is synchronously removed from retained directory data before awaiting deletion");
            Check(!Retired(liveRoom.id), "retiring the host does not retire another live room");
            // Releasing the gate lets the fixture clear Current and Lobby and raise Changed.
            hostLeaveGate.TrySetResult(true);
            await Complete(hostLeave, "actual held host Leave completes");
            Check(Multi.Page == MultiPage.Profile && !Multi.Busy && service.Current == null,
                "completed host Leave restores the profile and clears current membership");

            // Gate for the search that JOIN should start; it stays held while the older automatic
            // poll is released with stale data.
            var freshJoin = new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            service.nextSearch = freshJoin;
            searches = service.searches;
            Press("Button JOIN");
            // Checked straight after the press, before any await, so the browser must have emptied
            // its list synchronously.
            Check(Multi.Page == MultiPage.Rooms && Multi.Rooms.Count == 0 && !Row(oldRoom.id) && !Row(liveRoom.id),
                "immediate JOIN clears old banners before any asynchronous search result");
            // The pre-leave poll now resolves with the retired room still in it; the controller
            // must issue a fresh search after it and must not publish this result.
            oldPoll.TrySetResult(new[] { oldRoom, liveRoom });
            await Wait(() => service.searches > searches, "JOIN performs a fresh search after the old pre-leave request settles");
            Check(Multi.Busy && Multi.Rooms.Count == 0 && !Row(oldRoom.id),
                "old pre-leave result cannot publish retired banners while fresh JOIN is pending");
            // The fresh result still contains the deleted host room, so it can only vanish through
            // ID filtering in the controller.
            freshJoin.TrySetResult(new[] { oldRoom, liveRoom });
            await Wait(() => !Multi.Busy && Has(liveRoom.id),
                "fresh JOIN completes even when its source still returns the deleted host record");
            Check(!Has(oldRoom.id) && Row(liveRoom.id) && !Row(oldRoom.id) && Multi.Rooms.Count == 1,
                "actual JOIN filters the deleted ID and renders only the still-live room");
            await Capture("room-directory-after-host-leave.png");

            int joins = service.joins;
            // A direct Enter on the retired room must end with an error before the fixture's Join
            // is called, so the join counter stays the same; Error is expected to contain a
            // specific text.
            await Complete(Multi.Enter(oldRoom, ""), "attempting stale direct admission finishes without hanging");
            Check(service.joins == joins && !Multi.Busy && Multi.Error.Contains("終了"),
                "retired direct Enter never invokes the service Join command");
            // An ungated refresh returns the stored results, which still include oldRoom.
            await Complete(Multi.Refresh(), "manual refresh with stale server records completes");
            Check(Multi.Rooms.Count == 1 && Has(liveRoom.id) && !Has(oldRoom.id), "manual refresh cannot resurrect a retired room ID");

            var nextPoll = new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            service.nextSearch = nextPoll;
            searches = service.searches;
            Poll();
            Check(service.searches == searches + 1, "next quiet automatic directory poll starts normally");
            nextPoll.TrySetResult(new[] { oldRoom, liveRoom });
            await Delay(0.1f);
            Check(!Has(oldRoom.id) && Has(liveRoom.id) && !Multi.Busy, "quiet automatic poll also filters a repeatedly stale deletion record");

            // An automatic search is held open, then a manual refresh is started. Exactly one new
            // search is expected, and the manual refresh must not finish until the held search is
            // released.
            var coalesced = new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            service.nextSearch = coalesced;
            searches = service.searches;
            Poll();
            Task manual = Multi.Refresh();
            await Task.Yield();
            Check(service.searches == searches + 1 && !manual.IsCompleted,
                "same-view manual refresh still coalesces with an in-flight automatic search");
            coalesced.TrySetResult(new[] { oldRoom, liveRoom });
            await Complete(manual, "coalesced manual refresh completes");

            // Orders an admission error after a held poll. The fixture's Join throws before
            // returning a task. Releasing the older poll afterwards must leave the newer error in
            // place.
            var errorPoll = new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            service.nextSearch = errorPoll;
            Poll();
            service.failAdmission = true;
            await Complete(Multi.Enter(liveRoom, "bad"), "newer fixture admission error completes");
            Check(Multi.Error == "fixture admission error", "actual admission failure supplies the newer error");
            errorPoll.TrySetResult(new[] { oldRoom, liveRoom });
            await Delay(0.1f);
            Check(Multi.Error == "fixture admission error" && !Has(oldRoom.id),
                "older automatic poll cannot clear a newer admission error or resurrect the deleted room");
            service.failAdmission = false;

            // Runs the held-manual-refresh navigation case twice, returning to the browser once by
            // Back and once by Navigate.
            await ManualNavigationChecks(true);
            await ManualNavigationChecks(false);

            Multi.Navigate(MultiPage.Host);
            // The gate is read back from the fixture so this test keeps a handle to the same
            // source that the next search will take.
            service.nextSearch = new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            TaskCompletionSource<IReadOnlyList<RoomListing>> backPoll = service.nextSearch;
            searches = service.searches;
            Multi.Back();
            Check(Multi.Page == MultiPage.Rooms && Multi.Rooms.Count == 0 && !Row(liveRoom.id),
                "Back into JOIN also clears the retained browser list synchronously");
            // A direct Update right after Back must search at once, without waiting for the
            // refresh interval.
            typeof(MultiplayerController).GetMethod("Update", Hidden).Invoke(Multi, null);
            Check(service.searches == searches + 1,
                "the first controller Update after Back searches without waiting for the three-second interval");
            backPoll.TrySetResult(new[] { oldRoom, liveRoom });
            await Delay(0.1f);
            Check(Multi.Rooms.Count == 1 && Has(liveRoom.id) && !Has(oldRoom.id), "Back's fresh automatic result contains only the live room");

            // The new room has the same owner and name as the retired one but a different ID, so
            // it must be listed.
            service.results = new[] { oldRoom, newRoom, liveRoom };
            await Complete(Multi.Refresh(), "fresh directory containing a new same-name host room completes");
            Check(Has(newRoom.id) && !Has(oldRoom.id) && Has(liveRoom.id),
                "a new room with the same host/name is allowed because its lifetime ID differs");
            // The second host leave is ungated; afterwards both owned IDs must be retired while
            // the other host's room is not.
            service.SetCurrent(newRoom);
            Multi.Navigate(MultiPage.Lobby);
            await Complete(Multi.Leave(), "second actual host room Leave completes");
            Check(Retired(newRoom.id) && Retired(oldRoom.id) && !Retired(liveRoom.id),
                "retirement records both owned lifetimes without matching names or owners globally");
            Multi.Navigate(MultiPage.Rooms);
            await Complete(Multi.Refresh(), "refresh after the second host deletion completes");
            Check(Multi.Rooms.Count == 1 && Has(liveRoom.id), "repeated owned-room deletions stay excluded across later searches");

            // liveRoom is owned by another user, so SetCurrent adds the local user as a second
            // member and the controller should treat this as a non-host leave.
            service.SetCurrent(liveRoom);
            Multi.Navigate(MultiPage.Lobby);
            var guestLeaveGate = new TaskCompletionSource<bool>();
            service.nextLeave = guestLeaveGate;
            Task guestLeave = Multi.Leave();
            Check(!Multi.IsHost && !Retired(liveRoom.id) && !guestLeave.IsCompleted,
                "actual non-host Leave does not retire the still-live host room while pending");
            guestLeaveGate.TrySetResult(true);
            await Complete(guestLeave, "actual non-host Leave completes");
            Press("Button JOIN");
            await Wait(() => !Multi.Busy && Has(liveRoom.id), "guest can search the same still-live room after leaving");
            Check(Row(liveRoom.id) && !Retired(liveRoom.id) && Multi.Rooms.Count == 1,
                "non-host leave preserves the room's discoverability without restoring either deleted room");

            joins = service.joins;
            await Complete(Multi.Enter(liveRoom, ""), "actual guest re-admission to the still-live room completes");
            // A rejoin needs one more fixture Join, membership in liveRoom and the lobby page, all
            // at once.
            bool rejoined = service.joins == joins + 1 && service.Current?.id == liveRoom.id && Multi.Page == MultiPage.Lobby;
            Check(rejoined, "non-host can actually rejoin the room it previously left");
            // Leaves the fixture room so the EOS helper checks start with no active fixture
            // membership.
            await Complete(Multi.Leave(), "fixture membership is left before independent EOS helper checks");
            Check(!Retired(liveRoom.id), "a second non-host exit still does not create a room tombstone");
            VerifyEosDirectoryHelpers();
        }

        /// <summary>
        /// Starts a held manual refresh, leaves the browser for the host page and returns by Back
        /// or by Navigate. The old result must then be dropped without error, and the next Update
        /// must start a new search. useBack only changes the return path and the IDs and labels
        /// used.
        /// </summary>
        async Task ManualNavigationChecks(bool useBack)
        {
            string transition = useBack ? "manual Refresh / HOST / Back" : "manual Refresh / HOST / Navigate JOIN";
            RoomListing staleOnly = Listing(useBack ? "directory-stale-back" : "directory-stale-navigate",
                "directory-other", "Pre-navigation stale result");
            var heldSearch = new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            service.nextSearch = heldSearch;
            int searches = service.searches;
            Task refresh = Multi.Refresh();
            Check(service.searches == searches + 1 && Multi.Busy && !refresh.IsCompleted,
                transition + " starts an actual held manual directory request");
            Multi.Navigate(MultiPage.Host);
            if (useBack)
                Multi.Back();
            else
                Multi.Navigate(MultiPage.Rooms);
            Check(Multi.Page == MultiPage.Rooms && Multi.Rooms.Count == 0 && !Row(liveRoom.id),
                transition + " returns to a browser whose old list is immediately empty");

            // The next gate is queued before the held search is released, so any search started
            // after the release is captured by it and does not take the stored results.
            var fresh = new TaskCompletionSource<IReadOnlyList<RoomListing>>();
            service.nextSearch = fresh;
            heldSearch.TrySetResult(new[] { staleOnly, liveRoom });
            await Complete(refresh, transition + " old manual operation settles without hanging");
            await Delay(0.1f);
            // The old manual result must be discarded quietly: the list stays empty, Busy is
            // cleared and Error stays empty.
            Check(Multi.Rooms.Count == 0 && !Has(staleOnly.id) && !Row(staleOnly.id) && !Multi.Busy && Multi.Error == "",
                transition + " rejects the old manual result rather than publishing it into the new JOIN generation");

            searches = service.searches;
            typeof(MultiplayerController).GetMethod("Update", Hidden).Invoke(Multi, null);
            Check(service.searches == searches + 1 && Multi.Rooms.Count == 0,
                transition + " requires and starts a genuinely fresh search on the next Update");
            fresh.TrySetResult(new[] { oldRoom, liveRoom });
            await Delay(0.1f);
            Check(Multi.Rooms.Count == 1 && Has(liveRoom.id) && Row(liveRoom.id) && !Has(staleOnly.id) && !Has(oldRoom.id),
                transition + " applies only the fresh generation while preserving retired-ID filtering");
        }

        /// <summary>
        /// Tests private directory helpers of a new EosRoomService that is never connected, using
        /// reflection. It seeds the private discovered and visibleRooms arrays, retires IDs and
        /// runs the filter, then feeds a synthetic member-status callback. The using block disposes
        /// the service at the end.
        /// </summary>
        void VerifyEosDirectoryHelpers()
        {
            MethodInfo retired;
            MethodInfo filter;
            using (EosRoomService eos = new EosRoomService())
            {
                // These local functions capture retired and filter, which are assigned just below
                // and before either function is first called.
                bool IsRetired(string id) => (bool)retired.Invoke(eos, new object[] { id });
                RoomListing[] Filter(IEnumerable<RoomListing> rooms) => (RoomListing[])filter.Invoke(eos, new object[] { rooms });
                IEnumerable<string> Ids(IEnumerable<RoomListing> rooms) => rooms.Select(room => room.id);

                MethodInfo retire = typeof(EosRoomService).GetMethod("RetireDirectoryRoom", Hidden);
                filter = typeof(EosRoomService).GetMethod("FilterDirectoryRooms", Hidden);
                retired = typeof(EosRoomService).GetMethod("DirectoryRoomRetired", Hidden);
                Check(retire != null && filter != null && retired != null, "EOS service exposes independent directory lifetime guards");
                // If any helper lookup failed, the failure is already recorded and the checks
                // below are skipped.
                if (retire == null || filter == null || retired == null)
                    return;

                FieldInfo discovered = typeof(EosRoomService).GetField("discovered", Hidden);
                FieldInfo visibleRooms = typeof(EosRoomService).GetField("visibleRooms", Hidden);
                discovered.SetValue(eos, new[] { oldRoom, liveRoom });
                visibleRooms.SetValue(eos, new[] { oldRoom, liveRoom });
                // Retiring must also purge the ID from both seeded arrays right away, not only
                // from later search results.
                retire.Invoke(eos, new object[] { oldRoom.id });
                Check(IsRetired(oldRoom.id) && !IsRetired(liveRoom.id), "EOS retires exactly the known-deleted ID");
                Check(Ids((IEnumerable<RoomListing>)discovered.GetValue(eos)).SequenceEqual(new[] { liveRoom.id }),
                    "EOS immediately purges deleted IDs from already discovered data");
                Check(Ids((IEnumerable<RoomListing>)visibleRooms.GetValue(eos)).SequenceEqual(new[] { liveRoom.id }),
                    "EOS immediately purges deleted IDs from visible-room media observation data");
                // The filter must keep input order while removing only the retired ID: old, new,
                // live gives new, live.
                Check(Ids(Filter(new[] { oldRoom, newRoom, liveRoom })).SequenceEqual(new[] { newRoom.id, liveRoom.id }),
                    "EOS stale result filtering keeps new same-name lifetimes and other live hosts");
                retire.Invoke(eos, new object[] { oldRoom.id });
                Check(Filter(new[] { oldRoom, liveRoom }).Length == 1,
                    "repeated EOS retirement remains stable when the search index returns deleted records again");
                // A null source must yield an empty array, not throw.
                Check(Filter(null).Length == 0, "EOS filtering safely accepts an empty source");
                // Retiring null and the empty string must not add entries that would match empty
                // or unrelated IDs.
                retire.Invoke(eos, new object[] { null });
                retire.Invoke(eos, new object[] { "" });
                Check(!IsRetired(null) && !IsRetired("") && !IsRetired(newRoom.id), "empty IDs do not create broad retirement entries");

                RoomListing closedRoom = Listing("directory-closed-event", "directory-other", "Closed callback room");
                // Sets the private actual ID and the backing field of the Current property so the
                // service believes it is inside closedRoom before the callback arrives.
                typeof(EosRoomService).GetField("actualId", Hidden).SetValue(eos, closedRoom.id);
                typeof(EosRoomService).GetField("<Current>k__BackingField", Hidden).SetValue(eos, closedRoom);
                discovered.SetValue(eos, new[] { closedRoom, liveRoom });
                visibleRooms.SetValue(eos, new[] { closedRoom, liveRoom });
                MethodInfo onMember = typeof(EosRoomService).GetMethod("OnMember", Hidden);
                // The callback info names the lobby and a Closed status but no target user.
                var closed = new Epic.OnlineServices.Lobby.LobbyMemberStatusReceivedCallbackInfo
                {
                    LobbyId = closedRoom.id,
                    CurrentStatus = Epic.OnlineServices.Lobby.LobbyMemberStatus.Closed,
                };
                onMember.Invoke(eos, new object[] { closed });
                // After the callback, Current must be cleared and the closed room's ID retired, so
                // cached copies are filtered from later searches.
                Check(eos.Current == null && IsRetired(closedRoom.id),
                    "target-less EOS Closed callback clears membership and retires the actual room");
                Check(Ids(Filter(new[] { closedRoom, oldRoom, liveRoom })).SequenceEqual(new[] { liveRoom.id }),
                    "received closure notification prevents cached records from reappearing in future EOS searches");
                Check(!eos.Connected, "independent EOS helper checks never create a native online connection");
            }
        }

        /// <summary>
        /// Bridges the coroutine into the async flow: Run awaits the completion source, and a
        /// failure inside the coroutine becomes an exception here.
        /// </summary>
        async Task Capture(string name)
        {
            var completion = new TaskCompletionSource<bool>();
            StartCoroutine(CaptureFrame(name, completion));
            await completion.Task;
        }

        IEnumerator CaptureFrame(string name, TaskCompletionSource<bool> completion)
        {
            // Waits for end of frame so the capture contains the fully rendered UI.
            yield return new WaitForEndOfFrame();
            try
            {
                Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                    File.WriteAllBytes(Path.Combine(directory, name), texture.EncodeToPNG());
                    Check(texture.width == 1920 && texture.height == 1080, name + " is captured at native 1920x1080");
                }
                finally
                {
                    // The texture is destroyed even when writing or checking throws.
                    Destroy(texture);
                }
                completion.TrySetResult(true);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }

        /// <summary>
        /// In-process room service whose searches and leaves can be held open on demand. The test
        /// drives it by setting nextSearch or nextLeave before a call and completing the gate
        /// later. It counts calls for the checks and the report. Create, KickMember and DownloadMap
        /// always return faulted tasks.
        /// </summary>
        sealed class FixtureService : ILobbyRoomService, IRoomService, IDisposable
        {
            public TaskCompletionSource<IReadOnlyList<RoomListing>> nextSearch;
            public TaskCompletionSource<bool> nextLeave;
            public int searches;
            public int leaves;
            public int joins;
            public bool failAdmission;
            public RoomListing[] results = Array.Empty<RoomListing>();
            /// <summary>
            /// Gates already taken by calls, kept so Dispose can cancel any the test never
            /// completed.
            /// </summary>
            readonly List<TaskCompletionSource<IReadOnlyList<RoomListing>>> searchGates = new List<TaskCompletionSource<IReadOnlyList<RoomListing>>>();
            readonly List<TaskCompletionSource<bool>> leaveGates = new List<TaskCompletionSource<bool>>();

            public bool Connected { get; private set; }
            public RoomListing Current { get; private set; }
            public LobbySnapshot Lobby { get; private set; }
            public string LocalUserId => "directory-local";
            public event Action Changed;

            public Task Connect(MultiplayerProfile profile)
            {
                Connected = true;
                return Task.CompletedTask;
            }

            /// <summary>
            /// The counter goes up before the first await, so callers see the new count as soon as
            /// the call returns.
            /// </summary>
            public async Task<IReadOnlyList<RoomListing>> Search()
            {
                searches++;
                // Takes and clears the gate, so one gate holds exactly one search and later
                // searches fall back to the stored results.
                TaskCompletionSource<IReadOnlyList<RoomListing>> gate = nextSearch;
                nextSearch = null;
                if (gate != null)
                {
                    searchGates.Add(gate);
                    return await gate.Task;
                }
                // Copies the results before yielding, so reassigning results later cannot change a
                // search already under way; the yield keeps completion asynchronous.
                RoomListing[] copy = results.ToArray();
                await Task.Yield();
                return copy;
            }

            public Task Create(HostRoomSettings settings, MultiplayerProfile profile) =>
                Task.FromException(new InvalidOperationException("Publishing is outside this isolated directory fixture"));

            /// <summary>
            /// The counter goes up even when admission fails, because the increment comes before
            /// the throw.
            /// </summary>
            public Task Join(RoomListing room, string password, MultiplayerProfile profile)
            {
                joins++;
                if (failAdmission)
                    throw new InvalidOperationException("fixture admission error");
                SetCurrent(room);
                return Task.CompletedTask;
            }

            /// <summary>
            /// Clears membership and raises Changed only after any held gate completes, so the
            /// controller sees the room it is leaving until then.
            /// </summary>
            public async Task Leave()
            {
                leaves++;
                TaskCompletionSource<bool> gate = nextLeave;
                nextLeave = null;
                if (gate != null)
                {
                    leaveGates.Add(gate);
                    await gate.Task;
                }
                Current = null;
                Lobby = null;
                Changed?.Invoke();
            }

            /// <summary>
            /// Builds a lobby snapshot with the owner as the first member and adds the local user
            /// when someone else owns the room, which decides host or guest. Null clears both
            /// Current and Lobby.
            /// </summary>
            public void SetCurrent(RoomListing room)
            {
                Current = room;
                Lobby = room == null ? null : new LobbySnapshot
                {
                    roomId = room.id,
                    ownerId = room.ownerId,
                    name = room.name,
                    playerLimit = 8,
                    members = new List<LobbyMember> { new LobbyMember { id = room.ownerId, name = room.hostName } },
                };
                if (Lobby != null && room.ownerId != LocalUserId)
                    Lobby.members.Add(new LobbyMember { id = LocalUserId, name = "Directory QA" });
                Changed?.Invoke();
            }

            public Task Act(LobbyAction action) => Task.CompletedTask;

            public Task KickMember(string memberId) =>
                Task.FromException(new InvalidOperationException("Kicking is outside this isolated directory fixture"));

            public Task<string> DownloadMap(RoomMap map, Action<float> progress) =>
                Task.FromException<string>(new InvalidOperationException("Downloads are outside this isolated directory fixture"));

            public void Tick()
            {
            }

            /// <summary>
            /// Cancels every gate already handed out and any that were set but never taken, so no
            /// controller await stays pending, then drops Changed subscribers.
            /// </summary>
            public void Dispose()
            {
                foreach (TaskCompletionSource<IReadOnlyList<RoomListing>> gate in searchGates)
                    gate.TrySetCanceled();
                foreach (TaskCompletionSource<bool> gate in leaveGates)
                    gate.TrySetCanceled();
                nextSearch?.TrySetCanceled();
                nextLeave?.TrySetCanceled();
                Changed = null;
            }
        }

        [Serializable]
        sealed class Report
        {
            public int checks;
            public int searches;
            public int joins;
            public int leaves;
            public int width;
            public int height;
            public bool passed;
            public string scope = "Native isolated actual controller and UGUI regression using a local ILobbyRoomService with deliberately stale results, delayed searches, and delayed leave completion. Also exercises EOS service directory helpers and a synthetic Closed callback without connecting EOS. This is not a real online replication or two-PC connectivity test.";
        }
    }
}
