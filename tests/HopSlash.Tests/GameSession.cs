using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using HopSlashPlayer;
using UnityEngine;
using Xunit;

namespace HopSlash.Tests
{
    /// <summary>
    /// The game booted once, as the Player boots it, on its own thread: the engine's main thread.
    /// Tests hand their steps to that thread and run frames there.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "hopslash-ui-" + Guid.NewGuid().ToString("N"));

        static HopSlashApp App => HopSlashApp.Instance;

        /// <summary>No load, selection, preload or import is running.</summary>
        static bool Settled => !App.Busy && !App.SelectionLoading && !App.LibraryArtworkPreloading && !App.LibraryPreloading && !App.YouTubeBusy;

        /// <summary>
        /// What the screens remember between visits: the library's search, collection, star range
        /// and sort, the history sort, the options tab and search (and, beside them, the chosen
        /// difficulty and the multiplayer page).
        /// </summary>
        static readonly FieldInfo[] ViewMemory = new[] { "search", "collectionId", "minimumStars", "maximumStars", "librarySort", "sortDescending",
            "historySort", "historyAscending", "settingTab", "optionSearch" }.Select(name => typeof(GameUI).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)).ToArray();
        static object[] freshViews;
        static MultiPage freshMultiPage;
        static int freshDifficulty;

        public GameSession()
        {
            new Thread(() => { foreach (Action step in work.GetConsumingEnumerable()) step(); }) { IsBackground = true, Name = "Game main thread" }.Start();
            Run(() =>
            {
                PlayerHost.Boot(new[] { "--data-dir=" + DataDirectory });
                // The startup load of the selected song (and the library preload after it) is over
                // once that song is ready or has failed.
                Assert.True(Until(() => Settled && (App.Selected == null || App.Selected.clip != null || App.ErrorMessage != ""), 120),
                    "the startup load did not finish: " + App.Status);
                freshViews = ViewMemory.Select(field => field.GetValue(App.UI)).ToArray();
                freshMultiPage = App.Multi.Page;
                freshDifficulty = App.Difficulty;
            });
        }

        public void Run(Action steps)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() => { try { steps(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) PlayerHost.Frame(); }

        /// <summary>
        /// Player commands, run as the Player runs them: a frame, then each step of the command after a frame.
        /// A label that names no control, or a click refused while the cursor is locked, fails the test with the screen.
        /// </summary>
        public static string Player(params string[] lines)
        {
            var output = new StringWriter();
            foreach (string line in lines)
            {
                PlayerHost.Frame();
                for (IEnumerator steps = PlayerHost.Command(line, output); steps.MoveNext();) PlayerHost.Frame();
            }
            string text = output.ToString();
            if (text.Contains("no control labelled") || text.Contains("the cursor is locked"))
            {
                PlayerUi.PrintScreen(output);
                Assert.Fail(output.ToString());
            }
            return text;
        }

        /// <summary>Runs frames until the condition holds, for at most the given real seconds.</summary>
        public static bool Until(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) { if (DateTime.UtcNow > end) return false; PlayerHost.Frame(); }
            return true;
        }

        /// <summary>
        /// The home screen with no dialog open, once whatever an earlier test started has settled,
        /// and the screens' remembered choices as at start, so that each test starts from the same
        /// place whatever ran (or failed) before it.
        /// </summary>
        public static void Home()
        {
            // GoHome can stop short of home (it first returns to a saved map, or cancels an
            // import), so it is called again, between loads, until it gets there.
            bool home = false;
            Assert.True(Until(() =>
            {
                if (!home && !App.Busy && !App.SelectionLoading && !App.YouTubeBusy)
                {
                    App.GoHome();
                    home = App.ScreenState == GameScreen.Home && !App.Busy;
                }
                return home && Settled;
            }, 60), "the game did not settle at home: " + App.ScreenState + ", " + App.Status);
            for (int i = 0; i < ViewMemory.Length; i++) ViewMemory[i].SetValue(App.UI, freshViews[i]);
            App.Multi.Page = freshMultiPage;
            App.Difficulty = freshDifficulty;
            Frames(2);
        }

        public void Dispose()
        {
            Run(PlayerLoop.Shutdown);
            work.CompleteAdding();
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameSession> { }
}
