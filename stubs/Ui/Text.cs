// Stand-in for the engine's text package (TMPro): UI text components, font assets and their settings enums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Unlike TextMesh Pro, whose values combine horizontal and vertical flags, these are numbered
    /// in order, and the justified, flush, baseline and midline kinds are missing.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }

    /// <summary>
    /// TextMesh Pro's Superscript, Subscript and Highlight styles are missing here.
    /// </summary>
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap
    }

    // A font holds Basic Latin and Latin-1 glyphs, plus any characters added to it.
    public partial class TMP_FontAsset : UnityEngine.Object
    {
        private readonly HashSet<char> added = new HashSet<char>();

        /// <summary>
        /// searchFallbacks is ignored, and tryAddCharacter makes any character count as present
        /// from then on.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            character >= ' ' && character <= '~' || character >= '\u00A0' && character <= '\u00FF' || added.Contains(character) ||
            tryAddCharacter && added.Add(character);
    }

    public static partial class TMP_Settings
    {
        private static TMP_FontAsset defaultFont;

        public static TMP_FontAsset defaultFontAsset
        {
            get => defaultFont ??= new TMP_FontAsset { name = "LiberationSans SDF" };
            set => defaultFont = value;
        }
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }

        // Size the text needs inside width x height: each character half the font size wide, each
        // line 1.2 font sizes high; with wrapping, long lines break at the width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            float advance = fontSize * 0.5f;
            float room = width - margin.x - margin.z;
            bool wrap = textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace && room > 0 && !float.IsInfinity(room);
            float[] lines = plain.Replace("\r", "").Split('\n').Select(x => x.Length * advance).ToArray();
            int rows = lines.Sum(x => wrap && x > room ? (int)Math.Ceiling(x / room) : 1);
            float widest = lines.Max();
            return new Vector2((wrap ? Math.Min(widest, room) : widest) + margin.x + margin.z, rows * fontSize * 1.2f + margin.y + margin.w);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
