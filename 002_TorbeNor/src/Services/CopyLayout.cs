using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// One picture of a copy as it goes on paper: the encoded picture and its size on the page in
/// millimetres (a card's true size, or larger when enlarged). A full-page picture (a scanned sheet)
/// takes a page of its own.
/// </summary>
public sealed class CopyPicture
{
    public byte[] Image { get; set; } = Array.Empty<byte>();
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public bool FullPage { get; set; }
}

/// <summary>A picture placed on a page: its top-left corner and size in millimetres.</summary>
public sealed record PlacedPicture(CopyPicture Picture, double X, double Y, double W, double H);

/// <summary>One A4 page of a copy: its pictures and where the certify block starts (top-left, mm).</summary>
public sealed class CopyPage
{
    public List<PlacedPicture> Items { get; } = new();
    public double CertX { get; set; }
    public double CertY { get; set; }
}

/// <summary>
/// Lays the pictures of certified copies out on A4 pages at true size and writes the pages as PDF.
/// Each document starts a new page; its pictures go one under another, centred, as many as fit above
/// the room kept for the certify block, or one a page when asked. A picture too large for the page
/// is shrunk to fit.
/// </summary>
public static class CopyLayout
{
    public const double PageWmm = 210, PageHmm = 297, MarginMm = 15, GapMm = 8;
    /// <summary>The size kept for the certify block (label, signature, name, date).</summary>
    public const double CertWmm = 80, CertHmm = 36;

    /// <summary>The pages for <paramref name="documents"/>, each a list of pictures and whether each goes on a page of its own.</summary>
    public static List<CopyPage> Plan(IEnumerable<(IReadOnlyList<CopyPicture> Pictures, bool OnePerPage)> documents)
    {
        var pages = new List<CopyPage>();
        double bottom = PageHmm - MarginMm - CertHmm - GapMm;
        foreach (var (pictures, onePerPage) in documents)
        {
            CopyPage? page = null;
            double y = 0;
            foreach (var p in pictures)
            {
                if (p.FullPage)
                {
                    // A sheet fills its page, kept in proportion; the certify block sits in its
                    // bottom-right corner.
                    double fit = Math.Min(PageWmm / p.WidthMm, PageHmm / p.HeightMm);
                    double fw = p.WidthMm * Math.Min(1, fit), fh = p.HeightMm * Math.Min(1, fit);
                    var sheet = new CopyPage { CertX = PageWmm - MarginMm - CertWmm, CertY = PageHmm - MarginMm - CertHmm };
                    sheet.Items.Add(new PlacedPicture(p, (PageWmm - fw) / 2, (PageHmm - fh) / 2, fw, fh));
                    pages.Add(sheet);
                    page = null;
                    continue;
                }
                double k = Math.Min(1, Math.Min((PageWmm - 2 * MarginMm) / p.WidthMm, (bottom - MarginMm) / p.HeightMm));
                double w = p.WidthMm * k, h = p.HeightMm * k;
                if (page == null || onePerPage || y + h > bottom)
                {
                    pages.Add(page = new CopyPage());
                    y = MarginMm;
                }
                page.Items.Add(new PlacedPicture(p, (PageWmm - w) / 2, y, w, h));
                y += h + GapMm;
                // The certify block goes just under the last picture.
                page.CertX = (PageWmm - CertWmm) / 2;
                page.CertY = y;
            }
        }
        return pages;
    }

    /// <summary>
    /// A PDF of A4 pages, each holding its encoded pictures at the given places and sizes
    /// (millimetres from the page's top-left).
    /// </summary>
    public static byte[] Write(IEnumerable<IEnumerable<(byte[] Image, double X, double Y, double W, double H)>> pages)
    {
        using var doc = new PdfDocument();
        foreach (var items in pages)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromMillimeter(PageWmm);
            page.Height = XUnit.FromMillimeter(PageHmm);
            using var g = XGraphics.FromPdfPage(page);
            foreach (var (bytes, x, y, w, h) in items)
            {
                using var image = XImage.FromStream(new MemoryStream(bytes, false));
                g.DrawImage(image, Pt(x), Pt(y), Pt(w), Pt(h));
            }
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>The pages of <paramref name="more"/> added after those of <paramref name="pdf"/>.</summary>
    public static byte[] Append(byte[] pdf, byte[] more)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        using var add = PdfReader.Open(new MemoryStream(more), PdfDocumentOpenMode.Import);
        foreach (var page in add.Pages) doc.AddPage(page);
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    static double Pt(double mm) => mm * 72 / 25.4;
}
