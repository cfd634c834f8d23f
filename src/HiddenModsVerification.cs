/*
 * Runs an automated in-game check of the HIDDEN play modifier, but only when storage is isolated
 * and the game was started with --verify-hidden-mods. It writes PASS/FAIL lines to
 * hidden-mods-checks.txt and, outside the editor, quits with exit code 1 if any check failed.
 * Start steps Run and its nested coroutines by hand, so an exception in any stage is recorded
 * instead of lost. Run waits for the app, snapshots settings and disables the app. It then runs,
 * in order, rule checks, player and spectator integration cases, the MOD card popup and GPU raster
 * comparisons. Private HopSlashApp state is reached by reflection, and Cleanup restores the saved
 * state at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace HopSlash
{
    // A deliberately isolated HIDDEN verification. It proves pooled note markers,
    // card-select, score rules and reconstructed multiplayer observation without touching live data.
    public sealed class HiddenModsVerification : MonoBehaviour
    {
        /// <summary>
        /// Instance-only binding sets: Private finds non-public members (used for GameUI.Mods), and
        /// Members adds public ones. With Members, Read, Set and Invoke resolve a HopSlashApp
        /// member whatever its visibility.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        const BindingFlags Members = Private | BindingFlags.Public;
        /// <summary>
        /// Every PASS/FAIL line so far. Check rewrites the whole report from this list after each
        /// entry, so a partial report remains if the process stops mid-run.
        /// </summary>
        readonly List<string> checks = new List<string>();
        HopSlashApp app;
        string report;
        /// <summary>
        /// JSON snapshot of the player's settings, taken in Run. It stays null when the app never
        /// became ready, and Cleanup then leaves settings, speed and difficulty untouched.
        /// </summary>
        string savedSettings;
        /// <summary>
        /// Sticky failure flag. Any failing Check sets it, nothing clears it, and Start turns it
        /// into the process exit code.
        /// </summary>
        bool failed;
        float savedPlayback;
        int savedDifficulty;
        /// <summary>
        /// Unity calls this after the first scene loads. The verifier object is created only when
        /// storage is isolated and the command line carries --verify-hidden-mods, so a normal
        /// launch gets no verifier; its Start coroutine does the work.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-hidden-mods")) return;
            VerificationRunner.Active = true;
            new GameObject("HIDDEN MOD verification").AddComponent<HiddenModsVerification>();
        }
        /// <summary>
        /// Appends a PASS or FAIL line and flushes the whole list to the report file each time. A
        /// single false result marks the run as failed.
        /// </summary>
        void Check(bool ok, string message) { failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + message); File.WriteAllLines(report, checks); }
        /// <summary>
        /// Flattens the innermost exception and its stack trace onto one report line by dropping
        /// carriage returns and joining lines with " | ".
        /// </summary>
        static string Detail(Exception error) { return error.GetBaseException().ToString().Replace("\r", "").Replace("\n", " | "); }
        /// <summary>
        /// Runs a synchronous group of checks and turns any exception into a FAIL line carrying the
        /// group name, so later groups still run.
        /// </summary>
        void Case(string name, Action body)
        {
            try { body(); }
            catch (Exception error) { Check(false, name + " / " + Detail(error)); }
        }
        /// <summary>
        /// Reflection getter on the app: a field with this name wins over a property. A missing
        /// member throws, which the surrounding Case reports as a failure.
        /// </summary>
        object Read(string name)
        {
            var field = typeof(HopSlashApp).GetField(name, Members);
            if (field != null) return field.GetValue(app);
            var property = typeof(HopSlashApp).GetProperty(name, Members);
            if (property != null) return property.GetValue(app);
            throw new MissingMemberException(typeof(HopSlashApp).FullName, name);
        }
        /// <summary>
        /// Reflection setter with the same field-first lookup. A property needs a setter of some
        /// visibility; without one it is treated as missing and throws.
        /// </summary>
        void Set(string name, object value)
        {
            var field = typeof(HopSlashApp).GetField(name, Members);
            if (field != null) { field.SetValue(app, value); return; }
            var property = typeof(HopSlashApp).GetProperty(name, Members);
            if (property != null && property.GetSetMethod(true) != null) { property.SetValue(app, value); return; }
            throw new MissingMemberException(typeof(HopSlashApp).FullName, name);
        }
        /// <summary>
        /// Same as Set; used for the app's property-style flags, though it also accepts a field
        /// with that name.
        /// </summary>
        void Property(string name, object value) { Set(name, value); }
        /// <summary>
        /// Calls a parameterless HopSlashApp method by name, including private ones such as Update
        /// and ClearNotes. An exception from the method arrives wrapped in
        /// TargetInvocationException, which Detail unwraps through GetBaseException.
        /// </summary>
        void Invoke(string name)
        {
            var method = typeof(HopSlashApp).GetMethod(name, Members);
            if (method == null) throw new MissingMethodException(typeof(HopSlashApp).FullName, name);
            method.Invoke(app, null);
        }
        /// <summary>
        /// Live notes list, read fresh on every access, so it reflects spawns and clears made by
        /// the last Update, TickSpectatorView or ClearNotes call.
        /// </summary>
        List<HopSlashApp.LiveNote> Active { get { return (List<HopSlashApp.LiveNote>)Read("active"); } }
        /// <summary>
        /// Writes the app's playback anchors: anchorTime to the requested song time and dspAnchor
        /// one hour past the current DSP clock, with resumed set. The Update or TickSpectatorView
        /// call that follows is then checked against note state at songTime.
        /// </summary>
        void Freeze(float songTime)
        {
            Set("anchorTime", songTime);
            Set("dspAnchor", AudioSettings.dspTime + 3600);
            Set("resumed", true);
        }
        /// <summary>
        /// Steps the coroutines by hand because C# forbids yield return inside a try block that has
        /// a catch. Each MoveNext runs in its own try, and the yielded value is handled outside it.
        /// A yielded IEnumerator is pushed and stepped first, like a nested coroutine. Any other
        /// value, such as null, WaitForSecondsRealtime or WaitForEndOfFrame, is handed to Unity.
        /// </summary>
        IEnumerator Start()
        {
            // The report sits in the isolated storage root, next to the screenshots written later.
            report = Path.Combine(GameStorage.Root, "hidden-mods-checks.txt");
            var fixtures = new Stack<IEnumerator>();
            fixtures.Push(Run());
            while (fixtures.Count > 0)
            {
                object current = null;
                bool advanced = false;
                Exception failure = null;
                try
                {
                    advanced = fixtures.Peek().MoveNext();
                    if (advanced) current = fixtures.Peek().Current;
                }
                catch (Exception error) { failure = error; }
                // The first exception from any nested stage ends the whole sequence; the remaining
                // stages are not resumed.
                if (failure != null) { Check(false, "guarded HIDDEN fixture / " + Detail(failure)); break; }
                if (!advanced)
                {
                    // A finished enumerator is popped and disposed under Case, and its parent
                    // resumes on the next pass of the loop.
                    IEnumerator completed = fixtures.Pop();
                    Case("completed fixture disposal", () => (completed as IDisposable)?.Dispose());
                }
                else if (current is IEnumerator nested) fixtures.Push(nested);
                else yield return current;
            }
            // Items are left here only after a failure break. Disposing each abandoned C#
            // iterator, innermost first, runs its pending finally blocks.
            while (fixtures.Count > 0)
            {
                try { (fixtures.Pop() as IDisposable)?.Dispose(); }
                catch (Exception error) { Check(false, "fixture disposal / " + Detail(error)); }
            }
            // Cleanup runs even after a failed stage, so the app, cameras and settings are put
            // back before the final verdict is written.
            Case("final fixture cleanup", Cleanup);
            Check(!failed, "isolated HIDDEN MOD verification complete");
            // A standalone player exits with status 1 on any failure and 0 otherwise; in the
            // editor the component is only removed.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }
        IEnumerator Run()
        {
            // Waits up to 120 real seconds, unaffected by timeScale, for the app to exist and
            // finish loading. It also waits for a selected song that has both an audio clip and an
            // analysis.
            float until = Time.realtimeSinceStartup + 120;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading ||
                    !HopSlashApp.Instance.Selected?.clip || HopSlashApp.Instance.Selected.analysis == null) &&
                   Time.realtimeSinceStartup < until) yield return null;
            app = HopSlashApp.Instance;
            // A timeout is a single FAIL and ends Run before any settings are touched, leaving
            // savedSettings null.
            if (!app || !app.Selected?.clip || app.Selected.analysis == null) { Check(false, "prepared native song ready"); yield break; }
            // Taken before any case changes Settings, PlaybackSpeed or Difficulty; Cleanup
            // restores from these three values.
            savedSettings = JsonUtility.ToJson(app.Settings);
            savedPlayback = app.PlaybackSpeed;
            savedDifficulty = app.Difficulty;
            // With the app disabled, Unity no longer calls its Update. From here on, every game
            // frame is driven explicitly through Invoke of Update or through TickSpectatorView,
            // with time set by Freeze.
            app.enabled = false;
            app.Music.Stop();
            app.MenuMusic.Stop();
            Case("rules and persistence", Rules);
            // The player cases run in a 1920x1080 window, after a short real-time wait for the
            // resize to take effect.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.3f);
            Case("player update, timing, seek, retry and collision", PlayerIntegration);
            Case("buffered remote spectator update", ObserverIntegration);
            // Clears the multiplayer flags, spectator view and notes left by ObserverIntegration,
            // including when that case threw partway through.
            Property("IsMultiplayerRun", false);
            Property("MultiplayerSpectating", false);
            Property("MultiplayerRunStarted", false);
            app.Stage.SpectatorView(null);
            Invoke("ClearNotes");
            yield return UiCards();
            // The UI canvas is hidden before the raster stage, so only the dedicated camera's note
            // render is on screen.
            app.UI.gameObject.SetActive(false);
            yield return Raster();
        }
        /// <summary>
        /// Restores the app to a usable library state. It checks the app, its Stage and its UI
        /// before use because it can run after a failure at any point. It clears multiplayer flags
        /// and notes and turns back on the stage camera that Raster disabled. It destroys the
        /// raster camera found by name and stops both music sources, then shows the library and
        /// re-enables the app.
        /// </summary>
        void Cleanup()
        {
            if (!app) return;
            Property("IsMultiplayerRun", false);
            Property("MultiplayerSpectating", false);
            Property("MultiplayerRunStarted", false);
            if (app.Stage)
            {
                app.Stage.SpectatorView(null);
                Invoke("ClearNotes");
                app.Stage.Camera.enabled = true;
            }
            foreach (Camera camera in FindObjectsByType<Camera>())
                if (camera.name == "HIDDEN isolated raster camera") Destroy(camera.gameObject);
            app.Music.Stop();
            app.MenuMusic.Stop();
            if (savedSettings != null)
            {
                // Settings are rebuilt from the JSON snapshot, discarding every change the cases
                // made, and PlaybackSpeed and Difficulty go back to their saved values.
                app.Settings = JsonUtility.FromJson<GameSettings>(savedSettings);
                app.PlaybackSpeed = savedPlayback;
                app.Difficulty = savedDifficulty;
            }
            if (app.UI)
            {
                app.UI.gameObject.SetActive(true);
                app.GoLibrary();
            }
            app.enabled = true;
        }
        /// <summary>
        /// Rule checks with no scene involvement: settings defaults and JSON round-trips, AUTO and
        /// HIDDEN toggling each other, exhaustive normalization and multiplier properties, 64-bit
        /// score bounds and the fade curve.
        /// </summary>
        void Rules()
        {
            Check(ModRules.All.Length == 8 && ModRules.Names.Last() == "HIDDEN" && ModRules.Icons.Last() == UiSymbol.Hidden, "eighth MOD has its own durable flag, card name and crossed-eye icon");
            var settings = new GameSettings { noFail = false };
            // A settings JSON with no hidden key must deserialize with hidden false, as must a
            // freshly constructed GameSettings.
            Check(!settings.hidden && !JsonUtility.FromJson<GameSettings>("{\"revision\":9}").hidden, "new and legacy settings keep HIDDEN disabled by default");
            ModRules.Toggle(settings, PlayMods.Hidden);
            Check(settings.hidden && ModRules.From(settings) == PlayMods.Hidden && ModRules.Multiplier(ModRules.From(settings)) == 2, "HIDDEN toggles independently and doubles the score multiplier");
            var roundTrip = JsonUtility.FromJson<GameSettings>(JsonUtility.ToJson(settings));
            roundTrip.Clamp();
            Check(roundTrip.hidden && ModRules.From(roundTrip) == PlayMods.Hidden, "HIDDEN survives settings JSON and clamp");
            ModRules.Toggle(settings, PlayMods.AutoPlay);
            settings.Clamp();
            // With AUTO on, the expected multiplier is 0 even with HIDDEN set, and both flags must
            // survive Clamp.
            Check(settings.autoPlay && settings.hidden && ModRules.From(settings) == (PlayMods.AutoPlay | PlayMods.Hidden) && ModRules.Multiplier(ModRules.From(settings)) == 0, "AUTO combines with HIDDEN while retaining zero score multiplier");
            var combinedRoundTrip = JsonUtility.FromJson<GameSettings>(JsonUtility.ToJson(settings));
            combinedRoundTrip.Clamp();
            Check(combinedRoundTrip.autoPlay && combinedRoundTrip.hidden && ModRules.From(combinedRoundTrip) == (PlayMods.AutoPlay | PlayMods.Hidden), "combined AUTO and HIDDEN survive settings JSON and clamp");
            // HIDDEN is toggled off and then on with AUTO active. The intermediate state is
            // captured so the off direction is also shown to leave AUTO alone.
            ModRules.Toggle(settings, PlayMods.Hidden);
            var autoPreserved = settings.autoPlay && !settings.hidden;
            ModRules.Toggle(settings, PlayMods.Hidden);
            Check(autoPreserved && settings.autoPlay && settings.hidden, "toggling HIDDEN in either direction preserves active AUTO");
            ModRules.Toggle(settings, PlayMods.AutoPlay);
            Check(!settings.autoPlay && settings.hidden && ModRules.From(settings) == PlayMods.Hidden, "turning AUTO off preserves the selected HIDDEN modifier");
            var room = new RoomMap { mods = PlayMods.Nightcore | PlayMods.Mirror | PlayMods.Hidden };
            // A RoomMap round-trip and Normalize must both keep the HIDDEN bit next to Nightcore
            // and Mirror.
            Check(JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(room)).mods == room.mods && ModRules.Normalize(room.mods) == room.mods, "queue snapshot JSON and network normalization preserve the new bit");
            bool decidedMatrix = true;
            bool hiddenDoubles = true;
            bool autoUnscored = true;
            // Sweeps all 1024 values of the first ten flag bits. Each normalized value must have
            // no bits outside the eight known MODs, and must not hold both Nightcore and HalfTime,
            // or both NoFail and Hardcore. Without AUTO, adding HIDDEN must exactly double the
            // multiplier of the same set without it; with AUTO, the multiplier must be 0.
            for (int value = 0; value < 1 << 10; value++)
            {
                PlayMods flags = ModRules.Normalize((PlayMods)value);
                decidedMatrix &= (flags & ~(PlayMods.NoFail | PlayMods.FreeCut | PlayMods.Nightcore | PlayMods.HalfTime | PlayMods.Hardcore | PlayMods.Mirror | PlayMods.AutoPlay | PlayMods.Hidden)) == 0 &&
                                 (!ModRules.Has(flags, PlayMods.Nightcore) || !ModRules.Has(flags, PlayMods.HalfTime)) &&
                                 (!ModRules.Has(flags, PlayMods.NoFail) || !ModRules.Has(flags, PlayMods.Hardcore));
                if (!ModRules.Has(flags, PlayMods.AutoPlay))
                    hiddenDoubles &= Mathf.Abs(ModRules.Multiplier(flags | PlayMods.Hidden) - ModRules.Multiplier(flags & ~PlayMods.Hidden) * 2) < 0.00001f;
                else autoUnscored &= ModRules.Multiplier(flags) == 0;
            }
            // With every bit set, the expected result keeps Nightcore over HalfTime and NoFail
            // over Hardcore, and drops all unknown bits.
            Check(decidedMatrix && ModRules.Normalize((PlayMods)(-1)) ==
                (PlayMods.NoFail | PlayMods.FreeCut | PlayMods.Nightcore | PlayMods.Mirror | PlayMods.AutoPlay | PlayMods.Hidden), "all valid/unknown flag combinations preserve AUTO combinations, retain normal mutual exclusions and discard unknown network bits");
            Check(hiddenDoubles, "HIDDEN composes as exactly twice every supported competing MOD combination");
            Check(autoUnscored, "every supported AUTO combination keeps a zero score multiplier");
            // Reference total for 30000 perfect hits at difficulty 7 under a 2.76 multiplier,
            // computed in long arithmetic. Each hit adds 500 plus a truncated bonus of 500 ×
            // max(0, combo−2) × 8 × 276 / 2500, where 8 is difficulty 7 plus one. At combo 10 the
            // bonus is 500×8×8×276/2500 = 3532.8, truncated to 3532, so that hit is worth 4032.
            long legitimateMaximum = 0;
            for (int combo = 1; combo <= 30000; combo++) legitimateMaximum += 500L + 500L * Math.Max(0, combo - 2) * 8L * 276L / 2500L;
            // Nightcore, Hardcore and HIDDEN together must yield that 2.76 multiplier.
            // RunScoring's total must equal the reference sum and the literal, and must stay
            // within MatchRules.MaximumScore.
            var maximum = new RunScoring(30000, 7, ModRules.Multiplier(PlayMods.Nightcore | PlayMods.Hardcore | PlayMods.Hidden));
            for (int combo = 1; combo <= 30000; combo++) maximum.Hit(100, combo);
            Check(maximum.Score == legitimateMaximum && maximum.Score == 198715116442L && MatchRules.MaximumScore >= legitimateMaximum,
                "2.76 combined multiplier is not clamped at the previous 1.38 ceiling and remains exact in 64-bit scores");
            // A score exactly at the legitimate maximum must validate, and MaximumScore + 1 must
            // be rejected.
            Check(MatchRules.ValidScore(new MatchPlayerScore { memberId = "hidden-fixture", score = legitimateMaximum, combo = 30000, maxCombo = 30000, accuracy = 100, sequence = 1 }) &&
                  !MatchRules.ValidScore(new MatchPlayerScore { memberId = "hidden-fixture", score = MatchRules.MaximumScore + 1, accuracy = 100, sequence = 1 }),
                "multiplayer accepts the legitimate HIDDEN maximum and rejects an excessive score");
            // A float.MaxValue multiplier must score exactly like the 2.76 reference over 500
            // hits, so RunScoring caps it at the supported maximum. The int arithmetic of the
            // reference peaks at 498×500×8×276 = 549,792,000, which is inside the int range.
            var unboundedNetworkValue = new RunScoring(500, 7, float.MaxValue);
            for (int combo = 1; combo <= 500; combo++) unboundedNetworkValue.Hit(100, combo);
            long boundedMaximum = 0;
            for (int combo = 1; combo <= 500; combo++) boundedMaximum += 500 + Math.Max(0, combo - 2) * 500 * 8 * 276 / 2500;
            Check(unboundedNetworkValue.Score == boundedMaximum, "arbitrary finite multiplier remains bounded to the actual supported HIDDEN maximum");
            // The first argument is the chart seconds remaining before the note. Markers must be
            // fully shown from 60% of approach remaining and gone at 50% or less. In between they
            // follow smoothstep 3t²−2t³ with t = (remaining/approach − 0.5) / 0.1. So 57.5% gives
            // t = 0.75 and 0.84375, 52.5% gives t = 0.25 and 0.15625, and 55% gives 0.5.
            foreach (float approach in new[] { .5f, 1.2f, 2.4f, 4.2f })
            {
                Check(StageRenderer.HiddenDirectionOpacity(approach * .61f, approach) == 1 &&
                      Mathf.Abs(StageRenderer.HiddenDirectionOpacity(approach * .55f, approach) - .5f) < .0001f &&
                      StageRenderer.HiddenDirectionOpacity(approach * .49f, approach) == 0,
                    "40–50 percent smooth fade is measured against approach " + approach + " chart seconds");
                Check(Mathf.Abs(StageRenderer.HiddenDirectionOpacity(approach * .6f, approach) - 1) < .0001f &&
                      Mathf.Abs(StageRenderer.HiddenDirectionOpacity(approach * .5f, approach)) < .0001f &&
                      Mathf.Abs(StageRenderer.HiddenDirectionOpacity(approach * .575f, approach) - .84375f) < .0001f &&
                      Mathf.Abs(StageRenderer.HiddenDirectionOpacity(approach * .525f, approach) - .15625f) < .0001f,
                    "fade duration spans exactly ten percent of approach with full visibility through 40 percent and no marker from 50 percent / approach=" + approach);
            }
        }

        /// <summary>
        /// Drives the real player path. For three speeds it freezes time at chosen fractions of the
        /// approach and calls the app's Update. It then checks pooling across seeks, a hit on an
        /// invisible marker, and a fresh retry.
        /// </summary>
        void PlayerIntegration()
        {
            // A fresh GameSettings with HIDDEN on and a 2.4 s approach replaces the player's
            // settings, which Run already saved.
            app.Settings = new GameSettings { noFail = false, hidden = true, master = 0, fullscreen = false, fps = 60, approach = 2.4f,
                noteOutline = true, noteOutlineRainbow = true };
            app.ApplySettings(false);
            app.Difficulty = app.Selected.FirstDifficulty;
            SlashNote note = new SlashNote { time = 20f, x = 1.725f, y = 2.05f, direction = 0 };
            foreach (float rate in new[] { .8f, 1, 1.25f })
            {
                // A rate below 1 selects HalfTime and one above 1 selects Nightcore. offsetMs 73
                // makes each Freeze time carry an offset term scaled by EffectiveSpeed.
                app.Settings.nightcore = rate > 1; app.Settings.halfTime = rate < 1; app.Settings.offsetMs = 73;
                app.PlaybackSpeed = 1; app.StartRun(); app.IsPractice = true;
                // A one-note chart at 20 s. Clearing notes and resetting nextNote to 0 lets the
                // next Update spawn that note.
                app.Chart = new List<SlashNote> { note }; Invoke("ClearNotes"); Set("nextNote", 0);
                foreach (float visible in new[] { .39f, .45f, .51f })
                {
                    // Time is set so approach × (1 − visible) seconds remain. Progress .39, .45
                    // and .51 leave 61%, 55% and 49% of the approach, and the expected opacities
                    // are 1, 0.5 and 0. The term 0.073 × EffectiveSpeed is added to the song time,
                    // so the expected values hold only once the judged time has that offset
                    // removed.
                    Freeze(note.time - app.Settings.approach * (1 - visible) + app.Settings.offsetMs * .001f * app.EffectiveSpeed);
                    Invoke("Update");
                    float opacity = Active.Single().view.GetComponent<NoteDirectionVisibility>().Opacity;
                    float expected = visible < .4f ? 1 : visible > .5f ? 0 : .5f;
                    Check(Mathf.Abs(opacity - expected) < .001f, "production player update respects judged chart time, offset and " + rate + " speed / progress=" + visible + ", opacity=" + opacity);
                }
                // After ClearNotes, the same GameObject must come back from the pool for a seek
                // forward into the hidden range and for one back to fully visible.
                GameObject pooled = Active.Single().view;
                Invoke("ClearNotes"); Set("nextNote", 0);
                Freeze(note.time - app.Settings.approach * .49f + app.Settings.offsetMs * .001f * app.EffectiveSpeed);
                Invoke("Update");
                Check(Active.Count == 1 && Active[0].view == pooled && Active[0].view.GetComponent<NoteDirectionVisibility>().Opacity == 0,
                    "a practice seek inside the hidden portion spawns a correctly hidden pooled note at speed " + rate);
                Invoke("ClearNotes"); Set("nextNote", 0);
                Freeze(note.time - app.Settings.approach * .61f + app.Settings.offsetMs * .001f * app.EffectiveSpeed);
                Invoke("Update");
                Check(Active.Single().view == pooled && Active[0].view.GetComponent<NoteDirectionVisibility>().Opacity == 1,
                    "rewinding or retrying restores pooled direction visibility at speed " + rate);
            }
            app.Settings.nightcore = app.Settings.halfTime = false; app.Settings.offsetMs = 0;
            // nextNote is set past the last chart note and the live list is cleared before a note
            // is added by hand.
            app.StartRun(); app.IsPractice = true; Invoke("ClearNotes"); Set("nextNote", app.Chart.Count);
            // Nine earlier perfect hits are seeded, with matching counters, score and full health,
            // so the swing below becomes combo 10.
            var scoring = new RunScoring(500, app.Difficulty, app.RunMultiplier);
            for (int combo = 1; combo <= 9; combo++) scoring.Hit(100, combo);
            Set("runScoring", scoring);
            Set("sumPoints", 900f);
            app.Hits = app.Perfects = app.Combo = app.MaxCombo = app.Judged = 9;
            app.Good = app.Misses = app.BadDirections = 0; app.Score = scoring.Score;
            app.Health = 1;
            // The note is placed and updated with 0 s remaining, which the fade checks put in the
            // hidden range, so its marker is invisible when struck.
            GameObject view = app.Stage.SpawnNote(note, false);
            view.transform.position = app.Stage.NotePosition(note, 0);
            app.Stage.UpdateDirectionVisibility(view, 0, app.Settings.approach, app.RunMods);
            Active.Add(new HopSlashApp.LiveNote { data = note, view = view });
            Vector3 centre = view.transform.position;
            // Maps a note-local offset to world space using the note's rotation, the stage layout
            // scale and the note size.
            Vector3 Project(Vector2 point) { return centre + view.transform.rotation * (Vector3)point * app.Stage.LayoutScale * app.Settings.noteSize; }
            // The four blade endpoints sit either side of the note centre horizontally (±0.045),
            // with a tiny vertical spread. They are written through StageRenderer's public
            // properties so that ProcessSwing sees a stroke across the note.
            foreach (var sample in new (string Name, Vector2 Point)[] { ("PreviousBladeStart", new Vector2(-.045f, -.003f)), ("PreviousBladeEnd", new Vector2(-.045f, .003f)), ("BladeStart", new Vector2(.045f, -.003f)), ("BladeEnd", new Vector2(.045f, .003f)) })
                typeof(StageRenderer).GetProperty(sample.Name).SetValue(app.Stage, Project(sample.Point));
            long before = app.Score;
            int hit = app.ProcessSwing(new Vector2(200, 300), new Vector2(300, 300), 20, 20);
            // Tenth hit under a doubled multiplier: 500 plus 500 × (10−2) × (Difficulty+1) × 2 /
            // 25. At difficulty 3, for example, that is 500 + 4000×4×2/25 = 500 + 1280, a gain of
            // 1780.
            long expectedGain = 500 + 4000 * (app.Difficulty + 1) * 2 / 25;
            Check(hit == 1 && app.Combo == 10 && app.Perfects == 10 && app.Score - before == expectedGain, "an actually invisible direction marker preserves collision judgement and earns the doubled tenth-hit combo bonus / gain=" + (app.Score - before));
            app.StartRun(); app.IsPractice = true; Invoke("ClearNotes"); Set("nextNote", 0);
            // A new StartRun must bind HIDDEN into RunMods again. With the offset now 0, 55% of
            // the approach remaining should give opacity 0.5.
            app.Chart = new List<SlashNote> { note }; Freeze(note.time - app.Settings.approach * .55f); Invoke("Update");
            Check(ModRules.Has(app.RunMods, PlayMods.Hidden) && Mathf.Abs(Active.Single().view.GetComponent<NoteDirectionVisibility>().Opacity - .5f) < .001f,
                "starting a fresh retry binds HIDDEN and its initial visible-to-hidden timing again");
            app.Music.Stop();
        }

        /// <summary>
        /// Puts the app into multiplayer spectating with a single buffered remote frame. It checks
        /// that rendered markers follow the observed player's approach and judged offset, not local
        /// settings.
        /// </summary>
        void ObserverIntegration()
        {
            Invoke("ClearNotes"); Property("IsMultiplayerRun", true); Property("MultiplayerSpectating", true);
            Property("MultiplayerRunStarted", true); Property("RunMods", PlayMods.Hidden); Property("SoloSpectatorPreview", false);
            // Resync state, the last event and pending judgements are reset, so the fixture frame
            // is the only spectator input.
            Set("spectatorForwardResync", null); Set("spectatorLastEvent", 0L);
            ((List<SpectatorJudgement>)Read("spectatorPendingJudgements")).Clear();
            SlashNote note = new SlashNote { time = 20f, x = 1.725f, y = 2.05f, direction = 0 };
            app.Chart = new List<SlashNote> { note }; Set("nextNote", 0);
            // One resolved flag for the single chart note, starting false.
            Set("spectatorResolved", new bool[1]); Set("spectatorInitialized", true);
            SpectatorTimeline timeline = (SpectatorTimeline)Read("spectatorTimeline"); timeline.Clear();
            // songTime − judgedTime is 0.13 s, and the 4.2 s approach differs from the local 2.4
            // s, so using the local value would give a different opacity.
            var frame = new SpectatorFrame { memberId = "hidden-observer-fixture", songTime = 18, judgedTime = 17.87f,
                approach = 4.2f, hitDistance = 3.8f, noteSize = 1, fov = 75, aspect = 16f / 9,
                judgements = Array.Empty<SpectatorJudgement>() };
            timeline.Add(frame); Set("spectatorFrame", frame); Set("spectatorReceivedAt", Time.realtimeSinceStartupAsDouble);
            Check(Mathf.Abs(app.Settings.approach - frame.approach) > 1, "observer timing fixture has a different approach from local preferences");
            foreach (float visible in new[] { .39f, .45f, .51f })
            {
                // Same progress fractions as the player case, but measured against the frame's 4.2
                // s approach and shifted by the 0.13 s judged offset.
                Freeze(note.time - frame.approach * (1 - visible) + (frame.songTime - frame.judgedTime));
                bool drew = app.TickSpectatorView();
                float opacity = Active.Single().view.GetComponent<NoteDirectionVisibility>().Opacity;
                Check(drew && Mathf.Abs(opacity - (visible < .4f ? 1 : visible > .5f ? 0 : .5f)) < .001f, "actual buffered observer render uses the observed player's approach and judged offset / progress=" + visible + ", opacity=" + opacity);
            }
            Invoke("ClearNotes"); Set("nextNote", 0);
            // Late join: with notes cleared, a seek straight to 49% remaining must spawn the note
            // already at opacity 0.
            Freeze(note.time - frame.approach * .49f + (frame.songTime - frame.judgedTime));
            app.TickSpectatorView();
            Check(Active.Single().view.GetComponent<NoteDirectionVisibility>().Opacity == 0, "joining a remote view late never flashes an already hidden direction marker");
            app.Music.Stop();
        }

        /// <summary>
        /// Opens the real MOD popup at two resolutions with a five-MOD preset and clicks cards. It
        /// checks layout, settings, card highlight state and disk persistence, and saves a
        /// screenshot of each popup.
        /// </summary>
        IEnumerator UiCards()
        {
            app.ScreenState = GameScreen.Library;
            foreach (var size in new[] { new Vector2Int(1920, 1080), new Vector2Int(1280, 720) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(.3f);
                // Preset: NoFail, FreeCut (the freeDirection setting), Nightcore, Mirror and
                // HIDDEN on; AUTO, HalfTime and Hardcore off.
                app.Settings.noFail = app.Settings.freeDirection = app.Settings.nightcore = app.Settings.mirror = app.Settings.hidden = true;
                app.Settings.autoPlay = app.Settings.halfTime = app.Settings.hardcore = false; app.ApplySettings(false);
                // Mods is private on GameUI, so it is called by reflection. ForceUpdateCanvases
                // plus one frame lets layout place the cards before their corners are measured.
                app.UI.Library(); typeof(GameUI).GetMethod("Mods", Private).Invoke(app.UI, null); Canvas.ForceUpdateCanvases(); yield return null;
                var buttons = app.UI.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Mod ")).ToArray();
                var hidden = buttons.FirstOrDefault(b => b.name == "Mod HIDDEN");
                var closeLabel = app.UI.GetComponentsInChildren<Text>().FirstOrDefault(t => t.text == "DONE");
                // Requires exactly eight cards whose names start with "Mod ", one of them the
                // HIDDEN card, plus a DONE label.
                bool ok = buttons.Length == 8 && hidden && closeLabel;
                var corners = new Vector3[4];
                if (hidden)
                {
                    hidden.GetComponent<RectTransform>().GetWorldCorners(corners);
                    // All four world corners of the HIDDEN card must lie within the screen's width
                    // and height.
                    ok &= corners.All(corner => corner.x >= 0 && corner.x <= Screen.width && corner.y >= 0 && corner.y <= Screen.height);
                }
                Check(ok, "all eight MOD cards including HIDDEN fit the existing two-column popup / " + size.x + "x" + size.y);
                if (hidden)
                {
                    // The first click must clear HIDDEN from the settings. The second puts it
                    // back, so the preset is intact for the next checks.
                    hidden.onClick.Invoke();
                    Check(!app.Settings.hidden && !ModRules.Has(ModRules.From(app.Settings), PlayMods.Hidden), "actual HIDDEN card updates durable settings at " + size.x + "x" + size.y);
                    hidden.onClick.Invoke();
                }
                var autoCard = buttons.FirstOrDefault(b => b.name == "Mod AUTO PLAY");
                var freeCutCard = buttons.FirstOrDefault(b => b.name == "Mod FREE CUT");
                PlayMods combinedExpected = PlayMods.NoFail | PlayMods.FreeCut | PlayMods.Nightcore | PlayMods.Mirror | PlayMods.Hidden;
                // Matches also requires each card's highlight to agree with the expected flags.
                Check(ModRules.From(app.Settings) == combinedExpected && Matches(combinedExpected, buttons), "actual MOD popup starts with the complete selected preset / " + size.x + "x" + size.y);
                if (autoCard && freeCutCard)
                {
                    autoCard.onClick.Invoke();
                    Check(ModRules.From(app.Settings) == (combinedExpected | PlayMods.AutoPlay) && Matches(combinedExpected | PlayMods.AutoPlay, buttons) &&
                          ModRules.Multiplier(ModRules.From(app.Settings)) == 0, "clicking AUTO retains every existing selected card and zero score multiplier / " + size.x + "x" + size.y);
                    // Saves to isolated storage and reloads from it, checking that the preset with
                    // AUTO survives the disk round-trip.
                    app.Settings.Save();
                    GameSettings reloadedCombined = GameSettings.Load();
                    Check(ModRules.From(reloadedCombined) == (combinedExpected | PlayMods.AutoPlay), "actual combined AUTO preset survives isolated settings disk save and reload / " + size.x + "x" + size.y);
                    freeCutCard.onClick.Invoke();
                    Check(ModRules.From(app.Settings) == (combinedExpected & ~PlayMods.FreeCut | PlayMods.AutoPlay) && Matches(combinedExpected & ~PlayMods.FreeCut | PlayMods.AutoPlay, buttons), "clicking another selected MOD off preserves AUTO and the remaining card selection / " + size.x + "x" + size.y);
                    freeCutCard.onClick.Invoke();
                    Check(ModRules.From(app.Settings) == (combinedExpected | PlayMods.AutoPlay) && Matches(combinedExpected | PlayMods.AutoPlay, buttons), "clicking another MOD on preserves AUTO and restores its selected card / " + size.x + "x" + size.y);
                    autoCard.onClick.Invoke();
                    Check(ModRules.From(app.Settings) == combinedExpected && Matches(combinedExpected, buttons), "clicking AUTO off preserves every other selected MOD / " + size.x + "x" + size.y);
                    app.Settings.Save();
                    GameSettings reloaded = GameSettings.Load();
                    Check(ModRules.From(reloaded) == combinedExpected, "turning AUTO off keeps the full competing preset across isolated disk save and reload / " + size.x + "x" + size.y);
                }
                else
                    Check(false, "AUTO and FREE CUT cards are available for actual click regression / " + size.x + "x" + size.y);
                // Waits for rendering of the frame to finish before capturing the screen.
                yield return new WaitForEndOfFrame();
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(GameStorage.Root, "hidden-mods-ui-" + size.x + "x" + size.y + ".png"), shot.EncodeToPNG());
                Destroy(shot);
                app.UI.ClosePopup();
            }
        }
        /// <summary>
        /// True when each of the eight known MODs has a card whose ButtonPressMotion.selected
        /// equals that flag's presence in expected. A missing card makes it false.
        /// </summary>
        static bool Matches(PlayMods expected, Button[] buttons)
        {
            for (int index = 0; index < ModRules.All.Length; index++)
            {
                Button card = buttons.FirstOrDefault(button => button.name == "Mod " + ModRules.Names[index]);
                if (!card || card.GetComponent<ButtonPressMotion>().selected != ModRules.Has(expected, ModRules.All[index])) return false;
            }
            return true;
        }
        /// <summary>
        /// Moves the object and all its descendants, inactive ones included, to layer 30, the only
        /// layer the raster camera draws.
        /// </summary>
        static void Layer(GameObject obj) { foreach (var child in obj.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 30; }
        /// <summary>
        /// Counts pixels whose largest RGB channel difference exceeds threshold, ignoring alpha.
        /// Both captures come from the same resolution, so their arrays line up index by index.
        /// </summary>
        static int Difference(Texture2D a, Texture2D b, int threshold = 4)
        {
            var left = a.GetPixels32(); var right = b.GetPixels32(); int changed = 0;
            for (int index = 0; index < left.Length; index++)
                if (Math.Max(Math.Abs(left[index].r - right[index].r), Math.Max(Math.Abs(left[index].g - right[index].g), Math.Abs(left[index].b - right[index].b))) > threshold) changed++;
            return changed;
        }
        /// <summary>
        /// Renders a lone note with a dedicated camera and compares real screen captures, for white
        /// and rainbow outlines, each with arrow and dot notes. It checks the fade states, and that
        /// a hidden marker matches the note with Direction removed. It checks restoration and
        /// unchanged shared materials, and the marker material's queue and passes. It then checks
        /// likeness to an opaque reference marker, blending over the note face, and pool reuse.
        /// </summary>
        IEnumerator Raster()
        {
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.3f);
            // The stage camera is off. The new camera sees only layer 30, with HDR, no
            // post-processing and a near-black background, so the captures contain just the test
            // note.
            app.Stage.Camera.enabled = false;
            var cameraObject = new GameObject("HIDDEN isolated raster camera", typeof(Camera));
            var camera = cameraObject.GetComponent<Camera>();
            camera.transform.position = new Vector3(0, 0, -6); camera.transform.rotation = Quaternion.identity;
            camera.fieldOfView = 60; camera.nearClipPlane = .1f; camera.farClipPlane = 50; camera.allowHDR = true;
            camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.005f, .008f, .014f);
            camera.cullingMask = 1 << 30; camera.GetUniversalAdditionalCameraData().renderPostProcessing = false;
            app.Settings.quality = 0; app.Settings.noteOutline = true; RenderSettings.fog = false;
            // Scene lights and fog are switched off, so the frames depend only on the note's own
            // materials.
            foreach (var light in FindObjectsByType<Light>()) light.enabled = false;
            // Reference material: the ReadableGlow shader with white × 1.8. It is later swapped
            // onto arrow and dot to compare the full-opacity fade material with a plain marker.
            var originalWhite = new Material(Resources.Load<Shader>("ReadableGlow")); originalWhite.SetColor("_BaseColor", Color.white * 1.8f);
            foreach (bool rainbow in new[] { false, true })
            foreach (bool any in new[] { false, true })
            {
                // The stage camera is disabled again after ApplySettings, so only the raster
                // camera renders.
                app.Settings.noteOutlineRainbow = rainbow; app.Stage.ApplySettings(app.Settings); app.Stage.Camera.enabled = false;
                string mode = (rainbow ? "rainbow" : "white") + (any ? "-dot" : "-arrow");
                // any selects the dot variant (mode suffix -dot) instead of the arrow.
                var note = app.Stage.SpawnNote(new SlashNote { time = 20, direction = 0 }, any);
                note.transform.position = Vector3.zero; note.transform.localScale = Vector3.one * 1.6f; Layer(note);
                var marks = note.GetComponent<NoteDirectionVisibility>();
                var direction = note.transform.Find("Direction"); var core = note.transform.Find("Crystal");
                var bodyRenderers = core.GetComponentsInChildren<Renderer>(true);
                // Shared materials are recorded here to show later that fading leaves the same
                // material objects in place.
                var beforeMaterials = note.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).ToArray();
                // Captures at 61%, 55% and 49% of a 2.4 s approach remaining: full, half and
                // hidden marker. Each state waits one frame, then for end of frame, before
                // capturing.
                app.Stage.UpdateDirectionVisibility(note, 2.4f * .61f, 2.4f, PlayMods.Hidden); yield return null; yield return new WaitForEndOfFrame();
                var full = ScreenCapture.CaptureScreenshotAsTexture();
                app.Stage.UpdateDirectionVisibility(note, 2.4f * .55f, 2.4f, PlayMods.Hidden); yield return null; yield return new WaitForEndOfFrame();
                var half = ScreenCapture.CaptureScreenshotAsTexture();
                app.Stage.UpdateDirectionVisibility(note, 2.4f * .49f, 2.4f, PlayMods.Hidden); yield return null; yield return new WaitForEndOfFrame();
                var hidden = ScreenCapture.CaptureScreenshotAsTexture();
                // In the hidden state the opacity is 0, every renderer under Direction is
                // disabled, and the Crystal body renderer stays enabled.
                Check(marks.Opacity == 0 && direction.GetComponentsInChildren<Renderer>(true).All(renderer => !renderer.enabled) && core.GetComponent<Renderer>().enabled,
                    "HIDDEN removes arrow/dot and its halo while preserving the note body / " + mode);
                // Full and hidden frames must differ in more than 50 pixels. The half frame must
                // differ from each of them in more than 20, which shows an intermediate state.
                Check(Difference(full, hidden) > 50 && Difference(full, half) > 20 && Difference(half, hidden) > 20,
                    "real GPU pixels show a smooth intermediate fade before the fully hidden marker / " + mode);
                // Deactivating Direction gives the bare body. The hidden frame must match it with
                // zero pixels over the threshold, and at least three body renderers must stay
                // enabled.
                direction.gameObject.SetActive(false); yield return null; yield return new WaitForEndOfFrame();
                var bare = ScreenCapture.CaptureScreenshotAsTexture();
                Check(Difference(hidden, bare) == 0 && bodyRenderers.Count(renderer => renderer.enabled) >= 3, "hidden frame exactly matches the independently unmarked body plus neon outline / " + mode);
                // Turning Direction back on and updating with no MODs at 61% must reproduce the
                // full frame exactly. Every renderer must also still hold the same shared material
                // as before.
                direction.gameObject.SetActive(true); app.Stage.UpdateDirectionVisibility(note, 2.4f * .61f, 2.4f, PlayMods.None); yield return null; yield return new WaitForEndOfFrame();
                var restored = ScreenCapture.CaptureScreenshotAsTexture();
                Check(Difference(full, restored) == 0 && beforeMaterials.SequenceEqual(note.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial)),
                    "ordinary visibility fully restores without cloning or modifying shared materials / " + mode);
                var arrow = direction.Find("Arrow").GetComponent<Renderer>(); var dot = direction.Find("Dot").GetComponent<Renderer>();
                var halo = direction.Find("Mark glow").GetComponent<Renderer>();
                var markerMaterial = arrow.sharedMaterial;
                // The marker material must sit above queue 3000, Unity's Transparent queue, and
                // have neither a DepthOnly nor a DepthNormals pass.
                Check(markerMaterial.renderQueue > 3000 && markerMaterial.FindPass("DepthOnly") < 0 && markerMaterial.FindPass("DepthNormals") < 0,
                    "direction fade material blends after body/clouds and never punches out the body's prepass depth / " + mode);
                // Arrow and dot briefly use the opaque reference; fewer than 30 pixels may differ
                // from the full capture by more than 8.
                arrow.sharedMaterial = dot.sharedMaterial = originalWhite; yield return null; yield return new WaitForEndOfFrame();
                var opaque = ScreenCapture.CaptureScreenshotAsTexture();
                int differingPixels = Difference(full, opaque, 8);
                Check(differingPixels < 30, "full-visible direction preserves the original opaque white marker's native appearance / " + mode + ", changed pixels=" + differingPixels);
                arrow.sharedMaterial = dot.sharedMaterial = markerMaterial; Destroy(opaque);
                // Blend probe: the shared marker material is tinted black and the halo disabled.
                // The halo is disabled again after each visibility update, so it stays out of
                // these frames. Remaining time equal to the approach gives full opacity; 55% then
                // gives half.
                markerMaterial.SetColor("_BaseColor", Color.black); halo.enabled = false;
                app.Stage.UpdateDirectionVisibility(note, 2.4f, 2.4f, PlayMods.Hidden); halo.enabled = false; yield return null; yield return new WaitForEndOfFrame();
                var black = ScreenCapture.CaptureScreenshotAsTexture();
                app.Stage.UpdateDirectionVisibility(note, 2.4f * .55f, 2.4f, PlayMods.Hidden); halo.enabled = false; yield return null; yield return new WaitForEndOfFrame();
                var half2 = ScreenCapture.CaptureScreenshotAsTexture();
                var barePixels = bare.GetPixels32(); var blackPixels = black.GetPixels32(); var halfPixels = half2.GetPixels32();
                int marked = 0; long blackMark = 0, halfMark = 0;
                // Probe pixels have blue above 35 in the bare frame, and the opaque black marker
                // darkens them to under 10% of that blue.
                for (int i = 0; i < barePixels.Length; i++)
                    if (barePixels[i].b > 35 && blackPixels[i].b < barePixels[i].b * .1f) { marked++; blackMark += barePixels[i].b; halfMark += halfPixels[i].b; }
                // Blue kept under the half-faded black marker, as a share of the bare body's blue.
                // Between 0.35 and 0.9 shows the marker is mixed with the note face behind it;
                // bare blue 200 and half-frame blue 110 give 0.55.
                float retainedBlue = (float)halfMark / Math.Max(1, blackMark);
                Check(marked > 20 && retainedBlue > .35f && retainedBlue < .9f, "50% fading geometry blends over the real note face instead of an undrawn background / " + mode + ", probe pixels=" + marked + ", retained blue=" + retainedBlue.ToString("F3"));
                // The black tint was set on the shared material, so it is reset to white × 1.8,
                // and visibility goes back to normal before the next mode.
                markerMaterial.SetColor("_BaseColor", Color.white * 1.8f); app.Stage.UpdateDirectionVisibility(note, 2.4f, 2.4f, PlayMods.None);
                Destroy(black); Destroy(half2);
                // Only the visible, fade and hidden frames are saved as PNGs in the storage root;
                // all captures are then destroyed.
                File.WriteAllBytes(Path.Combine(GameStorage.Root, "hidden-" + mode + "-visible-1920x1080.png"), full.EncodeToPNG());
                File.WriteAllBytes(Path.Combine(GameStorage.Root, "hidden-" + mode + "-fade-1920x1080.png"), half.EncodeToPNG());
                File.WriteAllBytes(Path.Combine(GameStorage.Root, "hidden-" + mode + "-hidden-1920x1080.png"), hidden.EncodeToPNG());
                Destroy(full); Destroy(half); Destroy(hidden); Destroy(bare); Destroy(restored);
                // Despawn then SpawnNote must return the same pooled object, with opacity 1 and
                // every Direction renderer enabled, even after the black-tint probe.
                app.Stage.Despawn(note);
                var reused = app.Stage.SpawnNote(new SlashNote { direction = 0 }, any);
                Check(reused == note && reused.GetComponent<NoteDirectionVisibility>().Opacity == 1 && reused.transform.Find("Direction").GetComponentsInChildren<Renderer>(true).All(renderer => renderer.enabled),
                    "pool reuse resets all marker renderers and per-renderer fade properties / " + mode);
                app.Stage.Despawn(reused);
            }
            // Cleanup also destroys any camera with this name, which covers a Raster run that
            // stopped before this line.
            Destroy(originalWhite); Destroy(cameraObject);
        }
    }
}
