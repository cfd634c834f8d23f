/*
 * Downloads the audio of a YouTube URL with the bundled yt-dlp, ffmpeg and node tools into a new
 * GUID-named folder under a root. It returns the MP3 path, an optional PNG thumbnail path and the
 * info JSON text. Fetch validates the URL, checks that every required tool starts and answers a
 * version query, then runs yt-dlp with a fixed argument list. It turns stdout lines into progress
 * messages and collects stderr for the error text. Cancellation kills the process tree, and any
 * failure deletes the folder through Clean, which removes only GUID-named folders inside the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace HopSlash
{
    public static class YouTubeImport
    {
        /// <summary>
        /// ValidateTools requires every one of these to exist directly under the tool root and to
        /// run.
        /// </summary>
        public static readonly string[] RequiredTools =
            { "yt-dlp.exe", "ffmpeg.exe", "ffprobe.exe", "node.exe" };

        [Serializable] public sealed class Metadata
        {
            public string id, title, uploader, artist;
            public float duration;
        }

        public sealed class Download
        {
            public string folder, audio, image, metadata, sourceUrl;
        }

        public static string Validate(string input)
        {
            return YouTubeSource.ValidateInput(input);
        }

        internal static void RememberSource(SongEntry entry, Download download)
        {
            entry.youtubeUrl = Validate(download.sourceUrl);
        }

        public static string FindTool(string name, string toolRoot)
        {
            // Resolved against toolRoot. A missing file gives null, which ValidateTools reports as
            // a failure.
            string candidate = Path.GetFullPath(Path.Combine(toolRoot, name));
            return File.Exists(candidate) ? candidate : null;
        }

        /// <summary>
        /// Collects the failures of all tools and throws one exception with the messages joined by
        /// newlines, so every problem shows at once. Cancellation is rethrown at once instead of
        /// being recorded.
        /// </summary>
        public static async Task ValidateTools(string toolRoot, CancellationToken token)
        {
            var failures = new List<string>();
            foreach (string tool in RequiredTools)
            {
                string path = FindTool(tool, toolRoot);
                if (path == null) { failures.Add(tool + " が見つかりません（Tools\\YouTube）"); continue; }
                try
                {
                    token.ThrowIfCancellationRequested();
                    using (var process = Process.Start(ToolProcess(
                        path, tool.StartsWith("ff", StringComparison.Ordinal) ? "-version" : "--version",
                        toolRoot)))
                    {
                        // Both redirected streams are read before waiting, so a tool that fills a
                        // pipe cannot block its own exit.
                        var stdout = process.StandardOutput.ReadToEndAsync();
                        var stderr = process.StandardError.ReadToEndAsync();
                        // Waits up to 10 seconds on a pool thread so the caller is not blocked. A
                        // tool that does not answer in time is killed.
                        bool completed = await Task.Run(() => process.WaitForExit(10000));
                        if (!completed) { process.Kill(); failures.Add(tool + " の応答がありません"); }
                        else if (process.ExitCode != 0)
                            failures.Add(tool + " を起動できません（終了コード " + process.ExitCode + "）");
                        // Lets the readers finish before the process is disposed, including after
                        // a kill.
                        await Task.WhenAll(stdout, stderr);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { failures.Add(tool + " を起動できません: " + e.Message); }
            }
            if (failures.Count > 0)
                throw new InvalidOperationException(string.Join("\n", failures));
        }

        static ProcessStartInfo ToolProcess(string executable, string arguments, string toolRoot)
        {
            var info = new ProcessStartInfo(executable, arguments)
            {
                WorkingDirectory = Path.GetFullPath(toolRoot),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // PATH holds only the tool folder and the system folder, so the child tools resolve
            // the bundled programs. Node and Python variables are removed so the user's settings
            // do not change how the tools behave.
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(toolRoot)
                + Path.PathSeparator + Environment.GetFolderPath(
                    Environment.SpecialFolder.System);
            info.EnvironmentVariables.Remove("NODE_OPTIONS");
            info.EnvironmentVariables.Remove("NODE_PATH");
            info.EnvironmentVariables.Remove("PYTHONPATH");
            info.EnvironmentVariables.Remove("PYTHONHOME");
            return info;
        }

        /// <summary>
        /// Quotes one argument for a Windows command line. Backslashes before a quote are doubled
        /// plus one to escape the quote, trailing backslashes are doubled because the closing quote
        /// follows, and other backslashes stay literal. Example: C:\dir\ becomes "C:\dir\\" and
        /// a\"b becomes "a\\\"b".
        /// </summary>
        public static string Quote(string argument)
        {
            var result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\') slashes++;
                else if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append(c); slashes = 0; }
                else { result.Append('\\', slashes); slashes = 0; result.Append(c); }
            }
            result.Append('\\', slashes * 2);
            result.Append('"');
            return result.ToString();
        }

        public static async Task<Download> Fetch(string url, string root, string toolRoot,
                                                 Action<string> progress, CancellationToken token)
        {
            url = Validate(url);
            progress("取り込みツールを確認しています…");
            await ValidateTools(toolRoot, token);
            string ytDlp = FindTool("yt-dlp.exe", toolRoot);
            string ffmpeg = FindTool("ffmpeg.exe", toolRoot);
            string node = FindTool("node.exe", toolRoot);
            // 32 hex digits with no dashes, which is the form Clean requires before it will
            // delete.
            string folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The config and plugin switches keep user setup out. The match filter rejects live
            // streams and anything over 1200 seconds. "--" ends the options, so a URL that starts
            // with a dash is not read as one. The output template yields the source.mp3,
            // source.png and source.info.json files checked below.
            var args = new[]
            {
                "--ignore-config", "--no-plugin-dirs", "--no-playlist", "--no-warnings",
                "--newline", "--no-colors", "--socket-timeout", "20", "--retries", "2",
                "--max-filesize", "250M", "--match-filter", "!is_live & duration <= 1200",
                "--no-js-runtimes", "--js-runtimes", "node:" + node,
                "--ffmpeg-location", Path.GetDirectoryName(ffmpeg), "-f", "bestaudio/best",
                "--extract-audio", "--audio-format", "mp3", "--audio-quality", "0",
                "--write-thumbnail", "--convert-thumbnails", "png", "--write-info-json",
                "--no-write-playlist-metafiles", "--no-mtime", "-o",
                Path.Combine(folder, "source.%(ext)s"), "--", url
            };
            // Each argument is quoted separately, then joined into one command line.
            var info = ToolProcess(ytDlp, string.Join(" ", args.Select(Quote)), toolRoot);
            using (var process = new Process { StartInfo = info })
            {
                var errors = new StringBuilder();
                // Runs on a background reader thread. "[download]" is 10 characters, so
                // Substring(10) leaves only the progress text after the prefix.
                process.OutputDataReceived += (_, e) =>
                {
                    if (e.Data == null) return;
                    if (e.Data.StartsWith("[download]")) progress("音声をダウンロード中  " + e.Data.Substring(10).Trim());
                    else if (e.Data.StartsWith("[ExtractAudio]")) progress("MP3に変換しています…");
                    else if (e.Data.StartsWith("[ThumbnailsConvertor]")) progress("サムネイルを準備しています…");
                };
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data == null) return;
                    // Locked because the stderr events run on a reader thread; stops appending
                    // once 6000 characters are collected.
                    lock (errors) if (errors.Length < 6000) errors.AppendLine(e.Data);
                };
                try
                {
                    token.ThrowIfCancellationRequested();
                    progress("動画情報を取得しています…");
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // On cancellation, taskkill /T /F ends yt-dlp and its child processes. Errors
                    // are swallowed because the process may exit at the same time. Disposing the
                    // registration after the wait keeps it from firing after completion.
                    using (token.Register(() =>
                    {
                        try { if (!process.HasExited) { Process killer = Process.Start(new ProcessStartInfo(
                            Path.Combine(Environment.GetFolderPath(
                                Environment.SpecialFolder.System), "taskkill.exe"),
                            "/PID " + process.Id + " /T /F")
                        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
                            try { killer?.WaitForExit(3000); } finally { killer?.Dispose(); } } }
                        catch { }
                    }))
                    {
                        await Task.Run(() => process.WaitForExit());
                        // After a kill, WaitForExit returns and this turns the exit into a
                        // cancellation instead of an exit-code error.
                        token.ThrowIfCancellationRequested();
                        // The message includes at most the first 360 characters of stderr.
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException("YouTubeから取得できませんでした。URL・公開状態・通信を確認してください。\n" +
                                errors.ToString().Substring(0, Math.Min(360, errors.Length)));
                        string audio = Path.Combine(folder, "source.mp3");
                        string metadata = Path.Combine(folder, "source.info.json");
                        string image = Path.Combine(folder, "source.png");
                        // Missing audio or metadata is reported as a video the match filter
                        // rejected. The thumbnail is optional.
                        if (!File.Exists(audio) || !File.Exists(metadata))
                            throw new InvalidOperationException("2秒〜20分の公開動画を選んでください。ライブ配信は取り込めません。");
                        // Checked again after conversion, because the MP3 size can differ from the
                        // downloaded stream; the limit is 250,000,000 bytes.
                        if (new FileInfo(audio).Length > 250000000L)
                            throw new InvalidOperationException("250 MB以下の音声を選んでください");
                        return new Download
                        {
                            folder = folder,
                            audio = audio,
                            image = File.Exists(image) ? image : null,
                            metadata = File.ReadAllText(metadata),
                            sourceUrl = url
                        };
                    }
                }
                catch
                {
                    // Any failure, including cancellation, removes the partial folder before
                    // rethrowing.
                    Clean(folder, root);
                    throw;
                }
            }
        }

        public static void Clean(string folder, string root)
        {
            string full = Path.GetFullPath(folder);
            // The trailing separator is trimmed and then added once, so a root given with or
            // without a trailing slash works the same. A sibling such as "songs2" does not pass as
            // inside "songs".
            bool parent = full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            bool valid = Guid.TryParseExact(Path.GetFileName(full), "N", out _);
            bool exists = Directory.Exists(full);
            if (parent && valid && exists)
            {
                // IOException is swallowed and the folder is left in place; other exceptions still
                // propagate.
                try { Directory.Delete(full, true); }
                catch (IOException) { }
            }
        }
    }
}
