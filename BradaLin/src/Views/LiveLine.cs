using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace BradaLin.Views;

// The live-pane accent: in "…  584.85KiB / 868.12KiB (67%) at 25.29MiB/s
// ·  ETA 00:11" the downloaded tally, the total and the rate each get
// their own ink, the "/" and the " · " separators run muted, and the rest
// stays plain, all through the palette so every theme repaints.
public static class LiveLine
{
    // One progress line runs a whole transfer and is repainted often, so
    // the shape is compiled once for the process.
    private static readonly Regex Parts = new(
        @"(?<![\w.,])(?<done>\d+(?:[.,]\d+)?(?:\s*[KMGT]?i?B)?)" +
        @"(?<slash>\s*/\s*)(?<total>\d+(?:[.,]\d+)?\s*[KMGT]?i?B)(?![\w/])|" +
        @"(?<![\w.,])(?<speed>\d+(?:[.,]\d+)?\s*[KMGT]?i?B/s)(?!\w)|" +
        @"(?<![\w.,])(?<size>\d+(?:[.,]\d+)?\s*[KMGT]?i?B)(?![\w/])|" +
        @"(?<dot> · )", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static void Paint(TextBlock block, string text)
    {
        // Inlines may start null; creating the collection once lets later repaints clear and reuse
        // it.
        var inlines = block.Inlines ?? (block.Inlines = new InlineCollection());
        inlines.Clear();
        int last = 0;
        foreach (Match m in Parts.Matches(text))
        {
            // Text between matches, including text before the first, stays plain; empty gaps add
            // no Run.
            Piece(text[last..m.Index], "LogPlain");
            // Checked first because the tally pair is a single match: its groups split into three
            // Runs so the "/" gets muted ink between the two sizes.
            if (m.Groups["total"].Success)
            {
                Piece(m.Groups["done"].Value, "LiveDone");
                Piece(m.Groups["slash"].Value, "LogMuted");
                Piece(m.Groups["total"].Value, "LiveTotal");
            }
            else if (m.Groups["speed"].Success) Piece(m.Value, "LiveSpeed");
            else if (m.Groups["size"].Success) Piece(m.Value, "LiveDone");
            else Piece(m.Value, "LogMuted");
            // Advances past the match so the next gap starts right after it; after the loop, the
            // tail from here to the end is painted plain.
            last = m.Index + m.Length;
        }
        Piece(text[last..], "LogPlain");
        void Piece(string piece, string key)
        {
            if (piece.Length > 0)
                inlines.Add(new Run(piece) { Foreground = App.Ink(key) });
        }
    }

    /// <summary>
    /// Replaces any accented line with one muted Run, with no parsing.
    /// </summary>
    public static void Quiet(TextBlock block, string text)
    {
        var inlines = block.Inlines ?? (block.Inlines = new InlineCollection());
        inlines.Clear();
        inlines.Add(new Run(text) { Foreground = App.Ink("LogMuted") });
    }
}
