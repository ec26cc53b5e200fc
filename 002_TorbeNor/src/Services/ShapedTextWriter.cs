using System.IO;
using System.Text;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Writes shaped text and drawn blocks into a PDF's pages for the editor: stamp values, rewritten
/// lines, text frames. The glyph writing itself is CidFontEmbedder's.
/// </summary>
public static class ShapedTextWriter
{
    /// <summary>A shaped line at a baseline start on a page (points, y up), in a font size and colour.</summary>
    public sealed record Run(int PageIndex, string Text, ThaiShaper.Result Shaped, byte[] Face,
        double X, double Y, double Size, Color Color);

    /// <summary>Draws the lines, each face embedded once as a subset of the glyphs they use.</summary>
    public static byte[] WriteRuns(byte[] pdf, IReadOnlyList<Run> runs)
        => CidFontEmbedder.WriteRuns(pdf, runs.Select(r => new CidFontEmbedder.Run(r.PageIndex, r.Text, r.Shaped, r.Face,
            r.X, r.Y, r.Size, r.Color.R / 255.0, r.Color.G / 255.0, r.Color.B / 255.0)).ToList());

    /// <summary>
    /// One shaped piece of a rewritten line, with its pen at (<see cref="OriginX"/>, <see cref="OriginY"/>)
    /// in user space, the optional-content layers it belongs to, and the ids of the stretched line
    /// (<see cref="Line"/>) and paragraph (<see cref="Block"/>) it is part of, 0 for none.
    /// </summary>
    public sealed record Placement(string Text, ThaiShaper.Result Shaped, byte[] Face, double OriginX, double OriginY,
        double Size, Color Color, IReadOnlyList<string> Layers)
    {
        public int Line { get; init; }
        public int Block { get; init; }
    }

    /// <summary>A filled rectangle drawn beneath the text - an underline or strike-through rule - in user space.</summary>
    public sealed record Backdrop(double L, double B, double R, double T, Color Color);

    /// <summary>
    /// Writes rewritten lines onto one page: the <paramref name="underlay"/> block first (a filled
    /// frame), the backdrops, then the pieces. A piece without a face of its own is written in
    /// <paramref name="face"/>. With <paramref name="behind"/> everything goes under the page's own
    /// content. The same array comes back when there is nothing to write.
    /// </summary>
    public static byte[] WriteMany(byte[] pdf, int pageIndex, IReadOnlyList<Placement> pieces, byte[] face,
        IReadOnlyList<Backdrop> boxes, bool behind, string? underlay)
        => CidFontEmbedder.WriteRuns(pdf,
            pieces.Select(p => new CidFontEmbedder.Run(pageIndex, p.Text, p.Shaped, p.Face is { Length: > 0 } own ? own : face,
                p.OriginX, p.OriginY, p.Size, p.Color.R / 255.0, p.Color.G / 255.0, p.Color.B / 255.0, p.Line, p.Block, p.Layers)).ToList(),
            boxes.Select(b => new CidFontEmbedder.Box(pageIndex, b.L, b.B, b.R, b.T, b.Color.R / 255.0, b.Color.G / 255.0, b.Color.B / 255.0)).ToList(),
            underlay, behind);

    /// <summary>
    /// Adds a block of content operators on top of a page, kept apart from the page's own content by
    /// q … Q. The bytes come back unchanged when the page does not exist.
    /// </summary>
    public static byte[] AppendContent(byte[] pdf, int pageIndex, string block)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        if (pageIndex < 0 || pageIndex >= doc.PageCount || string.IsNullOrWhiteSpace(block)) return pdf;
        var page = doc.Pages[pageIndex];
        page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
        page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes("Q\nq\n" + block + "\nQ\n"));
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
