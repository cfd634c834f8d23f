/*
 * Runs an isolated regression check of YouTube source identity when storage is isolated and the
 * process gets --verify-youtube-identity. A coroutine first tests URL parsing and serialization
 * offline. It then waits for the app to select a song with analysis and charts, and drives
 * LobbyMapTransfer and the app's install and library-load paths with copies and clones of that
 * song. Every Check appends a PASS or FAIL line and rewrites the report file, and logged errors or
 * exceptions also count as failures. Finish unhooks logging, quits with exit code 1 on any failure
 * outside the editor, and removes the component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class YouTubeMapIdentityVerification : MonoBehaviour
    {
        /// <summary>
        /// Two different 11-character IDs, so matching and mismatching video pairs can be built
        /// from them.
        /// </summary>
        const string Video = "woLeisVIs6A", Other = "abcdefghijk";
        readonly List<string> checks = new List<string>();
        HopSlashApp app;
        string report;
        /// <summary>
        /// Latches true on the first failing check and is never reset, so later passes cannot hide
        /// a failure.
        /// </summary>
        bool failed;

        /// <summary>
        /// Runs after the first scene loads; the component is created only when both conditions
        /// hold, and VerificationRunner.Active is set before it starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (GameStorage.Isolated && Environment.GetCommandLineArgs().Contains("--verify-youtube-identity"))
            {
                VerificationRunner.Active = true;
                new GameObject("Isolated YouTube map identity").AddComponent<YouTubeMapIdentityVerification>();
            }
        }

        /// <summary>
        /// The whole list is rewritten on every call, so the report stays complete even if the
        /// process stops mid-run; report must already be set, which Start does before hooking the
        /// log.
        /// </summary>
        void Check(bool ok, string name)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            File.WriteAllLines(report, checks);
        }

        /// <summary>
        /// Only Error and Exception entries become failures; warnings and ordinary log lines are
        /// ignored.
        /// </summary>
        void Log(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
                Check(false, "runtime: " + message);
        }

        /// <summary>
        /// Polls once per frame for up to 90 real seconds; a task still running at the deadline, or
        /// one that was cancelled, fails without detail, and a faulted task adds its base exception
        /// message.
        /// </summary>
        IEnumerator Wait(Task task, string name)
        {
            var until = Time.realtimeSinceStartup + 90f;
            while (!task.IsCompleted && Time.realtimeSinceStartup < until) yield return null;
            Check(task.IsCompletedSuccessfully, name + (task.IsFaulted ? " / " + task.Exception.GetBaseException().Message : ""));
        }

        /// <summary>
        /// A fresh GUID id keeps the copy a separate entry while it shares the audio path, image,
        /// analysis and hashes; each note is deep-copied through a JSON round trip and null chart
        /// slots stay null, so editing a copy's notes leaves the source's notes untouched.
        /// </summary>
        static SongEntry Copy(SongEntry song, string title, string artist, string url) =>
            new SongEntry
            {
                id = Guid.NewGuid().ToString("N"),
                title = title,
                artist = artist,
                mapper = "YouTube identity QA",
                path = song.path,
                imagePath = song.imagePath,
                youtubeUrl = url,
                difficultyMask = song.difficultyMask,
                analysis = song.analysis,
                contentHash = song.contentHash,
                bpmOverride = song.bpmOverride,
                chartBpm = song.chartBpm,
                chartWideJumps = song.chartWideJumps,
                charts = song.charts.Select(c => c == null
                    ? null
                    : c.Select(n => JsonUtility.FromJson<SlashNote>(JsonUtility.ToJson(n))).ToList()).ToArray()
            };

        /// <summary>
        /// Deep copy through JsonUtility, so changing the clone leaves the advertised map intact;
        /// only fields JsonUtility serializes survive.
        /// </summary>
        static RoomMap Clone(RoomMap map) => JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(map));

        IEnumerator Start()
        {
            // Check writes the report here, so the directory and path must exist before any check
            // or log callback runs.
            Directory.CreateDirectory(GameStorage.Root);
            report = Path.Combine(GameStorage.Root, "youtube-identity-checks.txt");
            Application.logMessageReceived += Log;

            // The single form that Normalize must return for every accepted spelling below.
            var canonical = "https://www.youtube.com/watch?v=" + Video;
            // Each spelling must normalize to canonical and pass Validate with a non-empty result;
            // the last one percent-escapes the ID's first character, so it matches only after
            // unescaping.
            foreach (var input in new[] {
                canonical,
                "https://youtu.be/" + Video + "?si=fixture",
                "https://m.youtube.com/watch?t=12&v=" + Video + "&list=ignored",
                "https://music.youtube.com/watch?v=" + Video,
                "https://www.youtube.com/shorts/" + Video,
                "https://www.youtube.com/embed/" + Video + "?start=12",
                "https://youtube.com/live/" + Video,
                "https://www.youtube.com/watch?v=%77" + Video.Substring(1)
            })
            {
                // Used only to label the check with host and path.
                var uri = new Uri(input);
                Check(YouTubeSource.Normalize(input) == canonical && YouTubeImport.Validate(input).Length > 0,
                    "supported URL spelling resolves the same case-sensitive video ID: " + uri.Host + uri.AbsolutePath);
            }
            // Each input must make Validate throw ArgumentException and make VideoId return null:
            // another host, user info, a port, http, a playlist path, a short ID, a repeated v, an
            // extra path part and a trailing control character.
            foreach (var input in new[] {
                "https://youtube.com.example.invalid/watch?v=" + Video,
                "https://youtube.com@evil.example/watch?v=" + Video,
                "https://user@youtube.com/watch?v=" + Video,
                "https://youtube.com:444/watch?v=" + Video,
                "http://youtube.com/watch?v=" + Video,
                "https://youtube.com/playlist?list=" + Video,
                "https://youtube.com/watch?v=short",
                "https://youtube.com/watch?v=" + Video + "&v=" + Other,
                "https://youtu.be/" + Video + "/extra",
                "https://youtube.com/watch?v=" + Video + "\n"
            })
            {
                var rejected = false;
                try { YouTubeImport.Validate(input); }
                catch (ArgumentException) { rejected = true; }
                Check(rejected && YouTubeSource.VideoId(input) == null,
                    "invalid or ambiguous source URL cannot establish ownership");
            }
            // Same needs a non-null first ID, so null or empty inputs never match, not even each
            // other; the last pair differs only in the case of the ID's first letter.
            Check(!YouTubeSource.Same(null, null) && !YouTubeSource.Same("", "") &&
                !YouTubeSource.Same(canonical, "https://youtu.be/W" + Video.Substring(1)),
                "empty sources and different case-sensitive video IDs do not match");

            // Starts with one spelling and a download whose metadata names the other video;
            // RememberSource must keep the download's sourceUrl.
            var imported = new SongEntry { youtubeUrl = "https://youtu.be/" + Video + "?si=submitted" };
            YouTubeImport.RememberSource(imported, new YouTubeImport.Download
            {
                sourceUrl = "https://www.youtube.com/shorts/" + Video + "?si=actual-input",
                metadata = "{\"id\":\"" + Other + "\"}"
            });
            var submitted = imported.youtubeUrl;
            Check(submitted == "https://www.youtube.com/shorts/" + Video + "?si=actual-input",
                "import records the actual submitted URL instead of guessing it from downloader metadata");

            var manifest = new LibraryManifest { songs = new List<SongEntry> { imported } };
            var restoredManifest = JsonUtility.FromJson<LibraryManifest>(JsonUtility.ToJson(manifest));
            Check(restoredManifest.songs.Single().youtubeUrl == submitted,
                "source URL survives the existing library save/load serialization");

            // Waits up to 180 real seconds for an app instance that is idle and has a selected
            // song with analysis and current charts; the ! test uses Unity's object check, so a
            // destroyed instance counts as absent.
            var deadline = Time.realtimeSinceStartup + 180f;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading ||
                HopSlashApp.Instance.LibraryPreloading || HopSlashApp.Instance.Selected?.analysis == null ||
                !HopSlashApp.Instance.Selected.HasCurrentCharts) && Time.realtimeSinceStartup < deadline)
                yield return null;
            app = HopSlashApp.Instance;
            if (!app || app.Selected?.analysis == null)
            {
                Check(false, "native map source prepared");
                Finish();
                yield break;
            }

            var source = app.Selected;
            // Calls GetChart for each of the eight difficulty slots the source has, discarding the
            // result, before any copy reads source.charts.
            for (var i = 0; i < 8; i++)
                if (source.HasDifficulty(i)) source.GetChart(i);
            // Set only in memory; an equivalent spelling of the same video as submitted.
            source.youtubeUrl = "https://youtu.be/" + Video + "?si=existing";
            // Prefers difficulty 2 when present, otherwise the first available one.
            var difficulty = source.HasDifficulty(2) ? 2 : source.FirstDifficulty;
            Check(RoomMap.From(source, difficulty, app.Settings).youtubeUrl == source.youtubeUrl,
                "draft room maps carry the persisted source URL");
            // Only the video ID links this copy to source: the title, artist and URL spelling
            // differ, and the first note is moved by 0.35.
            var equivalent = Copy(source, "Renamed YouTube fixture", "Other creator", submitted);
            equivalent.charts[difficulty][0].x += .35f;
            var prepare = LobbyMapTransfer.Prepare(equivalent, difficulty, PlayMods.Mirror);
            yield return Wait(prepare, "YouTube source package prepares with valid chart and audio identities");
            if (!prepare.IsCompletedSuccessfully) { Finish(); yield break; }
            var map = prepare.Result;
            Check(map.youtubeUrl == submitted && Clone(map).youtubeUrl == submitted,
                "advertised room map and serialized lobby snapshot retain the actual source URL");

            // The same video must resolve to the existing local song, not to the modified copy
            // that was packaged.
            Check(LobbyMapTransfer.FindLocalSource(map, app.Songs, false) == source && app.Multi.HasMap(map),
                "same YouTube video with different title, author and custom metadata uses an available existing map");

            // Captured so the checks below can detect a duplicate song or overwritten local notes.
            var songCount = app.Songs.Count;
            var localX = source.GetChart(difficulty)[0].x;
            var download = app.Multi.DownloadLobbyMap(map);
            yield return Wait(download, "same-video download request completes without connecting to a peer");
            // The package path points at a file that was never downloaded, so the install must
            // resolve to the existing song without reading it.
            var reuse = app.InstallLobbyMap(map, Path.Combine(GameStorage.Root, "package-not-downloaded.zip"), null);
            yield return Wait(reuse, "same-video install resolves before requesting absent package bytes");
            Check(reuse.IsCompletedSuccessfully && reuse.Result == source && app.Songs.Count == songCount &&
                source.GetChart(difficulty)[0].x == localX,
                "same-video reuse adds no duplicate song and leaves local custom notes unchanged");

            var unavailableDifficulty = Copy(source, source.title, source.artist, source.youtubeUrl);
            // % binds tighter than <<, so difficulty 2 gives 1 << 3 = 8: only slot 3 is available
            // and the requested slot 2 is absent; difficulty 7 wraps to 1 << 0.
            unavailableDifficulty.difficultyMask = 1 << (difficulty + 1) % 8;
            Check(LobbyMapTransfer.FindLocalSource(map, new[] { unavailableDifficulty }, false) == null,
                "same video cannot claim a requested difficulty that is unavailable locally");

            // Changes the URL and all three hashes to fixed filler, so neither the video nor any
            // content hash can match.
            var differentVideo = Clone(map);
            differentVideo.youtubeUrl = "https://youtu.be/" + Other;
            differentVideo.packageHash = new string('e', 64);
            differentVideo.audioHash = new string('c', 64);
            differentVideo.chartHash = new string('d', 64);
            Check(LobbyMapTransfer.FindLocalSource(differentVideo, new[] { source }, false) == null,
                "different YouTube videos with different content stay distinct");

            // A URL on a foreign host must make ValidateIdentity throw InvalidOperationException.
            var foreignSource = Clone(map);
            foreignSource.youtubeUrl = "https://evil.example/watch?v=" + Video;
            var foreignRejected = false;
            try { LobbyMapTransfer.ValidateIdentity(foreignSource); }
            catch (InvalidOperationException) { foreignRejected = true; }
            Check(foreignRejected, "peer URL fields receive the same bounded video-source validation as local imports");

            // The canonical spelling differs from the submitted shorts URL in the package, so
            // these validations must accept equivalent spellings.
            var canonicalMap = Clone(map);
            canonicalMap.youtubeUrl = canonical;
            yield return Wait(LobbyMapTransfer.ValidatePackage(canonicalMap, LobbyMapTransfer.PackagePath(map.packageHash)),
                "full package allows equivalent URL spellings while checking hashes and exact chart data");
            yield return Wait(LobbyMapTransfer.ValidateMetadata(canonicalMap, LobbyMapTransfer.MetadataPath(map.packageHash)),
                "metadata-only package validates the same canonical source identity");

            // Another video's URL against the same package files; both tasks are polled directly
            // rather than through Wait, because a fault is the expected result here and Wait would
            // record it as a failure.
            var wrong = Clone(map);
            wrong.youtubeUrl = "https://youtu.be/" + Other;
            var badFull = LobbyMapTransfer.ValidatePackage(wrong, LobbyMapTransfer.PackagePath(map.packageHash));
            while (!badFull.IsCompleted) yield return null;
            var badMetadata = LobbyMapTransfer.ValidateMetadata(wrong, LobbyMapTransfer.MetadataPath(map.packageHash));
            while (!badMetadata.IsCompleted) yield return null;
            Check(badFull.IsFaulted && badFull.Exception.GetBaseException() is InvalidDataException &&
                badMetadata.IsFaulted && badMetadata.Exception.GetBaseException() is InvalidDataException,
                "advertised video identity cannot disagree with full or metadata package manifest");

            // The extracted directory is deleted after conversion, so the run leaves no extracted
            // files behind.
            var extract = LobbyMapTransfer.Extract(map, LobbyMapTransfer.PackagePath(map.packageHash));
            yield return Wait(extract, "full package extracts the persisted source URL");
            if (extract.IsCompletedSuccessfully)
            {
                var song = LobbyMapTransfer.ToSong(map.packageHash, extract.Result);
                Check(song.youtubeUrl == submitted, "full-package installed song retains the author's submitted source URL");
                Directory.Delete(extract.Result.directory, true);
            }

            // A different video with the same audio, and its first note moved by 0.6.
            var variant = Copy(source, "Different video custom chart", "Different video artist",
                "https://youtube.com/embed/" + Other);
            variant.charts[difficulty][0].x += .6f;
            var variantPrepare = LobbyMapTransfer.Prepare(variant, difficulty, PlayMods.NoFail);
            yield return Wait(variantPrepare, "different-video custom variant prepares");
            if (!variantPrepare.IsCompletedSuccessfully) { Finish(); yield break; }
            var variantMap = variantPrepare.Result;
            // Must find no local chart, while ResolveAudio below must still find source through
            // the shared audio hash.
            var resolved = LobbyMapTransfer.ResolveLocal(variantMap, app.Songs);
            yield return Wait(resolved, "different-video custom chart lookup completes");
            Check(resolved.IsCompletedSuccessfully && resolved.Result == null,
                "different custom charts are not collapsed by unrelated video URLs");
            var audio = LobbyMapTransfer.ResolveAudio(variantMap, app.Songs);
            yield return Wait(audio, "same audio still resolves for a different-video metadata-only chart");
            Check(audio.IsCompletedSuccessfully && audio.Result == source,
                "audio hash deduplication remains independent of video-source metadata");
            // Installs from the metadata-only package and reuses source's audio path instead of
            // downloading audio.
            var install = app.InstallLobbyMap(variantMap, LobbyMapTransfer.MetadataPath(variantMap.packageHash), source.path);
            yield return Wait(install, "metadata-only custom chart installs with its own video-source identity");
            if (install.IsCompletedSuccessfully)
            {
                var installed = install.Result;
                Check(installed != source && installed.path == source.path && installed.youtubeUrl == variant.youtubeUrl &&
                    source.youtubeUrl != installed.youtubeUrl &&
                    installed.GetChart(difficulty)[0].x == variant.GetChart(difficulty)[0].x,
                    "shared audio preserves separate chart notes and submitted video URLs");
                // A JSON round trip stands in for a restart, and TryRestore must rebuild the same
                // notes and URL.
                var serialized = JsonUtility.FromJson<SongEntry>(JsonUtility.ToJson(installed));
                Check(LobbyMapTransfer.TryRestore(serialized) && serialized.youtubeUrl == variant.youtubeUrl &&
                    serialized.GetChart(difficulty)[0].x == installed.GetChart(difficulty)[0].x,
                    "installed metadata-only charts and source URL restore after restarting the library");

                // The saved text and in-memory list are kept so the finally block can restore
                // both.
                var librarySavePath = Path.Combine(GameStorage.Root, "library.json");
                var librarySave = File.ReadAllText(librarySavePath);
                var restoredSongsBeforeLibraryLoad = app.Songs.ToArray();
                try
                {
                    // A plain duplicate of source with a new id and no generationProfile, appended
                    // to the saved manifest; library load must drop it.
                    var ordinaryImported = JsonUtility.FromJson<SongEntry>(JsonUtility.ToJson(source));
                    ordinaryImported.id = "ordinary-file-duplicate";
                    ordinaryImported.generationProfile = null;
                    var librarySnapshot = JsonUtility.FromJson<LibraryManifest>(librarySave);
                    librarySnapshot.songs.Add(ordinaryImported);
                    File.WriteAllText(librarySavePath, JsonUtility.ToJson(librarySnapshot));

                    // LoadLibrary is private and called by reflection; an exception it throws
                    // arrives wrapped, and GetBaseException in the catch unwraps it.
                    app.Songs.Clear();
                    typeof(HopSlashApp)
                        .GetMethod("LoadLibrary", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(app, null);
                    var reloaded = app.Songs.SingleOrDefault(entry => entry.id == installed.id);
                    Check(reloaded != null && reloaded.path == source.path &&
                        reloaded.youtubeUrl == variant.youtubeUrl &&
                        app.Songs.Any(entry => entry.id == source.id),
                        "actual library startup retains a separate lobby chart that shares the existing source audio path");
                    Check(reloaded != null && LobbyMapTransfer.TryRestore(reloaded) &&
                        reloaded.GetChart(difficulty)[0].x == variant.GetChart(difficulty)[0].x,
                        "actual reloaded shared-audio registration restores its exact custom notes");
                    // An unchanged count shows the ordinary duplicate added nothing while the
                    // lobby chart was kept.
                    Check(app.Songs.All(entry => entry.id != ordinaryImported.id) &&
                        app.Songs.Count == restoredSongsBeforeLibraryLoad.Length,
                        "ordinary duplicate file imports remain suppressed during actual library startup");
                }
                catch (Exception exception)
                {
                    Check(false, "actual shared-audio library reload / " + exception.GetBaseException().Message);
                }
                finally
                {
                    // Runs whether the checks passed or threw, so later steps see the original
                    // library file and song list.
                    File.WriteAllText(librarySavePath, librarySave);
                    app.Songs.Clear();
                    app.Songs.AddRange(restoredSongsBeforeLibraryLoad);
                }
            }

            // A null source URL stands for older maps, which must still prepare and validate.
            var legacySource = Copy(source, "Legacy source-free fixture", "Legacy creator", null);
            var legacyPrepare = LobbyMapTransfer.Prepare(legacySource, difficulty, PlayMods.NoFail);
            yield return Wait(legacyPrepare, "legacy local maps without a source URL remain exportable");
            if (legacyPrepare.IsCompletedSuccessfully)
                yield return Wait(LobbyMapTransfer.ValidatePackage(legacyPrepare.Result,
                    LobbyMapTransfer.PackagePath(legacyPrepare.Result.packageHash)),
                    "legacy source-free packages keep the existing schema and hash checks");

            // Adds a final FAIL line if any earlier check failed, and a PASS line otherwise.
            Check(!failed, "isolated YouTube source identity regression complete");
            Finish();
        }

        void Finish()
        {
            Application.logMessageReceived -= Log;
            // Application.Quit has no effect in the editor, so only player builds exit, with code
            // 1 after any failure.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            // Removes this component only; its GameObject stays in the scene.
            Destroy(this);
        }
    }
}
