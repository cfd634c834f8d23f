// Stand-in for Unity's uGUI text (not the real engine): Font, TextGenerator and Text. No font files are read: every
// font uses one fixed, deterministic metric (advances by character class, full width for CJK), so layout, wrapping,
// best fit, preferred sizes and glyph quads are computed for real but do not match a particular typeface.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Text turns its fields and the canvas scale into TextGenerationSettings. TextGenerator parses
    /// rich-text tags into glyphs, breaks them into lines and, with best fit on, tries sizes
    /// downward. It then emits one quad per visible character plus cursor positions, and skips the
    /// work when the text and settings match the last call. Text divides the vertices by the canvas
    /// scale and snaps them by the first vertex before adding them to the mesh.
    /// </summary>
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
    }

    public struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    // The metric shared by every font, in units of the font size.
    internal static class FontMetric
    {
        internal const float Ascent = 0.9f, LineHeight = 1.15f;

        // East Asian wide and full-width characters take a full em.
        internal static bool IsWide(char c) =>
            (c >= '\u1100' && c <= '\u115F') || (c >= '\u2E80' && c <= '\uA4CF') || (c >= '\uAC00' && c <= '\uD7A3') ||
            (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFE30' && c <= '\uFE4F') || (c >= '\uFF00' && c <= '\uFF60') || (c >= '\uFFE0' && c <= '\uFFE6');

        internal static float Advance(char c, bool bold)
        {
            float a;
            if (IsZeroWidth(c)) return 0f;
            if (c == ' ' || c == '\u00A0') a = 0.28f;
            else if (c == '\t') a = 1.12f;
            else if (IsWide(c)) a = 1f;
            else if ("il.,:;!|'`".IndexOf(c) >= 0) a = 0.26f;
            else if ("fjrtI()[]{}\"".IndexOf(c) >= 0) a = 0.36f;
            else if (c == 'm' || c == 'w') a = 0.84f;
            else if (c == 'M' || c == 'W') a = 0.9f;
            else if (c >= 'A' && c <= 'Z') a = 0.67f;
            else if (c >= '0' && c <= '9') a = 0.56f;
            else if (c >= 'a' && c <= 'z') a = 0.53f;
            else a = 0.6f;
            return bold ? a * 1.05f : a;
        }

        // Glyph box relative to the baseline: (minY, maxY).
        internal static (float min, float max) Vertical(char c)
        {
            if (IsWide(c)) return (-0.1f, 0.84f);
            if (c >= 'A' && c <= 'Z' || c >= '0' && c <= '9') return (0f, 0.72f);
            if ("gpqy".IndexOf(c) >= 0) return (-0.21f, 0.53f);
            if (c == 'j') return (-0.21f, 0.74f);
            if ("bdfhiklt".IndexOf(c) >= 0) return (0f, 0.75f);
            if (c >= 'a' && c <= 'z') return (0f, 0.53f);
            if (c == ',' || c == ';') return (-0.14f, c == ',' ? 0.1f : 0.53f);
            if (c == '.' || c == '_') return (c == '_' ? -0.16f : 0f, c == '_' ? -0.08f : 0.1f);
            if (c == '-' || c == '~' || c == '=' || c == '+') return (0.22f, 0.42f);
            if ("()[]{}|".IndexOf(c) >= 0) return (-0.2f, 0.76f);
            return (0f, 0.72f);
        }

        // Format characters (zero-width space and joiners, BOM) and combining marks take no room.
        internal static bool IsZeroWidth(char c)
        {
            UnicodeCategory category = char.GetUnicodeCategory(c);
            return category == UnicodeCategory.Format || category == UnicodeCategory.NonSpacingMark || (c >= '\uFE00' && c <= '\uFE0F');
        }

        internal static bool IsVisible(char c) => !char.IsWhiteSpace(c) && !char.IsControl(c) && !IsZeroWidth(c);
    }

    public sealed class Font : Object
    {
        readonly HashSet<(char, int, FontStyle)> m_Requested = new HashSet<(char, int, FontStyle)>();

        public Font() { }


        /// <summary>
        /// Any character that is not a control character counts as present in this stub, whereas
        /// Unity asks the font itself, so a glyph the typeface lacks still reports true here.
        /// </summary>
        public bool HasCharacter(char c) => !char.IsControl(c);

        public void RequestCharactersInTexture(string characters, int size) => RequestCharactersInTexture(characters, size, FontStyle.Normal);
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            if (characters == null) return;
            foreach (char c in characters) m_Requested.Add((c, size, style));
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);

        // Metrics in pixels at that size, once the character was requested at that size and style.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = default;
            if (!m_Requested.Contains((ch, size, style)) || !HasCharacter(ch)) return false;
            float s = size > 0 ? size : 16;
            bool bold = style == FontStyle.Bold || style == FontStyle.BoldAndItalic;
            float advance = FontMetric.Advance(ch, bold) * s;
            var (min, max) = FontMetric.Vertical(ch);
            bool visible = FontMetric.IsVisible(ch);
            info = new CharacterInfo
            {
                advance = Mathf.RoundToInt(advance),
                minY = visible ? Mathf.RoundToInt(min * s) : 0,
                maxY = visible ? Mathf.RoundToInt(max * s) : 0,
            };
            return true;
        }
    }

    public struct TextGenerationSettings : IEquatable<TextGenerationSettings>
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;

        public bool Equals(TextGenerationSettings other) =>
            ReferenceEquals(font, other.font) && color == other.color && fontSize == other.fontSize && lineSpacing == other.lineSpacing &&
            richText == other.richText && scaleFactor == other.scaleFactor && fontStyle == other.fontStyle && textAnchor == other.textAnchor &&
            resizeTextForBestFit == other.resizeTextForBestFit && resizeTextMinSize == other.resizeTextMinSize &&
            resizeTextMaxSize == other.resizeTextMaxSize && verticalOverflow == other.verticalOverflow &&
            horizontalOverflow == other.horizontalOverflow && generationExtents == other.generationExtents && pivot == other.pivot;

        public override bool Equals(object obj) => obj is TextGenerationSettings other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(fontSize, scaleFactor, generationExtents, textAnchor, horizontalOverflow, verticalOverflow);
    }

    // Lays text out into lines and glyph quads in pixels (sizes and extents times scaleFactor), relative to the pivot
    // of the extents: four vertices per visible character, cursor positions for every character.
    public sealed class TextGenerator
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<UICharInfo> m_Characters = new List<UICharInfo>();
        string m_LastText;
        TextGenerationSettings m_LastSettings;
        bool m_HasGenerated;

        public IList<UIVertex> verts => m_Verts;
        public IList<UICharInfo> characters => m_Characters;
        public int vertexCount => m_Verts.Count;
        public int characterCountVisible { get; private set; }
        public int lineCount { get; private set; }
        public Rect rectExtents { get; private set; }

        /// <summary>
        /// The context object is ignored and nothing is logged here; Unity's PopulateWithErrors
        /// reports generation errors against that context.
        /// </summary>
        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) => Populate(str, settings);

        /// <summary>
        /// Always reports success in this stub, even with a null font or when the cached result is
        /// reused; Unity returns false when generation fails, for example without a font.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            str ??= "";
            if (m_HasGenerated && str == m_LastText && settings.Equals(m_LastSettings)) return true;
            m_LastText = str;
            m_LastSettings = settings;
            m_HasGenerated = true;
            Generate(str, settings);
            return true;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            settings.resizeTextForBestFit = false;
            Populate(str, settings);
            return rectExtents.width;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            settings.resizeTextForBestFit = false;
            Populate(str, settings);
            return rectExtents.height;
        }

        // One source character after rich-text parsing: tags are kept as invisible, zero-width characters.
        struct Glyph
        {
            public char c;
            public bool tag;
            public float sizeScale;
            public bool bold;
            public Color32? color;
        }

        static List<Glyph> Parse(string str, bool richText, bool bold)
        {
            var glyphs = new List<Glyph>(str.Length);
            var colors = new Stack<Color32>();
            var sizes = new Stack<float>();
            int boldDepth = 0;
            for (int i = 0; i < str.Length; i++)
            {
                if (richText && str[i] == '<')
                {
                    int close = str.IndexOf('>', i + 1);
                    if (close > i && TryTag(str.Substring(i + 1, close - i - 1), colors, sizes, ref boldDepth))
                    {
                        for (int j = i; j <= close; j++) glyphs.Add(new Glyph { c = str[j], tag = true, sizeScale = 1f });
                        i = close;
                        continue;
                    }
                }
                glyphs.Add(new Glyph
                {
                    c = str[i],
                    sizeScale = sizes.Count > 0 ? sizes.Peek() : -1f,
                    bold = bold || boldDepth > 0,
                    color = colors.Count > 0 ? colors.Peek() : (Color32?)null,
                });
            }
            return glyphs;
        }

        // Applies a <b>, <i>, <size=N> or <color=...> tag (or its closing form); false for anything else.
        static bool TryTag(string tag, Stack<Color32> colors, Stack<float> sizes, ref int boldDepth)
        {
            switch (tag)
            {
                case "b": boldDepth++; return true;
                case "/b": if (boldDepth == 0) return false; boldDepth--; return true;
                // Italic tags are accepted and hidden but change nothing, since no glyph is
                // slanted here (the Italic font style is likewise ignored), while Unity draws
                // italics.
                case "i": case "/i": return true;
                case "/color": if (colors.Count == 0) return false; colors.Pop(); return true;
                case "/size": if (sizes.Count == 0) return false; sizes.Pop(); return true;
            }
            if (tag.StartsWith("size=", StringComparison.Ordinal) &&
                float.TryParse(tag.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out float size))
            {
                sizes.Push(size);
                return true;
            }
            if (tag.StartsWith("color=", StringComparison.Ordinal) && TryParseColor(tag.Substring(6).Trim('"'), out Color32 color))
            {
                colors.Push(color);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only these names are known, fewer than Unity accepts, so a tag such as
        /// &lt;color=lime&gt; fails here and stays as visible text.
        /// </summary>
        static bool TryParseColor(string value, out Color32 color)
        {
            color = default;
            switch (value.ToLowerInvariant())
            {
                case "red": color = new Color32(255, 0, 0, 255); return true;
                case "green": color = new Color32(0, 128, 0, 255); return true;
                case "blue": color = new Color32(0, 0, 255, 255); return true;
                case "white": color = new Color32(255, 255, 255, 255); return true;
                case "black": color = new Color32(0, 0, 0, 255); return true;
                case "yellow": color = new Color32(255, 255, 0, 255); return true;
                case "cyan": case "aqua": color = new Color32(0, 255, 255, 255); return true;
                case "magenta": case "fuchsia": color = new Color32(255, 0, 255, 255); return true;
                case "grey": case "gray": color = new Color32(128, 128, 128, 255); return true;
                case "orange": color = new Color32(255, 165, 0, 255); return true;
            }
            if (!value.StartsWith("#")) return false;
            string hex = value.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = new System.Text.StringBuilder();
                foreach (char h in hex) expanded.Append(h).Append(h);
                hex = expanded.ToString();
            }
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba)) return false;
            if (hex.Length == 6) rgba = (rgba << 8) | 0xFF;
            color = new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
            return true;
        }

        struct Line
        {
            public int start, end;   // glyph range [start, end)
            public float width;      // advance of the glyphs, trailing spaces excluded
            public float height;     // line height of its largest size
        }

        // Breaks at newlines and, when wrapping, before the glyph that would pass the width: after the last space or
        // next to a wide character when there is one, else right there.
        static List<Line> BreakLines(List<Glyph> glyphs, float size, float maxWidth, bool wrap)
        {
            var lines = new List<Line>();
            int start = 0;
            while (true)
            {
                float x = 0, height = 0;
                int breakAt = -1, end = start;
                bool newline = false;
                for (; end < glyphs.Count; end++)
                {
                    Glyph g = glyphs[end];
                    if (g.tag) continue;
                    if (g.c == '\n') { newline = true; break; }
                    float s = g.sizeScale > 0 ? g.sizeScale : size;
                    float advance = FontMetric.Advance(g.c, g.bold) * s;
                    if (wrap && x + advance > maxWidth + 0.001f && end > start && g.c != ' ')
                    {
                        // A word longer than a whole line is broken where it stands instead of starting a new line.
                        end = breakAt > start && WordWidth(glyphs, breakAt, size) <= maxWidth ? breakAt : end;
                        break;
                    }
                    height = Mathf.Max(height, s * FontMetric.LineHeight);
                    x += advance;
                    if (g.c == ' ' || g.c == '\u200B') breakAt = end + 1;
                    else if (end + 1 < glyphs.Count && (FontMetric.IsWide(g.c) || FontMetric.IsWide(glyphs[end + 1].c))) breakAt = end + 1;
                }
                var line = new Line { start = start, end = end, height = height > 0 ? height : size * FontMetric.LineHeight };
                line.width = Measure(glyphs, start, end, size);
                lines.Add(line);
                if (end >= glyphs.Count) break;
                start = newline ? end + 1 : end;
                if (newline && start >= glyphs.Count) { lines.Add(new Line { start = start, end = start, height = size * FontMetric.LineHeight }); break; }
            }
            return lines;
        }

        // Width of the unbreakable run starting at from (up to a space, zero-width space, newline or wide character).
        static float WordWidth(List<Glyph> glyphs, int from, float size)
        {
            float width = 0;
            for (int i = from; i < glyphs.Count; i++)
            {
                Glyph g = glyphs[i];
                if (g.tag) continue;
                if (g.c == ' ' || g.c == '\u200B' || g.c == '\n' || (i > from && FontMetric.IsWide(g.c))) break;
                width += FontMetric.Advance(g.c, g.bold) * (g.sizeScale > 0 ? g.sizeScale : size);
                if (FontMetric.IsWide(g.c)) break;
            }
            return width;
        }

        static float Measure(List<Glyph> glyphs, int start, int end, float size)
        {
            int last = end;
            while (last > start && (glyphs[last - 1].tag || glyphs[last - 1].c == ' ')) last--;
            float width = 0;
            for (int i = start; i < last; i++)
                if (!glyphs[i].tag) width += FontMetric.Advance(glyphs[i].c, glyphs[i].bold) * (glyphs[i].sizeScale > 0 ? glyphs[i].sizeScale : size);
            return width;
        }

        static float BlockHeight(List<Line> lines, int count, float spacing)
        {
            float h = 0;
            for (int i = 0; i < count; i++) h += i < count - 1 ? lines[i].height * spacing : lines[i].height;
            return h;
        }

        void Generate(string str, TextGenerationSettings settings)
        {
            m_Verts.Clear();
            m_Characters.Clear();
            float scale = settings.scaleFactor > 0 ? settings.scaleFactor : 1f;
            Vector2 extents = settings.generationExtents * scale;
            bool wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && extents.x > 0;
            bool bold = settings.fontStyle == FontStyle.Bold || settings.fontStyle == FontStyle.BoldAndItalic;
            float spacing = settings.lineSpacing;
            var glyphs = Parse(str, settings.richText, bold);

            int fontSize = settings.fontSize > 0 ? settings.fontSize : 14;
            if (settings.resizeTextForBestFit)
            {
                // The largest size from max down to min whose lines fit the extents.
                int size = Mathf.Max(settings.resizeTextMaxSize, settings.resizeTextMinSize);
                for (; size > settings.resizeTextMinSize; size--)
                {
                    List<Line> trial = BreakLines(ScaleRich(glyphs, scale), size * scale, extents.x, wrap);
                    bool fitsWidth = true;
                    foreach (Line l in trial) fitsWidth &= l.width <= extents.x + 0.001f;
                    if (fitsWidth && BlockHeight(trial, trial.Count, spacing) <= extents.y + 0.001f) break;
                }
                fontSize = size;
            }
            float px = fontSize * scale;
            glyphs = ScaleRich(glyphs, scale);
            List<Line> lines = BreakLines(glyphs, px, extents.x, wrap);

            // Truncate drops the lines that do not fit the height entirely.
            int shown = lines.Count;
            if (settings.verticalOverflow == VerticalWrapMode.Truncate)
                while (shown > 0 && BlockHeight(lines, shown, spacing) > extents.y + 0.001f) shown--;
            if (str.Length == 0) shown = 0;

            var area = new Rect(-settings.pivot.x * extents.x, -settings.pivot.y * extents.y, extents.x, extents.y);
            float blockHeight = BlockHeight(lines, shown, spacing);
            int anchor = (int)settings.textAnchor;
            int column = anchor % 3, row = anchor / 3;
            float top = row == 0 ? area.yMax : row == 1 ? area.center.y + blockHeight * 0.5f : area.yMin + blockHeight;
            float maxWidth = 0;
            Color32 baseColor = settings.color;

            float lineTop = top;
            int visibleEnd = shown > 0 ? lines[shown - 1].end : 0;
            for (int li = 0; li < lines.Count; li++)
            {
                Line line = lines[li];
                bool displayed = li < shown;
                float x = column == 0 ? area.xMin : column == 1 ? area.center.x - line.width * 0.5f : area.xMax - line.width;
                float baseline = lineTop - line.height * (FontMetric.Ascent / FontMetric.LineHeight);
                if (displayed) maxWidth = Mathf.Max(maxWidth, line.width);
                int next = li + 1 < lines.Count ? lines[li + 1].start : glyphs.Count;
                for (int i = line.start; i < next; i++)
                {
                    Glyph g = glyphs[i];
                    float s = g.sizeScale > 0 ? g.sizeScale : px;
                    float advance = g.tag || g.c == '\n' ? 0 : FontMetric.Advance(g.c, g.bold) * s;
                    m_Characters.Add(new UICharInfo { cursorPos = new Vector2(x, lineTop), charWidth = displayed ? advance : 0 });
                    if (displayed && i < line.end && !g.tag && FontMetric.IsVisible(g.c))
                    {
                        var (min, max) = FontMetric.Vertical(g.c);
                        Color32 c = g.color ?? baseColor;
                        if (g.color.HasValue) c.a = (byte)(c.a * baseColor.a / 255);
                        AddQuad(x + advance * 0.06f, x + advance * 0.94f, baseline + min * s, baseline + max * s, c);
                    }
                    x += advance;
                }
                if (displayed) lineTop -= line.height * spacing;
            }
            lineCount = shown;
            // The end-of-text cursor.
            if (glyphs.Count > 0)
                m_Characters.Add(new UICharInfo { cursorPos = m_Characters.Count > 0 ? m_Characters[m_Characters.Count - 1].cursorPos + new Vector2(m_Characters[m_Characters.Count - 1].charWidth, 0) : new Vector2(area.xMin, top), charWidth = 0 });
            characterCountVisible = shown == lines.Count ? str.Length : visibleEnd;
            float left = column == 0 ? area.xMin : column == 1 ? area.center.x - maxWidth * 0.5f : area.xMax - maxWidth;
            rectExtents = new Rect(left, top - blockHeight, maxWidth, blockHeight);
        }

        // Rich-text sizes are in unscaled units; the layout works in pixels.
        static List<Glyph> ScaleRich(List<Glyph> glyphs, float scale)
        {
            if (scale == 1f) return glyphs;
            var scaled = new List<Glyph>(glyphs.Count);
            foreach (Glyph g in glyphs)
            {
                Glyph copy = g;
                if (copy.sizeScale > 0 && !copy.tag) copy.sizeScale *= scale;
                scaled.Add(copy);
            }
            return scaled;
        }

        void AddQuad(float xMin, float xMax, float yMin, float yMax, Color32 color)
        {
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            v.position = new Vector3(xMin, yMax); v.uv0 = new Vector2(0, 1); m_Verts.Add(v);
            v.position = new Vector3(xMax, yMax); v.uv0 = new Vector2(1, 1); m_Verts.Add(v);
            v.position = new Vector3(xMax, yMin); v.uv0 = new Vector2(1, 0); m_Verts.Add(v);
            v.position = new Vector3(xMin, yMin); v.uv0 = new Vector2(0, 0); m_Verts.Add(v);
        }
    }
}

