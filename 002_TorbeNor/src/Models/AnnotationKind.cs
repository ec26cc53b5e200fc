namespace TorbeNor.Models;

/// <summary>
/// What an annotation is. The numbers are saved (the "k" of the /SoldadexData payload, which
/// <see cref="Services.RevisionHistory"/> reads back), so new kinds go at the end.
/// </summary>
public enum AnnotationKind
{
    Highlight, Underline, Strikethrough, Rectangle, Ellipse, Cloud, Line, Arrow, Ink, Note,
    FreeText, Stamp, Image, Signature, Redact, Whiteout,
    /// <summary>A signature being placed, not yet signed: never saved.</summary>
    SignaturePreview,
    /// <summary>An area being cropped out of a picture: never saved.</summary>
    CropPreview,
}

/// <summary>Horizontal placement of a box's text; ThaiDistributed spreads each line's clusters to
/// both edges (กระจายแบบไทย).</summary>
public enum TextHAlignKind { Left, Center, Right, ThaiDistributed }

/// <summary>Vertical placement of a box's text.</summary>
public enum TextVAlignKind { Top, Middle, Bottom }

/// <summary>How a stroke is drawn.</summary>
public enum StrokeStyleKind { Solid, Dashed, Dotted, DashDot }

/// <summary>The end of a line: plain, or an open arrowhead (/OpenArrow in the PDF).</summary>
public enum LineCapKind { None, Arrow }

/// <summary>
/// A spot on a box's outline where connectors attach, as fractions of its width (U) and
/// height (V) from the top-left corner.
/// </summary>
public sealed class ConnectionPoint
{
    public double U { get; set; }
    public double V { get; set; }

    public ConnectionPoint() { }
    public ConnectionPoint(double u, double v) { U = u; V = v; }
}
