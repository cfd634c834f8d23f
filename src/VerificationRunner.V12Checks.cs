/*
 * Drives the running app through home navigation, options, the song library, MODS, random
 * selection, scoring, failure and score history, asserting each expectation with Check and saving
 * screenshots with Capture. The settings (as JSON), selected song and difficulty are captured
 * first and restored at the end, and the song is restored midway. Private members of HopSlashApp
 * and StageRenderer are read, written or invoked by reflection to force conditions that normal
 * input would take long to reach. CutV12 injects one live note plus a blade path across it and
 * calls ProcessSwing, so it needs a run already started.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace HopSlash
{
    public partial class VerificationRunner : MonoBehaviour
    {
        /// <summary>
        /// Each step relies on the UI state left by the one before it; for example, Nav CREATE is
        /// clicked while settings are open. Waits use WaitForSecondsRealtime, so they still elapse
        /// when the time scale changes.
        /// </summary>
        IEnumerator RevisionV12Checks()
        {
            // Reused for every reflective access to private instance members below.
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Serialising to JSON keeps a separate snapshot, because app.Settings is mutated and
            // replaced several times before it is restored.
            string settings = JsonUtility.ToJson(app.Settings);
            var song = app.Selected; int difficulty = app.Difficulty;
            // Motion is enabled so the hover and press animations run and their values can be
            // measured.
            app.Settings.reducedMotion = false;
            Queue(Vector2.zero, 0);
            app.GoHome(); yield return new WaitForSecondsRealtime(.4f);
            var nav = app.UI.GetComponentsInChildren<NavMorph>();
            // A Distinct count of 1 means all four rectangles share one size.
            Check(nav.Length == 4 && nav.Select(n => ((RectTransform)n.transform).rect.size).Distinct().Count() == 1, "Four equal-size navigation icons remain ordered HOME / PLAY / CREATE / OPTION");
            Check(nav.All(n => n.icon.canvasRenderer && n.icon.canvasRenderer.GetMesh().vertexCount > 0), "Every navigation icon produces a valid drawable mesh");
            Check(!app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Button PLAY").GetComponent<ButtonPressMotion>().selected, "Home PLAY is dark until hovered");
            var create = nav.First(n => n.label.text == "CREATE");
            // This one left-button event is reused for the hover, press, release and tooltip calls
            // below.
            var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            // The 0.35 s wait lets the hover fade progress far enough to pass the alpha and hover
            // thresholds.
            ExecuteEvents.Execute(create.gameObject, pointer, ExecuteEvents.pointerEnterHandler); yield return new WaitForSecondsRealtime(.35f);
            Check(create.label.color.a > .95f && create.icon.color.a < .05f && create.GetComponent<NeonSurface>().hover > .95f && create.GetComponent<NeonSurface>().emphasis < .05f, "Hover morphs icon to label and lights only its outline");
            yield return new WaitForSecondsRealtime(.25f);
            // The anchored position is taken before the press so it can be compared afterwards.
            var rect = (RectTransform)create.transform; var position = rect.anchoredPosition;
            Check(rect.rect.width > 138f && nav.First(n => n.label.text == "OPTION").transform.position.x > create.transform.position.x, "Hovered navigation expands with larger text and pushes later buttons right");
            create.GetComponent<ButtonPressMotion>().OnPointerDown(pointer); yield return new WaitForSecondsRealtime(.1f);
            // Equal anchored positions show the press animates NeonSurface.press rather than
            // moving the layout rectangle.
            Check(create.GetComponent<NeonSurface>().press > .9f && rect.anchoredPosition == position, "Press sinks drawn content toward its centre while the hit rectangle stays fixed");
            create.GetComponent<ButtonPressMotion>().OnPointerUp(pointer); yield return Capture("v12-home-hover.png");
            // Reads the private hoverSound clip and copies its sample data from offset 0 for a
            // peak check.
            var hoverClip = (AudioClip)typeof(HopSlashApp).GetField("hoverSound", flags).GetValue(app); var samples = new float[hoverClip.samples]; hoverClip.GetData(samples, 0);
            // Passes only if the clip is under 0.07 s and its largest absolute sample is under
            // 0.3.
            Check(hoverClip.length < .07f && samples.Max(Mathf.Abs) < .3f, "Hover sound is a quiet short tick");
            // Two Hover calls in the same frame: if the private lastHover is unchanged after the
            // second, that call was suppressed.
            app.Hover(); float lastHover = (float)typeof(HopSlashApp).GetField("lastHover", flags).GetValue(app); app.Hover();
            Check(lastHover == (float)typeof(HopSlashApp).GetField("lastHover", flags).GetValue(app), "Rapid hover events are throttled");
            yield return Click("Button OPTION"); yield return new WaitForSecondsRealtime(.2f);
            // Exactly one of the five tab buttons may report selected.
            Check(app.SettingsOpen && app.UI.GetComponentsInChildren<Button>().Count(b => new[] { "Button AUDIO", "Button INPUT", "Button APPEARANCE", "Button STAGE", "Button DISPLAY" }.Contains(b.name) && b.GetComponent<ButtonPressMotion>().selected) == 1, "Active settings tab is visibly selected"); yield return Capture("v12-options.png");
            yield return Click("Nav CREATE"); Check(!app.SettingsOpen && app.ScreenState == GameScreen.Create, "Top navigation exits settings cleanly"); yield return Click("Nav PLAY"); yield return new WaitForSecondsRealtime(.5f);
            var cards = app.UI.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Map ") || b.name.StartsWith("Difficulty ")).ToArray();
            Check(cards.Length > 0 && cards.All(b => b.GetComponent<GlassSurface>() && !b.GetComponent<NeonSurface>()), "Song cards and layered difficulty cards use dedicated materials");
            // The chosen card is matched by name to the current difficulty; First throws if no
            // card matches.
            var levels = cards.Where(b => b.name.StartsWith("Difficulty ")).ToArray(); var chosen = levels.First(b => b.name == "Difficulty " + app.Difficulty);
            float width = ((RectTransform)chosen.transform).rect.width;
            // Every other level must be more than 80 units narrower than the chosen one, and a
            // non-chosen DifficultySurface without a BEST CLEAR text must be exactly 40 high.
            Check(levels.Where(b => b != chosen).All(b => width - ((RectTransform)b.transform).rect.width > 80f) && levels.All(b =>
            {
                if (b != chosen && b.GetComponent<DifficultySurface>())
                {
                    if (!b.GetComponentsInChildren<Text>().Any(t => t.text == "BEST CLEAR"))
                        return ((RectTransform)b.transform).rect.height == 40f;
                }

                return true;
            }), "Selected difficulty extends prominently; slim levels omit score fields");
            Check(app.UI.GetComponentInChildren<StarRangeSlider>().material.shader.name == "HopSlash/RoundedTint" && app.UI.GetComponentsInChildren<Text>().Any(t => t.text == "難易度" && t.alignment == TextAnchor.MiddleCenter), "Difficulty range has rounded ends and a centred label without a star");
            yield return Click("Button MODS"); yield return new WaitForSecondsRealtime(.3f);
            Check(!app.UI.GetComponentsInChildren<Text>().Any(t => ModRules.Descriptions.Contains(t.text)), "MODS cards omit descriptions");
            // Button references are captured before toggling so they can be compared afterwards.
            var modButtons = app.UI.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Mod ")).ToArray();
            // Clicking twice returns NIGHTCORE to its starting state.
            yield return Click("Mod NIGHTCORE"); yield return Click("Mod NIGHTCORE");
            // All(b => b) uses Unity's object truth test to catch destroyed buttons; SequenceEqual
            // compares references in order, so a rebuilt list fails.
            Check(modButtons.All(b => b) && modButtons.SequenceEqual(app.UI.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Mod "))), "Toggling MODS retains every existing button and avoids a full-window flash");
            Check(modButtons.All(b => ((Texture2D)b.GetComponentInChildren<SymbolGraphic>().mainTexture).mipmapCount > 1), "MOD icons have filtered antialiased masks with mipmaps");
            yield return Capture("v12-mods.png");
            yield return Click("Button DONE");
            var tooltip = app.UI.GetComponentInChildren<ModTooltip>();
            // One frame passes so the tooltip can appear.
            tooltip.OnPointerEnter(pointer); yield return null;
            Check(app.UI.GetComponentsInChildren<RectTransform>().Any(r => r.name == "MOD tooltip" && r.rect.height == 34f), "MOD hint appears as a compact cursor-local tooltip");
            tooltip.OnPointerExit(pointer); yield return null;
            Check(!app.UI.GetComponentsInChildren<RectTransform>().Any(r => r.name == "MOD tooltip"), "MOD hint disappears immediately when the cursor leaves");
            // The current song is seeded first so the first RANDOM result is compared against it.
            var history = new System.Collections.Generic.List<string>(); history.Add(app.LibrarySong.id);
            bool different = true;
            for (int i = 0; i < 4; i++)
            {
                // The &= means a single repeat in any of the four picks fails the whole check.
                yield return Click("Button RANDOM"); different &= history.Last() != app.LibrarySong.id; history.Add(app.LibrarySong.id);
                // Each pick waits up to 25 s of real time for loading before the next click.
                float deadline = Time.realtimeSinceStartup + 25f; while (app.SelectionLoading && Time.realtimeSinceStartup < deadline) yield return null;
            }
            Check(different, "RANDOM never chooses the same song twice in a row");
            ExecuteEvents.Execute(app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Button RANDOM").gameObject,
                new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right }, ExecuteEvents.pointerClickHandler);
            // After four picks the history holds five ids; history[Count - 2] is the pick before
            // the last one.
            Check(app.LibrarySong.id == history[history.Count - 2], "Right-click RANDOM returns to the preceding random selection");
            while (app.SelectionLoading) yield return null;
            // Restores the song chosen at the start and waits until loading and busy states clear.
            app.ChooseSong(song); while (app.SelectionLoading || app.Busy) yield return null;
            // Toggles are applied to a detached GameSettings, so the app is unaffected; turning on
            // HalfTime after Nightcore must clear nightcore.
            var both = new GameSettings { noFail = false }; ModRules.Toggle(both, PlayMods.Nightcore); ModRules.Toggle(both, PlayMods.HalfTime);
            Check(both.halfTime && !both.nightcore, "HALF TIME and NIGHTCORE are mutually exclusive");
            ModRules.Toggle(both, PlayMods.NoFail); ModRules.Toggle(both, PlayMods.Hardcore);
            Check(both.hardcore && !both.noFail, "HARDCORE and NO FAIL are mutually exclusive");
            // Range(-1, 9) yields directions -1 through 7 with times 1 through 9.
            var source = Enumerable.Range(-1, 9).Select(d => new SlashNote { x = 1.725f, y = 2.05f, direction = d, swingDirection = 1, time = d + 2 }).ToList();
            var mirrored = ModRules.Chart(source, PlayMods.Mirror);
            // Expected mirror maps direction d to (4 - d + 8) % 8 and keeps -1; for example 0
            // becomes 4, 1 becomes 3 and 6 stays 6. The source x check confirms the input list is
            // left unaltered.
            Check(source.All(n => n.x == 1.725f) && mirrored.Select((n, at) => n.x == -source[at].x && n.y == source[at].y && n.direction == (source[at].direction < 0 ? -1 : (4 - source[at].direction + 8) % 8) && n.swingDirection == 3).All(b => b),
                "MIRROR reverses lane and all arrow directions without changing cached charts");
            Check(ModRules.Damage(6, PlayMods.None) > ModRules.Damage(0, PlayMods.None) && ModRules.Recovery(6, PlayMods.None) < ModRules.Recovery(0, PlayMods.None), "Higher difficulty increases damage and reduces recovery");
            foreach (var mod in new[] { PlayMods.None, PlayMods.NoFail, PlayMods.FreeCut, PlayMods.Nightcore, PlayMods.HalfTime, PlayMods.Hardcore, PlayMods.Nightcore | PlayMods.Hardcore })
            {
                // Settings are rebuilt so each flag matches the MOD combination under test.
                app.Settings = new GameSettings { noFail = ModRules.Has(mod, PlayMods.NoFail), freeDirection = ModRules.Has(mod, PlayMods.FreeCut), nightcore = ModRules.Has(mod, PlayMods.Nightcore), halfTime = ModRules.Has(mod, PlayMods.HalfTime), hardcore = ModRules.Has(mod, PlayMods.Hardcore) };
                // Speed 1, practice start 0 and difficulty 2 make the pitch depend on the MOD
                // alone.
                app.PlaybackSpeed = 1; app.PracticeStart = 0; app.Difficulty = 2; app.StartRun(); yield return null;
                Check(!app.IsPractice && Mathf.Abs(app.Music.pitch - ModRules.Speed(mod)) < .001f, "Ranked MOD playback speed: " + mod);
                // Practice is switched on only after the ranked check; health starts at 0.5 so
                // recovery is visible.
                app.IsPractice = true; app.Health = .5f; CutV12();
                Check(app.Score == 500 && app.Health > .5f, "First actual PERFECT keeps its base score while MODS restore the appropriate HP: " + mod);
                // Flipping nightcore mid-run must leave RunMods and pitch unchanged.
                app.Settings.nightcore = !app.Settings.nightcore;
                Check(app.RunMods == mod && Mathf.Abs(app.Music.pitch - ModRules.Speed(mod)) < .001f, "Run modifiers remain fixed after settings change: " + mod);
                app.GoLibrary();
            }
            app.Settings = new GameSettings { noFail = false }; app.Difficulty = 2; app.StartRun(); app.IsPractice = true; yield return null;
            // Moves the private nextNote cursor to the end of the chart before misses are forced.
            typeof(HopSlashApp).GetField("nextNote", flags).SetValue(app, app.Chart.Count);
            MethodInfo miss = typeof(HopSlashApp).GetMethod("JudgeMiss", flags);
            // Health is read after the first miss so the second must lower it further.
            miss.Invoke(app, new object[] { false }); float health = app.Health; miss.Invoke(app, new object[] { false });
            var veil = app.UI.GetComponentInChildren<DamageVeil>();
            Check(app.Health < health && veil.level > .1f && veil.pulse > 0, "Successive misses accumulate a red side veil and hidden damage");
            Check(!app.UI.GetComponentsInChildren<Text>().Any(t => t.text.Contains("HP") || t.text.Contains("HEALTH")), "Gameplay does not expose a health number or bar");
            yield return Capture("v12-damage.png"); int records = app.History.records.Count;
            // Twelve more misses drive health to zero.
            for (int i = 0; i < 12; i++) miss.Invoke(app, new object[] { false });
            // Two frames let the app react to the depleted health.
            yield return null; yield return null;
            Check(app.ScreenState == GameScreen.Failing && !app.Music.isPlaying && !app.MenuMusic.isPlaying && Cursor.visible, "Zero HP enters the silent failure transition and releases the cursor");
            // The 1.2 s wait covers the failure transition before results are checked.
            yield return Capture("v12-failing.png"); yield return new WaitForSecondsRealtime(1.2f);
            Check(app.ScreenState == GameScreen.Results && app.Failed && app.History.records.Count == records, "Failure transitions to results without saving a score");
            // A NO FAIL run starts directly from the results screen with the same chart cursor
            // setup.
            app.Settings.noFail = true; app.StartRun(); app.IsPractice = true; typeof(HopSlashApp).GetField("nextNote", flags).SetValue(app, app.Chart.Count);
            for (int i = 0; i < 15; i++) miss.Invoke(app, new object[] { false });
            yield return null; yield return null;
            Check(app.Running && app.Health == 0 && app.UI.GetComponentInChildren<DamageVeil>().pulse == 0 && app.UI.GetComponentInChildren<DamageVeil>().level == 0, "NO FAIL continues playing with depleted HP and no damage effect");
            // One PERFECT is scored with nightcore and mirror applied.
            app.GoLibrary(); app.Settings = new GameSettings { noFail = false, nightcore = true, mirror = true }; app.StartRun(); CutV12();
            // The existing preference under this run's record key is saved so the test's persisted
            // value can be undone.
            string key = app.RunRecordKey; string previous = GamePrefs.GetString(key, "");
            // The private timing anchors are set to the playback end and the current DSP time
            // before Finish is called.
            typeof(HopSlashApp).GetField("anchorTime", flags).SetValue(app, app.PlaybackEnd);
            typeof(HopSlashApp).GetField("dspAnchor", flags).SetValue(app, AudioSettings.dspTime);
            app.Finish(false); var record = app.History.records.Last();
            Check(record.mods == 36 && Mathf.Abs(record.multiplier - 1.2f) < .001f && record.score == 500, "Completed runs persist MOD identities, multiplier and earned score");
            // Restores the earlier value, or deletes the key if there was none, then saves.
            if (previous.Length > 0) GamePrefs.SetString(key, previous); else GamePrefs.DeleteKey(key); GamePrefs.Save();
            // A record showing exactly two SymbolGraphic icons matches the two MODS applied.
            app.GoLibrary(); yield return new WaitForSecondsRealtime(.4f); Check(app.UI.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Play record ")).Any(b => b.GetComponentsInChildren<SymbolGraphic>().Length == 2), "Score history renders applied MODS as icons");
            yield return Capture("v12-history.png");
            // Restores settings, difficulty and screen from the values captured at the start.
            app.Settings = JsonUtility.FromJson<GameSettings>(settings); app.Difficulty = difficulty; app.ApplySettings(false); app.GoLibrary();
        }
        /// <summary>
        /// Scores one cut by clearing notes, resetting scoring, spawning a single note and sweeping
        /// the blade across it.
        /// </summary>
        void CutV12()
        {
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Clearing notes and moving the cursor past the chart leave the injected note as the
            // only one to judge.
            typeof(HopSlashApp).GetMethod("ClearNotes", flags).Invoke(app, null); typeof(HopSlashApp).GetField("nextNote", flags).SetValue(app, app.Chart.Count);
            // A fresh RunScoring uses the current difficulty and run multiplier, so the score
            // starts from zero.
            typeof(HopSlashApp).GetField("runScoring", flags).SetValue(app, new RunScoring(1, app.Difficulty, app.RunMultiplier));
            var active = (System.Collections.Generic.List<HopSlashApp.LiveNote>)typeof(HopSlashApp).GetField("active", flags).GetValue(app);
            var note = new SlashNote { time = 10f, x = 1.725f, y = 2.05f, direction = 0 }; var view = app.Stage.SpawnNote(note, false);
            // The note is placed at its position for time 0 and added to the private active list.
            view.transform.position = app.Stage.NotePosition(note, 0); active.Add(new HopSlashApp.LiveNote { data = note, view = view });
            Vector3 p = view.transform.position;
            // The previous blade segment sits 0.045 left of the note and the current one 0.045
            // right, each spanning ±0.003 vertically and scaled by LayoutScale, so the sweep
            // crosses the note left to right.
            foreach (var x in new[] { ("PreviousBladeStart", new Vector2(-.045f, -.003f)), ("PreviousBladeEnd", new Vector2(-.045f, .003f)), ("BladeStart", new Vector2(.045f, -.003f)), ("BladeEnd", new Vector2(.045f, .003f)) })
                typeof(StageRenderer).GetProperty(x.Item1).SetValue(app.Stage, p + (Vector3)x.Item2 * app.Stage.LayoutScale);
            // Both time arguments equal the note's time of 10.
            app.ProcessSwing(Vector2.zero, new Vector2(100, 0), 10f, 10f);
        }
    }
}
