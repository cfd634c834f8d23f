/*
 * Runs an in-player check of how the game handles a multiplayer room closing. It builds
 * EosRoomService instances with fake two-member membership set through reflection, attaches them
 * to the running app's multiplayer controller, and feeds them JSON close packets, native NotFound
 * results and native Closed member callbacks. For each screen route it holds async work open,
 * closes the room, and checks that membership, navigation, pending work and lobby buttons are all
 * cleared. Every result is written to a report file under GameStorage.Root, any logged runtime
 * error counts as a failure, and the player quits with exit code 1 if anything failed.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;

namespace HopSlash
{
    /// <summary>Isolated native room closure fixtures; production UI and EOS handlers, no real SDK login.</summary>
    public sealed class RoomClosureVerification : MonoBehaviour
    {
        /// <summary>
        /// Flags for reaching the non-public members of EosRoomService and MultiplayerController
        /// that the fixtures read, set and invoke.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        /// <summary>
        /// Owner id shared by every fixture. Deliver with this source is the trusted sender, and
        /// any other source must be ignored.
        /// </summary>
        const string Host = "11111111111111111111111111111111";
        /// <summary>
        /// Ordered PASS/FAIL lines. The whole list is rewritten to the report after each check.
        /// </summary>
        readonly System.Collections.Generic.List<string> checks = new System.Collections.Generic.List<string>();
        HopSlashApp app;
        string report;
        /// <summary>
        /// Sticky flag: once any check fails it stays true and decides the exit code.
        /// </summary>
        bool failed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Only runs in a built player with isolated storage and the --verify-room-closure
            // argument. Otherwise nothing is created.
            if (Application.isEditor || !GameStorage.Isolated ||
                !Environment.GetCommandLineArgs().Contains("--verify-room-closure")) return;
            // Marks the run active before creating the component whose Start coroutine drives the
            // whole sequence.
            VerificationRunner.Active = true;
            new GameObject("Isolated production room closure verification").AddComponent<RoomClosureVerification>();
        }

        void Check(bool ok, string message)
        {
            // The |= keeps one earlier failure from being cleared by later passes.
            failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + message);
            // Rewriting the full file on every check keeps the report current even if the run
            // stops early.
            System.IO.File.WriteAllLines(report, checks);
        }

        void Log(string message, string stack, LogType type)
        {
            // Logged errors and exceptions, including ones thrown inside handlers, become FAIL
            // lines.
            if (type == LogType.Exception || type == LogType.Error) Check(false, "runtime: " + message);
        }

        static void Set(EosRoomService service, string name, object value)
        {
            // Tries a property first and falls back to a non-public field. If neither exists,
            // GetField returns null and the call throws.
            var prop = typeof(EosRoomService).GetProperty(name, Hidden | BindingFlags.Public);
            if (prop != null) prop.SetValue(service, value);
            else typeof(EosRoomService).GetField(name, Hidden).SetValue(service, value);
        }
        /// <summary>
        /// Exceptions raised by the invoked method reach the caller wrapped in
        /// TargetInvocationException.
        /// </summary>
        static object Call(EosRoomService service, string name, params object[] values) =>
            typeof(EosRoomService).GetMethod(name, Hidden).Invoke(service, values);

        EosRoomService Attach(string room)
        {
            // Each route gets a fresh service, so state left by a previous closure cannot leak
            // into the next fixture.
            var service = new EosRoomService();
            // Current and Lobby both name the same room, with two members: the host and a guest.
            Set(service, "actualId", room); Set(service, "Current", new RoomListing { id = room, ownerId = Host, name = "Native closure fixture", members = 2 });
            Set(service, "Lobby", new LobbySnapshot { roomId = room, ownerId = Host, name = "Native closure fixture", members = new System.Collections.Generic.List<LobbyMember> { new LobbyMember { id = Host, name = "Host" }, new LobbyMember { id = "guest", name = "Guest" } } });
            app.Multi.UseVerificationService(service);
            // Starts on the lobby page, so a correct closure must move the controller to the Rooms
            // page.
            app.Multi.Page = MultiPage.Lobby;
            ((Action)typeof(EosRoomService).GetField("Changed", Hidden).GetValue(service))?.Invoke();
            // Runs after the Changed event has been raised, so the multiplayer screen renders the
            // attached lobby.
            app.GoMulti(); return service;
        }
        /// <summary>
        /// Round-trips a Packet through JSON into the private nested Message type, so HandleMessage
        /// gets the same shape a parsed network message has. The kind is always "lobby-closed".
        /// </summary>
        static void Deliver(EosRoomService service, string source, string room) =>
            Call(service, "HandleMessage", source, JsonUtility.FromJson(JsonUtility.ToJson(new Packet { kind = "lobby-closed", room = room }),
                typeof(EosRoomService).GetNestedType("Message", BindingFlags.NonPublic)));

        /// <summary>
        /// True when no active "Lobby ADD MAP" button remains anywhere under the UI.
        /// </summary>
        bool NoDeadLobby() => !app.UI.GetComponentsInChildren<Button>().Any(button => button.gameObject.activeInHierarchy && button.name == "Lobby ADD MAP");

        void Closed(EosRoomService service, string label)
        {
            // Checks state: no membership, Rooms page, empty back stack, not busy, AUTO off.
            Check(service.Current == null && service.Lobby == null && app.Multi.Page == MultiPage.Rooms && app.Multi.BackStack.Count == 0 &&
                !app.Multi.Busy && !app.Multi.AutoDownload, label + " clears membership, navigation, pending work and AUTO");
            // Checks rendering: still on the multiplayer screen, settings closed, no live lobby
            // controls.
            Check(app.ScreenState == GameScreen.Multiplayer && !app.SettingsOpen && NoDeadLobby(), label + " renders JOIN and removes dead lobby controls across screens");
        }

        IEnumerator Start()
        {
            System.IO.Directory.CreateDirectory(GameStorage.Root); report = System.IO.Path.Combine(GameStorage.Root, "room-closure-checks.txt");
            Application.logMessageReceived += Log;
            // Waits up to 180 real-time seconds for the app to finish loading a selected clip with
            // analysis.
            float deadline = Time.realtimeSinceStartup + 180;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading ||
                !HopSlashApp.Instance.Selected?.clip || HopSlashApp.Instance.Selected.analysis == null) &&
                Time.realtimeSinceStartup < deadline) yield return null;
            app = HopSlashApp.Instance;
            // Re-tests the same condition because the loop also exits when the deadline passes.
            if (!app || app.Busy || app.SelectionLoading || !app.Selected?.clip || app.Selected.analysis == null)
            { Check(false, "native demo ready before room closure verification"); Finish(); yield break; }
            // Silences audio, fixes the frame rate and keeps the player windowed, so the run does
            // not depend on user settings.
            app.Settings.master = 0; app.Settings.fps = 60; app.Settings.fullscreen = false; app.Settings.muteWhenUnfocused = false;
            app.ApplySettings(false); app.Multi.SaveProfile("Closure fixture");
            // The "lobby" route matches no branch below, so it stays on the lobby page.
            foreach (string route in new[] { "results", "home", "library", "options", "lobby" })
            {
                string room = "production-closure-" + route; EosRoomService service = Attach(room); yield return null;
                // Pushes a back-stack entry that the closure must clear, since Closed requires
                // BackStack.Count == 0.
                app.Multi.BackStack.Push(MultiPage.Lobby);
                if (route == "results") { app.ScreenState = GameScreen.Results; app.UI.Results(); }
                else if (route == "home") { app.ScreenState = GameScreen.Home; app.UI.Home(); }
                else if (route == "library") { app.ScreenState = GameScreen.Library; app.UI.Library(); }
                else if (route == "options") app.UI.OpenSettings();
                yield return null;
                // Pending async work is held open while the room closes.
                var releaseFetch = new TaskCompletionSource<bool>();
                // The task stays incomplete until releaseFetch is settled, so work is in flight
                // when the close arrives.
                Task held = app.Multi.Run(() => releaseFetch.Task);
                // Read before the trusted close, which must raise it.
                int generation = (int)typeof(EosRoomService).GetField("connectionGeneration", Hidden).GetValue(service);
                // Forged source and old-room control packets are ignored.
                Deliver(service, "imposter", room); Deliver(service, Host, "old-room");
                // For example, on the "home" route, room "production-closure-home" must survive
                // both an imposter sender and a host message naming "old-room".
                Check(service.Current?.id == room && service.Lobby?.roomId == room, "untrusted and old-room JSON close packets preserve " + route + " membership");
                Deliver(service, Host, room); yield return null;
                Closed(service, "trusted host JSON close on " + route);
                Check((int)typeof(EosRoomService).GetField("connectionGeneration", Hidden).GetValue(service) > generation,
                    "trusted close retires the pending native admission generation on " + route);
                // Faulting the held task only after closure checks that its error is not shown as
                // the recovery message.
                releaseFetch.TrySetException(new InvalidOperationException("late closed-room fixture work"));
                while (!held.IsCompleted) yield return null;
                Check(!app.Multi.Busy && !app.Multi.Error.Contains("late closed-room"), "late async work cannot restore " + route + " membership or overwrite recovery");
                // Reopening multiplayer from home must not bring the closed lobby back.
                app.GoHome(); yield return null; app.GoMulti(); yield return null;
                Check(app.Multi.Page == MultiPage.Rooms && NoDeadLobby(), "HOME then MULTIPLAY stays outside the closed " + route + " room");
                app.Multi.ReturnToLobby(); yield return null;
                Check(app.Multi.Page == MultiPage.Rooms && NoDeadLobby(), "late result return cannot reopen the closed " + route + " room");
            }
            // A transient native error leaves membership intact; NotFound supplies the closure
            // when no member status notification arrives.
            EosRoomService missing = Attach("missing-native-room"); yield return null;
            app.ScreenState = GameScreen.Results; app.UI.Results();
            // NoConnection must return false and keep Current. NotFound must return true and close
            // the room.
            Check(!(bool)Call(missing, "ObserveMembershipResult", "missing-native-room", Result.NoConnection, null, true) && missing.Current != null,
                "transient native error leaves confirmed membership intact");
            Check((bool)Call(missing, "ObserveMembershipResult", "missing-native-room", Result.NotFound, null, true),
                "native NotFound supplies recovery when no MemberStatus notification arrives");
            yield return null; Closed(missing, "native missing room from results");
            // An established snapshot that disappears while Current lags behind still closes the room.
            EosRoomService stale = Attach("snapshot-disappeared-room"); yield return null;
            // joinedLobby and AutoDownload prove that Attach's Changed event reached the
            // controller.
            Check((string)typeof(MultiplayerController).GetField("joinedLobby", Hidden).GetValue(app.Multi) == "snapshot-disappeared-room" && app.Multi.AutoDownload,
                "real EOS Changed establishes the current snapshot before the partial teardown fixture");
            // Only Lobby is cleared while Current still names the room. Notify must still treat
            // the room as closed.
            Set(stale, "Lobby", null);
            typeof(MultiplayerController).GetMethod("Notify", Hidden).Invoke(app.Multi, null); yield return null;
            Closed(stale, "established snapshot lost while Current lags behind");
            // Sequential closures are identified by room: messages for the old room leave the new one alone.
            EosRoomService current = Attach("new-current-room"); yield return null;
            // Host-sent close for an earlier room id must leave "new-current-room" untouched.
            Deliver(current, Host, "old-current-room");
            // A native Closed callback for the old room, then one for the current room.
            var oldClosed = new LobbyMemberStatusReceivedCallbackInfo { LobbyId = (Utf8String)"old-current-room", CurrentStatus = LobbyMemberStatus.Closed };
            // Native Closed status for the old lobby id goes through the same OnMember handler.
            Call(current, "OnMember", oldClosed);
            Check(current.Current?.id == "new-current-room" && current.Lobby?.roomId == "new-current-room",
                "late old-room JSON and native Closed do not affect the new membership");
            var closed = new LobbyMemberStatusReceivedCallbackInfo { LobbyId = (Utf8String)"new-current-room", CurrentStatus = LobbyMemberStatus.Closed };
            Call(current, "OnMember", closed); yield return null;
            Closed(current, "current native Closed callback");
            // Connected stays false because all state came from reflection, not a native login.
            Check(!current.Connected, "production handler verification never creates a native login or online service");
            Finish();
        }
        void Finish()
        {
            // Summary line. A failure here also makes the exit code 1.
            Check(!failed, "isolated production room closure verification complete");
            // Unsubscribes before quitting, so teardown logs are not recorded as failures.
            Application.logMessageReceived -= Log; Application.Quit(failed ? 1 : 0); Destroy(this);
        }
        /// <summary>
        /// Serializable so JsonUtility writes kind and room for Deliver.
        /// </summary>
        [Serializable] sealed class Packet { public string kind, room; }
    }
}
