using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorbeNor.Services;

/// <summary>
/// Puts a certified copy together: the pages <see cref="CopyLayout"/> plans, the dated certify text
/// in the signer's ink, and the finished PDF with every picture at its size on the paper.
/// </summary>
public static class CopyComposer
{
    /// <summary>The certify text's default ink: a ballpoint blue.</summary>
    public static readonly Color Ink = Color.FromRgb(0x1F, 0x3A, 0x93);

    /// <summary>One planned page: its pictures and the top-left of its certify block, in millimetres.</summary>
    public sealed record PlannedPage(IReadOnlyList<PlacedPicture> Items, Point CertAt);

    /// <summary>The pages for the documents, each its pictures and whether each picture takes a page of its own.</summary>
    public static List<PlannedPage> Plan(IEnumerable<(IReadOnlyList<CopyPicture> Pictures, bool OnePerPage)> documents) =>
        CopyLayout.Plan(documents).Select(p => new PlannedPage(p.Items, new Point(p.CertX, p.CertY))).ToList();

    /// <summary>
    /// Today's date as a certify line writes it: Thai months and the Buddhist year for a Thai label
    /// ("5 มีนาคม 2568"), else English ("5 March 2025").
    /// </summary>
    public static string DateText(DateTime date, bool thai) => thai
        ? date.ToString("d MMMM yyyy", new CultureInfo("th-TH") { DateTimeFormat = { Calendar = new ThaiBuddhistCalendar() } })
        : date.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB"));

    /// <summary>True when the text has a Thai letter in it.</summary>
    public static bool HasThai(string text) => text.Any(c => c is >= '\u0E00' and <= '\u0E7F');

    /// <summary>
    /// The PDF of <paramref name="plan"/>: each page's pictures (from <paramref name="picture"/>) at
    /// their places, and on every page the certify block when there is one, at
    /// <paramref name="certAt"/>'s place for that page.
    /// </summary>
    public static byte[] Compose(IReadOnlyList<PlannedPage> plan, Func<CopyPicture, BitmapSource> picture,
        BitmapSource? certify, Func<int, Point> certAt)
    {
        byte[]? cert = certify == null ? null : Encode(certify, png: true);
        return CopyLayout.Write(plan.Select((page, i) =>
        {
            var items = page.Items.Select(p => (Encode(picture(p.Picture), png: false), p.X, p.Y, p.W, p.H)).ToList();
            if (cert != null)
            {
                var at = certAt(i);
                items.Add((cert, at.X, at.Y, CopyLayout.CertWmm, CopyLayout.CertHmm));
            }
            return items;
        }).ToList());
    }

    /// <summary>A picture as JPEG (photos), or PNG for a drawing with see-through parts.</summary>
    public static byte[] Encode(BitmapSource source, bool png)
    {
        BitmapEncoder encoder = png ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 90 };
        // JPEG has no transparency: see-through pixels go on white paper first.
        if (!png && source.Format != PixelFormats.Bgr24) source = OnWhite(source);
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static BitmapSource OnWhite(BitmapSource source)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var all = new Rect(0, 0, source.PixelWidth, source.PixelHeight);
            dc.DrawRectangle(Brushes.White, null, all);
            dc.DrawImage(source, all);
        }
        var target = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var flat = new FormatConvertedBitmap(target, PixelFormats.Bgr24, null, 0);
        flat.Freeze();
        return flat;
    }
}
