/*
 * Renders a rectangle of one PDF page to a frozen Bgr24 bitmap at 96 DPI, loading the bytes into a
 * new PdfRenderService on each call and copying its output into a fresh bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// Bitmapový výřez stránky PDF jako <see cref="BitmapSource"/> (Bgr24, 96 DPI).
/// </summary>
public static class SnapshotService
{
    public const double MinSide = 4;

    public static BitmapSource? Render(byte[] pdf, int pageIndex, Rect areaBase, double pixelsPerBaseDip)
    {
        if (areaBase.Width < MinSide || areaBase.Height < MinSide || pixelsPerBaseDip <= 0) return null;
        var doc = new PdfRenderService();
        doc.Load(pdf);
        if (pageIndex < 0 || pageIndex >= doc.PageCount) return null;
        var img = doc.RenderRegion(pageIndex, pixelsPerBaseDip, 1, areaBase, false);
        if (img == null) return null;
        var bgr = new FormatConvertedBitmap(img.Image, PixelFormats.Bgr24, null, 0);
        var w = bgr.PixelWidth; var h = bgr.PixelHeight;
        // Bgr24 uses 3 bytes per pixel, so a 100-pixel row takes 300 bytes.
        var stride = w * 3;
        var px = new byte[stride * h];
        bgr.CopyPixels(px, stride, 0);
        var bs = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, px, stride);
        // Freezing lets the bitmap be used from other threads.
        bs.Freeze();
        return bs;
    }
}
