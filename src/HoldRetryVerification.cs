/*
 * Runs an end-to-end check of the hold-R retry inside a built player, and only outside the editor
 * with an isolated profile and the --verify-hold-retry argument. Start opens a text report, turns
 * logged errors into failures, awaits Exercise and quits with exit code 1 if anything failed.
 * Exercise waits for the demo song to be prepared and sets up silent no-fail practice. It then
 * drives the app's hold timer, gauge, blocking states and results-screen retry directly, using
 * reflection to reach non-public members. Every Check rewrites the whole report, so an abort still
 * leaves every line recorded so far.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class HoldRetryVerification : MonoBehaviour
    {
        /// <summary>
        /// Used to find the non-public gauge field and OnPopulateMesh by reflection.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// One line per check, in order.
        /// </summary>
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// failed latches on the first failing check and decides the exit code. observing records
        /// that Log is subscribed so finally can remove it.
        /// </summary>
        HopSlashApp app; string report; bool failed, observing;

        /// <summary>
        /// Runs before the first scene loads. Unless all three conditions hold, nothing is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            if (Application.isEditor || !GameStorage.Isolated ||
                !System.Environment.GetCommandLineArgs().Contains("--verify-hold-retry"))
                return;
            VerificationRunner.Active = true;
            new GameObject("Isolated native hold retry verification").AddComponent<HoldRetryVerification>();
        }
        void Check(bool ok, string description)
        {
            // The |= means a later PASS never clears an earlier FAIL. The file is rewritten rather
            // than appended, so it always mirrors the full list.
            failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + description);
            File.WriteAllLines(report, checks);
        }
        void Log(string message, string stack, LogType type)
        {
            // Warnings and plain logs are ignored. Any error, exception or assert logged while
            // subscribed becomes a FAIL line.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                Check(false, "runtime: " + message);
        }
        async Task Wait(System.Func<bool> condition, float seconds, string description)
        {
            // Polls once per frame on real time, which Time.timeScale does not affect. The result
            // is recorded and a timeout throws, so Exercise stops at the first unmet precondition.
            double deadline = Time.realtimeSinceStartupAsDouble + seconds;
            while (!condition() && Time.realtimeSinceStartupAsDouble < deadline) await Task.Yield();
            Check(condition(), description);
            // Start catches this, adds a second FAIL with the message and still quits.
            if (!condition()) throw new System.TimeoutException(description);
        }
        HoldRetryGauge Gauge { get {
            // Reads GameUI's private holdRetryGauge field from the live UI on every access.
            return (HoldRetryGauge)typeof(GameUI).GetField("holdRetryGauge", Hidden).GetValue(app.UI);
        } }
        /// <summary>
        /// Key up, zero time, focused. The checks after each Release expect progress at zero and
        /// the release latch cleared.
        /// </summary>
        void Release() { app.TickHoldRetry(false, 0f, true); }
        void SetFlag(string property, bool value)
        {
            // GetSetMethod(true) also returns a non-public setter, so flags without a public
            // setter can be forced.
            typeof(HopSlashApp).GetProperty(property).GetSetMethod(true).Invoke(app, new object[] { value });
        }
        bool Hold(int ticks, float delta = .1f)
        {
            bool triggered = false;
            // Each tick adds delta of hold, 0.1 s by default, and |= reports whether any tick
            // triggered a retry. For example, Hold(10) covers one second.
            for (int i = 0; i < ticks; i++) triggered |= app.TickHoldRetry(true, delta, true);
            return triggered;
        }
        void Guard(string description, System.Action block, System.Action restore)
        {
            // Starts from a fresh press with 0.1 s of progress, so the check sees an in-progress
            // hold being cancelled.
            Release(); app.TickHoldRetry(true, .1f, true);
            block();
            // One more held tick after the blocking state is set must not trigger. It must drop
            // progress to zero, set the release latch and hide the gauge.
            bool triggered = app.TickHoldRetry(true, .1f, true);
            Check(!triggered && app.HoldRetryProgress == 0f && app.HoldRetryRequiresRelease &&
                  !Gauge.gameObject.activeSelf, description + " cancels the hold and hides the gauge");
            // Once the block is lifted the key is still held, and the latch must keep progress at
            // zero until Release.
            restore();
            Check(!app.TickHoldRetry(true, .1f, true) && app.HoldRetryProgress == 0f,
                  description + " cannot resume a held key until release");
            Release();
        }
        void GaugeChecks()
        {
            HoldRetryGauge gauge = Gauge;
            Check(gauge && !gauge.gameObject.activeSelf && gauge.Progress == 0f,
                  "solo HUD contains no visible gauge while R is idle");
            Check(gauge.color == Color.white && !gauge.raycastTarget,
                "retry gauge is white and never intercepts gameplay pointer input");
            RectTransform rect = gauge.rectTransform;
            Rect safe = Screen.safeArea;
            // The safe area is in pixels while anchors are 0..1 fractions. A 1920-wide screen with
            // a safe xMax of 1880 expects anchor x of about 0.979, and Max(1, …) avoids dividing
            // by a zero size.
            Vector2 expectedCorner = new Vector2(
                safe.xMax / Mathf.Max(1, Screen.width),
                safe.yMin / Mathf.Max(1, Screen.height));
            // The tolerance is a squared distance of 1e-6, about 0.001 in anchor units.
            Check((rect.anchorMin - expectedCorner).sqrMagnitude < 0.000001f &&
                rect.anchorMin == rect.anchorMax && rect.pivot == new Vector2(1f, 0f),
                "gauge anchors to the bottom-right safe-area corner at the current native resolution");
            Check(rect.sizeDelta.x > 0f && rect.sizeDelta.x <= 120f &&
                rect.sizeDelta.y > 0f && rect.sizeDelta.y <= 6f &&
                rect.anchoredPosition.x < 0f && rect.anchoredPosition.y > 0f,
                "retry gauge stays a small thin indicator with insets from both screen edges");
            // A short hold reveals only bounded white progress; it does not retry.
            app.TickHoldRetry(true, .1f, true);
            // 0.1 s of hold gives progress 0.1, which is consistent with the one-second full hold
            // tested later.
            Check(gauge.gameObject.activeSelf && Mathf.Abs(gauge.Progress - .1f) < .00001f,
                  "a short hold immediately reveals the proportional gauge without retrying");
            // Forces half progress so the mesh test sees the track and the fill together.
            app.UI.SetHoldRetryProgress(.5f);
            using (VertexHelper mesh = new VertexHelper())
            {
                // OnPopulateMesh is protected, so it is invoked by reflection on a throwaway
                // VertexHelper, leaving the canvas mesh alone.
                typeof(HoldRetryGauge).GetMethod("OnPopulateMesh", Hidden, null,
                    new[] { typeof(VertexHelper) }, null).Invoke(gauge, new object[] { mesh });
                // white starts false on an empty mesh, so a mesh with no vertices fails.
                bool white = mesh.currentVertCount > 0;
                bool visible = false;
                UIVertex vertex = default(UIVertex);
                for (int i = 0; i < mesh.currentVertCount; i++)
                {
                    mesh.PopulateUIVertex(ref vertex, i);
                    // Every vertex must be pure white in RGB. The 0.18-alpha track passes this
                    // test, while at least one opaque vertex must come from the fill.
                    white &= vertex.color.r == 255 && vertex.color.g == 255 && vertex.color.b == 255;
                    visible |= vertex.color.a == 255;
                }
                Check(white && visible, "the real half-filled gauge mesh uses white vertices rather than rainbow or coloured emission");
            }
            Release();
            using (VertexHelper mesh = new VertexHelper())
            {
                typeof(HoldRetryGauge).GetMethod("OnPopulateMesh", Hidden, null,
                    new[] { typeof(VertexHelper) }, null).Invoke(gauge, new object[] { mesh });
                // Release must return Progress to zero, so OnPopulateMesh returns before adding
                // any vertex.
                Check(mesh.currentVertCount == 0 && !gauge.gameObject.activeSelf,
                      "key release removes both gauge visibility and every idle mesh vertex");
            }
            // The HUD opacity is saved and restored around the check, and Hud() reapplies the
            // setting to the UI.
            float oldHud = app.Settings.hud;
            app.Settings.hud = 0f; app.UI.Hud(); app.UI.SetHoldRetryProgress(.5f);
            // Includes inactive CanvasGroups above the gauge, so a faded ancestor fails the check
            // even when the gauge object is active.
            Check(Gauge.gameObject.activeSelf && Gauge.GetComponentsInParent<CanvasGroup>(true)
                .All(group => group.alpha > .99f), "retry indicator remains visible when adjustable gameplay HUD opacity is zero");
            app.Settings.hud = oldHud; app.UI.Hud(); Release();
        }
        /// <summary>
        /// Each blocking state is switched on mid-hold and then off again, and the hold must be
        /// cancelled and unable to resume until the key is released.
        /// </summary>
        void GuardChecks()
        {
            Guard("settings-open state", () => app.SettingsOpen = true, () => app.SettingsOpen = false);
            Guard("tutorial-open state", () => app.TutorialOpen = true, () => app.TutorialOpen = false);
            Guard("audio synchronization guide", () => app.AudioSyncGuideOpen = true,
                  () => app.AudioSyncGuideOpen = false);
            Guard("busy audio preparation", () => app.Busy = true, () => app.Busy = false);
            Guard("selection loading", () => SetFlag("SelectionLoading", true), () => SetFlag("SelectionLoading", false));
            Guard("multiplayer run", () => SetFlag("IsMultiplayerRun", true), () => SetFlag("IsMultiplayerRun", false));
            // Each listed non-playing screen must block the hold, and restore returns to Playing
            // before the next case.
            foreach (GameScreen screen in new[] { GameScreen.Home, GameScreen.Library, GameScreen.Paused, GameScreen.Results, GameScreen.Failing })
            {
                GameScreen saved = screen;
                Guard(saved + " screen", () => app.ScreenState = saved, () => app.ScreenState = GameScreen.Playing);
            }
            Release();
            app.TickHoldRetry(true, .1f, true);
            // Here the third argument is false, which the check treats as lost application focus.
            Check(!app.TickHoldRetry(true, .1f, false) && app.HoldRetryProgress == 0f &&
                  app.HoldRetryRequiresRelease, "losing application focus cancels progress and requires key release");
            Check(!app.TickHoldRetry(true, .1f, true) && app.HoldRetryProgress == 0f,
                  "returning focus while R remains held cannot trigger a retry");
            Release();
            app.TickHoldRetry(true, .1f, true);
            // The fourth argument true stands for a competing Escape, Space or settings shortcut
            // in the same frame.
            Check(!app.TickHoldRetry(true, .1f, true, true) && app.HoldRetryProgress == 0f &&
                  app.HoldRetryRequiresRelease, "an Escape/Space/settings shortcut takes priority over the retry hold");
            Release();
            // NaN, both infinities, a negative value and zero must all be rejected without adding
            // progress or triggering.
            foreach (float invalid in new[] { float.NaN, float.PositiveInfinity, float.NegativeInfinity, -1f, 0f })
                Check(!app.TickHoldRetry(true, invalid, true) && app.HoldRetryProgress == 0f,
                      "invalid or nonpositive frame duration does not advance retry: " + invalid);
            // A 5-second frame must count as only 0.1 s, so progress reads 0.1 instead of
            // completing the hold.
            Check(!app.TickHoldRetry(true, 5f, true) && Mathf.Abs(app.HoldRetryProgress - .1f) < .00001f,
                  "one stalled frame contributes at most 0.1 seconds and cannot restart the song by itself");
            Release();
        }
        Button ResultButton(string caption)
        {
            // Matches an active button by its child Text caption and returns null when nothing
            // matches, which Check treats as false.
            return app.UI.GetComponentsInChildren<Button>().FirstOrDefault(button =>
                button.gameObject.activeInHierarchy && button.GetComponentInChildren<Text>()?.text == caption);
        }
        void ResultsChecks()
        {
            // Nonzero stats let later checks detect whether a retry wiped them.
            app.Score = 24680; app.Combo = 21; app.MaxCombo = 35; app.Hits = app.Perfects = app.Judged = 9;
            app.Finish(true);
            Check(app.ScreenState == GameScreen.Results && ResultButton("RETRY"),
                  "real Finish presents the solo result screen and its existing RETRY button");
            // The key is still down from the final Hold(10) retry, so the results retry must wait
            // for a release.
            Check(!app.TickResultsRetry(true, true) && app.ScreenState == GameScreen.Results &&
                  app.Score == 24680, "a gameplay retry press carried into the results cannot restart before release");
            Release();
            Check(!app.TickResultsRetry(false, true) && app.ScreenState == GameScreen.Results && app.Score == 24680,
                  "idle result input leaves the actual score and result presentation intact");
            Check(!app.TickResultsRetry(true, false) && app.ScreenState == GameScreen.Results && app.Score == 24680,
                  "a result press while the application is unfocused cannot restart the song");
            // A key-up reported while unfocused must leave the latch set by the unfocused press,
            // so R stays blocked.
            app.TickHoldRetry(false, 0f, false);
            Check(app.HoldRetryRequiresRelease && !app.TickResultsRetry(true, true) &&
                  app.ScreenState == GameScreen.Results,
                  "background device reset does not rearm a held R when application focus returns");
            Release();
            Check(!app.TickResultsRetry(true, true, true) && app.ScreenState == GameScreen.Results &&
                  app.Score == 24680, "a simultaneous Escape, Space or settings shortcut takes priority over result retry");
            Button result = ResultButton("RETRY");
            if (!result) throw new System.InvalidOperationException("Solo result retry button is missing.");
            // With the RETRY button disabled, R must be blocked too. The button is re-enabled
            // right after.
            result.interactable = false;
            Check(!app.TickResultsRetry(true, true) && app.ScreenState == GameScreen.Results &&
                  app.Score == 24680, "R respects the existing result button's disabled state without clearing the score");
            result.interactable = true; Release();
            app.UI.OpenSettings();
            Check(app.UI.HoldRetryOverlayOpen && !app.TickResultsRetry(true, true) && app.ScreenState == GameScreen.Results,
                  "the real settings overlay blocks result retry");
            app.UI.CloseSettings();
            Release();
            app.UI.Tutorial();
            Check(app.UI.HoldRetryOverlayOpen && !app.TickResultsRetry(true, true) &&
                  app.ScreenState == GameScreen.Results,
                  "the real help modal blocks result retry while the result button remains underneath");
            Check(app.UI.ClosePopup(), "the help modal closes through the normal popup route");
            Release();
            // The multiplayer flag is forced for one check and cleared in finally, where Results()
            // rebuilds the solo screen, so a failure here cannot leak into the final retry checks.
            SetFlag("IsMultiplayerRun", true);
            try
            {
                app.UI.Results();
                Check(ResultButton("LOBBY") && !app.TickResultsRetry(true, true) && app.IsMultiplayerRun &&
                      app.ScreenState == GameScreen.Results && app.Score == 24680,
                      "multiplayer results expose LOBBY and R cannot switch the run to solo or leave the results");
            }
            finally { SetFlag("IsMultiplayerRun", false); app.UI.Results(); Release(); }
            // With every blocker cleared and the key released, a single press must retry at once
            // rather than needing a one-second hold, and restart from the practice start.
            Check(app.TickResultsRetry(true, true) && app.Running && app.Score == 0 && app.Combo == 0 &&
                  app.MaxCombo == 0 && app.Hits == 0 && app.Judged == 0 && app.Countdown > 2f &&
                  Mathf.Abs(app.RunStart - app.PracticeStart) < .001f,
                  "one result press invokes the real RETRY button, resets scoring and schedules the normal intro immediately");
            // The triggering press stays held. Further result ticks and two seconds of hold ticks
            // must not restart the new countdown.
            Check(app.HoldRetryRequiresRelease && !app.TickResultsRetry(true, true) && !Hold(20) &&
                  app.Running && app.Score == 0 && app.Countdown > 2f,
                  "the result retry keeps its release latch and the same held press cannot restart the new countdown");
        }
        async Task Exercise()
        {
            // Allows up to 180 s of real time for the bundled demo's clip and analysis to load.
            await Wait(() => HopSlashApp.Instance && !HopSlashApp.Instance.Busy &&
                !HopSlashApp.Instance.SelectionLoading && !HopSlashApp.Instance.LibraryArtworkPreloading &&
                !HopSlashApp.Instance.LibraryPreloading && HopSlashApp.Instance.Selected?.clip &&
                HopSlashApp.Instance.Selected.analysis != null, 180,
                "real First Light demo and analysis finish native preparation");
            app = HopSlashApp.Instance;
            Check(app.Selected.id == "first-light" && app.Multi.Match == null && !app.IsMultiplayerRun,
                  "fixture uses the bundled demo in solo play, with no active multiplayer match");
            // Mutes audio, turns off auto play, turns on no-fail and fixes frame settings, so the
            // run stays quiet and cannot end in failure.
            app.Settings.master = app.Settings.menuVolume = app.Settings.effects = 0f;
            app.Settings.fullscreen = false; app.Settings.muteWhenUnfocused = false;
            app.Settings.autoPlay = false; app.Settings.noFail = true; app.Settings.stage = 1;
            app.Settings.fps = 60; app.Settings.vSync = false; app.ApplySettings(false);
            // Practice starts at 0.25. Each retry check later expects RunStart to equal
            // PracticeStart.
            app.ConfigurePractice(.25f, app.PlaybackEnd, false);
            // History is snapshotted as JSON and compared at the end to show that no retry
            // recorded a play.
            string history = JsonUtility.ToJson(app.History);
            app.StartRun();
            Check(app.Running && app.IsPractice && app.Countdown > 2f,
                  "real StartRun enters unrecorded practice with its normal intro countdown");
            Release();
            // During the intro countdown a hold must not progress and must set the release latch.
            Check(!app.TickHoldRetry(true, .1f, true) && app.HoldRetryProgress == 0f &&
                  app.HoldRetryRequiresRelease, "intro countdown blocks a premature retry and does not show the hold gauge");
            Release();
            await Wait(() => app.Countdown <= 0f && app.Running, 6, "real DSP intro countdown completes before retry tests");
            app.enabled = false; // Prevent gameplay note parsing while exercising the timer directly.
            GaugeChecks();
            GuardChecks();
            // Distinctive values let each retry check tell whether scoring was reset.
            app.Score = 12345; app.Combo = 37; app.MaxCombo = 42; app.Hits = app.Perfects = app.Judged = 7;
            Release();
            // Three 0.1 s ticks give progress 0.3.
            Check(!Hold(3) && Mathf.Abs(app.HoldRetryProgress - .3f) < .00001f &&
                  app.Score == 12345 && app.Combo == 37, "a 0.3-second short press leaves the actual score and combo untouched");
            Release();
            Check(app.HoldRetryProgress == 0f && !app.HoldRetryRequiresRelease && !Gauge.gameObject.activeSelf,
                  "releasing a short press cancels progress and rearms the next attempt");
            // Nine ticks reach 0.9, and testing against 0.89 allows for float drift.
            Check(!Hold(9) && app.HoldRetryProgress > .89f && app.Score == 12345,
                  "0.9 seconds is insufficient to retry or clear the score");
            // The tenth tick completes one second and must return true.
            Check(app.TickHoldRetry(true, .1f, true) && app.Running && app.Score == 0 && app.Combo == 0 &&
                  app.MaxCombo == 0 && app.Hits == 0 && app.Judged == 0 && app.Countdown > 2f &&
                  Mathf.Abs(app.RunStart - app.PracticeStart) < .001f,
                  "one full second executes real StartRun, resets scoring, and schedules a new intro at the configured start");
            Check(app.HoldRetryRequiresRelease && app.HoldRetryProgress == 0f && !Gauge.gameObject.activeSelf,
                  "completed retry hides the rebuilt gauge and keeps the release latch");
            // Continuing to hold during the freshly scheduled countdown is inert.
            Check(!Hold(20) && app.Countdown > 2f && app.HoldRetryRequiresRelease,
                  "continuing the same press during the new intro never starts a second retry");
            await Wait(() => app.Countdown <= 0f, 6, "the retried song completes its real DSP intro countdown");
            app.Score = 6789; app.Combo = 9;
            // Even after the countdown ends, the latch keeps progress at zero for the same press.
            Check(!Hold(20) && app.Score == 6789 && app.Combo == 9 && app.HoldRetryProgress == 0f,
                  "the same held press remains blocked after countdown and cannot retry repeatedly");
            Release();
            // Ten ticks after a release reach the one-second threshold exactly.
            Check(Hold(10) && app.Score == 0 && app.Combo == 0 && app.Countdown > 2f,
                  "release followed by another one-second press permits exactly one new real retry");
            ResultsChecks();
            Check(JsonUtility.ToJson(app.History) == history && app.IsPractice,
                  "native retry exercises preserve play history and remain outside personal-best recording");
        }
        async void Start()
        {
            // The directory is created first because the first Check writes the report
            // immediately.
            Directory.CreateDirectory(GameStorage.Root);
            report = Path.Combine(GameStorage.Root, "hold-retry-checks.txt");
            // Subscribed before any check, so errors logged at any point in the run count as
            // failures.
            Application.logMessageReceived += Log; observing = true;
            try
            {
                Check(GameStorage.Isolated && !Application.isEditor,
                      "hold retry verification is a native player with an explicitly isolated profile");
                await Exercise();
            }
            catch (System.Exception exception) { Check(false, "verification exception: " + exception.GetBaseException().Message); }
            finally
            {
                if (observing) Application.logMessageReceived -= Log;
                Check(!failed, "isolated native hold retry regression complete");
                // Exit code 1 signals any failure to whatever launched the player.
                Application.Quit(failed ? 1 : 0); Destroy(this);
            }
        }
    }
}
