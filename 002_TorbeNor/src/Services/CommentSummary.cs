using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>One comment as the summary lists it: its page (from 0), kind, author, date, colour (#RRGGBB), words and replies.</summary>
public sealed record SummaryComment(int Page, string Kind, string Author, DateTime When, string Colour, string Text,
    IReadOnlyList<SummaryReply> Replies);

/// <summary>
/// The comment summary: a document's comments grouped and ordered as <see cref="SummaryOptions"/>
/// asks, each with its replies, written as a PDF of its own - the comments alone, or each page
/// shown beside its comments.
/// </summary>
public static class CommentSummary
{
    /// <summary>A line of the summary: its words, its level (0 a group's heading, 1 a comment's head, 2 its words, 3 a reply) and the comment's colour.</summary>
    public sealed record Line(string Text, int Level, string Colour = "");

    /// <summary>The comments in their groups, the groups and the comments in each in the chosen order.</summary>
    public static List<(string Heading, List<SummaryComment> Comments)> Groups(IReadOnlyList<SummaryComment> comments, SummaryOptions options)
    {
        var loc = Loc.Instance;
        var colours = comments.Select(c => c.Colour).Distinct().ToList();
        Func<SummaryComment, (IComparable Order, string Heading)> key = options.Group switch
        {
            SummaryGroup.Type => c => (c.Kind, c.Kind),
            SummaryGroup.Author => c => (c.Author, c.Author),
            SummaryGroup.Date => c => (c.When.Date, c.When.ToString("d MMMM yyyy", Culture())),
            SummaryGroup.Colour => c => (colours.IndexOf(c.Colour), c.Colour),
            _ => c => (c.Page, string.Format(loc["cmt.onpage"], c.Page + 1)),
        };
        return comments.GroupBy(c => key(c).Heading)
            .OrderBy(g => key(g.First()).Order)
            .Select(g => (g.Key, Sorted(g, options.Sort).ToList()))
            .ToList();
    }

    /// <summary>The comments in the order chosen; comments that tie keep the order they came in (their place on the page).</summary>
    static IEnumerable<SummaryComment> Sorted(IEnumerable<SummaryComment> list, CommentOrder.Sort sort) => sort switch
    {
        CommentOrder.Sort.Author => list.OrderBy(c => c.Author, StringComparer.CurrentCultureIgnoreCase).ThenBy(c => c.Page),
        CommentOrder.Sort.Date => list.OrderBy(c => c.When),
        CommentOrder.Sort.Kind => list.OrderBy(c => c.Kind, StringComparer.CurrentCultureIgnoreCase).ThenBy(c => c.Page),
        _ => list.OrderBy(c => c.Page),
    };

    /// <summary>The summary's lines: per group a heading, per comment its head, its words and (when asked for) its replies, oldest first.</summary>
    public static List<Line> Lines(IReadOnlyList<SummaryComment> comments, SummaryOptions options)
    {
        var lines = new List<Line>();
        foreach (var (heading, list) in Groups(comments, options))
        {
            lines.Add(new Line(heading, 0));
            foreach (var c in list) lines.AddRange(Lines(c, options.Replies));
        }
        return lines;
    }

    static IEnumerable<Line> Lines(SummaryComment c, bool replies)
    {
        yield return new Line($"{string.Format(Loc.Instance["sum.page"], c.Page + 1)} · {c.Kind} — {c.Author} · {When(c.When)}", 1, c.Colour);
        foreach (var text in c.Text.Replace("\r\n", "\n").Split('\n').Where(t => t.Trim().Length > 0))
            yield return new Line(text.Trim(), 2, c.Colour);
        if (!replies) yield break;
        foreach (var r in c.Replies.OrderBy(r => r.When))
            yield return new Line($"↳ {r.Author} · {When(r.When)}: {r.Text.Replace("\r\n", " ").Replace('\n', ' ').Trim()}", 3, c.Colour);
    }

    static CultureInfo Culture()
    {
        // Thai months with Gregorian years, as the comment cards show them.
        var ci = (CultureInfo)CultureInfo.GetCultureInfo(Loc.Instance.IsThai ? "th-TH" : "en-GB").Clone();
        ci.DateTimeFormat.Calendar = new GregorianCalendar();
        return ci;
    }

    static string When(DateTime at) => at.ToString("d MMM yyyy HH:mm", Culture());

    // ---- the PDF / ไฟล์ PDF ----

    const double Margin = 42;
    static readonly double[] Sizes = [13, 10.5, 10.5, 9.5];
    static readonly double[] Indents = [0, 0, 14, 28];

    /// <summary>
    /// The summary as a PDF, headed by <paramref name="title"/>: the comments alone on portrait A4
    /// pages, or (<see cref="SummaryLayout.WithPages"/>) on landscape sheets, each page of
    /// <paramref name="document"/> that has comments drawn on the left and its comments beside it.
    /// <see cref="InvalidOperationException"/> when no font can write the text.
    /// </summary>
    public static byte[] ToPdf(IReadOnlyList<SummaryComment> comments, SummaryOptions options, string title,
        byte[]? document, IReadOnlyList<SummaryPage> pages)
    {
        var face = CidFontEmbedder.FontBytes ?? throw new InvalidOperationException("No font for the summary.");
        bool withPages = options.Layout == SummaryLayout.WithPages && document != null;
        // With pages: one part per page that has comments, the page beside them.
        var parts = withPages
            ? comments.GroupBy(c => c.Page).OrderBy(g => g.Key)
                .Select(g => (Page: (int?)g.Key, Lines: Sorted(g, options.Sort).SelectMany(c => Lines(c, options.Replies)).ToList())).ToList()
            : [(Page: (int?)null, Lines: Lines(comments, options))];

        using var doc = new PdfDocument();
        var runs = new List<CidFontEmbedder.Run>();
        var boxes = new List<CidFontEmbedder.Box>();
        XPdfForm? source = withPages ? XPdfForm.FromStream(new MemoryStream(document!, false)) : null;
        double width = withPages ? 842 : 595, height = withPages ? 595 : 842;
        double left = withPages ? width / 2 + 12 : Margin, right = width - Margin;
        int sheet = -1;
        double y = 0;
        void NewSheet(int? page)
        {
            var p = doc.AddPage();
            p.Width = XUnit.FromPoint(width);
            p.Height = XUnit.FromPoint(height);
            sheet++;
            y = height - Margin;
            if (page is { } index && source != null && index < source.PageCount)
            {
                source.PageNumber = index + 1;
                // The page as large as the left half allows, its own shape kept.
                double boxW = width / 2 - Margin - 12, boxH = height - 2 * Margin;
                double scale = Math.Min(boxW / source.PointWidth, boxH / source.PointHeight);
                using var gfx = XGraphics.FromPdfPage(p);
                gfx.DrawRectangle(XPens.LightGray, Margin, Margin, source.PointWidth * scale, source.PointHeight * scale);
                gfx.DrawImage(source, Margin, Margin, source.PointWidth * scale, source.PointHeight * scale);
            }
            if (sheet == 0) Write(title, 16, left, 0.1, 0.1, 0.1, 1.6);
        }
        void Write(string text, double size, double x, double r, double g, double b, double step)
        {
            y -= size;
            if (ThaiShaper.Shape(face, text) is { } shaped) runs.Add(new CidFontEmbedder.Run(sheet, text, shaped, face, x, y, size, r, g, b));
            y -= size * (step - 1);
        }
        foreach (var (page, lines) in parts)
        {
            NewSheet(page);
            foreach (var line in lines)
            {
                double size = Sizes[line.Level], x = left + Indents[line.Level];
                var pieces = Wrap(line.Text, right - x - (line.Level == 1 ? 12 : 0), size, face);
                if (line.Level == 0) y -= 6;
                if (y - pieces.Count * size * 1.35 < Margin) NewSheet(page);
                for (int i = 0; i < pieces.Count; i++)
                {
                    if (line.Level == 1 && i == 0 && Rgb(line.Colour) is { } swatch)
                        boxes.Add(new CidFontEmbedder.Box(sheet, x, y - size * 0.85, x + 8, y - size * 0.85 + 8, swatch.Item1, swatch.Item2, swatch.Item3));
                    var (tr, tg, tb) = line.Level switch { 0 => (0.12, 0.25, 0.55), 3 => (0.35, 0.35, 0.35), _ => (0.1, 0.1, 0.1) };
                    Write(pieces[i], size, x + (line.Level == 1 ? 12 : 0), tr, tg, tb, 1.35);
                }
                if (line.Level == 2 || line.Level == 3) y -= 1;
            }
        }
        source?.Dispose();
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return CidFontEmbedder.WriteRuns(ms.ToArray(), runs, boxes);
    }

    static (double, double, double)? Rgb(string hex) =>
        hex is { Length: 7 } && int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)
            ? ((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0) : null;

    /// <summary>The text cut into lines no wider than <paramref name="widthPt"/>, at spaces and between Thai words.</summary>
    static List<string> Wrap(string text, double widthPt, double size, byte[] face)
    {
        double Width(string s) => ThaiShaper.Shape(face, s) is { } r ? r.Glyphs.Sum(g => g.XAdvance) * size / r.UnitsPerEm : 0;
        var words = new List<string>();
        var word = new System.Text.StringBuilder();
        foreach (char ch in ThaiWrap.Breakable(text))
        {
            if (ch != '\u200B') word.Append(ch);
            if (ch is ' ' or '\u200B') { words.Add(word.ToString()); word.Clear(); }
        }
        words.Add(word.ToString());
        var lines = new List<string>();
        string current = "";
        foreach (var w in words.Where(w => w.Length > 0))
        {
            if (current.Length > 0 && Width(current + w.TrimEnd()) > widthPt)
            {
                lines.Add(current.TrimEnd());
                current = "";
            }
            current += current.Length == 0 ? w.TrimStart() : w;
        }
        if (current.Trim().Length > 0 || lines.Count == 0) lines.Add(current.TrimEnd());
        return lines;
    }
}
