// Stand-in for the Unity player (not the real engine): sets the paths, loads HopSlash, runs its initializers and the frame loop.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using UnityEngine;

namespace HopSlashPlayer
{
    /// <summary>The host's part: the Player program and the job tests boot the game through it.</summary>
    public static class PlayerHost
    {
        /// <summary>The folder for the game's files (--data-dir=DIR, else UserData beside the Player).</summary>
        public static string DataDirectory { get; private set; }

        /// <summary>Sets Unity's paths: dataPath (HopSlash_Data beside the Player, so Tools/YouTube sits next to it),
        /// streamingAssetsPath and the Resources folder inside it; persistentDataPath, temporaryCachePath and the
        /// PlayerPrefs file under the data directory.</summary>
        public static void Configure(string[] args)
        {
            string dir = args.FirstOrDefault(a => a.StartsWith("--data-dir=", StringComparison.Ordinal))?.Substring(11);
            DataDirectory = Path.GetFullPath(string.IsNullOrEmpty(dir) ? Path.Combine(AppContext.BaseDirectory, "UserData") : dir);
            string data = Path.Combine(AppContext.BaseDirectory, "HopSlash_Data");
            Application.dataPath = data;
            Application.streamingAssetsPath = Path.Combine(data, "StreamingAssets");
            Application.persistentDataPath = DataDirectory;
            Application.temporaryCachePath = Path.Combine(DataDirectory, "Temp");
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(Application.temporaryCachePath);
            PlayerPrefs.filePath = Path.Combine(DataDirectory, "PlayerPrefs.txt");
            // The updater's release server is the stand-in on this machine unless the user names another.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HOPSLASH_UPDATE_ORIGIN")))
                Environment.SetEnvironmentVariable("HOPSLASH_UPDATE_ORIGIN", "http://127.0.0.1:8787");
            string resources = Path.Combine(data, "Resources");
            if (Directory.Exists(resources)) Resources.folder = resources;
        }

        /// <summary>The HopSlash assembly: referenced by the Player, or HopSlash.dll beside it.</summary>
        public static Assembly LoadGame()
        {
            try { return Assembly.Load(new AssemblyName("HopSlash")); }
            catch (FileNotFoundException)
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "HopSlash.dll"));
            }
        }

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] in Unity's order: SubsystemRegistration, AfterAssembliesLoaded,
        /// BeforeSplashScreen, BeforeSceneLoad, then AfterSceneLoad (the default).</summary>
        public static void RunInitializers(Assembly game)
        {
            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var methods = new List<(MethodInfo method, RuntimeInitializeLoadType when)>();
            foreach (Type type in types)
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add((m, attribute.loadType));
                }
            RuntimeInitializeLoadType[] order =
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad
            };
            foreach (RuntimeInitializeLoadType when in order)
                foreach (var entry in methods.Where(m => m.when == when))
                {
                    try { entry.method.Invoke(null, null); }
                    catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException ?? e); }
                }
        }

        /// <summary>Configures the paths, installs the engine's main thread on the calling thread, loads the game and runs its initializers.</summary>
        public static void Boot(string[] args)
        {
            Configure(args);
            PlayerLoop.Initialize();
            RunInitializers(LoadGame());
        }

        /// <summary>Seconds per frame: a 60 Hz display divided by QualitySettings.vSyncCount when that is on, else
        /// Application.targetFrameRate (60 when it is not positive).</summary>
        public static double FrameInterval => QualitySettings.vSyncCount > 0 ? QualitySettings.vSyncCount / 60.0
            : 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);

        /// <summary>Runs frames paced at the target rate for the given real time (or until Application.Quit).</summary>
        public static void RunFor(double seconds)
        {
            var clock = Stopwatch.StartNew();
            do Frame();
            while (clock.Elapsed.TotalSeconds < seconds && !Application.isQuitRequested);
        }

        static readonly Stopwatch s_Pace = Stopwatch.StartNew();
        static double s_NextFrame;

        /// <summary>One frame, then a sleep up to the next frame's time.</summary>
        public static void Frame()
        {
            PlayerLoop.RunFrame();
            double interval = FrameInterval, now = s_Pace.Elapsed.TotalSeconds;
            s_NextFrame = Math.Max(s_NextFrame + interval, now - interval);
            double sleep = s_NextFrame - now;
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
        }

        /// <summary>Starts one typed command; the returned steps run one per frame. Null for an empty line.</summary>
        public static IEnumerator Command(string line, TextWriter output)
        {
            string text = line.Trim();
            if (text.Length == 0) return null;
            int space = text.IndexOf(' ');
            string name = space < 0 ? text : text.Substring(0, space), rest = space < 0 ? "" : text.Substring(space + 1).Trim();
            switch (name)
            {
                case "screen": return Once(() => PlayerUi.PrintScreen(output));
                case "click": return PlayerUi.Click(rest, 0, 1, output);
                case "rclick": return PlayerUi.Click(rest, 1, 1, output);
                case "dclick": return PlayerUi.Click(rest, 0, 2, output);
                case "key": return PlayerUi.Key(rest, output);
                case "type": return PlayerUi.Type(rest, output);
                case "hold":
                {
                    int last = rest.LastIndexOf(' ');
                    if (last > 0 && TryNumber(rest.Substring(last + 1), out float seconds)) return PlayerUi.Hold(rest.Substring(0, last).Trim(), seconds, output);
                    break;
                }
                case "mouse":
                {
                    string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && TryNumber(parts[0], out float dx) && TryNumber(parts[1], out float dy)) return PlayerUi.Mouse(dx, dy, output);
                    break;
                }
                case "wheel":
                    if (TryNumber(rest, out float notches)) return PlayerUi.Wheel(notches, output);
                    break;
                case "wait":
                    if (TryNumber(rest, out float wait)) return Wait(wait);
                    break;
                case "pick": return Once(() => NativeDialogs.OpenFileDialog.Answer = rest);
                case "quit": return Once(() => Application.Quit(0));
                default:
                    return Once(() => output.WriteLine("unknown command: " + name));
            }
            return Once(() => output.WriteLine("bad arguments: " + text));
        }

        static bool TryNumber(string s, out float value) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        static IEnumerator Once(Action action) { action(); yield break; }

        static IEnumerator Wait(float seconds)
        {
            double end = Time.realtimeSinceStartupAsDouble + seconds;
            while (Time.realtimeSinceStartupAsDouble < end) yield return null;
        }

        /// <summary>The Player's loop: frames at the target rate; between frames, commands from input, each command's steps
        /// one per frame and the next command after it has finished. Ends at Application.Quit; returns its exit code.</summary>
        public static int Run(TextReader input, TextWriter output)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                try { string line; while ((line = input.ReadLine()) != null) lines.Add(line); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true, Name = "Player input" };
            reader.Start();
            IEnumerator current = null;
            while (!Application.isQuitRequested)
            {
                Frame();
                while (current == null && lines.TryTake(out string line)) current = Command(line, output);
                if (current != null)
                {
                    bool more;
                    try { more = current.MoveNext(); }
                    catch (Exception e) { UnityEngine.Debug.LogException(e); more = false; }
                    if (!more) { current = null; output.Flush(); }
                }
            }
            PlayerLoop.Shutdown();
            PlayerPrefs.Save();
            output.Flush();
            return Application.exitCode;
        }
    }
}
