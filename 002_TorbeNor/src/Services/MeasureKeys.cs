using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using TorbeNor.Models;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// PDF measurement vocabulary (/IT intent, /Measure dictionary and a subject
/// string) for takeoff markup, readable by other tools without parsing our TakeoffTag.
/// </summary>
public static class MeasureKeys
{
    /// <summary>
    /// Intent: LineDimension / PolyLineDimension / PolygonDimension for markup
    /// that carries a scale of its own; null otherwise.
    /// </summary>
    public static string? Intent(Annotation a)
    {
        // Intent is emitted only when Scale yields a value, so a markup without a positive
        // measured quantity never carries a dimension intent.
        var s = Scale(a);
        if (s is null)
            return null;
        return a.Kind switch
        {
            AnnotationKind.Line or AnnotationKind.Arrow =>
                a.HasBends ? "/PolyLineDimension" : "/LineDimension",
            AnnotationKind.Cloud => "/PolygonDimension",
            _ => null,
        };
    }

    public static string? Subject(Annotation a)
        => Intent(a) switch { "/PolygonDimension" => "Area", "/PolyLineDimension" => "Perimeter",
            "/LineDimension" => "Dimension Line", _ => null };

    /// <summary>
    /// Adopts the primary /Measure number format of a received dimension annotation
    /// (its /IT names a measurement) as a takeoff quantity. Format.C is read as Real or
    /// Integer; a non-positive factor or an unrecognised unit leaves the annotation as it is.
    /// </summary>
    public static void Adopt(Annotation a, PdfDictionary d)
    {
        // Markup that already holds a takeoff quantity keeps it. A received /Measure never
        // overwrites it.
        if (a.IsTakeoff)
            return;
        var it = d.Elements.GetName("/IT");
        bool ourIntent = it is "/PolygonDimension" or "/PolyLineDimension" or "/LineDimension";
        if (!ourIntent)
            return;
        // Entries may be indirect references, so each one is resolved before its type is tested.
        if (Resolve(d.Elements["/Measure"]) is not PdfDictionary m)
            return;
        // Only the first /X number format is used. An empty /X array leaves the annotation
        // unchanged.
        if (Resolve(m.Elements["/X"]) is not PdfArray xs || xs.Elements.Count == 0
            || Resolve(xs.Elements[0]) is not PdfDictionary f)
            return;
        double c = Resolve(f.Elements["/C"]) switch
        {
            PdfReal r => r.Value, PdfInteger i => i.Value, _ => 0,
        };
        // A missing /U is treated as empty, which fails the unit check below.
        string u = (f.Elements.GetString("/U") ?? "").Trim().ToLowerInvariant();
        // A usable scale has a positive factor and a known length unit.
        if (c <= 0 || u is not ("mm" or "cm" or "m" or "in" or "ft"))
            return;
        // The factor converts points to units, so area scales by its square. Example: 200 pt² at C
        // = 0.5 gives 50 m2.
        if (it == "/PolygonDimension" && a.Kind == AnnotationKind.Cloud && a.CloudPoints.Count >= 3)
        {
            var ring = a.CloudPoints.Select(p => new Point(a.X + p.X, a.Y + p.Y)).ToList();
            a.TakeoffQuantity = PageScale.AreaPoints(ring) * c * c;
            a.TakeoffUnit = u + "2";
            a.TakeoffCategory = "area";
            // The received subject is kept as the tag. The localised category name is used only
            // when that subject is blank.
            a.TakeoffTag = string.IsNullOrWhiteSpace(a.ForeignSubject)
                ? Loc.Instance["to.cat.area"] : a.ForeignSubject;
        }
        else if (it != "/PolygonDimension" && a.Kind is AnnotationKind.Line or AnnotationKind.Arrow)
        {
            a.TakeoffQuantity = PageScale.PathPoints(a.PathPoints()) * c;
            a.TakeoffUnit = u;
            a.TakeoffCategory = "cable";
            a.TakeoffTag = string.IsNullOrWhiteSpace(a.ForeignSubject)
                ? Loc.Instance["to.cat.cable"] : a.ForeignSubject;
        }
        else
            return;
        // Set last, and only after a quantity was written, because Scale reads this source to
        // recover the factor.
        a.TakeoffSource = "measure";
    }

