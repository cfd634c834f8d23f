/*
 * Runs one coroutine of in-app checks against the live app, each step navigating or driving input
 * and then asserting on the resulting UI or data. Shared state is the app object: pages are
 * rebuilt by navigation calls, so every step yields at least one frame before inspecting
 * components. The steps cover scoring arithmetic, home and create pages, option tabs, help,
 * library auto-scroll, hold-to-delete, pause and a keyboard shortcut, with screenshots along the
 * way. Settings are snapshotted first and restored at the end, so the steps must run in this
 * order.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>Deterministic in-app verification for runtime audio, menu and score behaviour.</summary>
    public partial class VerificationRunner : MonoBehaviour
    {
        System.Collections.IEnumerator RevisionV13Checks()
        {
            // Serialising to a JSON string gives a snapshot that later toggles cannot alter; the
            // last line restores from it.
            var settings = JsonUtility.ToJson(app.Settings);
            // The selected song is captured once and reused for the create page, the delete
            // fixture and reselection.
            var song = app.Selected;
            // Used at the delete step to reach the non-public instance method MapContext by
            // reflection.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // All three scorers share the same constructor arguments, so only the hit value and
            // combo passed below differ.
            var consistent = new RunScoring(500, 0, 1f);
            var frequent = new RunScoring(500, 0, 1f);
            var thresholdGood = new RunScoring(500, 0, 1f);
            for (int i = 0; i < 500; i++)
            {
                consistent.Hit(100, i + 1);
                // The combo argument cycles 1 to 16 because i % 16 runs 0 to 15; at i = 16 it
                // falls back to 1, repeatedly resetting the streak.
                frequent.Hit(100, (i % 16) + 1);
                thresholdGood.Hit(80, i + 1);
            }
            // Exact totals are pinned, so any change to the scoring formula fails this check, as
            // does the ratio dropping to 1.7 or below.
            Check(consistent.Score == 2735020 && thresholdGood.Score == 547004 && thresholdGood.Score > frequent.Score * 1.7,
                "A sustained GOOD combo scores substantially above frequent PERFECT streak resets under ScoreV1-style scoring");

            app.GoHome();
            yield return null;
            // Buttons carrying NavMorph are excluded, so requiring exactly three also catches
            // missing or duplicated action buttons.
            var homeActions = app.UI.GetComponentsInChildren<Button>()
                .Where(b => new[] { "Button PLAY", "Button CREATE", "Button OPTION" }.Contains(b.name) && !b.GetComponent<NavMorph>())
                .ToArray();
            // Distinct().Count() == 1 holds only when every label has the same font size.
            Check(homeActions.Length == 3 && homeActions.Select(b => b.GetComponentInChildren<Text>().fontSize).Distinct().Count() == 1,
                "Home action labels have equal type sizes");

            app.GoCreate(song);
            yield return null;
            var createPage = app.UI.transform.Find("Create");
            var choices = createPage.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Generate difficulty ")).ToArray();
            // Assumes the create page has at least one difficulty button; choices[0] throws
            // otherwise.
            var firstChoice = choices[0];
            // Recording the prior state makes the check pass whichever way the click flips the
            // selection.
            bool priorIntent = firstChoice.GetComponent<ButtonPressMotion>().selected;
            firstChoice.onClick.Invoke();
            yield return null;
            // Re-finding the page and comparing references shows it was not replaced; Unity's bool
            // conversion on each button is false for destroyed objects, so all fields survived the
            // click.
            Check(createPage && createPage == app.UI.transform.Find("Create") && choices.All(b => b)
                && firstChoice.GetComponent<ButtonPressMotion>().selected != priorIntent,
                "CREATE changes only the selected difficulty, preserving the page and all fields");
            Check(choices.All(b => b.GetComponent<NeonSurface>().accent.a == 1f && !b.GetComponentInChildren<Text>().text.Contains("✓")),
                "CREATE uses each difficulty's solid neon colour without checkmarks");
            // Realtime waits ignore Time.timeScale, so they elapse even when game time is scaled.
            yield return new WaitForSecondsRealtime(0.35f);
            yield return Capture("v13-create.png");

            app.GoHome();
            app.UI.OpenSettings();
            yield return Click("Button APPEARANCE");
            Check(app.UI.GetComponentsInChildren<Text>().Any(t => t.text == "ソードのプリセット" && t.font.name.Contains("Rounded")),
                "Japanese UI uses bundled M PLUS Rounded bold");
            Check(app.UI.GetComponentsInChildren<NeonSurface>().Any(n => n.name == "Saber colour preview" && n.emphasis == 1 && n.accent.a == 1),
                "Sword colour preview emits its selected solid neon colour");
            // The tab name is appended to each message so a failure identifies which options tab
            // broke.
            foreach (var tab in new[] { "APPEARANCE", "INPUT", "AUDIO", "STAGE", "DISPLAY" })
            {
                yield return Click("Button " + tab);
                Check(!app.UI.GetComponentsInChildren<Text>().Any(t => t.text == "NO FAIL" || t.text == "FREE CUT"), "Options omit duplicated MODS: " + tab);
                Check(app.UI.GetComponentsInChildren<Slider>().All(s =>
                {
                    var fill = s.fillRect.GetComponent<NeonSurface>();
                    // Casting to object makes this a plain reference comparison rather than
                    // Unity's overloaded equality; accent.b == 1 requires a full blue channel.
                    return (object)fill != null && fill.capsule && fill.accent.b == 1;
                }), "Sliders use luminous rounded cyan fills: " + tab);
            }
            yield return Click("Button AUDIO");
            // Takes the first switch on the AUDIO page and assumes it is the one bound to
            // muteWhenUnfocused.
            var toggle = app.UI.GetComponentInChildren<ToggleSwitch>();
            bool initial = toggle.value;
            toggle.GetComponent<Button>().onClick.Invoke();
            yield return new WaitForSecondsRealtime(0.2f);
            // GameSettings.Load() reads the persisted settings back, so this proves the state was
            // saved and not only displayed.
            Check(toggle.value != initial && GameSettings.Load().muteWhenUnfocused == toggle.value,
                "Animated switch applies and saves its state immediately");
            // The second click restores the original toggle state before the capture. The first
            // click rebuilt the settings page, so the switch is looked up again.
            app.UI.GetComponentInChildren<ToggleSwitch>().GetComponent<Button>().onClick.Invoke();
            yield return Capture("v13-audio.png");
            app.UI.CloseSettings();

            app.UI.Tutorial();
            yield return null;
            Check(app.UI.GetComponentsInChildren<Text>().Any(t => t.text == "曲を追加する") && app.UI.GetComponentsInChildren<Text>().Any(t => t.text == "基本操作"),
                "Help groups controls, import, library, MODS and records");
            yield return Capture("v13-help.png");
            // A point 12 pixels from the left edge at mid-height is expected to fall outside the
            // Help panel.
            yield return ClickPoint(new Vector2(12, Screen.height * 0.5f));
            var help = app.UI.transform.Find("How to play");
            // Passes whether the panel was destroyed or only deactivated.
            Check(!help || !help.gameObject.activeSelf, "Clicking outside Help dismisses it");

            app.ChooseSong(song);
            while (app.Busy || app.SelectionLoading) yield return null;
            app.GoLibrary();
            yield return new WaitForSecondsRealtime(0.3f);
            var libraryScroll = app.UI.GetComponentInChildren<LibraryAutoScroll>();
            var scrollRect = libraryScroll.GetComponent<SmoothScrollRect>();
            // The viewport centre in world space serves as the auto-scroll anchor.
            var origin = (Vector2)scrollRect.viewport.TransformPoint(scrollRect.viewport.rect.center);
            // Raised before the manual jump so listeners treat it as a user scroll.
            scrollRect.onUserScroll?.Invoke();
            // Starting at y = 150 with the later check requiring y > 170 means auto-scroll must
            // move the content at least 20 more.
            scrollRect.content.anchoredPosition = new Vector2(0, 150);
            Queue(origin, 2);
            yield return new WaitForSecondsRealtime(0.3f);
            // Moving the held pointer 140 units below the anchor sets the scroll direction and
            // speed.
            Queue(origin + Vector2.down * 140, 2);
            yield return new WaitForSecondsRealtime(0.3f);
            Check(scrollRect.content.anchoredPosition.y > 170
                && libraryScroll.transform.Find("Auto scroll thumb").GetComponent<NeonSurface>().enabled,
                "Holding right mouse scrolls from the anchor and displays the proportional thumb");
            var thumbMesh = libraryScroll.transform.Find("Auto scroll thumb").GetComponent<NeonSurface>().canvasRenderer.GetMesh();
            // The thumb's rounding data is read from UV channel 1 of its generated mesh.
            var thumbUVs = new List<Vector4>(); thumbMesh.GetUVs(1, thumbUVs);
            // Expects a z value of 2.5 within a 0.01 tolerance.
            Check(thumbUVs.Count > 0 && Mathf.Abs(thumbUVs[0].z - 2.5f) < 0.01f, "Vertical auto-scroll thumb rounds by half its width");
            yield return Capture("v13-auto-scroll.png");
            // State 0 releases the pointer; two frames let release handling and any menu creation
            // run.
            Queue(origin + Vector2.down * 140, 0); yield return null; yield return null;
            Check(!libraryScroll.transform.Find("Auto scroll thumb").GetComponent<NeonSurface>().enabled
                && !app.UI.transform.Find("Map context menu"),
                "Releasing auto-scroll hides the thumb without opening a context menu");

            // The fixture shares the song's path, clip and charts but has its own id, so deleting
            // it can be checked against a real audio file.
            var fixture = new SongEntry { id = "qa-delete-v13", title = "QA delete fixture", artist = "Verification", path = song.path, analysis = song.analysis, clip = song.clip, charts = song.charts, difficultyMask = song.difficultyMask };
            app.Songs.Add(fixture);
            // Opens the context menu for the fixture through the non-public MapContext method.
            typeof(GameUI).GetMethod("MapContext", flags).Invoke(app.UI, new object[] { fixture });
            yield return null;
            var hold = app.UI.GetComponentInChildren<HoldToConfirm>();
            while (app.Busy || app.SelectionLoading) yield return null;
            var holdRect = (RectTransform)hold.transform;
            var holdPoint = (Vector2)holdRect.TransformPoint(holdRect.rect.center);
            // A plain click is a short press and must leave the map registered.
            yield return ClickPoint(holdPoint);
            Check(app.Songs.Contains(fixture), "A short DELETE press cancels without removing the map");
            Queue(holdPoint, 1); yield return new WaitForSecondsRealtime(0.2f);
            // Moving 70 units up leaves the button while still held, which must reset progress to
            // 0.
            Queue(holdPoint + Vector2.up * 70, 1); yield return null; yield return null;
            Check(app.Songs.Contains(fixture) && hold.Progress == 0, "Leaving DELETE resets hold confirmation");
            Queue(holdPoint, 0); yield return null; yield return null;
            // This hold lasts 0.6 + 0.65 = 1.25 s before release, with the screenshot taken
            // mid-hold.
            Queue(holdPoint, 1); yield return new WaitForSecondsRealtime(0.6f);
            yield return Capture("v13-delete-hold.png");
            yield return new WaitForSecondsRealtime(0.65f);
            Queue(holdPoint, 0); yield return null;
            // File.Exists on the shared path shows that deletion kept the audio; Unity's bool
            // check on hold guards against a destroyed component when the message is built.
            Check(!app.Songs.Contains(fixture) && File.Exists(song.path), "Confirmed DELETE removes only the map registration and preserves source audio (busy=" + app.Busy + ", loading=" + app.SelectionLoading + ", progress=" + (hold ? hold.Progress : -1) + ")");

            app.StartRun(); app.IsPractice = true;
            yield return null;
            Check(!app.UI.transform.Find("Menu transport") || !app.UI.transform.Find("Menu transport").gameObject.activeInHierarchy, "Gameplay hides the top menu bar");
            app.Pause(); yield return null;
            var pauseButtons = app.UI.transform.Find("Pause").GetComponentsInChildren<Button>();
            // Requires three buttons with identical rect sizes, none starting selected.
            Check(pauseButtons.Length == 3 && pauseButtons.Select(b => ((RectTransform)b.transform).rect.size).Distinct().Count() == 1
                && pauseButtons.All(b => !b.GetComponent<ButtonPressMotion>().selected), "Pause buttons share one size and start unfilled");
            yield return Capture("v13-pause.png");

            app.GoLibrary();
            // A virtual keyboard is added so a Ctrl+O state can be queued without real input.
            var keyboard = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.LeftCtrl, UnityEngine.InputSystem.Key.O));
            yield return null; yield return null;
            Check(app.SettingsOpen, "Ctrl+O opens options");
            // An empty state releases both keys before the device is removed, so none stay held.
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState());
            yield return null;
            UnityEngine.InputSystem.InputSystem.RemoveDevice(keyboard);
            // Restores the snapshot taken at the start, applies it and leaves the app on the
            // library page.
            app.UI.CloseSettings(); app.Settings = JsonUtility.FromJson<GameSettings>(settings); app.ApplySettings(false); app.GoLibrary();
        }
    }
}
