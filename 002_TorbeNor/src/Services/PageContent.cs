using PdfSharp.Pdf;

namespace TorbeNor.Services;

/// <summary>One character of a page and its box in base-space DIP (top-left origin, 96 per
/// inch), Left &lt;= Right and Top &lt;= Bottom.</summary>
public readonly record struct TextChar(char Char, double Left, double Top, double Right, double Bottom);

/// <summary>What a page object is (PDFium's object types).</summary>
public enum ContentKind { Text, Path, Image, Shading, Form }

/// <summary>
/// A page's coordinate frame: the crop box (<see cref="X"/>, <see cref="Y"/>, <see cref="W"/>,
/// <see cref="H"/>) in user space and the page's /Rotate (0, 90, 180, 270, clockwise). Display
/// space is the page as shown, in points, origin at its lower-left corner, y up.
/// </summary>
public readonly record struct PageSpace(double X, double Y, double W, double H, int Rot)
{
    /// <summary>True when display space is user space: no offset, no rotation.</summary>
    public bool IsIdentity => X == 0 && Y == 0 && Rot == 0;

    /// <summary>Width of the page as shown, in points.</summary>
    public double DisplayW => Rot is 90 or 270 ? H : W;

    /// <summary>Height of the page as shown, in points.</summary>
    public double DisplayH => Rot is 90 or 270 ? W : H;

    /// <summary>A user-space point in display space.</summary>
    public (double X, double Y) ToDisplay(double x, double y)
    {
        double u = x - X, v = y - Y;
        // Turning the page clockwise by 90 takes its top-left corner to the top-right.
        return Rot switch
        {
            90 => (v, W - u),
            180 => (W - u, H - v),
            270 => (H - v, u),
            _ => (u, v),
        };
    }

    /// <summary>A display-space point in user space.</summary>
    public (double X, double Y) ToUser(double x, double y)
    {
        var (u, v) = Rot switch
        {
            90 => (W - y, x),
            180 => (W - x, H - y),
            270 => (y, H - x),
            _ => (x, y),
        };
        return (u + X, v + Y);
    }

    /// <summary>The frame of a PDFsharp page: its crop box within its media box, and its
    /// /Rotate taken to 0..270.</summary>
    public static PageSpace Of(PdfPage page)
    {
        var media = page.MediaBox;
        var crop = page.Elements.ContainsKey("/CropBox") ? page.CropBox : media;
        double left = Math.Max(Math.Min(crop.X1, crop.X2), Math.Min(media.X1, media.X2));
        double bottom = Math.Max(Math.Min(crop.Y1, crop.Y2), Math.Min(media.Y1, media.Y2));
        double right = Math.Min(Math.Max(crop.X1, crop.X2), Math.Max(media.X1, media.X2));
        double top = Math.Min(Math.Max(crop.Y1, crop.Y2), Math.Max(media.Y1, media.Y2));
        int rot = ((page.Elements.GetInteger("/Rotate") % 360) + 360) % 360 / 90 * 90;
        return new PageSpace(left, bottom, Math.Max(0, right - left), Math.Max(0, top - bottom), rot);
    }
}

/// <summary>A rectangle drawn behind or around a block of text: its fill, its outline and the
/// outline's width in points (RGB 0–255; null draws none).</summary>
public sealed record TextFrame((byte R, byte G, byte B)? Fill, (byte R, byte G, byte B)? Stroke, double StrokeWidth)
{
    public bool DrawsNothing => Fill is null && Stroke is null;
}

/// <summary>
/// How a rewritten block of lines is laid out, in points: alignment and width, and optionally
/// the left edge, each line's baseline drop below the first, indent and width, the tab step,
/// and which lines end a paragraph (those are not stretched when justified).
/// </summary>
public sealed record BlockLayout(TextAlign Align, double WidthPt)
{
    public double? LeftPt { get; init; }
    public IReadOnlyList<double>? Drops { get; init; }
    public IReadOnlyList<double>? Indents { get; init; }
    public IReadOnlyList<double>? Widths { get; init; }
    public double? TabStopPt { get; init; }
    public IReadOnlyList<bool> ParaEnds { get; init; } = [];
}

/// <summary>Selected page text, as the bands a markup covers.</summary>
public static class TextSelection
{
    /// <summary>The band of one selected line in base-space DIP (top-left origin).</summary>
    public readonly record struct LineRect(double X, double Y, double Width, double Height);
}

/// <summary>A render that gave way (to a region or a primary render) before it finished.</summary>
public sealed class RenderStoppedException() : Exception("The render was stopped.");
