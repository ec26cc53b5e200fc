using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Shared geometry helpers for pages that carry a /Rotate value, so previews,
/// signing and the metadata tools all work on the page as the user SEES it.
/// Page space is anchored to the MediaBox origin (x1, y1), not to (0,0), and
/// the display size is the MediaBox size with width and height swapped for
/// /Rotate 90 and 270.
/// </summary>
internal static class PageGeometry
{
    /// <summary>Normalised /Rotate value (0, 90, 180 or 270), inherited from the page tree.</summary>
    public static int Rotate(PdfPage page)
    {
        PdfDictionary? dict = page;
        // Walks up /Parent so an inherited /Rotate counts, stopping after 8 levels so a looping
        // page tree cannot spin forever.
        for (int depth = 0; depth < 8 && dict != null; dict = dict.Elements.GetDictionary("/Parent"), depth++)
        {
            if (dict.Elements.ContainsKey("/Rotate"))
            {
                int r = dict.Elements.GetInteger("/Rotate") % 360;
                if (r < 0) r += 360;
                // Snaps to a multiple of 90 after the sign fix, e.g. -90 becomes 270 and 100
                // becomes 90.
                return r / 90 * 90 % 360;
            }
        }
        return 0;
    }

    /// <summary>MediaBox as (x1, y1, width, height), falling back to the page size when the MediaBox is empty.</summary>
    public static (double X1, double Y1, double Width, double Height) Media(PdfPage page)
    {
        var mb = page.MediaBox;
        double x1 = mb.X1, y1 = mb.Y1;
        double w = Math.Abs(mb.X2 - mb.X1), h = Math.Abs(mb.Y2 - mb.Y1);
        // An empty or zero-area MediaBox falls back to the page size anchored at (0,0).
        if (w <= 0 || h <= 0) { w = page.Width.Point; h = page.Height.Point; x1 = y1 = 0; }
        return (x1, y1, w, h);
    }

    /// <summary>Size of the page as viewers display it (width/height swapped for 90/270).</summary>
    public static (double Width, double Height) DisplaySize(PdfPage page)
    {
        var (_, _, w, h) = Media(page);
        bool swap = Rotate(page) is 90 or 270;
        return swap ? (h, w) : (w, h);
    }

    /// <summary>
    /// Content-stream `cm` matrix ("a b c d e f" in PDF syntax) that maps the
    /// unit square onto the page's MediaBox, turned to match the page's
    /// /Rotate value. Returned as a ready-to-embed operand:  q &lt;matrix&gt; cm ... Q.
    /// On an upright page it is "w 0 0 h x1 y1".
    /// </summary>
    public static string OverlayMatrix(PdfPage page)
    {
        var (x1, y1, dw, dh) = Media(page);
        return Rotate(page) switch
        {
            90 => $"0 {F(dh)} -{F(dw)} 0 {F(x1 + dw)} {F(y1)}",
            180 => $"-{F(dw)} 0 0 -{F(dh)} {F(x1 + dw)} {F(y1 + dh)}",
            270 => $"0 -{F(dh)} {F(dw)} 0 {F(x1)} {F(y1 + dh)}",
            _ => $"{F(dw)} 0 0 {F(dh)} {F(x1)} {F(y1)}",
        };
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, since a comma would break the
    /// content-stream syntax.
    /// </summary>
    private static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
