/*
 * Drives the game's square avatar crop editor end to end inside a running player, writes a
 * PASS/FAIL report, and quits with an exit code in player builds. A load hook adds the component
 * only when storage is isolated and a command-line flag is present. Start swaps in a virtual
 * keyboard and steps a stack of nested coroutines, so any exception is recorded and Finish always
 * runs. Run waits for startup to settle, opens the profile page, builds gradient fixtures, then
 * runs format, crop, save, supplied-image, dismissal and resize scenarios in a fixed order. A save
 * writes an expectation JSON that a second process, started with the reload flag, uses to confirm
 * the avatar survived a restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>Explicit native-process verification for the square avatar editor.</summary>
    public sealed class AvatarCropVerification : MonoBehaviour
    {
        /// <summary>
        /// Serializable record that JsonUtility writes in the saving process and reads back in the
        /// reload process. The fields stay public so JsonUtility includes them. Crop is the UV
        /// rectangle chosen at save time, and the source sizes let SavedPixels recompute the
        /// expected gradient colours.
        /// </summary>
        [Serializable] private sealed class SavedExpectation
        {
            public string path;
            public string hash;
            public string name;
            public int sourceWidth;
            public int sourceHeight;
            public Rect crop;
        }

        /// <summary>
        /// Report lines in the order the checks ran, each prefixed PASS or FAIL.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        private string directory;
        private string report;
        private string fixtures;
        private string landscape;
        private string portrait;
        /// <summary>
        /// Becomes true on the first failed check and never resets. It decides the final summary
        /// line and the process exit code.
        /// </summary>
        private bool failed;
        private HopSlashApp app;
        /// <summary>
        /// Virtual keyboard added in Start so Escape can be queued. The previous keyboard is
        /// disabled meanwhile and restored in Finish.
        /// </summary>
        private Keyboard keyboard;
        private Keyboard previousKeyboard;
        private UnityEngine.InputSystem.InputSettings previousInputSettings;
        /// <summary>
        /// Profile name field whose text is set to DraftName. Unchanged requires it to still be
        /// active and hold that text after each dialog operation, so it is fetched again whenever
        /// the page is rebuilt.
        /// </summary>
        private InputField nameDraft;
        private const string DraftName = "切り抜き確認ドラフト";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Both conditions must hold; otherwise nothing is created. The shared runner flag is
            // set before the component exists, and Finish clears it again.
            if (!GameStorage.Isolated ||
                Array.IndexOf(Environment.GetCommandLineArgs(), "--verify-avatar-crop") < 0) return;
            VerificationRunner.Active = true;
            new GameObject("Explicit isolated avatar crop verification")
                .AddComponent<AvatarCropVerification>();
        }

        private void Check(bool ok, string description)
        {
            // The OR-assignment keeps failed true once any check has failed.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + description);
            // Rewrites the whole report after every check, so a crash or forced quit still leaves
            // every result recorded so far.
            File.WriteAllLines(report, checks);
        }

        private void Log(string text, string stack, LogType type)
        {
            // Any error or exception logged while subscribed becomes a FAIL line, so faults caught
            // and logged elsewhere still fail the run. Warnings and ordinary logs are ignored.
            if (type == LogType.Error || type == LogType.Exception) Check(false, "runtime: " + text);
        }

        private static void Require(bool ok, string message)
        {
            // Throws instead of recording, so the surrounding Case or coroutine stops at the first
            // unmet precondition.
            if (!ok) throw new InvalidOperationException(message);
        }

        private void Case(string description, Action action)
        {
            // A case passes only if the action returns without throwing. On failure the innermost
            // exception message is appended, which keeps wrapped exceptions readable.
            try { action(); Check(true, description); }
            catch (Exception error) { Check(false, description + " / " + error.GetBaseException().Message); }
        }

        private static string Hash(byte[] bytes)
        {
            // Returns the SHA-256 as lowercase hex with the dashes removed, 64 characters. The
            // same form is compared against content-hashed avatar file names.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        private static Color FixtureColor(float x, float y, int width, int height)
        {
            // Normalises position to 0..1 over pixel indices, so x = 0 gives 0 and x = width - 1
            // gives 1. Clamping keeps positions just outside the image in range.
            float nx = Mathf.Clamp01(x / (width - 1f));
            float ny = Mathf.Clamp01(y / (height - 1f));
            // Red and green rise linearly with x and y, while blue takes one of four fixed levels
            // by quadrant, so a mirror or rotation changes blue. For example, (0, 0) gives (0.08,
            // 0.06, 0.18) and the far corner gives (0.88, 0.89, 0.86).
            return new Color(
                0.08f + 0.8f * nx,
                0.06f + 0.83f * ny,
                nx < 0.5f ? (ny < 0.5f ? 0.18f : 0.42f) : (ny < 0.5f ? 0.62f : 0.86f));
        }

        private string MakeFixture(string filename, int width, int height)
        {
            var image = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                // Rows are stored in row-major order with y = 0 as the bottom row, matching
                // Texture2D order. Each Color converts to an 8-bit Color32, so the saved channels
                // are quantised.
                var pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y * width + x] = FixtureColor(x, y, width, height);
                image.SetPixels32(pixels); image.Apply();
                string path = Path.Combine(fixtures, filename);
                // The path lies under the fixtures directory, which must already exist; Run
                // creates it before making any fixture. The finally block destroys the texture
                // even if encoding or writing throws.
                File.WriteAllBytes(path, image.EncodeToPNG());
                return path;
            }
            finally { UnityEngine.Object.Destroy(image); }
        }

        private void ImageFormats()
        {
            Case("JPEG EXIF rotations six and eight preserve the photographed orientation", () =>
            {
                // A 192 × 96 landscape source, so a 90° rotation shows up as swapped dimensions.
                var source = new Texture2D(192, 96, TextureFormat.RGBA32, false);
                var reference = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    var pixels = new Color[192 * 96];
                    for (int y = 0; y < 96; y++) for (int x = 0; x < 192; x++)
                        pixels[y * 192 + x] = FixtureColor(x, y, 192, 96);
                    source.SetPixels(pixels); source.Apply();
                    byte[] jpeg = source.EncodeToJPG(98);
                    // The reference is decoded from the same JPEG bytes, so compression artefacts
                    // appear in both. That lets the tight 0.005 tolerance test orientation alone.
                    Require(reference.LoadImage(jpeg), "JPEG reference fixture cannot decode");
                    foreach (int orientation in new[] { 6, 8 })
                    {
                        // Fixed tag bytes with the loop's orientation value placed in its value
                        // slot.
                        byte[] tag = {
                            0xff,0xe1,0,34,0x45,0x78,0x69,0x66,0,0,
                            0x49,0x49,42,0,8,0,0,0,1,0,
                            0x12,1,3,0,1,0,0,0,(byte)orientation,0,0,0,0,0,0,0 };
                        byte[] exif = new byte[jpeg.Length + tag.Length];
                        // The tag is inserted right after the first two bytes, the JPEG
                        // start-of-image marker. The remaining original bytes follow unchanged.
                        Buffer.BlockCopy(jpeg, 0, exif, 0, 2);
                        Buffer.BlockCopy(tag, 0, exif, 2, tag.Length);
                        Buffer.BlockCopy(jpeg, 2, exif, 2 + tag.Length, jpeg.Length - 2);
                        var path = Path.Combine(fixtures, "EXIF orientation " + orientation + ".jpg");
                        File.WriteAllBytes(path, exif);
                        Texture2D loaded = AvatarImage.Load(path);
                        try
                        {
                            // Orientations 6 and 8 both turn 192 × 96 into 96 × 192.
                            Require(loaded.width == 96 && loaded.height == 192, "portrait dimensions did not rotate");
                            // Sample points sit at the centre of each quadrant, so each of the
                            // four carries a different blue level.
                            foreach (int px in new[] { 48, 144 })
                                foreach (int py in new[] { 24, 72 })
                                {
                                    // Computes where source pixel (px, py) should land after
                                    // rotation: orientation 6 sends it to (py, 191 - px) and
                                    // orientation 8 to (95 - py, px). For px = 48 and py = 24 that
                                    // gives (24, 143) or (71, 48).
                                    int x = orientation == 6 ? py : 95 - py;
                                    int y = orientation == 6 ? 191 - px : px;
                                    Color expected = reference.GetPixel(px, py);
                                    Color actual = loaded.GetPixel(x, y);
                                    Require(Mathf.Abs(expected.r - actual.r) < 0.005f &&
                                        Mathf.Abs(expected.g - actual.g) < 0.005f &&
                                        Mathf.Abs(expected.b - actual.b) < 0.005f,
                                        "JPEG quadrant rotated or mirrored incorrectly");
                                }
                        }
                        finally { UnityEngine.Object.Destroy(loaded); }
                    }
                }
                finally { UnityEngine.Object.Destroy(source); UnityEngine.Object.Destroy(reference); }
            });

            Case("transparent PNG retains its alpha in the square export", () =>
            {
                // A 32 × 32 image whose left half has alpha 0.3 and right half 0.65, both with the
                // same colour.
                var image = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                Texture2D loaded = null;
                Texture2D round = null;
                try
                {
                    var pixels = new Color[1024];
                    for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                        pixels[y * 32 + x] = new Color(0.7f, 0.3f, 0.5f, x < 16 ? 0.3f : 0.65f);
                    image.SetPixels(pixels); image.Apply();
                    string path = Path.Combine(fixtures, "alpha.png");
                    File.WriteAllBytes(path, image.EncodeToPNG());
                    loaded = AvatarImage.Load(path);
                    // Captures the global render target and sRGB-write state before export and
                    // compares them afterwards. An export that leaves either changed fails even if
                    // its pixels are right.
                    RenderTexture active = RenderTexture.active;
                    bool srgb = GL.sRGBWrite;
                    // Passes a full-image UV rectangle, so the export is the whole square source
                    // scaled to the export size.
                    string exported = AvatarImage.Save(loaded, new Rect(0, 0, 1, 1));
                    Require(RenderTexture.active == active && GL.sRGBWrite == srgb,
                        "export did not restore global GPU state");
                    round = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    Require(round.LoadImage(File.ReadAllBytes(exported)), "alpha export cannot decode");
                    // At the 512-pixel export size checked in SavedPixels, x = 64 falls in the
                    // left half (source x below 16) and x = 448 in the right half. The 0.012
                    // tolerance allows for 8-bit rounding and filtering.
                    Require(Near(round.GetPixel(64, 256).a, 0.3f, 0.012f) &&
                        Near(round.GetPixel(448, 256).a, 0.65f, 0.012f),
                        "transparent PNG alpha became opaque or changed");
                }
                finally
                {
                    UnityEngine.Object.Destroy(image);
                    // loaded and round may still be null if an earlier step threw, hence the
                    // guarded destroys.
                    if (loaded) UnityEngine.Object.Destroy(loaded);
                    if (round) UnityEngine.Object.Destroy(round);
                }
            });
            Case("oversized PNG is rejected from its header before image decode", () =>
            {
                // Declares an 8193 × 1 RGBA PNG header without allocating its pixels.
                byte[] png = {
                    137,80,78,71,13,10,26,10,0,0,0,13,73,72,68,82,
                    0,0,32,1,0,0,0,1,8,6,0,0,0,0,0,0,0 };
                string path = Path.Combine(fixtures, "oversized-header.png");
                File.WriteAllBytes(path, png);
                // Only an ArgumentException whose message mentions 8192px counts. Any other
                // exception escapes and fails the case through Case.
                bool rejected = false;
                // If Load succeeds instead of throwing, the returned texture is destroyed and
                // rejected stays false.
                try { UnityEngine.Object.Destroy(AvatarImage.Load(path)); }
                catch (ArgumentException error) { rejected = error.Message.Contains("8192px"); }
                Require(rejected, "oversized 8193px header was not rejected by the dimension guard");
            });
            Case("oversized WebP is rejected before starting its external decoder", () =>
            {
                // VP8X canvas 8193 × 1: width minus one in 24-bit little-endian.
                byte[] webp = {
                    82,73,70,70,22,0,0,0,87,69,66,80,86,80,56,88,10,0,0,0,
                    0,0,0,0,0,32,0,0,0,0 };
                string path = Path.Combine(fixtures, "oversized-webp.png");
                File.WriteAllBytes(path, webp);
                bool rejected = false;
                try
                {
                    // The decoder path names a file that is never created, so reaching the decoder
                    // step would fail some other way than the expected dimension error. Blocking
                    // on the task keeps the case synchronous.
                    AvatarImage.PrepareBytes(path, Path.Combine(fixtures, "no-decoder-installed"),
                        CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (ArgumentException error) { rejected = error.Message.Contains("8192px"); }
                Require(rejected, "8193px WebP did not fail its header guard before looking for FFmpeg");
            });
        }

        private Button Control(string stableName)
        {
            // Finds a button by its GameObject name, among active ones only. It returns null when
            // none match, so chaining onClick on that null throws into the surrounding coroutine.
            return app.UI.GetComponentsInChildren<Button>()
                .FirstOrDefault(b => b.name == stableName && b.gameObject.activeInHierarchy);
        }

        private RectTransform Rect(string stableName)
        {
            // Same name lookup for any active RectTransform. It is used both to fetch dialog parts
            // and, through its null result, to assert that a dialog is gone.
            return app.UI.GetComponentsInChildren<RectTransform>()
                .FirstOrDefault(r => r.name == stableName && r.gameObject.activeInHierarchy);
        }

        private static string[] ImageFiles()
        {
            // Returns one "path:hash" entry per file in ordinal path order, so SequenceEqual
            // catches added, removed or rewritten cached images. A missing directory gives an
            // empty array.
            string root = Path.Combine(GameStorage.Root, "Images");
            return Directory.Exists(root)
                ? Directory.GetFiles(root).OrderBy(x => x, StringComparer.Ordinal)
                    .Select(p => p + ":" + Hash(File.ReadAllBytes(p))).ToArray()
                : Array.Empty<string>();
        }

        private static bool Near(float a, float b, float tolerance = 0.0001f)
        {
            // Absolute, inclusive tolerance; 0.0001 unless the caller passes its own.
            return Mathf.Abs(a - b) <= tolerance;
        }

        private void Geometry(AvatarCropView view, string description)
        {
            Rect uv = view.Crop;
            Texture2D source = view.Source;
            // A square crop in pixels means uv.width × source width equals uv.height × source
            // height. For the 768 × 384 landscape at zoom 1 that is a UV width of 0.5 and height
            // of 1, 384 pixels each way.
            Check(source && Near(uv.width * source.width, uv.height * source.height, 0.01f) && uv.width > 0 && uv.height > 0,
                description + " UV selects a square in source pixels");
            // Edges may overshoot 0 or 1 by only 0.00001, to absorb float rounding.
            Check(uv.xMin >= -0.00001f && uv.yMin >= -0.00001f && uv.xMax <= 1.00001f && uv.yMax <= 1.00001f,
                description + " UV stays within the photo");
            // The crop's pixel extent must equal the shorter source side divided by zoom, and zoom
            // must lie in 1..6. At zoom 2.3 on the landscape, 384 / 2.3 ≈ 166.96 pixels, so the UV
            // width is about 0.2174 and the height about 0.4348.
            Check(source && Near(uv.width * source.width, Mathf.Min(source.width, source.height) / view.Zoom, 0.02f) &&
                view.Zoom >= 1f && view.Zoom <= 6f, description + " magnification and crop extent agree");
            RawImage image = view.GetComponent<RawImage>();
            // Requires exact equality of the preview's uvRect and Crop, so preview and export read
            // identical coordinates.
            Check(image && image.texture == source && image.uvRect == uv,
                description + " rendered preview uses the same source and UV rectangle as export");
        }

        private AvatarCropView Open(string path)
        {
            // Opens the editor on the profile page. Require stops the caller when the view or its
            // loaded source is absent.
            AvatarCropView view = app.UI.EditPlayerAvatar(path);
            Require(view && view.Source, "crop view or its owned source is missing");
            return view;
        }

        private void Unchanged(string avatarBefore, string savedProfile, string[] imagesBefore, string description)
        {
            // Compares the in-memory avatar path and the stored profile string with snapshots
            // taken before the operation.
            Check(app.Multi.Profile.avatarPath == avatarBefore &&
                GamePrefs.GetString("HopSlash.Multi.Profile", "") == savedProfile,
                description + " does not change the saved avatar/profile");
            Check(ImageFiles().SequenceEqual(imagesBefore), description + " does not create or change cached images");
            // The draft must survive: the same field object, still active and still holding
            // DraftName.
            Check(nameDraft && nameDraft.gameObject.activeInHierarchy && nameDraft.text == DraftName,
                description + " keeps the profile name draft and original field");
        }

        private IEnumerator Capture(string name)
        {
            // A short real-time wait lets layout and the preview settle, including right after a
            // resolution change. Waiting for end of frame is needed before grabbing the rendered
            // screen.
            yield return new WaitForSecondsRealtime(0.35f);
            yield return new WaitForEndOfFrame();
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            // Screenshots go next to the report, named by the scenario label.
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            UnityEngine.Object.Destroy(image);
        }

        private void CheckBounds(string description)
        {
            RectTransform dialog = Rect("Avatar crop dialog");
            RectTransform preview = Rect("Avatar crop preview");
            Check(dialog && preview && Near(preview.rect.width, preview.rect.height, 0.1f),
                description + " has a square preview");
            // Reused buffer for the four world-space corners of each tested rect.
            var corners = new Vector3[4];
            // Starts false when the dialog is missing, so the fit check fails rather than passing
            // vacuously.
            bool inside = dialog;
            if (dialog)
            {
                foreach (var r in dialog.GetComponentsInChildren<RectTransform>())
                {
                    // Tests only active selectables plus the dialog and preview themselves;
                    // decorative children may overflow. Each corner may exceed the screen edge by
                    // one pixel.
                    if (!r.gameObject.activeInHierarchy ||
                        (!r.GetComponent<Selectable>() && r != dialog && r != preview)) continue;
                    r.GetWorldCorners(corners);
                    inside &= corners.All(p =>
                        p.x >= -1f && p.y >= -1f && p.x <= Screen.width + 1 && p.y <= Screen.height + 1);
                }
            }
            Check(inside, description + " dialog and controls fit the window");
        }

        private void SavedPixels(string path, Rect crop, int width, int height, string description)
        {
            // A 2 × 2 placeholder; LoadImage resizes it to the PNG's dimensions.
            var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                Check(loaded.LoadImage(bytes) && loaded.width == 512 && loaded.height == 512,
                    description + " saved PNG is exactly 512 by 512");
                // The file name must equal the hash of its own bytes, with a .png extension,
                // directly inside the isolated Images folder.
                Check(Path.GetFileNameWithoutExtension(path) == Hash(bytes) &&
                    Path.GetExtension(path) == ".png" &&
                    Path.GetDirectoryName(path) == Path.Combine(GameStorage.Root, "Images"),
                    description + " output is content-hashed PNG in isolated Images");
                float maxError = 0;
                // A 6 × 6 grid of output pixels spread across the 512 square.
                foreach (int py in new[] { 32, 96, 192, 320, 416, 480 })
                    foreach (int px in new[] { 32, 96, 192, 320, 416, 480 })
                    {
                        // Maps output pixel centres back into source UV through the crop. For a
                        // crop x of 0.2 and width of 0.5, px = 32 gives u = 0.2 + 32.5 / 512 × 0.5
                        // ≈ 0.2317.
                        float u = crop.x + (px + 0.5f) / 512f * crop.width;
                        float v = crop.y + (py + 0.5f) / 512f * crop.height;
                        // Skips samples within 0.015 of the source middle, because the fixture's
                        // blue level jumps there and filtering blends the two levels.
                        if (Mathf.Abs(u - 0.5f) < 0.015f || Mathf.Abs(v - 0.5f) < 0.015f) continue;
                        // Converts UV back to the pixel-index scale MakeFixture used, so the
                        // expected colour is the unquantised fixture value.
                        Color expected = FixtureColor(u * (width - 1), v * (height - 1), width, height);
                        Color actual = loaded.GetPixel(px, py);
                        // Compares alpha against fully opaque, since these fixtures have no
                        // transparency.
                        maxError = Mathf.Max(maxError, Mathf.Abs(expected.r - actual.r),
                            Mathf.Abs(expected.g - actual.g), Mathf.Abs(expected.b - actual.b),
                            Mathf.Abs(1f - actual.a));
                    }
                // A limit of 0.016 allows about four 8-bit steps of rounding and filtering. The
                // measured maximum goes into the report line whether or not it passes.
                Check(maxError < 0.016f, description + " output pixels match the selected source coordinates / max error " +
                    maxError.ToString("F5", CultureInfo.InvariantCulture));
            }
            finally { UnityEngine.Object.Destroy(loaded); }
        }

        private IEnumerator VerifySource(string path, bool save, string label)
        {
            // Waits one frame after opening so the dialog builds before snapshots are taken.
            AvatarCropView view = Open(path); yield return null;
            string avatarBefore = app.Multi.Profile.avatarPath;
            string savedProfile = GamePrefs.GetString("HopSlash.Multi.Profile", "");
            string[] imagesBefore = ImageFiles();
            Texture2D source = view.Source;
            // The editor's source must not be the texture held in the shared artwork cache for
            // that path.
            Check(CoverArt.Cached(path) == null, label + " editable source is separate from the shared artwork cache");
            Check(Near(view.Zoom, 1) && Near(view.Center.x, 0.5f) && Near(view.Center.y, 0.5f),
                label + " starts centered at minimum zoom");
            Geometry(view, label + " initial");

            view.SetZoom(2.3f); Geometry(view, label + " zoomed");
            Vector2 before = view.Center;
            // MoveImage takes a drag as a fraction of the crop, and the centre moves the opposite
            // way, scaled by the crop size. At zoom 2.3 on the landscape (crop ≈ 0.2174 × 0.4348),
            // this delta moves the centre by about (-0.0370, +0.0478).
            Vector2 delta = new Vector2(0.17f, -0.11f);
            before -= Vector2.Scale(delta, view.Crop.size);
            view.MoveImage(delta);
            Check(Vector2.Distance(view.Center, before) < 0.0001f,
                label + " drag fractions move the photo with the pointer");
            Geometry(view, label + " moved");

            RectTransform preview = Rect("Avatar crop preview");
            var corners = new Vector3[4]; preview.GetWorldCorners(corners);
            // Midpoint of the bottom-left and top-right corners, which is the preview centre in
            // screen space.
            var start = (Vector2)((corners[0] + corners[2]) * 0.5f);
            var screenDelta = new Vector2(19, -13);
            var eventData = new PointerEventData(EventSystem.current) {
                button = PointerEventData.InputButton.Left, position = start, pressPosition = start };
            before = view.Center;
            var size = new Vector2(corners[2].x - corners[0].x, corners[2].y - corners[0].y);
            // Screen pixels divided by the preview size give the same fraction MoveImage uses. The
            // 0.001 tolerance is looser than for the direct call above.
            before -= Vector2.Scale(new Vector2(screenDelta.x / size.x, screenDelta.y / size.y), view.Crop.size);
            // Sends begin-drag before the drag event, in the order the event system would.
            ExecuteEvents.Execute(view.gameObject, eventData, ExecuteEvents.beginDragHandler);
            eventData.position = start + screenDelta; eventData.delta = screenDelta;
            ExecuteEvents.Execute(view.gameObject, eventData, ExecuteEvents.dragHandler);
            Check(Vector2.Distance(view.Center, before) < 0.001f,
                label + " real drag handler maps screen displacement to crop coordinates");

            float beforeZoom = view.Zoom;
            // A positive vertical wheel step is expected to zoom in.
            eventData.scrollDelta = new Vector2(0, 1);
            ExecuteEvents.Execute(view.gameObject, eventData, ExecuteEvents.scrollHandler);
            Check(view.Zoom > beforeZoom, label + " mouse wheel handler increases magnification");
            var slider = app.UI.GetComponentsInChildren<Slider>()
                .FirstOrDefault(s => s.name == "Avatar crop zoom slider");
            Require(slider, "zoom slider missing");
            Check(Near(slider.value, view.Zoom), label + " mouse wheel also updates the visible zoom slider");
            // Assigning value raises the slider's change event, and that is what drives the zoom
            // here.
            slider.value = 3.2f;
            Check(Near(view.Zoom, 3.2f), label + " visible slider changes magnification");
            Geometry(view, label + " slider");

            before = view.Center;
            // The Right arrow is expected to move the crop toward smaller x with y unchanged,
            // opposite to the key direction, as a drag does.
            ExecuteEvents.Execute(view.gameObject,
                new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Right, moveVector = Vector2.right },
                ExecuteEvents.moveHandler);
            Check(view.Center.x < before.x && Near(view.Center.y, before.y),
                label + " focused arrow navigation pans the image");
            // A move far larger than the image drives the centre to its clamp. Positive x and
            // negative y push the crop's xMin to 0 and yMax to 1.
            view.MoveImage(new Vector2(100, -100)); Geometry(view, label + " extreme pan");
            Check(Near(view.Crop.xMin, 0) && Near(view.Crop.yMax, 1),
                label + " extreme drag clamps both image edges");
            view.MoveImage(new Vector2(-100, 100)); Geometry(view, label + " opposite pan");
            Check(Near(view.Crop.xMax, 1) && Near(view.Crop.yMin, 0),
                label + " reverse drag clamps opposite edges");
            // Out-of-range zoom values clamp to the 1..6 bounds rather than being refused.
            view.SetZoom(100); Check(Near(view.Zoom, 6), label + " zoom cannot exceed six times");
            Geometry(view, label + " maximum zoom");
            view.SetZoom(-100); Check(Near(view.Zoom, 1), label + " zoom cannot reveal empty image edges");
            Geometry(view, label + " minimum zoom");
            Control("Avatar crop reset").onClick.Invoke();
            Check(Near(view.Zoom, 1) && Vector2.Distance(view.Center, Vector2.one * 0.5f) < 0.0001f,
                label + " reset button restores centered full crop");
            // The snapshots from before the preview operations must still match, showing none of
            // those operations saved anything.
            Unchanged(avatarBefore, savedProfile, imagesBefore, label + " preview operations");

            // Saving uses zoom 1.75 and this move. Run later repeats exactly these values to test
            // that an identical crop reuses the saved file.
            view.SetZoom(save ? 1.75f : 2.5f);
            view.MoveImage(new Vector2(-0.22f, 0.18f));
            // Captures the crop and source sizes now, because the source texture is destroyed when
            // the dialog closes.
            Rect selected = view.Crop;
            int sourceWidth = source.width, sourceHeight = source.height;
            yield return Capture(label + "-selected-crop");
            if (save)
            {
                // Two frames after the click let the save and the page update finish before the
                // checks.
                Control("Avatar crop save").onClick.Invoke(); yield return null; yield return null;
                string saved = app.Multi.Profile.avatarPath;
                Check(saved != avatarBefore && File.Exists(saved), label + " confirming creates the selected avatar");
                SavedPixels(saved, selected, sourceWidth, sourceHeight, label);
                Check(MultiplayerProfile.Load().avatarPath == saved, label + " confirmed avatar persists in profile preferences");
                Check(nameDraft && nameDraft.text == DraftName && nameDraft.gameObject.activeInHierarchy,
                    label + " confirm preserves the profile name draft without replacing the page");
                // Both the view and its source texture must compare as destroyed.
                Check(!view && !source, label + " confirming releases the editable source and dialog");
                Check(CoverArt.Get(saved), label + " profile can decode the confirmed avatar");
                var profile = Rect("Multiplayer profile");
                var avatars = profile ? profile.GetComponentsInChildren<CoverImage>() : Array.Empty<CoverImage>();
                // Requires exactly one avatar child on the profile, and its artwork must be the
                // cached texture for the new path. An old avatar is thus neither kept nor
                // duplicated.
                Check(profile && profile.Cast<Transform>().Count(t => t.name == "Rounded player avatar") == 1 &&
                    avatars.Length == 1 && avatars[0].artwork == CoverArt.Cached(saved),
                    label + " profile shows exactly one avatar using the newly confirmed square image");
                // Written to disk for the reload process, which checks the name, path, bytes and
                // pixels against it.
                var expected = new SavedExpectation {
                    path = saved, hash = Hash(File.ReadAllBytes(saved)), name = MultiplayerProfile.Load().name,
                    crop = selected, sourceWidth = sourceWidth, sourceHeight = sourceHeight };
                File.WriteAllText(Path.Combine(directory, "expected-avatar.json"), JsonUtility.ToJson(expected, true));
                yield return Capture(label + "-confirmed-profile");
            }
            else
            {
                Control("Avatar crop cancel").onClick.Invoke(); yield return null; yield return null;
                Unchanged(avatarBefore, savedProfile, imagesBefore, label + " cancel");
                Check(!view && !source, label + " cancel releases the editable source and dialog");
            }
        }

        private IEnumerator DismissPaths()
        {
            // Each mode opens the landscape editor with a non-default zoom and pan, so a dismissal
            // that saved would produce a new file.
            foreach (string mode in new[] { "outside-click", "escape-key" })
            {
                AvatarCropView view = Open(landscape); yield return null;
                Texture2D source = view.Source;
                view.SetZoom(3); view.MoveImage(new Vector2(0.4f, -0.1f));
                string before = app.Multi.Profile.avatarPath;
                string prefs = GamePrefs.GetString("HopSlash.Multi.Profile", "");
                string[] images = ImageFiles();
                if (mode == "outside-click")
                {
                    RectTransform backdrop = Rect("Avatar crop backdrop");
                    Require(backdrop, "outside dismissal target missing");
                    // Clicks the backdrop near the bottom-left screen corner, outside the dialog.
                    ExecuteEvents.Execute(backdrop.gameObject,
                        new PointerEventData(EventSystem.current) {
                            position = new Vector2(2, 2), button = PointerEventData.InputButton.Left },
                        ExecuteEvents.pointerClickHandler);
                }
                else
                {
                    // Holds Escape for two frames, then releases all keys, through the virtual
                    // keyboard added in Start.
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Escape));
                    yield return null; yield return null;
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                }
                yield return null; yield return null;
                Unchanged(before, prefs, images, mode);
                // Dismissal must leave the app on the multiplayer profile page, not navigate away.
                Check(!view && !source && app.ScreenState == GameScreen.Multiplayer &&
                    app.Multi.Page == MultiPage.Profile, mode + " closes only the crop dialog and releases its source");
            }
        }

        private IEnumerator Responsive()
        {
            // Four window sizes, including a wide one and a small one, each checked for fit and a
            // square preview.
            foreach (var size in new[] {
                new Vector2Int(1280,720), new Vector2Int(1280,1024),
                new Vector2Int(2560,1080), new Vector2Int(960,600) })
            {
                // Windowed resolution changes take real time, so layout is inspected only after a
                // 0.65 s real-time wait.
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.65f);
                // Fetches and refills the name field after each resize, so later Unchanged checks
                // use the field the page currently shows.
                nameDraft = app.UI.GetComponentsInChildren<InputField>()
                    .First(f => f.GetComponentInParent<RectTransform>().name != "Avatar crop dialog");
                nameDraft.text = DraftName;
                AvatarCropView view = Open(portrait); yield return null; yield return null;
                string label = "avatar-dialog-" + size.x + "x" + size.y;
                CheckBounds(label); Geometry(view, label); yield return Capture(label);
                Texture2D source = view.Source;
                string before = app.Multi.Profile.avatarPath;
                string prefs = GamePrefs.GetString("HopSlash.Multi.Profile", "");
                string[] images = ImageFiles();
                Control("Avatar crop cancel").onClick.Invoke(); yield return null; yield return null;
                Unchanged(before, prefs, images, label + " cancel");
                Check(!source, label + " cancel releases source");
            }
            // Opens an editor and then resizes the window while it is still open.
            AvatarCropView active = Open(landscape); yield return null;
            Texture2D activeSource = active.Source;
            string avatarBefore = app.Multi.Profile.avatarPath;
            string profileBefore = GamePrefs.GetString("HopSlash.Multi.Profile", "");
            string[] filesBefore = ImageFiles();
            Screen.SetResolution(1280, 800, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.65f);
            // After the resize, the open editor, its source and any dialog must be gone, with
            // nothing saved.
            Check(!active && !activeSource && !Rect("Avatar crop dialog"),
                "resize disposes an in-flight edit without leaving a detached source or dialog");
            Check(app.Multi.Profile.avatarPath == avatarBefore &&
                GamePrefs.GetString("HopSlash.Multi.Profile", "") == profileBefore &&
                ImageFiles().SequenceEqual(filesBefore), "resize does not save the discarded edit");
        }

        private IEnumerator VerifyReload()
        {
            string expectationPath = Path.Combine(directory, "expected-avatar.json");
            // Reload mode depends on an earlier non-reload run having saved an avatar and written
            // the expectation into the same storage root.
            Require(File.Exists(expectationPath), "original process did not write a saved avatar expectation");
            var expected = JsonUtility.FromJson<SavedExpectation>(File.ReadAllText(expectationPath));
            Check(app.Multi.Profile.avatarPath == expected.path && app.Multi.Profile.name == expected.name,
                "new native process reloads the same confirmed profile name and avatar path");
            Check(File.Exists(expected.path) && Hash(File.ReadAllBytes(expected.path)) == expected.hash,
                "new native process retains the exact confirmed PNG bytes");
            // Repeats the pixel check on the reloaded file, using the crop recorded at save time.
            SavedPixels(expected.path, expected.crop, expected.sourceWidth, expected.sourceHeight, "process restart");
            Check(CoverArt.Get(expected.path), "new native process decodes the saved square avatar");
            Check(!Rect("Avatar crop dialog"), "process restart has no leftover crop dialog");
            yield return Capture("avatar-process-reloaded");
        }

        private IEnumerator VerifySuppliedSource()
        {
            string requested = Environment.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith("--verify-avatar-source=", StringComparison.Ordinal));
            // Optional: without the source argument this scenario is skipped.
            if (requested == null) yield break;
            string original = Path.GetFullPath(requested.Substring("--verify-avatar-source=".Length));
            Require(File.Exists(original), "supplied avatar fixture is missing");
            string originalHash = Hash(File.ReadAllBytes(original));
            // Copies the file under an emoji name with a .png extension, so the path holds
            // non-ASCII characters and the extension disagrees with the content.
            string emojiNamedSource = Path.Combine(fixtures, "🧸🤍.png");
            File.Copy(original, emojiNamedSource, true);
            byte[] probe = File.ReadAllBytes(emojiNamedSource);
            // Tests the container signature bytes at offsets 0–3 and 8–11, which the message names
            // as WebP, instead of trusting the extension. The copy must also be longer than 20
            // bytes.
            Check(probe.Length > 20 && probe[0] == 82 && probe[1] == 73 && probe[2] == 70 && probe[3] == 70 &&
                probe[8] == 87 && probe[9] == 69 && probe[10] == 66 && probe[11] == 80,
                "actual supplied .png is detected as WebP content rather than trusting its extension");
            string avatarBefore = app.Multi.Profile.avatarPath;
            string prefsBefore = GamePrefs.GetString("HopSlash.Multi.Profile", "");
            string[] imagesBefore = ImageFiles();
            float started = Time.realtimeSinceStartup;
            // Loading is expected to finish later: the dialog must not exist right after the call.
            app.UI.LoadPlayerAvatar(emojiNamedSource);
            Check(!Rect("Avatar crop dialog"), "native selection continuation does not attach the crop modal during the closing click");
            float deadline = started + 30f;
            int yielded = 0;
            // Waits frame by frame, up to 30 s, for the dialog. yielded counts frames, so the next
            // check can prove preparation did not finish synchronously; that check also demands
            // completion within 15 s.
            while (!Rect("Avatar crop dialog") && Time.realtimeSinceStartup < deadline) { yielded++; yield return null; }
            AvatarCropView view = app.UI.GetComponentInChildren<AvatarCropView>();
            Require(view && view.Source, "emoji-named supplied WebP did not open the crop editor");
            Check(yielded > 0 && Time.realtimeSinceStartup - started < 15f,
                "emoji-named supplied WebP preparation yields to the menu and completes within its deadline");
            Check(view.Source.width == 625 && view.Source.height == 625,
                "supplied image retains its full 625 by 625 source dimensions");
            Geometry(view, "supplied WebP emoji filename");
            CheckBounds("supplied WebP emoji filename");
            Unchanged(avatarBefore, prefsBefore, imagesBefore, "supplied WebP preview");
            view.SetZoom(1.6f); view.MoveImage(new Vector2(0.12f, -0.08f));
            Rect selected = view.Crop;
            Texture2D source = view.Source;
            // Builds the expected export on the CPU by bilinear sampling of the live source at the
            // selected crop, before saving destroys the source.
            var reference = new Texture2D(512, 512, TextureFormat.RGBA32, false);
            try
            {
                for (int y = 0; y < reference.height; y++)
                    for (int x = 0; x < reference.width; x++)
                        reference.SetPixel(x, y, ReferenceSample(source,
                            selected.x + (x + 0.5f) / reference.width * selected.width,
                            selected.y + (y + 0.5f) / reference.height * selected.height));
                reference.Apply();
                yield return Capture("supplied-webp-emoji-crop");
                Control("Avatar crop save").onClick.Invoke(); yield return null; yield return null;
                string saved = app.Multi.Profile.avatarPath;
                Check(saved != avatarBefore && File.Exists(saved) && MultiplayerProfile.Load().avatarPath == saved,
                    "confirming supplied WebP crop creates and persists a local square PNG avatar");
                var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    Require(loaded.LoadImage(File.ReadAllBytes(saved)), "supplied WebP crop export cannot decode");
                    Check(loaded.width == 512 && loaded.height == 512, "supplied WebP crop exports exactly 512 by 512");
                    float maxError = 0;
                    // A 4 × 4 sample grid. Tolerance 0.026 is looser than SavedPixels' 0.016,
                    // since the reference is itself a filtered estimate.
                    foreach (int y in new[] { 48, 160, 304, 464 }) foreach (int x in new[] { 48, 160, 304, 464 })
                    {
                        Color a = loaded.GetPixel(x, y), b = reference.GetPixel(x, y);
                        maxError = Mathf.Max(maxError, Mathf.Abs(a.r - b.r), Mathf.Abs(a.g - b.g),
                            Mathf.Abs(a.b - b.b), Mathf.Abs(a.a - b.a));
                    }
                    Check(maxError < 0.026f, "supplied WebP confirmed crop matches selected source coordinates / max error " +
                        maxError.ToString("F5", CultureInfo.InvariantCulture));
                }
                finally { UnityEngine.Object.Destroy(loaded); }
                Check(!view && !source, "supplied WebP confirm releases the editable source and modal");
                // Both the original file and its copy must hash exactly as before.
                Check(Hash(File.ReadAllBytes(original)) == originalHash &&
                    Hash(File.ReadAllBytes(Path.Combine(fixtures, "🧸🤍.png"))) == originalHash,
                    "actual supplied image and emoji-named source copy are never modified");
                yield return Capture("supplied-webp-emoji-confirmed");
            }
            finally { UnityEngine.Object.Destroy(reference); }
            // Restores the avatar that was current before this scenario and rebuilds the profile
            // page. The name field is fetched and refilled because the rebuild replaces it.
            app.Multi.Profile.avatarPath = avatarBefore; app.Multi.Profile.Save();
            app.UI.Multiplayer(); yield return null;
            nameDraft = app.UI.GetComponentsInChildren<InputField>().First();
            nameDraft.text = DraftName;
        }

        private static Color ReferenceSample(Texture2D source, float u, float v)
        {
            // Samples bilinearly at texel centres: UV times size minus 0.5 finds the lower-left
            // neighbour, with indices clamped at the edges. For u = 0.5 on a 625-wide source, x =
            // 312, so x0 = 312 with weight 0 and the result is exactly texel 312.
            float x = u * source.width - 0.5f, y = v * source.height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            Color c00 = source.GetPixel(Mathf.Clamp(x0, 0, source.width - 1), Mathf.Clamp(y0, 0, source.height - 1));
            Color c10 = source.GetPixel(Mathf.Clamp(x0 + 1, 0, source.width - 1), Mathf.Clamp(y0, 0, source.height - 1));
            Color c01 = source.GetPixel(Mathf.Clamp(x0, 0, source.width - 1), Mathf.Clamp(y0 + 1, 0, source.height - 1));
            Color c11 = source.GetPixel(Mathf.Clamp(x0 + 1, 0, source.width - 1), Mathf.Clamp(y0 + 1, 0, source.height - 1));
            // In linear colour space the four neighbours are converted to linear before blending,
            // and the result is converted back to gamma form.
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            if (linear) { c00 = c00.linear; c10 = c10.linear; c01 = c01.linear; c11 = c11.linear; }
            Color result = Color.Lerp(Color.Lerp(c00, c10, x - x0), Color.Lerp(c01, c11, x - x0), y - y0);
            return linear ? result.gamma : result;
        }

        private IEnumerator Run()
        {
            // Startup gets up to 180 s of real time. The loop also waits for a selected clip and
            // for the loading and busy flags to clear.
            float deadline = Time.realtimeSinceStartup + 180;
            while ((!HopSlashApp.Instance || !HopSlashApp.Instance.UI || HopSlashApp.Instance.Busy ||
                !HopSlashApp.Instance.Selected?.clip || HopSlashApp.Instance.SelectionLoading) &&
                Time.realtimeSinceStartup < deadline)
                yield return null;
            app = HopSlashApp.Instance;
            // If the deadline passed first, this throws; the Start loop records the failure and
            // finishes.
            Require(app && app.UI && app.Selected?.clip && !app.Busy, "native game startup did not settle");
            // Silences audio, stays windowed, sets 60 fps and keeps running when unfocused, so the
            // automated run behaves the same without focus.
            app.Settings.master = 0; app.Settings.fullscreen = false; app.Settings.fps = 60;
            app.Settings.muteWhenUnfocused = false; app.ApplySettings(false);
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.65f);
            // Waits two frames for the page to build before checking it.
            app.GoMulti(); yield return null; yield return null;
            Check(app.Multi.Page == MultiPage.Profile && app.ScreenState == GameScreen.Multiplayer,
                "native profile page opened without EOS connection");
            // The reload run performs only the restart checks and skips everything that would
            // create or change files.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--verify-avatar-crop-reload") >= 0)
            {
                yield return VerifyReload(); yield break;
            }
            Directory.CreateDirectory(fixtures);
            // Non-ASCII file names exercise path handling. The hashes taken now are compared at
            // the end to prove the originals never change.
            landscape = MakeFixture("横長 日本語 sample.png", 768, 384);
            portrait = MakeFixture("縦長 日本語 sample.png", 384, 768);
            string landscapeHash = Hash(File.ReadAllBytes(landscape));
            string portraitHash = Hash(File.ReadAllBytes(portrait));
            // Runs the format cases synchronously, before any dialog is opened.
            ImageFormats();
            app.Multi.Profile.name = "Avatar crop verifier";
            // Imports and saves a known previous avatar, so avatarBefore is a real file and a
            // changed path can be detected.
            app.Multi.Profile.avatarPath = CoverArt.Import(MakeFixture("previous-avatar.png", 256, 256));
            app.Multi.Profile.Save();
            app.UI.Multiplayer(); yield return null;
            // Takes the first input field on the freshly built page as the name draft.
            nameDraft = app.UI.GetComponentsInChildren<InputField>().First();
            nameDraft.text = DraftName;
            // Cancelling the landscape runs before saving the portrait. The identical-crop check
            // below relies on the portrait save being the latest avatar.
            yield return VerifySource(landscape, false, "landscape");
            yield return VerifySource(portrait, true, "portrait");
            string confirmedPath = app.Multi.Profile.avatarPath;
            GamePrefs.GetString("HopSlash.Multi.Profile", "");
            string[] savedFiles = ImageFiles();
            // Uses the same portrait, zoom and move as the portrait save. Identical output bytes
            // hash to the same name, so the path and the file list must not change.
            AvatarCropView identical = Open(portrait);
            identical.SetZoom(1.75f); identical.MoveImage(new Vector2(-0.22f, 0.18f));
            Control("Avatar crop save").onClick.Invoke(); yield return null; yield return null;
            Check(app.Multi.Profile.avatarPath == confirmedPath && ImageFiles().SequenceEqual(savedFiles),
                "identical crop reuses the same content-hashed PNG without duplicates");
            yield return VerifySuppliedSource();
            yield return DismissPaths();
            yield return Responsive();
            Check(Hash(File.ReadAllBytes(landscape)) == landscapeHash &&
                Hash(File.ReadAllBytes(portrait)) == portraitHash, "editing never changes either original fixture file");
            // Final check that no crop view remains anywhere under the UI.
            Check(app.UI.GetComponentsInChildren<AvatarCropView>().Length == 0, "all crop sources and dialogs are disposed after the workflow");
        }

        IEnumerator Start()
        {
            // Everything is written under the isolated storage root: reports, screenshots, the
            // expectation and the fixtures.
            directory = GameStorage.Root;
            fixtures = Path.Combine(directory, "SourceFixtures");
            Directory.CreateDirectory(directory);
            bool reload = Array.IndexOf(Environment.GetCommandLineArgs(),
                "--verify-avatar-crop-reload") >= 0;
            // Separate report names keep the first process's results when the reload process runs
            // in the same root.
            report = Path.Combine(directory, reload ? "avatar-crop-reload-checks.txt" : "avatar-crop-checks.txt");
            Application.logMessageReceived += Log;
            previousInputSettings = InputSystem.settings;
            // Changes a copy of the input settings, leaving the original object untouched so
            // Finish can restore it.
            InputSystem.settings = UnityEngine.Object.Instantiate(previousInputSettings);
            // IgnoreFocus keeps device input processed while the window lacks focus.
            InputSystem.settings.backgroundBehavior =
                UnityEngine.InputSystem.InputSettings.BackgroundBehavior.IgnoreFocus;
            previousKeyboard = Keyboard.current;
            keyboard = InputSystem.AddDevice<Keyboard>("Avatar crop verification keyboard");
            keyboard.MakeCurrent();
            // Disables the physical keyboard, so only queued virtual events reach the UI.
            if (previousKeyboard != null) InputSystem.DisableDevice(previousKeyboard);
            // C# forbids yield return inside a try block that has a catch, so nested coroutines
            // are stepped by hand. A yielded IEnumerator is pushed and run to completion, any
            // other value is passed to the engine, and an exception clears the stack so Finish
            // still runs.
            var stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0)
            {
                IEnumerator current = stack.Peek();
                object value = null;
                bool moved = false;
                try { moved = current.MoveNext(); if (moved) value = current.Current; }
                catch (Exception error) { Check(false, "verification exception: " + error.GetBaseException().Message); stack.Clear(); }
                // A finished enumerator is popped and its parent resumes in the same frame.
                if (!moved) { if (stack.Count > 0) stack.Pop(); continue; }
                if (value is IEnumerator nested) stack.Push(nested);
                else yield return value;
            }
            Finish();
        }

        private void Finish()
        {
            // Stops listening to logs before the summary and teardown.
            Application.logMessageReceived -= Log;
            // The summary line passes only if no earlier check failed.
            Check(!failed, "isolated native avatar crop verification complete");
            // Removes the virtual keyboard, re-enables the previous keyboard and makes it current,
            // then restores the original settings.
            if (keyboard != null && keyboard.added) InputSystem.RemoveDevice(keyboard);
            if (previousKeyboard != null && previousKeyboard.added)
            { InputSystem.EnableDevice(previousKeyboard); previousKeyboard.MakeCurrent(); }
            if (previousInputSettings != null) InputSystem.settings = previousInputSettings;
            VerificationRunner.Active = false;
            // Player builds exit with code 1 on any failure and 0 otherwise; in the editor only
            // this component is removed.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }
    }
}
