/*
 * Shared multiplayer data types. The player's profile is stored as JSON in GamePrefs. A room's
 * settings hold a queue of maps built from local songs, plus the rules for validating and starting
 * a room. Each validator returns an empty string on success and otherwise a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HopSlash
{
    /// <summary>End-of-song proof. Only these fields are admitted by the Authority.</summary>
    public sealed class MultiplayerResult
    {
        public string memberId;
        public string name;
        public string avatarPath;
        public long score;
        /// <summary>
        /// Accuracy starts at 100, so a result with no judged notes reads as perfect.
        /// </summary>
        public float accuracy = 100f;
        public int combo, maxCombo;
        public bool finished, failed, left;
    }
    [Serializable]
    public sealed class MultiplayerProfile
    {
        public string name="", avatarPath="";
        /// <summary>
        /// Length counts text elements, not chars, so a multi-char emoji counts as one of the 20.
        /// Null is treated as empty, and any control character is rejected.
        /// </summary>
        public static string NameError(string value){var s=(value??"").Trim(); return new System.Globalization.StringInfo(s).LengthInTextElements is >=1 and <=20 && !s.Any(char.IsControl)?"":"名前は1〜20文字で入力してください";}
        /// <summary>
        /// A missing key yields "{}", and unparsable JSON is caught; both give a fresh empty
        /// profile.
        /// </summary>
        public static MultiplayerProfile Load(){try{return JsonUtility.FromJson<MultiplayerProfile>(GamePrefs.GetString("HopSlash.Multi.Profile","{}"))??new MultiplayerProfile();}catch{return new MultiplayerProfile();}}
        /// <summary>
        /// The name is trimmed before being written, which matches how NameError measures it.
        /// </summary>
        public void Save(){name=(name??"").Trim(); GamePrefs.SetString("HopSlash.Multi.Profile",JsonUtility.ToJson(this)); GamePrefs.Save();}
    }
    [Serializable]
    public sealed class RoomMap
    {
        public string id, songId, addedById, addedByName, title, artist, packageHash, coverHash, audioHash, chartHash, metadataHash, youtubeUrl;
        [NonSerialized] public string artworkPath;
        public long packageBytes, metadataBytes;
        public float duration;
        public int difficulty, difficultyMask = 255;
        public PlayMods mods;
        /// <summary>
        /// Duration uses the analysis value first, then the clip length, then 0 if neither exists.
        /// </summary>
        public static RoomMap From(SongEntry song,int difficulty,GameSettings settings)=> new(){songId=song.id,title=song.title,artworkPath=song.imagePath,youtubeUrl=song.youtubeUrl,difficulty=difficulty,difficultyMask=song.difficultyMask,duration=song.analysis?.duration??(song.clip?song.clip.length:0),mods=ModRules.From(settings)};
    }
    [Serializable]
    public sealed class HostRoomSettings
    {
        public string name="", password=""; public int playerLimit; public RoomStartMode startMode;
        public List<RoomMap> queue=new();
        /// <summary>
        /// A playerLimit of 0 means unlimited, which caps at 64.
        /// </summary>
        public int Capacity=>playerLimit==0?64:playerLimit;
        /// <summary>
        /// Checks run in order and only the first failure is returned. The password may be empty,
        /// but only lowercase ASCII letters and digits are allowed.
        /// </summary>
        public string Validate(){if(string.IsNullOrWhiteSpace(name)||new System.Globalization.StringInfo(name.Trim()).LengthInTextElements>64)return "部屋の名前は1〜64文字で入力してください";if(playerLimit!=0&&(playerLimit<2||playerLimit>64))return "プレイヤー数は2〜64人、無制限は空欄で指定してください";if(!Regex.IsMatch(password??"","\\A[a-z0-9]{0,64}\\z"))return "パスワードは数字と小文字の英字で入力してください（64文字以内）";if(queue.Count==0)return "マップを1曲以上追加してください";return "";}
        /// <summary>
        /// When startMode is the enum's zero value, the host may start without everyone ready.
        /// All() over an empty ready list is true.
        /// </summary>
        public bool CanStart(bool host,IEnumerable<bool> ready)=>host&&queue.Count>0&&(startMode==0||ready.All(x=>x));
        public bool AutoStart(IEnumerable<bool> ready)=>startMode==RoomStartMode.AllReady&&queue.Count>0&&ready.All(x=>x);
    }
    [Serializable]
    public sealed class RoomListing
    {
        public string id, ownerId, name, hostName, songTitle;
        [NonSerialized] public string[] avatarHashes=Array.Empty<string>();
        [NonSerialized] public string[] avatarPaths=Array.Empty<string>();
        [NonSerialized] public string coverHash, hostAvatarHash;
        public bool locked, playing; public int members,limit;public RoomStartMode startMode;
        public float averageDifficulty;
        [NonSerialized] public string artworkPath;
        [NonSerialized] public string hostAvatarPath;
        /// <summary>
        /// For example, 3 members with limit 8 gives "3 / 8", and with limit 0 gives "3".
        /// </summary>
        public string CountLabel=>limit!=0?members+" / "+limit:members.ToString();
    }
}
