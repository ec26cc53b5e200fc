namespace TorbeNor.Services;

/// <summary>The characters of a page in PDFium's reading order (made-up spaces and line breaks included).</summary>
internal static partial class PdfiumNative
{
    public static Glyph[] GlyphsOf(nint page) => WithText(page, tp => tp == 0 ? [] : ReadGlyphs(tp));
}

/// <summary>
/// One page's text as PDFium reads it, with each character's box in page units (1/96 inch,
/// top-left origin, as the editor places its marks), and the page's shown size in points.
/// What the exports read.
/// </summary>
internal sealed record PageChars(int Index, double WidthPt, double HeightPt, string Text, IReadOnlyList<PdfiumNative.RectDip> Boxes)
{
    /// <summary>The pages asked for (all when null), read under the PDFium lock.</summary>
    public static List<PageChars> Read(byte[] pdf, IEnumerable<int>? pages = null)
    {
        var read = new List<PageChars>();
        lock (PdfiumNative.PdfiumLock)
        {
            if (!PdfiumNative.TryOpenDocument(pdf, out var doc, out var pin))
                throw new InvalidDataException("PDFium cannot read the document.");
            try
            {
                var sizes = PdfiumNative.TryReadPagePointSizes(doc) ?? [];
                foreach (int index in pages ?? Enumerable.Range(0, sizes.Count))
                {
                    if (index < 0 || index >= sizes.Count) continue;
                    nint page = PdfiumNative.LoadPage(doc, index);
                    try
                    {
                        if (PdfiumNative.SpaceOf(page) is not { } space) continue;
                        var glyphs = PdfiumNative.GlyphsOf(page);
                        var boxes = glyphs.Select(g =>
                        {
                            var (x0, y0) = space.ToDisplay(g.Left, g.Bottom);
                            var (x1, y1) = space.ToDisplay(g.Right, g.Top);
                            double left = Math.Min(x0, x1), top = space.DisplayH - Math.Max(y0, y1);
                            return new PdfiumNative.RectDip(left / 0.75, top / 0.75, Math.Abs(x1 - x0) / 0.75, Math.Abs(y1 - y0) / 0.75);
                        }).ToList();
                        read.Add(new PageChars(index, sizes[index].Width, sizes[index].Height,
                            new string(glyphs.Select(g => g.Char).ToArray()), boxes));
                    }
                    finally { PdfiumNative.ClosePage(page); }
                }
            }
            finally { PdfiumNative.CloseDocument(doc, pin); }
        }
        return read;
    }

    /// <summary>The box around characters <paramref name="start"/> to start + length, one per line they run over.</summary>
    public List<PdfiumNative.RectDip> BoxesOf(int start, int length)
    {
        var lines = new List<PdfiumNative.RectDip>();
        for (int i = start; i < Math.Min(start + length, Text.Length); i++)
        {
            var b = Boxes[i];
            if (b.W <= 0 || b.H <= 0) continue;
            // A character beside the last box's line (its middle within that box's height) widens it.
            if (lines.Count > 0 && lines[^1] is var last && b.Y + b.H / 2 > last.Y && b.Y + b.H / 2 < last.Y + last.H)
            {
                double x = Math.Min(last.X, b.X), y = Math.Min(last.Y, b.Y);
                lines[^1] = new(x, y, Math.Max(last.X + last.W, b.X + b.W) - x, Math.Max(last.Y + last.H, b.Y + b.H) - y);
            }
            else lines.Add(b);
        }
        return lines;
    }

    /// <summary>The characters that lie inside <paramref name="region"/>, with the spaces and line breaks between them.</summary>
    public PageChars Within(PageRegion region)
    {
        var keep = Enumerable.Range(0, Text.Length)
            .Where(i => Boxes[i].W > 0 && Boxes[i].H > 0 ? region.Holds(Boxes[i]) : char.IsWhiteSpace(Text[i])).ToList();
        return this with { Text = new string(keep.Select(i => Text[i]).ToArray()), Boxes = keep.Select(i => Boxes[i]).ToList() };
    }

    /// <summary>The page's lines (PDFium's line breaks), blank ones left out, each with its box and where it starts in <see cref="Text"/>.</summary>
    public IEnumerable<(string Text, PdfiumNative.RectDip Box, int Start)> Lines()
    {
        int start = 0;
        for (int i = 0; i <= Text.Length; i++)
        {
            if (i < Text.Length && Text[i] is not ('\r' or '\n')) continue;
            var line = Text[start..i];
            if (line.Trim().Length > 0 && BoxesOf(start, i - start) is [var first, ..] boxes)
            {
                double x = boxes.Min(b => b.X), y = first.Y;
                yield return (line.TrimEnd(), new(x, y, boxes.Max(b => b.X + b.W) - x, boxes.Max(b => b.Y + b.H) - y), start);
            }
            start = i + 1;
        }
    }
}
