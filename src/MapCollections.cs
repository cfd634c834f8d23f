/*
 * Keeps user-named collections of song ids in collections.json under the game storage root. Load
 * repairs null lists and falls back to an empty library on any error; each change saves at once.
 * The file is replaced atomically, keeping a .bak copy. The same file also defines MapEdgeLight, a
 * glass surface that draws with one shared edge-light material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HopSlash
{
    [Serializable] public class MapCollection
    {
        public string id;
        public string name;
        public List<string> songIds = new List<string>();
    }
    [Serializable] public class MapCollections
    {
        public List<MapCollection> items = new List<MapCollection>();
        public static string FilePath => Path.Combine(GameStorage.Root, "collections.json");
        public static MapCollections Load()
        {
            try
            {
                // A missing file gives an empty library, and null lists left by JSON parsing are
                // replaced so callers can use them directly.
                var value = File.Exists(FilePath)
                    ? JsonUtility.FromJson<MapCollections>(File.ReadAllText(FilePath)) : new MapCollections();
                if (value.items == null) value.items = new List<MapCollection>();
                foreach (var item in value.items) if (item.songIds == null) item.songIds = new List<string>();
                return value;
            }
            catch (Exception e)
            {
                // Unreadable or malformed JSON is logged as a warning and gives an empty library
                // instead of throwing.
                Debug.LogWarning("Collection library: " + e.Message);
                return new MapCollections();
            }
        }
        public void Save()
        {
            // The temporary file is written completely before it takes the place of the real one.
            // File.Replace needs an existing target, so the first save is a move.
            string temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonUtility.ToJson(this, true));
            if (File.Exists(FilePath)) File.Replace(temporary, FilePath, FilePath + ".bak");
            else File.Move(temporary, FilePath);
        }
        /// <summary>
        /// Trims the name and keeps at most 64 characters; null, empty or whitespace-only input
        /// gives null, and "  Rock  " becomes "Rock".
        /// </summary>
        static string Clean(string name) => string.IsNullOrWhiteSpace(name) ? null
            : name.Trim().Substring(0, Math.Min(64, name.Trim().Length));
        public MapCollection Create(string name)
        {
            name = Clean(name);
            // Names are unique regardless of case, so "rock" is refused when "Rock" exists, and
            // null is returned.
            if (name == null || items.Any(c =>
                string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase))) return null;
            var result = new MapCollection { id = Guid.NewGuid().ToString("N"), name = name };
            items.Add(result);
            Save();
            return result;
        }
        public bool Rename(MapCollection item, string name)
        {
            name = Clean(name);
            if (name == null || !items.Contains(item)) return false;
            // Only other collections are compared, so an item can be renamed to a new casing of
            // its own name.
            if (items.Any(c => c != item && string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase)))
                return false;
            item.name = name;
            Save();
            return true;
        }
        public void Remove(MapCollection item)
        {
            items.Remove(item);
            Save();
        }
        public void SetMembership(MapCollection item, string songId, bool included)
        {
            if (!items.Contains(item) || string.IsNullOrEmpty(songId)) return;
            // All copies of the id are removed first, so the id is listed at most once;
            // re-including it moves it to the end.
            item.songIds.RemoveAll(id => id == songId);
            if (included) item.songIds.Add(songId);
            Save();
        }
    }
    public sealed class MapEdgeLight : GlassSurface
    {
        /// <summary>
        /// One material, created lazily from the MapEdgeLight shader, is shared by every instance.
        /// </summary>
        static Material edge;
        protected override void OnEnable()
        {
            base.OnEnable();
            if (!edge) edge = new Material(Resources.Load<Shader>("MapEdgeLight"));
            material = edge;
            // The edge light is kept out of UI raycasts, so it never blocks clicks on elements
            // behind it.
            raycastTarget = false;
        }
    }
}