    private static PdfItem? Resolve(PdfItem? i) => i is PdfReference r ? r.Value : i;

    /// <summary>
    /// The drawing-to-unit scale our own /Measure dictionary carries for
    /// <paramref name="a"/>, or null when it has none (no measured quantity, no unit,
    /// or a shape whose geometry gives no positive size).
    /// </summary>
    public static (double Factor, string Unit)? Scale(Annotation a)
    {
        // Only quantities written as "measure" with a positive value and a non-empty unit can be
        // turned back into a scale.
        if (a.TakeoffSource != "measure" || a.TakeoffQuantity is not (> 0) or null
            || a.TakeoffUnit is not { Length: > 0 } u)
            return null;
        // Area: the factor is the square root of quantity over polygon area.
        if (a.Kind == AnnotationKind.Cloud && a.StraightPoly && u.EndsWith('2'))
        {
            double poly = PageScale.AreaPoints(
                a.CloudPoints.Select(p => new Point(a.X + p.X, a.Y + p.Y)).ToList());
            if (poly <= 0)
                return null;
            double f = Math.Sqrt(a.TakeoffQuantity!.Value / poly);
            return (f, u[..^1]);
        }
        // Length: the factor is quantity over path length.
        if (a.Kind is AnnotationKind.Line or AnnotationKind.Arrow && !u.EndsWith('2'))
        {
            double pp = PageScale.PathPoints(a.PathPoints());
            if (pp <= 0)
                return null;
            return (a.TakeoffQuantity!.Value / pp, u);
        }
        return null;
    }

    // Invariant, '.'-decimal, fixed format without scientific notation.
    private static string N(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// The /Measure dictionary as raw PDF source; null when there is no scale to report.
    /// </summary>
    public static string? Raw(Annotation a)
    {
        if (Scale(a) is not (var f, var u))
            return null;
        string header = "1 pt = " + N(f) + " " + u;
        return $"/Measure << /Type /Measure /Subtype /RL /R ({header}) "
             + $"/X [<< /Type /NumberFormat /C {N(f)} /U ({u}) >>] "
             + $"/D [<< /Type /NumberFormat /C 1 /U ({u}) >>] "
             + $"/A [<< /Type /NumberFormat /C 1 /U ({u}\\262) >>] >> ";
    }

    /// <summary>
    /// The same measure built as PDF objects; null when there is no scale to report.
    /// </summary>
    public static PdfDictionary? Dict(PdfDocument doc, Annotation a)
    {
        if (Scale(a) is not (var f, var u))
            return null;
        PdfDictionary Format(double factor, string unit) => new(doc)
        {
            Elements =
            {
                ["/Type"] = new PdfName("/NumberFormat"),
                ["/C"] = new PdfReal(factor),
                ["/U"] = new PdfString(unit, PdfStringEncoding.PDFDocEncoding),
            },
        };
        var m = new PdfDictionary(doc);
        m.Elements["/Type"] = new PdfName("/Measure");
        m.Elements["/Subtype"] = new PdfName("/RL");
        m.Elements["/R"] = new PdfString("1 pt = " + N(f) + " " + u, PdfStringEncoding.PDFDocEncoding);
        m.Elements["/X"] = new PdfArray(doc, Format(f, u));
        m.Elements["/D"] = new PdfArray(doc, Format(1, u));
        // /D and /A use factor 1 because the distance and area values are already in the unit
        // named by /X.
        m.Elements["/A"] = new PdfArray(doc, Format(1, u + "²"));
        return m;
    }
}
