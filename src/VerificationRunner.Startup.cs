/*
 * Prepares and records a verification run: it picks a report folder, collects logged errors, swaps
 * in cloned input settings with its own mouse, then starts the Run coroutine. Each Check appends a
 * PASS or FAIL line and rewrites the whole report, so the file holds every result so far even if
 * the run stops early.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEditor;
using UnityEditor.Build.Reporting;
using UnityEditor.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.U2D;
using System.Linq;
using System.IO;
using System;

namespace HopSlash
{
    public partial class VerificationRunner : MonoBehaviour
    {
        public void Start()
        {
            Active = true;
            // In the editor, the report goes to Artifacts under the working directory; in a player
            // build, it goes to Verification beside the data folder.
            output = Application.isEditor
                ? Path.Combine(Directory.GetCurrentDirectory(), "Artifacts")
                : Path.Combine(Application.dataPath, "..", "Verification");
            Directory.CreateDirectory(output);
            Application.logMessageReceived += Log;
            originalInputSettings = InputSystem.settings;
            // Cloning keeps the IgnoreFocus change off the shared settings asset, and the original
            // settings are held in a field.
            InputSystem.settings = Instantiate(originalInputSettings);
            InputSystem.settings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;
            previousMouse = Mouse.current;
            testMouse = InputSystem.AddDevice<Mouse>(
                "HopSlash verification pointer");
            testMouse.MakeCurrent();
            // With the real mouse disabled and sending no events, only the test pointer drives
            // input.
            if (previousMouse != null)
                InputSystem.DisableDevice(previousMouse, keepSendingEvents: false);
            StartCoroutine(Run());
        }
        void Log(string condition, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                errors.Add(condition);
        }
        void Check(bool ok, string name)
        {
            checks.Add((ok ? "PASS " : "FAIL ") + name);
            Debug.Log("HopSlash QA: " + checks.Last());
            Save();
        }
        void Save()
        {
            // Passing --verify-visuals names the report visual-verification.txt instead of
            // verification.txt.
            var artifactStem = Environment.GetCommandLineArgs()
                .Contains("--verify-visuals") ? "visual-verification" : "verification";
            File.WriteAllText(Path.Combine(output, artifactStem + ".txt"),
                string.Join("\n", checks) +
                "\nMaximum audio-clock drift: " + maxAudioDrift.ToString("F4") + " s\n" +
                string.Join("\n", errors));
        }
    }
}
