// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TextMeshPro, font assets, settings): data holders (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, Converted = 65535
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public abstract class TMP_Asset : ScriptableObject { public int instanceID => GetInstanceID(); public Material material { get; set; } }

    public class TMP_FontAsset : TMP_Asset
    {
        // Stand-in extra: the characters this font draws (printable Latin-1 by default).
        public string characters = Latin1();
        static string Latin1() { var c = new char[224]; for (int i = 0; i < 224; i++) c[i] = (char)(32 + i); return new string(c); }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        /// <summary>
        /// The character is only looked up in the characters string and its fallbacks, and
        /// tryAddCharacter adds nothing. In TextMeshPro, a dynamic font asset can add a missing
        /// glyph from its source font.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (characters != null && characters.IndexOf(character) >= 0) return true;
            if (searchFallbacks) foreach (var f in fallbackFontAssetTable) if (f != null && f.HasCharacter(character, false, tryAddCharacter)) return true;
            return false;
        }
        public bool HasCharacter(int character) => HasCharacter((char)character);
        public bool HasCharacters(string text) { foreach (char c in text ?? "") if (!HasCharacter(c)) return false; return true; }
    }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset s_default;
        public static TMP_FontAsset defaultFontAsset { get => s_default ? s_default : s_default = new TMP_FontAsset { m_name = "LiberationSans SDF" }; set => s_default = value; }
        public static float defaultFontSize => 36f;
        public static bool enableWordWrapping => true;
        public static TMP_Settings instance => s_instance ? s_instance : s_instance = CreateInstance<TMP_Settings>();
        static TMP_Settings s_instance;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        /// <summary>
        /// This stub builds no mesh, unlike TextMeshPro, which regenerates the text geometry here.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        /// <summary>
        /// Width and height here are rough estimates from character counts: the longest line times
        /// fontSize times 0.5, and the line count times fontSize times 1.2. Glyph metrics, rich
        /// text and wrapping are ignored, unlike TextMeshPro, which measures the laid-out text. For
        /// example, "ab\ncde" at size 36 gives 54 by 86.4.
        /// </summary>
        public Vector2 GetPreferredValues(string t)
        {
            string[] lines = (t ?? "").Split('\n');
            int longest = 0; foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public Renderer renderer => GetComponent<Renderer>();
    }
}
