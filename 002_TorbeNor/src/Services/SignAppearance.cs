using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorbeNor.Services;

/// <summary>
/// A sign box's appearance: background, logo, signature image and text, laid out and rendered
/// with WPF only.
/// </summary>
public static class SignAppearance
{
    /// <summary>Design width of the sign box; <see cref="RenderBitmap"/> scales it to the requested
    /// pixel width, and every element box is a fraction of it and of the design height.</summary>
    public const double DesignWidth = 1000.0;

    /// <summary>Reference width in points for a positive <c>FontSize</c>: the size is scaled by
    /// <see cref="DesignWidth"/> ÷ this value.</summary>
    public const double NominalWidthPt = 195.0;

    /// <summary>One display line's text, its left edge and its baseline, in design-point coords
    /// (y measured down from the top).</summary>
    public readonly record struct SignTextLine(string Text, double X, double Baseline);

    /// <summary>The text portion as a renderer-neutral plan: the lines, family name, size, colour,
    /// rotation and the text box in design points.</summary>
    public sealed record SignTextPlan(
        IReadOnlyList<SignTextLine> Lines, string Family, double FontSize, Color Colour, double Rotation,
        Rect Box);

    /// <summary>Breaks <paramref name="s"/>'s laid-out text into its display lines and records each
    /// line's left edge and baseline in design points. Null when there's no text.</summary>
    public static SignTextPlan? PlanText(SignAppearanceSpec s, double designH)
    {
        // Whitespace-only or null text yields no plan, the same rule Compose uses before drawing
        // text.
        if (string.IsNullOrWhiteSpace(s.Text)) return null;
        var (ft, b, fs, family) = LayOutText(s, DesignWidth, designH);
        if (ft is null) return null;
        var origin = new Point(b.X, b.Y);
        var lines = new List<SignTextLine>();
        // A line is the span lineStart..lineEnd of characters whose ink tops agree; lineStart of
        // -1 means no line is open.
        int lineStart = -1, lineEnd = -1; double lineTop = double.NaN, lineLeft = double.NaN;
        // Emits the open line with its leftmost ink edge and a baseline taken from the first
        // line's Baseline offset added to this line's top.
        void Flush()
        {
            if (lineStart < 0) return;
            // The slice includes trailing blank-ink characters, so line breaks are trimmed off the
            // end; inner spaces stay.
            string text = s.Text![lineStart..(lineEnd + 1)].TrimEnd('\r', '\n');
            if (text.Length > 0) lines.Add(new SignTextLine(text, lineLeft, lineTop + ft.Baseline));
            lineStart = -1;
        }
        for (int i = 0; i < s.Text!.Length; i++)
        {
            char ch = s.Text[i];
            // Hard breaks always end the current line, so blank lines produce nothing rather than
            // an empty entry.
            if (ch == '\r' || ch == '\n') { Flush(); continue; }
            Rect ink;
            // Each character's own highlight geometry reveals which wrapped line it landed on,
            // since FormattedText exposes no line breaks directly.
            try { ink = ft.BuildHighlightGeometry(origin, i, 1)?.Bounds ?? Rect.Empty; }
            catch { ink = Rect.Empty; } // a whitespace glyph may report no geometry
            // Characters with no ink extend an open line but never start one, so leading spaces
            // are dropped.
            if (ink.IsEmpty || double.IsNaN(ink.Top)) { if (lineStart >= 0) lineEnd = i; continue; }
            // A top shift of more than half a design point marks a wrap onto a new line; smaller
            // jitter counts as the same line.
            if (lineStart < 0 || Math.Abs(ink.Top - lineTop) > 0.5)
            {
                Flush();
                lineStart = i; lineTop = ink.Top; lineLeft = ink.Left;
            }
            else if (ink.Left < lineLeft) lineLeft = ink.Left;
            lineEnd = i;
        }
        Flush();
        // Text made only of whitespace and breaks ends with no lines and is treated like no text.
        return lines.Count == 0 ? null
            : new SignTextPlan(lines, family, fs, ParseColour(s.ColorHex), s.EffText.Rotation, b);
    }

