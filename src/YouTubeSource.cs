using System;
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
