/*
 * Records startup timings only when the game is launched with `--startup-report=<path>`. Otherwise
 * `Mark` does nothing. `Begin` stamps managed start and spawns a persistent object. Its coroutine
 * marks the first frame, then watches for 12 s of real time, noting when the selected song is
 * ready and tracking the longest frame. It then writes the report as JSON and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HopSlash
{
    // Startup measurement for the real executable. selected-song-ready is the
    // menu's actual interaction boundary.
    public sealed class StartupProbe : MonoBehaviour
    {
        [Serializable] public class Stamp { public string name; public double milliseconds; }
        [Serializable] public class Report
        {
            public string build, utc;
            public float longestFrameMs;
            public long memoryMB;
            public int decodedSongs;
            public List<Stamp> stages = new List<Stamp>();
        }
        static Report report; static DateTime start; static string destination;
        public static bool Active => report != null;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Begin()
        {
            string match = Array.Find(Environment.GetCommandLineArgs(), s => s.StartsWith("--startup-report="));
            if (match == null) return;
            // 17 is the length of the `--startup-report=` prefix.
            destination = match.Substring(17);
            // Stamps count from the operating system's process start, so `managed-start` includes
            // native engine startup.
            start = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();
            report = new Report { build = Application.version, utc = DateTime.UtcNow.ToString("O") };
            Mark("managed-start");
            DontDestroyOnLoad(new GameObject("Startup measurement", typeof(StartupProbe)));
        }
        public static void Mark(string name)
        {
            if (!Active) return;
            report.stages.Add(new Stamp { name = name, milliseconds = (DateTime.UtcNow - start).TotalMilliseconds });
        }
        IEnumerator Start()
        {
            yield return new WaitForEndOfFrame();
            Mark("first-frame");
            float until = Time.realtimeSinceStartup + 12f;
            bool ready = false;
            // Sampling goes on for the full 12 s even after readiness, so `longestFrameMs` covers
            // the whole window.
            while (Time.realtimeSinceStartup < until)
            {
                var app = HopSlashApp.Instance;
                // This is stamped once, and only when the clip, the analysis and an idle app are
                // all present.
                if (!ready && app && app.Selected?.clip && app.Selected.analysis != null && !app.Busy)
                {
                    ready = true; Mark("selected-song-ready");
                }
                report.longestFrameMs = Mathf.Max(report.longestFrameMs, Time.unscaledDeltaTime * 1000f);
                yield return null;
            }
            report.memoryMB = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1048576;
            report.decodedSongs = HopSlashApp.Instance.Songs.FindAll(s => s.clip).Count;
            string folder = System.IO.Path.GetDirectoryName(destination);
            // A bare file name has no folder, so it is written relative to the working directory.
            if (!string.IsNullOrEmpty(folder)) System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(destination, JsonUtility.ToJson(report, true));
            Application.Quit();
        }
    }
}
