/*
 * Deletes the oldest hash-named ZIPs in `Online/MapPackages` under the profile root until their
 * total fits within 64 MiB. The startup path skips this in the editor and when another HopSlash
 * process is running, and it logs expected I/O failures as warnings. `Trim` does nothing when the
 * cache path leaves the profile or passes through a reparse point.
 */
using System;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;

namespace HopSlash
{
    // Clears only the disposable receiver ZIPs at the process boundary.
    internal static class TransferCacheStorage
    {
        /// <summary>
        /// 64 MiB, which is 67,108,864 bytes.
        /// </summary>
        internal const long StartupBudget = 64L * 1024L * 1024L;

        internal static void TrimAtStartup()
        {
            if (UnityEngine.Application.isEditor) return;
            Process[] processes = Array.Empty<Process>();
            try
            {
                processes = Process.GetProcessesByName("HopSlash");
                using var current = Process.GetCurrentProcess();
                // The list includes this process, so only a different `Id` counts as another
                // instance.
                if (processes.Any(instance => instance.Id != current.Id))
                    return; // Another running instance may be using the shared cache.
                long removed = Trim(GameStorage.Root, StartupBudget);
                if (removed > 0) UnityEngine.Debug.Log(
                    $"HopSlash removed {removed} bytes of old transfer ZIP cache; saved audio and maps are unchanged.");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                || error is Win32Exception || error is InvalidOperationException || error is NotSupportedException)
            {
                UnityEngine.Debug.LogWarning("Could not trim transfer cache: " + error.GetType().Name);
            }
            finally
            {
                // Every `Process` handle from the lookup is released, even after an early return
                // or an exception.
                foreach (var process in processes) process.Dispose();
            }
        }

        internal static long Trim(string profileRoot, long byteLimit)
        {
            // A limit of zero removes every eligible ZIP.
            if (byteLimit < 0) throw new ArgumentOutOfRangeException(nameof(byteLimit));
            // Trimming the separator lets the prefix check append exactly one.
            string profile = Path.GetFullPath(profileRoot).TrimEnd(Path.DirectorySeparatorChar);
            string cache = Path.GetFullPath(Path.Combine(profile, "Online", "MapPackages"));
            if (!cache.StartsWith(profile + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !Directory.Exists(cache)) return 0;
            // The validated local-data chain never crosses a reparse point.
            for (string? scan = cache; !string.IsNullOrEmpty(scan); scan = Path.GetDirectoryName(scan))
                if ((File.GetAttributes(scan) & FileAttributes.ReparsePoint) != 0) return 0;
            // Only top-level, hash-named .zip files that are not links are eligible. They are
            // sorted oldest first, with the name breaking ties so the order is deterministic.
            var files = Directory.EnumerateFiles(cache, "*.zip", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(file => LobbyMapTransfer.IsHash(Path.GetFileNameWithoutExtension(file.Name))
                    && file.Extension == ".zip" && (file.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderBy(file => file.LastWriteTimeUtc).ThenBy(file => file.Name, StringComparer.Ordinal).ToArray();
            // For example, files of 40, 30 and 20 MB total 90 MB against a 64 MB limit. The oldest
            // is deleted, leaving 50, and the loop stops with 40 MB removed.
            long size = files.Sum(file => file.Length), removed = 0;
            foreach (var file in files)
            {
                if (size <= byteLimit) break;
                try
                {
                    // A fresh `FileInfo` re-reads attributes and length just before deletion,
                    // because the sorted snapshot may be stale.
                    var current = new FileInfo(file.FullName);
                    if ((current.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // A locked file throws before `size` changes, so the loop moves on to newer
                    // files.
                    long length = current.Length; File.Delete(current.FullName);
                    size -= length; removed += length;
                }
                catch (IOException) { /* the file is locked or in use */ }
                catch (UnauthorizedAccessException) { /* permissions vary by machine */ }
            }
            // Returns only the bytes actually deleted.
            return removed;
        }
    }
}
