/*
 * Seeds a fresh isolated profile with a music library whose covers are generated PNGs, and whose
 * songs are copies of one WAV, plus one shared image, one missing path and one non-image file. It
 * then lets the game start normally while a per-frame observer samples CoverArt's private queue
 * state and the app's audio preparation through reflection. When requested on the command line,
 * Begin runs before the first scene, writes the fixtures and creates this persistent component.
 * Its Start method then awaits a fixed sequence of startup, library-UI, queue, cancellation,
 * reentrancy and synchronous-fallback checks. Every Check appends a PASS or FAIL line and rewrites
 * the report files, and any logged error counts as a failure. The final block records a summary
 * and quits with exit code 1 on any failure, 0 otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;

namespace HopSlash
{
    // Opt-in native runtime QA. Its static startup hook begins before the first scene
    // loads, so the normal game starts up while being observed.
    [DefaultExecutionOrder(-10000)]
    public sealed class ArtworkStartupVerification : MonoBehaviour
    {
        /// <summary>
        /// Private static fields only, used to read CoverArt's internal queue state.
        /// </summary>
        const BindingFlags StaticFields = BindingFlags.Static | BindingFlags.NonPublic;
        /// <summary>
        /// Instance lookups also match public fields, so one helper reads private app and UI
        /// members as well as fields of CoverArt's pending items.
        /// </summary>
        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.NonPublic |
            BindingFlags.Public;
        /// <summary>
        /// Paths of the ten generated valid PNGs: index 0 is the large 1536x1152 image and indexes
        /// 1 to 9 are 192x128. It is static because Seed fills it before this component exists.
        /// </summary>
        static readonly List<string> imagePaths = new List<string>();
        /// <summary>
        /// Length, write time and hash of every source file the fixture points at, compared again
        /// at the end to show nothing rewrote them.
        /// </summary>
        static readonly List<FileStamp> fixtureSources = new List<FileStamp>();
        /// <summary>
        /// missingPath is never created and corruptPath holds text. fixtureError carries a Seed
        /// failure into Start, where it fails the first check.
        /// </summary>
        static string missingPath, corruptPath, fixtureError;
        readonly Report report = new Report();
        /// <summary>
        /// phase labels each sample, so the report separates startup frames from the later
        /// controlled phases.
        /// </summary>
        string checkPath, output, phase = "startup";
        /// <summary>
        /// Observe sets these only while watchingStartup is true: Home shown during artwork
        /// preloading, audio work begun before all artwork was cached, and exactly three loads
        /// running at once.
        /// </summary>
        bool failed, sawHomeGate, audioBeforeArtwork, observedStartupParallel;
        /// <summary>
        /// Cleared once startup has been judged. Update then stops sampling, though Wait still
        /// samples through Observe.
        /// </summary>
        bool watchingStartup = true;
        /// <summary>
        /// Frame of the last sample, so Update and Wait calling Observe on the same frame record
        /// only one sample.
        /// </summary>
        int lastSampleFrame = -1;
        HopSlashApp app;

        /// <summary>
        /// True only in a player build, on isolated storage, with the explicit flag; otherwise
        /// Begin does nothing and the game starts as usual.
        /// </summary>
        static bool Requested => !Application.isEditor && GameStorage.Isolated &&
            Environment.GetCommandLineArgs().Contains("--verify-artwork-startup");

        /// <summary>
        /// Unity calls this before the first scene loads, so the library and settings written by
        /// Seed are on disk before any scene object starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            if (!Requested) return;
            // Set before seeding, so it is already on even if Seed throws.
            VerificationRunner.Active = true;
            // A seeding failure is stored rather than rethrown, so the component still starts,
            // reports the message as a failed check and quits with a failure code.
            try { Seed(); } catch (Exception error) {
                fixtureError = error.GetBaseException().Message;
            }
            // DontDestroyOnLoad keeps the observer alive across the game's scene loads for the
            // whole run.
            DontDestroyOnLoad(new GameObject("Native artwork startup verification")
                .AddComponent<ArtworkStartupVerification>());
        }

        /// <summary>
        /// Lowercase hex SHA-256 of in-memory bytes with the dashes removed, in the same form as
        /// FileHash so the two results compare directly.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Streams the file through SHA-256 instead of loading it whole, and returns the same
        /// lowercase hex form as Hash.
        /// </summary>
        static string FileHash(string path)
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Records a baseline for Unchanged. Pass a known hash to avoid rereading the file, or null
        /// to hash it from disk.
        /// </summary>
        static void Remember(string path, string hash = null)
        {
            var info = new FileInfo(path);
            fixtureSources.Add(new FileStamp
            {
                path = path, sha256 = hash ?? FileHash(path),
                bytes = info.Length, modified = info.LastWriteTimeUtc.Ticks
            });
        }
        /// <summary>
        /// A file counts as untouched only if it exists and its length, UTC write ticks and hash
        /// all match. The cheap checks run first, so the hash is computed only when they pass.
        /// </summary>
        static bool Unchanged(FileStamp stamp)
        {
            return File.Exists(stamp.path) &&
                new FileInfo(stamp.path).Length == stamp.bytes &&
                File.GetLastWriteTimeUtc(stamp.path).Ticks == stamp.modified &&
                FileHash(stamp.path) == stamp.sha256;
        }

        /// <summary>
        /// Writes a gradient PNG named cover-NN.png by two-digit index and returns its path. Blue
        /// is 96 + 11 × index, so index 9 gives 195, which still fits in a byte and keeps each
        /// image's content distinct.
        /// </summary>
        static string Image(string directory, int index, int width, int height)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            // The finally destroys the temporary texture whether encoding and writing succeed or
            // throw.
            try {
                var pixels = new Color32[width * height];
                // Red runs from 32 to 223 across x and green from 64 to 192 down y. For width 192,
                // x = 191 gives 32 + 191 × 191 / 191 = 223.
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y * width + x] = new Color32(
                            (byte)(32 + 191 * x / (width - 1)), (byte)(64 + 128 * y / (height - 1)),
                            (byte)(96 + index * 11), 255);
                texture.SetPixels32(pixels); texture.Apply();
                var bytes = texture.EncodeToPNG();
                var path = Path.Combine(directory, "cover-" + index.ToString("D2") + ".png");
                File.WriteAllBytes(path, bytes);
                // The hash comes from the encoded bytes just written, so the file is not read
                // back.
                Remember(path, Hash(bytes));
                return path;
            } finally { Destroy(texture); }
        }

        /// <summary>
        /// Builds the fixture library in GameStorage.Root: one entry for the original WAV with the
        /// large image, then twelve WAV copies. Their covers are images 1 to 9, image 0 again, the
        /// missing path and the corrupt file, giving 13 songs, 11 with valid artwork.
        /// </summary>
        static void Seed()
        {
            var root = GameStorage.Root;
            var libraryPath = Path.Combine(root, "library.json");
            var fixtureDirectory = Path.Combine(root, "ArtworkFixtures");
            // Refuses a profile that already has a library or fixtures, since the later checks
            // count on exactly these 13 songs and on files this method creates.
            if (File.Exists(libraryPath) || Directory.Exists(fixtureDirectory))
                throw new InvalidOperationException(
                    "Artwork startup QA requires a fresh isolated profile");
            Directory.CreateDirectory(root); Directory.CreateDirectory(fixtureDirectory);
            // Every song uses this bundled WAV or a byte copy of it, so audio preparation has real
            // content.
            var source = Path.Combine(Application.streamingAssetsPath, "Songs", "FirstLight.wav");
            if (!File.Exists(source)) throw new FileNotFoundException(
                "Redistributable First Light is required", source);
            var sourceHash = FileHash(source);
            Remember(source, sourceHash);
            // Index 0 is 1536x1152, above the 1024 maximum that CheckQuality expects, so
            // downscaling is exercised. The rest are 192x128.
            for (int i = 0; i < 10; i++)
                imagePaths.Add(Image(fixtureDirectory, i, i == 0 ? 1536 : 192,
                    i == 0 ? 1152 : 128));
            missingPath = Path.Combine(fixtureDirectory, "missing.png");
            corruptPath = Path.Combine(fixtureDirectory, "corrupt.png");
            // Text bytes under a .png name give a file that exists but cannot decode as an image.
            File.WriteAllBytes(corruptPath, System.Text.Encoding.UTF8.GetBytes(
                "This is deliberately not an image."));
            // Null makes Remember hash the file from disk. missingPath is not recorded because it
            // does not exist.
            Remember(corruptPath, null);
            var manifest = new LibraryManifest();
            manifest.songs.Add(new SongEntry { id = "first-light", title = "Artwork 00",
                artist = "HopSlash QA", path = source, imagePath = imagePaths[0] });
            // i runs from 1 to 12. Below 10 it picks its own image, 10 reuses image 0 for the
            // shared-texture case, 11 takes the missing path and 12 the corrupt file.
            for (int i = 1; i < 13; i++)
            {
                var copy = Path.Combine(fixtureDirectory, "first-light-" + i.ToString("D2") + ".wav");
                // Copies are byte-identical, so the source hash is reused instead of rehashing
                // each copy.
                File.Copy(source, copy); Remember(copy, sourceHash);
                string cover = i < 10 ? imagePaths[i] : i == 10 ? imagePaths[0] : i == 11 ?
                    missingPath : corruptPath;
                manifest.songs.Add(new SongEntry
                {
                    id = "artwork-fixture-" + i, title = "Artwork " + i.ToString("D2"),
                    artist = "HopSlash QA", path = copy, imagePath = cover
                });
            }
            File.WriteAllText(libraryPath, JsonUtility.ToJson(manifest, true));
            // Saved settings for the run: windowed, 60 fps, master level 0, menu playback off and
            // unfocused muting off.
            new GameSettings { fullscreen = false, fps = 60, master = 0, menuPlayback = false,
                muteWhenUnfocused = false }.Save();
        }

        /// <summary>
        /// Reads a private static CoverArt field by name. Both a missing field and a null value
        /// throw MissingFieldException, so a renamed field fails the run with its name.
        /// </summary>
        static object Field(string name) => typeof(CoverArt).GetField(name, StaticFields)
            ?.GetValue(null) ?? throw new MissingFieldException(nameof(CoverArt), name);
        /// <summary>
        /// The same lookup for an instance field on any object, such as a pending queue item or a
        /// UI row. Null values also throw.
        /// </summary>
        static object ItemField(object item, string name) => item.GetType()
            .GetField(name, InstanceFields)?.GetValue(item) ?? throw new MissingFieldException(
                item.GetType().Name, name);
        /// <summary>
        /// CoverArt's pending map, read fresh on each access, so Count and lookups reflect the
        /// current moment.
        /// </summary>
        static IDictionary Pending => (IDictionary)Field("pending");
        /// <summary>
        /// Number of decodes CoverArt reports as running. The checks expect it never to exceed
        /// three.
        /// </summary>
        static int Active => (int)Field("activeLoads");
        /// <summary>
        /// Started and Priority read a pending item's flags. Callbacks returns the item's live
        /// list, so adding to it attaches an extra completion observer.
        /// </summary>
        static bool Started(object item) => (bool)ItemField(item, "started");
        static bool Priority(object item) => (bool)ItemField(item, "priority");
        static List<Action<Texture2D>> Callbacks(object item) =>
            (List<Action<Texture2D>>)ItemField(item, "callbacks");
        /// <summary>
        /// Reads the count of HopSlashApp's private preparing collection. Its type is not
        /// referenced here, so Count is found by reflection.
        /// </summary>
        static int Preparing(HopSlashApp owner)
        {
            var value = typeof(HopSlashApp).GetField("preparing", InstanceFields)!
                .GetValue(owner);
            return (int)value.GetType().GetProperty("Count")!.GetValue(value);
        }

        /// <summary>
        /// Failures are sticky: one false check marks the whole run failed. Results are rewritten
        /// after every check, so the files stay current if the process stops early.
        /// </summary>
        void Check(bool ok, string description)
        {
            failed |= !ok; report.checks.Add((ok ? "PASS " : "FAIL ") + description); Write();
        }
        /// <summary>
        /// Until Start sets checkPath and output, only the in-memory report is updated.
        /// </summary>
        void Write()
        {
            report.passed = !failed;
            if (checkPath != null) File.WriteAllLines(checkPath, report.checks);
            if (output == null) return;
            File.WriteAllLines(Path.Combine(output, "verification.txt"), report.checks);
            File.WriteAllText(Path.Combine(output, "report.json"), JsonUtility.ToJson(report, true));
        }
        /// <summary>
        /// Hooked to Unity's log for the run, so any exception, error or assert the game logs
        /// becomes a failed check.
        /// </summary>
        void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
                Check(false, "runtime: " + message);
        }

        /// <summary>
        /// Update samples every frame only during startup. Later phases sample through Wait
        /// instead.
        /// </summary>
        void Update()
        {
            if (watchingStartup) Observe();
        }
        /// <summary>
        /// Takes at most one sample per frame, and none before HopSlashApp.Instance exists or after
        /// about 10000 samples. It then updates the startup flags.
        /// </summary>
        void Observe()
        {
            app = HopSlashApp.Instance;
            if (!app || lastSampleFrame == Time.frameCount || report.samples.Count > 10000) return;
            lastSampleFrame = Time.frameCount;
            // cached counts how many of the ten valid images are in CoverArt's cache; clips and
            // analyses count songs with loaded audio and analysis.
            var sample = new Sample
            {
                phase = phase, frame = Time.frameCount,
                seconds = Time.realtimeSinceStartupAsDouble, activeLoads = Active,
                pending = Pending.Count,
                cached = imagePaths.Count(path => CoverArt.Cached(path)),
                preparing = Preparing(app), clips = app.Songs.Count(song => song.clip),
                analyses = app.Songs.Count(song => song.analysis != null),
                artworkPreloading = app.LibraryArtworkPreloading,
                libraryPreloading = app.LibraryPreloading,
                home = app.ScreenState == GameScreen.Home
            };
            report.samples.Add(sample);
            // The peak is tracked in every phase, including the controlled checks after startup.
            report.peakActiveLoads = Math.Max(report.peakActiveLoads, sample.activeLoads);
            if (!watchingStartup) return;
            // Being on Home while artwork is still preloading shows that Home appeared while the
            // prefetch was still running.
            if (sample.home && sample.artworkPreloading) sawHomeGate = true;
            // Exactly three running loads during the prefetch is taken as evidence of three
            // parallel decoders.
            if (sample.artworkPreloading && sample.activeLoads == 3) observedStartupParallel = true;
            bool allCached = sample.cached == imagePaths.Count;
            // Records the first frame where all ten images are cached and preloading has ended. It
            // stays -1 if that never happens.
            if (allCached && !sample.artworkPreloading && report.firstArtworkReadyFrame < 0)
                report.firstArtworkReadyFrame = sample.frame;
            // Any preparing job, loaded clip, finished analysis or library preload counts as audio
            // work. If it shows up while artwork is unfinished, audioBeforeArtwork is set and the
            // ordering check later fails.
            if (sample.preparing > 0 || sample.clips > 0 || sample.analyses > 0 ||
                sample.libraryPreloading)
            {
                if (report.firstAudioPreparationFrame < 0)
                    report.firstAudioPreparationFrame = sample.frame;
                if (sample.artworkPreloading || !allCached) audioBeforeArtwork = true;
            }
        }
        /// <summary>
        /// Polls the condition, sampling on each pass and yielding to Unity's main-thread loop,
        /// until it holds or the real-time deadline passes. The condition is tested once more after
        /// the loop, so the result and the logged check agree. The default timeout is 40 seconds.
        /// </summary>
        async Task<bool> Wait(Func<bool> ready, string description, float seconds = 40)
        {
            var deadline = Time.realtimeSinceStartup + seconds;
            while (!ready() && Time.realtimeSinceStartup < deadline)
            {
                Observe(); await Task.Yield();
            }
            Observe();
            bool ok = ready(); Check(ok, description + (ok ? "" : " / timeout"));
            return ok;
        }
        /// <summary>
        /// Waits for CoverArt to have no running or pending work, then yields twice more before the
        /// next phase begins.
        /// </summary>
        async Task Idle(string description)
        {
            await Wait(() => Active == 0 && Pending.Count == 0, description, 40);
            await Task.Yield(); await Task.Yield();
        }
        /// <summary>
        /// Coroutine wrapper that runs CoverArt.Preload to completion, then calls ready, which the
        /// checks use as their done flag.
        /// </summary>
        IEnumerator Preload(string[] paths, Action ready)
        {
            yield return CoverArt.Preload(paths); ready();
        }
        /// <summary>
        /// Started on this component, so the preload runs alongside the awaiting test code.
        /// </summary>
        void Background(string[] paths, Action ready) => StartCoroutine(Preload(paths, ready));

        /// <summary>
        /// An async void entry point that Unity calls once. Each await resumes on the main thread,
        /// so the checks run in sequence while frames continue. Every return and every exception
        /// ends in the finally block, which quits the player.
        /// </summary>
        async void Start()
        {
            // A flat checks file in the profile root, written alongside the report directory's
            // files.
            checkPath = Path.Combine(GameStorage.Root, "artwork-startup-checks.txt");
            // --artwork-report-dir=<path> overrides the report directory. The text after the
            // prefix is made absolute against the current directory.
            var explicitOutput = Environment.GetCommandLineArgs()
                .FirstOrDefault(arg => arg.StartsWith("--artwork-report-dir=",
                    StringComparison.Ordinal));
            output = explicitOutput != null ? Path.GetFullPath(
                explicitOutput["--artwork-report-dir=".Length..]) :
                Path.Combine(GameStorage.Root, "Verification", "ArtworkStartup");
            Directory.CreateDirectory(output);
            report.build = Application.version; report.utc = DateTime.UtcNow.ToString("O");
            report.profile = GameStorage.Root; report.fixtureError = fixtureError;
            // Fixed fixture counts from Seed: ten valid images, one shared image path, one missing
            // source and one corrupt source.
            report.validImages = imagePaths.Count; report.duplicatePaths = 1;
            report.missingImages = report.corruptImages = 1;
            report.sources.AddRange(fixtureSources);
            Application.logMessageReceived += Log;
            try
            {
                // Fails if the run was not requested, seeding threw, or fewer than ten images were
                // made. With a seeding error the message is appended and the run stops.
                Check(Requested && fixtureError == null && imagePaths.Count == 10,
                    "fresh native isolated profile seeded before actual app startup" +
                    (fixtureError == null ? "" : " / " + fixtureError));
                if (fixtureError != null) return;
                Observe();
                // Up to 120 s for the game's own Home prefetch to cache all ten valid images and
                // finish, while the missing and corrupt entries sit in the same library.
                if (!await Wait(() => HopSlashApp.Instance &&
                    !HopSlashApp.Instance.LibraryArtworkPreloading &&
                    imagePaths.All(path => CoverArt.Cached(path)),
                    "all ten valid stored map images finish Home prefetch despite duplicate, missing, and corrupt sources", 120)) return;
                Check(sawHomeGate && observedStartupParallel,
                    "actual Home starts artwork work immediately and uses three parallel decoders");
                // Up to 240 s for the selected song to have both clip and analysis, and for every
                // busy and preloading flag to clear.
                if (!await Wait(() => app.Selected?.clip && app.Selected.analysis != null &&
                    !app.Busy && !app.SelectionLoading && !app.LibraryPreloading,
                    "actual BootSong and analysis/chart preloader finish after image preparation", 240)) return;
                // Audio work must start no earlier than the first frame with complete artwork. For
                // example, artwork ready at frame 300 passes with audio at 300 or 301 and fails
                // with audio at 299.
                Check(!audioBeforeArtwork && report.firstArtworkReadyFrame >= 0 &&
                    report.firstAudioPreparationFrame >= report.firstArtworkReadyFrame,
                    "actual audio preparation and library analysis never start before the complete image gate");
                // Expects 13 songs, with the original and the i = 10 copy both pointing at image
                // 0, and the missing and corrupt paths never cached.
                Check(app.Songs.Count == 13 && app.Songs.Count(song =>
                    song.imagePath == imagePaths[0]) == 2 &&
                    !CoverArt.Cached(missingPath) && !CoverArt.Cached(corruptPath),
                    "real saved library retains shared artwork and failed image sources without blocking song readiness");

                // Startup observation ends here. Later samples still update the peak but no
                // startup flags.
                watchingStartup = false; phase = "library-immediate"; CheckQuality();
                app.GoLibrary();
                // Reads GameUI's private libraryRows after GoLibrary builds them. Each row exposes
                // its song and its CoverImage.
                var rows = ((IEnumerable)typeof(GameUI).GetField("libraryRows",
                    InstanceFields)!.GetValue(app.UI)!).Cast<object>().ToArray();
                // Keeps rows whose song uses a valid image: songs 0 to 10, so 11 rows, two of them
                // sharing image 0.
                var mapRows = rows.Where(row => imagePaths.Contains(((SongEntry)ItemField(row,
                    "song")).imagePath)).ToArray();
                // Each cover must be enabled and hold the exact cached Texture2D instance, showing
                // that rows reuse the prefetched textures.
                Check(mapRows.Length == 11 && mapRows.All(row =>
                {
                    var song = (SongEntry)ItemField(row, "song");
                    var cover = (CoverImage)ItemField(row, "cover");
                    return cover && cover.enabled &&
                           cover.artwork == CoverArt.Cached(song.imagePath);
                }), "all eleven valid real map rows receive their exact prefetched shared texture during first UI construction");
                await Task.Yield(); await Capture("library-prefetched.png");

                // Returns to Home, hides the UI and stops menu music before the controlled
                // CoverArt checks, whose expected Active and Pending counts cover only their own
                // requests.
                app.GoHome(); await Task.Yield(); app.UI.gameObject.SetActive(false);
                if (app.MenuMusic) app.MenuMusic.Stop();
                // Each phase starts with Clear and Idle, so the phases depend on each other only
                // through the cache state each one leaves.
                await QueueChecks(); await CancellationChecks(); await CallbackChecks();
                await SyncGetChecks();
                // Covers every sample since startup, including those taken by Wait during the
                // controlled phases.
                Check(report.peakActiveLoads <= 3,
                    "native observed decoder concurrency never exceeds three");
                // Every recorded PNG and WAV must still match its length, timestamp and hash.
                Check(fixtureSources.All(Unchanged),
                    "prefetch, resize, cancellations, and fallback leave every original PNG and WAV byte and timestamp unchanged");
            }
            catch (Exception error) { Check(false, "verification exception: " +
                error.GetBaseException().Message); }
            finally
            {
                // Runs on success, early return or exception: it unhooks logging, records the
                // overall result and quits with exit code 1 if any check failed.
                watchingStartup = false; Application.logMessageReceived -= Log;
                Check(!failed, "isolated native artwork startup regression complete");
                Application.Quit(failed ? 1 : 0); Destroy(this);
            }
        }

        /// <summary>
        /// Checks textures right after the startup prefetch. 1536x1152 must become 1024x768 (both
        /// divided by 1.5, keeping 4:3), and small images must stay 192x128 with clamp and bilinear
        /// settings. Cached paths must call back synchronously, and empty paths must return null at
        /// once.
        /// </summary>
        void CheckQuality()
        {
            var large = CoverArt.Cached(imagePaths[0]);
            Check(large && large.width == 1024 && large.height == 768,
                "large prefetched source keeps its aspect ratio with a 1024px maximum dimension");
            Check(imagePaths.Skip(1).All(path => CoverArt.Cached(path).width == 192 &&
                CoverArt.Cached(path).height == 128),
                "normal prefetched sources preserve full original dimensions");
            Check(imagePaths.All(path => CoverArt.Cached(path).wrapMode == TextureWrapMode.Clamp &&
                CoverArt.Cached(path).filterMode == FilterMode.Bilinear),
                "prefetched artwork retains established clamp and bilinear display settings");
            int immediate = 0; Texture2D result = null;
            var cached = CoverArt.Cached(imagePaths[1]);
            // A cached path must invoke the callback before Request returns, so immediate is
            // already 1 at the next check.
            CoverArt.Request(imagePaths[1], texture => { immediate++; result = texture; });
            Check(immediate == 1 && result == cached,
                "cached UI request calls back synchronously once with the shared texture");
            int empty = 0; bool allNull = true;
            // null, empty and whitespace paths must each call back once, synchronously, with no
            // texture.
            foreach (string path in new string[] { null, "", " " })
                CoverArt.Request(path, texture => { empty++; allNull &= !texture; });
            Check(empty == 3 && allNull,
                "empty artwork paths settle synchronously once without queue work");
        }

        /// <summary>
        /// Starts from an empty cache and queues the ten images with the large one last, plus a
        /// repeat and an upper-case alias of the first path. It then checks deduplication, callback
        /// merging and priority promotion.
        /// </summary>
        async Task QueueChecks()
        {
            phase = "queue-dedup-priority"; CoverArt.Clear(); await Idle("cache reset settles before controlled queue checks");
            // Image 0 goes last, so it stays queued behind the first three decodes and can be
            // promoted.
            var ordered = imagePaths.Skip(1).Concat(new[] { imagePaths[0] }).ToArray();
            bool done = false;
            // Twelve paths, ten of them unique. The upper-case alias merges only if CoverArt
            // compares paths case-insensitively, as on Windows.
            Background(ordered.Concat(new[] { ordered[0], ordered[0].ToUpperInvariant() }).ToArray(),
                () => done = true);
            var items = ordered.Select(path => Pending[path]).ToArray();
            // Only the first three items in queue order may be started; the other seven wait.
            Check(Active == 3 && Pending.Count == 10 && items.Take(3).All(Started) &&
                items.Skip(3).All(item => !Started(item)),
                "ten unique background paths start exactly three decoders; duplicate and Windows-case aliases merge");

            var duplicateTextures = new Texture2D[2]; int duplicateCalls = 0;
            CoverArt.Request(ordered[0], texture => { duplicateTextures[0] = texture; duplicateCalls++; });
            CoverArt.Request(ordered[0].ToUpperInvariant(),
                texture => { duplicateTextures[1] = texture; duplicateCalls++; });
            // The expected count of three is the callback already on the item before these
            // requests plus the two new ones.
            Check(Pending[ordered[0]] == items[0] && Pending.Count == 10 &&
                Callbacks(items[0]).Count == 3,
                "active duplicate foreground requests share the original pending decode and retain every callback");

            // Extra callbacks on the three running items fire as each finishes. Once more than one
            // has fired, item 9 (image 0) running while item 3 has not started shows the promoted
            // item took the freed slot first.
            bool promotionWitness = false; int observedCallbacks = 0;
            for (int i = 0; i < 3; i++) Callbacks(items[i]).Add(_ =>
            {
                observedCallbacks++;
                if (observedCallbacks > 1 && Started(items[9]) && !Started(items[3]))
                    promotionWitness = true;
            });
            int promotedCalls = 0; Texture2D promoted = null;
            // All three decoders are busy, so the promoted item should be flagged and placed in
            // urgentRequests but not yet started.
            CoverArt.Request(ordered[9], texture => { promotedCalls++; promoted = texture; });
            var urgentAfter = ((IEnumerable)Field("urgentRequests")).Cast<object>().ToArray();
            Check(Priority(items[9]) && !Started(items[9]) &&
                urgentAfter.Any(item => item == items[9]) && Pending[ordered[9]] == items[9],
                "queued UI request promotes the same background operation into the foreground priority queue");
            if (!await Wait(() => done && Active == 0 && Pending.Count == 0,
                "background prefetch and merged UI requests complete without duplicate decodes")) return;
            Check(promotionWitness, "native callbacks witness promoted UI decode starting before the next background image");
            // The direct and upper-case requests must each get one call with the same texture,
            // equal to the cached one.
            Check(duplicateCalls == 2 && duplicateTextures[0] &&
                duplicateTextures[0] == duplicateTextures[1] &&
                duplicateTextures[0] == CoverArt.Cached(ordered[0]) && promotedCalls == 1 &&
                promoted == CoverArt.Cached(ordered[9]),
                "merged and promoted UI requests each complete exactly once with their cached shared texture");
        }

        /// <summary>
        /// Tests Forget on one running and one queued decode, then Clear on a full prefetch, then
        /// missing and corrupt paths queued beside a valid one.
        /// </summary>
        async Task CancellationChecks()
        {
            phase = "forget-clear"; CoverArt.Clear(); await Idle("priority test retires before cancellation checks");
            bool done = false;
            Background(imagePaths.ToArray(), () => done = true);
            // Images are queued in order, so image 0 is among the first three running and image 8
            // is still waiting.
            string activePath = imagePaths[0], queuedPath = imagePaths[8];
            var active = Pending[activePath]; var queued = Pending[queuedPath];
            int activeCalls = 0, queuedCalls = 0; bool allNull = true;
            CoverArt.Request(activePath, texture => { activeCalls++; allNull &= !texture; });
            CoverArt.Request(queuedPath, texture => { queuedCalls++; allNull &= !texture; });
            Check(Started(active) && !Started(queued),
                "Forget fixtures include an active decode and a promoted queued decode");
            // Forget must call both pending callbacks with null before it returns and must drop
            // both paths from Pending.
            CoverArt.Forget(activePath); CoverArt.Forget(queuedPath);
            Check(activeCalls == 1 && queuedCalls == 1 && allNull && !Pending.Contains(activePath) &&
                !Pending.Contains(queuedPath),
                "Forget settles active and queued callbacks immediately once with null");
            if (!await Wait(() => done && Active == 0 && Pending.Count == 0,
                "Forget settles preload accounting and remaining work finishes")) return;
            // The running decode of image 0 may finish after Forget, but its result must not enter
            // the cache.
            Check(!CoverArt.Cached(activePath) && !CoverArt.Cached(queuedPath),
                "cancelled decode and stale queue entries cannot resurrect forgotten artwork");
            int replacementCalls = 0; Texture2D replacement = null;
            // A new request for the forgotten path must start fresh work and produce the cached
            // texture.
            CoverArt.Request(activePath, texture => { replacementCalls++; replacement = texture; });
            if (!await Wait(() => replacementCalls == 1 && Active == 0,
                "fresh request succeeds after Forget")) return;
            Check(replacement && replacement == CoverArt.Cached(activePath),
                "Forget preserves a subsequent generation of the same path");

            CoverArt.Clear(); await Idle("Forget recovery settles before whole-cache cancellation");
            done = false; Background(imagePaths.ToArray(), () => done = true);
            int cancelled = 0; bool nullResults = true;
            // Attaches a callback to all ten pending items. Clear must fire each one once with
            // null: three running and seven queued.
            foreach (var item in Pending.Values.Cast<object>().ToArray())
                Callbacks(item).Add(texture => { cancelled++; nullResults &= !texture; });
            CoverArt.Clear();
            Check(cancelled == 10 && nullResults && Pending.Count == 0,
                "Clear settles callbacks for all three active and seven queued decodes synchronously");
            if (!await Wait(() => done && Active == 0 && Pending.Count == 0,
                "cancelled whole prefetch completes without hanging")) return;
            Check(imagePaths.All(path => !CoverArt.Cached(path)),
                "clear generation prevents aborted textures from reappearing later");

            int missingCalls = 0, corruptCalls = 0; bool invalidNull = true;
            done = false; Background(new[] { missingPath, corruptPath, imagePaths[1] },
                () => done = true);
            CoverArt.Request(missingPath, texture => { missingCalls++; invalidNull &= !texture; });
            CoverArt.Request(corruptPath, texture => { corruptCalls++; invalidNull &= !texture; });
            if (!await Wait(() => done && Active == 0 && Pending.Count == 0,
                "failed image requests settle and release decoder capacity for valid artwork")) return;
            Check(missingCalls == 1 && corruptCalls == 1 && invalidNull &&
                !CoverArt.Cached(missingPath) && !CoverArt.Cached(corruptPath) &&
                CoverArt.Cached(imagePaths[1]),
                "missing and corrupt foreground requests complete once with null while valid artwork remains usable");
        }

        async Task CallbackChecks()
        {
            // Covers three reentrancy cases: Clear plus a new Request inside a completion
            // callback, Forget inside a completion callback, and a same-path Request issued from a
            // cancellation callback.
            phase = "callback-reentrancy"; CoverArt.Clear(); await Idle("failed-source test retires before reentrant callbacks");
            int first = 0, second = 0, fresh = 0; Texture2D freshTexture = null;
            bool secondNull = false;
            // The first callback on image 2 clears the cache and requests image 3. The second
            // callback on the same item must then receive null.
            CoverArt.Request(imagePaths[2], texture =>
            {
                first++; CoverArt.Clear(); CoverArt.Request(imagePaths[3], replacement =>
                { fresh++; freshTexture = replacement; });
            });
            CoverArt.Request(imagePaths[2], texture => { second++; secondNull = !texture; });
            if (!await Wait(() => first == 1 && second == 1 && fresh == 1 && Active == 0 &&
                Pending.Count == 0, "Clear and new Request inside completion callback do not deadlock the queue")) return;
            Check(secondNull && !CoverArt.Cached(imagePaths[2]) && freshTexture &&
                freshTexture == CoverArt.Cached(imagePaths[3]),
                "later callback receives no retired texture while reentrant fresh request survives cancellation");

            CoverArt.Clear(); await Idle("reentrant Clear retires before reentrant Forget");
            first = second = 0; secondNull = false;
            // Forget inside the first callback must still leave the second callback its call, with
            // null rather than a destroyed texture.
            CoverArt.Request(imagePaths[4], texture => { first++; CoverArt.Forget(imagePaths[4]); });
            CoverArt.Request(imagePaths[4], texture => { second++; secondNull = !texture; });
            if (!await Wait(() => first == 1 && second == 1 && Active == 0 && Pending.Count == 0,
                "Forget inside completion callback completes remaining consumers")) return;
            Check(secondNull && !CoverArt.Cached(imagePaths[4]),
                "reentrant Forget cannot pass a destroyed shared texture to a later callback");

            bool done = false;
            // Images 5, 6 and 7 fill all three decoders before the requests below.
            Background(new[] { imagePaths[5], imagePaths[6], imagePaths[7] }, () => done = true);
            int cancelCallback = 0, freshCallback = 0; Texture2D freshResult = null;
            // Clear calls this with null. The nested Request for the same path must create new
            // work that finishes on its own.
            CoverArt.Request(imagePaths[5], _ =>
            {
                cancelCallback++;
                CoverArt.Request(imagePaths[5], texture =>
                { freshCallback++; freshResult = texture; });
            });
            CoverArt.Clear();
            if (!await Wait(() => done && cancelCallback == 1 && freshCallback == 1 && Active == 0 &&
                Pending.Count == 0, "fresh same-path request from cancellation callback settles independently of old work")) return;
            Check(freshResult && freshResult == CoverArt.Cached(imagePaths[5]),
                "old cancellation cannot invalidate replacement pending operation");
        }

        async Task SyncGetChecks()
        {
            // Races a running async decode of the large image against a synchronous Get. It checks
            // that Get restores render state and that the late async result reuses the synchronous
            // texture.
            phase = "sync-async-sharing"; CoverArt.Clear(); await Idle("reentrant work retires before synchronous fallback comparison");
            int calls = 0; Texture2D asyncResult = null;
            CoverArt.Request(imagePaths[0], texture => { calls++; asyncResult = texture; });
            var item = Pending[imagePaths[0]];
            // The current render target and sRGB write flag are saved so the finally can restore
            // them whatever Get does.
            var previousRender = RenderTexture.active;
            bool previousSRGB = GL.sRGBWrite;
            // A small sentinel target and a known sRGB value let the check tell whether Get left
            // them changed.
            var sentinel = new RenderTexture(4, 4, 0);
            sentinel.Create();
            Texture2D syncResult;
            try
            {
                RenderTexture.active = sentinel;
                // sRGBWrite is set to match the project colour space: true for linear, false for
                // gamma.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                bool expectedSRGB = GL.sRGBWrite;
                syncResult = CoverArt.Get(imagePaths[0]);
                Check(RenderTexture.active == sentinel && GL.sRGBWrite == expectedSRGB,
                    "large synchronous fallback restores active render target and sRGBWrite state");
            }
            finally
            {
                RenderTexture.active = previousRender; GL.sRGBWrite = previousSRGB;
                sentinel.Release(); Destroy(sentinel);
            }
            // calls == 0 shows the async callback has not fired yet, and Started shows its decode
            // was running when Get produced the 1024x768 texture.
            Check(Started(item) && syncResult && calls == 0 && syncResult.width == 1024 &&
                syncResult.height == 768,
                "synchronous fallback populates a large shared texture while async decode is still active");
            if (!await Wait(() => calls == 1 && Active == 0 && Pending.Count == 0,
                "async duplicate settles after synchronous fallback")) return;
            await Task.Yield(); await Task.Yield();
            // The async callback must receive the same texture object Get returned, and the cache
            // must still hold it.
            Check(syncResult && asyncResult == syncResult && CoverArt.Cached(imagePaths[0]) == syncResult,
                "late async completion retains exact live synchronous shared texture without replacing or destroying it");
            int cachedCalls = 0;
            // A cache hit calls back synchronously, so cachedCalls is 1 when the following check
            // runs.
            CoverArt.Request(imagePaths[0], texture =>
            {
                cachedCalls++;
                Check(texture == syncResult, "post-race cache lookup returns the same texture");
            });
            Check(cachedCalls == 1 && CoverArt.Get(imagePaths[0]) == syncResult && Active == 0 &&
                Pending.Count == 0,
                "subsequent foreground and synchronous consumers require no second decode");
        }

        /// <summary>
        /// Bridges the coroutine to await: the task completes once the frame is saved, or fails
        /// with the capture exception, which Start's catch then reports.
        /// </summary>
        async Task Capture(string name)
        {
            var completion = new TaskCompletionSource<bool>();
            StartCoroutine(CaptureFrame(name, completion));
            await completion.Task;
        }
        IEnumerator CaptureFrame(string name, TaskCompletionSource<bool> complete)
        {
            // Waits until rendering of the frame is done, so the screenshot holds the finished
            // library screen.
            yield return new WaitForEndOfFrame();
            try
            {
                var texture = ScreenCapture.CaptureScreenshotAsTexture();
                try { File.WriteAllBytes(Path.Combine(output, name), texture.EncodeToPNG()); }
                finally { Destroy(texture); }
                complete.TrySetResult(true);
            }
            catch (Exception error) { complete.TrySetException(error); }
        }

        /// <summary>
        /// Marked Serializable so JsonUtility writes these classes into report.json; only their
        /// public fields are serialized.
        /// </summary>
        [Serializable] sealed class FileStamp
        {
            public string path, sha256; public long bytes, modified;
        }
        /// <summary>
        /// One per-frame snapshot of CoverArt and app state, tagged with the phase active at the
        /// time.
        /// </summary>
        [Serializable] sealed class Sample
        {
            public string phase; public int frame, activeLoads, pending, cached, preparing,
                clips, analyses; public bool artworkPreloading, libraryPreloading, home;
            public double seconds;
        }
        [Serializable] sealed class Report
        {
            public string build, utc, profile, fixtureError; public bool passed;
            public int validImages, duplicatePaths, missingImages, corruptImages, peakActiveLoads;
            /// <summary>
            /// These stay -1 until Observe first sees the matching event.
            /// </summary>
            public int firstArtworkReadyFrame = -1, firstAudioPreparationFrame = -1;
            public List<string> checks = new List<string>();
            public List<Sample> samples = new List<Sample>();
            public List<FileStamp> sources = new List<FileStamp>();
        }
    }
}
