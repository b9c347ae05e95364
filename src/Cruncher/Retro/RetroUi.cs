using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DetectiveRoutine.Cruncher.Retro;

/// Shared look-and-feel for the Retro OS2 apps. Bevels use flat panels inset
/// inside an outline.
internal static partial class RetroUi
{
    /// <summary>
    /// OutlineW and BevelW are in window units: Inset passes them through Size, so a bevel keeps
    /// one thickness whatever the size of the panel it frames.
    /// </summary>
    internal const float OutlineW = 0.004f, BevelW = 0.006f, ButtonBevelW = 0.0035f;

    // Rows are the unit every retro app reasons in: a strip, a list row and a
    // line of text are all the same height.
    internal const float RowH = 0.068f;
    // Text for drawing and measuring, and captions.
    internal const float Text = 0.043f, Caps = 0.045f;

    // Where the title bar ends, as a fraction of the window's height.
    internal const float TitleBottomY = 0.91f;

    // One key click, everywhere: taken from a game component nearby and routed
    // through the buttons we make.
    internal static AudioEvent ClickSound;

    /// Where a value starts across a Field row: just past the caption.
    internal const float FieldX = 0.27f;

    // A font asset, its material and style, copied from an existing TextMeshProUGUI.
    internal sealed class FontSpec
    {
        public TMP_FontAsset Font;
        public Material Material;
        public FontStyles Style;
    }

    /// Hex colours (without the #).
    internal static Color Hex(string hex) =>
        ColorUtility.TryParseHtmlString("#" + hex, out var c) ? c : Color.magenta;

