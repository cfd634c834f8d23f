/*
 * Drives the running game through its UI to create and delete maps end to end. Each fact makes
 * short audio with ffmpeg in its own temporary folder, then, inside game.Run, sends Player
 * commands and polls with GameSession.Until until the app is idle. After that it checks the app's
 * state and library.json on disk. The GameSession is shared through the "Game" collection; the
 * constructor creates the media folder and Dispose deletes it with its contents.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HopSlashPlayer;
using UnityEngine;
using Xunit;

namespace HopSlash.Tests
{
    // Map creation as a user does it in the Player: import local audio or a YouTube video (the
    // yt-dlp stand-in), choose difficulties, save, delete; on short songs made with ffmpeg.
    [Collection("Game")]
    public class CreateMapJobTests : IDisposable
    {
        readonly GameSession game;
        /// <summary>
        /// A new Guid per test instance keeps each fact's media apart.
        /// </summary>
        readonly string media = Path.Combine(Path.GetTempPath(), "hopslash-create-" + Guid.NewGuid().ToString("N"));
        public CreateMapJobTests(GameSession game) { this.game = game; Directory.CreateDirectory(media); }
        public void Dispose() => Directory.Delete(media, true);

        static HopSlashApp App => HopSlashApp.Instance;

        static string Player(params string[] lines) => GameSession.Player(lines);

        /// <summary>A 6 s song with a beat every half second over a tone (its pitch makes the file unique).</summary>
        string Song(string name, int hertz, string extra = "") =>
            Ffmpeg(name, $"-f lavfi -i \"aevalsrc='0.4*sin(2*PI*{hertz}*t)+0.8*sin(2*PI*60*t)*exp(-30*mod(t,0.5))':s=22050:d=6\" {extra}");

        string Ffmpeg(string name, string arguments)
        {
            string file = Path.Combine(media, name);
            // -nostdin keeps ffmpeg from waiting on input, -y overwrites, and -v error leaves only
            // errors on stderr.
            var ffmpeg = new ProcessStartInfo("ffmpeg", $"-nostdin -v error -y {arguments} \"{file}\"") { UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(ffmpeg))
            {
                // Reading stderr to the end before waiting keeps ffmpeg from blocking on a full
                // pipe.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, errors);
            }
            return file;
        }

        [Fact]
        public void ImportedAudioBecomesASavedMapWithCharts()
        {
            Song("import.wav", 330);
            game.Run(() =>
            {
                GameSession.Home();
                // The Japanese labels are the app's own button and field texts, clicked by name.
                Player("click CREATE", "click SELECT AUDIO", "click フォルダー / 音声ファイルのパス", "type " + media, "click 開く", "click import.wav", "click この曲を読み込む");
                // The pending map takes its title from the file name without extension.
                Assert.True(GameSession.Until(() => !App.Busy && App.ScreenState == GameScreen.Create && App.PendingMap?.title == "import", 20), App.ErrorMessage);
                Player("click BREEZE", "click HELL", "click 曲名", "type Imported Beats", "click ADD TO PLAY");
                SongEntry map = App.Songs.Single(s => s.title == "Imported Beats");
                Assert.Equal(GameScreen.Library, App.ScreenState);
                // BREEZE and HELL give bits 0 and 7: 1 | 128 = 129.
                Assert.Equal(1 | 1 << 7, map.difficultyMask);
                Assert.All(map.charts, chart => Assert.NotEmpty(chart));
                // Reading the saved manifest shows the map reached disk, not just memory.
                var saved = JsonUtility.FromJson<LibraryManifest>(File.ReadAllText(Path.Combine(game.DataDirectory, "library.json")));
                Assert.Contains(saved.songs, s => s.id == map.id && s.title == "Imported Beats" && s.difficultyMask == map.difficultyMask && File.Exists(s.path));
            });
        }

        [Fact]
        public void YouTubeVideoImportsAudioTitleAndThumbnail()
        {
            string id = "cReAtEtEsT1";
            // The test video supplies a thumbnail, -shortest trims it to the 6 s audio, and the
            // metadata becomes the map's title and artist.
            Song(id + ".webm", 370, "-f lavfi -i testsrc=size=160x90:rate=5:duration=6 -shortest -metadata title=\"Tube Beats\" -metadata artist=\"Tube Artist\"");
            // The video is named after the id in the typed URL and placed in the folder this
            // variable names.
            Environment.SetEnvironmentVariable("HOPSLASH_YOUTUBE_DIR", media);
            game.Run(() =>
            {
                GameSession.Home();
                Player("click CREATE", "click YouTube URL", "click https://youtu.be/…", "type https://youtu.be/" + id, "click 取り込む");
                Assert.True(GameSession.Until(() => !App.Busy && App.ScreenState == GameScreen.Create && App.PendingMap?.youtubeUrl?.Contains(id) == true, 25), App.ErrorMessage);
                SongEntry map = App.PendingMap;
                Player("click SURGE", "click ADD TO PLAY");
                Assert.Contains(map, App.Songs);
                // SURGE alone gives mask 1 << 2 = 4.
                Assert.Equal(("Tube Beats", "Tube Artist", 1 << 2), (map.title, map.artist, map.difficultyMask));
                Assert.True(File.Exists(map.path) && File.Exists(map.imagePath));
                Assert.NotEmpty(map.charts[2]);
                // Nothing from the import is left in the Downloads folder.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(game.DataDirectory, "Downloads")));
            });
        }

        [Fact]
        public void HoldingDeleteRemovesTheMapAndItsAudio()
        {
            string file = Song("delete-me.ogg", 410);
            game.Run(() =>
            {
                GameSession.Home();
                App.ImportPath(file);
                Assert.True(GameSession.Until(() => !App.Busy && App.Songs.Any(s => s.title == "delete-me"), 20), App.ErrorMessage);
                SongEntry map = App.Songs.Single(s => s.title == "delete-me");
                // Deletion needs the delete button followed by a 1.5 s mouse hold.
                Player("rclick Map " + map.id, "click DELETE", "hold Mouse 1.5");
                Assert.DoesNotContain(map, App.Songs);
                // The audio file may be removed after the map is, so it is polled for up to 5.
                Assert.True(GameSession.Until(() => !File.Exists(map.path), 5));
                var saved = JsonUtility.FromJson<LibraryManifest>(File.ReadAllText(Path.Combine(game.DataDirectory, "library.json")));
                Assert.DoesNotContain(saved.songs, s => s.id == map.id);
                // The id stays listed as deleted in the manifest.
                Assert.Contains(map.id, saved.deletedIds);
            });
        }

        [Fact]
        public void AudioLongerThanTwentyMinutesIsRefused()
        {
            // 1201 s is one second over 20 minutes; 8 kHz at 8 kbit/s keeps the file small.
            string file = Ffmpeg("long.mp3", "-f lavfi -i sine=frequency=450:sample_rate=8000:duration=1201 -b:a 8k");
            game.Run(() =>
            {
                GameSession.Home();
                App.ImportPath(file);
                Assert.True(GameSession.Until(() => !App.Busy && App.ErrorMessage != "", 20));
                Assert.Equal("2秒から20分の音声を選んでください。", App.ErrorMessage);
                Assert.DoesNotContain(App.Songs, s => s.title == "long");
            });
        }

        [Fact]
        public void YouTubeImportRefusesAUrlThatNamesNoVideo()
        {
            game.Run(() =>
            {
                GameSession.Home();
                Player("click CREATE", "click YouTube URL", "click https://youtu.be/…", "type https://example.com/watch?v=cReAtEtEsT1", "click 取り込む");
                // A URL on another host is refused with a popup before any download begins.
                Assert.Contains("https:// から始まるYouTube動画URLを入力してください", Player("screen"));
                Assert.False(App.YouTubeBusy);
                // Closing the popup leaves the shared session clean for the next fact.
                App.UI.ClosePopup();
            });
        }
    }
}
