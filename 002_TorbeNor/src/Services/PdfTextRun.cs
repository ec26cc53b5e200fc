using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorbeNor.Services;

/// <summary>
/// How a piece of page text is set: font (and the embedded font's name, null when the file
/// does not carry it), size in points, colour, weight, slant, rules, script (0 normal,
/// 1 superscript, 2 subscript) and character spacing in percent of the size. A value type:
/// copy it and change fields.
/// </summary>
public record struct PdfTextStyle(string FontName, double SizePt, Color Color, bool Bold, bool Italic, string? EmbeddedFont,
    bool Underline, bool Strike, int Script, double Spacing)
{
    /// <summary>The size in base-space DIP (96 per inch).</summary>
    public readonly double SizeBase => SizePt * 4.0 / 3.0;
}

/// <summary>
/// One run of page text on one line: its page, text, box and baseline in base-space DIP, first
/// style, the top-level PDFium objects that draw it and, when its style changes along the
/// line, its styled parts.
/// </summary>
public sealed record PdfTextRun(int PageIndex, string Text, Rect BoundsBase, double BaselineBase, PdfTextStyle Style,
    IReadOnlyList<int> ObjIndices)
{
    public IReadOnlyList<PdfTextRunPart>? Parts { get; init; }
}

/// <summary>
/// Page content picked at a point: the top-level objects (by PDFium index), their text if any,
/// box, baseline and glyph origin x (NaN when unknown) in base-space DIP, style, angle in
/// degrees, kind, styled parts and the optional-content layers they sit in.
/// </summary>
public sealed record ContentPick(int PageIndex, IReadOnlyList<int> ObjIndices, string Text, Rect BoundsBase,
    double BaselineBase, PdfTextStyle Style, double AngleDeg, ContentKind Kind, double OriginXBase,
    IReadOnlyList<PdfTextRunPart>? Parts, IReadOnlyList<string>? Layers)
{
    /// <summary>The picked text as a run of page text, to be written over.</summary>
    public PdfTextRun AsRun() => new(PageIndex, Text, BoundsBase, BaselineBase, Style, ObjIndices) { Parts = Parts };
}

/// <summary>
/// A change to how picked text is painted; every null leaves that part as it is: fill colour,
/// outline colour and width (points), text render mode, opacity (0..1), character and word
/// spacing (points), horizontal scale (percent) and rise (points).
/// </summary>
public sealed record TextLook(Color? Fill, Color? Stroke, double? StrokeWidth, int? RenderMode, double? Opacity,
    double? CharSpacing, double? WordSpacing, double? HorizontalScale, double? Rise);

/// <summary>How picked text is painted now, as its content stream sets it: fill and outline
/// colour (null when set in a colour space other than gray, RGB or CMYK), outline width and
/// text render mode.</summary>
public sealed record TextPaint(Color? Fill, Color? Stroke, double StrokeWidth, int RenderMode);

/// <summary>The repainting of page text (<see cref="ContentTextRemover"/>, in Core) in the
/// editor's colours: <see cref="TextLook"/> in, <see cref="TextPaint"/> out.</summary>
internal static class ContentTextLooks
{
    extension(ContentTextRemover)
    {
        /// <summary>Repaints the job's text objects with <paramref name="look"/>; null when the stream does not match the page.</summary>
        public static byte[]? Restyle(byte[] bytes, ContentTextRemover.PageJob job, TextLook look) =>
            ContentTextRemover.Restyle(bytes, job, new ContentTextRemover.Repaint(Rgb(look.Fill), Rgb(look.Stroke), look.StrokeWidth,
                look.RenderMode, look.Opacity, look.CharSpacing, look.WordSpacing, look.HorizontalScale, look.Rise));

        /// <summary>How the first of the job's text objects is painted; null when the stream does not match the page.</summary>
        public static TextPaint? PaintOf(byte[] bytes, ContentTextRemover.PageJob job) =>
            ContentTextRemover.ReadPaint(bytes, job) is { } p ? new TextPaint(Colour(p.Fill), Colour(p.Stroke), p.StrokeWidth, p.RenderMode) : null;
    }

    private static (byte R, byte G, byte B)? Rgb(Color? c) => c is { } v ? (v.R, v.G, v.B) : null;

    private static Color? Colour((byte R, byte G, byte B)? c) => c is { } v ? Color.FromRgb(v.R, v.G, v.B) : null;
}

/// <summary>One rendered page: its pixels and size in DIP at the requested zoom, whether the
/// density was capped, and the form fields drawn apart (null when drawn in).</summary>
public sealed class RenderedPage
{
    public int PageIndex { get; init; }
    public bool Capped { get; init; }
    public BitmapSource Image { get; init; } = null!;
    public double Width { get; init; }
    public double Height { get; init; }
    public RenderedRegion? Fields { get; set; }
}

/// <summary>A rendered part of a page and where it sits in base-space DIP; the form fields drawn
/// apart ride along in <see cref="Fields"/>.</summary>
public sealed record RenderedRegion(int PageIndex, BitmapSource Image, Rect Bounds)
{
    public RenderedRegion? Fields { get; init; }
}
