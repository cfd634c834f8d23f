/*
 * A verification component that drives the settings screen with synthetic pointer clicks and
 * screenshots, and writes PASS or FAIL lines to a report file. It runs only when the isolated
 * profile is active and the launch flag is present. Start runs Run as a hand-flattened coroutine
 * stack, so nested capture routines execute inline and any thrown exception is recorded as a
 * failure instead of silently ending the run. Run waits for the app to become ready, snapshots the
 * settings as JSON, forces known values and disables input modules. It then checks RAINBOW gating,
 * the colour swatch's shader, clipping and culling, and the Appearance reset. Start then restores
 * the settings and input, and outside the editor quits with exit code 1 on any failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    // Explicit isolated-profile proof for the settings polish: outline-dependent RAINBOW
    // disablement/restoration, the opaque solid Colour preview, and exact partial scrolling under the viewport
    // top clip. The launch flag is local verification only.
    public sealed class UiSkyPolishVerification : MonoBehaviour
    {
        /// <summary>
        /// Lets reflection reach the non-public instance method RebuildSettings on GameUI.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        readonly List<string> checks = new();
        /// <summary>
        /// failed stays true once any check fails. originalSettings remains null if Run never gets
        /// past its wait, and Start uses that to skip restoring settings.
        /// </summary>
        string directory; string report; string originalSettings; HopSlashApp app; bool failed;
        /// <summary>
        /// Only modules that were enabled are recorded, so the restore re-enables exactly those.
        /// </summary>
        bool oldEnabled; BaseInputModule[] inputModules;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Both conditions are required; otherwise no verifier object is created.
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-ui-sky-polish")) return;
            VerificationRunner.Active = true;
            new GameObject("Explicit isolated UI polish verification").AddComponent<UiSkyPolishVerification>();
        }
        /// <summary>
        /// The whole report is rewritten after every check, so a crash partway through still leaves
        /// every result recorded so far.
        /// </summary>
        void Check(bool ok, string message) { failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + message); File.WriteAllLines(report, checks); }
        /// <summary>
        /// Subscribed in Start, so any error or exception logged during the run becomes a failure;
        /// warnings and plain logs are ignored.
        /// </summary>
        void Log(string message, string stack, LogType type) { if (type == LogType.Exception || type == LogType.Error) Check(false, "runtime: " + message); }
        /// <summary>
        /// Finds the first Text whose content equals the label, then the ToggleSwitch under that
        /// text's parent. A missing label throws, which Start records as a failure.
        /// </summary>
        ToggleSwitch Toggle(string label) => app.UI.GetComponentsInChildren<Text>().First(t => t.text == label).transform.parent.GetComponentInChildren<ToggleSwitch>();
        /// <summary>
        /// Delivers the click straight to the control's handler without going through input
        /// modules, so it still works while those modules are disabled.
        /// </summary>
        static void Click(ToggleSwitch control) => ExecuteEvents.Execute<IPointerClickHandler>(control.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
        /// <summary>
        /// Single throws when zero or several graphics carry this name.
        /// </summary>
        Graphic Swatch() => app.UI.GetComponentsInChildren<Graphic>().Single(g => g.name == "Saber colour preview");
        void Rebuild() => typeof(GameUI).GetMethod("RebuildSettings", Hidden).Invoke(app.UI, null);
        static Color Sample(Texture2D image, RectTransform rect, Vector2 local)
        {
            // Maps a viewport-local point to screen pixels with a null camera, then rounds and
            // clamps it, so an off-screen point reads the nearest edge pixel instead of throwing.
            Vector2 p = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(local));
            return image.GetPixel(Mathf.Clamp(Mathf.RoundToInt(p.x), 0, image.width - 1), Mathf.Clamp(Mathf.RoundToInt(p.y), 0, image.height - 1));
        }
        /// <summary>
        /// Largest per-channel gap, ignoring alpha; for example, (.16,.80,.60) against
        /// (.16,.70,.60) gives .10.
        /// </summary>
        static float Difference(Color a, Color b) => Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Max(Mathf.Abs(a.g - b.g), Mathf.Abs(a.b - b.b)));
        IEnumerator Capture(string name)
        {
            // Waiting for the end of the frame makes the capture contain the fully rendered UI.
            yield return new WaitForEndOfFrame();
            Texture2D fullHd = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(directory, name + "-1920x1080.png"), fullHd.EncodeToPNG()); Destroy(fullHd);
        }

        IEnumerator Run()
        {
            // Uses real time, so the 180-second limit is unaffected by timeScale.
            float deadline = Time.realtimeSinceStartup + 180f;
            // The assignment refreshes app every frame. The loop ends once an instance exists,
            // nothing is busy or loading, and the selection has a clip.
            while ((app = HopSlashApp.Instance) == null || app.Busy || app.SelectionLoading || app.LibraryPreloading || app.Selected?.clip == null)
            {
                if (Time.realtimeSinceStartup > deadline) { Check(false, "isolated bundled demo ready within 180 seconds"); yield break; }
                yield return null;
            }
            originalSettings = JsonUtility.ToJson(app.Settings); oldEnabled = app.enabled;
            // Forces a known state: muted, windowed, reduced motion, lowest quality and a custom
            // green saber colour, with outline and rainbow off so RAINBOW starts disabled.
            app.Settings.master = 0f; app.Settings.fullscreen = false; app.Settings.reducedMotion = true;
            app.Settings.quality = 0; app.Settings.customSaberColor = true; app.Settings.saberR = .16f;
            app.Settings.saberG = .80f; app.Settings.saberB = .60f; app.Settings.noteOutline = false;
            app.Settings.noteOutlineRainbow = false;
            app.ApplySettings(false);
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.5f);
            // Switches off real input so a stray mouse or keyboard event cannot change the
            // settings between synthetic clicks.
            inputModules = EventSystem.current.GetComponents<BaseInputModule>().Where(module => module.enabled).ToArray();
            foreach (BaseInputModule module in inputModules) module.enabled = false;
            app.UI.OpenSettings();
            yield return null;
            ToggleSwitch rainbow = Toggle("RAINBOW");
            Check(rainbow && !rainbow.GetComponent<Button>().IsInteractable(), "RAINBOW exists and cannot be operated while the outer outline is disabled");
            Click(rainbow);
            yield return null;
            Check(!app.Settings.noteOutlineRainbow, "actual pointer click on disabled RAINBOW cannot change its saved value");
            Click(Toggle("ノーツの輪郭を光らせる"));
            yield return null;
            // Looked up again because the outline click rebuilds the settings controls.
            rainbow = Toggle("RAINBOW");
            Check(app.Settings.noteOutline && rainbow.GetComponent<Button>().IsInteractable(), "outer outline ON immediately enables RAINBOW after the real settings rebuild");
            Click(rainbow);
            yield return null;
            // GameSettings.Load reads the saved profile, which proves persistence rather than only
            // an in-memory change.
            Check(app.Settings.noteOutlineRainbow && GameSettings.Load().noteOutlineRainbow, "RAINBOW pointer toggle persists to the isolated profile");
            Click(Toggle("ノーツの輪郭を光らせる"));
            yield return null;
            Check(!app.Settings.noteOutline && app.Settings.noteOutlineRainbow && !Toggle("RAINBOW").GetComponent<Button>().IsInteractable(), "outline OFF disables RAINBOW while remembering the player's rainbow preference");
            Click(Toggle("ノーツの輪郭を光らせる"));
            yield return null;
            Check(app.Settings.noteOutline && Toggle("RAINBOW").value && Toggle("RAINBOW").GetComponent<Button>().IsInteractable(), "re-enabling the outline restores the selected RAINBOW state");
            ScrollRect verticalScroll = Toggle("RAINBOW").GetComponentInParent<ScrollRect>();
            // A normalized position of 0 scrolls to the bottom for the capture; StopMovement keeps
            // inertia from moving it afterwards.
            verticalScroll.verticalNormalizedPosition = 0;
            verticalScroll.StopMovement();
            yield return null;
            yield return Capture("rainbow-enabled-settings");
            Graphic swatch = Swatch();
            RectTransform viewport = swatch.GetComponentInParent<ScrollRect>().viewport;
            Check(swatch is CircleGraphic && !(swatch is NeonSurface) && swatch.material.shader.name == "UI/Default", "colour preview uses the ordinary maskable solid circle rather than an expanded halo shader");
            Check(Difference(swatch.color, app.Settings.SaberColor) < .0001f && !swatch.raycastTarget, "colour preview retains the exact selected RGB and cannot intercept controls");
            ScrollRect scroll = swatch.GetComponentInParent<ScrollRect>();
            scroll.StopMovement(); app.enabled = false;
            // Distance from the content top to the swatch top. For example, parent y -400 and
            // swatch y -20 give 420, and a 60-unit swatch then places the content at 450, putting
            // its centre on the viewport top.
            float top = -((RectTransform)swatch.transform.parent).anchoredPosition.y - swatch.rectTransform.anchoredPosition.y;
            // Large positive scroll content offset = visible content moving upward. A window
            // with half the swatch exposed contains a partial circle clipped by the viewport.
            scroll.content.anchoredPosition = new Vector2(0, top + swatch.rectTransform.rect.height * .5f);
            Canvas.ForceUpdateCanvases(); yield return null; yield return new WaitForEndOfFrame();
            Texture2D visible = ScreenCapture.CaptureScreenshotAsTexture();
            // Swatch centre in viewport-local coordinates; only its x is reused below.
            Vector3 local = viewport.InverseTransformPoint(swatch.rectTransform.TransformPoint(swatch.rectTransform.rect.center));
            // Points 8 units below and above the viewport's local y of 0, which straddle its top
            // edge when the pivot lies on that edge.
            Vector2 inside = new(local.x, -8), outside = new(local.x, 8);
            Color insideColour = Sample(visible, viewport, inside);
            File.WriteAllBytes(Path.Combine(directory, "colour-preview-partial-1920x1080.png"), visible.EncodeToPNG());
            // Hiding the swatch and recapturing gives a baseline. The pixel above the clip must
            // match within .015, and the pixel below must differ by more than .12 and stay
            // green-dominant.
            swatch.enabled = false; Canvas.ForceUpdateCanvases(); yield return null; yield return new WaitForEndOfFrame();
            Texture2D withoutPreview = ScreenCapture.CaptureScreenshotAsTexture();
            Check(Difference(Sample(visible, viewport, outside), Sample(withoutPreview, viewport, outside)) < .015f, "partially scrolled colour preview contributes no body or halo pixels above the viewport");
            // At this deliberately extreme top-clip position the visible crescent keeps the
            // selected colour.
            Check(Difference(insideColour, Sample(withoutPreview, viewport, inside)) > .12f && insideColour.g > insideColour.r * 1.4f, "visible part of a partially scrolled green swatch keeps its selected colour instead of inverting");
            // The screenshot textures are destroyed to free them, and the swatch is re-enabled for
            // the culling test.
            Destroy(visible); Destroy(withoutPreview); swatch.enabled = true;
            // Scrolls a full height plus 16 past the top; with top 420 and height 60 that gives
            // 496, so the swatch is entirely above the viewport.
            scroll.content.anchoredPosition = new Vector2(0, top + swatch.rectTransform.rect.height + 16);
            Canvas.ForceUpdateCanvases(); yield return null;
            Check(swatch.canvasRenderer.cull, "fully scrolled colour preview is culled instead of floating beyond the viewport");
            yield return Capture("colour-preview-fully-scrolled");

            // Category 0 is the Appearance category named in the check below. Rebuild is invoked
            // so the toggles reflect the reset values.
            app.enabled = oldEnabled; app.Settings.ResetCategory(0); app.ApplySettings(false); Rebuild(); yield return null;
            Check(!app.Settings.noteOutline && !app.Settings.noteOutlineRainbow && !Toggle("RAINBOW").GetComponent<Button>().IsInteractable(), "Appearance reset clears both outline settings and disables RAINBOW");
            Check(Screen.width == 1920 && Screen.height == 1080, "three settings review captures are native Full HD");
        }

        IEnumerator Start()
        {
            directory = Path.Combine(GameStorage.Root, "UiSkyPolish"); Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "ui-sky-polish-checks.txt");
            Application.logMessageReceived += Log;
            // Nested enumerators are pushed onto this stack, so Capture runs inline without
            // StartCoroutine.
            var routines = new Stack<IEnumerator>(); routines.Push(Run());
            while (routines.Count > 0)
            {
                bool more; object current;
                // Only MoveNext and Current sit in the try block, because C# forbids yield return
                // inside a try that has a catch.
                try { more = routines.Peek().MoveNext(); current = more ? routines.Peek().Current : null; }
                catch (Exception e) { Check(false, "verification exception: " + e.GetBaseException().Message); break; }
                // A finished routine is disposed and popped, and its parent resumes on the next
                // loop pass in the same frame.
                if (!more) { (routines.Pop() as IDisposable)?.Dispose(); continue; }
                if (current is IEnumerator nested) { routines.Push(nested); continue; }
                // Any other yield value, such as null, WaitForEndOfFrame or a realtime wait, is
                // handed to Unity unchanged.
                yield return current;
            }
            while (routines.Count > 0) (routines.Pop() as IDisposable)?.Dispose();
            // Restores only when Run reached the snapshot; otherwise there is nothing to restore.
            if (app && originalSettings != null) { app.enabled = oldEnabled; app.UI.CloseSettings(); app.Settings = JsonUtility.FromJson<GameSettings>(originalSettings); app.ApplySettings(false); }
            if (inputModules != null) foreach (BaseInputModule module in inputModules) if (module) module.enabled = true;
            Check(!failed, "isolated native UI polish regression complete");
            Application.logMessageReceived -= Log;
            // In a player build the exit code reports the outcome; the editor is left running.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(gameObject);
        }
    }
}
