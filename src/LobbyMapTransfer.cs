/*
 * Packages a local song's audio, charts and optional cover into content-addressed zip files for
 * lobby sharing, and validates, extracts and matches such packages on the receiving side. Prepare
 * writes a full package and a smaller metadata zip, both named by SHA-256, and returns a RoomMap
 * carrying their hashes and sizes. Receivers check a download with ValidatePackage or
 * ValidateMetadata, unpack it with Extract or ExtractMetadata, and build a song with ToSong or
 * Apply. Two static caches, identities and preparedLocal, hold per-song hashes so FindLocalSource,
 * ResolveLocal and ResolveAudio can match a room map to a local song without rehashing. Audio
 * length is checked by running external ffprobe and ffmpeg processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Process = System.Diagnostics.Process;

namespace HopSlash {
public static partial class LobbyMapTransfer {
    /// <summary>
    /// Sample rate that DecodeAudioDuration asks ffmpeg to output; it is also the lowest source
    /// sample rate that ValidateAudioDuration accepts.
    /// </summary>
    private const int DurationRate = 8000;
    /// <summary>
    /// Each decoded sample is one 32-bit float, so mono 8000 Hz output is 32,000 bytes per second
    /// of audio.
    /// </summary>
    private const int DurationSampleBytes = sizeof(float);
    /// <summary>
    /// Upper bound of 1 GiB on the estimated decoded size, seconds times rate times channels times
    /// 4. For example, 1200 s at 48000 Hz stereo is 460,800,000 bytes and passes, while 1200 s at
    /// 192000 Hz with 8 channels is 7,372,800,000 bytes and fails.
    /// </summary>
    private const long MaxDecodedAudioBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Equals MaxManifestBytes plus MaxCoverBytes plus 64 KiB, which is 25,231,360 bytes, enough
    /// for a metadata zip holding both entries with some room for zip overhead.
    /// </summary>
    private const long MaxMetadataBytes = 16L * 1024 * 1024 + 8L * 1024 * 1024 + 64 * 1024;
    public const long MaxPackageBytes = 128L * 1024 * 1024;
    private const long MaxExpandedBytes = 160L * 1024 * 1024;
    private const int MaxManifestBytes = 16 * 1024 * 1024;
    private const int MaxCoverBytes = 8 * 1024 * 1024;
    private const string InstalledPrefix = "lobby-package-v1:";
    /// <summary>
    /// Result of ValidateAudioDuration; decoded is true only when the duration came from a full
    /// ffmpeg decode rather than the ffprobe estimate.
    /// </summary>
    public sealed class AudioDurationValidation { public double duration, estimatedDuration; public bool decoded; }
    /// <summary>
    /// Cached hashes for one local song, plus the references, mask, bpm, file size and write time
    /// they were computed from, so a later call can tell whether they still apply. checkedFrame and
    /// unchanged memoize the costly check for one frame.
    /// </summary>
    private sealed class LocalIdentity { public string audio, chart, path; public long length, modified; public SongAnalysis analysis; public List<SlashNote>[] charts; public int mask; public float bpm; public string fingerprint; public bool unchanged; public int checkedFrame = -1; }
    /// <summary>
    /// The exact object that ChartIdentity serializes and hashes, so only these fields affect the
    /// chart hash.
    /// </summary>
    [Serializable] private sealed class ChartIdentityData { public int difficultyMask; public float bpmOverride; public SongAnalysis analysis; public ChartData[] charts; }
    [Serializable] public sealed class ChartData { public SlashNote[] notes; }
    public sealed class Extracted { public Manifest manifest; public string directory, audioPath, coverPath; }
    /// <summary>
    /// Per-song cache used by ExactIdentity, ResolveLocal and ResolveAudio; RememberIdentity caps
    /// it at 128 entries.
    /// </summary>
    private static readonly Dictionary<SongEntry, LocalIdentity> identities = new Dictionary<SongEntry, LocalIdentity>();
    /// <summary>
    /// Maps a package hash made by Prepare to the song it came from. The weak reference lets the
    /// song be collected, and a lookup then yields null.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<SongEntry>> preparedLocal = new Dictionary<string, WeakReference<SongEntry>>();
    /// <summary>
    /// Uses ffprobe's reported duration when it is plausible and within 2 s of the analysis;
    /// otherwise it decodes the whole stream and then demands agreement within 0.25 s. For example,
    /// probe 180.0 s against analysis 181.5 s returns at once, but against 183.0 s it falls through
    /// to the decode.
    /// </summary>
    public static async Task<AudioDurationValidation> ValidateAudioDuration(string path, string tools, SongAnalysis analysis, CancellationToken token) {
        if (analysis == null || !Finite(analysis.duration) || analysis.duration < 2f || analysis.duration > 1200.05) throw new InvalidDataException("マップの音楽解析情報が正しくありません");
        string result = await RunDurationTool(tools, "ffprobe.exe", new[] { "-v", "error", "-select_streams", "a:0",
            "-show_entries", "stream=sample_rate,channels:format=duration", "-of", "default=noprint_wrappers=1", path }, token, 15000).ConfigureAwait(false);
        int sampleRate = 0, channels = 0; double estimated = double.NaN;
        foreach (string part in result.Split('\n')) { var pair = part.Trim().Split('='); if (pair.Length != 2) continue;
            if (pair[0] == "sample_rate") int.TryParse(pair[1], out sampleRate);
            if (pair[0] == "channels") int.TryParse(pair[1], out channels);
            if (pair[0] == "duration") double.TryParse(pair[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out estimated); }
        // Rejects streams that ffprobe could not describe, since a missing key leaves sampleRate
        // or channels at 0.
        if (sampleRate < DurationRate || sampleRate > 192000 || channels < 1 || channels > 8) throw new InvalidDataException(
            "音声形式を確認できません。MP3・WAV・OGGの別のファイルを選んでください。");
        if (!double.IsNaN(estimated) && !double.IsInfinity(estimated) && estimated >= 2 && estimated <= 1200.05 &&
            estimated * sampleRate * channels * DurationSampleBytes <= MaxDecodedAudioBytes && Math.Abs(estimated - analysis.duration) <= 2)
            return new AudioDurationValidation { duration = estimated, estimatedDuration = estimated };
        // The decoded length must fit the same size bound, computed with the source rate and
        // channel count from ffprobe.
        double actual = await DecodeAudioDuration(path, tools, token).ConfigureAwait(false);
        if (actual < 2 || actual > 1200.05 || actual * sampleRate * channels * DurationSampleBytes > MaxDecodedAudioBytes)
            throw new InvalidDataException("2秒から20分の音声を選んでください。");
        if (Math.Abs(actual - analysis.duration) > .25)
            throw new InvalidDataException("音声の長さと譜面の情報が一致しません");
        return new AudioDurationValidation { duration = actual, estimatedDuration = estimated, decoded = true };
    }
    /// <summary>
    /// Resolves the tool inside the tools folder and quotes each argument. PATH is narrowed to the
    /// tools folder and the system folder so helper lookups stay there.
    /// </summary>
    private static ProcessStartInfo DurationProcess(string tools, string tool, string[] arguments) {
        string path = YouTubeImport.FindTool(tool, tools) ?? throw new InvalidOperationException(
            tool + " が見つかりません（Tools\\YouTube）。ゲーム一式を確認してください。");
        return new ProcessStartInfo(path, string.Join(" ", arguments.Select(YouTubeImport.Quote))) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = tools,
            EnvironmentVariables = { ["PATH"] = tools + Path.PathSeparator + Environment.GetFolderPath(
                Environment.SpecialFolder.System) } };
    }
    /// <summary>
    /// Kill can race with a natural exit; the InvalidOperationException that race raises is
    /// ignored.
    /// </summary>
    private static void StopDurationProcess(Process process) { try { if (!process.HasExited) process.Kill(); }
        catch (InvalidOperationException) { } }
    /// <summary>
    /// Keeps at most 65,536 characters but reads to the end of the stream, so the child process can
    /// still write and reach its exit.
    /// </summary>
    private static async Task<string> ReadDurationText(StreamReader input) {
        StringBuilder text = new StringBuilder(); char[] buffer = new char[2048]; int count;
        while ((count = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0) {
            int remaining = 65536 - text.Length; if (remaining > 0) text.Append(buffer, 0, Math.Min(count, remaining)); }
        return text.ToString();
    }
    /// <summary>
    /// The linked source adds a timeout on top of the caller's token, and its registration kills
    /// the process when either one fires. Both output streams are read while waiting for exit.
    /// Cancellation by the caller surfaces as OperationCanceledException, while cancellation by the
    /// timer alone becomes a TimeoutException.
    /// </summary>
    internal static async Task<string> RunDurationTool(string tools, string tool, string[] arguments, CancellationToken token, int milliseconds) {
        token.ThrowIfCancellationRequested(); using var work = CancellationTokenSource.CreateLinkedTokenSource(token);
        work.CancelAfter(milliseconds); using var process = new Process { StartInfo = DurationProcess(tools, tool, arguments) };
        process.Start(); var registration = work.Token.Register(() => StopDurationProcess(process));
        try {
            var stdout = ReadDurationText(process.StandardOutput); var stderr = ReadDurationText(process.StandardError);
            await Task.Run(process.WaitForExit).ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false); token.ThrowIfCancellationRequested();
            if (work.IsCancellationRequested) throw new TimeoutException("音声の確認に時間がかかりすぎました。別のファイルを選んでください。");
            if (process.ExitCode != 0) throw new InvalidDataException(
                "音声を読み込めませんでした。ファイルの破損を確認してください。"); return stdout.Result;
        } finally { registration.Dispose(); }
    }
    /// <summary>
    /// Decodes the first audio stream to mono 8000 Hz 32-bit floats and counts the bytes piped out,
    /// so the duration is bytes divided by 32,000. For example, 5,760,000 bytes gives 180.0 s. The
    /// -t 1201 limit and the byte cap stop runaway output.
    /// </summary>
    internal static async Task<double> DecodeAudioDuration(string path, string tools, CancellationToken token) {
        token.ThrowIfCancellationRequested(); using var work = CancellationTokenSource.CreateLinkedTokenSource(token);
        work.CancelAfter(90000);
        string[] arguments = { "-nostdin", "-v", "error", "-threads", "1", "-i", path, "-map", "0:a:0", "-vn",
            "-t", "1201", "-ac", "1",
            "-ar", "8000", "-c:a", "pcm_f32le", "-f", "f32le", "pipe:1" };
        using var process = new Process { StartInfo = DurationProcess(tools, "ffmpeg.exe", arguments) };
        process.Start(); var registration = work.Token.Register(() => StopDurationProcess(process));
        try {
            var stderr = ReadDurationText(process.StandardError); var wait = Task.Run(process.WaitForExit);
            byte[] buffer = new byte[64 * 1024]; long bytes = 0; Exception failure = null; double result = 0;
            try {
                try {
                    while (true) { int read = await process.StandardOutput.BaseStream.ReadAsync(buffer, 0, buffer.Length, work.Token).ConfigureAwait(false);
                        if (read <= 0) break; bytes += read;
                        // The cap is 1201 s of output, 38,432,000 bytes.
                        if (bytes > 1201L * DurationRate * DurationSampleBytes) throw new InvalidDataException("音声のデータ量が上限を超えています"); }
                    await Task.WhenAll(wait, stderr).ConfigureAwait(false); token.ThrowIfCancellationRequested();
                    if (work.IsCancellationRequested) throw new TimeoutException("音声の確認に時間がかかりすぎました。別のファイルを選んでください。");
                    // A byte count that is not a multiple of 4 means the last sample was cut off.
                    if (process.ExitCode != 0 || bytes % DurationSampleBytes != 0) throw new InvalidDataException(
                        "音声を最後まで展開できませんでした。ファイルの破損を確認してください。");
                    result = bytes / (double)(DurationRate * DurationSampleBytes);
                } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                    throw new TimeoutException("音声の確認に時間がかかりすぎました。別のファイルを選んでください。");
                }
            } catch (Exception error) { failure = error; }
            StopDurationProcess(process); await Task.WhenAll(wait, stderr).ConfigureAwait(false);
            // Rethrows the held exception and keeps its original stack trace.
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            return result;
        } finally { registration.Dispose(); }
    }
    /// <summary>
    /// The audio and chart hashes must be both absent or both valid. Metadata fields need both
    /// hashes plus a valid metadata hash and a size from 1 to MaxMetadataBytes. The duration must
    /// lie from 0 to 1200.05 s whether or not hashes are present.
    /// </summary>
    public static void ValidateIdentity(RoomMap map) {
        bool hasHashes = !string.IsNullOrEmpty(map.audioHash) || !string.IsNullOrEmpty(map.chartHash);
        bool metadataReplica = !string.IsNullOrEmpty(map.metadataHash) || map.metadataBytes != 0;
        if ((hasHashes && (!IsHash(map.audioHash) || !IsHash(map.chartHash))) || (metadataReplica &&
            (!hasHashes || !IsHash(map.metadataHash) || map.metadataBytes < 1 || map.metadataBytes > MaxMetadataBytes) ||
            float.IsNaN(map.duration) || float.IsInfinity(map.duration) || map.duration < 0 ||
            map.duration > 1200.05f || !YouTubeSource.ValidOptional(map.youtubeUrl)))
            throw new InvalidOperationException("マップの識別情報が正しくありません");
    }
    /// <summary>
    /// A manifest must be able to become a playable song: version 2, one of the three packed audio
    /// names, a mask of the 8 difficulties, the texts within CaptureManifest's limits, an analysis of
    /// 2 s to 20 minutes and 8 charts of finite notes. The audio hash is checked by the callers.
    /// </summary>
    public static void ValidateManifest(Manifest manifest) {
        if (manifest == null || manifest.version != 2 || !new[] { "audio.wav", "audio.mp3", "audio.ogg" }.Contains(manifest.audioName) ||
            manifest.difficultyMask < 1 || manifest.difficultyMask > 255 || !Finite(manifest.bpmOverride) || manifest.bpmOverride < 0 ||
            manifest.title?.Length > 128 || manifest.artist?.Length > 128 || manifest.mapper?.Length > 64 ||
            manifest.analysis == null || !Finite(manifest.analysis.duration) || manifest.analysis.duration < 2f || manifest.analysis.duration > 1200.05f ||
            manifest.charts?.Length != 8 || manifest.charts.Any(chart => chart?.notes == null ||
                chart.notes.Any(note => note == null || !Finite(note.time) || !Finite(note.x) || !Finite(note.y))) ||
            !YouTubeSource.ValidOptional(manifest.youtubeUrl))
            throw new InvalidDataException("マップの譜面データが正しくありません");
    }
    /// <summary>
    /// The metadata zip sits next to the package, named by the package hash.
    /// </summary>
    public static string MetadataPath(string packageHash) {
        if (!IsHash(packageHash)) throw new InvalidOperationException("マップの識別情報が正しくありません");
        return Path.Combine(Path.GetDirectoryName(PackagePath(packageHash)), packageHash + ".metadata.zip");
    }
    /// <summary>
    /// Serialized as map.json in both the package and the metadata zip; version defaults to 2,
    /// which ValidateManifest requires.
    /// </summary>
    [Serializable] public sealed class Manifest {
        public int difficultyMask;
        public string title, artist, mapper, audioName, audioHash, youtubeUrl; public float bpmOverride;
        public SongAnalysis analysis; public ChartData[] charts; public int version = 2;
    }
    /// <summary>
    /// Texts are stripped of control characters and trimmed. audioName comes from the source file's
    /// extension, and each of the 8 difficulties the song lacks gets an empty note array.
    /// </summary>
    private static Manifest CaptureManifest(SongEntry song) => new Manifest {
        title = CleanText(song.title, 128), artist = CleanText(song.artist, 128),
        mapper = CleanText(song.mapper, 64), youtubeUrl = song.youtubeUrl, audioName = "audio" + Path.GetExtension(song.path).ToLowerInvariant(),
        difficultyMask = song.difficultyMask, bpmOverride = song.bpmOverride, analysis = song.analysis,
        charts = Enumerable.Range(0, 8).Select(d => new ChartData { notes = song.HasDifficulty(d) ? song.GetChart(d).ToArray() : Array.Empty<SlashNote>() }).ToArray()
    };
    /// <summary>
    /// Hashes only the mask, bpm override, analysis and the charts of difficulties whose mask bit
    /// is set, so title, artist, mapper, audio name and YouTube link never change it. For example,
    /// mask 5 keeps charts 0 and 2 and blanks the other six. The result is lowercase hex of SHA-256
    /// over JsonUtility output.
    /// </summary>
    public static string ChartIdentity(Manifest manifest) {
        var charts = Enumerable.Range(0, 8).Select(d => new ChartData { notes = d < (manifest.charts?.Length ?? 0) &&
            (manifest.difficultyMask & (1 << d)) != 0 ? manifest.charts[d].notes : Array.Empty<SlashNote>() }).ToArray();
        var data = new ChartIdentityData { difficultyMask = manifest.difficultyMask, bpmOverride = manifest.bpmOverride, analysis = manifest.analysis, charts = charts };
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonUtility.ToJson(data)))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Cheap reference and value comparisons run first. The file check and fingerprint then run at
    /// most once per frame unless fresh is set, and later calls in that frame reuse the stored
    /// answer.
    /// </summary>
    private static bool IdentityCurrent(SongEntry song, LocalIdentity identity, bool fresh = false) {
        if (song == null || song.path != identity.path || song.analysis != identity.analysis || song.charts != identity.charts ||
            song.difficultyMask != identity.mask || song.bpmOverride != identity.bpm || !song.HasCurrentCharts) return false;
        int frame = Time.frameCount; if (!fresh && identity.checkedFrame == frame) return identity.unchanged;
        identity.checkedFrame = frame; return identity.unchanged = AudioCurrent(song, identity) && ChartFingerprint(song) == identity.fingerprint;
    }
    /// <summary>
    /// Compares size and last write time only, not the file contents, against the values recorded
    /// when the audio hash was taken.
    /// </summary>
    private static bool AudioCurrent(SongEntry song, LocalIdentity identity) { if (song == null || !File.Exists(song.path) || song.path != identity.path)
        return false; var info = new FileInfo(song.path); return info.Length == identity.length && info.LastWriteTimeUtc.Ticks == identity.modified; }
    /// <summary>
    /// Streams a binary form of the analysis and charts into SHA-256 through a 4 KiB buffer, which
    /// is flushed whenever it fills. Floats are hashed by bit pattern, so 0 and -0 give different
    /// results. Every list is prefixed by its count, and every item by a presence flag.
    /// </summary>
    private static string ChartFingerprint(SongEntry song) {
        var sha = SHA256.Create(); byte[] buffer = new byte[4096]; int count = 0;
        // Writes the int as four bytes, lowest byte first.
        void Int(int value) { for (int bit = 0; bit < 32; bit += 8) { buffer[count++] = (byte)(value >> bit);
            if (count == buffer.Length) { sha.TransformBlock(buffer, 0, count, buffer, 0); count = 0; } } }
        void Float(float value) => Int(BitConverter.SingleToInt32Bits(value));
        // A null array and an empty one both write count 0 and so hash the same.
        void Floats(float[] values) { Int(values?.Length ?? 0); if (values != null) foreach (float value in values) Float(value); }
        try {
            Int(song.difficultyMask); Float(song.bpmOverride); var a = song.analysis;
            // A missing analysis writes -1 and ends the hash there, skipping the charts.
            if (a == null) { Int(-1); sha.TransformFinalBlock(buffer, 0, count); return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant(); }
            Int(a.version); Float(a.duration); Float(a.bpm); Float(a.phase); Float(a.confidence); Float(a.frameStep);
            Float(a.audibleEnd); Int(a.endingRevision); Float(a.windowOffset); Floats(a.energy); Floats(a.onset);
            Floats(a.lowOnset); Floats(a.midOnset); Floats(a.highOnset); Floats(a.intensity); Int(a.events?.Length ?? 0);
            if (a.events != null) foreach (var ev in a.events) { Int(ev != null ? 1 : 0);
                if (ev != null) { Float(ev.time); Float(ev.strength); Float(ev.intensity); Float(ev.low); Float(ev.high); Int(ev.accent ? 1 : 0); } }
            // Difficulties missing from the song write count 0 whatever song.charts holds in that
            // slot.
            for (int d = 0; d < 8; d++) { var notes = song.HasDifficulty(d) ? song.charts[d] : null; Int(notes?.Count ?? 0);
                if (notes != null) foreach (var note in notes) { Int(note != null ? 1 : 0);
                    if (note != null) { Float(note.time); Float(note.x); Float(note.y); Float(note.strength);
                        Int(note.direction); Int(note.swingDirection); Int(note.pattern); } } }
            sha.TransformFinalBlock(buffer, 0, count); return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant(); } finally { sha?.Dispose(); }
    }
    /// <summary>
    /// Round-trips the captured manifest through JSON so the chart hash is computed the same way as
    /// for a received manifest. If it disagrees with chart, the cached entry is dropped rather than
    /// stored.
    /// </summary>
    private static void RememberIdentity(SongEntry song, string audio, string chart) {
        if (ChartIdentity(JsonUtility.FromJson<Manifest>(JsonUtility.ToJson(CaptureManifest(song)))) != chart) { identities.Remove(song); return; }
        // Past 128 entries it evicts whichever key the dictionary enumerates first.
        if (identities.Count >= 128 && !identities.ContainsKey(song)) identities.Remove(identities.Keys.First());
        var info = new FileInfo(song.path); identities[song] = new LocalIdentity { audio = audio, chart = chart, path = song.path,
            length = info.Length, modified = info.LastWriteTimeUtc.Ticks, analysis = song.analysis, charts = song.charts, mask = song.difficultyMask,
            bpm = song.bpmOverride, fingerprint = ChartFingerprint(song) };
    }
    /// <summary>
    /// True only when the map carries both hashes and the song's cached entry matches them and
    /// still describes the song.
    /// </summary>
    private static bool ExactIdentity(RoomMap map, SongEntry song, bool fresh = false) =>
        IsHash(map?.audioHash) && IsHash(map.chartHash) && identities.TryGetValue(song, out var id) && id.audio == map.audioHash && id.chart == map.chartHash && IdentityCurrent(song, id, fresh);
    /// <summary>
    /// Tries the cheap source lookup first, then hashes candidate songs one by one until one
    /// matches both map hashes. Songs with a known contentHash that differs, or with no analysis,
    /// are skipped without hashing. A current cache entry decides a song without any hashing.
    /// ValidateManifest can throw for a song whose captured data is invalid, and that ends the
    /// search.
    /// </summary>
    public static async Task<SongEntry> ResolveLocal(RoomMap map, IEnumerable<SongEntry> songs) {
        var prepared = FindLocalSource(map, songs, true); if (prepared != null) return prepared; if (!IsHash(map?.audioHash) || !IsHash(map.chartHash)) return null;
        foreach (var song in songs.Where(s => s != null && File.Exists(s.path)).ToArray()) {
            if (song.analysis == null || (!string.IsNullOrEmpty(song.contentHash) && song.contentHash != map.audioHash)) continue;
            if (identities.TryGetValue(song, out var id) && IdentityCurrent(song, id, true)) { if (id.audio == map.audioHash && id.chart == map.chartHash) return song; continue; }
            // The manifest is captured as JSON before the await so the background hash sees a
            // fixed snapshot of the song.
            var manifest = CaptureManifest(song); ValidateManifest(manifest); string capturedJson = JsonUtility.ToJson(manifest);
            string path = song.path; var file = new FileInfo(path); long size = file.Length, modified = file.LastWriteTimeUtc.Ticks;
            var hashes = await Task.Run(() => (HashFile(path), ChartIdentity(JsonUtility.FromJson<Manifest>(capturedJson))));
            var final = new FileInfo(path);
            // After the await, the song is rejected if its path, file size, write time or charts
            // changed while hashing, because the hashes would then be stale.
            if (song.path != path || final.Length != size || final.LastWriteTimeUtc.Ticks != modified || ChartIdentity(CaptureManifest(song)) != hashes.Item2) continue;
            // Every freshly hashed song is cached even when it does not match, so later lookups
            // skip it cheaply.
            RememberIdentity(song, hashes.Item1, hashes.Item2);
            if (hashes.Item1 == map.audioHash && hashes.Item2 == map.chartHash) return song;
        }
        return null;
    }
    /// <summary>
    /// Matches on audio alone: a current cache entry with the same audio hash, otherwise a full
    /// file hash. The path is checked again after the await in case the song was repointed.
    /// </summary>
    public static async Task<SongEntry> ResolveAudio(RoomMap map, IEnumerable<SongEntry> songs) {
        if (!IsHash(map?.audioHash)) return null;
        foreach (var song in songs.Where(s => s != null && File.Exists(s.path)).ToArray()) {
            if (!string.IsNullOrEmpty(song.contentHash) && song.contentHash != map.audioHash) continue;
            if (identities.TryGetValue(song, out var id) && AudioCurrent(song, id) && id.audio == map.audioHash) return song;
            string path = song.path; if (await FileHash(path) == map.audioHash && song.path == path && File.Exists(path)) return song;
        }
        return null;
    }
    private static void ValidateManifestIdentity(RoomMap map, Manifest manifest) {
        ValidateIdentity(map);
        // YouTube links are compared after normalizing, so two spellings of the same link count as
        // equal.
        if (YouTubeSource.Normalize(map.youtubeUrl) != YouTubeSource.Normalize(manifest.youtubeUrl))
            throw new InvalidDataException("マップのYouTube動画情報が一致しません");
        // Hash checks apply only when the map carries hashes, which ValidateIdentity has already
        // required to come as a pair.
        if (IsHash(map.audioHash) && (manifest.audioHash != map.audioHash || ChartIdentity(manifest) != map.chartHash))
            throw new InvalidDataException("マップの音声・譜面識別子が一致しません");
    }
    /// <summary>
    /// A metadata zip holds map.json and may hold cover.png, each named exactly once. map.json may
    /// be up to MaxManifestBytes and cover.png up to MaxCoverBytes.
    /// </summary>
    private static Manifest ReadMetadata(ZipArchive zip, RoomMap map) {
        if (zip.Entries.Count < 1 || zip.Entries.Count > 2) throw new InvalidDataException("マップ情報のファイル構成が正しくありません");
        var names = new HashSet<string>();
        foreach (var entry in zip.Entries) if (!names.Add(entry.FullName) || (entry.FullName != "map.json" && entry.FullName != "cover.png") ||
            entry.Length < 1 || entry.Length > (entry.FullName == "map.json" ? MaxManifestBytes : MaxCoverBytes)) throw new InvalidDataException("許可されていないマップ情報です");
        var json = zip.GetEntry("map.json") ?? throw new InvalidDataException("マップの譜面情報がありません");
        // Copies up to the declared length, and a shorter read fails the exact-length test. The
        // strict UTF-8 decoder throws on invalid bytes.
        string text; using (var stream = json.Open()) using (var output = new MemoryStream()) { CopyBounded(stream, output, json.Length); if (output.Length != json.Length) throw new InvalidDataException("譜面情報が途中で切れています"); text = new UTF8Encoding(false, true).GetString(output.ToArray()); }
        var manifest = JsonUtility.FromJson<Manifest>(text); ValidateManifest(manifest); ValidateManifestIdentity(map, manifest);
        // The title must match exactly, while a null artist and an empty artist count as the same.
        if (manifest.title != map.title || (manifest.artist ?? "") != (map.artist ?? "") || manifest.difficultyMask != map.difficultyMask) throw new InvalidDataException("マップの基本情報が一致しません");
        return manifest;
    }
    /// <summary>
    /// The local file must have the exact size and SHA-256 that the room map announces.
    /// </summary>
    private static void CheckMetadata(RoomMap map, string path) {
        ValidateIdentity(map); if (!IsHash(map.metadataHash) || !File.Exists(path) || new FileInfo(path).Length != map.metadataBytes ||
            HashFile(path) != map.metadataHash) throw new InvalidDataException("マップ情報のダウンロードデータが一致しません");
    }
    /// <summary>
    /// After the file and manifest checks, the cover header is validated and the rest of the entry
    /// is read through HashStream, which throws unless it holds exactly the declared number of
    /// bytes.
    /// </summary>
    public static Task ValidateMetadata(RoomMap map, string path) => Task.Run(() => { CheckMetadata(map, path);
        using var file = File.OpenRead(path); using var zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: false);
        ReadMetadata(zip, map); var cover = zip.GetEntry("cover.png"); if (cover != null) {
            using var stream = cover.Open(); byte[] header = new byte[24]; int read = 0, count;
            while (read < header.Length && (count = stream.Read(header, read, header.Length - read)) > 0) read += count;
            ValidatePngHeader(header, read); HashStream(stream, cover.Length - 24L); }
    });
    /// <summary>
    /// Used when the audio already exists locally: that file must hash to the map's audio hash and
    /// is referenced in place, not copied. Only the metadata entries go into a new uniquely named
    /// stage directory, which is deleted if any step throws.
    /// </summary>
    public static Task<Extracted> ExtractMetadata(RoomMap map, string path, string audio) => Task.Run(() => {
        CheckMetadata(map, path); if (!File.Exists(audio) || HashFile(audio) != map.audioHash) throw new InvalidDataException("既存の音声データが一致しません");
        string root = Path.Combine(GameStorage.Root, "Online", "InstalledMaps"); Directory.CreateDirectory(root); string directory = Path.Combine(root, map.packageHash + ".stage-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
        try { using var file = File.OpenRead(path); using var zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: false); var manifest = ReadMetadata(zip, map);
            // CreateNew fails if a file of that name already exists in the stage directory.
            foreach (var entry in zip.Entries) { using var input = entry.Open(); using var output = new FileStream(Path.Combine(directory,
                entry.FullName), FileMode.CreateNew, FileAccess.Write, FileShare.None); CopyBounded(input, output, entry.Length); if (output.Length != entry.Length) throw new InvalidDataException("マップ情報が途中で切れています"); }
            string cover = Path.Combine(directory, "cover.png"); if (File.Exists(cover)) ValidatePng(cover);
            return new Extracted { directory = directory, manifest = manifest, audioPath = audio, coverPath = File.Exists(cover) ? cover : null }; }
        catch { Directory.Delete(directory, true); throw; }
    });
    internal static void RememberInstalledIdentity(SongEntry song, Manifest manifest) =>
        RememberIdentity(song, manifest.audioHash, ChartIdentity(manifest));
    /// <summary>
    /// Accepts only 64 lowercase hex characters, so an uppercase SHA-256 string is rejected.
    /// </summary>
    public static bool IsHash(string value) => value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    public static string PackagePath(string hash) { if (!IsHash(hash)) throw new InvalidOperationException("マップの識別情報が正しくありません");
        return Path.Combine(GameStorage.Root, "Online", "MapPackages", hash + ".zip"); }
    public static bool IsInstalled(RoomMap map, IEnumerable<SongEntry> songs) => FindLocalSource(map, songs) != null;
    /// <summary>
    /// Checks in order: any song with the same YouTube video id and the requested difficulty; a
    /// song with the same non-empty title and artist; the song Prepare made this package from, if
    /// it is still alive and matches the chart hash when the map has one. Failing those, it returns
    /// the first song installed from this package or with an exact cached identity. The first two
    /// rules need only the difficulty, not any hash.
    /// </summary>
    public static SongEntry FindLocalSource(RoomMap map, IEnumerable<SongEntry> songs, bool fresh = false) {
        if (map == null || !IsHash(map.packageHash) || songs == null) return null;
        string videoId = YouTubeSource.VideoId(map.youtubeUrl);
        if (videoId != null) foreach (var s in songs) if (s != null && s.HasDifficulty(map.difficulty) && videoId == YouTubeSource.VideoId(
            s.youtubeUrl) && File.Exists(s.path)) return s;
        // A collected or missing entry leaves prepared null, so the third rule never matches.
        preparedLocal.TryGetValue(map.packageHash, out var reference); SongEntry prepared = null; reference?.TryGetTarget(out prepared);
        SongEntry matchedInstall = null;
        foreach (var s in songs) if (s != null && File.Exists(s.path)) { if (!string.IsNullOrEmpty(map.title) && !string.IsNullOrEmpty(map.artist) && map.title == s.title &&
            map.artist == s.artist && s.HasDifficulty(map.difficulty)) return s; if (ReferenceEquals(s, prepared) && s.HasDifficulty(map.difficulty) &&
            (!IsHash(map.chartHash) || ExactIdentity(map, s, fresh))) return s; if (s.HasDifficulty(map.difficulty) && (s.generationProfile == InstalledPrefix + map.packageHash
            || ExactIdentity(map, s, fresh)) && matchedInstall == null) matchedInstall = s; }
        return matchedInstall;
    }
    /// <summary>
    /// Returns the text after the prefix without checking it; callers such as TryRestore run IsHash
    /// themselves.
    /// </summary>
    public static string InstalledHash(SongEntry song) => song?.generationProfile?.StartsWith(InstalledPrefix,
        StringComparison.Ordinal) == true ? song.generationProfile[InstalledPrefix.Length..] : null;
    public static Task<string> FileHash(string path) => Task.Run(() => HashFile(path));
    private static string HashFile(string path) { using var sha = SHA256.Create(); using var file = File.OpenRead(path); return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Control characters are removed before the cut and the cut comes before trimming, so the
    /// result can be shorter than the maximum. For example, "  ab\n" becomes "ab".
    /// </summary>
    private static string CleanText(string value, int maximum) => new string((value ?? "").Where(c => !char.IsControl(c)).Take(maximum).ToArray()).Trim();

    /// <summary>
    /// Builds the share data for one song and difficulty. Checks and cover rendering run on the
    /// calling thread. Hashing and zip writing run in the background, writing to a temporary file
    /// and then moving it to a name taken from its own hash, so an identical package already on
    /// disk is reused.
    /// </summary>
    public static async Task<RoomMap> Prepare(SongEntry song, int difficulty, PlayMods mods) {
        if (song == null || song.analysis == null || !song.HasDifficulty(difficulty) || !File.Exists(song.path))
            throw new InvalidOperationException("マップの読み込みが終わってから追加してください");
        string extension = Path.GetExtension(song.path).ToLowerInvariant();
        if (extension != ".mp3" && extension != ".wav" && extension != ".ogg") throw new InvalidOperationException("MP3・WAV・OGGのマップを選んでください");
        if (new FileInfo(song.path).Length > MaxPackageBytes) throw new InvalidOperationException("ロビーで共有できるマップは128 MB以下です");
        // The cover is rendered before Task.Run, so the Unity texture and render calls stay on the
        // calling thread.
        var manifest = CaptureManifest(song); ValidateManifest(manifest); byte[] cover = PrepareCover(song.imagePath);
        string audioPath = song.path;
        string root = Path.Combine(GameStorage.Root, "Online", "MapPackages"); Directory.CreateDirectory(root);
        // Size and write time are recorded now so that, after the background work, a file changed
        // in between is not cached under the new hashes.
        var originalFile = new FileInfo(audioPath); long beforeBytes = originalFile.Length; long beforeModified = originalFile.LastWriteTimeUtc.Ticks;
        string capturedJson = JsonUtility.ToJson(manifest);
        var created = await Task.Run(() => { var currentManifest = JsonUtility.FromJson<Manifest>(capturedJson);
            // The audio hash is taken inside the background task and added to the copy
            // deserialized from the snapshot.
            currentManifest.audioHash = HashFile(audioPath); byte[] json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(currentManifest)); if (json.Length > MaxManifestBytes) throw new InvalidOperationException("マップの譜面データが大きすぎます");
            string temp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try { using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: false)) {
                AddBytes(zip, "map.json", json, System.IO.Compression.CompressionLevel.Fastest);
                // WAV audio is deflated while MP3 and OGG are stored without compression. The copy
                // is bounded by MaxPackageBytes.
                using (var input = File.OpenRead(audioPath)) AddStream(zip, currentManifest.audioName, input, MaxPackageBytes, extension == ".wav" ? System.IO.Compression.CompressionLevel.Fastest : System.IO.Compression.CompressionLevel.NoCompression);
                if (cover != null) AddBytes(zip, "cover.png", cover, System.IO.Compression.CompressionLevel.NoCompression);
            } long length = new FileInfo(temp).Length;
                if (length < 1 || length > MaxPackageBytes) throw new InvalidOperationException("ロビーで共有できるマップは128 MB以下です");
                // The package hash covers the finished zip bytes, so it can only be computed after
                // the zip is closed.
                string hash = HashFile(temp); string finalPath = PackagePath(hash);
                if (File.Exists(finalPath)) File.Delete(temp); else File.Move(temp, finalPath);
                string chartIdentity = ChartIdentity(currentManifest);
                string metadataTemporary = temp + ".metadata";
                // The metadata zip repeats the same map.json bytes and cover as the package,
                // without the audio.
                using (var file = new FileStream(metadataTemporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: false)) {
                    AddBytes(zip, "map.json", json, System.IO.Compression.CompressionLevel.Fastest);
                    if (cover != null) AddBytes(zip, "cover.png", cover, System.IO.Compression.CompressionLevel.NoCompression);
                }
                string metadataFinal = MetadataPath(hash);
                if (File.Exists(metadataFinal)) File.Delete(metadataTemporary); else File.Move(metadataTemporary, metadataFinal);
                // The tuple holds the package hash, package length, audio hash, chart hash,
                // metadata hash and metadata length. The finally block removes any leftover
                // temporary files and ignores IOException.
                return (hash, length, currentManifest.audioHash, chartIdentity, HashFile(metadataFinal), new FileInfo(metadataFinal).Length); } finally { try { File.Delete(temp); File.Delete(temp + ".metadata"); } catch (IOException) { } } });
        // Past 128 entries, whichever key enumerates first is dropped.
        if (preparedLocal.Count >= 128) preparedLocal.Remove(preparedLocal.Keys.First());
        preparedLocal[created.hash] = new WeakReference<SongEntry>(song);
        var finalFile = new FileInfo(audioPath);
        if (song.path == audioPath && finalFile.Length == beforeBytes && finalFile.LastWriteTimeUtc.Ticks == beforeModified)
            RememberIdentity(song, created.Item3, created.Item4);
        return new RoomMap { songId = song.id, title = manifest.title, artist = manifest.artist, artworkPath = song.imagePath, difficulty = difficulty,
            mods = mods, id = Guid.NewGuid().ToString("N"), packageHash = created.hash, packageBytes = created.length,
            difficultyMask = manifest.difficultyMask, duration = manifest.analysis.duration, audioHash = created.Item3, chartHash = created.Item4,
            metadataHash = created.Item5, metadataBytes = created.Item6, youtubeUrl = manifest.youtubeUrl };
    }
    /// <summary>
    /// Scales the cover to fit within 1024 by 1024 while keeping its aspect ratio and encodes it as
    /// PNG. For example, 2000x1000 becomes 1024x512, and 500x3000 becomes 171x1024.
    /// </summary>
    private static byte[] PrepareCover(string path) {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        Texture2D texture = CoverArt.Get(path); if (!texture) return null;
        int width = Mathf.Min(1024, texture.width); int height = Mathf.Max(1, Mathf.RoundToInt(texture.height * (width / (float)texture.width)));
        if (height > 1024) { width = Mathf.Max(1, Mathf.RoundToInt(width * 1024f / height)); height = 1024; }
        RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture previous = RenderTexture.active; bool writeSrgb = GL.sRGBWrite; Texture2D output = null;
        // sRGB writing is turned on in linear color space so the blit stores sRGB-encoded pixels
        // in the ARGB32 target.
        try { GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear; Graphics.Blit(texture, temporary); RenderTexture.active = temporary;
            output = new Texture2D(width, height, TextureFormat.RGB24, false); output.ReadPixels(new Rect(0, 0, width, height), 0, 0); output.Apply();
            return output.EncodeToPNG();
        } finally { if (output) UnityEngine.Object.Destroy(output); RenderTexture.active = previous; GL.sRGBWrite = writeSrgb; RenderTexture.ReleaseTemporary(temporary); }
    }
    private static void AddBytes(ZipArchive zip, string name, byte[] bytes, System.IO.Compression.CompressionLevel compression = System.IO.Compression.CompressionLevel.Fastest) {
        using var input = new MemoryStream(bytes, false); AddStream(zip, name, input, bytes.Length, compression);
    }
    private static void AddStream(ZipArchive zip, string name, Stream source, long limit, System.IO.Compression.CompressionLevel compression) {
        // A fixed entry timestamp keeps the zip bytes from depending on the current time.
        var entry = zip.CreateEntry(name, compression); entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var target = entry.Open(); CopyBounded(source, target, limit);
    }
    /// <summary>
    /// Throws once more than limit bytes have been read; copying exactly limit bytes is allowed. A
    /// short source raises no error here, so callers compare lengths afterwards.
    /// </summary>
    private static void CopyBounded(Stream source, Stream destination, long limit) {
        byte[] buffer = new byte[64 * 1024]; long total = 0; int count;
        while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
            total += count; if (total > limit) throw new InvalidDataException("マップのデータ量が上限を超えています");
            destination.Write(buffer, 0, count);
        }
    }
    /// <summary>
    /// Checks the file's size and hash, reads and cross-checks the manifest, hashes the audio entry
    /// against the manifest's audio hash, and validates the cover's header and exact length.
    /// </summary>
    public static Task ValidatePackage(RoomMap map, string path) => Task.Run(() => { CheckFile(map, path);
        using var file = File.OpenRead(path); using var zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: false); var manifest = ReadManifest(zip, map);
        var audio = zip.GetEntry(manifest.audioName); using (var input = audio.Open()) if (HashStream(input, audio.Length) != manifest.audioHash) throw new InvalidDataException("マップの音声データが一致しません");
        var cover = zip.GetEntry("cover.png"); if (cover != null) {
            using var input = cover.Open();
            byte[] header = new byte[24]; int read = 0, count;
            while (read < header.Length && (count = input.Read(header, read, header.Length - read)) > 0) read += count;
            ValidatePngHeader(header, read); HashStream(input, cover.Length - 24L); }
    });
    /// <summary>
    /// Hashes exactly limit bytes; more or fewer throws.
    /// </summary>
    private static string HashStream(Stream stream, long limit) { using var sha = SHA256.Create(); byte[] buffer = new byte[64 * 1024]; long total = 0; int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { total += count; if (total > limit) throw new InvalidDataException("マップのデータ量が上限を超えています");
            sha.TransformBlock(buffer, 0, count, buffer, 0); } if (total != limit) throw new InvalidDataException("マップファイルが途中で切れています");
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0); return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// The declared package size must be from 1 byte to MaxPackageBytes and match both the file on
    /// disk and its SHA-256.
    /// </summary>
    private static void CheckFile(RoomMap map, string path) { if (map == null || !IsHash(map.packageHash) || map.packageBytes < 1 || map.packageBytes > MaxPackageBytes ||
        !File.Exists(path) || new FileInfo(path).Length != map.packageBytes || HashFile(path) != map.packageHash) throw new InvalidDataException("マップのダウンロードデータが一致しません"); }
    /// <summary>
    /// A package has 2 or 3 entries: map.json, exactly one of the three audio names, and optionally
    /// cover.png. Names must be unique ignoring case and appear in the exact spelling listed. Each
    /// entry is at most 128 MiB, and the declared sizes together at most 160 MiB.
    /// </summary>
    private static Manifest ReadManifest(ZipArchive zip, RoomMap expected) {
        if (zip.Entries.Count < 2 || zip.Entries.Count > 3) throw new InvalidDataException("マップのファイル構成が正しくありません");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var entry in zip.Entries) {
            if (!names.Add(entry.FullName) || !new[] { "map.json", "audio.wav", "audio.mp3", "audio.ogg", "cover.png" }.Contains(entry.FullName) || entry.Length < 1 || entry.Length > MaxPackageBytes)
                throw new InvalidDataException("許可されていないマップファイルです"); total += entry.Length; if (total > MaxExpandedBytes) throw new InvalidDataException("マップの展開サイズが上限を超えています");
        }
        var json = zip.GetEntry("map.json"); if (json == null || json.Length > MaxManifestBytes) throw new InvalidDataException("マップの譜面データが大きすぎます"); string text;
        using (var stream = json.Open()) using (var output = new MemoryStream()) { CopyBounded(stream, output, json.Length); if (output.Length != json.Length) throw new InvalidDataException("譜面データが途中で切れています"); text = new UTF8Encoding(false, true).GetString(output.ToArray()); }
        // Any JsonUtility parse failure is turned into InvalidDataException.
        Manifest manifest; try { manifest = JsonUtility.FromJson<Manifest>(text); } catch { throw new InvalidDataException("マップの譜面データを読み込めません"); }
        ValidateManifest(manifest);
        ValidateManifestIdentity(expected, manifest);
        // The single audio.* entry must be the one the manifest names, and the mask, title and
        // artist must agree with the room map.
        if (!IsHash(manifest.audioHash) || zip.GetEntry(manifest.audioName) == null ||
            zip.Entries.Count(e => e.FullName.StartsWith("audio.", StringComparison.Ordinal)) != 1 ||
            manifest.difficultyMask != expected.difficultyMask || manifest.title != expected.title || (manifest.artist ?? "") != (expected.artist ?? ""))
            throw new InvalidDataException("マップの音声・難易度情報が一致しません");
        var cover = zip.GetEntry("cover.png"); if (cover != null && cover.Length > MaxCoverBytes) throw new InvalidDataException("マップ画像が大きすぎます");
        return manifest;
    }
    /// <summary>
    /// Unpacks every entry of a checked package into a new stage directory, then hashes the
    /// extracted audio again. The directory is removed if any step throws.
    /// </summary>
    public static Task<Extracted> Extract(RoomMap map, string path) => Task.Run(() => {
        CheckFile(map, path); string root = Path.Combine(GameStorage.Root, "Online", "InstalledMaps");
        Directory.CreateDirectory(root); string directory = Path.Combine(root, map.packageHash + ".stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try {
            using (var file = File.OpenRead(path)) using (var zip = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: false)) {
                var manifest = ReadManifest(zip, map);
                foreach (var entry in zip.Entries) { using var input = entry.Open(); using var output = new FileStream(Path.Combine(directory,
                    entry.FullName), FileMode.CreateNew, FileAccess.Write, FileShare.None); CopyBounded(input, output, entry.Length);
                    if (output.Length != entry.Length) throw new InvalidDataException("マップファイルが途中で切れています"); }
                string audio = Path.Combine(directory, manifest.audioName);
                if (HashFile(audio) != manifest.audioHash) throw new InvalidDataException("マップの音声データが一致しません");
                string cover = Path.Combine(directory, "cover.png"); if (File.Exists(cover)) ValidatePng(cover);
                return new Extracted { directory = directory, manifest = manifest, audioPath = audio, coverPath = File.Exists(cover) ? cover : null };
            }
        } catch { Directory.Delete(directory, true); throw; }
    });
    /// <summary>
    /// Reads the first 24 bytes with a single Read, and a short read fails the count check.
    /// </summary>
    private static void ValidatePng(string path) { byte[] header = new byte[24]; using var file = File.OpenRead(path); ValidatePngHeader(header, file.Read(header, 0, 24)); }
    /// <summary>
    /// Requires the fixed eight-byte signature and an IHDR chunk type at bytes 12 to 15.
    /// </summary>
    private static void ValidatePngHeader(byte[] header, int count) { if (count != 24 || !header.Take(8).SequenceEqual(new byte[] { 137, 80, 78,
        71, 13, 10, 26, 10 }) || Encoding.ASCII.GetString(header, 12, 4) != "IHDR") throw new InvalidDataException("マップ画像の形式が正しくありません");
        // Width and height are read big-endian from bytes 16 to 23. A value with the top bit set
        // comes out negative and fails the range test below.
        int width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19], height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
        // The 1024-pixel limit matches the largest cover that PrepareCover produces.
        if (width < 1 || height < 1 || width > 1024 || height > 1024) throw new InvalidDataException("マップ画像のサイズが正しくありません"); }
    private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    /// <summary>
    /// Replaces the song's analysis, content hash and all 8 chart slots with the manifest's. The
    /// YouTube link is only overwritten when the manifest has one.
    /// </summary>
    public static void Apply(SongEntry song, Manifest manifest) {
        song.analysis = manifest.analysis; song.contentHash = manifest.audioHash;
        if (!string.IsNullOrEmpty(manifest.youtubeUrl)) song.youtubeUrl = manifest.youtubeUrl;
        song.charts = new List<SlashNote>[8];
        for (int d = 0; d < manifest.charts.Length; d++) song.charts[d] = manifest.charts[d].notes.ToList();
        song.chartBpm = manifest.bpmOverride; song.chartWideJumps = true;
    }
    /// <summary>
    /// The id uses the first 24 hex characters of the package hash. The generationProfile prefix is
    /// what InstalledHash and FindLocalSource later recognize as an installed package.
    /// </summary>
    public static SongEntry ToSong(string packageHash, Extracted data) {
        var manifest = data.manifest;
        var song = new SongEntry { id = "lobby-" + packageHash[..24], title = manifest.title, artist = manifest.artist, mapper = manifest.mapper, path = data.audioPath,
            imagePath = data.coverPath, youtubeUrl = manifest.youtubeUrl, difficultyMask = manifest.difficultyMask, mapRevision = 2, bpmOverride = manifest.bpmOverride,
            generationProfile = InstalledPrefix + packageHash };
        Apply(song, manifest); RememberInstalledIdentity(song, manifest); return song;
    }
    /// <summary>
    /// Rebuilds an installed song from the map.json under InstalledMaps named by its package hash.
    /// If the song's audio path is not the packaged audio file in that folder, the file at that
    /// path must hash to the manifest's audio hash. Any exception while reading or checking returns
    /// false.
    /// </summary>
    public static bool TryRestore(SongEntry song) {
        string hash = InstalledHash(song); if (!IsHash(hash)) return false;
        string root = Path.Combine(GameStorage.Root, "Online", "InstalledMaps", hash), json = Path.Combine(root, "map.json");
        if (!File.Exists(json) || new FileInfo(json).Length > MaxManifestBytes) return false;
        try { var manifest = JsonUtility.FromJson<Manifest>(File.ReadAllText(json));
            ValidateManifest(manifest); if (Path.GetFullPath(song.path) != Path.GetFullPath(Path.Combine(root, manifest.audioName))) {
                if (!File.Exists(song.path) || HashFile(song.path) != manifest.audioHash) return false; }
            Apply(song, manifest); RememberInstalledIdentity(song, manifest); return true;
        } catch { return false; }
    }
}}
