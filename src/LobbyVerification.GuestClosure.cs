/*
 * Checks that a guest whose lobby host leaves is returned to the room browser from any screen or
 * modal, and that late work from the dissolved room cannot undo that. FixtureService handles kicks
 * and leaves on a shared in-memory hub and broadcasts every change to the hub's clients.
 * PendingSnapshotService reports a joined room but never sends a lobby snapshot.
 * VerifyGuestLobbyClosure runs eight scenarios, each with a fresh hub, a host and a guest. In
 * each, the guest is parked on some screen, a controller operation is held open, the host leaves,
 * and the resulting state is checked both during and after match notification.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed partial class LobbyVerification : MonoBehaviour
    {
        private sealed partial class FixtureService : ILobbyRoomService
        {
            /// <summary>
            /// Validation runs before the hub is touched. The kicked id is then removed from
            /// members, and every client using that id is flagged as left. Revision is bumped and
            /// all clients are notified.
            /// </summary>
            public Task KickMember(string id)
            {
                LobbyRules.ValidateKick(Lobby, LocalUserId, id);
                // RemoveAll drops every entry with the id, including duplicates, and does nothing
                // when the id is absent.
                hub.state.members.RemoveAll(m => m.id == id);
                foreach (var client in hub.clients.Where(c => c.LocalUserId == id))
                    client.left = true;
                // A pending start request is cleared only while no match exists; during a match it
                // is kept.
                if (hub.state.match == null) hub.state.startRequested = false;
                hub.state.revision++;
                hub.Broadcast();
                return Task.CompletedTask;
            }

            /// <summary>
            /// When the owner leaves, the whole room is closed rather than just its own member
            /// entry being removed; any other member removes only itself. leaveCalls counts every
            /// call, including repeats.
            /// </summary>
            public Task Leave()
            {
                leaveCalls++;
                if (LocalUserId == hub.state.ownerId)
                    hub.state.closed = true;
                else
                    hub.state.members.RemoveAll(m => m.id == LocalUserId);
                // Left is set before the broadcast, so this client's own handling of the broadcast
                // already sees it as departed.
                left = true;
                hub.Broadcast();
                return Task.CompletedTask;
            }
            public void Tick() { }
            /// <summary>
            /// Removing the client from the hub keeps later broadcasts from reaching it.
            /// </summary>
            public void Dispose() { hub.clients.Remove(this); }
        }
        /// <summary>
        /// Reports a connected room through Current without ever producing lobby data; Search
        /// returns nothing, and Connect, Create and Join change nothing. Leave is the only way
        /// Current becomes null and the only place Changed is raised.
        /// </summary>
        private sealed class PendingSnapshotService : IRoomService
        {
            public bool Connected => true;
            public RoomListing Current { get; private set; } = new() { id = "pending-snapshot", name = "Connecting fixture lobby", ownerId = "host" };
            public event Action Changed;
            public Task Connect(MultiplayerProfile profile) { return Task.CompletedTask; }
            public Task<IReadOnlyList<RoomListing>> Search() { return Task.FromResult<IReadOnlyList<RoomListing>>(Array.Empty<RoomListing>()); }
            public Task Create(HostRoomSettings settings, MultiplayerProfile profile) { return Task.CompletedTask; }
            public Task Join(RoomListing room, string password, MultiplayerProfile profile) { return Task.CompletedTask; }
            /// <summary>
            /// Current is cleared before Changed fires, so handlers see the room as already gone.
            /// </summary>
            public Task Leave() { Current = null; Changed?.Invoke(); return Task.CompletedTask; }
            public void Tick() { }
            public void Dispose() { }
        }

        private IEnumerator VerifyGuestLobbyClosure(RoomMap playable, string cover)
        {
            // Scenario 0 uses the exit modal (final else), 1 the map picker, 2 Options, 3 CREATE,
            // 4 Home, 5 Results, 6 Loading, and 7 a delayed edit load.
            foreach (var scenario in new[] { 0, 1, 2, 3, 4, 5, 6, 7 })
            {
                var mapPicker = scenario == 1;
                var options = scenario == 2;
                SongEntry delayedEdit = null;
                // Each scenario gets a new hub, so the closed flag and members from the previous
                // run cannot leak; the room id is suffixed with the scenario number.
                var hub = new FixtureHub { state = Model(RoomStartMode.HostOnly) };
                hub.state.roomId = "dissolved-guest-room-" + scenario;
                hub.state.queue = new List<RoomMap> { Clone(playable) };
                foreach (var member in hub.state.members)
                    member.avatarPath = cover;
                var host = new FixtureService(hub, "host");
                var guest = new FixtureService(hub, "member");
                // The guest service is installed and notified before GoMulti, so the controller
                // already sees a lobby when the lobby page opens.
                app.Multi.UseVerificationService(guest);
                guest.Notify();
                app.Multi.Page = MultiPage.Lobby;
                app.GoMulti();
                yield return null;

                // The pushed Lobby entry is stale navigation that the closure must clear.
                app.Multi.BackStack.Push(MultiPage.Lobby);
                if (mapPicker)
                {
                    app.Multi.OpenLobbyMapPicker();
                    yield return null;
                }
                else if (options)
                {
                    app.UI.OpenSettings();
                    yield return null;
                    Check(app.SettingsOpen && (bool)Rect("Options"), "guest closure fixture opens Options over the lobby");
                }
                else if (scenario == 3)
                {
                    app.GoCreate(null);
                    yield return null;
                }
                else if (scenario == 4)
                {
                    app.ScreenState = GameScreen.Home;
                    app.UI.Home();
                    yield return null;
                }
                else if (scenario == 5)
                {
                    app.ScreenState = GameScreen.Results;
                    app.UI.Results();
                    yield return null;
                }
                else if (scenario == 6)
                {
                    app.ScreenState = GameScreen.Loading;
                    app.UI.Loading();
                    yield return null;
                }
                else if (scenario == 7)
                {
                    // Putting the song into the app's private preparing set through reflection
                    // keeps the edit audio load waiting, so the app is still Busy on Loading when
                    // the host leaves.
                    delayedEdit = Song(cover);
                    delayedEdit.title = "Delayed lobby edit fixture";
                    ((HashSet<SongEntry>)typeof(HopSlashApp).GetField("preparing", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app)).Add(delayedEdit);
                    app.GoCreate(delayedEdit);
                    yield return null;
                    Check(app.Busy && app.ScreenState == GameScreen.Loading, "guest closure fixture is waiting inside a real edit audio load");
                }
                else
                {
                    app.UI.ConfirmLobbyExit(null);
                    yield return null;
                    Check((bool)Rect("Lobby exit panel"), "guest closure fixture has an open exit modal before the host leaves");
                }

                // The uncompleted task keeps Run pending, so app.Multi.Busy stays true across the
                // host's departure.
                var held = new TaskCompletionSource<bool>();
                var pending = app.Multi.Run(() => held.Task);
                Check(app.Multi.Busy && !pending.IsCompleted, "guest closure fixture holds a real controller operation before the host leaves");
                var observed = false;
                var cleanBeforeMatch = true;
                // MatchChanged calls made while the guest still has a room are ignored. The first
                // call after the room is gone records whether page, back stack, busy and AUTO were
                // already reset; &= makes any failing call stick.
                Action onMatchChanged = () =>
                {
                    if (guest.Current != null) return;
                    observed = true;
                    cleanBeforeMatch &= app.Multi.Page == MultiPage.Rooms && app.Multi.BackStack.Count == 0 && !app.Multi.Busy && !app.Multi.AutoDownload;
                };
                app.Multi.MatchChanged += onMatchChanged;
                // The host is the owner, so its Leave closes the room and the broadcast reaches
                // the guest.
                yield return Wait(host.Leave(), "remote host departure dissolves the guest fixture lobby", true);

                // Unsubscribing here stops the later Home and MULTIPLAY navigation from feeding
                // the handler.
                app.Multi.MatchChanged -= onMatchChanged;
                yield return null;

                Check(observed & cleanBeforeMatch, "ended lobby navigation, back stack, AUTO and pending busy state reset before match observers run");
                Check(guest.Current == null && hub.state.closed && app.ScreenState == GameScreen.Multiplayer && app.Multi.Page == MultiPage.Rooms && !app.Multi.Busy && app.Multi.BackStack.Count == 0,
                    mapPicker ? "host departure repairs the hidden library map-picker page" : "host departure moves the guest to JOIN and removes the ended lobby navigation");
                // Releasing the song lets the delayed load finish. The loop waits up to 60
                // real-time seconds for Busy to clear before checking that the load did not reopen
                // CREATE.
                if (scenario == 7)
                {
                    ((HashSet<SongEntry>)typeof(HopSlashApp).GetField("preparing", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app)).Remove(delayedEdit);
                    var deadline = Time.realtimeSinceStartup + 60f;
                    while (app.Busy && Time.realtimeSinceStartup < deadline)
                        yield return null;
                    Check(!app.Busy && app.ScreenState == GameScreen.Multiplayer && app.Multi.Page == MultiPage.Rooms && !app.LobbyCreateActive && !(bool)Rect("Create"), "late edit loading completion cannot reopen CREATE or replace JOIN after forced room exit");
                }
                // The map-picker scenario is excluded from the modal and control check.
                if (!mapPicker) Check(!(bool)Rect("Lobby exit panel") && !(bool)Control("Lobby ADD MAP"), "host departure dismisses the guest exit modal and removes dead lobby controls");
                if (options)
                {
                    Check(!app.SettingsOpen && !(bool)Rect("Options"), "host departure closes Options and clears its app state while restoring JOIN");
                    app.UI.OpenSettings();
                    yield return null;
                    Check(app.SettingsOpen && (bool)Rect("Options"), "OPTION can be reopened immediately after host departure");
                    app.UI.CloseSettings();
                    yield return null;
                }

                // Failing the held task only after the closure shows that late errors neither
                // restore busy nor replace the closure error.
                held.TrySetException(new InvalidOperationException("late dissolved-room operation"));
                yield return Wait(pending, "ended lobby operation can finish late without blocking navigation", true);

                Check(!app.Multi.Busy && !app.Multi.Error.Contains("late dissolved-room"), "late dissolved-room work cannot restore busy state or overwrite the closure error");
                app.GoHome();
                yield return null;
                app.GoMulti();
                yield return null;

                Check(app.ScreenState == GameScreen.Multiplayer && app.Multi.Page == MultiPage.Rooms && !(bool)Control("Lobby ADD MAP") && !(bool)Rect("Lobby exit panel"),
                    "HOME then MULTIPLAY returns to JOIN after host departure");
                // Finds the first active button whose child Text contains BACK; buttons without a
                // Text fall to false through the null-conditional and ??.
                var back = app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy &&
                    (b.GetComponentInChildren<Text>()?.text.Contains("BACK") ?? false));
                // Unity's bool conversion is false for a missing or destroyed button, so the Check
                // below fails rather than throwing.
                var backFound = (bool)back;
                if (back) back.onClick.Invoke();
                yield return null;

                Check(backFound && app.Multi.Page == MultiPage.Profile, "guest can leave the room browser with its actual BACK button after dissolution");
                host.Dispose();
            }

            // Once all scenarios are done, the controller is pointed at a service that has a room
            // but no snapshot.
            var pendingSnapshot = new PendingSnapshotService();
            app.Multi.UseVerificationService(pendingSnapshot);
            app.Multi.Page = MultiPage.Profile;
            app.GoMulti();
            yield return null;

            // Lobby is still null, yet the page stays Lobby because Current is non-null.
            Check(pendingSnapshot.Current != null && app.Multi.Lobby == null && app.Multi.Page == MultiPage.Lobby, "joined native membership remains protected while waiting for its first snapshot");
            app.Multi.BackStack.Push(MultiPage.Lobby);
            yield return Wait(pendingSnapshot.Leave(), "native membership can disappear before the first snapshot", true);

            Check(app.Multi.Page == MultiPage.Rooms && app.Multi.BackStack.Count == 0 && !app.Multi.Busy, "room loss before the first snapshot repairs the untracked lobby page");
            app.GoHome();
            // The Lobby page is assigned after the room is already gone; GoMulti must still
            // resolve to Rooms and drop the pushed entry.
            app.Multi.Page = MultiPage.Lobby;
            app.Multi.BackStack.Push(MultiPage.Lobby);
            app.GoMulti();
            yield return null;

            Check(app.Multi.Page == MultiPage.Rooms && app.Multi.BackStack.Count == 0 && !(bool)Control("Lobby ADD MAP"),
                "late lobby page assignment cannot reopen a dissolved room on MULTIPLAY");
            // With no room, the exit request goes back to Profile instead of opening the exit
            // panel.
            app.UI.ConfirmLobbyExit(null);
            yield return null;

            Check(app.Multi.Page == MultiPage.Profile && !(bool)Rect("Lobby exit panel"), "exit requested with no room performs BACK instead of silently doing nothing");
            // Navigating to the map picker must still work with no lobby; Back undoes this
            // navigation for whatever follows.
            app.Multi.Navigate(MultiPage.MapPicker);
            yield return null;

            Check(app.Multi.Page == MultiPage.MapPicker, "host map picking with no joined lobby remains available");
            app.Multi.Back();
        }
    }
}
