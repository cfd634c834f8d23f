/*
 * Runs an in-game verification pass when the game is launched with --verify-hopslash. A runner
 * object is spawned after the scene loads, and its routines drive the real app through its UI,
 * settings and stage, recording each expectation through Check and saving screenshots through
 * Capture. ArtworkChecks writes generated PNG fixtures into the output folder and steps through
 * the image browser. SaberBeyondOuterNotes and ExpandedChecks sweep settings and stage state
 * without yielding. RevisionChecks walks the library, collections and settings screens. Waits are
 * bounded by realtime deadlines, so a stalled load fails its check instead of hanging the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HopSlash
{
    public partial class VerificationRunner : MonoBehaviour
    {
        public static bool Active;
        HopSlashApp app;
        /// <summary>
        /// Folder that receives the generated artwork PNG and the thumbnail fixture folder; it must
        /// be set before ArtworkChecks runs.
        /// </summary>
        string output;
        bool autoplay;
        SlashNote aimed;
        bool swung;
        float maxAudioDrift;
        InputSettings originalInputSettings;
        Mouse testMouse;
        Mouse previousMouse;
        string savedSettings;
        string savedManifest;
        string savedFolder;
        string savedImageFolder;
        string savedCollections;
        string savedHistory;
        string savedHistoryBackup;
        bool capturedCollections;
        List<SongEntry> savedSongs;

        /// <summary>
        /// Runs once after the first scene loads; without the flag it returns at once, so normal
        /// launches never get a runner.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AutoStart()
        {
            // LINQ Contains compares whole arguments, so only the exact token matches; a form such
            // as --verify-hopslash=1 would not start the run.
            if (!Environment.GetCommandLineArgs().Contains("--verify-hopslash")) return;
            new GameObject("Explicit verification run").AddComponent<VerificationRunner>();
        }

        /// <summary>
        /// Expects a fresh audio draft to be selected on the CREATE screen. It imports a generated
        /// 96x48 image, then builds a folder with a landscape and a portrait fixture to test the
        /// thumbnail grid, and finally cancels the browser. The artwork path is read after the
        /// import, so the cancel check compares against the imported image.
        /// </summary>
        IEnumerator ArtworkChecks()
        {
            Check(app.Selected.difficultyMask == 0, "New audio draft starts with no difficulty selected");
            var intended = new Texture2D(96, 48, TextureFormat.RGBA32, false);
            // Red runs from 0 at x=0 to 1 at x=95, and green from 0 to 1 up the rows, so every
            // pixel differs; the width of 96 is what the CREATE preview check looks for.
            for (var y = 0; y < 48; y++) for (var x = 0; x < 96; x++) intended.SetPixel(x, y, new Color(x / 95f, y / 47f, .35f));
            intended.Apply();
            var path = Path.Combine(output, "artwork-input.png");
            // Only the PNG bytes are needed, so the texture is destroyed straight away to free its
            // native memory.
            File.WriteAllBytes(path, intended.EncodeToPNG()); Destroy(intended);
            yield return Click("Button SELECT IMAGE");
            Check(app.UI.transform.Find("Image browser") != null, "CREATE opens a local image picker");
            // Typing the full path into the path field skips folder navigation entirely.
            app.UI.GetComponentsInChildren<InputField>().First(f => f.name == "Input フォルダー / 画像ファイルのパス").text = path;
            yield return Click("Button 開く");
            var deadline = Time.realtimeSinceStartup + 5f;
            while (!(app.UI.GetComponentInChildren<FileImagePreview>()?.Ready ?? true) && Time.realtimeSinceStartup < deadline) yield return null;
            // Short pause so the decoded preview is drawn before the screenshot is taken.
            yield return new WaitForSecondsRealtime(.2f);
            Check((app.UI.GetComponentInChildren<FileImagePreview>()?.Ready ?? false) && app.UI.transform.Find("Image browser").gameObject.activeInHierarchy,
                "Image preview is visible inside the file browser before importing");
            yield return Capture("revision-image-browser-preview.png");
            yield return Click("Button この画像を設定");
            // The width of 96 picks out the imported fixture rather than any other cover.
            Check(app.UI.GetComponentsInChildren<CoverImage>().Any(c => c.artwork && c.artwork.width == 96), "Optional artwork decodes and previews in CREATE");
            yield return Capture("revision-create-artwork.png");
            var selectedArtwork = app.Selected.imagePath;
            var thumbnailFolder = Path.Combine(output, "Thumbnail fixtures");
            Directory.CreateDirectory(thumbnailFolder);
            // Overwrite is on, so a rerun with the folder already present does not throw.
            File.Copy(path, Path.Combine(thumbnailFolder, "Landscape.png"), true);
            // At 24x48 this fixture is 1:2, against the landscape copy's 2:1, so both orientations
            // reach the thumbnail grid.
            var portrait = new Texture2D(24, 48, TextureFormat.RGBA32, false);
            for (var y = 0; y < 48; y++) for (var x = 0; x < 24; x++) portrait.SetPixel(x, y, new Color(.1f, x / 24f, y / 48f));
            portrait.Apply(); File.WriteAllBytes(Path.Combine(thumbnailFolder, "Portrait.png"), portrait.EncodeToPNG()); Destroy(portrait);
            app.UI.AudioBrowser(thumbnailFolder, true);
            // One frame lets the browser build its grid before ReadyCount is polled.
            yield return null;
            deadline = Time.realtimeSinceStartup + 6f;
            while (app.UI.GetComponentInChildren<BrowserThumbnailGrid>()?.ReadyCount < 2 && Time.realtimeSinceStartup < deadline) yield return null;
            Check(app.UI.GetComponentInChildren<BrowserThumbnailGrid>()?.ReadyCount == 2, "Image files appear as landscape and portrait thumbnails before either is selected");
            yield return Capture("v9-image-thumbnail-grid.png");
            // File rows keep the "Audio file" prefix even when they list images.
            yield return Click("Audio file Landscape.png");
            deadline = Time.realtimeSinceStartup + 5f;
            while (!(app.UI.GetComponentInChildren<FileImagePreview>()?.Ready ?? false) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(app.UI.GetComponentInChildren<FileImagePreview>()?.Ready ?? false, "Clicking a file row previews its image before confirmation");
            yield return Click("Button キャンセル");
            Check(app.Selected.imagePath == selectedArtwork, "Cancelling the image browser leaves the existing artwork unchanged");
        }

        /// <summary>
        /// Tries four combinations (FOV 60 or 90 × hit distance 2.8 or 5) at note size 1.15. For
        /// each, it drives the saber to the middle of every screen edge and requires the blade to
        /// pass the outermost note by a scaled margin. The settings are restored before it returns.
        /// </summary>
        bool SaberBeyondOuterNotes()
        {
            // The JSON round trip keeps a separate copy, so the edits made during the sweep cannot
            // change the values that are restored.
            var originalSettings = JsonUtility.ToJson(app.Settings);
            // Results are combined with &=, so one miss makes the result false while the remaining
            // combinations still run.
            var allVisible = true;
            foreach (var fov in new float[]{60f, 90f})
                foreach (var distance in new float[]{2.8f, 5f})
                {
                    app.Settings.fov = fov;
                    app.Settings.hitDistance = distance;
                    app.Settings.noteSize = 1.15f;
                    app.ApplySettings(false);
                    var scale = app.Stage.LayoutScale;
                    // The margin grows with LayoutScale; at a scale of 2 the blade must clear the
                    // note by 1.518.
                    var margin = .759f * scale;
                    // Two opposite outer notes: the lower-left one is checked against the bottom
                    // and left edges, and the upper-right one against the top and right edges.
                    var lowerLeft = app.Stage.NotePosition(new SlashNote{x = -1.725f, y = .9f}, 0f);
                    var upperRight = app.Stage.NotePosition(new SlashNote{x = 1.725f, y = 3.2f}, 0f);
                    // Pointer at the bottom centre: the blade start must sit below the lower-left
                    // note by the margin.
                    app.Stage.Saber(new Vector2(Screen.width * .5f, 0f), true);
                    allVisible &= app.Stage.BladeStart.y < lowerLeft.y - margin;
                    app.Stage.Saber(new Vector2(Screen.width * .5f, Screen.height), true);
                    allVisible &= app.Stage.BladeStart.y > upperRight.y + margin;
                    app.Stage.Saber(new Vector2(0f, Screen.height * .5f), true);
                    // Whichever blade end lies further left is compared, so the check does not
                    // depend on which end points outward.
                    allVisible &= Mathf.Min(app.Stage.BladeStart.x, app.Stage.BladeEnd.x) < lowerLeft.x - margin;
                    app.Stage.Saber(new Vector2(Screen.width, Screen.height * .5f), true);
                    allVisible &= Mathf.Max(app.Stage.BladeStart.x, app.Stage.BladeEnd.x) > upperRight.x + margin;
                }
            app.Stage.Saber(Vector2.zero, false);
            // Restoring alone is not enough; ApplySettings must run again so the stage layout
            // returns to the player's values.
            app.Settings = JsonUtility.FromJson<GameSettings>(originalSettings);
            app.ApplySettings(false);
            return allVisible;
        }

        /// <summary>
        /// Runs without yielding and leaves stage 0 (GLACIER) active. The ArchitectureStage found
        /// at the start is reused after every stage switch, so it must survive ApplySettings.
        /// </summary>
        void ExpandedChecks()
        {
            ScoringAndFlowChecks();
            Check(SaberBeyondOuterNotes(), "Blade moves beyond every outer note edge at minimum/maximum FOV and distance");
            // Samples the entrance curve: above 10 at time 0, still falling between 0.1 and 0.2,
            // and under 0.001 by 0.3.
            Check(StageRenderer.EntryHeight(0f) > 10f && StageRenderer.EntryHeight(.1f) > StageRenderer.EntryHeight(.2f) && StageRenderer.EntryHeight(.3f) < .001f,
                "Note entrances descend rapidly and decelerate into position");
            var architecture = FindAnyObjectByType<ArchitectureStage>();
            app.Settings.stage = 0; app.ApplySettings(false);
            Check(architecture.Fog == Color.black && RenderSettings.skybox.GetFloat("_Stars") == 0f &&
                !architecture.GetComponentsInChildren<Renderer>().Any(r => r.name.Contains("handrail") || r.name.Contains("Suspended lane")),
                "GLACIER has a black sky and no deck or handrails");
            // Frames are matched by name prefix. The query is lazy, so Count and All each
            // enumerate it again.
            var frames = architecture.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("GLACIER continuous"));
            Check(frames.Count() == 28 && frames.All(t => Mathf.Abs(t.position.y - app.Stage.Camera.transform.position.y) < .001f &&
                Mathf.Abs(t.position.x) < .001f), "GLACIER viewpoint passes through the centre of every frame");
            var mesh = architecture.GetComponentsInChildren<MeshFilter>().First(f => f.name == "Angular structure").sharedMesh;
            // A unit normal whose largest component exceeds 0.999 lies within about 2.56 degrees
            // of an axis, so every face must be axis-aligned.
            Check(mesh.normals.All(n => Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z)) > .999f), "GLACIER has square corners and flat machined faces");
            app.Settings.stage = 1; app.ApplySettings(false);
            // The lanterns are counted under the architecture object even while OCEAN is selected.
            Check(FindAnyObjectByType<OceanStage>() && RenderSettings.skybox.GetFloat("_Stars") == 1f &&
                architecture.GetComponentsInChildren<Renderer>().Count(r => r.name == "Warm paper light") == 176,
                "OCEAN contains stars, wave geometry and 176 floating lanterns");
            var ocean = FindAnyObjectByType<OceanStage>(); var travel = ocean.Travel;
            // A quarter-second tick at 2.7 metres per second should move the ocean 0.675.
            architecture.Tick(.25f, 0f, 0f, true);
            Check(Mathf.Abs(ocean.Travel - travel - .675f) < .001f, "OCEAN travels at GLACIER's 2.7 metres per second");
            Check(RenderSettings.skybox.GetTexture("_MoonTex") != null, "Stationary moon uses the NASA lunar albedo map");
            app.Settings.stage = 0; app.ApplySettings(false);
            // Directory.GetFiles throws when the Cache folder does not exist, so the folder must
            // be present before this runs.
            var cacheFolder = Path.Combine(GameStorage.Root, "Cache"); var allCachedChartsCompliant = true; var cachedChartCount = 0;
            foreach (var file in Directory.GetFiles(cacheFolder, "*-v5.json"))
            {
                // Files without events are skipped and not counted toward the two-song minimum.
                var analysis = JsonUtility.FromJson<SongAnalysis>(File.ReadAllText(file)); if (analysis.events == null) continue;
                // Difficulties 0 to 6 cover the seven named in the check message.
                foreach (var difficulty in Enumerable.Range(0, 7)) allCachedChartsCompliant &= CenterRecovery(ChartGenerator.Generate(analysis, difficulty, 0f, true));
                cachedChartCount++;
            }
            // Fewer than two counted songs fails the check even when every chart complies.
            Check(allCachedChartsCompliant && cachedChartCount >= 2, "All " + cachedChartCount + " cached songs exclude the central pair at all seven difficulties");
            var fragmentMotionMatches = true;
            foreach (var direction in new[]{Vector3.up, Vector3.down, Vector3.left, Vector3.right})
                foreach (var side in new[]{-1f, 1f})
                    fragmentMotionMatches &= Vector3.Dot(StageRenderer.FragmentVelocity(direction, Vector3.Cross(direction, Vector3.forward), side), direction) > 7f;
            Check(fragmentMotionMatches, "Both broken halves inherit momentum toward the sword exit direction");
            Check(!GameSettings.CutSoundNames.Contains("DIGITAL") && Resources.Load<AudioClip>("Audio/CutSlash") is { length: > .3f }, "DIGITAL is replaced with the supplied SLASH sound");
            // 4000 samples are read as 2 channels at 1000 frames per second, which gives 2
            // seconds. Frames 500 to 999 hold opposite-sign left and right values, so a summed
            // mono signal would cancel to zero. The audible end must still be found at frame 1000,
            // that is 1.0 seconds, within 0.021.
            var singleBeep = new float[4000]; for (var i = 500; i < 1000; i++) { singleBeep[i * 2] = .005f; singleBeep[i * 2 + 1] = -.005f; }
            Check(Mathf.Abs(AudioTail.FindAudibleEnd(singleBeep, 2, 1000) - 1f) < .021f, "Trailing silence detection preserves quiet stereo audio despite phase cancellation");
            // Sample 3800 is frame 1900, at 1.9 seconds. This lone later sound must push the end
            // past 1.9, so the silent gap from 1.0 to 1.9 seconds cannot count as the finish.
            singleBeep[3800] = .01f;
            Check(AudioTail.FindAudibleEnd(singleBeep, 2, 1000) > 1.9f, "Silence inside a song does not trigger an early finish");
        }

        /// <summary>
        /// Needs the library screen to be open and a song with id "edamame" in app.Songs. Loading
        /// that song may take up to 75 seconds. The routine ends by resetting settings to defaults
        /// and reopening the library.
        /// </summary>
        IEnumerator RevisionChecks()
        {
            yield return new WaitForSecondsRealtime(.8f);
            var page = app.UI.transform.Find("Library");
            var first = app.Selected;
            // Preview is paused and menuPlayback is switched off first, so the later check proves
            // that selecting the song turned them back on.
            app.Settings.menuPlayback = false; app.MenuMusic.Pause();
            var expanded = app.Songs.First(s => s.id == "edamame"); app.ChooseSong(expanded);
            Check(app.ScreenState == GameScreen.Library && app.UI.transform.Find("Library") == page, "Song loading preserves the library page and its fixed chrome");
            yield return null;
            // This also passes when loading finished within the single frame, because it accepts
            // either no difficulty buttons or no loading in progress.
            Check(!app.UI.GetComponentsInChildren<Button>().Any(b => b.name.StartsWith("Difficulty ")) || !app.SelectionLoading,
                "Difficulties are hidden while a song loads");
            var deadline = Time.realtimeSinceStartup + 75f;
            while (app.SelectionLoading && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(.9f);
            Check(app.Selected == expanded && app.MenuMusic.isPlaying && app.Settings.menuPlayback,
                "Selecting a song automatically resumes its preview");
            Check(app.UI.GetComponentsInChildren<Button>().Count(b => b.name.StartsWith("Difficulty ")) == 5,
                "Exactly five difficulties expand after loading");
            Check(app.UI.transform.Find("Library") == page, "Selection completion does not rebuild the screen");
            var chosen = app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Map " + expanded.id);
            var neighbours = app.UI.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Map ") && b != chosen);
            // Every other map button must be anchored at least 20 units to the right of the chosen
            // one.
            Check(neighbours.All(b => ((RectTransform)b.transform).anchoredPosition.x > ((RectTransform)chosen.transform).anchoredPosition.x + 20f),
                "Selected song extends left; surrounding songs step back");
            yield return Capture("revision-library.png");
            var scroll = chosen.GetComponentInParent<SmoothScrollRect>(); scroll.StopMovement();
            // Keeps at least 80 units of scroll room below; for example, content 1000 tall in a
            // 600 viewport gives min(150, 320) = 150.
            scroll.content.anchoredPosition = new Vector2(0f, Mathf.Min(150f,
                scroll.content.rect.height - scroll.viewport.rect.height - 80f));
            var beforeWheel = scroll.content.anchoredPosition.y;
            // A scrollDelta of -1 is one wheel notch; the content must not move on that same call.
            scroll.OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0f, -1f) });
            Check(Mathf.Abs(scroll.content.anchoredPosition.y - beforeWheel) < .01f,
                "Mouse wheel does not jump immediately between rows");
            yield return new WaitForSecondsRealtime(.055f); var partialWheel = scroll.content.anchoredPosition.y;
            yield return new WaitForSecondsRealtime(.45f); var settledWheel = scroll.content.anchoredPosition.y;
            // After 55 ms the content must have moved partway, and after another 450 ms further
            // on, with less than 31 units of travel in total.
            Check(partialWheel > beforeWheel && settledWheel > partialWheel && settledWheel - beforeWheel < 31f,
                "Wheel scrolling moves continuously and settles without snapping");

            var footerButtons = app.UI.GetComponentsInChildren<Button>()
                .Where(b => new[]{"Button ‹  BACK","Button MODS","Button PRACTICE","Button PLAY  ›"}.Contains(b.name)).ToArray();
            // Centres are compared in world space, so parents with different layouts still line up
            // within 0.6.
            var footerCentres = footerButtons.Select(b => b.transform.TransformPoint(((RectTransform)b.transform).rect.center).y).ToArray();
            Check(footerButtons.Length == 4 && footerCentres.Max() - footerCentres.Min() < 0.6f, "Footer buttons share the same vertical centre");
            var slider = app.UI.GetComponentsInChildren<Slider>().First(s => s.name == "Menu volume slider");
            Check(slider.targetGraphic is CircleGraphic, "Menu volume thumb is round");
            var mods = footerButtons.First(b => b.name == "Button MODS"); var press = mods.GetComponent<ButtonPressMotion>();
            var rect = (RectTransform)mods.transform; var origin = rect.anchoredPosition;
            press.OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            yield return new WaitForSecondsRealtime(.08f);
            // The pressed surface must pass halfway after 80 ms while anchoredPosition stays
            // unchanged, so the clickable area never shifts.
            Check(((GlassSurface)mods.targetGraphic).press > .5f && rect.anchoredPosition == origin,
                "Button surface presses inward while its hit rectangle stays fixed");
            press.OnPointerUp(new PointerEventData(EventSystem.current));
            yield return new WaitForSecondsRealtime(.2f);
            Check(((GlassSurface)mods.targetGraphic).press < .01f, "Button release eases back to rest");

            // Six random hex characters keep reruns from colliding with collections left behind
            // earlier, which would trip the duplicate-name rule.
            var nameA = "QA collection " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var nameB = nameA + " B";
            yield return Click("Button +");
            app.UI.GetComponentsInChildren<InputField>().First(f => f.name == "Input 新しいコレクション名").text = nameA;
            yield return Click("Button CREATE");
            Check(app.Collections.items.Any(c => c.name == nameA), "Collection manager creates a named collection");
            app.UI.GetComponentsInChildren<InputField>().First(f => f.name == "Input 新しいコレクション名").text = nameB;
            yield return Click("Button CREATE");
            var a = app.Collections.items.First(c => c.name == nameA);
            var b = app.Collections.items.First(c => c.name == nameB);
            app.Collections.SetMembership(a, first.id, true); app.Collections.SetMembership(b, first.id, true);
            // The collections are reloaded from disk, so this proves saved membership and not just
            // in-memory state.
            Check(MapCollections.Load().items.Count(c => new[]{a.id,b.id}.Contains(c.id) && c.songIds.Contains(first.id)) == 2, "One song persists in multiple collections simultaneously");
            yield return Capture("revision-collections.png");
            // The second rename must fail because collection b already holds nameB; &&
            // short-circuits, so it is only tried when the first rename succeeds.
            Check(app.Collections.Rename(a, nameA + " renamed") && !app.Collections.Rename(a, nameB), "Collection rename persists and duplicate names are rejected");
            app.Collections.SetMembership(a, first.id, false);
            Check(!a.songIds.Contains(first.id) && b.songIds.Contains(first.id), "Removing membership leaves other collections intact");
            // The song count is taken before removal so the check below can show that deleting
            // collections removes no songs.
            var songCount = app.Songs.Count; app.Collections.Remove(a); app.Collections.Remove(b);
            Check(app.Songs.Count == songCount && File.Exists(first.path) && !MapCollections.Load().items.Any(c => c.id == a.id || c.id == b.id), "Deleting collections keeps song audio and maps intact");
            app.UI.ClosePopup(); app.ChooseSong(first);
            while (app.SelectionLoading) yield return null;
            yield return new WaitForSecondsRealtime(.5f);

            app.UI.OpenSettings(); yield return Click("Button INPUT");
            Check(!app.UI.GetComponentsInChildren<Slider>().Any(s => s.name.Contains("ソード RED")), "RGB controls are absent from INPUT");
            yield return Click("Button APPEARANCE");
            Check(app.UI.GetComponentsInChildren<Slider>().Count(s => s.name.Contains("ソード ")) == 3 && app.UI.GetComponentsInChildren<Image>().Any(i => i.name == "Saber colour preview"), "APPEARANCE contains RGB sliders and an inline colour preview");
            yield return Capture("revision-visual-settings.png");
            // Every one of the eight colour indices is applied in turn before the palette is
            // checked for eight distinct entries.
            foreach (var colour in Enumerable.Range(0, 8)) { app.Settings.noteColor = colour; app.ApplySettings(false); }
            Check(GameSettings.NoteColors.Distinct().Count() == 8, "Eight distinct note material colours are available");
            var architecture = app.Stage.GetComponentInChildren<ArchitectureStage>();
            if (!architecture) architecture = FindAnyObjectByType<ArchitectureStage>();
            // Two flashes produce three readings, and each reading must differ from the one before
            // it.
            var firstFlash = architecture.LightColor; architecture.FlashColor(); var secondFlash = architecture.LightColor; architecture.FlashColor();
            Check(firstFlash != secondFlash && secondFlash != architecture.LightColor, "Each destruction flash advances the rainbow light colour");
            yield return Click("Button DISPLAY");
            yield return Click("Button UNLIMITED");
            Check(app.Settings.fps == -1 && Application.targetFrameRate == -1 && QualitySettings.vSyncCount == 0, "Unlimited frame rate disables the cap and vertical sync");
            // Setting the slider value fires its change handler, so the camera FOV is read
            // immediately without waiting a frame.
            var fov = app.UI.GetComponentsInChildren<Slider>().First(s => s.name == "視野角 slider"); fov.value = 60; Check(app.Stage.Camera.fieldOfView == 60f, "FOV supports 60 degrees");
            fov.value = 90; Check(app.Stage.Camera.fieldOfView == 90f, "FOV supports 90 degrees");

            // Skipped in the editor, where Screen size reflects the game view rather than the
            // display.
            if (!Application.isEditor)
            {
                app.Settings.fullscreen = true; app.ApplySettings(false);
                yield return new WaitForSecondsRealtime(1.5f);
                // Requires the screen to match the display's native resolution and the camera to
                // cover the full viewport rect.
                Check(Screen.fullScreen && Screen.width == Display.main.systemWidth && Screen.height == Display.main.systemHeight && app.Stage.Camera.rect == new Rect(0,0,1,1),
                    "Fullscreen uses native display pixels and the entire camera viewport");
                yield return Capture("revision-fullscreen.png");
                app.Settings.fullscreen = false; app.ApplySettings(false); yield return new WaitForSecondsRealtime(.8f);
            }
            // Replaces the settings with defaults (windowed) and applies them, discarding every
            // value the checks above changed.
            app.UI.CloseSettings(); app.Settings = new GameSettings { fullscreen = false };
            app.ApplySettings(false); app.UI.Library(); yield return new WaitForSecondsRealtime(.7f);
        }
    }
}
