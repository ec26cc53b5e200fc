using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf;

namespace TorbeNor.Services;

/// <summary>
/// Puts a picture into a PDF opened with PdfSharp as an image XObject: its colour as /DeviceRGB
/// and its transparency as a /SMask, both deflated.
/// </summary>
public static class PdfImageEmbedder
{
    /// <summary>
    /// The picture (PNG or any format WPF decodes) as an image object of <paramref name="doc"/>,
    /// its alpha scaled by <paramref name="opacity"/> (0-1); null when it cannot be decoded.
    /// </summary>
    public static PdfDictionary? EmbedPng(PdfDocument doc, byte[] png, double opacity)
    {
        byte[] px;
        int w, h;
        try
        {
            var frame = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            (w, h) = (bgra.PixelWidth, bgra.PixelHeight);
            px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException) { return null; }

        var rgb = new byte[w * h * 3];
        var alpha = new byte[w * h];
        double keep = Math.Clamp(opacity, 0, 1);
        for (int i = 0; i < w * h; i++)
        {
            rgb[i * 3] = px[i * 4 + 2];
            rgb[i * 3 + 1] = px[i * 4 + 1];
            rgb[i * 3 + 2] = px[i * 4];
            alpha[i] = (byte)Math.Round(px[i * 4 + 3] * keep);
        }
        // The mask goes first: the colour image names it by reference.
        var mask = PageStampService.NewImage(doc, w, h, alpha, "/DeviceGray", null);
        return PageStampService.NewImage(doc, w, h, rgb, "/DeviceRGB", mask);
    }
}