namespace UnityEngine.UI
{
    // Text laid out by a TextGenerator at the canvas scale and drawn as one quad per visible character.
    public class Text : MaskableGraphic
    {
        string m_Text = "";
        Font m_Font;
        int m_FontSize = 14;
        FontStyle m_FontStyle = FontStyle.Normal;
        float m_LineSpacing = 1f;
        bool m_RichText = true;
        TextAnchor m_Alignment = TextAnchor.UpperLeft;
        HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        bool m_BestFit;
        int m_MinSize = 10;
        int m_MaxSize = 40;
        TextGenerator m_TextCache;
        TextGenerator m_TextCacheForLayout;

        public virtual string text
        {
            get => m_Text;
            // A changed non-empty text only marks the vertices dirty in this stub; Unity also
            // calls SetLayoutDirty, so layout groups here are not told to re-measure.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_Text)) return;
                    m_Text = "";
                    SetVerticesDirty();
                }
                else if (m_Text != value)
                {
                    m_Text = value;
                    SetVerticesDirty();
                }
            }
        }

        /// <summary>
        /// Unity also re-registers the text with its font-update tracking when the font changes;
        /// this stub only marks everything dirty.
        /// </summary>
        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set => Set(ref m_FontSize, value); }
        public FontStyle fontStyle { get => m_FontStyle; set => Set(ref m_FontStyle, value); }
        public float lineSpacing { get => m_LineSpacing; set => Set(ref m_LineSpacing, value); }
        public bool supportRichText { get => m_RichText; set => Set(ref m_RichText, value); }
        public TextAnchor alignment { get => m_Alignment; set => Set(ref m_Alignment, value); }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set => Set(ref m_HorizontalOverflow, value); }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set => Set(ref m_VerticalOverflow, value); }
        public bool resizeTextForBestFit { get => m_BestFit; set => Set(ref m_BestFit, value); }
        public int resizeTextMinSize { get => m_MinSize; set => Set(ref m_MinSize, value); }
        public int resizeTextMaxSize { get => m_MaxSize; set => Set(ref m_MaxSize, value); }

        /// <summary>
        /// Only the vertices are marked dirty; in Unity, setters such as fontSize also call
        /// SetLayoutDirty.
        /// </summary>
        void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            SetVerticesDirty();
        }

        public TextGenerator cachedTextGenerator => m_TextCache ??= new TextGenerator();
        public TextGenerator cachedTextGeneratorForLayout => m_TextCacheForLayout ??= new TextGenerator();

        public override Texture mainTexture
        {
            // The font's material texture is never consulted here, unlike Unity, which prefers it
            // over m_Material when it exists.
            get
            {
                if (m_Material) return m_Material.mainTexture;
                return base.mainTexture;
            }
        }

        // Generator pixels per canvas unit: the canvas scale for dynamic fonts.
        public float pixelsPerUnit
        {
            // Every font is treated as dynamic here; for a non-dynamic font with positive sizes,
            // Unity returns the font's size divided by fontSize instead of the canvas scale.
            get
            {
                Canvas c = canvas;
                return c ? c.scaleFactor : 1f;
            }
        }

        public float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;

        public float preferredHeight =>
            cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(GetPixelAdjustedRect().size.x, 0f))) / pixelsPerUnit;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            generationExtents = extents,
            fontSize = m_FontSize,
            resizeTextMinSize = m_MinSize,
            resizeTextMaxSize = m_MaxSize,
            textAnchor = m_Alignment,
            scaleFactor = pixelsPerUnit,
            color = color,
            font = m_Font,
            pivot = rectTransform ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
            richText = m_RichText,
            lineSpacing = m_LineSpacing,
            fontStyle = m_FontStyle,
            resizeTextForBestFit = m_BestFit,
            horizontalOverflow = m_HorizontalOverflow,
            verticalOverflow = m_VerticalOverflow,
        };

        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            // Unity returns at once when the font is null; this stub lays out and draws the text
            // without a font.
            var settings = GetGenerationSettings(rectTransform.rect.size);
            if (m_Font) m_Font.RequestCharactersInTexture(m_Text, m_FontSize, m_FontStyle);
            cachedTextGenerator.PopulateWithErrors(m_Text, settings, gameObject);
            IList<UIVertex> verts = cachedTextGenerator.verts;
            toFill.Clear();
            if (verts.Count == 0) return;
            float unitsPerPixel = 1f / pixelsPerUnit;
            Vector2 roundingOffset = new Vector2(verts[0].position.x, verts[0].position.y) * unitsPerPixel;
            roundingOffset = PixelAdjustPoint(roundingOffset) - roundingOffset;
            var quad = new UIVertex[4];
            for (int i = 0; i + 3 < verts.Count; i += 4)
            {
                for (int k = 0; k < 4; k++)
                {
                    quad[k] = verts[i + k];
                    Vector3 p = quad[k].position * unitsPerPixel;
                    quad[k].position = new Vector3(p.x + roundingOffset.x, p.y + roundingOffset.y, p.z);
                }
                toFill.AddUIVertexQuad(quad);
            }
        }
    }
}
