/*
 * Converts between the in-memory Annotation model and AnnotationData, the flat record that is
 * written as one JSON line or read from a PDF's annotations. Serialize and Deserialize wrap ToData
 * and FromData around AnnotationData's JSON. Read builds each page's annotations from the entries
 * PdfAnnotationReader returns, then lets MeasureKeys.Adopt work on each one using its source
 * dictionary. The data form stores point lists as flat x,y arrays and colours as strings. It
 * writes empty lists and the Solid redaction mode as null, and FromData turns those back into
 * empty lists and Solid.
 */
using System.Windows;
using System.Windows.Media;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// An <see cref="Annotation"/> to and from its saved form: the one-line text a copied or designed
/// piece is kept as, and the pages' annotations read from a PDF.
/// </summary>
public static class AnnotationRoundTrip
{
    /// <summary>The annotation as one line of JSON. The picture's path is not part of it.</summary>
    public static string Serialize(Annotation a) => ToData(a).ToJson();

    /// <summary>The annotation a <see cref="Serialize"/> line holds; null for a line that holds none.</summary>
    public static Annotation? Deserialize(string line) => AnnotationData.FromJson(line) is { } d ? FromData(d) : null;

    /// <summary>Every page's annotations, by page index, with received measurements taken up as takeoff quantities.</summary>
    public static Dictionary<int, List<Annotation>> Read(byte[] pdf)
        => PdfAnnotationReader.Read(pdf).ToDictionary(p => p.Key, p => p.Value.Select(f =>
        {
            // The annotation is built from the data before Adopt runs, because Adopt works on the
            // finished annotation together with the entry's raw dictionary.
            var a = FromData(f.Data);
            MeasureKeys.Adopt(a, f.Dict);
            return a;
        }).ToList());

