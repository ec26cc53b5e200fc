using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Services;

namespace TorbeNor.Utils;

/// <summary>
/// Text stamps: the picture of a label in a colour and frame ("rect", "ribbon" or "none"), and the
/// stamp kept in a group of the user's stamp library (<see cref="StampLibrary"/>) as a PNG.
/// </summary>
public static class StampService
{
    /// <summary>The preview of a text stamp, as it will be made.</summary>
    public static ImageSource RenderTextStamp(string label, string hex, string shape)
        => Render(label, hex, shape, "Tahoma", 28, true);

    /// <summary>Makes the stamp's picture and keeps it in the group; the library item for it.</summary>
    public static StampItem CreateTextStamp(string label, string hex, string shape, string group)
    {
        var picture = Render(label, hex, shape, "Tahoma", 28, true);
        var path = StampLibrary.FreeName(StampLibrary.Folder(group), label, ".png");
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(picture));
        using (var fs = File.Create(path)) png.Save(fs);
        return new StampItem(label.Trim(), path, false, group);
    }

    /// <summary>
    /// Draws stamp text at 300 dpi on a transparent picture: bold or regular in the family and size
    /// (points), in the colour, inside its frame - a double-ruled rounded rectangle, a ribbon with
    /// notched ends, or none.
    /// </summary>
    internal static BitmapSource Render(string text, string hex, string shape, string family, double sizePt, bool bold)
    {
        const double Dpi = 300, K = 96.0 / 72;     // drawn in DIPs (points × 4/3), kept at 300 dpi
        var colour = ParseColour(hex);
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        var ft = new FormattedText(ThaiWrap.Strip(text), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(family), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            sizePt * K, brush, 1.0) { TextAlignment = TextAlignment.Center };
        double pad = sizePt * K * 0.45, rule = Math.Max(2, sizePt * K * 0.08);
        double tw = Math.Max(1, ft.WidthIncludingTrailingWhitespace), th = Math.Max(1, ft.Height);
        double notch = shape == "ribbon" ? th * 0.5 : 0;
        double w = tw + 2 * pad + 2 * notch + 2 * rule, h = th + 2 * pad + 2 * rule;
        var pen = new Pen(brush, rule);
        pen.Freeze();
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var outer = new Rect(rule / 2, rule / 2, w - rule, h - rule);
            switch (shape)
            {
                case "rect":
                    dc.DrawRoundedRectangle(null, pen, outer, pad * 0.6, pad * 0.6);
                    var inner = outer; inner.Inflate(-rule * 2, -rule * 2);
                    dc.DrawRoundedRectangle(null, new Pen(brush, rule / 2), inner, pad * 0.45, pad * 0.45);
                    break;
                case "ribbon":
                    var g = new StreamGeometry();
                    using (var c = g.Open())
                    {
                        c.BeginFigure(new Point(outer.Left, outer.Top), true, true);
                        c.LineTo(new Point(outer.Right, outer.Top), true, false);
                        c.LineTo(new Point(outer.Right - notch, outer.Top + outer.Height / 2), true, false);
                        c.LineTo(new Point(outer.Right, outer.Bottom), true, false);
                        c.LineTo(new Point(outer.Left, outer.Bottom), true, false);
                        c.LineTo(new Point(outer.Left + notch, outer.Top + outer.Height / 2), true, false);
                    }
                    g.Freeze();
                    dc.DrawGeometry(null, pen, g);
                    break;
            }
            // Centred lines are laid out across the widest one, which starts at the origin.
            dc.DrawText(ft, new Point((w - tw) / 2, rule + pad));
        }
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * Dpi / 96), (int)Math.Ceiling(h * Dpi / 96), Dpi, Dpi, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>"#RRGGBB" (the hash may be left off); an unreadable value gives stamp red.</summary>
    internal static Color ParseColour(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex); }
        catch (FormatException) { return Color.FromRgb(198, 40, 40); }
        catch (NotSupportedException) { return Color.FromRgb(198, 40, 40); }
    }
}
