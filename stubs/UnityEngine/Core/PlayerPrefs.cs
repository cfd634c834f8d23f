// Stand-in for Unity's PlayerPrefs (not the real engine): typed key/value pairs kept in one text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object s_Lock = new object();
        static Dictionary<string, object> s_Values;
        static string s_FilePath;

        /// <summary>The file the preferences live in; the host sets it (default: PlayerPrefs.txt in persistentDataPath).
        /// Setting it drops what was loaded so the next access reads the new file.</summary>
        public static string filePath
        {
            get => s_FilePath ?? Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
            set { lock (s_Lock) { s_FilePath = value; s_Values = null; } }
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue) => Get(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Get(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue) => Get(key, out object v) && v is string s ? s : defaultValue;
        public static void DeleteKey(string key) { lock (s_Lock) Values().Remove(key); }

        /// <summary>
        /// Writes every pair to one text file through a temporary file moved into place, and in
        /// this class only this method writes; Unity stores preferences per platform, in the
        /// registry on Windows and a plist on macOS, and also saves them on quit.
        /// </summary>
        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Values == null) return;
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, object> pair in s_Values)
                {
                    char kind = pair.Value is int ? 'i' : pair.Value is float ? 'f' : 's';
                    string text = pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                        : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                    sb.Append(kind).Append(' ').Append(Uri.EscapeDataString(pair.Key)).Append(' ').Append(Uri.EscapeDataString(text)).Append('\n');
                }
                string path = filePath;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path + ".tmp", sb.ToString());
                File.Move(path + ".tmp", path, true);
            }
        }

        static void Set(string key, object value) { lock (s_Lock) Values()[key] = value; }
        static bool Get(string key, out object value) { lock (s_Lock) return Values().TryGetValue(key, out value); }

        static Dictionary<string, object> Values()
        {
            if (s_Values != null) return s_Values;
            s_Values = new Dictionary<string, object>();
            string path = filePath;
            if (!File.Exists(path)) return s_Values;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split(' ');
                if (parts.Length != 3) continue;
                string key = Uri.UnescapeDataString(parts[1]), text = Uri.UnescapeDataString(parts[2]);
                switch (parts[0])
                {
                    case "i": if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) s_Values[key] = i; break;
                    case "f": if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) s_Values[key] = f; break;
                    default: s_Values[key] = text; break;
                }
            }
            return s_Values;
        }
    }
}
