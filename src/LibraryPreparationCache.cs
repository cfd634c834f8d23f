/*
 * Keeps each song's analysis and eight charts as gzip-compressed JSON on disk, keyed by the audio
 * file's full path and BPM override. Save checks the song, copies its data into a Snapshot, and on
 * a worker thread writes a temp file that then replaces the entry, trimming the folder afterward.
 * Read, also on a worker, decompresses within a size limit and returns null unless the stored tag,
 * audio identity, BPM, hash, analysis and every note pass checks. Apply then copies an accepted
 * snapshot onto the song.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace HopSlash
{
    public static class LibraryPreparationCache
    {
        /// <summary>
        /// Stored in every snapshot and compared exactly on Read, so changing this string makes
        /// every existing entry a miss.
        /// </summary>
        const string Generator = "analysis5-standard-jumps-eight-levels-hell-midmix-4";
        /// <summary>
        /// A 32 MiB limit applied to the compressed file, the decompressed JSON, and the JSON
        /// produced before saving.
        /// </summary>
        const long MaximumBytes = 32L * 1024 * 1024;
        [Serializable] public sealed class Snapshot
        {
            public string generator, audioPath, hash;
            public long bytes, modified;
            public float bpm;
            public SongAnalysis analysis;
            public LobbyMapTransfer.ChartData[] charts;
        }
        public static string PathFor(SongEntry song)
        {
            using var hash = SHA256.Create();
            // Formatting the override with "R" and invariant culture keeps the key stable across
            // locales, and a different override gives the same audio its own entry; the hex digest
            // has 64 characters, so names are 72 characters long.
            var raw = Encoding.UTF8.GetBytes(Path.GetFullPath(song.path) + "|" + song.bpmOverride.ToString("R", CultureInfo.InvariantCulture));
            var key = BitConverter.ToString(hash.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
            return Path.Combine(GameStorage.Root, "Cache", "Library", key + ".json.gz");
        }
        static bool AnalysisValid(SongAnalysis analysis)
        {
            // The version must be exactly 5. Energy and onset need at least three values, and
            // duration must lie between 2 and 1200.05 seconds.
            return analysis != null && analysis.version == 5 && analysis.events?.Length > 0 && analysis.energy?.Length > 2 && analysis.onset?.Length > 2 &&
                   analysis.bpm > 0 && analysis.duration >= 2 && analysis.duration <= 1200.05f && analysis.endingRevision >= 1;
        }
        public static Task<Snapshot> Read(SongEntry song)
        {
            // Path and BPM are read here on the calling thread, so the worker never touches the
            // song object.
            string path = PathFor(song), audio = Path.GetFullPath(song.path);
            float bpm = song.bpmOverride;
            return Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(path) || new FileInfo(path).Length > MaximumBytes) return null;
                    using var file = File.OpenRead(path);
                    using var gzip = new GZipStream(file, CompressionMode.Decompress);
                    using var output = new MemoryStream();
                    var buffer = new byte[8192];
                    int bytes;
                    while ((bytes = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked before every write, so a small file that expands past the limit
                        // is dropped without buffering all of it.
                        if (output.Length + bytes > MaximumBytes) return null;
                        output.Write(buffer, 0, bytes);
                    }
                    var data = JsonUtility.FromJson<Snapshot>(Encoding.UTF8.GetString(output.ToArray()));
                    var audioInfo = new FileInfo(audio);
                    // Size and last-write ticks of the audio must match the saved values, so
                    // editing or replacing the audio makes the entry stale; exactly eight charts
                    // are required.
                    if (data == null || !audioInfo.Exists || data.generator != Generator || data.audioPath != audio || data.bytes != audioInfo.Length ||
                        data.modified != audioInfo.LastWriteTimeUtc.Ticks || data.bpm != bpm || !LobbyMapTransfer.IsHash(data.hash) ||
                        !AnalysisValid(data.analysis) || data.charts?.Length != 8) return null;
                    // Each chart may hold up to 30000 notes and all charts together 120000. Times
                    // must be finite and within 0 to duration plus one second, and direction must
                    // be between -1 and 7.
                    int total = 0;
                    foreach (var chart in data.charts)
                    {
                        if (chart?.notes == null || chart.notes.Length > 30000) return null;
                        total += chart.notes.Length;
                        foreach (var note in chart.notes)
                            if (note == null || float.IsNaN(note.time) || float.IsInfinity(note.time) || note.time < 0 || note.time > data.analysis.duration + 1 ||
                                float.IsNaN(note.x) || float.IsInfinity(note.x) || float.IsNaN(note.y) || float.IsInfinity(note.y) || note.direction < -1 || note.direction > 7)
                                return null;
                    }
                    return total <= 120000 ? data : null;
                }
                catch { return null; }
            });
        }
        public static void Apply(SongEntry song, Snapshot data)
        {
            song.analysis = data.analysis;
            song.contentHash = data.hash;
            // Each chart's note array is wrapped in a new list, so the song can edit its charts
            // without changing the snapshot.
            song.charts = data.charts.Select(c => new List<SlashNote>(c.notes)).ToArray();
            song.chartBpm = data.bpm;
            song.chartWideJumps = true;
        }
        public static Task Save(SongEntry song)
        {
            // Returns an already completed task, writing nothing, when the song has an installed
            // hash, outdated or null charts, invalid analysis or a malformed content hash.
            if (LobbyMapTransfer.InstalledHash(song) != null || !song.HasCurrentCharts || song.charts.Any(c => c == null) ||
                !AnalysisValid(song.analysis) || !LobbyMapTransfer.IsHash(song.contentHash)) return Task.CompletedTask;
            var audioInfo = new FileInfo(song.path);
            string path = PathFor(song);
            var data = new Snapshot
            {
                generator = Generator, audioPath = Path.GetFullPath(song.path), hash = song.contentHash, bytes = audioInfo.Length,
                modified = audioInfo.LastWriteTimeUtc.Ticks, bpm = song.bpmOverride, analysis = song.analysis,
                charts = song.charts.Select(c => new LobbyMapTransfer.ChartData { notes = c?.ToArray() ?? Array.Empty<SlashNote>() }).ToArray()
            };
            return Task.Run(() =>
            {
                // A unique temp name keeps concurrent saves of the same song from writing into one
                // partial file.
                string work = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    string write = JsonUtility.ToJson(data);
                    if (Encoding.UTF8.GetByteCount(write) > MaximumBytes) return;
                    var check = new FileInfo(data.audioPath);
                    if (!check.Exists || check.Length != data.bytes || check.LastWriteTimeUtc.Ticks != data.modified) return;  // File edited while the worker ran.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var output = File.Create(work))
                    using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
                    {
                        byte[] raw = Encoding.UTF8.GetBytes(write);
                        gzip.Write(raw, 0, raw.Length);
                    }
                    // The finished file is swapped in only after the gzip stream has closed, so
                    // Read never opens a half-written entry.
                    if (File.Exists(path)) File.Replace(work, path, null); else File.Move(work, path);
                    Trim(Path.GetDirectoryName(path));
                }
                finally { if (File.Exists(work)) File.Delete(work); }
            });
        }
        static void Trim(string root)
        {
            // A folder that is a reparse point is left untouched.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return;
            var files = new DirectoryInfo(root).GetFiles("*.json.gz")
                .Where(f => f.Name.Length == 72 && LobbyMapTransfer.IsHash(f.Name.Substring(0, 64)) && (f.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderBy(f => f.LastWriteTimeUtc).ToArray();
            long total = files.Sum(f => f.Length);
            foreach (var file in files)
            {
                // Oldest files go first. With 130 MiB in total and a 3 MiB oldest file, one delete
                // brings the total to 127 MiB and stops. A failed delete leaves the total
                // unchanged.
                if (total <= 128L * 1024 * 1024) break;
                try { long length = file.Length; file.Delete(); total -= length; }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
