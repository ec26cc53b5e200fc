using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TorbeNor.Services;

/// <summary>
/// Builds a PDF from scanned pages — one image per page, each page sized to the
/// image's own print resolution.
/// </summary>
public static class ImagePdfBuilder
{
    /// <summary>Images (decoded per page) → one PDF document's bytes, in order.</summary>
    public static byte[] FromImages(System.Collections.Generic.IEnumerable<byte[]> images)
    {
        using var doc = new PdfDocument();
        foreach (var bytes in images)
        {
            // The stream is read-only and its buffer is exposed; no copy of the page bytes is
            // made.
            using var image = XImage.FromStream(new MemoryStream(bytes, 0, bytes.Length, false, true));
            // Assume 96 dpi when the image carries no resolution.
            double w = image.PointWidth > 1 ? image.PointWidth : image.PixelWidth * 72d / 96;
            // PointHeight of 1 or less counts as no resolution; e.g. 960 pixels at the assumed 96
            // dpi give 720 points (10 inches).
            double h = image.PointHeight > 1 ? image.PointHeight : image.PixelHeight * 72d / 96;
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(h);
            // The graphics must be disposed before the page is saved; the using scope ends each
            // iteration.
            using var g = XGraphics.FromPdfPage(page);
            g.DrawImage(image, 0, 0, w, h);
        }
        using var ms = new MemoryStream();
        // Saving with false leaves the stream open so its bytes can be copied out; an empty image
        // list yields a document with no pages.
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
