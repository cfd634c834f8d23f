/*
 * Reads and writes settings through Unity's PlayerPrefs, unless GameStorage reports an isolated
 * data directory. In that case every call goes to a key/value list kept in preferences.json under
 * that directory. The list is loaded lazily on first use and kept for the rest of the process.
 * Setters and DeleteKey change only memory, and nothing reaches the file until Save. Integers and
 * floats are stored there as invariant-culture strings, so a key holds one value whatever its
 * type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace HopSlash
{
    /// <summary>Small PlayerPrefs-compatible settings store with an isolated dev mode.</summary>
    public static class GamePrefs
    {
        [Serializable]
        private class Entry
        {
            public string key, value;
        }

        [Serializable]
        private class Store
        {
            public List<Entry> entries = new();
        }

        private static Store data;
        private static string PathName => Path.Combine(GameStorage.Root, "preferences.json");

        /// <summary>
        /// Creates the directory before the first read so that Save can later write into it. The
        /// file is parsed once and never re-read.
        /// </summary>
        private static Store Data
        {
            get
            {
                if (data != null)
                    return data;
                Directory.CreateDirectory(GameStorage.Root);
                data = File.Exists(PathName)
                    ? JsonUtility.FromJson<Store>(File.ReadAllText(PathName))
                    : new Store();
                return data;
            }
        }

        public static string GetString(string key, string fallback = "") =>
            !GameStorage.Isolated ? PlayerPrefs.GetString(key, fallback)
            : Data.entries.Find(e => e.key == key)?.value ?? fallback;

        /// <summary>
        /// A missing key yields an empty string, which fails to parse and returns the fallback. A
        /// stored value that isn't an integer returns the fallback too.
        /// </summary>
        public static int GetInt(string key, int fallback = 0) =>
            !GameStorage.Isolated ? PlayerPrefs.GetInt(key, fallback)
            : int.TryParse(GetString(key), out int value) ? value : fallback;

        public static float GetFloat(string key, float fallback = 0f) =>
            !GameStorage.Isolated ? PlayerPrefs.GetFloat(key, fallback)
            : float.TryParse(GetString(key), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float value) ? value : fallback;

        public static void SetString(string key, string value)
        {
            if (!GameStorage.Isolated)
            {
                PlayerPrefs.SetString(key, value);
                return;
            }

            // Updates the first entry with the key or appends a new one, so keys stay unique as
            // long as they are written only through here.
            Entry entry = Data.entries.Find(e => e.key == key);
            if (entry == null)
                Data.entries.Add(new Entry { key = key, value = value });
            else
                entry.value = value;
        }

        public static void SetInt(string key, int value)
        {
            if (GameStorage.Isolated)
                SetString(key, value.ToString(CultureInfo.InvariantCulture));
            else
                PlayerPrefs.SetInt(key, value);
        }

        public static void SetFloat(string key, float value)
        {
            if (GameStorage.Isolated)
                SetString(key, value.ToString(CultureInfo.InvariantCulture));
            else
                PlayerPrefs.SetFloat(key, value);
        }

        public static void DeleteKey(string key)
        {
            if (GameStorage.Isolated)
                Data.entries.RemoveAll(e => e.key == key);
            else
                PlayerPrefs.DeleteKey(key);
        }

        public static void Save()
        {
            if (GameStorage.Isolated)
                File.WriteAllText(PathName, JsonUtility.ToJson(Data, true));
            else
                PlayerPrefs.Save();
        }
    }
}
