/*
 * Decides which audio files belong to a profile's library and whether songs still use them. Paths
 * are compared and checked in full-path form, ignoring case. Ownership needs a .wav, .mp3 or .ogg
 * extension, a location under Songs or Online/InstalledMaps, and no reparse point on any existing
 * file or folder on the way up. Malformed paths and I/O or access exceptions give false or null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HopSlash
{
 static class LibraryAudioStorage
 {
  internal static bool SamePath(string left,string right)
  {
   if(string.IsNullOrEmpty(left)||string.IsNullOrEmpty(right))return false;
   try{return string.Equals(Path.GetFullPath(left),Path.GetFullPath(right),StringComparison.OrdinalIgnoreCase);}
   catch(Exception error)when(error is ArgumentException||error is NotSupportedException||error is IOException){return false;}
  }
  internal static string OwnedAudioPath(string path,string profileRoot)
  {
   if(string.IsNullOrEmpty(path)||string.IsNullOrEmpty(profileRoot))return null;
   try
   {
    string full=Path.GetFullPath(path),profile=Path.GetFullPath(profileRoot);string extension=Path.GetExtension(full).ToLowerInvariant();
    if(extension!=".wav"&&extension!=".mp3"&&extension!=".ogg")return null;
    // The trailing separator keeps the prefix test to children only: for profile C:\P,
    // C:\P\SongsOld\a.wav does not start with C:\P\Songs\ and is rejected.
    string songs=Path.GetFullPath(Path.Combine(profile,"Songs"))+Path.DirectorySeparatorChar,maps=Path.GetFullPath(Path.Combine(profile,"Online","InstalledMaps"))+Path.DirectorySeparatorChar;
    if(!full.StartsWith(songs,StringComparison.OrdinalIgnoreCase)&&!full.StartsWith(maps,StringComparison.OrdinalIgnoreCase))return null;
    // GetDirectoryName returns null at the root, which ends the loop; a symlink or junction
    // anywhere on the chain rejects the path.
    for(string at=full;!string.IsNullOrEmpty(at);at=Path.GetDirectoryName(at))if((File.Exists(at)||Directory.Exists(at))&&(File.GetAttributes(at)&FileAttributes.ReparsePoint)!=0)return null;
    return full;
   }
   catch(Exception error)when(error is ArgumentException||error is NotSupportedException||error is IOException||error is UnauthorizedAccessException){return null;}
  }
  internal static bool Referenced(string path,IEnumerable<SongEntry> songs)
  { return songs.Any(song=>song!=null&&SamePath(song.path,path)); }
 }
}