    /// <summary>The laid-out text plus its box, the effective font size and the family — shared by
    /// <see cref="PlanText"/> and the rendered visual.</summary>
    private static (FormattedText? ft, Rect box, double fs, string family) LayOutText(
        SignAppearanceSpec s, double w, double h)
    {
        var b = Px(s.EffText, w, h);
        string family = string.IsNullOrWhiteSpace(s.FontFamily) ? "Tahoma" : s.FontFamily!;
        var tf = new Typeface(family);
        var brush = ParseBrush(s.ColorHex);
        // Align 1 centres, 2 right-aligns, and any other value falls back to left.
        var align = s.Align switch { 1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left };
        // MaxTextWidth is kept at least 1 because a zero width would stop the text from wrapping
        // inside the box.
        FormattedText Make(double size) => new(s.Text!, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, tf, size, brush, 1.0) { MaxTextWidth = Math.Max(1, b.Width), TextAlignment = align };
        // A positive FontSize is scaled by DesignWidth ÷ NominalWidthPt; otherwise start at a sixth of
        // the box height and shrink until the text fits.
        double fs = s.FontSize > 0 ? Math.Max(1, s.FontSize * DesignWidth / NominalWidthPt)
                                   : Math.Clamp(b.Height / 6.0, Math.Min(4, b.Height), b.Height);
        var ft = Make(fs);
        // Up to four passes scale the size by box height ÷ text height with a 3% margin, never
        // below 2; for example a 100-high box with 150-high text goes from 16.7 to about 10.8.
        // Text can still overflow after the last pass.
        if (s.FontSize <= 0)
            for (int i = 0; i < 4 && ft.Height > b.Height && ft.Height > 0; i++)
            { fs = Math.Max(2, fs * b.Height / ft.Height * 0.97); ft = Make(fs); }
        return (ft, b, fs, family);
    }

    /// <summary>Parses a colour string such as "#RRGGBB"; black on any problem.</summary>
    private static Color ParseColour(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return Colors.Black;
        try { return (Color)ColorConverter.ConvertFromString(hex)!; } catch { return Colors.Black; }
    }

    // MARK: - Raster bake

    /// <summary>
    /// Renders the sign visual to a frozen straight-alpha BGRA32 bitmap of
    /// <paramref name="pxW"/>×<paramref name="pxH"/> — the same proportional fractions as the overlay,
    /// independent of page size. With <paramref name="withText"/> off only the images are drawn.
    /// </summary>
    public static BitmapSource RenderBitmap(int pxW, int pxH, SignAppearanceSpec spec, bool withText = true)
    {
        // RenderTargetBitmap rejects zero sizes, and a floor of 2 keeps the scale factor positive.
        pxW = Math.Max(2, pxW); pxH = Math.Max(2, pxH);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Scaling is uniform by width, so the design height becomes pxH ÷ sx; a 500×200 bitmap
            // gives sx 0.5 and a 1000×400 design space.
            double sx = pxW / DesignWidth;
            dc.PushTransform(new ScaleTransform(sx, sx));
            Compose(dc, DesignWidth, pxH / sx, spec, withText);
            dc.Pop();
        }
        // WPF renders premultiplied; converting to Bgra32 afterwards gives the straight alpha the
        // callers expect.
        var rtb = new RenderTargetBitmap(pxW, pxH, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var converted = new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        return converted;
    }

    /// <summary>Rasterizes the sign and splits it into packed RGB and a separate straight-alpha
    /// plane.</summary>
    public static (int W, int H, byte[] Rgb, byte[] Alpha) RenderRgbaSplit(
        int pxW, int pxH, SignAppearanceSpec spec, bool withText = true)
    {
        var bmp = RenderBitmap(pxW, pxH, spec, withText);
        int w = bmp.PixelWidth, h = bmp.PixelHeight, stride = w * 4;
        var bgra = new byte[h * stride];
        bmp.CopyPixels(bgra, stride, 0);
        var rgb = new byte[w * h * 3];
        var alpha = new byte[w * h];
        for (int i = 0, j = 0, a = 0; i < bgra.Length; i += 4)
        {
            // BGRA byte order is reversed to RGB here; alpha goes to its own plane, one byte per
            // pixel.
            rgb[j++] = bgra[i + 2]; rgb[j++] = bgra[i + 1]; rgb[j++] = bgra[i];
            alpha[a++] = bgra[i + 3];
        }
        return (w, h, rgb, alpha);
    }

    /// <summary>An image file as packed RGB plus a separate straight-alpha plane, with its background
    /// knocked out first when <paramref name="bgRemoval"/> is on; null when it can't be loaded.</summary>
    public static (int W, int H, byte[] Rgb, byte[] Alpha)? LoadRgba(string? path, int bgRemoval = 0)
    {
        var img = Load(path, bgRemoval);
        if (img is null) return null;
        var f = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        int iw = f.PixelWidth, ih = f.PixelHeight, stride = iw * 4;
        var bgra = new byte[ih * stride];
        f.CopyPixels(bgra, stride, 0);
        var rgb = new byte[iw * ih * 3];
        var a = new byte[iw * ih];
        for (int i = 0, j = 0, k = 0; i < bgra.Length; i += 4)
        { rgb[j++] = bgra[i + 2]; rgb[j++] = bgra[i + 1]; rgb[j++] = bgra[i]; a[k++] = bgra[i + 3]; }
        return (iw, ih, rgb, a);
    }

