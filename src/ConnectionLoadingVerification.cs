/*
 * Runs an automated check of the multiplayer connection-loading UI against the live app, but only
 * when launched as a player (not in the editor), with isolated storage and a
 * --verify-connection-loader argument. It swaps in a local service whose connection task stays
 * pending until the test resolves it. It then drives Refresh, a body rebuild, reduced motion, a
 * failure, ordinary busy work and a join-then-back sequence. Each step is judged from rendered
 * meshes and screenshots, and the PASS/FAIL lines and a JSON summary are written under
 * GameStorage.Root before the player quits with exit code 1 on any failure. The same file holds
 * UiFocusInput, which switches between pointer and navigation focus, and SmoothScrollRect, which
 * smooths wheel scrolling toward a clamped destination or through an elastic velocity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>
    /// Created only by Begin; Start runs the whole sequence once, then quits the player and
    /// destroys this component.
    /// </summary>
    public sealed class ConnectionLoadingVerification : MonoBehaviour
    {
        /// <summary>
        /// Used to reach GameUI's non-public root field and JoinRoomDialog method.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        string directory, reportPath;
        /// <summary>
        /// Sticky: once any check fails it stays true, so the final report and exit code reflect
        /// every earlier check.
        /// </summary>
        bool failed;
        HopSlashApp app;
        FixtureService service;
        readonly List<string> checks = new List<string>();
        readonly Report report = new Report();
        /// <summary>
        /// Test double: Connect does not finish until the test settles the connection task, Search
        /// returns the single fixture room, and Create and Join fail at once.
        /// </summary>
        sealed class FixtureService : IRoomService, ICancelableRoomConnection
        {
            public bool Connected { get; private set; }
            public RoomListing Current => null;
            public event Action Changed;
            /// <summary>
            /// Prepare must run before each Connect, because Connect awaits this field's task.
            /// </summary>
            public TaskCompletionSource<bool> connection;
            /// <summary>
            /// Counted so the join-back step can require exactly one cancellation.
            /// </summary>
            public int cancellations;
            public readonly RoomListing room = new RoomListing { id = "loader-room", ownerId = "loader-host", name = "Loading UI fixture", hostName = "Fixture host", members = 1, limit = 8 };
            public void Prepare() { Connected = false; connection = new TaskCompletionSource<bool>(); }
            public async Task Connect(MultiplayerProfile profile)
            {
                // A fault or cancellation makes this await throw, so Connected stays false; only a
                // successful result would set it, and the sequence never supplies one.
                await connection.Task;
                Connected = true;
            }
            public Task<IReadOnlyList<RoomListing>> Search() => Task.FromResult<IReadOnlyList<RoomListing>>(new[] { room });
            public Task Create(HostRoomSettings settings, MultiplayerProfile profile) => Task.FromException(new InvalidOperationException("Publishing is outside this UI fixture"));
            public Task Join(RoomListing room, string password, MultiplayerProfile profile) => Task.FromException(new InvalidOperationException("Successful JOIN is outside this UI fixture"));
            public Task Leave() => Task.CompletedTask;
            /// <summary>
            /// Counts every call, even after the task has already completed, when TrySetCanceled
            /// does nothing.
            /// </summary>
            public void CancelPendingConnection() { cancellations++; connection?.TrySetCanceled(); }
            public void Tick() { }
            public void Dispose() { connection?.TrySetCanceled(); Changed = null; }
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Returns unless all three conditions hold, so normal launches never create the
            // verifier.
            if (Application.isEditor || !GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-connection-loader")) return;
            VerificationRunner.Active = true;
            new GameObject("Native connection loader verification").AddComponent<ConnectionLoadingVerification>();
        }
        /// <summary>
        /// Both report files are rewritten on every call, so a run that stops midway still leaves
        /// the results recorded so far.
        /// </summary>
        void Check(bool ok, string name)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            report.passed = !failed;
            report.checks = checks.Count;
            File.WriteAllLines(reportPath, checks);
            File.WriteAllText(Path.Combine(directory, "connection-loader-report.json"), JsonUtility.ToJson(report, true));
        }
        void Log(string message, string stack, LogType type)
        {
            // While subscribed, each error, exception or assert log from anywhere in the app
            // becomes a FAIL line.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Check(false, "runtime: " + message);
        }
        /// <summary>
        /// Polls with Task.Yield until ready or the real-time deadline, then reads the condition
        /// once more, so a state reached right at the deadline still passes; a miss records the
        /// name with a " / timeout" suffix.
        /// </summary>
        async Task<bool> Wait(Func<bool> ready, string description, float seconds = 20)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (!ready() && Time.realtimeSinceStartup < until) await Task.Yield();
            bool ok = ready(); Check(ok, description + (ok ? "" : " / timeout")); return ok;
        }
        /// <summary>
        /// Counts real time, so the delay does not depend on Time.timeScale.
        /// </summary>
        async Task Delay(float seconds)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until) await Task.Yield();
        }
        /// <summary>
        /// Returns the first active Text under the UI root with this GameObject name, or null when
        /// there is none; the next line does the same for buttons.
        /// </summary>
        Text Caption(string name) => app.UI.GetComponentsInChildren<Text>().FirstOrDefault(text => text.gameObject.activeInHierarchy && text.name == name);
        Button Control(string name) => app.UI.GetComponentsInChildren<Button>().FirstOrDefault(button => button.gameObject.activeInHierarchy && button.name == name);
        /// <summary>
        /// Forces a canvas rebuild so the mesh matches the current state, and returns a copy that
        /// the caller must Destroy; it throws when no mesh has been generated yet.
        /// </summary>
        static Mesh Rendered(Graphic graphic)
        {
            Canvas.ForceUpdateCanvases();
            Mesh mesh = graphic.canvasRenderer.GetMesh();
            if (!mesh) throw new InvalidOperationException("Rendered UI mesh unavailable: " + graphic.name);
            return UnityEngine.Object.Instantiate(mesh);
        }
        static Color32[] Colors(Graphic graphic)
        {
            Mesh mesh = Rendered(graphic);
            try { return mesh.colors32; }
            finally { UnityEngine.Object.Destroy(mesh); }
        }
        /// <summary>
        /// Arrays of different length are never the same; otherwise each vertex color is compared
        /// by index.
        /// </summary>
        static bool Same(Color32[] a, Color32[] b) => a.Length == b.Length && a.Select((color, i) => color.Equals(b[i])).All(equal => equal);
        /// <summary>
        /// False for a null or destroyed Text; otherwise the red channel must exceed both green and
        /// blue.
        /// </summary>
        static bool Red(Text text) => text && text.color.r > text.color.g && text.color.r > text.color.b;
        /// <summary>
        /// The finally block always unhooks logging, adds a closing line (PASS only if nothing
        /// failed before), quits with 0 or 1 and destroys the component, even after an exception.
        /// </summary>
        async void Start()
        {
            directory = GameStorage.Root; Directory.CreateDirectory(directory);
            reportPath = Path.Combine(directory, "connection-loader-checks.txt");
            Application.logMessageReceived += Log;
            try
            {
                await Run();
            }
            catch (Exception e)
            {
                Check(false, "verification exception: " + e.GetBaseException().Message);
            }
            finally
            {
                Application.logMessageReceived -= Log;
                Check(!failed, "isolated native connection loader regression complete");
                Application.Quit(failed ? 1 : 0);
                UnityEngine.Object.Destroy(this);
            }
        }

        async Task Run()
        {
            // Waits up to 180 seconds for the app to be idle with a selected clip; on timeout the
            // FAIL is already recorded, and Start's finally quits with code 1.
            if (!await Wait(() => HopSlashApp.Instance && !HopSlashApp.Instance.Busy && !HopSlashApp.Instance.SelectionLoading && !HopSlashApp.Instance.LibraryArtworkPreloading && !HopSlashApp.Instance.LibraryPreloading && HopSlashApp.Instance.Selected?.clip, "actual native demo startup is ready", 180)) return;
            app = HopSlashApp.Instance;
            app.Multi.enabled = false;
            service = new FixtureService();
            app.Multi.UseVerificationService(service);
            app.Settings.master = 0; app.Settings.fullscreen = false; app.Settings.vSync = false;
            app.Settings.fps = 60; app.Settings.reducedMotion = false;
            app.Settings.muteWhenUnfocused = false;
            app.ApplySettings(false);
            // The screenshots are later required to be exactly 1920x1080; the resolution actually
            // reached after a quarter second is stored in the report.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            await Delay(.25f);
            report.width = Screen.width;
            report.height = Screen.height;

            app.Multi.Profile.name = "Connection loader QA";
            app.Multi.Page = MultiPage.Rooms;
            app.GoMulti();
            // A fresh pending task must exist before Refresh starts, and Refresh is deliberately
            // not awaited so the connection stays pending.
            service.Prepare();
            Task refresh = app.Multi.Refresh();
            // One yield lets the UI react to the pending state before it is inspected.
            await Task.Yield();
            Text caption = Caption("Multiplayer connection status");
            ConnectionLoading loader = caption ? caption.GetComponent<ConnectionLoading>() : null;
            Check(app.Multi.ConnectionPending && app.Multi.Busy && loader && loader.Loading && loader.Drive.gameObject.activeInHierarchy, "actual held Refresh shows the Drive loader on the shared multiplayer status");
            // Later steps dereference the loader, so a missing one ends the run here.
            if (!loader) return;
            Check(caption.text == "接続しています" && Red(caption), "loading caption remains red with neither an ellipsis nor an elapsed-time suffix");
            CheckCaption(caption, loader.Drive);
            CheckMesh(loader.Drive);

            // The root object is kept so the rebuild step can check that the same shell instance
            // survives.
            FieldInfo rootField = typeof(GameUI).GetField("root", Hidden);
            object originalRoot = rootField.GetValue(app.UI);
            // Colors are sampled before the capture and the 0.17 s delay; the animation must have
            // changed them by the time they are sampled again.
            Color32[] squaresBefore = Colors(loader.Drive); Color32[] labelBefore = Colors(caption);
            await Capture("connection-drive.png", loader);
            await Delay(.17f);
            Check(!Same(squaresBefore, Colors(loader.Drive)), "rendered square alpha changes smoothly during a live connection");
            Check(!Same(labelBefore, Colors(caption)), "rendered red label has a moving shimmer rather than a static caption");
            Mesh rendered = Rendered(loader.Drive);
            try
            {
                Color32[] colors = rendered.colors32;
                // 36 colors are 9 quads of 4 vertices, with cell index row*3+col. For each column,
                // the first vertex of row 0 (indices 0, 4, 8) must match row 2 (indices 24, 28,
                // 32) in alpha.
                Check(colors.Length == 36 && Enumerable.Range(0, 3).All(col => colors[col * 4].a == colors[(6 + col) * 4].a), "actual top and bottom square rows share chevron delay while the center row leads");
            }
            finally { UnityEngine.Object.Destroy(rendered); }

            app.UI.Multiplayer();
            await Task.Yield();
            // The rebuild replaces the body, so the caption and loader are found again by name.
            caption = Caption("Multiplayer connection status"); loader = caption.GetComponent<ConnectionLoading>();
            Check(originalRoot == rootField.GetValue(app.UI) && loader.Loading && loader.Drive.gameObject.activeInHierarchy && caption.text == "接続しています", "body rebuild keeps the multiplayer shell and recreates the active red loading display");
            CheckMesh(loader.Drive);
            CheckCaption(caption, loader.Drive);
            // With reduced motion on, two samples 0.2 s apart must be identical; the setting is
            // restored afterwards so the later steps run with motion enabled.
            app.Settings.reducedMotion = true;
            await Task.Yield();
            Color32[] reducedSquares = Colors(loader.Drive), reducedLabel = Colors(caption);
            await Delay(.2f);
            Check(Same(reducedSquares, Colors(loader.Drive)) && Same(reducedLabel, Colors(caption)), "reduced-motion setting disables square pulses and label shimmer while preserving loading feedback");
            app.Settings.reducedMotion = false;
            await Task.Yield();

            // Faulting the pending task makes Connect throw inside Refresh; the wait then needs
            // Refresh finished and both Busy and ConnectionPending cleared.
            service.connection.TrySetException(new InvalidOperationException("接続に失敗しました（検証用）"));
            if (!await Wait(() => refresh.IsCompleted && !app.Multi.Busy && !app.Multi.ConnectionPending, "held connection reports failure normally")) return;
            await Task.Yield();
            caption = Caption("Multiplayer connection status"); loader = caption.GetComponent<ConnectionLoading>();
            Check(!loader.Loading && !loader.Drive.gameObject.activeInHierarchy && caption.text == app.Multi.Error && Red(caption), "connection failure retains the original red error text with no loading grid or shimmer");
            Check(caption.fontSize == 14 && caption.resizeTextForBestFit, "failure restores the original error caption size and fitting behavior");
            // No loader is passed, so this capture only checks the screenshot size.
            await Capture("connection-error.png");

            TaskCompletionSource<bool> ordinary = new TaskCompletionSource<bool>();
            // Busy work that is not a connection must leave the connection animation hidden; the
            // task is then resolved and awaited so Busy clears before the join step.
            Task work = app.Multi.Run(() => ordinary.Task);
            await Task.Yield();
            caption = Caption("Multiplayer connection status"); loader = caption.GetComponent<ConnectionLoading>();
            Check(app.Multi.Busy && !app.Multi.ConnectionPending && !loader.Loading && !loader.Drive.gameObject.activeInHierarchy, "ordinary non-connection Busy state does not show the connection animation");
            ordinary.TrySetResult(true); await work;

            // Opens the private join dialog for the fixture room through reflection.
            typeof(GameUI).GetMethod("JoinRoomDialog", Hidden).Invoke(app.UI, new object[] { service.room });
            Button confirm = Control("Join room confirm");
            // The previous task is already faulted, so Prepare supplies a new pending task for the
            // join's Connect.
            service.Prepare(); confirm.onClick.Invoke();
            await Task.Yield();
            Text joinCaption = Caption("Join connection status");
            ConnectionLoading joinLoader = joinCaption ? joinCaption.GetComponent<ConnectionLoading>() : null;
            Check(joinLoader && joinLoader.Loading && joinLoader.Drive.gameObject.activeInHierarchy && joinCaption.text == "接続しています" && Red(joinCaption), "actual JOIN confirmation shows the same red Drive variant inside its modal");
            if (!joinLoader) return;
            CheckMesh(joinLoader.Drive);
            CheckCaption(joinCaption, joinLoader.Drive);
            await Capture("connection-join.png", joinLoader);
            // Back must cancel the pending join; the next check requires the fixture's counter to
            // be exactly 1.
            Button back = Control("Join connection back"); back.onClick.Invoke();
            await Task.Yield();
            Check(service.cancellations == 1 && !app.Multi.ConnectionPending && !app.Multi.Busy && !Caption("Join connection status") && !Caption("Multiplayer connection status").GetComponent<ConnectionLoading>().Loading, "actual JOIN back cancels the held operation once and removes both loading displays");
            // Connected can only become true through a successful result, which no step ever sets.
            Check(!service.Connected, "entire fixture completes without connecting to EOS or claiming a real online join");
        }
        /// <summary>
        /// Checks the drive mesh geometry. Each cell's vertex i is one corner, i+1 is 5.5 units to
        /// its right and i+3 is 5.5 units below; neighbours sit 7.5 apart, which leaves 2-unit
        /// gaps. There are 54 triangle indices, or 6 per cell.
        /// </summary>
        void CheckMesh(ConnectionDriveGraphic drive)
        {
            Mesh mesh = Rendered(drive);
            try
            {
                Vector3[] vertices = mesh.vertices;
                Color32[] colors = mesh.colors32;
                bool topology = mesh.vertexCount == 36 && mesh.triangles.Length == 54 && colors.Length == 36;
                if (topology)
                    for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++)
                    {
                        // Example: row 1, col 2 is cell 5, so i = 20; it is compared with i-4 = 16
                        // (col 1) and i-12 = 8 (row 0, col 2).
                        int i = (row * 3 + col) * 4;
                        topology &= Mathf.Abs(vertices[i + 1].x - vertices[i].x - 5.5f) < .001f && Mathf.Abs(vertices[i].y - vertices[i + 3].y - 5.5f) < .001f;
                        if (col > 0) topology &= Mathf.Abs(vertices[i].x - vertices[i - 4].x - 7.5f) < .001f;
                        if (row > 0) topology &= Mathf.Abs(vertices[i - 12].y - vertices[i].y - 7.5f) < .001f;
                    }
                Check(topology, "rendered Drive mesh contains nine enlarged 5.5px squares with exactly 2px gaps");
                Vector3[] corners = new Vector3[4]; drive.rectTransform.GetWorldCorners(corners);
                // World corners are compared directly with Screen.width and Screen.height, so they
                // are treated as screen pixels.
                Check(corners.All(point => point.x >= 0 && point.x <= Screen.width && point.y >= 0 && point.y <= Screen.height), "native loading grid fits the existing scaled screen without clipping");
                Check(!drive.raycastTarget, "decorative loading grid does not intercept connection/back button input");
            }
            finally { UnityEngine.Object.Destroy(mesh); }
        }
        /// <summary>
        /// Requires size 19 without best fit, every caption glyph vertex on screen, and the grid's
        /// rightmost corner left of the caption's leftmost glyph vertex.
        /// </summary>
        void CheckCaption(Text caption, ConnectionDriveGraphic drive)
        {
            Check(caption.fontSize == 19 && !caption.resizeTextForBestFit, "pending connection caption is enlarged from 14 to 19 UI units without shrinking back through best fit");
            Mesh mesh = Rendered(caption);
            try
            {
                Vector3[] points = mesh.vertices.Select(point => caption.transform.TransformPoint(point)).ToArray();
                Check(points.Length > 0 && points.All(point => point.x >= 0 && point.x <= Screen.width && point.y >= 0 && point.y <= Screen.height), "enlarged pending caption remains fully within the native screen");
                Vector3[] corners = new Vector3[4]; drive.rectTransform.GetWorldCorners(corners);
                Check(points.Length > 0 && corners.Max(point => point.x) < points.Min(point => point.x), "enlarged Drive grid stays to the left of the caption with a clear gap");
            }
            finally { UnityEngine.Object.Destroy(mesh); }
        }
        /// <summary>
        /// Bridges the coroutine to a Task, so exceptions in the frame capture reach Run through
        /// TrySetException.
        /// </summary>
        async Task Capture(string name, ConnectionLoading loader = null)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            StartCoroutine(CaptureFrame(name, loader, done));
            await done.Task;
        }
        System.Collections.IEnumerator CaptureFrame(string name, ConnectionLoading loader, TaskCompletionSource<bool> completed)
        {
            // ScreenCapture must run at end of frame so the captured frame is fully rendered.
            yield return new WaitForEndOfFrame();
            try
            {
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                File.WriteAllBytes(Path.Combine(directory, name), shot.EncodeToPNG());
                Check(shot.width == 1920 && shot.height == 1080, name + " is captured at native 1920x1080");
                if (loader && loader.Loading)
                {
                    Mesh mesh = Rendered(loader.Drive);
                    try
                    {
                        Color32[] colors = mesh.colors32; Vector3[] vertices = mesh.vertices;
                        // Picks the cell whose first vertex has the highest alpha; on a tie,
                        // OrderByDescending keeps the lowest index.
                        int strongest = Enumerable.Range(0, 9).OrderByDescending(cell => colors[cell * 4].a).First();
                        // Vertices 0 and 2 of a cell are opposite corners, so their midpoint is
                        // the square's center.
                        Vector3 center = (vertices[strongest * 4] + vertices[strongest * 4 + 2]) * .5f;
                        Vector3 world = loader.Drive.transform.TransformPoint(center);
                        // The world position is used as pixel coordinates and clamped into the
                        // texture; red must beat green and blue by more than 0.06.
                        Color pixel = shot.GetPixel(Mathf.Clamp(Mathf.RoundToInt(world.x), 0, shot.width - 1), Mathf.Clamp(Mathf.RoundToInt(world.y), 0, shot.height - 1));
                        Check(pixel.r > pixel.g + .06f && pixel.r > pixel.b + .06f, name + " contains a visible red square at its actual native grid position");
                    }
                    finally { UnityEngine.Object.Destroy(mesh); }
                }
                }
                finally { UnityEngine.Object.Destroy(shot); }
                // Reached only after the screenshot is destroyed; FAIL checks are not exceptions,
                // so they still complete the task normally.
                completed.TrySetResult(true);
            }
            catch (Exception e) { completed.TrySetException(e); }
        }
        /// <summary>
        /// JsonUtility serializes these public fields for connection-loader-report.json.
        /// </summary>
        [Serializable] sealed class Report
        {
            public int width, height, checks;
            public bool passed;
            public string scope = "Native isolated connection-loading UI verification with a local held connection service. Actual Refresh/Join/cancel commands and rendered UI are used. No real EOS connectivity or performance claim.";
        }
    }

    /// <summary>
    /// NavigationActive is true after axis navigation and false after any pointer use.
    /// </summary>
    internal static class UiFocusInput
    {
        public static bool NavigationActive { get; private set; }
        static UnityEngine.InputSystem.Mouse lastMouse;
        static Vector2 lastPointer;

        /// <summary>
        /// Clears the static state at subsystem registration so values do not carry over between
        /// runs that keep statics alive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            NavigationActive = false;
            lastMouse = null;
            lastPointer = Vector2.zero;
        }

        public static void PointerUsed()
        {
            NavigationActive = false;
        }

        public static void NavigationUsed()
        {
            NavigationActive = true;
        }

        /// <summary>
        /// Other event data types leave the mode unchanged.
        /// </summary>
        public static void Selected(BaseEventData e)
        {
            if (e is PointerEventData) PointerUsed();
            else if (e is AxisEventData) NavigationUsed();
        }

        public static void PointerMoved(PointerEventData e)
        {
            // A squared delta above .01 means a move of more than 0.1 pixels.
            if (e.delta.sqrMagnitude > .01f) PointerUsed();
        }

        // Keep the selected visual focus until real mouse movement, click or scroll;
        // frames without an active input module only reset the pointer baseline.
        public static void SamplePointer()
        {
            EventSystem current = EventSystem.current;
            if (!current || !current.currentInputModule || !current.currentInputModule.isActiveAndEnabled)
            {
                lastMouse = null;
                return;
            }
            UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null)
            {
                lastMouse = null;
                return;
            }
            Vector2 pointer = mouse.position.ReadValue();
            // Movement counts only against a baseline from the same device, so the first sample
            // after a reset or a device change just records the position.
            bool moved = lastMouse == mouse && (pointer - lastPointer).sqrMagnitude > .01f;
            // Clicks and scrolling count even without a baseline.
            bool acted = mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame ||
                         mouse.scroll.ReadValue().sqrMagnitude > .01f;
            if (moved || acted) PointerUsed();
            lastMouse = mouse;
            lastPointer = pointer;
        }
    }

    /// <summary>
    /// Two wheel modes: with elasticWheel, wheel input adds to a velocity that decays and springs
    /// back past the edges; otherwise wheel input moves a clamped destination that LateUpdate
    /// approaches with SmoothDamp.
    /// </summary>
    public class SmoothScrollRect : ScrollRect
    {
        /// <summary>
        /// Invoked on every wheel event and at each drag start.
        /// </summary>
        public Action onUserScroll;
        bool wheeling;
        bool returningToEdge;
        float destination;
        /// <summary>
        /// In elastic mode this is the integrated wheel velocity; otherwise it is SmoothDamp's ref
        /// velocity.
        /// </summary>
        float wheelVelocity;
        /// <summary>
        /// Nearest in-range position, locked when content first goes past an edge and held until
        /// the motion settles.
        /// </summary>
        float edgeTarget;
        public bool elasticWheel;

        // Do not retarget while lines are still flying: repeated wheel events should mass-spring-decay a shared velocity.
        public override void OnScroll(UnityEngine.EventSystems.PointerEventData e)
        {
            if (!IsActive() || !content) return;
            onUserScroll?.Invoke();
            if (elasticWheel)
            {
                // Maximum scroll is content height minus viewport height, or zero when the content
                // is shorter.
                float max = Mathf.Max(0f, content.rect.height - viewport.rect.height);
                // Wheel input has no velocity endpoint, so rubber-band it at the edge with increasing tension.
                float outside = Mathf.Abs(content.anchoredPosition.y - Mathf.Clamp(content.anchoredPosition.y, 0f, max));
                // The delta is clamped to ±6, then scaled by sensitivity and 7.2 and divided by
                // 1+outside/36. Example: delta 1 at sensitivity 1 adds -7.2 in range but -3.6 when
                // 36 units past the edge.
                wheelVelocity -= Mathf.Clamp(e.scrollDelta.y, -6, 6) * scrollSensitivity * 7.2f / (1 + outside / 36f);
                wheeling = true; returningToEdge = false;
                // Clears ScrollRect's own inertia so it does not add to the wheel motion.
                velocity = Vector2.zero;
                return;
            }
            // The start point is the current position only for the first event; later events add
            // to the pending destination, so quick wheel clicks accumulate.
            if (!wheeling) destination = content.anchoredPosition.y;
            destination = Mathf.Clamp(destination - e.scrollDelta.y * scrollSensitivity,
                0f, Mathf.Max(0f, content.rect.height - viewport.rect.height));
            wheeling = true;
            velocity = Vector2.zero;
        }
        public override void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e)
        { wheeling = returningToEdge = false; onUserScroll?.Invoke(); base.OnBeginDrag(e); }
        public override void StopMovement()
        { base.StopMovement(); wheeling = returningToEdge = false; wheelVelocity = 0; }

        protected override void LateUpdate()
        {
            if (elasticWheel && wheeling && content)
            {
                // dt is capped at 0.05 s so a long frame cannot make the spring overshoot wildly.
                float dt = Mathf.Min(Time.unscaledDeltaTime, .05f), max = Mathf.Max(0, content.rect.height - viewport.rect.height), y = content.anchoredPosition.y;
                const int stepCount = 4; // keeps decay/spring time constants frame-rate independent
                for (int step = 0; step < stepCount; step++)
                {
                    float h = dt / stepCount;
                    float outside = y - Mathf.Clamp(y, 0, max);
                    if (!returningToEdge && Mathf.Abs(outside) > .001f)
                    { returningToEdge = true; edgeTarget = Mathf.Clamp(y, 0, max); }
                    // Past an edge, a damped spring (stiffness 75, damping 14) pulls toward
                    // edgeTarget; in range, velocity decays by e^(-7.2) per second, about 0.00075
                    // of its value after one second.
                    if (returningToEdge) wheelVelocity += ((edgeTarget - y) * 75f - wheelVelocity * 14f) * h;
                    else wheelVelocity *= Mathf.Exp(-7.2f * h);
                    y += wheelVelocity * h;
                }
                // The x position is forced to 0 in elastic mode.
                content.anchoredPosition = new Vector2(0, y);
                float target = returningToEdge ? edgeTarget : Mathf.Clamp(y, 0, max);
                // Settles when speed is under 0.2 and distance under 0.1, snapping exactly onto
                // the target.
                if (Mathf.Abs(wheelVelocity) < .2f && Mathf.Abs(y - target) < .1f)
                { content.anchoredPosition = new Vector2(0, target); wheeling = returningToEdge = false; }
                // Skips base.LateUpdate so ScrollRect's own movement does not fight the wheel
                // integration.
                return;
            }
            base.LateUpdate();
            if (!wheeling || !content) return;
            // The destination is re-clamped each frame because the content or viewport size may
            // have changed since the wheel event.
            destination = Mathf.Clamp(destination, 0f, Mathf.Max(0f, content.rect.height - viewport.rect.height));
            // Uses unscaled time with a 0.16 s smoothing time, so scrolling still moves when
            // timeScale is 0.
            float next = Mathf.SmoothDamp(content.anchoredPosition.y, destination, ref wheelVelocity, .16f,
                Mathf.Infinity, Time.unscaledDeltaTime);
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, next);
            // Snaps within 0.05 units and ends wheel mode so SmoothDamp does not creep forever.
            if (Mathf.Abs(next - destination) < .05f)
            {
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, destination);
                wheeling = false;
            }
        }
    }
}
