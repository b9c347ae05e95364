using TMPro;
using UnityEngine;

namespace DetectiveRoutine.Cruncher.Retro;

internal static partial class RetroUi
{
    internal enum Kind { Strip, Text, Gap, Field, Check, Para, Bar }

    /// One row (or more) of a page.
    internal sealed class Line
    {
        public Kind Kind;
        public string Left = "", Right = "";
        public Color LeftColour = Ink, RightColour = Ink;
        /// <summary>
        /// Rows may be fractional. Measure overwrites this for Para and wrapping Field rows.
        /// </summary>
        public float Rows = 1f;
        public bool Zebra;
        // Buttons a Text row carries at its right, left to right.
        public List<(string label, System.Action run)> Buttons;
        public bool KeepWithPrevious, Rule;
        // For a Check row: whether it is checked, and what it does when pressed.
        public bool Checked;
        public System.Action Click;
        // A Field row whose value may need more than one line.
        public bool Wrap;
        // Bar: how full it is, with Left's big label and Right's state above the bar.
        public float Value;
        public Color BarColour = Marker;

        /// A paragraph of body text that wraps across the full width.
        public static Line Para(string text, Color? colour = null) =>
            new() { Kind = Kind.Para, Left = text, LeftColour = colour ?? Ink };

        /// A field whose value may run to several lines.
        public static Line WrapField(string label, string value, Color? colour = null, bool rule = true) =>
            new() { Kind = Kind.Field, Left = label, Right = value, RightColour = colour ?? Ink, Rule = rule, Wrap = true };

        /// A bar with a big label and a state caption above it.
        public static Line BarLine(string big, string state, Color stateColour, float value, Color barColour) =>
            new() { Kind = Kind.Bar, Left = big, Right = state, RightColour = stateColour, Value = value, BarColour = barColour, Rows = 1.8f };

        public static Line Field(string label, string value, Color? colour = null, bool rule = true) =>
            new() { Kind = Kind.Field, Left = label, Right = value, RightColour = colour ?? Ink, Rule = rule };

        public static Line StripLine(string text) => new() { Kind = Kind.Strip, Left = text };

        public static Line Gap() => new() { Kind = Kind.Gap };

        public static Line HalfGap() => new() { Kind = Kind.Gap, Rows = .5f };

        public static Line TextLine(string left, string right = "", Color? leftColour = null, Color? rightColour = null) =>
            new() { Kind = Kind.Text, Left = left, Right = right, LeftColour = leftColour ?? Ink, RightColour = rightColour ?? Ink };
    }

    /// Word-wraps text into Text rows of at most width characters; every row
    /// after the first keeps with the one before it.
    internal static IEnumerable<Line> Paragraph(string text, int width, Color? colour = null)
    {
        // A word longer than width is not split: it takes a row of its own. Empty or all-space
        // text yields no rows.
        var line = "";
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var first = true;
        foreach (var word in words)
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                var addition = Line.TextLine(line, "", colour);
                // The first row starts a new group for Pages; the rest join it.
                addition.KeepWithPrevious = !first;
                first = false;
                yield return addition;
                line = word;
            }
            else
                line = line.Length > 0 ? line + " " + word : word;
        }

        if (line.Length > 0)
        {
            var addition = Line.TextLine(line, "", colour);
            addition.KeepWithPrevious = !first;
            yield return addition;
        }
    }

    /// Splits lines into pages of rows no taller than the area draws on one go.
    /// Groups stay whole where they fit, and only cross a page where they cannot.
    internal static List<List<Line>> Pages(List<Line> lines, int rows)
    {
        // Groups: a strip joins the line after it, as does a line that keeps with
        // the previous one.
        var groups = new List<List<Line>>();
        for (int i = 0; i < lines.Count; i++)
        {
            // A strip always joins the line after it, so a heading never sits alone at the foot of
            // a page.
            bool joins = i > 0 && (lines[i - 1].Kind == Kind.Strip || lines[i].KeepWithPrevious);
            if (!joins || groups.Count == 0)
                groups.Add(new List<Line>());
            groups[^1].Add(lines[i]);
        }

        var pages = new List<List<Line>> { new() };
        float used = 0;
        void Add(Line line)
        {
            // Gaps are dropped at the top of a page, where they would only push content down.
            if (used == 0 && line.Kind == Kind.Gap) return;
            pages[^1].Add(line); // pages[^1], never a held reference: Break swaps the list it points at
            used += line.Rows;
        }
        void Break()
        {
            pages.Add(new List<Line>());
            used = 0;
        }
        // The 0.01 slack absorbs float error in fractional row sums, so rows that fill a page
        // exactly still fit.
        float cap = rows + .01f;
        foreach (var group in groups)
        {
            float cost = group.Sum(l => l.Rows);
            if (cost <= cap)
            {
                // A group that fits whole moves to a fresh page rather than splitting, unless the
                // page is still empty.
                if (used + cost > cap && used > 0) Break();
                foreach (var line in group) Add(line);
            }
            else
                foreach (var line in group)
                {
                    // A group taller than a page is broken line by line. A single line taller than
                    // the page still goes alone on a page of its own. An empty input gives one
                    // empty page.
                    if (used + line.Rows > cap && used > 0) Break();
                    Add(line);
                }
        }
        return pages;
    }

    /// Turns body text into lines: a short caption ending in a colon becomes a
    /// strip, a blank line a half gap, anything else a wrapping paragraph.
    internal static List<Line> FromText(IEnumerable<string> body, int wrap)
    {
        var lines = new List<Line>();
        foreach (var paragraph in body.SelectMany(b => b.Split('\n')))
        {
            var text = paragraph.TrimEnd();
            if (text.Length == 0)
            {
                // Runs of blank lines collapse to one half gap, and none is added before the first
                // content.
                if (lines.Count > 0 && lines[^1].Kind != Kind.Gap) lines.Add(Line.HalfGap());
                continue;
            }
            // Short colon-ended lines become strips, colon dropped. Lines containing '<' are left
            // as text so rich-text tags are not mistaken for captions.
            if (text.EndsWith(":") && text.Length <= 30 && !text.Contains('<'))
            {
                lines.Add(Line.StripLine(text[..^1]));
                continue;
            }
            // A hanging indent for bullet lines.
            lines.Add(Line.Para(text.StartsWith("- ") ? "-<indent=3%>" + text[2..] + "</indent>" : text));
        }
        while (lines.Count > 0 && lines[^1].Kind == Kind.Gap) lines.RemoveAt(lines.Count - 1);
        return lines;
    }
}
