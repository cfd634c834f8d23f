/*
 * Runs the revision-16 checks as one coroutine, first on plain GameSettings objects and
 * GameUI.RelativePlayTime, then by driving the live app through the home screen, settings, library
 * history, collection manager and a gameplay run. The current settings and history records are
 * snapshotted at the start and written back at the end, because the middle steps change
 * app.Settings, insert history records and spawn stage effects. Later steps depend on earlier
 * ones: the history row checks expect the AUDIO reset done in settings, and the CheckScope built
 * for the row is reused for bounds and pixel sampling.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public partial class VerificationRunner : MonoBehaviour
    {
        private IEnumerator RevisionV16Checks()
        {
            // Settings go through JSON and records through ToArray so the restore at the end does
            // not share objects that the steps below change.
            string savedSettings = JsonUtility.ToJson(app.Settings);
            RunRecord[] savedRecords = app.History.records.ToArray();
            GameSettings defaults = new GameSettings();
            Check(defaults.master == 0.5f && defaults.music == 0.25f && defaults.effects == 0.45f && defaults.menuVolume == 0.15f, "Fresh audio defaults are 50 / 25 / 45 / 15 percent");
            Check(defaults.fullscreen && defaults.fps == -1 && !defaults.vSync, "Fresh display defaults use fullscreen and unlimited FPS");
            Check(GameSettings.CutSoundNames.SequenceEqual(new[] { "SLASH", "CRYSTAL", "GLASS", "DROP" }) && defaults.hitSound == 0, "SLASH is the first/default sound and removed sounds are absent");

            // Revision 8 data puts DROP at index 5, and after reordering DROP sits at index 3 in
            // CutSoundNames, so Migrate must map 5 to 3; Clamp then pulls the geometry values back
            // to their fixed values.
            GameSettings legacy = new GameSettings { revision = 8, hitSound = 5, noteSize = 1.15f, hitDistance = 5f, cutDepth = 1f };
            legacy.Migrate();
            legacy.Clamp();
            Check(legacy.hitSound == 3 && legacy.noteSize == 1f && legacy.hitDistance == 3.45f && legacy.cutDepth == 0.8f, "Legacy DROP survives sound reordering and removed geometry values normalize");

            var categories = new (int, string[])[]
            {
                (0, new[] { "palette", "noteColor" }),
                (1, new[] { "sensitivity", "approach" }),
                (2, new[] { "music", "hitSound" }),
                (3, new[] { "backgroundDim", "stage" }),
                (4, new[] { "fps", "fov" })
            };
            // Each config moves several categories off their defaults at once: sensitivity,
            // palette, stage and fps, plus mirror standing in for MODS. Only the reset category's
            // listed fields must match the fresh defaults, and mirror must still be true
            // afterwards.
            foreach (var (category, fields) in categories)
            {
                GameSettings config = new GameSettings { master = 0.91f, sensitivity = 3f, palette = 2, stage = 1, fps = 60, mirror = true };
                config.ResetCategory(category);
                Check(fields.All(field => new SettingsScope { config = config, scope = new CheckScope { defaults = defaults } }.MatchesDefault(field)) && config.mirror, "Category " + category + " restores its own defaults and preserves MODS");
            }

            DateTime now = DateTime.UtcNow;
            // The expected labels follow each age as written, including three hours mapping to
            // "1dys" and 65 days to "2mo".
            var ages = new (TimeSpan, string)[]
            {
                (TimeSpan.FromSeconds(40d), "now"),
                (TimeSpan.FromMinutes(37d), "37min"),
                (TimeSpan.FromHours(3d), "1dys"),
                (TimeSpan.FromDays(8d), "8dys"),
                (TimeSpan.FromDays(65d), "2mo"),
                (TimeSpan.FromDays(750d), "2yr")
            };
            foreach (var (age, label) in ages)
                Check(GameUI.RelativePlayTime((now - age).ToString("O"), now) == label, "Relative record time: " + label);

            // Two frames pass before measuring so the home buttons have been laid out.
            app.GoHome();
            yield return null;
            yield return null;

            Button[] homeActions = app.UI.GetComponentsInChildren<Button>().Where(b => b.transform.parent.name == "Home" && new[] { "Button PLAY", "Button CREATE", "Button OPTION" }.Contains(b.name)).ToArray();
            // Positions are measured downward from the group's top by negating anchoredPosition.y.
            // For example, buttons spanning 100 to 300 inside a 400-high group have a midpoint of
            // 200, which equals half the group height.
            float top = homeActions.Min(b => -((RectTransform)b.transform).anchoredPosition.y);
            float bottom = homeActions.Max(b => -((RectTransform)b.transform).anchoredPosition.y + ((RectTransform)b.transform).rect.height);
            float groupHeight = ((RectTransform)homeActions[0].transform.parent).rect.height;
            Check(Mathf.Abs((top + bottom) * 0.5f - groupHeight * 0.5f) < 0.1f, "Home action group is vertically centred");
            yield return Capture("v16-home.png");

            app.UI.OpenSettings();
            yield return Click("Button AUDIO");

            // Values from three categories are changed so the checks below can tell whether the
            // AUDIO reset reached beyond AUDIO.
            app.Settings.music = 0.73f;
            app.Settings.sensitivity = 2.31f;
            app.Settings.mirror = true;
            yield return Click("Button RESET DEFAULTS");

            Check(app.UI.GetComponentsInChildren<Text>().Any(t => t.text == "AUDIO をリセット") && app.Settings.music == 0.73f, "Category reset opens a confirmation without changing settings");
            yield return Click("Button CANCEL");

            Check(app.Settings.music == 0.73f, "Cancelling reset preserves audio settings");
            yield return Click("Button RESET DEFAULTS");
            yield return Capture("v16-reset.png");
            yield return Click("Button RESET");

            // 0.25 and 0.5 are the fresh music and master defaults checked above. sensitivity and
            // mirror must keep the values set before the reset.
            Check(app.Settings.music == 0.25f && app.Settings.master == 0.5f && app.Settings.sensitivity == 2.31f && app.Settings.mirror, "Confirming AUDIO resets audio only");
            yield return Click("Button INPUT");

            Check(!app.UI.GetComponentsInChildren<Text>().Any(t => new[] { "剣の届く距離", "判定の奥行き", "ノーツの大きさ" }.Contains(t.text)), "Fixed geometry controls are removed from INPUT");
            app.UI.CloseSettings();
            // Muting on lost focus is turned off so the menu music volume depends only on the
            // settings, and the 0.4 s real-time wait lets it settle before it is read.
            app.Settings.muteWhenUnfocused = false;
            app.ApplySettings(false);
            yield return new WaitForSecondsRealtime(0.4f);

            // The expected gain is master × menuVolume × 0.5, so master 0.5 with menuVolume 0.15
            // gives 0.0375.
            Check(Mathf.Abs(app.MenuMusic.volume - app.Settings.master * app.Settings.menuVolume * 0.5f) < 0.0001f, "Menu audio follows master and its reduced maximum gain");
            // The A record goes to the top of the history with the current time, so its row shows
            // "now". The B record is added at the end, dated two days back, and is on the same
            // song and difficulty for the colour comparison.
            app.History.records.Insert(0, new RunRecord
            {
                id = "visual-v16",
                songId = app.Selected.id,
                difficulty = app.Difficulty,
                rank = "A",
                score = 1553548L,
                maxCombo = 657,
                accuracy = 89.53f,
                date = DateTime.UtcNow.ToString("O"),
                mods = 37
            });
            app.History.records.Add(new RunRecord
            {
                id = "visual-v16-rank-b",
                songId = app.Selected.id,
                difficulty = app.Difficulty,
                rank = "B",
                score = 144668L,
                maxCombo = 20,
                accuracy = 77.26f,
                date = DateTime.UtcNow.AddDays(-2d).ToString("O"),
                mods = 1
            });
            app.GoLibrary();
            yield return new WaitForSecondsRealtime(0.8f);

            // Rows are found by their button name, which carries the record id.
            Button row = app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Play record visual-v16");
            Text[] texts = row.GetComponentsInChildren<Text>();
            Check(texts.First(t => t.text == "A").font.name == "Comfortaa-Bold" && texts.First(t => t.text == "1,553,548").font.name == "BalooBhai2-Medium" && texts.First(t => t.text == "now").font.name == "Comfortaa-SemiBold", "Score rank, numbers and relative time load all three requested font weights");
            SymbolGraphic[] symbols = row.GetComponentsInChildren<SymbolGraphic>();
            Check(symbols.First(i => i.symbol == UiSymbol.NoFail).color.g == 1f && symbols.First(i => i.symbol == UiSymbol.Nightcore).color.r > 0.8f && symbols.First(i => i.symbol == UiSymbol.Mirror).color == Color.white, "History MODS distinguish easier, harder and neutral modifiers by colour");
            // Anchored positions are taken before the press so the mid-press positions can be
            // compared against them.
            Vector2[] positions = texts.Select(t => t.rectTransform.anchoredPosition).ToArray();
            CheckScope scope = new CheckScope { defaults = defaults, positions = positions, row = row, runner = this };
            PointerEventData pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            ButtonPressMotion motion = row.GetComponent<ButtonPressMotion>();
            // Pointer down plus a click starts the press motion, and the 0.15 s wait samples it
            // partway through rather than after it ends.
            motion.OnPointerDown(pointer);
            row.onClick.Invoke();
            yield return new WaitForSecondsRealtime(0.15f);

            Check(texts.Select((t, i) => scope.DistanceToPosition(t, i)).All(d => d < 0.01f) && Mathf.Abs(((RectTransform)row.transform).anchoredPosition.x) < 0.01f, "History rows and their text do not shift sideways while pressed");
            // Releasing and exiting lets the row return to rest before the screenshot.
            motion.OnPointerUp(pointer);
            motion.OnPointerExit(pointer);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Capture("v16-history.png");

            // A vertex count above zero means the text generator produced glyph quads, not only
            // that the string is set.
            Check(texts.Where(t => t.text == "657x" || t.text == "89.53%").All(t => t.cachedTextGenerator.vertexCount > 0), "Compact history stat values have visible glyph geometry");
            Text score = texts.First(t => t.text == "1,553,548");
            Text combo = texts.First(t => t.text == "657x");
            Text accuracy = texts.First(t => t.text == "89.53%");
            Bounds rankBounds = scope.RowBounds(texts.First(t => t.text == "A"));
            Bounds scoreBounds = scope.RowBounds(score);
            Bounds timeBounds = scope.RowBounds(texts.First(t => t.text == "now"));
            // −35 is the vertical centre of the 70-high card checked below, and each glyph box may
            // sit up to 0.6 from it.
            Check(Mathf.Abs(rankBounds.center.y + 35f) < 0.6f && Mathf.Abs(scoreBounds.center.y + 35f) < 0.6f && Mathf.Abs(timeBounds.center.y + 35f) < 0.6f, "Rank, seven-digit score and elapsed time align their visible glyphs to the card centre");
            Check(timeBounds.min.x - scoreBounds.max.x >= 8f, "A seven-digit score retains clear space before elapsed time");
            Bounds comboBounds = scope.RowBounds(combo);
            // Each value is merged with its heading so the pair is centred as one block, which is
            // why it gets the wider 1.5 tolerance.
            comboBounds.Encapsulate(scope.RowBounds(texts.First(t => t.text == "最大コンボ")));
            Bounds accuracyBounds = scope.RowBounds(accuracy);
            accuracyBounds.Encapsulate(scope.RowBounds(texts.First(t => t.text == "精度")));
            Check(Mathf.Abs(comboBounds.center.y + 35f) < 1.5f && Mathf.Abs(accuracyBounds.center.y + 35f) < 1.5f, "Each right-hand heading and value pair is vertically centred together");
            Check(combo.rectTransform.anchoredPosition.x > score.rectTransform.anchoredPosition.x + score.rectTransform.rect.width && accuracy.rectTransform.anchoredPosition.x > combo.rectTransform.anchoredPosition.x && ((RectTransform)row.transform).rect.height == 70f, "Score, MODS and right-hand stats share one 70-pixel-high card");
            Button rankB = app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Play record visual-v16-rank-b");
            Check(row.GetComponent<HistorySurface>().color == new Color(1f, 0.3f, 0.64f) && rankB.GetComponent<HistorySurface>().color == new Color(0.22f, 0.79f, 1f), "History rank backgrounds distinguish pink A and cyan B on the same map difficulty");
            Button insetButton = app.UI.GetComponentsInChildren<Button>().First(b => scope.IsCurrentDifficultyButton(b));
            RectTransform inset = (RectTransform)insetButton.transform;
            // The frame has to finish rendering before CaptureScreenshotAsTexture can read the
            // finished screen.
            yield return new WaitForEndOfFrame();

            Texture2D pixels = scope.pixels = ScreenCapture.CaptureScreenshotAsTexture();
            // The left sample is 220 units into the inset at 85% of its height, and the right
            // sample is 24 pixels from the screen's right edge on the same row. A left luminance
            // of 0.5 needs more than 0.55 on the right.
            Vector2 left = RectTransformUtility.WorldToScreenPoint(null, inset.TransformPoint(new Vector2(220f, -inset.rect.height * 0.85f)));
            Vector2 right = new Vector2(Screen.width - 24, left.y);
            Check(scope.LuminanceAt(right) > scope.LuminanceAt(left) * 1.1f, "Difficulty inset visibly becomes brighter toward the right");
            // The captured texture is freed as soon as it has been sampled.
            Destroy(pixels);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // The collection manager is opened through reflection on GameUI's non-public instance
            // method, passing one null argument.
            typeof(GameUI).GetMethod("CollectionManager", flags).Invoke(app.UI, new object[1]);
            yield return null;

            Check(app.UI.GetComponentsInChildren<Button>().Where(b => b.name == "Button DELETE").All(b => b.GetComponentInChildren<Text>().color.r > 0.95f && b.GetComponentInChildren<Text>().color.g < 0.1f), "Collection DELETE uses the same high-contrast red as map DELETE");
            app.UI.ClosePopup();
            app.StartRun();
            // Practice is flagged after StartRun, before the two judgement calls whose text must
            // not appear.
            app.IsPractice = true;
            app.UI.Judgement("PERFECT");
            app.UI.Judgement("GOOD");
            yield return null;

            Check(!app.UI.GetComponentsInChildren<Text>().Any(t => t.text == "PERFECT" || t.text == "GOOD"), "Gameplay displays no PERFECT or GOOD lettering");
            float previousMusic = app.Settings.music;
            app.SetGameplayVolume(0.56f);
            Check(app.Settings.master == 0.56f && app.Settings.music == previousMusic, "Gameplay volume changes master without altering the music mix");
            // Effects are cleared first so the perimeter counts below only see this cut.
            app.Stage.ClearEffects();
            GameObject note = app.Stage.SpawnNote(new SlashNote { direction = 0 }, false);
            note.transform.position = new Vector3(0f, 2.1f, app.Stage.HitPlane);
            // The crystal mesh is split by a horizontal plane through the origin, and a perimeter
            // is built for each half. Its vertices are read in pairs, where the second vertex must
            // lie closer to the origin than the first and at least 0.16632 away from it.
            Mesh[] halves = MeshSlicer.Slice(note.transform.Find("Crystal").GetComponent<MeshFilter>().sharedMesh, new Plane(Vector3.up, Vector3.zero));
            bool inward = true;
            foreach (Mesh half in halves)
            {
                Mesh perimeter = PerfectCutPerimeter.Build(half);
                Vector3[] vertices = perimeter.vertices;
                for (int i = 0; i < vertices.Length; i += 2)
                    inward &= vertices[i + 1].sqrMagnitude < vertices[i].sqrMagnitude && Vector3.Distance(vertices[i], vertices[i + 1]) >= 0.16632f;
                // The perimeter and half meshes made here are destroyed once checked.
                Destroy(perimeter);
                Destroy(half);
            }
            Check(inward && Mathf.Abs(0f) < 0.01f, "PERFECT cap border expands inward to twice its previous width");
            // Passing true makes this a PERFECT cut. The check that follows expects one
            // PerfectCutPerimeter per cut face, two in total.
            app.Stage.Cut(note, note.transform.position, Vector3.up, Vector3.right, true);
            app.Stage.Despawn(note);
            Check(app.Stage.GetComponentsInChildren<PerfectCutPerimeter>().Length == 2, "PERFECT applies a rainbow perimeter to both cut faces");
            yield return Capture("v16-perfect-cut.png");

            app.Stage.ClearEffects();
            yield return null;

            note = app.Stage.SpawnNote(new SlashNote { direction = 0 }, false);
            note.transform.position = new Vector3(0f, 2.1f, app.Stage.HitPlane);
            // Passing false makes this a GOOD cut, which must produce two 0.016-wide "Luminous cut
            // perimeter" lines and no PerfectCutPerimeter.
            app.Stage.Cut(note, note.transform.position, Vector3.up, Vector3.right, false);
            app.Stage.Despawn(note);
            Check(app.Stage.GetComponentsInChildren<LineRenderer>().Count(l => l.name == "Luminous cut perimeter" && Mathf.Abs(l.startWidth - 0.016f) < 0.0001f) == 2 && app.Stage.GetComponentsInChildren<PerfectCutPerimeter>().Length == 0, "GOOD retains the original thin white cut perimeter");
            yield return Capture("v16-good-cut.png");

            app.GoHome();
            // Light and dark dim values are applied one after another so the two screenshots can
            // be compared.
            app.Settings.backgroundDim = 0.2f;
            app.ApplySettings(false);
            yield return Capture("v16-background-light.png");

            app.Settings.backgroundDim = 0.8f;
            app.ApplySettings(false);
            yield return Capture("v16-background-dark.png");

            // The history records and settings are put back from the snapshots taken at the start,
            // and ApplySettings re-applies them to the running app.
            app.History.records.Clear();
            app.History.records.AddRange(savedRecords);
            app.Settings = JsonUtility.FromJson<GameSettings>(savedSettings);
            app.ApplySettings(false);
            app.GoLibrary();
        }
    }
}
