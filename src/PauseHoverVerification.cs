/*
 * Runs an end-to-end check of the gameplay Pause menu, but only when storage is isolated and the
 * command line contains "--verify-pause-hover". Begin creates the component before the first scene
 * loads. Start waits for the app to have a prepared song, starts a practice run and pauses it,
 * then drives a virtual mouse and keyboard navigation over the three Pause buttons. Every
 * assertion goes through Check, which records PASS or FAIL lines in a report file. The app
 * settings, screen mode, input settings and current mouse are saved first and put back by Finish,
 * and OnDestroy restores the input again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
namespace HopSlash
{
    public sealed class PauseHoverVerification : MonoBehaviour
    {
        /// <summary>
        /// Results in the order they were checked; the report file is rewritten from this whole
        /// list on every Check.
        /// </summary>
        readonly List<string> checks = new List<string>();
        HopSlashApp app;
        string directory;
        string report;
        string originalSettings;
        bool failed;
        /// <summary>
        /// VerificationRunner.Active as it was before this pass set it, so Finish can put it back.
        /// </summary>
        bool previousActive;
        int originalWidth;
        int originalHeight;
        FullScreenMode originalMode;
        InputSettings originalInputSettings;
        Mouse previousMouse;
        Mouse testMouse;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            // Returns unless both conditions hold, so normal launches never create the verifier.
            if (!GameStorage.Isolated || !System.Environment.GetCommandLineArgs().Contains("--verify-pause-hover")) return;
            // The previous flag is stored on the new component before Active is forced to true.
            new GameObject("Explicit isolated Pause hover verification").AddComponent<PauseHoverVerification>().previousActive = VerificationRunner.Active;
            VerificationRunner.Active = true;
        }
        void Check(bool okay, string text)
        {
            // Sticky: one failing check marks the whole run failed and decides the exit code.
            failed |= !okay;
            checks.Add((okay ? "PASS " : "FAIL ") + text);
            // Until Start sets report, results stay in memory only; after that the file always
            // holds every result so far.
            if (report != null) System.IO.File.WriteAllLines(report, checks);
        }
        void Log(string text, string stack, LogType type)
        {
            // Any error, exception or assert logged anywhere while subscribed counts as a failed
            // check.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                Check(false, "runtime: " + text);
        }
        void Queue(Vector2 position)
        {
            // Once RestoreInput has cleared testMouse, queued pointer moves are silently dropped.
            if (testMouse == null) return;
            testMouse.MakeCurrent();
            // Only the position is set in the queued state, so every queued event leaves all
            // buttons released.
            InputSystem.QueueStateEvent(testMouse, new MouseState { position = position });
        }
        /// <summary>
        /// x and y are fractions of the rect; for a rect from -200 to 200, x = .88 gives local x
        /// 152. The null camera turns the world point straight into a screen point, as for a
        /// screen-space overlay canvas.
        /// </summary>
        static Vector2 Point(RectTransform rect, float x = .5f, float y = .5f)
        {
            Rect r = rect.rect;
            Vector3 local = new Vector3(Mathf.Lerp(r.xMin, r.xMax, x), Mathf.Lerp(r.yMin, r.yMax, y));
            return RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(local));
        }
        Button[] Buttons()
        {
            // Keeps only active buttons whose direct parent is named "Pause". Sorting on negated
            // anchored y orders them top to bottom, so y values -100, -250 and -400 come out in
            // that order.
            return app.UI.GetComponentsInChildren<Button>().Where(b =>
                b.gameObject.activeInHierarchy && b.transform.parent.name == "Pause")
                .OrderBy(b => -b.GetComponent<RectTransform>().anchoredPosition.y).ToArray();
        }
        void Layout(string description)
        {
            Button[] buttons = Buttons();
            Check(buttons.Length == 3, description + " has RESUME RETRY and BACK TO MENU controls");
            // Returns early so the later checks never run on a wrong count.
            if (buttons.Length != 3) return;
            Check(buttons.All(b => b.GetComponent<HomeButtonTilt>() &&
                                  !b.GetComponent<HomeButtonTilt>().cursorTilt),
                description + " reuses Home enlargement with cursor tilt disabled");
            Check(buttons.Select(b => b.name).SequenceEqual(
                new[] { "Button RESUME", "Button RETRY", "Button BACK TO MENU" }),
                description + " preserves the existing labels and action order");
            RectTransform pauseMenu = (RectTransform)buttons[0].transform.parent;
            Check(buttons.All(b =>
            {
                RectTransform rect = (RectTransform)b.transform;
                Vector2 pos = rect.anchoredPosition;
                // Treats anchoredPosition as a top-left offset with y growing downward. At 1080
                // high, a button at y -900 that is 200 high reaches 1100 and fails, and the bottom
                // edge must stay strictly inside.
                return pos.x >= 0 && pos.x + rect.rect.width <= pauseMenu.rect.width &&
                       -pos.y >= 0 && -pos.y + rect.rect.height < pauseMenu.rect.height;
            }), description + " keeps all complete hit rectangles inside the viewport");
        }
        IEnumerator Capture(string name, int width = 1920, int height = 1080)
        {
            // Waits for the end of the frame so the capture contains the fully rendered frame.
            yield return new WaitForEndOfFrame();
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            Check(image.width == width && image.height == height, name + " captured natively at " + width + "x" + height);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            // The captured texture is destroyed after encoding so repeated captures do not
            // accumulate textures.
            Destroy(image);
        }
        IEnumerator Start()
        {
            directory = System.IO.Path.Combine(GameStorage.Root, "PauseHover");
            System.IO.Directory.CreateDirectory(directory);
            report = System.IO.Path.Combine(directory, "pause-hover-checks.txt");
            Application.logMessageReceived += Log;
            originalWidth = Screen.width;
            originalHeight = Screen.height;
            originalMode = Screen.fullScreenMode;
            originalInputSettings = InputSystem.settings;
            // Changes a copy rather than the original settings object. IgnoreFocus keeps queued
            // pointer events processed even while the window is unfocused.
            InputSystem.settings = Instantiate(originalInputSettings);
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            previousMouse = Mouse.current;
            testMouse = InputSystem.AddDevice<Mouse>("Pause hover verification pointer");
            testMouse.MakeCurrent();
            // The real mouse is disabled so physical movement cannot override the virtual pointer.
            if (previousMouse != null) InputSystem.DisableDevice(previousMouse, false);
            // Deadline of 180 seconds of real time for the app to finish loading.
            double startup = Time.unscaledTimeAsDouble + 180;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading
                   || HopSlashApp.Instance.LibraryPreloading || !HopSlashApp.Instance.Selected?.clip) && Time.unscaledTimeAsDouble < startup) yield return null;
            app = HopSlashApp.Instance;
            // Repeats the wait condition so a timeout is recorded as a failure rather than passing
            // silently.
            Check(app && !app.Busy && !app.SelectionLoading && !app.LibraryPreloading && app.Selected?.clip,
                "prepared real song is ready before Pause verification");
            if (!app || !app.Selected?.clip) { Finish(); yield break; }
            // JSON snapshot of the user's settings, restored and saved in Finish.
            originalSettings = JsonUtility.ToJson(app.Settings);
            app.Settings.fullscreen = false; app.Settings.fps = 60; app.Settings.vSync = false;
            app.Settings.master = 0; app.Settings.muteWhenUnfocused = false; app.Settings.reducedMotion = false;
            app.Settings.stage = 1; app.Settings.noFail = true;
            app.ApplySettings(false);
            // The window is set to 1920x1080 because that is the size Capture expects by default.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.4f);
            // Snapshot compared at the end to prove the Pause checks wrote no play history.
            string history = JsonUtility.ToJson(app.History);
            app.StartRun();
            app.IsPractice = true;
            yield return null;
            app.Pause();
            yield return new WaitForSecondsRealtime(.3f);
            // Stored so the later check can require the song time to be exactly unchanged after
            // all hovering.
            float pausedTime = app.SongTime;
            Check(app.ScreenState == GameScreen.Paused && !app.Music.isPlaying, "actual gameplay Pause freezes playback before menu interaction");
            // Parks the pointer at (20, 20), away from the buttons, and clears the selection so no
            // button starts hovered or focused.
            Queue(new Vector2(20, 20));
            EventSystem.current.SetSelectedGameObject(null);
            yield return new WaitForSecondsRealtime(.4f);
            // Forces a layout pass so Layout reads current rectangles.
            Canvas.ForceUpdateCanvases();
            Layout("1920x1080 Pause");
            yield return Capture("pause-hover-normal");
            Button[] buttons = Buttons();
            // The loop below relies on exactly three buttons, so the run finishes early otherwise.
            if (buttons.Length != 3) { Finish(); yield break; }
            foreach (Button button in buttons)
            {
                RectTransform rect = (RectTransform)button.transform;
                HomeButtonTilt tilt = button.GetComponent<HomeButtonTilt>();
                // Neutral values are captured before hovering so the hit rectangle can be compared
                // exactly afterwards.
                Vector2 neutralPosition = rect.anchoredPosition, neutralSize = rect.sizeDelta;
                Vector2 point = Point(rect, .88f, .78f);
                Queue(point);
                yield return new WaitForSecondsRealtime(.4f);
                Canvas.ForceUpdateCanvases();
                Check(tilt.PointerHovered && tilt.VisualScale > 1.05f && tilt.TiltDegrees == Vector2.zero,
                    button.name + " enlarges smoothly on the actual pointer without cursor tilt");
                Check(rect.anchoredPosition == neutralPosition && rect.sizeDelta == neutralSize &&
                      rect.localScale == Vector3.one && rect.localRotation == Quaternion.identity,
                    button.name + " retains its exact stable layout and hit rectangle");
                List<RaycastResult> hits = new List<RaycastResult>();
                // Raycasts at the same point the pointer moved to; the button must be the first
                // hit, not some overlay.
                EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = point }, hits);
                Check(hits.Count > 0 && hits[0].gameObject == button.gameObject,
                    button.name + " remains the first real UI raycast target after enlargement");
                Mesh drawn = button.GetComponent<NeonSurface>().canvasRenderer.GetMesh();
                // The drawn surface must be a single quad whose right edge extends more than 12
                // units past the unchanged rect.
                Check(drawn && drawn.vertexCount == 4 && drawn.vertices.Max(v => v.x) > rect.rect.xMax + 12,
                    button.name + " draws its enlarged surface beyond the unchanged hit rectangle");
                if (button == buttons[0]) yield return Capture("pause-hover-resume");
                Queue(new Vector2(20, 20));
                EventSystem.current.SetSelectedGameObject(null);
                // Waits longer than the hover wait so the scale can settle within .0001 of 1.
                yield return new WaitForSecondsRealtime(.65f);
                Check(!tilt.PointerHovered && !tilt.KeyboardFocused && Mathf.Abs(tilt.VisualScale - 1) < .0001f,
                    button.name + " smoothly returns to neutral after pointer exit");
            }
            Check(app.ScreenState == GameScreen.Paused && app.SongTime == pausedTime && !app.Music.isPlaying,
                "hovering every Pause control leaves chart time and audio frozen");
            // Passing AxisEventData makes the selection look like keyboard navigation, which is
            // what KeyboardFocused is checked against.
            EventSystem.current.SetSelectedGameObject(buttons[0].gameObject, new AxisEventData(EventSystem.current));
            yield return new WaitForSecondsRealtime(.4f);
            Check(buttons[0].GetComponent<HomeButtonTilt>().KeyboardFocused &&
                  buttons[0].GetComponent<HomeButtonTilt>().VisualScale > 1.05f,
                "keyboard focus enlarges RESUME using the same Home treatment");
            // Sends a down move event to RESUME directly; UI navigation is expected to land on
            // RETRY.
            ExecuteEvents.Execute(buttons[0].gameObject, new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Down, moveVector = Vector2.down }, ExecuteEvents.moveHandler);
            yield return new WaitForSecondsRealtime(.4f);
            Check(EventSystem.current.currentSelectedGameObject == buttons[1].gameObject &&
                  buttons[1].GetComponent<HomeButtonTilt>().KeyboardFocused,
                "keyboard down selects RETRY and transfers its enlargement");
            // Reduced motion is toggled on the settings object without ApplySettings. The scale is
            // then expected to equal 1.015 within .0001.
            app.Settings.reducedMotion = true;
            EventSystem.current.SetSelectedGameObject(null);
            Queue(Point((RectTransform)buttons[0].transform));
            yield return new WaitForSecondsRealtime(.2f);
            Check(Mathf.Abs(buttons[0].GetComponent<HomeButtonTilt>().VisualScale - 1.015f) < .0001f &&
                  buttons[0].GetComponent<HomeButtonTilt>().TiltDegrees == Vector2.zero,
                "reduced motion shows a small static enlargement with no perspective animation");
            yield return Capture("pause-hover-reduced-motion");
            app.Settings.reducedMotion = false;
            Queue(new Vector2(20, 20));
            Screen.SetResolution(1440, 900, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.5f);
            EventSystem.current.SetSelectedGameObject(null);
            yield return new WaitForSecondsRealtime(.3f);
            Layout("1440x900 Pause");
            // Buttons are fetched again after the resize, and the count is rechecked before
            // indexing.
            buttons = Buttons();
            if (buttons.Length != 3) { Finish(); yield break; }
            Queue(Point((RectTransform)buttons[2].transform));
            yield return new WaitForSecondsRealtime(.4f);
            Check(buttons[2].GetComponent<HomeButtonTilt>().VisualScale > 1.05f,
                "actual 16:10 resize retains the enlarged BACK TO MENU behavior");
            yield return Capture("pause-hover-1440x900", 1440, 900);
            // Calls the click handler directly instead of sending pointer clicks.
            buttons[0].onClick.Invoke();
            yield return null;
            // After one frame, RESUME must leave the game running with a count-in and the Gameplay
            // object active.
            Check(app.Running && app.Countdown > 0 && app.UI.transform.Find("Gameplay")?.gameObject.activeInHierarchy == true,
                "RESUME still starts its count-in and replaces the enlarged Pause menu with the HUD");
            app.Pause();
            yield return new WaitForSecondsRealtime(.2f);
            buttons = Buttons();
            buttons[1].onClick.Invoke();
            yield return null;
            // IsPractice is set again after RETRY, just as after StartRun.
            app.IsPractice = true;
            Check(app.Running && app.Countdown > 0, "RETRY still restarts gameplay with a new count-in");
            app.Pause();
            yield return new WaitForSecondsRealtime(.2f);
            buttons = Buttons();
            buttons[2].onClick.Invoke();
            yield return null;
            Check(app.ScreenState == GameScreen.Library && !app.Running, "BACK TO MENU still returns to the regular map library");
            // Compares the history JSON with the snapshot taken before the run started.
            Check(JsonUtility.ToJson(app.History) == history, "Pause interaction and action checks never write play history");
            Finish();
        }
        void Finish()
        {
            // Unsubscribes first, so errors logged during restoration are not recorded as checks.
            Application.logMessageReceived -= Log;
            // Settings are restored and saved only when a snapshot was taken, meaning the run got
            // past loading.
            if (app) { app.GoHome(); if (originalSettings != null) { JsonUtility.FromJsonOverwrite(originalSettings, app.Settings); app.ApplySettings(false); app.Settings.Save(); } }
            Screen.SetResolution(originalWidth, originalHeight, originalMode);
            RestoreInput();
            VerificationRunner.Active = previousActive;
            // The last line of the report is the overall result; outside the editor the exit code
            // is 1 on any failure.
            Check(!failed, "isolated pause hover verification complete");
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            // Destroying the component runs OnDestroy, which calls RestoreInput a second time.
            // That second call does nothing because the first cleared the fields it checks.
            Destroy(this);
        }
        void RestoreInput()
        {
            // The test mouse is removed only if it is still registered.
            if (testMouse != null && testMouse.added) InputSystem.RemoveDevice(testMouse);
            testMouse = null;
            if (previousMouse != null && previousMouse.added)
            {
                InputSystem.EnableDevice(previousMouse);
                previousMouse.MakeCurrent();
            }
            previousMouse = null;
            if (originalInputSettings)
            {
                InputSettings current = InputSystem.settings;
                InputSystem.settings = originalInputSettings;
                // Only the cloned settings object is destroyed, never the original.
                if (current != originalInputSettings) Destroy(current);
                originalInputSettings = null;
            }
        }
        void OnDestroy() { Application.logMessageReceived -= Log; RestoreInput(); }
    }
}
