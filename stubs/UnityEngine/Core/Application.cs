// Stand-in for Unity's Application (not the real engine): paths and version set by the host, quit requests, log events.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        static string s_Version;
        static readonly ConcurrentQueue<(string, string, LogType)> s_ThreadLogs = new ConcurrentQueue<(string, string, LogType)>();

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised on the main thread for every Debug log line (lines from other threads arrive at the next frame).</summary>
        public static event LogCallback logMessageReceived;

        // Paths: the host (stubs/Player, tests) sets them before the game starts.
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string streamingAssetsPath { get; set; } = AppContext.BaseDirectory;
        public static string persistentDataPath { get; set; } = AppContext.BaseDirectory;
        public static string temporaryCachePath { get; set; } = System.IO.Path.GetTempPath();

        /// <summary>The game's version: a host-set value, else the HopSlash (or entry) assembly's informational version.</summary>
        public static string version
        {
            get
            {
                if (s_Version != null) return s_Version;
                Assembly game = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if (a.GetName().Name == "HopSlash") game = a;
                game ??= Assembly.GetEntryAssembly();
                string v = game?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? game?.GetName().Version?.ToString() ?? "1.0";
                int plus = v.IndexOf('+');
                return plus >= 0 ? v.Substring(0, plus) : v;
            }
            set { s_Version = value; }
        }
        public static string unityVersion => "6000.2.0f1";
        public static bool isEditor => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Window focus: the Player has no window to lose it.</summary>
        public static bool isFocused => true;

        /// <summary>Set by Quit: the host ends its frame loop and exits with exitCode.</summary>
        public static bool isQuitRequested { get; private set; }
        public static int exitCode { get; private set; }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (isQuitRequested) return;
            isQuitRequested = true;
            Application.exitCode = exitCode;
        }

        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("OpenURL " + url);
            Console.Out.Flush();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (PlayerLoop.isInitialized && Environment.CurrentManagedThreadId != PlayerLoop.mainThreadId)
            {
                s_ThreadLogs.Enqueue((condition, stackTrace, type));
                return;
            }
            FlushThreadLogs();
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        internal static void FlushThreadLogs()
        {
            while (s_ThreadLogs.TryDequeue(out var entry)) logMessageReceived?.Invoke(entry.Item1, entry.Item2, entry.Item3);
        }
    }
}
