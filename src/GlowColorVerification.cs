/*
 * Runs an isolated, command-line-triggered UI verification against the live game, recording
 * PASS/FAIL lines, saving screenshots and quitting with a status code. Begin spawns the component
 * after scene load. Start waits for the app to load a clip, checks the library PLAY and map DELETE
 * buttons, builds temporary hover buttons through GameUI's private Button method, then passes that
 * MethodInfo to VerifyBounds for scroll-mask and halo pixel comparisons. Every Check call updates
 * the shared failed flag and checks list and rewrites the results file. GlyphCenter separately
 * recenters a text mesh vertically by its vertex extent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>Isolated production UI verification for button-template and rhythm-reactive glow behavior.</summary>
    public sealed class GlowColorVerification : MonoBehaviour
    {
        /// <summary>
        /// Lets reflection reach GameUI's non-public instance methods Frame, Button and MapContext;
        /// if a lookup finds nothing, the following Invoke throws.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Result lines in the order the checks run; the whole list is written after every Check.
        /// </summary>
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// Set on the first failing check and never cleared, so it drives the final summary check
        /// and the exit code.
        /// </summary>
        bool failed;
        /// <summary>
        /// Output folder assigned at the start of Start; Check writes into it, so no check may run
        /// before that assignment.
        /// </summary>
        string directory;

        /// <summary>
        /// Runs once after the first scene loads, and returns immediately unless storage is
        /// isolated and --verify-glow-colors is on the command line.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-glow-colors"))
                return;
            VerificationRunner.Active = true;
            new GameObject("Isolated native glow colors").AddComponent<GlowColorVerification>();
        }

        void Check(bool ok, string description)
        {
            // OR-assignment means a later pass cannot clear an earlier failure.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + description);
            // Rewrites the whole file each time instead of appending, so it always holds the
            // current list, even if the run stops partway.
            File.WriteAllLines(Path.Combine(directory, "glow-color-checks.txt"), checks);
        }

        IEnumerator Start()
        {
            directory = Path.Combine(GameStorage.Root, "GlowColors");
            Directory.CreateDirectory(directory);
            // Waits up to 180 unscaled seconds, one frame per pass, until the app exists, is idle,
            // has finished selection and library loading, and has a selected map with a clip.
            float deadline = Time.realtimeSinceStartup + 180f;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading ||
                    HopSlashApp.Instance.LibraryPreloading ||
                    !HopSlashApp.Instance.Selected?.clip) && Time.realtimeSinceStartup < deadline)
                yield return null;
            HopSlashApp app = HopSlashApp.Instance;
            // On timeout, records a single failure and exits with code 1 rather than checking a
            // half-loaded app.
            if (!app || !app.Selected?.clip) { Check(false, "prepared native demo"); Application.Quit(1); yield break; }
            // Mutes audio and fixes windowed mode, normal motion and 60 fps so captures are
            // repeatable; ApplySettings then applies these values.
            app.Settings.master = 0f; app.Settings.fullscreen = false; app.Settings.reducedMotion = false; app.Settings.fps = 60;
            app.ApplySettings(false);
            // The Full HD check near the end confirms this request took effect; the real-time
            // waits let screens settle before inspection.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.6f);
            app.GoLibrary();
            yield return new WaitForSecondsRealtime(.8f);
            Check(app.UI.GetComponentsInChildren<ScrollRect>().Any(s => s.viewport.GetComponent<GlowScrollMask>()), "actual library scroll uses a halo-aware mask without widening its content clip");
            // First throws if no button's child Text is exactly "PLAY  ›" with two spaces, so a
            // label change breaks this lookup.
            Button play = app.UI.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>()?.text == "PLAY  ›");
            NeonSurface primary = play.GetComponent<NeonSurface>();
            // Rainbow styling is recognised here as rhythmPulse together with a zero-alpha accent.
            Check(primary.rhythmPulse && primary.accent.a == 0f, "library PLAY keeps its explicitly rainbow rhythmic outline");
            // Opens the selected map's context screen through the private MapContext; the
            // one-frame yield lets its DELETE button exist before the lookup.
            typeof(GameUI).GetMethod("MapContext", Hidden).Invoke(app.UI, new object[] { app.Selected });
            yield return null;
            Button delete = app.UI.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>()?.text == "DELETE");
            NeonSurface danger = delete.GetComponent<NeonSurface>();
            Check(danger.noGlow && !danger.rhythmHover && !danger.rhythmPulse, "actual map DELETE has no halo or music-synchronized glow");
            // Red means accent red exceeds three times green; for example r=0.9, g=0.2 passes
            // because 0.9 > 0.6.
            Check(delete.GetComponent<HoldToConfirm>() && danger.accent.r > danger.accent.g * 3f, "actual map DELETE retains red contour and hold-to-confirm");
            // Simulates a left press held 0.15 s, then releases it with the same event data before
            // capturing, to show that holding does not switch glow back on.
            PointerEventData down = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            ExecuteEvents.Execute(delete.gameObject, down, ExecuteEvents.pointerDownHandler);
            yield return new WaitForSecondsRealtime(.15f);
            Check(!danger.rhythmHover && danger.noGlow, "holding DELETE cannot re-enable shared glow");
            ExecuteEvents.Execute(delete.gameObject, down, ExecuteEvents.pointerUpHandler);
            yield return null;
            yield return Capture("map-delete-no-glow");

            app.GoHome();
            yield return new WaitForSecondsRealtime(.3f);
            // The argument arrays must match the private Button signature in count and type
            // (parent, label, x, y, width, height, action, colour, an int and two bools) or Invoke
            // throws; the third button uses GameUI.Panel as its colour and is expected to stay
            // rainbow.
            RectTransform frame = (RectTransform)typeof(GameUI).GetMethod("Frame", Hidden).Invoke(app.UI, new object[] { "Glow color native review" });
            MethodInfo method = typeof(GameUI).GetMethod("Button", Hidden);
            Button blue = (Button)method.Invoke(app.UI, new object[] { frame, "BLUE", 150f, 225f, 400f, 70f, new Action(() => { }), new Color(.08f, .5f, 1f), 24, false, false });
            Button orange = (Button)method.Invoke(app.UI, new object[] { frame, "ORANGE", 150f, 335f, 400f, 70f, new Action(() => { }), new Color(1f, .3f, .06f), 24, false, false });
            Button rainbow = (Button)method.Invoke(app.UI, new object[] { frame, "RAINBOW", 150f, 445f, 400f, 70f, new Action(() => { }), GameUI.Panel, 24, false, false });
            // Pointer-enter puts all three in the hover state that the checks below read after 0.6
            // s.
            foreach (Button b in new[] { blue, orange, rainbow })
                ExecuteEvents.Execute(b.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
            yield return new WaitForSecondsRealtime(.6f);
            // Uses a ratio of 5; a kept accent of (0.08, 0.5, 1) passes because 1 > 5 × 0.08 =
            // 0.4.
            Check(blue.GetComponent<NeonSurface>().accent.b > blue.GetComponent<NeonSurface>().accent.r * 5f, "blue button retains blue accent while hovered");
            Check(orange.GetComponent<NeonSurface>().accent.r > orange.GetComponent<NeonSurface>().accent.b * 5f, "orange button retains orange accent while hovered");
            Check(rainbow.GetComponent<NeonSurface>().accent.a == 0f, "rainbow control does not acquire a solid accent");
            yield return new WaitForEndOfFrame();
            // Captured after WaitForEndOfFrame so the texture holds the finished frame; each
            // capture allocates a new texture, so it is destroyed after encoding.
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            Color bluePixel = Sample(blue, image), orangePixel = Sample(orange, image);
            // Rendered pixels need only a ratio of 2, looser than the accent checks above.
            Check(bluePixel.b > bluePixel.r * 2f, "rendered blue contour is blue instead of a rainbow sample");
            Check(orangePixel.r > orangePixel.b * 2f, "rendered orange contour is orange instead of a rainbow sample");
            File.WriteAllBytes(Path.Combine(directory, "solid-and-rainbow-hover.png"), image.EncodeToPNG());
            Destroy(image);
            Check(Screen.width == 1920 && Screen.height == 1080, "review images render natively at Full HD");
            Destroy(frame.gameObject);
            yield return VerifyBounds(app, method);
            // Records the overall verdict last; a player build exits with 0 or 1, while the editor
            // only removes this object.
            Check(!failed, "isolated glow color verification complete");
            if (!Application.isEditor)
                Application.Quit(failed ? 1 : 0);
            else
                Destroy(gameObject);
        }

        /// <summary>
        /// Lays out paired cases on a black frame: unmasked references, the same graphics inside
        /// scroll-mask viewports, shifted content, and a plain RectMask2D viewport as the
        /// strict-clip baseline. It captures one screenshot and compares pixels between matching
        /// local points.
        /// </summary>
        IEnumerator VerifyBounds(HopSlashApp app, MethodInfo buttonMethod)
        {
            RectTransform frame = (RectTransform)typeof(GameUI).GetMethod("Frame", Hidden).Invoke(app.UI, new object[] { "Native glow bounds review" });
            Image backdrop = frame.gameObject.AddComponent<Image>();
            backdrop.color = Color.black;
            // Keeps the backdrop out of raycasts so pointer handling on the test controls is
            // unaffected.
            backdrop.raycastTarget = false;
            // Builds a blue button with press motion off, hover forced to 1 and rhythmPulse on,
            // then marks vertices dirty so its mesh rebuilds with that state before capture.
            Button Clipped(Transform parent, float x, float y)
            {
                Button b = (Button)buttonMethod.Invoke(app.UI, new object[] { parent, "CONTENT MUST STAY CLIPPED", x, y, 310f, 70f, new Action(() => { }), new Color(.08f, .5f, 1f), 16, false, false });
                b.GetComponent<ButtonPressMotion>().enabled = false;
                NeonSurface surface = b.GetComponent<NeonSurface>();
                surface.hover = 1f;
                surface.rhythmPulse = true;
                surface.SetVerticesDirty();
                return b;
            }
            // A viewport the same 310×70 size as the buttons, carrying the scroll mask under test.
            RectTransform View(string name, float x, float y)
            {
                RectTransform view = Rect(name, frame, x, y, 310f, 70f);
                UiGlowBounds.AddScrollMask(view.gameObject);
                return view;
            }
            // Column x=720 stacks, top to bottom at y 215, 375, 555 and 725, the unmasked
            // reference, the flush copy, the copy shifted 40 units left, and the strict baseline
            // shifted the same way.
            Button defaultContent = Clipped(frame, 720f, 215f);
            RectTransform flushViewport = View("Flush viewport", 720f, 375f);
            Button flushContent = Clipped(flushViewport, 0f, 0f);
            RectTransform shiftedViewport = View("Content clipping viewport", 720f, 555f);
            Button shiftedContent = Clipped(shiftedViewport, -40f, 0f);
            shiftedContent.GetComponent<NeonSurface>().emphasis = 1f;
            shiftedContent.GetComponent<NeonSurface>().SetVerticesDirty();
            RectTransform strictViewport = Rect("Original content clip reference", frame, 720f, 725f, 310f, 70f);
            strictViewport.gameObject.AddComponent<RectMask2D>();
            Button strictContent = Clipped(strictViewport, -40f, 0f);
            strictContent.GetComponent<NeonSurface>().emphasis = 1f;
            strictContent.GetComponent<NeonSurface>().SetVerticesDirty();
            // Magenta probe from x −22 to −6 in the shifted viewport's left gutter; it must remain
            // clipped like ordinary content.
            RectTransform insideProbe = Rect("Ordinary clipped content", shiftedViewport, -22f, 15f, 16f, 40f);
            insideProbe.gameObject.AddComponent<Image>().color = Color.magenta;
            var queue = Halo(frame, 1160f, 215f);
            RectTransform flushQueueViewport = View("Queue flush viewport", 1160f, 375f);
            var flushQueue = Halo(flushQueueViewport, 0f, 0f);
            RectTransform offscreenViewport = View("Halo-only overlap viewport", 1160f, 555f);
            // Spans x −320 to −10, entirely left of its viewport, so only its halo can reach
            // inside.
            Button offscreenContent = Clipped(offscreenViewport, -320f, 0f);
            // Runs before any wait, confirming the mask adds no padding and leaves the viewport at
            // 310×70.
            Check(flushViewport.GetComponent<RectMask2D>().padding == Vector4.zero && flushViewport.rect.width == 310f && flushViewport.rect.height == 70f, "scroll mask keeps its original viewport and ordinary content bounds");
            yield return new WaitForSecondsRealtime(.15f);
            // Forces canvas rebuilds so the capture and the cached meshes read below reflect the
            // forced hover and emphasis.
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            float cachedHaloFlag = ClipFlag(shiftedContent.GetComponent<NeonSurface>());
            float ordinaryFlag = ClipFlag(strictContent.GetComponent<NeonSurface>());
            // The code treats a UV1 w of 8 or more as the scroll-clip flag; the masked shifted
            // copy must carry it and the RectMask2D copy must not.
            Check(cachedHaloFlag >= 8f && ordinaryFlag < 8f, "native cached quads carry the split scroll-clip flag in TexCoord1 / scroll=" + cachedHaloFlag + " ordinary=" + ordinaryFlag);
            RectTransform reference = (RectTransform)defaultContent.transform;
            RectTransform flushRect = (RectTransform)flushContent.transform;
            Rect r = reference.rect;
            // Points 8 units outside each edge midpoint; the flush copy has the same size, so the
            // same local point lands on the matching spot. Channel above 0.012 means a visible
            // halo, and Delta below 0.016 means the masked copy matches.
            Vector2[] points = { new Vector2(r.xMin - 8, r.center.y), new Vector2(r.xMax + 8, r.center.y), new Vector2(r.center.x, r.yMin - 8), new Vector2(r.center.x, r.yMax + 8) };
            Check(points.All(p => Channel(Sample(reference, p, image)) > .012f && Delta(Sample(reference, p, image), Sample(flushRect, p, image)) < .016f), "all four scroll-edge halos match the unclipped native reference");
            Vector2 deepHalo = new Vector2(r.xMin - 18, r.center.y);
            Check(Channel(Sample(reference, deepHalo, image)) > .003f && Delta(Sample(reference, deepHalo, image), Sample(flushRect, deepHalo, image)) < .016f, "halo continues smoothly beyond the old 16-unit cut line");
            // At 31 and 34 units out, the reference must already be near black (below 0.008).
            Check(Channel(Sample(reference, new Vector2(r.xMin - 31, r.center.y), image)) < .008f && Channel(Sample(reference, new Vector2(r.xMin - 34, r.center.y), image)) < .008f, "outer halo fades to the background before its quad ends");
            Rect rr = queue.rectTransform.rect;
            Vector2 qp = new Vector2(rr.xMin - 8, rr.center.y);
            Check(Channel(Sample(queue.rectTransform, qp, image)) > .012f && Delta(Sample(queue.rectTransform, qp, image), Sample(flushQueue.rectTransform, qp, image)) < .016f, "queue rainbow halo uses the same unclipped visual gutter");
            // Gutter points at the shifted viewport's vertical centre, 5 to 28 units left; they
            // must stay dark and match the RectMask2D baseline, so body, caption and probe are
            // still clipped there.
            Vector2[] innerPoints = { new Vector2(-5, -35), new Vector2(-10, -35), new Vector2(-20, -35), new Vector2(-28, -35) };
            Check(innerPoints.All(p => Channel(Sample(shiftedViewport, p, image)) < .008f && Delta(Sample(shiftedViewport, p, image), Sample(strictViewport, p, image)) < .008f), "bright accent-filled scrolled body, caption and ordinary image retain the original content clip across the halo gutter");
            // A point 10 units left of the viewport must be rejected by the mask's raycast test.
            Vector2 offscreenScreen = RectTransformUtility.WorldToScreenPoint(null, shiftedViewport.TransformPoint(new Vector2(-10, -35)));
            Check(!shiftedViewport.GetComponent<RectMask2D>().IsRaycastLocationValid(offscreenScreen, null), "halo gutter cannot intercept clicks outside the original viewport");
            bool trulyCulled = offscreenContent.GetComponent<NeonSurface>().canvasRenderer.cull;
            float remainingBody = Channel(Sample(offscreenViewport, new Vector2(3, -35), image));
            // The button wholly outside must stay unculled while its halo still lights the pixel 3
            // units inside the viewport.
            Check(!trulyCulled && remainingBody > .001f, "offscreen button body culls only after its remaining halo leaves the viewport / cull=" + trulyCulled + " pixel=" + remainingBody.ToString("F5"));
            float earlierTime = Time.timeSinceLevelLoad;
            // MeshBuilds is read before a 0.25 s wait; an unchanged count shows that no mesh
            // rebuild happened in that time.
            int queueBuilds = flushQueue.MeshBuilds;
            File.WriteAllBytes(Path.Combine(directory, "glow-bounds.png"), image.EncodeToPNG());
            Destroy(image);

            yield return new WaitForSecondsRealtime(.25f);
            Check(flushQueue.MeshBuilds == queueBuilds, "settled queue halo remains a cached quad while the shared music clock advances");
            yield return new WaitForEndOfFrame();
            Texture2D later = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(directory, "glow-bounds-after.png"), later.EncodeToPNG());
            Destroy(later);
            // Records both capture times with the round-trip "R" format and invariant culture, so
            // the JSON decimals parse the same in any locale.
            File.WriteAllText(Path.Combine(directory, "queue-gradient-capture-times.json"), "{\"beforeSeconds\":" + earlierTime.ToString("R", CultureInfo.InvariantCulture) + ",\"afterSeconds\":" + Time.timeSinceLevelLoad.ToString("R", CultureInfo.InvariantCulture) + "}");
            Destroy(frame.gameObject);
        }

        /// <summary>
        /// Reads one pixel 1 px right of the button's left-edge midpoint (halfway between world
        /// corners 0 and 1), where the contour is drawn.
        /// </summary>
        static Color Sample(Button b, Texture2D texture)
        {
            Vector3[] corners = new Vector3[4]; ((RectTransform)b.transform).GetWorldCorners(corners);
            Vector2 p = RectTransformUtility.WorldToScreenPoint(null, (corners[0] + corners[1]) * .5f);
            return texture.GetPixel(Mathf.Clamp(Mathf.RoundToInt(p.x + 1), 0, texture.width - 1), Mathf.Clamp(Mathf.RoundToInt(p.y), 0, texture.height - 1));
        }

        /// <summary>
        /// Anchors and pivot sit at the parent's top-left and y is negated, so positive y moves
        /// down; y=215 gives anchoredPosition.y = −215.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        static LobbyNextOutlineGraphic Halo(Transform parent, float x, float y)
        {
            var halo = Rect("Queue halo", parent, x, y, 310f, 70f).gameObject.AddComponent<LobbyNextOutlineGraphic>();
            halo.radius = 8f; halo.color = Color.white;
            return halo;
        }

        /// <summary>
        /// Largest absolute RGB difference, ignoring alpha; (0.10, 0.20, 0.30) against (0.11, 0.18,
        /// 0.30) gives 0.02.
        /// </summary>
        static float Delta(Color a, Color b)
        {
            return Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Abs(a.g - b.g), Mathf.Abs(a.b - b.b));
        }
        /// <summary>
        /// Maps a local point through world space to screen pixels, then clamps the indices to the
        /// texture bounds.
        /// </summary>
        static Color Sample(RectTransform rect, Vector2 local, Texture2D texture)
        {
            Vector2 p = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(local));
            return texture.GetPixel(Mathf.Clamp(Mathf.RoundToInt(p.x), 0, texture.width - 1), Mathf.Clamp(Mathf.RoundToInt(p.y), 0, texture.height - 1));
        }

        IEnumerator Capture(string name)
        {
            yield return new WaitForEndOfFrame();
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            Destroy(image);
        }

        /// <summary>
        /// Brightest RGB channel, used as a simple brightness measure; alpha is ignored.
        /// </summary>
        static float Channel(Color color) { return Mathf.Max(color.r, Mathf.Max(color.g, color.b)); }
        /// <summary>
        /// Returns −1 when there is no mesh or no UV1 data, which stays below the threshold of 8
        /// used above; only the first vertex's w is read.
        /// </summary>
        static float ClipFlag(Graphic graphic)
        {
            Mesh mesh = graphic.canvasRenderer.GetMesh();
            if (!mesh)
                return -1;
            var flags = new List<Vector4>();
            mesh.GetUVs(1, flags);
            return flags.Count > 0 ? flags[0].w : -1;
        }
    }

    /// <summary>Centers a shaped glyph mesh by its measured ink rather than font ascent/descent metrics.</summary>
    [RequireComponent(typeof(Text))]
    public sealed class GlyphCenter : BaseMeshEffect
    {
        /// <summary>
        /// Finds the lowest and highest vertex y, then shifts every vertex so their midpoint meets
        /// the rect's centre; with the centre at 0 and ink from −10 to 30, the midpoint is 10 and
        /// the shift is −10. X is left unchanged.
        /// </summary>
        public override void ModifyMesh(VertexHelper mesh)
        {
            if (!IsActive() || mesh.currentVertCount == 0) return;
            UIVertex vertex = default;
            float minimum = float.PositiveInfinity, maximum = float.NegativeInfinity;
            for (int i = 0; i < mesh.currentVertCount; i++)
            {
                mesh.PopulateUIVertex(ref vertex, i);
                minimum = Mathf.Min(minimum, vertex.position.y);
                maximum = Mathf.Max(maximum, vertex.position.y);
            }
            RectTransform rect = (RectTransform)transform;
            float shift = rect.rect.center.y - (minimum + maximum) * .5f;
            // A second pass is needed because the shift is known only after every vertex has been
            // scanned.
            for (int i = 0; i < mesh.currentVertCount; i++)
            {
                mesh.PopulateUIVertex(ref vertex, i);
                vertex.position.y += shift;
                mesh.SetUIVertex(vertex, i);
            }
        }
    }
}
