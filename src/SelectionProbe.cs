/*
 * Begin runs after the first scene loads and creates the probe only when the report flag is
 * present. Start then waits until the app exists, is idle and has an analysed song selected. It
 * times opening the library and then selecting up to the first 12 songs. Each selection waits
 * frame by frame until loading and busy flags clear or 20 seconds pass. It records the longest
 * frame seen and pauses 0.25 seconds before the next song.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HopSlash
{
    // Times opening the library and selecting songs, then writes a JSON report
    // to the path given by --selection-report= and quits.
    public sealed class SelectionProbe : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (Array.Exists(Environment.GetCommandLineArgs(), a => a.StartsWith("--selection-report=")))
                new GameObject("Selection measurement", typeof(SelectionProbe));
        }
        IEnumerator Start()
        {
            string commandLine = Array.Find(Environment.GetCommandLineArgs(),
                a => a.StartsWith("--selection-report="));
            // Instance is re-read every frame because the app may not exist yet when polling
            // starts.
            HopSlashApp app = HopSlashApp.Instance; while (!app || app.Busy || (app.Selected?.analysis == null)) { yield return null; app = HopSlashApp.Instance; }
            Report report = new Report { build = Application.version }; var watch = System.Diagnostics.Stopwatch.StartNew();
            // libraryOpenMs covers only the synchronous GoLibrary call; the yield lets one frame
            // pass before selection timing starts.
            app.GoLibrary(); report.libraryOpenMs = watch.Elapsed.TotalMilliseconds; yield return null;
            for (int index = 0; index < Math.Min(12, app.Songs.Count); index++)
            {
                var song = app.Songs[index]; Sample sample = new() { song = song.id };
                // dispatchMs is the synchronous cost of ChooseSong; readyMs keeps the same
                // stopwatch running, so it includes dispatch.
                watch.Restart(); app.ChooseSong(song); sample.dispatchMs = watch.Elapsed.TotalMilliseconds;
                // The do-while always yields and measures at least one frame. After 20 seconds it
                // stops waiting and still records the sample.
                do
                {
                    yield return null; sample.longestFrameMs = Mathf.Max(sample.longestFrameMs, Time.unscaledDeltaTime * 1000f);
                    if (!app.SelectionLoading && !app.Busy) break;
                }
                while (watch.Elapsed.TotalSeconds < 20);
                sample.readyMs = watch.Elapsed.TotalMilliseconds; report.selections.Add(sample);
                // Realtime wait, so the pause does not depend on Time.timeScale.
                yield return new WaitForSecondsRealtime(0.25f);
            }
            string destination = commandLine["--selection-report=".Length..];
            string folder = Path.GetDirectoryName(destination);
            // A bare file name yields an empty folder, so nothing is created and the report goes
            // to the working directory.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(destination,
                JsonUtility.ToJson(report, true)); Application.Quit();
        }
        /// <summary>
        /// Serializable classes with public fields let JsonUtility write the nested sample list;
        /// ToJson is called with pretty printing.
        /// </summary>
        [Serializable] public class Report { public string build; public double libraryOpenMs; public List<Sample> selections = new(); }
        [Serializable] public class Sample { public string song; public double dispatchMs, readyMs; public float longestFrameMs; }
    }
}
