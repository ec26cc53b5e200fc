using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace TorbeNor.Services;

/// <summary>One filling of a stamp — a field with where it sits on the stamp.
/// Everything is points so it maps 1:1 onto the page the stamp goes on.</summary>
public sealed record PdfStampField(string Name, PdfStampFieldKind Kind, string Prompt,
    string DateFormat, double X, double Y, double W, double H, double FontSize,
    Color Color, string FontFamily, bool Bold, int Q, string Stored, double Border = 1)
{
    /// <summary>False for the decoration fields — drawn on the page, never asked for.</summary>
    public bool Editable { get; init; } = true;
    /// <summary>The designer's radio-button group.</summary>
    public string? Group { get; init; }
    /// <summary>Single designed tick.</summary>
    public bool Single { get; init; } = true;
    /// <summary>Glyph a <see cref="PdfStampFieldKind.Tick"/> shows.</summary>
    public string Mark { get; init; } = "✓";
    /// <summary>Whether this field is drawn — text, dates and ticks always, checks and
    /// radios only when they are editable.</summary>
    public bool Shown => Kind is PdfStampFieldKind.Text or PdfStampFieldKind.Date
        or PdfStampFieldKind.Tick
        || (Kind is PdfStampFieldKind.Check or PdfStampFieldKind.Radio && Editable);
}

/// <summary>The whole stamp page.</summary>
public sealed record PdfStampDef(string CollectionPath, int PageIndex, string Id,
    string Title, double WidthPt, double HeightPt, IReadOnlyList<PdfStampField> Fields)
{
    /// <summary>False for a notice with nothing to ask — dialogue-only text.</summary>
    public bool Asks => Fields.Any(f => f.Shown);

    /// <summary>Which designer's deck this belongs to — null for a standards stamp.</summary>
    public string? Design { get; init; }

    /// <summary>Where the stamp should sit and how big it should be, when the collection
    /// defines one. Null for a stamp that leaves placement to whoever places it.</summary>
    public StampLayout? Layout { get; init; }
}

/// <summary>Where a stamp sits by default and what part of its page to keep.
/// Everything is in PDF points, in the page's unrotated space with a top-left origin —
/// the same space <see cref="PdfStampField"/> positions live in.</summary>
public sealed record StampLayout(string Mode, double MarginMm,
    double PageWidth, double PageHeight, System.Windows.Rect Box)
{
    /// <summary>
    /// These are the Mode values that StampLayout knows by name. Fit is also what a block with no
    /// sz falls back to.
    /// </summary>
    public const string Fit = "fit", Page = "page", Crop = "crop";

    /// <summary>From the sidecar block left on the stamp PDF.</summary>
    internal static StampLayout? Of(SoldadexStampMeta? m) =>
        m is { pw: > 0, ph: > 0 }
            ? new StampLayout(m.sz ?? Fit, m.mg, m.pw, m.ph, new System.Windows.Rect(m.bx, m.by, 0, 0))
            : null;
}

/// <summary>The sidecar block stored with a stamp PDF.</summary>
internal sealed class SoldadexStampMeta
{
    public string? design { get; set; }
    /// <summary>
    /// Of uses this as the layout Mode, and a null value becomes Fit. Any other string is passed
    /// through as it stands, not checked against the three constants.
    /// </summary>
    public string? sz { get; set; }
    /// <summary>
    /// Of passes this through unchanged as MarginMm, so its unit is millimetres even though every
    /// other length is in points.
    /// </summary>
    public double mg { get; set; }
    /// <summary>
    /// Of returns null unless both pw and ph are above zero, so a block that leaves either one at
    /// its default of 0 gives the stamp no layout. Through Of they become PageWidth and PageHeight.
    /// </summary>
    public double pw { get; set; }
    public double ph { get; set; }
    /// <summary>
    /// Of turns bx and by into the origin of Box and always gives it zero width and height.
    /// </summary>
    public double bx { get; set; }
    public double by { get; set; }
    public int v { get; set; } = 1;
    /// <summary>
    /// Field keys are matched ordinally, so they are case-sensitive and "Date" and "date" are two
    /// separate entries.
    /// </summary>
    public Dictionary<string, SoldadexStampFieldMeta> fields { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>One field's entry in the sidecar block.</summary>
internal sealed class SoldadexStampFieldMeta
{
    public string? g { get; set; }
    public bool b { get; set; }
    /// <summary>
    /// These defaults apply to any key the stored entry leaves out, so an empty entry reads as a
    /// text field with the "ask" mode and an Arial font.
    /// </summary>
    public string k { get; set; } = "text";
    public string p { get; set; } = "";
    public string m { get; set; } = "ask";
    public string f { get; set; } = "";
    public bool s { get; set; } = true;
    public string mk { get; set; } = "✓";
    public string fam { get; set; } = "Arial";
}
