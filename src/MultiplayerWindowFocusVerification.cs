/*
 * Installs itself after scene load when the game runs isolated with the verification flag, then
 * drives the real multiplayer controller through prepare, commit and reset rounds against an
 * in-memory lobby service. It watches which native window holds the foreground through its own
 * Win32 calls, separately from the game's focus code. A helper process is steered through
 * serial-numbered commands and state written to two text files in the storage root. If Windows
 * refuses the first game activation, a helper-free branch checks refusal handling instead. Each
 * result is appended to a report file, and Finish stops the helper and quits with exit code 1 if
 * any check failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;

namespace HopSlash
{
    // Launches a separately compiled owned activation fixture and verifies the actual committed
    // countdown against its independently observed native foreground window.
    public sealed class MultiplayerWindowFocusVerification : MonoBehaviour
    {
        /// <summary>
        /// Id used as local user, room owner, sole member and map adder, so the fixture is the only
        /// player and the host.
        /// </summary>
        const string Self = "11111111111111111111111111111111";
        /// <summary>
        /// root is the isolated storage directory that holds the report and the helper command and
        /// state files.
        /// </summary>
        HopSlashApp app;
        string root, report;
        /// <summary>
        /// Every PASS, FAIL and INFO line in order; the report file is rewritten from this list
        /// after each entry.
        /// </summary>
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// Becomes true on the first failing check and stays set; it decides the exit code and the
        /// final completion check.
        /// </summary>
        bool failed;
        /// <summary>
        /// command counts commands sent to the helper; it is raised before each write, so the first
        /// command is 1 and serial 0 is the helper's report before any command.
        /// </summary>
        Process helper; IntPtr helperWindow; int command;

        /// <summary>
        /// Direct user32 imports let the checks compare window handles against the OS view rather
        /// than the game's own focus state.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint owner);
        [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(uint process);
        [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Ends here unless storage is isolated and the verification argument was passed, so
            // normal launches never create the component.
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-window-focus"))
                return;
            // The runner flag is set before the component exists, so it is already set when the
            // component's Start runs on a later frame.
            VerificationRunner.Active = true;
            new GameObject("Isolated native multiplayer window focus").AddComponent<MultiplayerWindowFocusVerification>();
        }

        void Check(bool ok, string name)
        {
            // OR-assignment keeps failed true after any failure, even if later checks pass.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            // Rewriting the whole file after each check keeps the report current up to the latest
            // line if the process ends early.
            File.WriteAllLines(report, checks);
        }

        // Reports an independently observed operating-system limitation without portraying it as
        // the positive helper-granted foreground path, which is verified separately when it succeeds.
        void Info(string name)
        {
            // INFO lines never change failed; they record which path Windows allowed, not a
            // verdict.
            checks.Add("INFO " + name);
            File.WriteAllLines(report, checks);
        }

        /// <summary>
        /// Subscribed in Start, so any error or exception logged during the run is recorded as a
        /// FAIL.
        /// </summary>
        void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
                Check(false, "runtime: " + message);
        }

        IEnumerator Wait(Task task, string name)
        {
            // Polls once per frame for up to 90 real seconds; a task still running at the deadline
            // fails, because IsCompletedSuccessfully is false.
            float until = Time.realtimeSinceStartup + 90f;
            while (!task.IsCompleted && Time.realtimeSinceStartup < until)
                yield return null;
            // For a faulted task, the innermost exception message is appended to the check name.
            Check(task.IsCompletedSuccessfully, name + (task.IsFaulted ? " / " + task.Exception.GetBaseException().Message : ""));
        }

        /// <summary>
        /// True only when the launched helper is still running, its handle is non-zero and still a
        /// window, and that window's owning process id equals the helper's id.
        /// </summary>
        bool OwnedHelper()
        {
            uint owner;
            if (helper == null || helper.HasExited || helperWindow == IntPtr.Zero || !IsWindow(helperWindow)) return false;
            GetWindowThreadProcessId(helperWindow, out owner);
            return (int)owner == helper.Id;
        }

        /// <summary>
        /// Returns true only for a fresh answer to the given serial from the launched helper; a
        /// stale or foreign state file reads as no response yet.
        /// </summary>
        bool ReadState(int serial, out bool active, out bool granted)
        {
            active = granted = false;
            try
            {
                // Expected form is six '|' fields: serial, window handle, process id, active flag
                // and granted flag, with the sixth not read here. For example, "3|1234|5678|1|0|x"
                // with serial 3 and helper id 5678 gives active true and granted false.
                string[] parts = File.ReadAllText(Path.Combine(root, "helper-state.txt")).Split('|');
                int seen; long handle; int process;
                if (parts.Length != 6 || !int.TryParse(parts[0], out seen) || seen != serial ||
                    !long.TryParse(parts[1], out handle) || !int.TryParse(parts[2], out process) ||
                    helper == null || process != helper.Id) return false;
                // helperWindow is replaced from the file before ownership is checked, so later
                // foreground comparisons use the handle the helper last reported.
                helperWindow = new IntPtr(handle);
                if (!OwnedHelper()) return false;
                active = parts[3] == "1";
                granted = parts[4] == "1";
                return true;
            }
            catch (System.IO.IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Asks the helper to take the foreground, with or without granting the game permission to
        /// come back, and checks that it did.
        /// </summary>
        IEnumerator ActivateHelper(bool permit)
        {
            if (!OwnedHelper()) { Check(false, "owned helper is alive before foreground activation"); yield break; }
            // When the game holds the foreground it lets the helper process take it; otherwise
            // Windows may refuse the helper's switch.
            if (GetForegroundWindow() == WindowsGameFocus.GameWindow) AllowSetForegroundWindow((uint)helper.Id);
            int serial = ++command;
            // The command line is "serial|verb", and the helper's state file must echo the same
            // serial for ReadState to accept it.
            File.WriteAllText(Path.Combine(root, "helper-command.txt"),
                serial + "|" + (permit ? "activate-permit" : "activate-no-grant"));
            // Waits up to 4 real seconds for the matching state; without it every later check in
            // this step fails.
            float until = Time.realtimeSinceStartup + 4f;
            bool active = false, granted = false, responded = false;
            while (Time.realtimeSinceStartup < until)
            { responded = ReadState(serial, out active, out granted); if (responded) break; yield return null; }
            Check(responded && active && GetForegroundWindow() == helperWindow, "actual owned helper window takes foreground");
            // Only the permit variant expects the helper to report that it granted the game
            // activation rights.
            if (permit) Check(responded && granted, "foreground helper explicitly grants game activation through AllowSetForegroundWindow");
        }

        /// <summary>
        /// Starts the lobby through the real controller, then waits until the controller calls
        /// PrepareMatch, which sets Preparing and blocks on the service gate.
        /// </summary>
        IEnumerator Prepare(FocusService service)
        {
            Task start = app.Multi.StartLobby();
            yield return Wait(start, "real controller start enters the preparation barrier");
            float until = Time.realtimeSinceStartup + 90f;
            while (!service.Preparing && Time.realtimeSinceStartup < until) yield return null;
            // At this point the run must exist but must not have started, since the gate has not
            // been released yet.
            Check(service.Preparing && app.IsMultiplayerRun && !app.MultiplayerRunStarted,
                "map loads behind the real multiplayer preparation gate");
        }

        /// <summary>
        /// Releases the gate, then requires the run to start with exactly one new focus request
        /// over the count passed in as before.
        /// </summary>
        IEnumerator Commit(FocusService service, int before, bool expectActivation)
        {
            service.Commit();
            float until = Time.realtimeSinceStartup + 4f;
            while (!app.MultiplayerRunStarted && Time.realtimeSinceStartup < until) yield return null;
            Check(app.MultiplayerRunStarted && app.GameplayAdvancing && app.MultiplayerFocusRequests == before + 1,
                "committed StartRunCore issues exactly one foreground request");
            while (GetForegroundWindow() != WindowsGameFocus.GameWindow && Time.realtimeSinceStartup < until) yield return null;
            if (expectActivation)
            {
                Check(GetForegroundWindow() == WindowsGameFocus.GameWindow && WindowsGameFocus.IsActive,
                    "authorized committed start makes the actual native Unity window foreground");
                // Reads the private audioFocused field by reflection and waits up to 1 second for
                // the focus callback to set it.
                var focused = typeof(HopSlashApp).GetField("audioFocused", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                until = Time.realtimeSinceStartup + 1f;
                while (!(bool)focused.GetValue(app) && Time.realtimeSinceStartup < until) yield return null;
                // The settings checks confirm that the mute-when-unfocused and zero master volume
                // values set in Start are still in effect.
                Check((bool)focused.GetValue(app) && app.Settings.muteWhenUnfocused && app.Settings.master == 0f,
                    "real foreground activation reaches OnApplicationFocus and clears the inactive audio flag with unfocused mute enabled and silent isolated audio");
            }
        }

        IEnumerator Reset(FocusService service, RoomMap map)
        {
            // Cancels any pending gate and restores the queue, then goes back to the lobby page;
            // one frame is allowed to pass before checking.
            app.Multi.ReturnToLobby(); service.Reset(map); app.Multi.Page = MultiPage.Lobby; app.GoMulti(); yield return null;
            Check(!app.IsMultiplayerRun && !app.MultiplayerRunStarted && app.Multi.Match == null,
                "test round resets without another foreground request");
        }

        /// <summary>
        /// Private retry deadline read by reflection; the checks treat a negative value as no retry
        /// window pending.
        /// </summary>
        float FocusDeadline
        { get { return (float)typeof(HopSlashApp).GetField("multiplayerFocusDeadline", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(app); } }

        /// <summary>
        /// Commits a round when Windows may refuse the foreground and sorts the result into
        /// refusal, later permission or failure.
        /// </summary>
        IEnumerator ObserveRefusedCommit(FocusService service, string scenario)
        {
            int requests = app.MultiplayerFocusRequests, fallbacks = app.MultiplayerFocusFallbacks;
            service.Commit();
            float until = Time.realtimeSinceStartup + 4f;
            while (!app.MultiplayerRunStarted && Time.realtimeSinceStartup < until) yield return null;
            Check(app.MultiplayerRunStarted && app.GameplayAdvancing && app.MultiplayerFocusRequests == requests + 1,
                scenario + ": real committed StartRunCore issues exactly one foreground request");
            // observedActive is ORed each frame over the next 2.2 seconds, so any moment of game
            // activation counts.
            float time = app.SongTime; bool observedActive = WindowsGameFocus.IsActive;
            until = Time.realtimeSinceStartup + 2.2f;
            while (Time.realtimeSinceStartup < until) { observedActive |= WindowsGameFocus.IsActive; yield return null; }
            Check(FocusDeadline < 0f, scenario + ": the 1.2 second retry window has ended without a blocking input attachment");
            // The song time must move by more than 1 second of the 2.2-second watch, showing the
            // timeline runs without the foreground.
            Check(app.GameplayAdvancing && app.SongTime > time + 1f,
                scenario + ": countdown and multiplayer audio timeline advance independently of foreground permission");
            // One new fallback with no activation seen is the refusal path; activation seen with
            // no fallback is only noted; any other mix fails.
            if (app.MultiplayerFocusFallbacks == fallbacks + 1)
            {
                Check(!observedActive && !WindowsGameFocus.IsActive, scenario +
                    ": actual Windows refusal reaches exactly one production taskbar notification fallback");
                Info("SCOPE " + scenario + ": actual refused foreground and NotifyStart call verified; successful foreground activation is not claimed");
            }
            else if (observedActive && app.MultiplayerFocusFallbacks == fallbacks)
            {
                Info("SCOPE " + scenario + ": Windows later independently allowed a committed request; this scenario did not exercise the notification fallback or helper-granted activation");
            }
            else Check(false, scenario + ": a declined committed request must end in exactly one notification fallback");
            // Records the foreground after the outcome, then waits 0.7 seconds to check that
            // nothing retries afterwards.
            IntPtr settled = GetForegroundWindow();
            until = Time.realtimeSinceStartup + 0.7f;
            while (Time.realtimeSinceStartup < until) yield return null;
            Check(app.MultiplayerFocusRequests == requests + 1 && FocusDeadline < 0f,
                scenario + ": no later request is issued after the bounded attempt completes");
            // The no-steal check applies only when the game was not already foreground at that
            // point.
            if (settled != WindowsGameFocus.GameWindow)
                Check(GetForegroundWindow() != WindowsGameFocus.GameWindow,
                    scenario + ": the inactive game does not steal foreground after its retry window");
        }

        /// <summary>
        /// Helper-free branch used when Windows refused the initial activation; it covers a normal
        /// start, a minimized start and a cancelled preparation.
        /// </summary>
        IEnumerator RefusedActivationFallback()
        {
            Info("SCOPE actual initial Win32 foreground refusal: checking committed-start fallback, own-window restore, ongoing time and cancellation. Helper-granted foreground success, post-success deliberate helper switch and focused audio callback remain unverified in this run");
            // Uses difficulty 2 when the song has it, otherwise its first difficulty; the same
            // rule is used in Start.
            SongEntry selected = app.Selected; int difficulty = selected.HasDifficulty(2) ? 2 : selected.FirstDifficulty;
            Task<RoomMap> transfer = LobbyMapTransfer.Prepare(selected, difficulty, PlayMods.NoFail);
            yield return Wait(transfer, "OS-refusal fixture prepares the exact local chart without an online transfer");
            if (!transfer.IsCompletedSuccessfully) yield break;
            // The map is stamped as added by the fixture id, so the lobby rules see it as the
            // host's own entry.
            RoomMap map = transfer.Result; map.addedById = Self; map.addedByName = "Focus fixture";
            FocusService service = new FocusService(map);
            app.Multi.UseVerificationService(service);
            app.Multi.Page = MultiPage.Lobby; app.GoMulti(); WindowsGameFocus.VerificationEnabled = true;
            int requests = app.MultiplayerFocusRequests, fallbacks = app.MultiplayerFocusFallbacks;
            // The extra 0.35 seconds gives a premature request or fallback time to show up before
            // the counters are compared.
            yield return Prepare(service); yield return new WaitForSecondsRealtime(0.35f);
            Check(!app.MultiplayerRunStarted && app.MultiplayerFocusRequests == requests && app.MultiplayerFocusFallbacks == fallbacks,
                "OS-refused preparation does not request foreground or notify before commit");
            yield return ObserveRefusedCommit(service, "normal OS-refused start");
            yield return Reset(service, map);

            // Before minimizing, the window's owning process is checked against this process, and
            // the branch ends if either test fails.
            IntPtr game = WindowsGameFocus.GameWindow; uint owner; GetWindowThreadProcessId(game, out owner);
            Check(game != IntPtr.Zero && (int)owner == System.Diagnostics.Process.GetCurrentProcess().Id,
                "minimization test independently rechecks ownership of only this game window");
            if (game == IntPtr.Zero || (int)owner != System.Diagnostics.Process.GetCurrentProcess().Id) yield break;
            // ShowWindowAsync command 6 is SW_MINIMIZE.
            Check(ShowWindowAsync(game, 6), "OS-refusal fixture requests minimization of only its own verified game window");
            float until = Time.realtimeSinceStartup + 3f;
            while (!IsIconic(game) && Time.realtimeSinceStartup < until) yield return null;
            Check(IsIconic(game), "OS-refusal fixture observes the actual game window minimized");
            yield return Prepare(service);
            yield return ObserveRefusedCommit(service, "minimized OS-refused start");
            // Even if Windows declines the foreground, the committed start must leave the window
            // restored and visible.
            Check(!IsIconic(game) && IsWindowVisible(game),
                "real committed start restores and shows the owned minimized window even when foreground can be declined");
            Info("SCOPE own game window after restoration: foreground " + (GetForegroundWindow() == game ? "independently accepted by Windows" : "declined by Windows") + "; helper-granted positive path remains unverified");
            Info("game-owned native windows after minimized start: " + WindowsGameFocus.OwnedWindowDescription());
            yield return Reset(service, map);
            // Counters are captured after preparation, so only requests caused by the cancel are
            // counted.
            yield return Prepare(service); requests = app.MultiplayerFocusRequests; fallbacks = app.MultiplayerFocusFallbacks;
            // Cancels while still preparing, then waits 1.5 seconds, longer than the retry window,
            // so a late request would be counted.
            app.Multi.ReturnToLobby(); service.Reset(map); yield return new WaitForSecondsRealtime(1.5f);
            Check(!app.IsMultiplayerRun && !app.MultiplayerRunStarted && app.MultiplayerFocusRequests == requests &&
                app.MultiplayerFocusFallbacks == fallbacks && FocusDeadline < 0f,
                "cancelled OS-refused preparation cannot issue a late foreground request or taskbar fallback");
            Check(!failed, "isolated multiplayer window focus regression complete");
        }

        /// <summary>
        /// Waits for a loaded song, sets silent windowed settings, and checks the helper path and
        /// game window. It then takes the helper path or the refusal branch, depending on whether
        /// Windows lets the game take the first activation.
        /// </summary>
        IEnumerator Start()
        {
            root = GameStorage.Root; Directory.CreateDirectory(root);
            report = Path.Combine(root, "window-focus-checks.txt");
            Application.logMessageReceived += Log;
            float until = Time.realtimeSinceStartup + 180f;
            // Polls for up to 180 seconds until the app exists, is idle, and has a selected song
            // with clip, analysis and current charts.
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading ||
                HopSlashApp.Instance.LibraryPreloading || !HopSlashApp.Instance.Selected?.clip || HopSlashApp.Instance.Selected.analysis == null ||
                !HopSlashApp.Instance.Selected.HasCurrentCharts) && Time.realtimeSinceStartup < until) yield return null;
            app = HopSlashApp.Instance;
            if (!app || !app.Selected?.clip || app.Selected.analysis == null) { Check(false, "native source map ready"); Finish(); yield break; }
            // Zero master volume with muting when unfocused is what the audio check in Commit
            // later expects.
            app.Settings.master = 0f; app.Settings.fullscreen = false; app.Settings.fps = 60; app.Settings.noFail = true; app.Settings.muteWhenUnfocused = true; app.ApplySettings(false);
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.5f);
            string helperArg = Environment.GetCommandLineArgs().FirstOrDefault(value =>
                value.StartsWith("--window-focus-helper=", StringComparison.Ordinal));
            // The helper path comes from the --window-focus-helper= argument and is made absolute
            // before checking.
            string executable = helperArg == null ? null : Path.GetFullPath(helperArg.Substring("--window-focus-helper=".Length));
            // The helper is accepted only with that exact file name, when the file exists and is
            // at most 4194304 bytes (4 MiB).
            if (executable == null || Path.GetFileName(executable) != "HopSlashFocusFixture.exe" || !File.Exists(executable) ||
                new FileInfo(executable).Length > 4194304L)
            { Check(false, "explicit separately compiled owned foreground helper is supplied"); Finish(); yield break; }
            Info("game-owned native windows before activation: " + WindowsGameFocus.OwnedWindowDescription());
            Check(WindowsGameFocus.GameWindow != IntPtr.Zero, "Win32 locates this game's actual UnityWndClass top-level window independently of foreground and visibility");
            if (WindowsGameFocus.GameWindow == IntPtr.Zero) { Info("game window locator returned no owned UnityWndClass; OS foreground refusal is not established"); Finish(); yield break; }
            until = Time.realtimeSinceStartup + 3f;
            // Calls TryActivate each frame for up to 3 seconds until the game reports itself
            // active.
            while (!WindowsGameFocus.IsActive && Time.realtimeSinceStartup < until) { WindowsGameFocus.TryActivate(); yield return null; }
            Info("game-owned native windows after activation request: " + WindowsGameFocus.OwnedWindowDescription());
            if (!WindowsGameFocus.IsActive)
            {
                Info("the game handle was located and actual initial foreground activation was refused by Windows; using the independent OS-refusal verification branch");
                yield return RefusedActivationFallback();
                Finish(); yield break;
            }
            Check(true, "Windows accepts the initial owned game foreground request");
            Info("SCOPE authorized helper-granted foreground and actual minimized restoration; explicit OS denial is checked only if Windows declines the later no-grant scenario");
            try
            {
                // The helper gets the quoted storage root and this process's id as its arguments,
                // and it runs in the storage root with no console window.
                helper = Process.Start(new ProcessStartInfo(executable,
                    YouTubeImport.Quote(root) + " " + Process.GetCurrentProcess().Id)
                {
                    WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception ex) { Check(false, "owned helper launch / " + ex.Message); }
            if (helper == null) { Finish(); yield break; }
            // Serial 0 matches the helper's first report before any command, giving its window
            // handle; the flag outputs are ignored here.
            until = Time.realtimeSinceStartup + 5f; bool ready = false, ignored, ignoredByRef;
            while (!(ready = ReadState(0, out ignoredByRef, out ignored)) && Time.realtimeSinceStartup < until) yield return null;
            Check(ready && OwnedHelper(), "native helper handle is independently verified to belong to the launched fixture process");
            if (!ready) { Finish(); yield break; }
            SongEntry selected = app.Selected; int difficulty = selected.HasDifficulty(2) ? 2 : selected.FirstDifficulty;
            Task<RoomMap> transfer = LobbyMapTransfer.Prepare(selected, difficulty, PlayMods.NoFail);
            yield return Wait(transfer, "local exact map prepares without online transfer"); if (!transfer.IsCompletedSuccessfully) { Finish(); yield break; }
            RoomMap map = transfer.Result; map.addedById = Self; map.addedByName = "Focus fixture";
            FocusService service = new FocusService(map);
            app.Multi.UseVerificationService(service);
            app.Multi.Page = MultiPage.Lobby; app.GoMulti(); WindowsGameFocus.VerificationEnabled = true; int before = app.MultiplayerFocusRequests;

            yield return Prepare(service);
            yield return ActivateHelper(true);
            yield return new WaitForSecondsRealtime(0.35f);
            // With the helper in front after preparation, no focus request may have been made yet.
            Check(GetForegroundWindow() == helperWindow && app.MultiplayerFocusRequests == before && !app.MultiplayerRunStarted,
                "preparation does not steal foreground before the committed countdown");
            // audioFocused must read false here, showing the helper's foreground reached the
            // game's unfocused audio state.
            Check(!(bool)typeof(HopSlashApp).GetField("audioFocused", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(app),
                "real helper foreground reaches the inactive production audio focus state before start");
            yield return Commit(service, before, true);

            // A deliberate owned-window switch after the start keeps the game inactive
            // while countdown and room time go on.
            yield return ActivateHelper(true);
            // stayed is ANDed every frame for 2.1 seconds, so any frame with another window in
            // front fails the check.
            float time = app.SongTime; bool stayed = true;
            until = Time.realtimeSinceStartup + 2.1f;
            while (Time.realtimeSinceStartup < until)
            { stayed &= GetForegroundWindow() == helperWindow; yield return null; }
            Check(stayed && app.MultiplayerFocusRequests == before + 1 && app.SongTime > time + 1f,
                "deliberate owned-window switch after start stays inactive while multiplayer time advances");
            yield return Reset(service, map);

            // The helper takes the foreground first, so the game is minimized while it is in the
            // background.
            yield return ActivateHelper(true); before = app.MultiplayerFocusRequests;
            Check(ShowWindowAsync(WindowsGameFocus.GameWindow, 6), "fixture asks only its own game window to minimize");
            until = Time.realtimeSinceStartup + 3f;
            while (!IsIconic(WindowsGameFocus.GameWindow) && Time.realtimeSinceStartup < until) yield return null;
            Check(IsIconic(WindowsGameFocus.GameWindow) && GetForegroundWindow() == helperWindow,
                "actual game window is minimized while the owned helper holds foreground");
            yield return Prepare(service);
            yield return Commit(service, before, true);
            // Activation must explicitly restore an icon.
            Check(!IsIconic(WindowsGameFocus.GameWindow),
                "committed start restores the actual minimized game window");

            // No-grant start: the game still commits, its retry is bounded and cannot idle-block.
            yield return Reset(service, map); yield return Prepare(service);
            // Without a grant, Windows may or may not let the game take the foreground; both
            // outcomes are handled below.
            yield return ActivateHelper(false);
            before = app.MultiplayerFocusRequests;
            service.Commit();
            until = Time.realtimeSinceStartup + 4f;
            while (!app.MultiplayerRunStarted && Time.realtimeSinceStartup < until) yield return null;
            // The extra 1.6 seconds lets the retry window run out before its deadline and request
            // count are checked.
            yield return new WaitForSecondsRealtime(1.6f);
            Check(app.MultiplayerRunStarted && app.GameplayAdvancing && app.MultiplayerFocusRequests == before + 1,
                "no-grant start remains playable and issues one bounded request");
            Check(FocusDeadline < 0f, "foreground retry deadline ends without attaching or blocking another UI thread");
            // Helper still in front means refusal, checked again after 0.6 seconds; game in front
            // is only noted; any other window fails.
            if (GetForegroundWindow() == helperWindow)
            {
                Info("Windows actually refused foreground without an explicit helper grant; bounded taskbar fallback path was reached");
                yield return new WaitForSecondsRealtime(0.6f);
                Check(GetForegroundWindow() == helperWindow && app.MultiplayerFocusRequests == before + 1,
                    "OS-refused activation does not retry forever or steal foreground later");
            }
            else if (GetForegroundWindow() == WindowsGameFocus.GameWindow) Info("Windows independently permitted the no-grant request; an OS denial was not reproduced and is not claimed");
            else Check(false, "only the owned fixture or game window remains foreground during this controlled test");
            yield return Reset(service, map);
            yield return Prepare(service); yield return ActivateHelper(true); before = app.MultiplayerFocusRequests;
            // Cancels with the helper in front and waits 0.5 seconds; the request count and
            // foreground must both be unchanged.
            app.Multi.ReturnToLobby(); service.Reset(map); yield return new WaitForSecondsRealtime(0.5f);
            Check(!app.IsMultiplayerRun && app.MultiplayerFocusRequests == before && GetForegroundWindow() == helperWindow,
                "cancelled preparation cannot issue a late foreground request");
            Check(!failed, "isolated multiplayer window focus regression complete");
            Finish();
        }

        /// <summary>
        /// Sends an exit command with a new serial, waits 1 second, then kills the helper if it has
        /// not exited.
        /// </summary>
        void StopHelper()
        {
            if (helper == null) return;
            try
            {
                if (!helper.HasExited)
                {
                    File.WriteAllText(Path.Combine(root, "helper-command.txt"), (++command) + "|exit");
                    if (!helper.WaitForExit(1000)) helper.Kill();
                }
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            catch (System.IO.IOException) { }
            // Clearing the field makes a second call, from OnDestroy after Finish, return at once.
            helper.Dispose(); helper = null;
        }

        void Finish()
        {
            WindowsGameFocus.VerificationEnabled = false;
            StopHelper();
            Application.logMessageReceived -= Log;
            // The exit code is set only in a built player; in the editor the component just
            // destroys itself.
            if (!Application.isEditor)
                Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }

        /// <summary>
        /// Repeats Finish's cleanup in case the component is destroyed another way; removing a
        /// handler that is already removed has no effect.
        /// </summary>
        void OnDestroy()
        {
            WindowsGameFocus.VerificationEnabled = false;
            StopHelper();
            Application.logMessageReceived -= Log;
        }

        /// <summary>
        /// In-memory lobby with one room owned by the fixture. Act on "start" opens a preparing
        /// round and a new gate, PrepareMatch returns that gate, Commit sets the start time and
        /// completes it, and Reset cancels it.
        /// </summary>
        sealed class FocusService : ILobbyRoomService
        {
            TaskCompletionSource<bool> gate;
            public LobbySnapshot Lobby { get; private set; }
            public string LocalUserId { get { return Self; } }
            public bool Connected { get { return true; } }
            public bool MatchClockReady { get { return true; } }
            /// <summary>
            /// Uses the local UTC wall clock in Unix milliseconds as the shared match clock.
            /// </summary>
            public double MatchNowMilliseconds { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
            public event Action Changed, ScoresChanged;
            /// <summary>
            /// Returns null after Leave closes the lobby; otherwise one room with one member out of
            /// 8.
            /// </summary>
            public RoomListing Current { get { return Lobby != null && !Lobby.closed ? new RoomListing { id = Lobby.roomId, ownerId = Self, name = Lobby.name, members = 1, limit = 8 } : null; } }
            public bool Preparing { get; private set; }
            public FocusService(RoomMap map)
            {
                Lobby = new LobbySnapshot { roomId = new string('a', 64), ownerId = Self, name = "Owned window focus fixture",
                    startMode = RoomStartMode.HostOnly, members = new List<LobbyMember> { new LobbyMember { id = Self, name = "Focus fixture" } },
                    queue = new List<RoomMap> { map } };
            }
            public Task Act(LobbyAction action)
            {
                LobbyRules.Apply(Lobby, Self, action);
                if (action.kind == "start")
                {
                    // A round is created only if none exists, then it is forced back to preparing
                    // with no start time.
                    if (Lobby.match == null) MatchRules.BeginRound(Lobby);
                    Lobby.match.preparing = true; Lobby.match.startUtcMs = 0;
                    // Preparing is cleared so Prepare waits for the controller's PrepareMatch call
                    // for this new round.
                    gate = new TaskCompletionSource<bool>(); Preparing = false;
                }
                Changed?.Invoke(); return Task.CompletedTask;
            }
            /// <summary>
            /// The returned task completes only when Commit or a cancel resolves the gate, which
            /// holds the controller at the preparation barrier.
            /// </summary>
            public Task PrepareMatch(string round) { Preparing = true; return gate.Task; }
            public void Commit()
            {
                Lobby.match.preparing = false;
                // The start is set 2000 ms ahead; for example, a clock at 1,000,000 ms gives a
                // start of 1,002,000 ms.
                Lobby.match.startUtcMs = (long)MatchNowMilliseconds + 2000;
                gate.TrySetResult(true); Changed?.Invoke();
            }
            public void Reset(RoomMap map)
            {
                // Cancelling the gate releases a controller still waiting in PrepareMatch, and a
                // fresh queue puts the same map back for the next round.
                gate?.TrySetCanceled(); Lobby.match = null; Lobby.startRequested = false;
                Lobby.queue = new List<RoomMap> { map }; Preparing = false; Changed?.Invoke();
            }
            public void PublishScore(MatchPlayerScore value)
            {
                // A score is applied only to the current round, and ScoresChanged fires only when
                // the rules accept it.
                if (Lobby.match != null && MatchRules.TryApplyScore(Lobby, Self, Lobby.match.roundId, value))
                    ScoresChanged?.Invoke();
            }
            /// <summary>
            /// The map is prepared locally, so any download attempt comes back as a faulted task.
            /// </summary>
            public Task<string> DownloadMap(RoomMap map, Action<float> progress)
            { return Task.FromException<string>(new InvalidOperationException("Unexpected peer download in owned focus fixture")); }
            public Task Connect(MultiplayerProfile profile) { return Task.CompletedTask; }
            public Task Create(HostRoomSettings settings, MultiplayerProfile profile) { return Task.CompletedTask; }
            public Task Join(RoomListing room, string password, MultiplayerProfile profile) { return Task.CompletedTask; }
            public Task<IReadOnlyList<RoomListing>> Search() { return Task.FromResult<IReadOnlyList<RoomListing>>(new[] { Current }); }
            public Task KickMember(string id) { return Task.CompletedTask; }
            /// <summary>
            /// Leave closes the room, so Current becomes null and Search returns that null entry.
            /// </summary>
            public Task Leave() { gate?.TrySetCanceled(); Lobby.closed = true; Lobby.match = null; Changed?.Invoke(); return Task.CompletedTask; }
            public void Tick() { }
            public void Dispose() { gate?.TrySetCanceled(); }
        }
    }
}
