using System;
using System.Collections.Generic;

namespace HopSlash
{
    /// <summary>
    /// Root/library.json: the saved maps, and the ids of maps the player deleted so bundled songs
    /// stay removed across launches.
    /// </summary>
    [Serializable]
    public sealed class LibraryManifest
    {
        public List<SongEntry> songs = new List<SongEntry>();
        public List<string> deletedIds = new List<string>();
    }
}
