// Stand-in for the system's open-file dialog (the Windows common dialog), which this machine lacks.
// The Player answers it: its `pick PATH` command stores Answer, and the next Show returns that path
// when it names an existing file of an accepted type, else null, as a cancelled dialog does.
using System;
using System.IO;

namespace NativeDialogs
{
    public static class OpenFileDialog
    {
        public static string Answer;

        public static string Show(params string[] extensions)
        {
            string path = Answer;
            Answer = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            return Array.IndexOf(extensions, Path.GetExtension(path).ToLowerInvariant()) >= 0 ? Path.GetFullPath(path) : null;
        }
    }
}
