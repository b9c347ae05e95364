/*
 * Measures and draws pages of rows for the retro apps. Measure sizes each paragraph and each
 * wrapping field with one hidden TextMeshPro label, and writes the answer into the line's Rows so
 * that the pager and Draw both see it. Draw lays a page out from the top in anchor fractions of
 * the area: a cursor advances by each line's Rows, and the line's Kind decides which panels,
 * labels, buttons and boxes are built. Measure has to run before lines are split into pages, or
 * wrapped lines keep their default height.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DetectiveRoutine.Cruncher.Retro;

internal static partial class RetroUi
{
    /// An invisible label used only to measure text.
    private static TextMeshProUGUI _measure;

    /// How tall the text sits when wrapped at a width, asked of TMPro itself.
    internal static float TextHeight(Transform host, string text, float size, float width, FontSpec font = null)
    {
        font ??= BodyFont;
        // The label is created once, under whichever host the first call passes, and later calls
        // only restyle it.
        if (_measure == null)
        {
            _measure = Rect(host, "Measure", 0, 0, 0, 0).gameObject.AddComponent<TextMeshProUGUI>();
            _measure.raycastTarget = false;
            _measure.color = new(0, 0, 0, 0);
            _measure.richText = true;
            _measure.enableAutoSizing = false;
        }
        if (font.Font != null) _measure.font = font.Font;
        if (font.Material != null) _measure.fontSharedMaterial = font.Material;
        _measure.fontStyle = font.Style;
        _measure.fontSize = Size(size);
        _measure.enableWordWrapping = true;
        // The width is kept above zero so TMPro always gets a wrap width; only the preferred
        // height is used.
        return _measure.GetPreferredValues(text, Math.Max(1e-4f, width), 0f).y;
    }

    /// How many rows a wrapped line really takes at the area's width. Done on
    /// the lines themselves, so the pager counts them too.
    internal static void Measure(List<Line> lines, RectTransform area)
    {
        // The measuring label goes under the area's parent when there is one.
        Transform host = area.parent != null ? area.parent : area;
        float width = area.rect.width;
        // one is the height of a single line, measured at ten times the width so that "Ag" cannot
        // wrap.
        float rowH = Size(RowH), one = TextHeight(host, "Ag", Text, 10f * width);
        foreach (var line in lines)
        {
            // The widths match what Draw gives the text: 0.02 to 0.98 for a paragraph, and FieldX
            // (0.27) to 0.98 for a wrapped value. Other lines keep their Rows.
            float w = line.Kind == Kind.Para ? width * .96f
                : line.Kind == Kind.Field && line.Wrap ? width * .71f
                : 0;
            if (w <= 0) continue;
            string wrapping = line.Kind == Kind.Para ? line.Left : line.Right;
            // Each line of text after the first adds its height to a row. With rowH 0.068, one
            // 0.05 and high 0.15, Rows is (0.15 + 0.068 - 0.05) / 0.068, about 2.47. A single line
            // gives exactly 1.
            float high = TextHeight(host, wrapping, Text, w);
            // Never less than a row; past it a paragraph keeps its fractional height.
            line.Rows = Math.Max(1f, (high + rowH - one) / rowH);
        }
    }

    /// A label that wraps, top-left aligned.
    private static void Wrapped(Transform area, string text, Color colour,
        float x0, float y0, float x1, float y1)
    {
        var label = Label(area, text, Text, colour, x0, y0, x1, y1, TextAlignmentOptions.TopLeft);
        label.enableWordWrapping = true;
        label.overflowMode = TextOverflowModes.Overflow;
    }

    /// Draws a page, top row first, into the given area.
    internal static void Draw(RectTransform area, List<Line> page)
    {
        // This floor keeps the divisions below finite for an area with no height.
        float height = Math.Max(1e-4f, area.rect.height);
        float rowH = Size(RowH) / height;
        float cursor = 0;
        int zebra = 0;
        // Wrapped text starts near the top of its row rather than centred in it.
        float snug = Math.Max(0, (Size(RowH) - Size(Text) * 1.2f) / 2f) / height;
        foreach (var line in page)
        {
            // Anchors run from 1 at the top down to 0. For example, cursor 2, rowH 0.1 and Rows
            // 1.5 give top 0.8 and bottom 0.65. Bottom stops at 0, so an overfull last line is
            // squashed rather than drawn outside the area.
            float top = 1 - cursor * rowH, bottom = Math.Max(0, top - line.Rows * rowH);
            cursor += line.Rows;
            switch (line.Kind)
            {
                case Kind.Strip:
                    Label(Panel(area, "Strip", Strip, 0, bottom + rowH * .08f, 1, top - rowH * .08f),
                        line.Left, Caps, Ink, 0.02f, 0, 0.98f, 1,
                        TextAlignmentOptions.MidlineLeft, CapsFont);
                    // Striping starts again under each strip.
                    zebra = 0;
                    break;
                case Kind.Text:
                    // Only Zebra rows advance the counter, and every second one gets the stripe:
                    // the first sees 0 and is left plain.
                    if (line.Zebra) { if (zebra++ % 2 == 1) Panel(area, "Zebra", Zebra, 0, bottom, 1, top); }
                    float buttonsAt = 1f;
                    if (line.Buttons is { Count: > 0 } row)
                    {
                        // Buttons at the row's right, left to right as written.
                        const float w = .17f, gap = .01f;
                        float right = 1f;
                        // Buttons are placed from the last one leftward. Two buttons take 0.83 to
                        // 1 and 0.65 to 0.82, and the text then stops at 0.64.
                        for (int b = row.Count - 1; b >= 0; b--)
                        {
                            var (label, run) = row[b];
                            ButtonAt(area, label, run, right - w, bottom + rowH * .06f, right,
                                top - rowH * .06f, size: 0.0387f);
                            right -= w + gap;
                        }
                        buttonsAt = right - gap;
                    }
                    if (line.Right.Length == 0)
                        Label(area, line.Left, Text, line.LeftColour, 0.02f, bottom, buttonsAt - 0.01f, top);
                    else
                    {
                        // The two labels share the range from 0.4 to 0.55 of the free width, and
                        // each is cut with an ellipsis rather than wrapped.
                        Label(area, line.Left, Text, line.LeftColour, 0.02f, bottom, buttonsAt * .55f, top);
                        Label(area, line.Right, Text, line.RightColour, buttonsAt * .4f, bottom, buttonsAt - 0.01f, top,
                            TextAlignmentOptions.MidlineRight);
                    }
                    break;
                case Kind.Field:
                case Kind.Check:
                    // The caption takes only the top row of a field that is several rows tall.
                    float wrapAt = FieldX, valueY = Math.Max(bottom, top - rowH);
                    if (line.Left.Length > 0)
                        Label(area, line.Left, Caps * .8f, Grey, 0.02f, valueY, FieldX - .01f, top,
                            TextAlignmentOptions.MidlineLeft, CapsFont, 0.027f);
                    if (line.Kind == Kind.Check)
                    {
                        // A small bevelled box, filled when checked.
                        float px = Math.Max(1e-4f, area.rect.width);
                        // One size is divided by the width and by the height, so the box is square
                        // in pixels.
                        float box = Size(0.04216f), boxW = box / px, boxH = box / height;
                        float mid2 = (bottom + top) / 2;
                        var (outline, field) = Framed(area, "Box", Field, false,
                            wrapAt, mid2 - boxH / 2, wrapAt + boxW, mid2 + boxH / 2, ButtonBevelW);
                        if (line.Checked)
                        {
                            Panel(field, "Tick", Marker, .18f, .18f, .82f, .82f);
                        }
                        if (line.Click != null)
                        {
                            Clickable(outline, line.Click);
                            // A clear panel from the box to 0.75 across makes the row's text
                            // respond to the same click.
                            Clickable(Panel(area, "Hit", new(0, 0, 0, 0),
                                wrapAt + boxW, bottom, .75f, top), line.Click);
                        }
                        // The value moves right of the box, plus a small gap.
                        wrapAt += boxW + .015f;
                    }
                    // Wrapped values start the snug margin below the row's top, and non-wrapped
                    // values shrink to fit the row.
                    if (line.Wrap) Wrapped(area, line.Right, line.RightColour, wrapAt, bottom, .98f, top - snug);
                    else Label(area, line.Right, Text, line.RightColour, wrapAt, bottom, .98f, top,
                        TextAlignmentOptions.MidlineLeft, null, 0.03225f);
                    if (line.Rule) Panel(area, "Rule", Pale, 0.02f, bottom, 0.98f, bottom + Math.Max(rowH * 0.035f, .002f));
                    break;
                case Kind.Para:
                    Wrapped(area, line.Left, line.LeftColour, 0.02f, bottom, .98f, top - snug);
                    break;
                case Kind.Bar:
                    // The labels sit in the upper 55% of the row and the bar below them.
                    float middle = bottom + (top - bottom) * .45f;
                    Label(area, "<b>" + line.Left + "</b>", 0.0559f, Ink, 0.02f,
                        middle, 0.6f, top, TextAlignmentOptions.MidlineLeft, null, 0.0344f);
                    if (line.Right.Length > 0)
                        Label(area, line.Right, Text, line.RightColour, .55f, middle, .98f, top,
                            TextAlignmentOptions.MidlineRight, null, 0.0301f);
                    // The bar sits in the lower part of the row, under the labels.
                    var barRect = Frame(area, "Bar", Pale, false,
                        0.02f, bottom + (top - bottom) * .08f, .98f, middle - (top - bottom) * .04f);
                    // A value near zero draws no fill panel at all.
                    float fill = Mathf.Clamp01(line.Value);
                    if (fill > 0.001f) Panel(barRect, "Done", line.BarColour, 0, 0, fill, 1);
                    break;
            }
        }
    }
}
