using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HopSlash
{
    public static partial class YouTubeSource
    {
        /// <summary>
        /// Maximum accepted URL length.
        /// </summary>
        const int MaxUrlLength = 2048;

        static string Decode(string value)
        {
            // Malformed percent escapes yield null instead of throwing.
            try { return Uri.UnescapeDataString(value); }
            catch (UriFormatException) { return null; }
        }

        static readonly string[] Hosts = { "youtube.com", "www.youtube.com", "m.youtube.com", "music.youtube.com" };

        /// <summary>
        /// The 11-character video ID of an https YouTube URL in one of the forms watch?v=ID,
        /// youtu.be/ID, shorts/ID, embed/ID or live/ID; null for anything else, including another
        /// host or port, user info, a repeated v parameter, extra path parts or control characters.
        /// IDs keep their case.
        /// </summary>
        public static string VideoId(string input)
        {
            if (string.IsNullOrWhiteSpace(input) || input.Length > MaxUrlLength || input.Any(char.IsControl)
                || !Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
                || uri.UserInfo.Length > 0 || !uri.IsDefaultPort) return null;
            var host = uri.Host.ToLowerInvariant();
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Decode).ToArray();
            string id = null;
            if (host == "youtu.be") { if (segments.Length == 1) id = segments[0]; }
            else if (!Hosts.Contains(host)) return null;
            else if (segments.Length == 2 && (segments[0] == "shorts" || segments[0] == "embed" || segments[0] == "live")) id = segments[1];
            else if (segments.Length == 1 && segments[0] == "watch" && !uri.AbsolutePath.EndsWith("/"))
            {
                // Exactly one v parameter names the video; the other parameters are ignored.
                var values = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('=', 2)).Where(pair => Decode(pair[0]) == "v").ToArray();
                if (values.Length == 1 && values[0].Length == 2) id = Decode(values[0][1]);
            }
            return id != null && Regex.IsMatch(id, "\\A[A-Za-z0-9_-]{11}\\z") ? id : null;
        }

        public static string Normalize(string input)
        {
            var id = VideoId(input);
            // Returns an empty string, not null, when no video ID can be found.
            return id == null ? "" : "https://www.youtube.com/watch?v=" + id;
        }

        public static bool Same(string a, string b)
        {
            var first = VideoId(a);
            // Requires a non-null ID, so two invalid inputs never count as the same video.
            return first != null && first == VideoId(b);
        }

        /// <summary>
        /// An absent URL is allowed; a present one must contain a recognisable video ID.
        /// </summary>
        internal static bool ValidOptional(string input) =>
            string.IsNullOrEmpty(input) || VideoId(input) != null;

        public static string ValidateInput(string input)
        {
            if (VideoId(input) == null)
                throw new ArgumentException("https:// から始まるYouTube動画URLを入力してください（watch・youtu.be・shorts・embed）");
            // Returns the trimmed input as given, not the canonical form, so the original spelling
            // is kept.
            return new Uri(input.Trim()).AbsoluteUri;
        }
    }
}
