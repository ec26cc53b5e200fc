using System.Windows;

namespace TorbeNor.Services;

/// <summary>The measuring and splitting that writing text back in place (PdfRenderService.LineWriter)
/// rests on: line steps and sizes, pieces of a line, their widths and their placements.</summary>
public sealed partial class PdfRenderService
{
    /// <summary>Ids shared by the pieces of one justified line or block, for the writer.</summary>
    private static int _justifiedLines;

    /// <summary>Writes <paramref name="cuts"/> (styled pieces of one line) in place of
    /// <paramref name="run"/>, moved by <paramref name="moveDeltaDip"/>. Line breaks in the cuts
    /// start new lines up to <paramref name="linesAllowed"/>; past that they become spaces. Null
    /// when the run cannot be measured, shaped or written.</summary>
    private static byte[]? WriteCuts(byte[] bytes, PdfTextRun run, IReadOnlyList<(string Text, PdfTextStyle Style)> cuts,
        Point moveDeltaDip, int linesAllowed)
    {
        var lines = new List<List<(string Text, PdfTextStyle Style)>> { new() };
        foreach (var (text, style) in cuts)
        {
            var rows = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < rows.Length; i++)
            {
                if (i > 0 && lines.Count < Math.Max(1, linesAllowed)) lines.Add([]);
                else if (i > 0) lines[^1].Add((" ", style));
                if (rows[i].Length > 0) lines[^1].Add((rows[i], style));
            }
        }
        // A move down the page lowers the first baseline by as much; the pen then starts at the
        // run's ink, shifted across.
        if (moveDeltaDip.Y == 0)
            return WriteLines(bytes, [run], lines, moveDeltaDip.X, false);
        double step = LineStepDip([run]) * 0.75;
        var layout = new BlockLayout(TextAlign.Left, 0)
        {
            Drops = [.. Enumerable.Range(0, lines.Count).Select(i => moveDeltaDip.Y * 0.75 + i * step)],
        };
        return WriteLines(bytes, [run], lines, moveDeltaDip.X, true, layout: layout);
    }

    /// <summary>The size most of the paragraph's text is set in, in points (12 when none is known).</summary>
    private static double ParagraphRefPt(IReadOnlyList<PdfTextRun> lines)
    {
        var sizes = lines.SelectMany(l => l.Parts is { Count: > 0 } parts
                ? parts.Select(p => (p.Style.SizePt, p.Length))
                : [(l.Style.SizePt, l.Text.Length)])
            .Where(s => s.SizePt > 0)
            .GroupBy(s => Math.Round(s.SizePt, 1))
            .OrderByDescending(g => g.Sum(s => s.Length))
            .FirstOrDefault();
        return sizes?.Key ?? 12;
    }

    /// <summary>How much the line step grows for the new text: its largest size over the
    /// paragraph's reference size (1 when nothing is known).</summary>
    private static double LineStepGrowth(IEnumerable<PdfTextStyle> styles, double paraRef)
    {
        double largest = styles.Select(PdfFontSize).DefaultIfEmpty(0).Max();
        return largest > 0 && paraRef > 0 ? largest / paraRef : 1;
    }

    /// <summary>The distance between the lines' baselines in DIP: the middle one of the steps
    /// between them, or 1.2 times the reference size for a single line.</summary>
    private static double LineStepDip(IReadOnlyList<PdfTextRun> lines)
    {
        var steps = lines.Zip(lines.Skip(1), (a, b) => b.BaselineBase - a.BaselineBase).Where(s => s > 0.5).Order().ToList();
        return steps.Count > 0 ? steps[steps.Count / 2] : ParagraphRefPt(lines) * PointToDip * 1.2;
    }

    /// <summary>The size a style is written at, in points.</summary>
    private static double PdfFontSize(PdfTextStyle style) => style.SizePt > 0 ? style.SizePt : 12;

    /// <summary>The line's parts that draw anything, split into words and single spaces so a
    /// justified line can widen each gap.</summary>
    private static IEnumerable<(string Text, PdfTextStyle Style)> Drawable(List<(string Text, PdfTextStyle Style)> line)
    {
        foreach (var (text, style) in line)
            foreach (var piece in SplitSpaces(text))
                yield return (piece, style);
    }

    /// <summary>The text cut before and after each tab, a tab standing alone.</summary>
    private static IEnumerable<string> SplitTabs(string text) => SplitAround(text, c => c == '\t');

    /// <summary>The text cut before and after each space, a space standing alone.</summary>
    private static IEnumerable<string> SplitSpaces(string text) => SplitAround(text, c => c == ' ');

    private static IEnumerable<string> SplitAround(string text, Func<char, bool> alone)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (!alone(text[i])) continue;
            if (i > start) yield return text[start..i];
            yield return text[i..(i + 1)];
            start = i + 1;
        }
        if (start < text.Length) yield return text[start..];
    }

    /// <summary>The text cut into clusters: a character with the marks and sara am after it, so a
    /// Thai-distributed line widens between clusters, never inside one.</summary>
    private static IEnumerable<string> SplitClusters(string text)
    {
        int start = 0;
        for (int i = 1; i <= text.Length; i++)
        {
            if (i < text.Length && (ThaiText.IsCombining(text[i]) || ThaiText.IsSaraAm(text[i]))) continue;
            yield return text[start..i];
            start = i;
        }
    }

    /// <summary>A shaped piece's advance in points at <paramref name="sizePt"/>, with
    /// <paramref name="spacingPt"/> added after each glyph.</summary>
    private static double PieceWidth(ThaiShaper.Result shaped, double sizePt, double spacingPt) =>
        shaped.UnitsPerEm <= 0 ? 0
            : shaped.Glyphs.Sum(g => (double)g.XAdvance) * sizePt / shaped.UnitsPerEm + spacingPt * shaped.Glyphs.Count;

    /// <summary>The advance of the blank pieces at the end of a line.</summary>
    private static double TrailingSpace(
        List<(string Text, PdfTextStyle Style, byte[] Raw, ThaiShaper.Result Sh, double Px, double AdvDip)> pieces)
    {
        double trailing = 0;
        for (int i = pieces.Count - 1; i >= 0 && pieces[i].Text.Trim().Length == 0; i--)
            trailing += pieces[i].AdvDip;
        return trailing;
    }

    /// <summary>Where a rewritten line's pen starts: the measured run's own origin, so text typed
    /// over a run begins where it began (its ink edge when no origin was read).</summary>
    private static double LineStartX(PdfiumNative.RunPlacement hit, List<(string Text, PdfTextStyle Style)> line) =>
        double.IsNaN(hit.OriginX) || line.Count == 0 ? hit.FirstInkX : hit.OriginX;

    /// <summary>The face a style writes <paramref name="text"/> in, as TrueType bytes; null when
    /// no face covers it.</summary>
    private static byte[]? WriteTtf(PdfTextStyle style, string text) =>
        DocumentFontCache.ResolveWriteFace(style, text)?.Face;

    /// <summary>
    /// One shaped piece set with its pen at (<paramref name="x"/>, <paramref name="y"/>) in user
    /// space: super- and subscript at two thirds of <paramref name="sizePt"/>, raised or lowered;
    /// underline and strike-through as backdrops in the text's colour. <paramref name="advance"/>:
    /// how far the pen moves, in points.
    /// </summary>
    private static ShapedTextWriter.Placement Place(string text, PdfTextStyle style, byte[] raw, ThaiShaper.Result shaped,
        double x, double y, double sizePt, IReadOnlyList<string> layers, List<ShapedTextWriter.Backdrop> boxes, out double advance)
    {
        double size = style.Script == FontScript.Normal ? sizePt : sizePt * 0.66;
        double rise = style.Script == 1 ? sizePt * 0.33 : style.Script == 2 ? -sizePt * 0.15 : 0;
        advance = PieceWidth(shaped, size, style.Spacing / 100.0 * size);
        double rule = Math.Max(0.5, size * 0.05);
        if (style.Underline)
            boxes.Add(new ShapedTextWriter.Backdrop(x, y - size * 0.15 - rule, x + advance, y - size * 0.15, style.Color));
        if (style.Strike)
            boxes.Add(new ShapedTextWriter.Backdrop(x, y + size * 0.25, x + advance, y + size * 0.25 + rule, style.Color));
        return new ShapedTextWriter.Placement(text, shaped, raw, x, y + rise, size, style.Color, layers);
    }
}
