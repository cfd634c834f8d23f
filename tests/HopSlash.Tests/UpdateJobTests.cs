/*
 * Drives the Player child process through the game-update screens against an HttpListener that
 * each test instance starts on a free loopback port. The constructor finds the port by opening and
 * closing a TcpListener on port 0, then listens there and serves the files dictionary from a
 * background task. Publish writes to that dictionary under a lock, so a fact can replace the
 * release while the Player runs. Responses over 64 KiB pause halfway on the secondHalf event,
 * which lets a fact read the progress screen at exactly 50%. Dispose sets the event so paused
 * responses can finish, then closes the server and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HopSlash.Tests
{
    // The game update as a user does it in the Player: OPTION, GAME UPDATE, check, download, against a
    // release server on a free loopback port that HOPSLASH_UPDATE_ORIGIN names before the game boots.
    public class UpdateJobTests : IDisposable
    {
        /// <summary>
        /// A unique temp folder per instance, holding the Player's data dir and its TMPDIR.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "hs-update-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Keyed by request path, such as "/release.json".
        /// </summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        /// <summary>Installers stop after their first half until this is set.</summary>
        readonly ManualResetEventSlim secondHalf = new ManualResetEventSlim(true);
        readonly string origin;

        public UpdateJobTests()
        {
            Directory.CreateDirectory(folder);
            // Port 0 lets the OS choose a free port, which is read back and then released for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.Prefixes.Add(origin + "/");
            server.Start();
            // Not awaited; the loop ends once the listener closes.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            secondHalf.Set();
            server.Close();
            Directory.Delete(folder, true);
        }

        async Task Serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // These exceptions are raised once Close has run, and they end the loop.
                try { context = await server.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                // Each request gets its own task, so a response held on secondHalf doesn't block
                // later requests such as the next release.json.
                _ = Task.Run(() =>
                {
                    using var response = context.Response;
                    byte[] body;
                    lock (files) files.TryGetValue(context.Request.Url.AbsolutePath, out body);
                    // Unknown paths get a 404 with no body.
                    if (body == null) { response.StatusCode = 404; return; }
                    // The full length is declared up front, so a held response still announces its
                    // whole size.
                    response.ContentLength64 = body.Length;
                    try
                    {
                        // For a 3 MiB installer (3,145,728 bytes), 1,572,864 bytes go out and are
                        // flushed before the wait.
                        response.OutputStream.Write(body, 0, body.Length / 2);
                        response.OutputStream.Flush();
                        if (body.Length > 64 * 1024) secondHalf.Wait();
                        response.OutputStream.Write(body, body.Length / 2, body.Length - body.Length / 2);
                    }
                    catch (HttpListenerException) { }
                });
            }
        }

        /// <summary>Publishes a release: its installer and a release.json giving its size and SHA-256 (of <paramref name="hashed"/> when given).</summary>
        void Publish(string version, byte[] installer, byte[] hashed = null, long? bytes = null)
        {
            // hashed lets a fact publish the hash of different bytes than those served, and bytes
            // overrides the declared size.
            string hash = Convert.ToHexString(SHA256.HashData(hashed ?? installer)).ToLowerInvariant();
            string download = "/downloads/" + version + "/HopSlash_Setup.exe";
            // Size is in decimal megabytes to one place, so 3,145,728 bytes becomes "3.1 MB".
            string manifest = "{\"version\":\"" + version + "\",\"date\":\"2026-01-15\",\"bytes\":" + (bytes ?? installer.Length) +
                ",\"size\":\"" + (installer.Length / 1e6).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB\",\"sha256\":\"" + hash +
                "\",\"download\":\"" + download + "\"}";
            // The manifest and installer are replaced under the same lock that Serve reads under.
            lock (files) { files["/release.json"] = System.Text.Encoding.UTF8.GetBytes(manifest); files[download] = installer; }
        }

        /// <summary>
        /// Byte i is (i × 31 + seed) mod 256, so different seeds give different contents of the
        /// same length.
        /// </summary>
        static byte[] Installer(int length, byte seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 31 + seed)).ToArray();

        ChildProcess Player()
        {
            // Both the data dir and TMPDIR lie inside folder, which Dispose deletes.
            var player = new ChildProcess("Player.dll", "--data-dir=" + Path.Combine(folder, "data"),
                new Dictionary<string, string> { ["HOPSLASH_UPDATE_ORIGIN"] = origin, ["TMPDIR"] = folder });
            // Any failure while reaching the update screen disposes the process before rethrowing,
            // so no Player is left running.
            try
            {
                // Options opened before the bundled song has loaded would be closed by the home screen it redraws.
                player.WaitFor("HopSlash loaded First Light", 60);
                player.Send("click OPTION");
                player.Send("click GAME UPDATE");
                // Waits for the update screen showing the running version, 0.16.0, which the
                // published versions are compared against.
                player.Screen("現在のバージョン  0.16.0", 20);
                return player;
            }
            catch { player.Dispose(); throw; }
        }

        [Fact]
        public void CheckOffersTheNewerVersionDownloadsAndVerifiesIt()
        {
            // 3 << 20 is 3,145,728 bytes, above 64 KiB, so the server holds this download at its
            // half.
            byte[] installer = Installer(3 << 20, 7);
            Publish("0.17.0", installer);
            using var player = Player();
            player.Send("click 更新を確認");
            player.Screen("新しいバージョン 0.17.0 を利用できます", 20);
            // Reset before the click so the download stalls after its first half.
            secondHalf.Reset();
            player.Send("click ダウンロード");
            // 1,572,864 bytes received shows as 50% and 1.6 MB.
            Assert.Contains("更新をダウンロードしています", player.Screen("50%  /  1.6 MB", 20));
            secondHalf.Set();
            string done = player.Screen("ダウンロードが完了しました", 20);
            Assert.Contains("この形式では更新を適用できません", done);
            Assert.Contains("[button] \"保存先を開く\"", done);
            Assert.Equal(installer, File.ReadAllBytes(Path.Combine(folder, "data", "Updates", "HopSlash_Setup.exe")));

            // A served file that isn't the one the manifest hashes fails its verification.
            Publish("0.17.1", Installer(3 << 20, 8), installer);
            // The download serves the seed-8 bytes while the manifest hashes the seed-7 installer.
            player.Send("click 更新を確認");
            player.Screen("新しいバージョン 0.17.1 を利用できます", 20);
            player.Send("click ダウンロード");
            player.Screen("更新ファイルの検証に失敗しました。再ダウンロードしてください", 20);
            // The failed download leaves no .partial file behind.
            Assert.False(File.Exists(Path.Combine(folder, "data", "Updates", "HopSlash_Setup.exe.partial")));
        }

        [Fact]
        public void AShortDownloadFailsItsSizeAndTheSameVersionIsCurrent()
        {
            // 1000 bytes is under 64 KiB, so no pause happens; declaring 1001 bytes makes the
            // download one byte short.
            byte[] installer = Installer(1000, 9);
            Publish("0.17.0", installer, null, 1001);
            using var player = Player();
            player.Send("click 更新を確認");
            player.Screen("新しいバージョン 0.17.0 を利用できます", 20);
            player.Send("click ダウンロード");
            player.Screen("更新ファイルのサイズが一致しません", 20);

            // Publishing 0.16.0, equal to the running version, makes the check report it current
            // and disable the download button.
            Publish("0.16.0", installer);
            player.Send("click 更新を確認");
            Assert.Contains("[button] \"ダウンロード\" (disabled)", player.Screen("現在のバージョンは最新です", 20));
        }
    }
}
