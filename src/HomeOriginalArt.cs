/*
 * Draws the HOP SLASH title as a mesh of solid rectangles built from bitmap rows, and runs an
 * opt-in check pass over the Home screen. HomePixelLogo rebuilds its quads whenever the UI asks
 * for a mesh, scaling a 60-column, 8-row grid to its RectTransform. HomeReferenceVerification
 * creates itself after scene load only with isolated storage and a command-line flag. It waits for
 * the app to finish preparing a menu clip, forces a windowed 1920x1080 layout, and drives a
 * private virtual mouse and selection events against the Home buttons. It records PASS/FAIL lines
 * and PNG captures, then Finish restores settings, resolution, input devices and the runner flag
 * and quits with an exit code outside the editor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    // Vector glyphs preserve the familiar block construction without adding raster assets or a new font atlas.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HomePixelLogo : MaskableGraphic
    {
        public const string Lettering = "HOP SLASH";

        /// <summary>
        /// Each glyph is eight row strings of equal width, where '1' is a filled cell; glyph width
        /// comes from the first row, so every row of a glyph must be that long. Widths are 6 or 7
        /// cells.
        /// </summary>
        private static readonly string[][] Glyphs = {
            new[] { "110011", "110011", "110011", "111111", "111111", "110011", "110011", "110011" }, // H
            new[] { "0111110", "1111111", "1100011", "1100011", "1100011", "1100011", "1111111", "0111110" }, // O
            new[] { "111110", "111111", "110011", "110011", "111111", "111110", "110000", "110000" }, // P
            new[] { "011111", "111111", "110000", "111110", "011111", "000011", "111111", "111110" }, // S
            new[] { "110000", "110000", "110000", "110000", "110000", "110000", "111111", "111111" }, // L
            new[] { "0011100", "0111110", "1100011", "1100011", "1111111", "1111111", "1100011", "1100011" }, // A
            new[] { "011111", "111111", "110000", "111110", "011111", "000011", "111111", "111110" }, // S
            new[] { "110011", "110011", "110011", "111111", "111111", "110011", "110011", "110011" }, // H
        };

        protected override void OnEnable()
        {
            base.OnEnable();
            // The logo is decoration only, so it is excluded from raycasts so it never blocks
            // clicks on the Home buttons beneath it; the verification asserts this flag.
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The mesh is regenerated from scratch on each populate call, so earlier quads must be
            // dropped first.
            vh.Clear();
            var r = rectTransform.rect;
            // Horizontal cell size spreads the full lettering over 60 columns: glyph cursors run H
            // 0, O 7, P 15, then the word gap moves S to 25, L 32, A 39, S 47, H 54, and the last
            // H ends at 54 + 6 = 60, filling the rect exactly.
            float unit = r.width / 60f;
            // Cells are stretched independently on each axis, so the logo fills whatever aspect
            // ratio the rect has instead of keeping square cells.
            float pixel = r.height / 8f;
            float cursor = 0;
            for (int glyph = 0; glyph < Glyphs.Length; glyph++)
            {
                int width = Glyphs[glyph][0].Length;
                for (int y = 0; y < 8; y++)
                {
                    int start = -1;
                    // The loop runs one step past the last column so that position counts as empty
                    // and closes any run still open at the row's right edge.
                    for (int x = 0; x <= width; x++)
                    {
                        // Consecutive filled cells are merged into one quad per run, so the row
                        // "110011" yields two rectangles, columns 0 to 2 and 4 to 6, rather than
                        // four.
                        bool filled = x < width && Glyphs[glyph][y][x] == '1';
                        if (filled && start < 0) start = x;
                        if (!filled && start >= 0)
                        {
                            float left = r.xMin + (cursor + start) * unit;
                            float right = r.xMin + (cursor + x) * unit;
                            // Rows are counted from the top of the rect downward, so row 0 sits at
                            // yMax.
                            float top = r.yMax - y * pixel;
                            float bottom = top - pixel;
                            // Vertex indices are taken before adding, so the two triangles below
                            // refer to this quad's four corners regardless of how many quads
                            // precede it.
                            int i = vh.currentVertCount;
                            vh.AddVert(new Vector3(left, bottom), color, Vector2.zero);
                            vh.AddVert(new Vector3(right, bottom), color, Vector2.zero);
                            vh.AddVert(new Vector3(right, top), color, Vector2.zero);
                            vh.AddVert(new Vector3(left, top), color, Vector2.zero);
                            // The quad is split into two triangles that share the bottom-left and
                            // top-right corners.
                            vh.AddTriangle(i, i + 1, i + 2);
                            vh.AddTriangle(i, i + 2, i + 3);
                            start = -1;
                        }
                    }
                }
                // One empty column separates neighbouring glyphs.
                cursor += width + 1;
                // After the third glyph (index 2, the P) three extra columns open the gap between
                // the two words, giving a four-column space.
                if (glyph == 2) cursor += 3;
            }
        }
    }

    // Verifies the rendered Home controls and native captures; runs only with isolated storage when requested on the command line.
    public sealed class HomeReferenceVerification : MonoBehaviour
    {
        private HopSlashApp app;
        /// <summary>
        /// directory and report are set at the start of Start; originalSettings stays null until
        /// the app is ready, and Finish uses that null to skip restoring settings it never changed.
        /// </summary>
        private string directory, report, originalSettings;
        private readonly List<string> checks = new List<string>();
        /// <summary>
        /// previousActive holds the runner flag found before this component switched it on, so
        /// Finish can put it back.
        /// </summary>
        private bool failed, previousActive;
        private int originalWidth, originalHeight;
        private FullScreenMode originalMode;
        private UnityEngine.InputSystem.InputSettings originalInputSettings;
        /// <summary>
        /// testMouse is a virtual device added for the run; previousMouse is the mouse that was
        /// current before and is disabled so physical movement cannot disturb the checks.
        /// </summary>
        private UnityEngine.InputSystem.Mouse previousMouse, testMouse;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Verification starts only when storage is isolated and the exact flag is present
            // among the command-line arguments; otherwise nothing is created.
            if (!GameStorage.Isolated || System.Linq.Enumerable.All(System.Environment.GetCommandLineArgs(), a => a != "--verify-home-reference")) return;
            // The runner flag is read before it is set to true, so the new component remembers the
            // earlier value.
            new GameObject("Explicit isolated Home reference verification").AddComponent<HomeReferenceVerification>().previousActive = VerificationRunner.Active;
            VerificationRunner.Active = true;
        }

        private void Check(bool ok, string text)
        {
            // failed is sticky: once any check fails, the whole run counts as failed.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + text);
            // The full report is rewritten after every check, so the file reflects progress so far
            // even if the run stops midway; checks made before Start sets report stay in memory
            // only.
            if (report != null) System.IO.File.WriteAllLines(report, checks);
        }

        private void Log(string text, string stack, LogType type)
        {
            // Any error, assert or exception logged during the run becomes a failed check;
            // warnings and ordinary logs are ignored.
            if (type == LogType.Error || type == LogType.Assert || type == LogType.Exception)
                Check(false, "runtime: " + text);
        }

        private void Queue(Vector2 position)
        {
            if (testMouse == null) return;
            testMouse.MakeCurrent();
            // Moving the pointer is done by queuing a mouse state with only a position, so the
            // Input System and UI event system see real pointer motion from the test device.
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(testMouse, new UnityEngine.InputSystem.LowLevel.MouseState { position = position }, -1);
        }

        private Button[] HomeButtons()
        {
            // Only active buttons carrying HomeButtonTilt count as Home controls; sorting by
            // negated anchored y orders them top to bottom, so y -100 comes before y -200 and
            // index 0 is the topmost (PLAY).
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(app.UI.GetComponentsInChildren<Button>(), b => b.GetComponent<HomeButtonTilt>() && b.gameObject.activeInHierarchy),
                b => -b.GetComponent<RectTransform>().anchoredPosition.y));
        }

        private static Vector2 ScreenPoint(RectTransform rect, float x, float y)
        {
            var r = rect.rect;
            // x and y are fractions of the rect, so (0.5, 0.5) is its centre and (0.91, 0.82) lies
            // near its upper-right corner.
            Vector3 local = new Vector3(Mathf.Lerp(r.xMin, r.xMax, x), Mathf.Lerp(r.yMin, r.yMax, y), 0);
            // A null camera converts the world point straight to screen coordinates, which holds
            // for a screen-space overlay canvas.
            return RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(local));
        }

        private void AssertLayout(string description)
        {
            var buttons = HomeButtons();
            Check(buttons.Length == 4, description + " has exactly four Home menu controls");
            // The remaining checks index the first and last of four buttons, so they are skipped
            // when the count is wrong.
            if (buttons.Length != 4) return;
            var home = (RectTransform)buttons[0].transform.parent;
            float top = home.rect.height;
            // Anchored y is negative downward from the parent's top, so negating it gives the
            // distance from the top edge; lastBottom adds the last button's height to reach its
            // lower edge.
            float firstTop = -buttons[0].GetComponent<RectTransform>().anchoredPosition.y;
            var last = (RectTransform)buttons[3].transform;
            float lastBottom = -last.anchoredPosition.y + last.rect.height;
            // The button block must be centred in the band from 58 units below the top to the
            // bottom edge: for a height of 1080 the band midpoint is (58 + 1080) / 2 = 569, so
            // first top 300 with last bottom 838 passes.
            Check(Mathf.Abs((firstTop + lastBottom) * 0.5f - (58f + top) * 0.5f) < 0.05f, description + " centres the four controls in the area below the transport");
            bool insideBelow = System.Linq.Enumerable.All(buttons, b =>
            {
                var r = (RectTransform)b.transform;
                var p = r.anchoredPosition;
                // Each button must lie fully within the parent's width, start at least 58 units
                // below the top, and end above the bottom edge.
                return p.x >= 0 && p.x + r.rect.width <= home.rect.width && -p.y >= 58f && -p.y + r.rect.height < top;
            });
            Check(insideBelow, description + " keeps every complete button beneath the toolbar and inside the viewport");

            var ribbon = app.UI.GetComponentInChildren<MenuRainbowWave>();
            var logo = app.UI.GetComponentInChildren<HomePixelLogo>();
            var caption = app.UI.GetComponentInChildren<HomeCurvedCaption>();
            // A null component fails through the implicit bool conversion before its rect is read.
            Check(ribbon && Mathf.Abs(ribbon.rectTransform.rect.width - home.rect.width) < 0.05f && ribbon.rectTransform.anchorMax.x == 1, description + " stretches the ribbon from the left viewport edge to the right");
            Check(logo && logo.rectTransform.rect.height > 70 && !logo.raycastTarget, description + " uses larger original pixel lettering with no decorative raycast");
            Check(caption && caption.home == home && !caption.GetComponent<Text>().raycastTarget, description + " retains the curved caption without blocking input");
        }

        private void AssertCaptionMesh()
        {
            var caption = app.UI.GetComponentInChildren<HomeCurvedCaption>();
            var text = caption.GetComponent<Text>();
            // UI Text emits four vertices per character quad, so the loop walks the mesh four
            // vertices at a time.
            var vertices = text.canvasRenderer.GetMesh().vertices;
            var centers = new List<Vector3>();
            bool curveOffsetMatches = true;
            for (int v = 0; v + 3 < vertices.Length; v += 4)
            {
                Vector3 center = Vector3.zero;
                for (int i = 0; i < 4; i++)
                    center += caption.home.InverseTransformPoint(text.transform.TransformPoint(vertices[v + i])) * 0.25f;
                // Quads whose first two vertices nearly coincide have no width, such as spaces,
                // and are left out of the path check.
                if ((vertices[v + 1] - vertices[v]).sqrMagnitude < 0.01f) continue;
                centers.Add(center);
                float u = (center.x - caption.home.rect.xMin) / caption.home.rect.width;
                // ScreenCurveTop gives a fraction measured down from the top, so the expected y is
                // yMax minus that fraction plus the caption offset, times the height, at the
                // glyph's normalised horizontal position u.
                float expected = caption.home.rect.yMax - (MenuRainbowWave.ScreenCurveTop(u) + caption.belowRibbon) * caption.home.rect.height;
                curveOffsetMatches &= Mathf.Abs(center.y - expected) < 0.35f;
            }
            // At least 15 visible glyphs must be found and each centre must lie within 0.35 units
            // of the curve.
            Check(centers.Count >= 15 && curveOffsetMatches, "actual rendered caption glyph centres follow the same ribbon path below its left crest");
            // A vertical spread of more than 10 units between the highest and lowest glyph centres
            // counts as visibly curved.
            Check(centers.Count > 0 && System.Linq.Enumerable.Max(centers, c => c.y) - System.Linq.Enumerable.Min(centers, c => c.y) > 10, "rendered caption is visibly curved rather than a flat baseline");

            var logo = app.UI.GetComponentInChildren<HomePixelLogo>();
            var mesh = logo.canvasRenderer.GetMesh();
            // More than 100 vertices means the block quads were generated, and the white texture
            // shows no texture or atlas is bound.
            Check(mesh && mesh.vertexCount > 100 && logo.mainTexture == Texture2D.whiteTexture, "original HOP SLASH block glyphs render as a cached mesh without a font atlas or image asset");
        }

        private System.Collections.IEnumerator Capture(string name, int width = 1920, int height = 1080)
        {
            // Capturing after end of frame ensures the screenshot contains the fully rendered
            // current frame.
            yield return new WaitForEndOfFrame();
            var texture = ScreenCapture.CaptureScreenshotAsTexture();
            Check(texture.width == width && texture.height == height, name + " captured natively at " + width + "x" + height);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, name + ".png"), texture.EncodeToPNG());
            // The captured texture is destroyed right after encoding so repeated captures do not
            // accumulate texture memory.
            Destroy(texture);
        }

        private System.Collections.IEnumerator Start()
        {
            directory = System.IO.Path.Combine(GameStorage.Root, "HomeReference");
            System.IO.Directory.CreateDirectory(directory);
            report = System.IO.Path.Combine(directory, "home-reference-checks.txt");
            Application.logMessageReceived += Log;
            originalWidth = Screen.width;
            originalHeight = Screen.height;
            originalMode = Screen.fullScreenMode;
            originalInputSettings = UnityEngine.InputSystem.InputSystem.settings;
            // The active settings are replaced with a clone so changing the background behaviour
            // never alters the original settings object, which RestoreInput reinstates.
            UnityEngine.InputSystem.InputSystem.settings = Instantiate(originalInputSettings);
            // Ignoring focus lets queued pointer events be processed even when the game window is
            // not in the foreground.
            UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior = UnityEngine.InputSystem.InputSettings.BackgroundBehavior.IgnoreFocus;
            previousMouse = UnityEngine.InputSystem.Mouse.current;
            testMouse = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>("Home reference verification pointer");
            testMouse.MakeCurrent();
            // Making the test mouse current before disabling the old one keeps a current mouse
            // available throughout.
            if (previousMouse != null) UnityEngine.InputSystem.InputSystem.DisableDevice(previousMouse);

            // The app gets up to 180 unscaled seconds to exist, finish loading, and have a
            // selected clip; unscaled time keeps the timeout independent of time scale.
            double deadline = Time.unscaledTimeAsDouble + 180;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading || HopSlashApp.Instance.LibraryPreloading || !HopSlashApp.Instance.Selected?.clip) && Time.unscaledTimeAsDouble < deadline)
                yield return null;
            app = HopSlashApp.Instance;
            Check(app && !app.Busy && !app.SelectionLoading && !app.LibraryPreloading && app.Selected?.clip, "prepared real menu source is ready");
            // Without a ready clip the run ends here; originalSettings is still null, so Finish
            // leaves settings untouched.
            if (!app || !app.Selected?.clip) { Finish(); yield break; }
            // Settings are serialised before any change so Finish can overwrite them back exactly.
            originalSettings = JsonUtility.ToJson(app.Settings);
            app.Settings.fullscreen = false;
            app.Settings.fps = 60;
            app.Settings.vSync = false;
            app.Settings.master = 0;
            app.Settings.muteWhenUnfocused = false;
            // Colors and controls are specified; animation is verified separately through its user setting.
            app.Settings.reducedMotion = false;
            app.Settings.stage = 1;
            app.ApplySettings(false);
            // The 0.4 second waits that follow give the resolution change and Home navigation time
            // to settle before anything is measured.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.4f);
            app.GoHome();
            yield return new WaitForSecondsRealtime(0.4f);
            // The pointer is parked 12 pixels above the bottom centre of the screen, and selection
            // cleared, so no button starts hovered or focused.
            Queue(new Vector2(Screen.width * 0.5f, 12f));
            EventSystem.current.SetSelectedGameObject(null);
            yield return new WaitForSecondsRealtime(0.4f);
            // Forcing a canvas update makes rect sizes reflect the new resolution before layout is
            // measured.
            Canvas.ForceUpdateCanvases();
            AssertLayout("1920x1080 Home");
            AssertCaptionMesh();
            // Seven ribbon control points must match their listed heights within 0.0001 of the
            // screen fraction.
            foreach (var c in new[] {
                new Vector2(0f, .695f), new Vector2(.17f, .58f), new Vector2(.38f, .644f),
                new Vector2(.5f, .574f), new Vector2(.71f, .467f), new Vector2(.87f, .513f), new Vector2(1f, .477f) })
                Check(Mathf.Abs(MenuRainbowWave.ScreenCurveTop(c.x) - c.y) < .0001f, "reference ribbon control at x=" + c.x.ToString("0.00") + " matches its requested screen height");
            // Heights grow downward, so .71 lower than both neighbours marks a crest and .87
            // higher than both marks a dip after it.
            Check(MenuRainbowWave.ScreenCurveTop(.68f) > MenuRainbowWave.ScreenCurveTop(.71f) && MenuRainbowWave.ScreenCurveTop(.75f) > MenuRainbowWave.ScreenCurveTop(.71f) && MenuRainbowWave.ScreenCurveTop(.84f) < MenuRainbowWave.ScreenCurveTop(.87f) && MenuRainbowWave.ScreenCurveTop(.91f) < MenuRainbowWave.ScreenCurveTop(.87f), "right ribbon has the requested broad crest followed by a dip and a final rise");
            yield return Capture("home-reference-normal");

            var buttons = HomeButtons();
            if (buttons.Length != 4) { Finish(); yield break; }
            var play = buttons[0];
            var hitRect = (RectTransform)play.transform;
            var effect = play.GetComponent<HomeButtonTilt>();
            Vector2 originalPosition = hitRect.anchoredPosition, size = hitRect.sizeDelta;
            // The hover point sits in the upper-right of PLAY so the tilt has a clear direction;
            // the second point near the lower-left should reverse it.
            Vector2 corner = ScreenPoint(hitRect, .91f, .82f);
            Queue(corner);
            yield return new WaitForSecondsRealtime(0.4f);
            Check(effect.PointerHovered && effect.VisualScale > 1.05f && effect.TiltDegrees.sqrMagnitude > 5, "real menu pointer hover enlarges and tilts the PLAY button in perspective");
            // Hover effects must be purely visual: the Button's RectTransform keeps its original
            // position, size, unit scale and identity rotation.
            Check(hitRect.anchoredPosition == originalPosition && hitRect.sizeDelta == size && hitRect.localScale == Vector3.one && hitRect.localRotation == Quaternion.identity, "hover leaves Button position size scale rotation and input rectangle fixed");
            var hitResults = new System.Collections.Generic.List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = corner }, hitResults);
            Check(hitResults.Count > 0 && hitResults[0].gameObject == play.gameObject && System.Linq.Enumerable.All(hitResults, r => !r.gameObject.GetComponent<MenuRainbowWave>() && !r.gameObject.GetComponent<HomePixelLogo>() && !r.gameObject.GetComponent<HomeCurvedCaption>()), "real raycast reaches PLAY and decorative Home graphics do not intercept it");
            var surfaceVertices = play.GetComponent<NeonSurface>().canvasRenderer.GetMesh().vertices;
            // The visual surface is a single quad whose right edge extends more than 6 units past
            // the unchanged input rect.
            Check(surfaceVertices.Length == 4 && System.Linq.Enumerable.Max(surfaceVertices, v => v.x) > hitRect.rect.xMax + 6, "actual button surface vertices enlarge outside the stable input rectangle");
            Vector2 firstTilt = effect.TiltDegrees;
            yield return Capture("home-reference-hover-tilt");
            Queue(ScreenPoint(hitRect, .1f, .15f));
            yield return new WaitForSecondsRealtime(0.4f);
            // A negative dot product means the new tilt points roughly opposite the first.
            Check(Vector2.Dot(firstTilt, effect.TiltDegrees) < 0, "moving the real pointer across the button reverses its tilt direction");

            Queue(new Vector2(Screen.width * 0.5f, 12f));
            EventSystem.current.SetSelectedGameObject(null);
            // The longer 0.65 second wait allows the eased return to scale 1 and zero tilt to
            // complete.
            yield return new WaitForSecondsRealtime(0.65f);
            Check(!effect.PointerHovered && !effect.KeyboardFocused && Mathf.Abs(effect.VisualScale - 1) < .0001f && effect.TiltDegrees.sqrMagnitude < .0001f, "pointer exit smoothly restores the neutral scale and perspective");
            // Passing AxisEventData makes the selection arrive as navigation input, so the button
            // treats it as keyboard focus.
            EventSystem.current.SetSelectedGameObject(play.gameObject, new AxisEventData(EventSystem.current));
            yield return new WaitForSecondsRealtime(0.4f);
            Check(effect.KeyboardFocused && !effect.PointerHovered && effect.VisualScale > 1.05f && effect.TiltDegrees.sqrMagnitude < .0001f, "keyboard focus receives the same enlargement without a fabricated cursor tilt");
            // A down move event sent to PLAY should select the next button in the top-to-bottom
            // order.
            ExecuteEvents.Execute(play.gameObject, new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Down, moveVector = Vector2.down }, ExecuteEvents.moveHandler);
            yield return new WaitForSecondsRealtime(0.4f);
            Check(EventSystem.current.currentSelectedGameObject == buttons[1].gameObject && buttons[1].GetComponent<HomeButtonTilt>().KeyboardFocused, "keyboard down navigation moves from PLAY to MULTIPLAY");
            yield return Capture("home-reference-keyboard");

            // Reduced motion is switched on at runtime, without reapplying settings, and the
            // checks expect the tilt effect to follow it within 0.2 seconds.
            app.Settings.reducedMotion = true;
            EventSystem.current.SetSelectedGameObject(null);
            Queue(corner);
            yield return new WaitForSecondsRealtime(0.2f);
            // Under reduced motion hover scale must be exactly 1.015 within 0.0001 and tilt
            // exactly zero.
            Check(effect.PointerHovered && Mathf.Abs(effect.VisualScale - 1.015f) < .0001f && effect.TiltDegrees == Vector2.zero, "reduced motion keeps a small static hover emphasis and disables perspective motion");
            Queue(ScreenPoint(hitRect, .12f, .12f));
            yield return new WaitForSecondsRealtime(0.2f);
            Check(effect.TiltDegrees == Vector2.zero && Mathf.Abs(effect.VisualScale - 1.015f) < .0001f, "reduced motion never follows cursor motion with animated tilt");
            yield return Capture("home-reference-reduced-motion");

            app.Settings.reducedMotion = false;
            Queue(new Vector2(Screen.width * 0.5f, 12f));
            // The layout and caption checks are repeated at two further windowed resolutions, and
            // each capture must match that resolution.
            foreach (var resolution in new[] { new Vector2Int(1440, 900), new Vector2Int(1680, 720) })
            {
                Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.45f);
                app.GoHome();
                EventSystem.current.SetSelectedGameObject(null);
                yield return new WaitForSecondsRealtime(0.4f);
                Canvas.ForceUpdateCanvases();
                AssertLayout(resolution.x + "x" + resolution.y + " Home");
                AssertCaptionMesh();
                yield return Capture("home-reference-" + resolution.x + "x" + resolution.y, resolution.x, resolution.y);
            }
            Finish();
        }

        private void Finish()
        {
            Application.logMessageReceived -= Log;
            // Settings are restored only if they were snapshotted; they are reapplied and saved so
            // the changes above are not left behind.
            if (app && originalSettings != null)
            {
                JsonUtility.FromJsonOverwrite(originalSettings, app.Settings);
                app.ApplySettings(false);
                app.Settings.Save();
            }
            Screen.SetResolution(originalWidth, originalHeight, originalMode);
            RestoreInput();
            VerificationRunner.Active = previousActive;
            Check(!failed, "isolated home reference verification complete");
            // Outside the editor the process exits with 1 when any check failed and 0 otherwise.
            if (!Application.isEditor)
                Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }

        private void RestoreInput()
        {
            // Each field is cleared after restoring, so a second call, from OnDestroy after
            // Finish, does nothing more.
            if (testMouse != null && testMouse.added) UnityEngine.InputSystem.InputSystem.RemoveDevice(testMouse);
            testMouse = null;
            if (previousMouse != null && previousMouse.added) { UnityEngine.InputSystem.InputSystem.EnableDevice(previousMouse); previousMouse.MakeCurrent(); }
            previousMouse = null;
            if (originalInputSettings)
            {
                var current = UnityEngine.InputSystem.InputSystem.settings;
                UnityEngine.InputSystem.InputSystem.settings = originalInputSettings;
                // Only the clone created in Start is destroyed; the original settings object is
                // never destroyed here.
                if (current != originalInputSettings) Destroy(current);
                originalInputSettings = null;
            }
        }
        /// <summary>
        /// Destruction before Finish still unhooks the log handler and returns the input devices
        /// and settings.
        /// </summary>
        private void OnDestroy() { Application.logMessageReceived -= Log; RestoreInput(); }
    }
}
