using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// Renders an annotation's lettering as a picture, for appearances whose text has no outline to
/// write (underlined text) or that must show alike in every viewer without a font.
/// </summary>
public static class AnnotationApRenderer
{
    /// <summary>
    /// The text of <paramref name="a"/> in a <paramref name="wDip"/> × <paramref name="hDip"/> box,
    /// laid out as <see cref="AnnotationApVector"/> lays it out, as a transparent PNG at
    /// <paramref name="pixelsPerDip"/> (3 when null). Null for empty text or a box of no size.
    /// </summary>
    public static byte[]? RenderTextPng(Annotation a, double wDip, double hDip, double? pixelsPerDip)
    {
        if (string.IsNullOrWhiteSpace(a.Text) || wDip < 1 || hDip < 1) return null;
        double scale = pixelsPerDip is > 0 ? pixelsPerDip.Value : 3;
        var typeface = new Typeface(new FontFamily(string.IsNullOrWhiteSpace(a.FontFamilyName) ? "Segoe UI" : a.FontFamilyName),
            a.FontItalic ? FontStyles.Italic : FontStyles.Normal, a.FontBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        var (insL, insT, insB) = a.TextInsets;
        var ft = new FormattedText(ThaiWrap.Breakable(a.Text), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
            a.FontSize, new SolidColorBrush(a.Color), scale)
        {
            MaxTextWidth = Math.Max(1, wDip - 2 * insL),
            Trimming = TextTrimming.None,
            TextAlignment = a.TextAlignH,
        };
        if (a.FontUnderline) ft.SetTextDecorations(TextDecorations.Underline);
        double top = a.VAlignKind switch
        {
            TextVAlignKind.Middle => insT + Math.Max(0, (hDip - insT - insB - ft.Height) / 2),
            TextVAlignKind.Bottom => Math.Max(insT, hDip - insB - ft.Height),
            _ => insT,
        };
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var spread = a.HAlignKind == TextHAlignKind.ThaiDistributed && !a.FontUnderline ? AnnotationApVector.SpreadGeometry(a, wDip, hDip) : null;
            if (spread != null) dc.DrawGeometry(new SolidColorBrush(a.Color), null, spread);
            else dc.DrawText(ft, new Point(insL, top));
        }
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(wDip * scale), (int)Math.Ceiling(hDip * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        png.Save(ms);
        return ms.ToArray();
    }
}
