// Stand-in for TextMesh Pro (TMPro): text components holding their text and settings, font
// assets, and the option enums. Nothing is drawn; text is measured plainly, each character half
// the font size wide and each line 1.2 font sizes high, rich-text tags left out.
// ForceMeshUpdate counts the pages the text takes in its rect (textInfo.pageCount).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public enum TextAlignmentOptions { TopLeft, Left, Center, Right, MidlineLeft, MidlineRight }

    public enum TextOverflowModes { Overflow, Ellipsis, Page }

    public class TMP_FontAsset : ScriptableObject
    {
        public TMP_FontAsset() { }
        public TMP_FontAsset(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_Text : MaskableGraphic
    {
        public TMP_Text() { }
        public TMP_Text(IntPtr pointer) : base(pointer) { }

        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public int pageToDisplay { get; set; } = 1;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>Lays the text out in its rect again: how many lines and pages it takes.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var area = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            float lineH = fontSize * 1.2f;
            int lines = lineH > 0 ? (int)Math.Round(GetPreferredValues(text, area.width, 0).y / lineH) : 0;
            int perPage = lineH > 0 && area.height > 0 ? Math.Max(1, (int)(area.height / lineH)) : Math.Max(1, lines);
            textInfo.pageCount = Math.Max(1, (lines + perPage - 1) / perPage);
        }

        /// <summary>
        /// The width and height the text takes at this font size. With word wrapping on and a
        /// width above zero, lines break between words to fit the width.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            float charW = fontSize * 0.5f, lineH = fontSize * 1.2f;
            int lines = 0, widest = 0;
            foreach (var paragraph in plain.Split('\n'))
            {
                int limit = enableWordWrapping && width > 0 ? Math.Max(1, (int)(width / charW)) : int.MaxValue;
                int at = 0;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    int need = at == 0 ? word.Length : at + 1 + word.Length;
                    if (at > 0 && need > limit)
                    {
                        widest = Math.Max(widest, at);
                        lines++;
                        at = word.Length;
                    }
                    else at = need;
                }
                widest = Math.Max(widest, at);
            }
            return new Vector2(widest * charW, lines * lineH);
        }
    }

    public class TMP_TextInfo
    {
        public int pageCount;
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }
}