    /// <summary>The same composition as the box's visual, drawn anywhere — background, logo,
    /// signature and text, each placed by its own effective rect.</summary>
    private static void Compose(DrawingContext dc, double w, double h, SignAppearanceSpec s, bool withText = true)
    {
        // Opacity is the background alpha on white, so a value such as 0.5 becomes alpha 127;
        // near-zero values skip the fill entirely.
        if (s.BackgroundOpacity > 0.001)
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(
                (byte)(s.BackgroundOpacity * 255), 0xFF, 0xFF, 0xFF)), null, new Rect(0, 0, w, h));
        var logo = Load(s.LogoImagePath, s.LogoBgRemoval, s.LogoBgTolerance);
        if (logo is not null)
        {
            var b = Px(s.EffLogo, w, h);
            PushRot(dc, s.EffLogo.Rotation, b);
            dc.PushOpacity(Math.Clamp(s.LogoOpacity, 0, 1));
            dc.DrawImage(logo, FitUniform(logo.PixelWidth, logo.PixelHeight, b.X, b.Y, b.Width, b.Height));
            // Two pops undo the opacity and the rotation, in reverse push order.
            dc.Pop(); dc.Pop();
        }
        var sig = Load(s.SignatureImagePath, s.SigBgRemoval, s.SigBgTolerance);
        if (sig is not null)
        {
            var b = Px(s.EffSig, w, h);
            PushRot(dc, s.EffSig.Rotation, b);
            dc.DrawImage(sig, FitUniform(sig.PixelWidth, sig.PixelHeight, b.X, b.Y, b.Width, b.Height));
            dc.Pop();
        }
        if (withText && !string.IsNullOrWhiteSpace(s.Text))
        {
            var (ft, b, _, _) = LayOutText(s, w, h);
            if (ft is not null)
            {
                PushRot(dc, s.EffText.Rotation, b);
                dc.DrawText(ft, new Point(b.X, b.Y));
                dc.Pop();
            }
        }
    }

    private static Brush ParseBrush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return Brushes.Black;
        try { var br = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!); br.Freeze(); return br; }
        catch { return Brushes.Black; }
    }

    /// <summary>
    /// Element boxes are fractions of the sign size; each side is floored at 1 so later divisions
    /// and wrap widths stay positive.
    /// </summary>
    private static Rect Px(ElemBox e, double w, double h) =>
        new(e.X * w, e.Y * h, Math.Max(1, e.W * w), Math.Max(1, e.H * h));

    /// <summary>
    /// Rotation pivots on the element box's centre so turning it leaves it in place.
    /// </summary>
    private static void PushRot(DrawingContext dc, double deg, Rect b) =>
        dc.PushTransform(new RotateTransform(deg, b.X + b.Width / 2, b.Y + b.Height / 2));

    private static Rect FitUniform(double iw, double ih, double x, double y, double bw, double bh)
    {
        // Degenerate image or box sizes stretch into the box instead of dividing by zero.
        if (iw <= 0 || ih <= 0 || bw <= 0 || bh <= 0) return new Rect(x, y, Math.Max(0, bw), Math.Max(0, bh));
        double ar = iw / ih, br = bw / bh;
        double dw, dh;
        // The wider ratio decides the limiting side; a 200×100 image in a 100×100 box draws
        // 100×50, centred 25 down.
        if (ar > br) { dw = bw; dh = bw / ar; } else { dh = bh; dw = bh * ar; }
        return new Rect(x + (bw - dw) / 2, y + (bh - dh) / 2, dw, dh);
    }

    // MARK: - Source image loading

    /// <summary>The image with its background knocked out when <paramref name="bgRemoval"/> is on,
    /// encoded as PNG; null when it can't be loaded.</summary>
    public static byte[]? LoadTransparentPng(string? path, int bgRemoval)
    {
        var img = Load(path, bgRemoval);
        if (img is null) return null;
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(img));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>scope 0 = the picture exactly as chosen (transparency kept); scope 1 or 2 = knock the
    /// guessed background colour out first within <paramref name="tolerance"/>, 1 and 2 selecting the
    /// two removal scopes.</summary>
    private static BitmapSource? Load(string? path, int scope = 0, int tolerance = 40)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var img = BackgroundRemoval.LoadFile(path);
        if (img is null) return null;
        // Scope 0 or below returns the loaded image untouched; scope 1 removes from the edges, 2
        // and above everywhere.
        if (scope <= 0) return img;
        var background = BackgroundRemoval.GuessBackground(img);
        return BackgroundRemoval.Remove(img, background, tolerance,
            scope < 2 ? BackgroundScope.Edges : BackgroundScope.Everywhere);
    }
}
