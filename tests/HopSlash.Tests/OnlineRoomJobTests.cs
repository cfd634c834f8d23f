using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace HopSlash.Tests
{
    // Online rooms as two users have them: two Players (separate processes, separate data folders)
    // meet through one EOS stand-in folder; one hosts with a password, the other joins, they chat,
    // the map travels to the member, and both play a round to the results.
    public class OnlineRoomJobTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "hopslash-online-" + Guid.NewGuid().ToString("N"));
        PlayerProcess host, member;

        public void Dispose()
        {
            host?.Dispose(); member?.Dispose();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>One Player: the game built beside the tests, driven over stdin, its screen read from stdout.</summary>
        sealed class PlayerProcess : IDisposable
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();
            int marks;
            public readonly string DataDirectory;

            public PlayerProcess(string dataDirectory, string eosDirectory)
            {
                DataDirectory = dataDirectory;
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false)
                };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
                start.ArgumentList.Add("--data-dir=" + dataDirectory);
                start.Environment["HOPSLASH_EOS_DIR"] = eosDirectory;
                process = Process.Start(start);
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { };
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
            }

            /// <summary>Sends the commands and returns what they printed, once the Player has run them all.</summary>
            public string Do(params string[] lines)
            {
                string mark = "done" + ++marks, end = "unknown command: " + mark;
                int from;
                lock (output) from = output.Length;
                foreach (string line in lines) process.StandardInput.WriteLine(line);
                process.StandardInput.WriteLine(mark);
                process.StandardInput.Flush();
                var clock = Stopwatch.StartNew();
                while (true)
                {
                    string text;
                    lock (output) text = output.ToString(from, output.Length - from);
                    int at = text.IndexOf(end, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        Assert.False(text.Contains("no control labelled"), text);
                        return text.Substring(0, at);
                    }
                    Assert.True(clock.Elapsed.TotalSeconds < 30 && !process.HasExited, "the Player did not finish: " + string.Join(" | ", lines));
                    System.Threading.Thread.Sleep(20);
                }
            }

            /// <summary>
            /// Lets the game run (repeating the given command, if any, e.g. a click the game ignores while
            /// it is busy) until its screen shows what the condition asks, for at most the given seconds.
            /// </summary>
            public string Until(Func<string, bool> condition, double seconds, string what, string command = "wait 0.25")
            {
                var clock = Stopwatch.StartNew();
                string screen;
                while (!condition(screen = Do(command, "wait 0.1", "screen")))
                    Assert.True(clock.Elapsed.TotalSeconds < seconds, "waited for " + what + ", screen:\n" + screen);
                return screen;
            }

            public string Until(string text, double seconds, string command = "wait 0.25") => Until(s => s.Contains(text), seconds, text, command);

            public void Dispose()
            {
                if (!process.HasExited)
                {
                    try { process.StandardInput.WriteLine("quit"); process.StandardInput.Flush(); } catch (IOException) { }
                    if (!process.WaitForExit(5000)) process.Kill(true);
                }
                process.Dispose();
            }
        }

        /// <summary>The three numbers (score, accuracy, combo) that follow a player's name on a leaderboard.</summary>
        static string[] Row(string screen, string name)
        {
            string[] lines = screen.Split('\n').Select(l => l.Trim()).ToArray();
            int at = Array.IndexOf(lines, "\"" + name + "\"");
            return at < 0 || at + 3 >= lines.Length ? new string[0] : lines.Skip(at + 1).Take(3).Select(l => l.Trim('"')).ToArray();
        }

        static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path)) return Convert.ToHexString(sha.ComputeHash(file)).ToLowerInvariant();
        }

        [Fact]
        public void TwoPlayersPublishJoinChatTransferAMapAndPlayARound()
        {
            Directory.CreateDirectory(root);
            string song = Path.Combine(root, "duel.wav"), eos = Path.Combine(root, "eos");
            var ffmpeg = new ProcessStartInfo("ffmpeg", $"-nostdin -v error -y -f lavfi -i \"aevalsrc='0.4*sin(2*PI*290*t)+0.8*sin(2*PI*60*t)*exp(-30*mod(t,0.5))':s=22050:d=6\" \"{song}\"")
                { UseShellExecute = false };
            using (Process made = Process.Start(ffmpeg)) { made.WaitForExit(); Assert.Equal(0, made.ExitCode); }
            host = new PlayerProcess(Path.Combine(root, "host"), eos);
            member = new PlayerProcess(Path.Combine(root, "member"), eos);

            // The host makes a map from the song, then hosts a locked room with it (AUTO PLAY, so the round plays itself).
            host.Until("SELECT AUDIO", 30, "click CREATE");
            host.Do("click SELECT AUDIO", "wait 0.5", "click フォルダー / 音声ファイルのパス", "type " + song, "click 開く");
            host.Until("[field] \"duel\"", 30);
            host.Do("click BREEZE", "click ADD TO PLAY");
            host.Until("== Library ==", 20);
            host.Do("click Nav MULTI", "wait 0.5", "click 名前を入力", "type Hana", "click HOST", "wait 0.5", "click ＋  マップを選択");
            host.Until("マップを追加", 20);
            host.Do("click duel LOCAL IMPORT", "click 1 BREEZE", "click MODS", "wait 0.3", "click AUTO PLAY 0.00×", "click DONE", "wait 0.3", "click マップを追加", "wait 0.5",
                "click 数字と小文字の英字", "type abc123", "click ロビーを公開");
            host.Until(s => s.Contains("\"Hana's room\"") && s.Contains("START"), 30, "the published lobby");

            // The member finds it under JOIN; a wrong password is refused, the right one lets in.
            member.Until("名前を入力", 30, "click MULTIPLAY");
            member.Do("click 名前を入力", "type Mika", "click JOIN");
            member.Until("Hana's room", 30);
            member.Do("dclick Hana's room", "wait 0.3", "click パスワード", "type wrong1", "click ロビーに参加");
            member.Until("パスワードが違います", 30);
            // (the host drops a second request from the same user within 2 s unanswered)
            member.Do("wait 2", "click パスワード", "type abc123", "click ロビーに参加");
            member.Until(s => s.Contains("PLAYERS") && s.Contains("\"Added by Hana\""), 60, "the joined lobby");
            host.Until("Mika", 20);

            // Chat both ways.
            member.Do("click メッセージを入力", "type hello from Mika", "click 送信");
            host.Until("hello from Mika", 20);
            host.Do("click メッセージを入力", "type welcome Mika", "key Enter");
            member.Until("welcome Mika", 20);

            // The up-next map downloads to the member (AUTO DL), is checked against its SHA-256 and installed.
            member.Until("[button] \"✓\" (disabled)", 30);
            string package = Directory.GetFiles(Path.Combine(member.DataDirectory, "Online", "MapPackages"), "*.zip").Single();
            string hash = Path.GetFileNameWithoutExtension(package);
            Assert.Equal(hash, Sha256(package));
            Assert.Equal(File.ReadAllBytes(Path.Combine(host.DataDirectory, "Online", "MapPackages", hash + ".zip")), File.ReadAllBytes(package));
            Assert.Contains("lobby-package-v1:" + hash, File.ReadAllText(Path.Combine(member.DataDirectory, "library.json")));

            // The host starts; both play, the member sees the host's row on the live leaderboard move, then both get the results.
            host.Do("click START");
            host.Until("== Gameplay ==", 20);
            member.Until(s => s.Contains("== Gameplay ==") && Row(s, "Hana").Length == 3 && Row(s, "Hana")[2] != "0x", 30, "Hana's live combo");
            foreach (PlayerProcess player in new[] { host, member })
            {
                string results = player.Until(s => s.Contains("== Results ==") && Regex.Matches(s, "プレイ終了").Count == 2, 40, "both players' results");
                Assert.Contains("\"Mika\"", results); Assert.Contains("\"Hana\"", results);
            }
            member.Do("click LOBBY"); host.Do("click LOBBY");
            member.Until(s => s.Contains("PLAYERS") && !s.Contains("\"duel\""), 20, "the lobby after the round");

            // CANCEL closes the leave dialog and keeps the room; then the host closes it, and the member is told.
            string kept = host.Do("click ‹  BACK", "wait 0.3", "click CANCEL", "wait 0.3", "screen");
            Assert.True(kept.Contains("PLAYERS") && !kept.Contains("ロビーを退出"), kept);
            host.Do("click ‹  BACK", "wait 0.3", "click 続ける", "wait 0.3", "click 退出する");
            member.Until("ロビーが終了しました", 20);
        }
    }
}
