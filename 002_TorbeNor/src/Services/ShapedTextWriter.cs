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
