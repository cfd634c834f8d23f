/*
 * The first command-line argument beginning --data-dir= turns on isolated mode. The text after
 * that 11-character prefix becomes the root, resolved to a full path; otherwise the root is
 * Unity's persistent data path.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HopSlash
{
    /// <summary>Keeps per-instance development data away from the shared release profile.</summary>
    public static class GameStorage
    {
        private static readonly string argument = Environment.GetCommandLineArgs()
            .FirstOrDefault(a => a.StartsWith("--data-dir=",
                StringComparison.Ordinal));

        public static bool Isolated => argument != null;

        public static string Root =>
            Isolated ? Path.GetFullPath(argument[11..]) : Application.persistentDataPath;
    }
}
