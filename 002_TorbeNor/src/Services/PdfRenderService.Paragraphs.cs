using System.Windows;

namespace TorbeNor.Services;

/// <summary>
/// Rewriting several lines of page text at once and writing new text onto a page, on top of the
/// line writer of <c>PdfRenderService.LineWriter</c>: what the document's paragraph and block edits call.
/// </summary>
public sealed partial class PdfRenderService
{
    /// <summary>
    /// <paramref name="outLines"/> written in place of <paramref name="lines"/>: the measured
    /// baselines are kept, lines beyond them stack below; with a <paramref name="layout"/> the
    /// lines are aligned and justified in its width; <paramref name="wrote"/> is told the box (user
    /// space) round what was written. Null when a line cannot be measured or written.
    /// </summary>
    internal static byte[]? ReplaceLines(byte[] bytes, IReadOnlyList<PdfTextRun> lines,
        List<List<(string Text, PdfTextStyle Style)>> outLines, BlockLayout? layout = null,
        Action<(double L, double B, double R, double T)>? wrote = null)
        => lines.Count == 0 || outLines.Count == 0 ? null : WriteLines(bytes, lines, outLines, 0, false, wrote: wrote, layout: layout);

    /// <summary>
    /// Each paragraph broken into lines no wider than <paramref name="widthPt"/>, at spaces and at
    /// the breaks between Thai words; a word wider than the line stands on a line of its own. With
    /// each line, whether it ends its paragraph.
    /// </summary>
    internal static (List<List<(string Text, PdfTextStyle Style)>> Lines, List<bool> Ends) Wrap(
        IReadOnlyList<IReadOnlyList<(string Text, PdfTextStyle Style)>> paragraphs, double widthPt)
    {
        var lines = new List<List<(string Text, PdfTextStyle Style)>>();
        var ends = new List<bool>();
        foreach (var paragraph in paragraphs)
        {
            var line = new List<(string Text, PdfTextStyle Style)>();
            double used = 0;
            foreach (var (text, style) in paragraph)
                foreach (var word in Words(text))
                {
                    double w = WidthOf(word, style);
                    // A space never starts a line; any other word that does not fit starts the next one.
                    if (used + w > widthPt && line.Count > 0 && word.Trim().Length > 0)
                    {
                        lines.Add(line);
                        ends.Add(false);
                        line = [];
                        used = 0;
                    }
                    if (line.Count == 0 && word.Trim().Length == 0) continue;
                    line.Add((word, style));
                    used += w;
                }
            lines.Add(line);
            ends.Add(true);
        }
        return (lines, ends);
    }

    /// <summary>The pieces a line may break between: single spaces, and the words between them cut at Thai word breaks.</summary>
    private static IEnumerable<string> Words(string text)
    {
        foreach (var piece in SplitSpaces(text))
        {
            if (piece == " ") { yield return piece; continue; }
            foreach (var word in ThaiWrap.Breakable(piece).Split('\u200B', StringSplitOptions.RemoveEmptyEntries))
                yield return word;
        }
    }

    /// <summary>How wide <paramref name="text"/> is written in the style, in points; 0 when no face draws it.</summary>
    private static double WidthOf(string text, PdfTextStyle style)
    {
        if (WriteTtf(style, text) is not { } face || ThaiShaper.Shape(face, text) is not { } shaped) return 0;
        double size = style.Script == FontScript.Normal ? PdfFontSize(style) : PdfFontSize(style) * 0.66;
        return PieceWidth(shaped, size, style.Spacing / 100.0 * size);
    }

    /// <summary>
    /// New text written on page <paramref name="pageIndex"/>: its first line's box starts at
    /// (<paramref name="xDip"/>, <paramref name="yDip"/>) in base space and is
    /// <paramref name="lineDip"/> high; line breaks in the cuts start new lines below. Null when no
    /// face can write it or the page's space is unknown.
    /// </summary>
    internal byte[]? AddText(byte[] bytes, int pageIndex, double xDip, double yDip, double lineDip,
        IReadOnlyList<(string Text, PdfTextStyle Style)> cuts, IReadOnlyList<string> layers)
    {
        if (SpaceOf(pageIndex) is not { } space || cuts.Count == 0) return null;
        double sizePt = cuts.Max(c => PdfFontSize(c.Style));
        double stepPt = Math.Max(lineDip * 0.75, sizePt * 1.2);
        var pieces = new List<ShapedTextWriter.Placement>();
        var boxes = new List<ShapedTextWriter.Backdrop>();
        byte[]? first = null;
        // The baseline sits four fifths down the line's box.
        double left = xDip * 0.75, top = space.DisplayH - yDip * 0.75 - Math.Max(lineDip * 0.75, sizePt) * 0.8;
        double x = left, y = top;
        foreach (var (text, style) in cuts)
        {
            var rows = text.Replace("\r\n", "\n").Split('\n');
            for (int r = 0; r < rows.Length; r++)
            {
                if (r > 0) { x = left; y -= stepPt; }
                foreach (var piece in SplitSpaces(rows[r]))
                {
                    if (WriteTtf(style, piece) is not { } face || ThaiShaper.Shape(face, piece) is not { } shaped) return null;
                    first ??= face;
                    var (ux, uy) = space.ToUser(x, y);
                    pieces.Add(Place(piece, style, face, shaped, ux, uy, PdfFontSize(style), layers, boxes, out double advance));
                    x += advance;
                }
            }
        }
        if (first == null) return null;
        lock (PdfiumLock)
        {
            var written = ShapedTextWriter.WriteMany(bytes, pageIndex, pieces, first, boxes, false, null);
            return ReferenceEquals(written, bytes) ? null : written;
        }
    }
}
