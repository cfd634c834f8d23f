using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace HopSlash.Tests
{
    /// <summary>
    /// A program started as a child process (the Player or a stand-in) with its own environment;
    /// its output lines are collected as they come.
    /// </summary>
    sealed class ChildProcess : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();
        readonly bool player;

        /// <summary>Starts a dll beside the tests; the Player (<paramref name="player"/>) is told to quit at the end, others are stopped.</summary>
        public ChildProcess(string dll, string arguments, IDictionary<string, string> environment, bool player = true)
        {
            this.player = player;
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, dll) + "\" " + arguments)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
            process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public int Count { get { lock (lines) return lines.Count; } }
        public string Output { get { lock (lines) return string.Join("\n", lines); } }
        public string this[int index] { get { lock (lines) return lines[index]; } }

        /// <summary>One Player command (click X, screen, quit...).</summary>
        public void Send(string command) { process.StandardInput.WriteLine(command); process.StandardInput.Flush(); }

        /// <summary>Waits until a line from index <paramref name="from"/> on satisfies the test; returns its index.</summary>
        public int WaitFor(Func<string, bool> test, double seconds, int from = 0)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                lock (lines)
                    for (int i = from; i < lines.Count; i++) if (test(lines[i])) return i;
                Assert.True(DateTime.UtcNow < end && !process.HasExited, "timed out; output:\n" + Output);
                Thread.Sleep(50);
            }
        }

        public int WaitFor(string text, double seconds, int from = 0) => WaitFor(line => line.Contains(text), seconds, from);

        /// <summary>Prints the Player's screen until it shows the text; returns that screen.</summary>
        public string Screen(string text, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                int from = Count;
                Send("screen");
                int last = WaitFor(line => line.StartsWith("pointer: ", StringComparison.Ordinal) || line.StartsWith("cursor: ", StringComparison.Ordinal), 10, from);
                string screen;
                lock (lines) screen = string.Join("\n", lines.Skip(from).Take(last + 1 - from));
                if (screen.Contains(text)) return screen;
                Assert.True(DateTime.UtcNow < end, "the screen never showed " + text + ":\n" + screen);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            try { if (player && !process.HasExited) { Send("quit"); process.WaitForExit(5000); } } catch (IOException) { }
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }

    // Discord rich presence as a user sees it: the Player with an application id and the DiscordIpc
    // stand-in, both with their own temp folder, so the discord-ipc-0 pipe they share is theirs alone;
    // the activity follows home, the library, a run of an imported map and its results.
    public class DiscordPresenceJobTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "hs-ipc-" + Guid.NewGuid().ToString("N"));
        public DiscordPresenceJobTests() { Directory.CreateDirectory(folder); }
        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void ActivityFollowsTheGameFromHomeToLibraryToPlayingToResults()
        {
            // A 6 s beat to play through with AUTO PLAY.
            string song = Path.Combine(folder, "beat.wav");
            using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-nostdin -v error -y -f lavfi -i \"aevalsrc='0.4*sin(2*PI*350*t)+0.8*sin(2*PI*60*t)*exp(-30*mod(t,0.5))':s=22050:d=6\" \"{song}\"") { UseShellExecute = false }))
                ffmpeg.WaitForExit();
            var temp = new Dictionary<string, string> { ["TMPDIR"] = folder };
            using var discord = new ChildProcess("DiscordIpc.dll", "", temp, false);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "CoreFxPipe_discord-ipc-0")), 10000), discord.Output);
            using var player = new ChildProcess("Player.dll", "--data-dir=" + Path.Combine(folder, "data"),
                new Dictionary<string, string>(temp) { ["HOPSLASH_DISCORD_APPLICATION_ID"] = "123456789012345678" });

            discord.WaitFor("ready for client 123456789012345678", 20);
            int home = discord.WaitFor(line => line.StartsWith("activity: ") && line.Contains("\"details\":\"ホーム\""), 20);
            // The library opens while the bundled song still loads; the change is sent 5 s after the last one.
            player.Send("click PLAY");
            int library = discord.WaitFor(line => line.StartsWith("activity: ") && line.Contains("\"details\":\"マップ選択中\""), 20, home + 1);
            Assert.Contains("\"name\":\"HopSlash\",\"type\":0", discord[library]);
            Assert.Contains("\"state\":\"HopSlash\"", discord[library]);
            player.WaitFor("HopSlash Discord Rich Presence connected.", 5);
            player.WaitFor("HopSlash loaded First Light", 60);
            foreach (string command in new[] { "click CREATE", "click SELECT AUDIO", "click フォルダー / 音声ファイルのパス", "type " + folder, "click 開く",
                "click beat.wav", "click この曲を読み込む", "wait 8", "click BREEZE", "click ADD TO PLAY", "wait 1", "click MODS", "click AUTO PLAY", "click DONE", "click PLAY  ›" })
                player.Send(command);
            int playing = discord.WaitFor(line => line.StartsWith("activity: ") && line.Contains("beat") && line.Contains("ソロプレイ"), 40, library + 1);
            int results = discord.WaitFor(line => line.StartsWith("activity: ") && line.Contains("リザルト"), 40, playing + 1);
            Assert.Contains("beat", discord[results]);
        }
    }
}
