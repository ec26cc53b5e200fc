/*
 * Straightens chosen PDF pages by rendering each through Docnet (Pdfium) under a shared lock,
 * warping the pixels with the homography BookScanService plans for the quad, and encoding the
 * result as JPEG. PdfSharp then replaces each such page's content with its image. Stretch drives
 * the flow: WarpBgra maps every output pixel back into the rendered page, and Bilinear samples it
 * there. Input bytes come back unchanged when no page is listed, the quad is the identity, or no
 * page rendered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Windows;
using PdfSharp.Drawing;
using Docnet.Core.Readers;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;

namespace TorbeNor.Services;

/// <summary>
/// Straightens a photographed page into the rectangle BookScanService plans it
/// into — a true projective warp.
/// </summary>
public static class PerspectiveService
{
    /// <summary>Render/scan resolution used when straightening pages.</summary>
    public const int DefaultDpi = 200;

    /// <summary>A quad that is still (numerically) the whole rectangle needs no
    /// perspective fix — skip it and never re-encode such a page.</summary>
    public static bool IsIdentity(BookScanService.PageQuad q, double tolerance = 0.002)
    {
        // Corners are checked in the order of id (top-left, top-right, bottom-right, bottom-left),
        // so the same four points listed in another order do not count as identity.
        var c = q.Round();
        var id = new[] { (0d, 0d), (1d, 0d), (1d, 1d), (0d, 1d) };
        for (var k = 0; k < 4; k++)
            if (Math.Abs(c[k].X - id[k].Item1) > tolerance || Math.Abs(c[k].Y - id[k].Item2) > tolerance) return false;
        return true;
    }

    /// <summary>Straightens one page: pixel → sheet via the planned homography,
    /// bilinear-sampled. Returns BGRA for
    /// <paramref name="outW"/> x <paramref name="outH"/>.</summary>
    public static byte[] WarpBgra(byte[] src, int w, int h, BookScanService.PageQuad quad,
        out int outW, out int outH)
    {
        var plan = BookScanService.PlanPage(quad, w, h);
        outW = Math.Max(1, plan.W); outH = Math.Max(1, plan.H);
        // Sizes past int.MaxValue bytes give an empty array while outW and outH still report the
        // planned size; for example, 30000 x 20000 x 4 is 2.4e9.
        var bytes = (long)outW * outH * 4 > int.MaxValue ? Array.Empty<byte>() : new byte[outW * outH * 4];
        if (bytes.Length == 0 || w < 1 || h < 1) return bytes;
        for (var y = 0; y < outH; y++)
        {
            var i = y * outW * 4;
            for (var x = 0; x < outW; x++)
            {
                // Each output pixel is mapped back to a source position and sampled there, so
                // every output pixel gets a value even where the warp stretches the page.
                var (sx, sy) = plan.ToSheet.Map(x, y);
                Bilinear(src, w, h, sx, sy, bytes, i + x * 4);
            }
        }
        return bytes;
    }

    private static void Bilinear(byte[] s, int w, int h, double x, double y, byte[] d, int at)
    {
        // Clamping repeats the edge pixels for positions outside the source instead of reading
        // past the buffer; x = 900.4 with w = 800 becomes 799.
        var cx = Math.Clamp(x, 0, w - 1); var cy = Math.Clamp(y, 0, h - 1);
        // At the last column or row, x1 or y1 equals x0 or y0, so the blend collapses to a single
        // pixel.
        int x0 = (int)cx, y0 = (int)cy, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
        double fx = cx - x0, fy = cy - y0;
        int p00 = (y0 * w + x0) * 4, p10 = (y0 * w + x1) * 4, p01 = (y1 * w + x0) * 4, p11 = (y1 * w + x1) * 4;
        for (var c = 0; c < 4; c++)
        {
            // Blends along x on the upper row (t) and the lower row (b), then along y; fx = 0.25
            // between 100 and 200 gives 125.
            double t = s[p00 + c] * (1 - fx) + s[p10 + c] * fx, b = s[p01 + c] * (1 - fx) + s[p11 + c] * fx;
            d[at + c] = (byte)Math.Clamp(t * (1 - fy) + b * fy, 0, 255);
        }
    }

    /// <summary>Straightens the given pages of an already-scaled PDF into their
    /// planned quads, re-encoding those pages as JPEG. One quad is used for all
    /// the given pages.</summary>
    public static byte[] Stretch(byte[] bytes, IEnumerable<int> pageIndices, BookScanService.PageQuad quad,
        int dpi = DefaultDpi, int jpegQuality = 88)
    {
        // Removing duplicates and sorting renders each page only once, in ascending order.
        var pages = pageIndices.Distinct().OrderBy(i => i).ToList();
        if (pages.Count == 0 || IsIdentity(quad)) return bytes;
        // PDF units are 1/72 inch, so 200 dpi renders at a scale of 200 / 72, about 2.78.
        dpi = Math.Clamp(dpi, 72, 600);
        PdfFontSetup.Ensure();
        var warped = new Dictionary<int, byte[]>(); // page -> JPEG
        Docnet.Core.Readers.IDocReader? rd = null;
        try
        {
            // All Pdfium access is serialized on the lock PdfRenderService shares.
            lock (PdfRenderService.PdfiumLock)
            {
                rd = Docnet.Core.DocLib.Instance.GetDocReader(bytes, new Docnet.Core.Models.PageDimensions(dpi / 72.0));
                var n = rd.GetPageCount();
                foreach (var pi in pages)
                {
                    // The unsigned cast rejects negative indices and indices past the page count
                    // in a single comparison.
                    if ((uint)pi >= (uint)n) continue;
                    using var page = rd.GetPageReader(pi);
                    int w = page.GetPageWidth(), h = page.GetPageHeight();
                    var bgra = WarpBgra(ToOpaqueBgra(page.GetImage(Docnet.Core.Models.RenderFlags.RenderAnnotations), w, h), w, h,
                        quad, out var ow, out var oh);
                    warped[pi] = Jpeg(bgra, ow, oh, dpi, jpegQuality);
                }
            }
        }
        finally { PdfRenderService.Retire(rd); }
        if (warped.Count == 0) return bytes;
        // Replace the content of each straightened page with its image.
        using var doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Modify);
        foreach (var (pi, jpeg) in warped)
        {
            if ((uint)pi >= (uint)doc.PageCount) continue;
            var page = doc.Pages[pi];
            // Replace discards the page's old content. The JPEG is then drawn over the whole page
            // in points, whatever its pixel size.
            using var g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Replace);
            using var img = XImage.FromStream(new MemoryStream(jpeg, 0, jpeg.Length, writable: false, publiclyVisible: true));
            g.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
        }
        using var ms = new MemoryStream();
        // closeStream: false keeps ms open so ToArray can read it afterwards.
        doc.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    private static byte[] ToOpaqueBgra(byte[] raw, int w, int h)
    {
        // Rendered pixels are composited onto white and given full alpha, because JPEG has no
        // transparency.
        var bgr = PdfRenderService.OnWhite(raw, w, h); // white-composited, 3 bytes per pixel
        var bgra = new byte[w * h * 4];
        for (int i = 0, j = 0; i < bgra.Length; i += 4, j += 3)
        {
            bgra[i] = bgr[j]; bgra[i + 1] = bgr[j + 1]; bgra[i + 2] = bgr[j + 2]; bgra[i + 3] = 255;
        }
        return bgra;
    }

    private static byte[] Jpeg(byte[] bgra, int w, int h, int dpi, int quality)
    {
        // The stride is w * 4 because each Bgra32 pixel takes four bytes.
        var bmp = BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Bgra32, null, bgra, w * 4);
        var enc = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
