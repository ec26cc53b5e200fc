/*
 * Rebuilds a PDF as image-only pages. Each source page is rendered through Docnet at a clamped
 * DPI, flattened onto white, JPEG-encoded at a clamped quality and drawn full-size onto a new
 * PDFsharp page. All rendering runs inside PdfRenderService.PdfiumLock. The reader is passed to
 * PdfRenderService.Retire in the finally block, even when rendering or saving throws.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;

namespace TorbeNor.Services;

/// <summary>Lossy image recompression: re-rasterise every page at the chosen
/// DPI and JPEG-encode it at the chosen quality, flattening vectors/text/form
/// fields to one raster image per page.</summary>
public static class CompressService
{
    public static byte[] Compress(byte[] pdf, int dpi, int jpegQuality)
    {
        // Out-of-range inputs are pulled into range rather than rejected, so 1000 dpi renders at
        // 600 and quality 0 encodes at 1.
        dpi = Math.Clamp(dpi, 36, 600);
        jpegQuality = Math.Clamp(jpegQuality, 1, 100);
        Docnet.Core.Readers.IDocReader? docH = null;
        try
        {
            lock (PdfRenderService.PdfiumLock)
            {
                // Scaling by dpi/72 turns one PDF point into dpi/72 pixels, so a 612-point-wide
                // page at 150 dpi renders 1275 pixels wide.
                docH = DocLib.Instance.GetDocReader(pdf, new PageDimensions(dpi / 72.0));
                int n = docH!.GetPageCount();

                using var outDoc = new PdfSharp.Pdf.PdfDocument();
                for (int p = 0; p < n; p++)
                {
                    using var pageH = docH.GetPageReader(p);
                    int w = pageH.GetPageWidth();
                    int h = pageH.GetPageHeight();
                    byte[] raw = pageH.GetImage(Docnet.Core.Models.RenderFlags.RenderAnnotations);
                    var bmp = System.Windows.Media.Imaging.BitmapSource.Create(
                        w, h, dpi, dpi,
                        System.Windows.Media.PixelFormats.Bgr24, null, PdfRenderService.OnWhite(raw, w, h), w * 3);
                    var jpeg = new JpegBitmapEncoder { QualityLevel = jpegQuality };
                    jpeg.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                    byte[] jpegBytes;
                    using (var mem = new MemoryStream())
                    {
                        jpeg.Save(mem);
                        jpegBytes = mem.ToArray();
                    }

                    var page = outDoc.AddPage();
                    // Dividing back by the same dpi restores the source page size in points, for
                    // example 1275 * 72 / 150 = 612.
                    page.Width  = PdfSharp.Drawing.XUnit.FromPoint(w * 72.0 / dpi);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(h * 72.0 / dpi);
                    using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                    using var img = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(jpegBytes, 0, jpegBytes.Length, false, true));
                    g.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
                }
                using var outStream = new MemoryStream();
                // Passing false keeps outStream open so that ToArray can still read the saved
                // bytes.
                outDoc.Save(outStream, false);
                return outStream.ToArray();
            }
        }
        finally { PdfRenderService.Retire(docH); }
    }
}
