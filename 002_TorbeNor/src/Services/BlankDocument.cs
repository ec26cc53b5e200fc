using System.Globalization;
using PdfSharp.Pdf;

namespace TorbeNor.Services;

/// <summary>
/// New, empty PDFs: the paper sizes offered for them and the file itself.
/// </summary>
public static class BlankDocument
{
    /// <summary>A size offered in the new-document dialog, portrait, in millimetres.</summary>
    public sealed record Paper(string Name, double WidthMm, double HeightMm)
    {
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "{0}  ({1:0.#} × {2:0.#} mm)", Name, WidthMm, HeightMm);
    }

    /// <summary>The offered sizes; A4 first, as the dialog starts on it.</summary>
    public static IReadOnlyList<Paper> Sizes { get; } =
    [
        new("A4", 210, 297), new("A3", 297, 420), new("A5", 148, 210), new("B4", 250, 353), new("B5", 176, 250),
        new("Letter", 215.9, 279.4), new("Legal", 215.9, 355.6), new("Tabloid", 279.4, 431.8),
    ];

    /// <summary>The offered size a portrait width and height stand for, within half a millimetre; null for none.</summary>
    public static Paper? Match(double widthMm, double heightMm)
        => Sizes.FirstOrDefault(p => Math.Abs(p.WidthMm - widthMm) < 0.5 && Math.Abs(p.HeightMm - heightMm) < 0.5);

    /// <summary>A page's size in points, turned when <paramref name="landscape"/>.</summary>
    public static (double Width, double Height) PageSize(double widthMm, double heightMm, bool landscape)
    {
        double w = widthMm * 72 / 25.4, h = heightMm * 72 / 25.4;
        // Landscape puts the long side across whatever way round the size was given.
        return landscape == (w > h) ? (w, h) : (h, w);
    }

    /// <summary>A PDF of <paramref name="pages"/> empty pages of that size.</summary>
    public static byte[] Create(double widthMm, double heightMm, bool landscape, int pages)
    {
        if (widthMm <= 0 || heightMm <= 0) throw new ArgumentOutOfRangeException(nameof(widthMm));
        var (w, h) = PageSize(widthMm, heightMm, landscape);
        using var doc = new PdfDocument();
        for (int i = 0; i < Math.Max(1, pages); i++)
        {
            var page = doc.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(w);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(h);
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