    /// A colour as #RRGGBB.
    internal static string Tag(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

    // Fill of fields and raised buttons.
    internal static readonly Color Field = Hex("F4F7FB");

    // Alternate row stripe, and the pale fill of pressed buttons, bars and rules.
    internal static readonly Color Zebra = Hex("E4EBF5");
    internal static readonly Color Pale = Hex("C9D6E8");

    /// A row you are looking at now.
    internal static readonly Color Selected = Hex("DCE6F3");

    // Strip rows and the outline around every framed panel.
    internal static readonly Color Strip = Hex("9DB5D6");
    internal static readonly Color Outline = Hex("14233F");

    // A raised panel's bevel: light on one edge, shade on the other.
    internal static readonly Color Light = Hex("FFFFFF");
    internal static readonly Color Shade = Hex("7B90B1");

    /// The window's fill, shaded from top to bottom.
    internal static readonly Color WindowTop = Hex("E9EFF7");
    internal static readonly Color WindowBottom = Hex("C6D3E5");

    /// The title bar's gradient and its text.
    internal static readonly Color TitleTop = Hex("3F6AA6");
    internal static readonly Color TitleMid = Hex("22477F");
    internal static readonly Color TitleBottom = Hex("0F2547");
    internal static readonly Color TitleText = Hex("F2F6FC");
    internal static readonly Color TitleSub = Hex("C9D8EE");
    internal static readonly Color Ink = Hex("13203A");
    internal static readonly Color Grey = Hex("56627C");
    internal static readonly Color Marker = Hex("22477F");

    // Status colours.
    internal static readonly Color Green = Hex("#1C7A35".TrimStart('#'));
    internal static readonly Color Amber = Hex("#A85F00".TrimStart('#'));
    internal static readonly Color Red = Hex("#B0182A".TrimStart('#'));
    internal static readonly Color Gray = Hex("#5E5E70".TrimStart('#'));
    internal static readonly Color Blue = Hex("#2343A8".TrimStart('#'));

    internal static readonly FontSpec BodyFont = new FontSpec(), CapsFont = new FontSpec(), TitleFont = new FontSpec();

    /// <summary>
    /// The game's own terminal fonts, taken from a live app tree: the title text,
    /// the message text and the list's element prefab, with any text in the tree
    /// as a fallback. Also picks up the first click sound found there.
    /// </summary>
    internal static void TakeFonts(Transform app)
    {
        // Each lookup may come back null when the app tree lacks that path. The fallbacks below
        // fill the gaps, so a missing element leaves a font unchanged rather than failing.
        var title = app.Find("AppTitleText")?.GetComponent<TextMeshProUGUI>();
        var msg = app.Find("VmailDisplay/VmaiDisplay/ElementParent/VmailText")
            ?.GetComponent<TextMeshProUGUI>();
        var list = app.Find("VmaiList")?.GetComponent<ComputerOSMultiSelect>()?.elementPrefab
            ?.GetComponent<ComputerOSMultiSelectElement>();
        var any = app.GetComponentInChildren<TextMeshProUGUI>(true);
        // Body text prefers the message text, then the list element's second text, then any text
        // in the tree.
        if (msg is null) msg = list?.elementText2 ?? any;
        Copy(From(msg), BodyFont);
        // Captions prefer the list element's first text, then the title, then any text.
        var caption = list?.elementText;
        if (caption is null) caption = title ?? any;
        Copy(From(caption), CapsFont);
        Copy(From(title ?? list?.elementText ?? any), TitleFont);

        // The search includes inactive children. It stops at the first component that has a sound,
        // and leaves ClickSound as it was if none has one.
        foreach (var c in app.GetComponentsInChildren<ComputerOSUIComponent>(true))
            if (c != null && c.sfx != null) { ClickSound = c.sfx; break; }
    }

    // Which fonts were taken, for reporting.
    internal static string FontsText() =>
        $"body {BodyFont.Font?.name} {BodyFont.Style}, caps {CapsFont.Font?.name} {CapsFont.Style}, title {TitleFont.Font?.name}";

    /// <summary>
    /// With no source, the result has null font and material and the default style.
    /// </summary>
    private static FontSpec From(TextMeshProUGUI t)
    {
        var f = new FontSpec();
        if (t == null) return f;
        f.Font = t.font; f.Material = t.fontSharedMaterial; f.Style = t.fontStyle;
        return f;
    }

    /// <summary>
    /// A null font or material keeps what the target already had, so a failed lookup never blanks a
    /// font taken earlier. Style is always overwritten, even from an empty spec.
    /// </summary>
    private static void Copy(FontSpec from, FontSpec to)
    {
        to.Font = from.Font ?? to.Font;
        to.Material = from.Material ?? to.Material;
        to.Style = from.Style;
    }

    /// Scale applied to every fractional size in this file.
    internal static float Height = 1f;
    /// <summary>
    /// Every fractional size goes through here. With Height 1, Size(0.043) is 0.043.
    /// </summary>
    internal static float Size(float fraction) => Height * fraction;

    // 4x4 ordered dither matrix for the shaded fills.
    private static readonly int[] Bayer =
    {
        0, 8, 2, 10,
        12, 4, 14, 6,
        3, 11, 1, 9,
        15, 7, 13, 5,
    };
    /// <summary>
    /// Dithered sprites are keyed by pixel size and the three colours, so identical gradients share
    /// one texture.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Shades = new();

    /// <summary>
    /// Offsets are zeroed, so the anchors alone set the rect as fractions of the parent: (0, 0, 1,
    /// 0.5) is the lower half.
    /// </summary>
    internal static RectTransform Rect(Transform parent, string name, float x0, float y0, float x1, float y1)
    {
        var o = new GameObject(name)
        {
            // Everything we draw inherits the layer of the canvas it lands on.
            layer = parent.gameObject.layer,
        };
        var rect = o.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(x0, y0);
        rect.anchorMax = new Vector2(x1, y1);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        return rect;
    }

    /// <summary>
    /// Panels do not take raycasts. Clickable turns that back on only for the areas meant to be
    /// pressed.
    /// </summary>
    internal static RectTransform Panel(Transform parent, string name, Color colour, float x0, float y0, float x1, float y1)
    {
        var r = Rect(parent, name, x0, y0, x1, y1);
        var img = r.gameObject.AddComponent<Image>();
        img.color = colour;
        img.raycastTarget = false;
        return r;
    }

    /// A panel inset inside its parent by fractions of the window.
    private static RectTransform Inset(Transform parent, string name, Color colour,
        float l, float b, float r, float t)
    {
        // The panel is stretched over its parent, then pulled in by absolute offsets. Edges given
        // here are in window units, not fractions of the parent.
        var p = Panel(parent, name, colour, 0, 0, 1, 1);
        p.offsetMin = new Vector2(Size(l), Size(b));
        p.offsetMax = new Vector2(-Size(r), -Size(t));
        return p;
    }

    /// A raised panel (raised = true) or a sunken one.
    internal static RectTransform Frame(Transform parent, string name, Color fill, bool raised,
        float x0, float y0, float x1, float y1)
        => Framed(parent, name, fill, raised, x0, y0, x1, y1, BevelW).field;

    internal static (RectTransform outline, RectTransform field) Framed(Transform parent, string name,
        Color fill, bool raised, float x0, float y0, float x1, float y1, float bevel = BevelW)
    {
        // The outline is drawn first and each inset draws over the one before. Their sibling order
        // is what leaves only the edges showing.
        var outline = Panel(parent, name, Outline, x0, y0, x1, y1);
        float b = bevel, w = OutlineW;
        // EdgeA is inset by the outline width on all sides.
        Inset(outline, "EdgeA", raised ? Light : Shade, w, w, w, w);
        // EdgeB is pulled in by the bevel as well on its left and top only. This leaves a strip of
        // EdgeA showing top-left and EdgeB bottom-right: light top-left when raised, the reverse
        // when sunken.
        Inset(outline, "EdgeB", raised ? Shade : Light, w + b, w, w, w + b);
        // The fill is inset by outline plus bevel on every side, so both edges stay visible around
        // it.
        return (outline, Inset(outline, "Field", fill, w + b, w + b, w + b, w + b));
    }

    /// A gradient drawn once, as a small dithered sprite stretched over the panel.
    internal static RectTransform Dither(Transform parent, string name, float x0, float y0, float x1, float y1,
        Color top, Color mid, Color bottom, float grain = 0.0035f)
    {
        var r = Rect(parent, name, x0, y0, x1, y1);
        var img = r.gameObject.AddComponent<Image>();
        // One texel spans `grain` window units. The clamps keep the texture between 8×4 and
        // 1024×1024 even when the rect is tiny or not yet laid out.
        int w = Math.Clamp((int)(r.rect.width / Size(grain)), 8, 1024);
        int h = Math.Clamp((int)(r.rect.height / Size(grain)), 4, 1024);
        img.sprite = Shaded(w, h, top, mid, bottom);
        img.raycastTarget = false;
        return r;
    }

    private static Sprite Shaded(int w, int h, Color top, Color mid, Color bottom)
    {
        string key = $"{w}x{h}:" + Tag(top) + Tag(mid) + Tag(bottom);
        // A cached sprite that Unity has since destroyed compares equal to null and is rebuilt.
        if (Shades.TryGetValue(key, out var existing) && existing != null) return existing;
        // Point filtering keeps the dither pattern crisp when the small texture is stretched.
        // HideAndDontSave keeps it out of scene unloads.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            name = "DetectiveRoutine_shade",
            hideFlags = HideFlags.HideAndDontSave,
        };
        var pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            // Texture row 0 is the bottom, so t01 runs from near 1 at the bottom to near 0 at the
            // top. With h = 4, row 0 gives 0.875, which lies in the mid-to-bottom half with p =
            // 0.75.
            float t01 = 1f - (y + 0.5f) / h;
            var (hi, lo, p) = t01 < 0.5f
                ? (top, mid, t01 * 2f)
                : (mid, bottom, (t01 - 0.5f) * 2f);
            for (int x = 0; x < w; x++)
            {
                // Thresholds run from 1/32 to 31/32. A pixel takes the lower colour when p exceeds
                // its threshold, so about p of each 4×4 tile does: p = 0.75 colours 12 of 16.
                float thr = (Bayer[(y % 4) * 4 + x % 4] + 0.5f) / 16f;
                pixels[y * w + x] = p > thr ? lo : hi;
            }
        }
        t.SetPixels(pixels);
        t.Apply();
        var sprite = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = "DetectiveRoutine_shade";
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return Shades[key] = sprite;
    }

    internal static TextMeshProUGUI Label(Transform parent, string text, float size, Color colour,
        float x0, float y0, float x1, float y1,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, FontSpec font = null, float rowsSize = 0f)
    {
        font ??= BodyFont;
        var r = Rect(parent, "Text", x0, y0, x1, y1);
        var t = r.gameObject.AddComponent<TextMeshProUGUI>();
        if (font.Font != null) t.font = font.Font;
        if (font.Material != null) t.fontSharedMaterial = font.Material;
        t.fontStyle = font.Style;
        t.raycastTarget = false;
        t.enableAutoSizing = false;
        // Rows never wrap here. Wrapped and the measuring label switch wrapping on themselves.
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis; // never smear into the next row
        t.richText = true;
        t.fontSize = Size(size);
        // A minimum to shrink to, for rows whose text may be of any length.
        if (rowsSize > 0 && rowsSize < size)
        {
            t.enableAutoSizing = true;
            t.fontSizeMax = Size(size);
            t.fontSizeMin = Size(rowsSize);
        }
        t.color = colour;
        t.alignment = align;
        t.text = text;
        return t;
    }

    /// An area that can be clicked, with the game's click sound.
    internal static void Clickable(RectTransform rect, Action onClick)
    {
        // Without an Image the button has no target graphic and the rect catches no raycasts.
        var img = rect.GetComponent<Image>();
        if (img != null) img.raycastTarget = true;
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = img;
        button.onClick.AddListener(onClick);
        // The game's UI component plays the click sound for this button. With no sound taken yet,
        // it keeps whatever default it has.
        var sound = rect.gameObject.AddComponent<ComputerOSUIComponent>();
        sound.button = button;
        if (ClickSound != null) sound.sfx = ClickSound;
    }

    /// A bevelled button with a centred label, raised or pressed.
    internal static RectTransform ButtonAt(Transform parent, string text, Action onClick,
        float x0, float y0, float x1, float y1, bool pressed = false, float size = 0.043f, bool shrink = true)
    {
        // A pressed button is drawn sunken with the pale fill; a raised one uses the field fill.
        var (rect, field) = Framed(parent, "Button", pressed ? Pale : Field, !pressed, x0, y0, x1, y1, ButtonBevelW);
        Clickable(rect, onClick);
        // With shrink, long labels may shrink to 60% of size before ending in an ellipsis.
        Label(field, text, size, Ink, 0.03f, 0, 0.97f, 1, TextAlignmentOptions.Center, null,
            shrink ? size * 0.6f : 0f);
        return rect;
    }

    /// Empties a panel. Destroy alone defers to end of frame, so deactivate each
    /// child first so its buttons stop reacting at once.
    internal static void Clear(Transform parent)
    {
        // Children are taken from the end, so removing them does not shift the indices still to
        // visit.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
    }

    /// The common shell: the window fill, the title bar with its name and an
    /// ident label, and the exit button. Also returns the body's bounds.
    internal static System.ValueTuple<RectTransform, TextMeshProUGUI, System.ValueTuple<float, float, float, float>>
        Window(Transform app, string title, Action exit)
    {
        // The window's middle colour is the halfway blend, so the whole fill is one even gradient.
        var window = Dither(app, "RetroWindow", 0, 0, 1, 1,
            WindowTop, Color.Lerp(WindowTop, WindowBottom, 0.5f), WindowBottom, OutlineW);
        var titleBar = Dither(window, "Title", 0, TitleBottomY, 1, 1,
            TitleTop, TitleMid, TitleBottom, ButtonBevelW);
        // The line under the title bar.
        Panel(window, "TitleLine", Outline, 0, 0.905f, 1, TitleBottomY);
        // The title's width grows with its length, within limits.
        float maxW = Math.Clamp(
            (0.04f + title.Length * 0.6f * Size(0.055f) / Math.Max(1e-4f, window.rect.width)),
            0.25f, 0.6f);
        Label(titleBar, title, 0.055f, TitleText, 0.02f, 0, maxW, 1,
            TextAlignmentOptions.MidlineLeft, TitleFont, 0.04f);
        // The ident fills the gap from just past the title to 0.8, stopping short of the exit
        // button at 0.82. Callers set its text.
        var ident = Label(titleBar, "", 0.0387f, TitleSub, maxW + 0.01f, 0, 0.8f, 1,
            TextAlignmentOptions.MidlineRight, null, 0.02365f);
        ButtonAt(window, "Exit", exit, 0.82f, TitleBottomY + 0.005f, 0.995f, 0.995f, false, 0.05f);

        // The body bounds are (x0, y0, x1, y1) as fractions of the window.
        return (window, ident, (0.008f, 0.012f, 0.992f, 0.895f));
    }

    /// A division's name without its " Enforcer Division" or " Division" suffix.
    internal static string ShortDivision(string name) =>
        name.EndsWith(" Enforcer Division", StringComparison.OrdinalIgnoreCase)
            && name.Length > " Enforcer Division".Length
                ? name[..^" Enforcer Division".Length]
                : name.EndsWith(" Division", StringComparison.OrdinalIgnoreCase)
                    && name.Length > " Division".Length
                    ? name[..^" Division".Length]
                    : name;
}
