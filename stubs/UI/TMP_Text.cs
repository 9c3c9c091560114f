// Stand-in for TextMeshPro's text types (not the real TMPro): the text component keeps its text and
// settings (nothing is drawn, no glyphs exist) and measures with a plain estimate. Font assets are
// named placeholders with a material; TMP_Settings holds the default font.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // TextMeshPro's values: a horizontal bit in the low byte and a vertical bit above it, so each
    // name holds both (Top is top centre, Left is middle left) and Top | Left is no alignment.
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, Left = 0x201, Center = 0x202, MidlineLeft = 0x2001
    }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private Material m_sharedMaterial;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private bool m_enableWordWrapping = true;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private Vector4 m_margin;
        [SerializeField] private bool m_isRichText = true;
        [SerializeField] private bool m_enableAutoSizing;

        public virtual string text { get => m_text; set => m_text = value; }
        // A new font brings its own material, as in TMP.
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; if (value != null) m_sharedMaterial = value.material; } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public virtual Vector4 margin { get => m_margin; set => m_margin = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }

        // A text made without a font takes TMP's default one.
        private void Awake()
        {
            if (m_fontAsset == null && TMP_Settings.defaultFontAsset != null) font = TMP_Settings.defaultFontAsset;
        }

        /// <summary>Plain estimate: 0.5 x fontSize per character, wrapped at width (when wrapping and
        /// width > 0), 1.2 x fontSize per line; rich-text tags are not counted.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = text ?? "";
            if (m_isRichText) plain = Regex.Replace(plain, "<[^>]*>", "");
            if (plain.Length == 0) return Vector2.zero;
            bool wrap = m_enableWordWrapping && width > 0f;
            float widest = 0f;
            int lines = 0;
            foreach (var line in plain.Split('\n'))
            {
                float w = line.Length * 0.5f * m_fontSize;
                lines += wrap ? Math.Max(1, (int)Math.Ceiling(w / width)) : 1;
                widest = Math.Max(widest, wrap ? Math.Min(w, width) : w);
            }
            return new Vector2(widest, lines * 1.2f * m_fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