    /// <summary>
    /// Flattens points in order into x,y pairs; for example (1,2) and (3,4) become [1, 2, 3, 4].
    /// </summary>
    static double[] Flat(IEnumerable<Point> pts) => pts.SelectMany(p => new[] { p.X, p.Y }).ToArray();
    /// <summary>
    /// Rebuilds the point list from a flat array through AnnotationApText.Pairs, so a list that
    /// ToData left as null comes back as a new list rather than null.
    /// </summary>
    static List<Point> Points(double[]? flat) => AnnotationApText.Pairs(flat).Select(p => new Point(p.X, p.Y)).ToList();
    /// <summary>
    /// A missing callout point stays null in the data instead of becoming an empty array.
    /// </summary>
    static double[]? Flat(Point? p) => p is Point q ? [q.X, q.Y] : null;
    /// <summary>
    /// Only an array of exactly two numbers gives a point; null or any other length gives null, so
    /// the callout tip or knee is dropped.
    /// </summary>
    static Point? Point(double[]? p) => p is { Length: 2 } ? new Point(p[0], p[1]) : null;
    /// <summary>
    /// Uses the invariant culture so the colour string is written the same way whatever the user's
    /// locale.
    /// </summary>
    static string Hex(Color c) => c.ToString(System.Globalization.CultureInfo.InvariantCulture);
    static Color Colour(string hex)
    {
        // AnnotationApText.Rgb parses the string into alpha, red, green and blue channel values.
        var (a, r, g, b) = AnnotationApText.Rgb(hex);
        // Each channel is scaled to a byte and rounded half to even; for example 0.5 × 255 = 127.5
        // becomes 128, and 1.0 becomes 255.
        return Color.FromArgb((byte)Math.Round(a * 255), (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
    }

    /// <summary>
    /// Empty point and connection lists are written as null, and connection points become flat u,v
    /// pairs. The Solid redaction mode is written as null, and any other mode is written as its
    /// enum name. Replies and States are copied into new lists with ToList, so later edits to the
    /// annotation don't reach this data. HatchFrame's origin and angle become a three-number array.
    /// </summary>
    public static AnnotationData ToData(Annotation a) => new()
    {
        Id = a.Id, Kind = a.Kind, X = a.X, Y = a.Y, Width = a.Width, Height = a.Height, X2 = a.X2, Y2 = a.Y2, Rotation = a.Rotation,
        Bends = a.Bends.Count > 0 ? Flat(a.Bends) : null, CloudPoints = a.CloudPoints.Count > 0 ? Flat(a.CloudPoints) : null,
        StraightPoly = a.StraightPoly, CloudBump = a.CloudBump, CornerRadius = a.CornerRadius,
        Ink = a.Ink.Count > 0 ? Flat(a.Ink) : null, InkBaseWidth = a.InkBaseWidth, InkBaseHeight = a.InkBaseHeight,
        CalloutTip = Flat(a.CalloutTip), CalloutKnee = Flat(a.CalloutKnee),
        ConnectionPoints = a.ConnectionPoints.Count > 0 ? a.ConnectionPoints.SelectMany(c => new[] { c.U, c.V }).ToArray() : null,
        Color = Hex(a.Color), Opacity = a.Opacity, StrokeThickness = a.StrokeThickness, StrokeStyle = a.StrokeStyle,
        HasFill = a.HasFill, FillColor = Hex(a.FillColor), FillOpacity = a.FillOpacity, FillPattern = a.FillPattern,
        HatchSpacing = a.HatchSpacing, BorderColor = Hex(a.BorderColor), IsHighlighter = a.IsHighlighter,
        StartCap = a.StartCap, EndCap = a.EndCap, MarkLineY = a.MarkLineY, MarkLineWidth = a.MarkLineWidth,
        RedactMode = a.RedactMode == RedactionService.RedactMode.Solid ? null : a.RedactMode.ToString(),
        Text = a.Text, NoteRc = a.NoteRc, FontFamilyName = a.FontFamilyName, FontSize = a.FontSize, FontBold = a.FontBold,
        FontItalic = a.FontItalic, FontUnderline = a.FontUnderline, HAlign = a.HAlignKind, VAlign = a.VAlignKind,
        FixedHeight = a.FixedHeight, AutoWidth = a.AutoWidth,
        Author = a.ForeignAuthor, Subject = a.ForeignSubject, Intent = a.ForeignIntent, NameOf = a.ForeignNameOf, Created = a.Created,
        Layer = a.Layer, IsLocked = a.IsLocked, IsPrintable = a.IsPrintable,
        StampName = a.StampName, StampTemplatePath = a.StampTemplatePath, StampValues = a.StampValues, IsSignatureMark = a.IsSignatureMark,
        StampField = a.StampField, StampFieldMode = a.StampFieldMode, StampFieldFormat = a.StampFieldFormat,
        StampFieldPrompt = a.StampFieldPrompt, StampFieldGroup = a.StampFieldGroup, StampFieldSingle = a.StampFieldSingle,
        StampFieldMark = a.StampFieldMark,
        TakeoffQuantity = a.TakeoffQuantity, TakeoffUnit = a.TakeoffUnit, TakeoffCategory = a.TakeoffCategory,
        TakeoffTag = a.TakeoffTag, TakeoffSource = a.TakeoffSource,
        NotePopupW = a.NotePopupW, NotePopupH = a.NotePopupH, NotePopupDx = a.NotePopupDx, NotePopupDy = a.NotePopupDy,
        Name = a.ForeignName, Replies = a.Replies.ToList(), States = a.States.ToList(), LayerHidden = a.LayerHidden,
        LayerLocked = a.Unpickable, KeptBelow = a.KeptBelow,
        HatchFrame = a.HatchFrame is var (o, angle) ? [o.X, o.Y, angle] : null,
    };

    /// <summary>
    /// A redaction mode that is null or not a known enum name falls back to Solid, which matches
    /// how ToData writes Solid. Replies and States are assigned without copying, so the annotation
    /// shares those lists with the data. The data's Author, Subject, Intent, NameOf and Name go to
    /// the annotation's Foreign properties, and LayerLocked goes to Unpickable.
    /// </summary>
    public static Annotation FromData(AnnotationData d) => new()
    {
        Id = d.Id, Kind = d.Kind, X = d.X, Y = d.Y, Width = d.Width, Height = d.Height, X2 = d.X2, Y2 = d.Y2, Rotation = d.Rotation,
        Bends = Points(d.Bends), CloudPoints = Points(d.CloudPoints), StraightPoly = d.StraightPoly, CloudBump = d.CloudBump,
        CornerRadius = d.CornerRadius, Ink = Points(d.Ink), InkBaseWidth = d.InkBaseWidth, InkBaseHeight = d.InkBaseHeight,
        CalloutTip = Point(d.CalloutTip), CalloutKnee = Point(d.CalloutKnee),
        ConnectionPoints = AnnotationApText.Pairs(d.ConnectionPoints).Select(p => new ConnectionPoint(p.X, p.Y)).ToList(),
        Color = Colour(d.Color), Opacity = d.Opacity, StrokeThickness = d.StrokeThickness, StrokeStyle = d.StrokeStyle,
        HasFill = d.HasFill, FillColor = Colour(d.FillColor), FillOpacity = d.FillOpacity, FillPattern = d.FillPattern,
        HatchSpacing = d.HatchSpacing, BorderColor = Colour(d.BorderColor), IsHighlighter = d.IsHighlighter,
        StartCap = d.StartCap, EndCap = d.EndCap, MarkLineY = d.MarkLineY, MarkLineWidth = d.MarkLineWidth,
        RedactMode = Enum.TryParse<RedactionService.RedactMode>(d.RedactMode, out var cover) ? cover : RedactionService.RedactMode.Solid,
        Text = d.Text, NoteRc = d.NoteRc, FontFamilyName = d.FontFamilyName, FontSize = d.FontSize, FontBold = d.FontBold,
        FontItalic = d.FontItalic, FontUnderline = d.FontUnderline, HAlignKind = d.HAlign, VAlignKind = d.VAlign,
        FixedHeight = d.FixedHeight, AutoWidth = d.AutoWidth,
        ForeignAuthor = d.Author, ForeignSubject = d.Subject, ForeignIntent = d.Intent, ForeignNameOf = d.NameOf, Created = d.Created,
        Layer = d.Layer, IsLocked = d.IsLocked, IsPrintable = d.IsPrintable,
        StampName = d.StampName, StampTemplatePath = d.StampTemplatePath, StampValues = d.StampValues, IsSignatureMark = d.IsSignatureMark,
        StampField = d.StampField, StampFieldMode = d.StampFieldMode, StampFieldFormat = d.StampFieldFormat,
        StampFieldPrompt = d.StampFieldPrompt, StampFieldGroup = d.StampFieldGroup, StampFieldSingle = d.StampFieldSingle,
        StampFieldMark = d.StampFieldMark,
        TakeoffQuantity = d.TakeoffQuantity, TakeoffUnit = d.TakeoffUnit, TakeoffCategory = d.TakeoffCategory,
        TakeoffTag = d.TakeoffTag, TakeoffSource = d.TakeoffSource,
        NotePopupW = d.NotePopupW, NotePopupH = d.NotePopupH, NotePopupDx = d.NotePopupDx, NotePopupDy = d.NotePopupDy,
        ForeignName = d.Name, Replies = d.Replies, States = d.States, LayerHidden = d.LayerHidden, Unpickable = d.LayerLocked,
        KeptBelow = d.KeptBelow,
    };
}
