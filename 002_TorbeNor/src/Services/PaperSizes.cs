/*
 * Matches a page size to a named paper format and reports its orientation. Sizes in points are
 * converted to millimetres, reduced to short side and long side, and compared against a table of
 * formats within a fixed tolerance. The first table entry that fits wins. Describe turns the
 * result into a localized text such as a name followed by the orientation word.
 */
using System;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>Identify a page's  paper size (A0–A8 / B-series / C4-C6 / US legal-type)
/// from its widthxheight, with a sensible tolerance and both orientations.</summary>
public static class PaperSizes
{
    /// <summary>
    /// Each side may differ from the table by at most this many millimetres.
    /// </summary>
    private const double ToleranceMm = 1.5;

    /// <summary>
    /// Entries are given short side first, in millimetres, matching the normalised values in
    /// Identify.
    /// </summary>
    private static readonly (string Name, double W, double H)[] Known =
    {
        ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420),
        ("A4", 210, 297), ("A5", 148, 210), ("A6", 105, 148), ("A7", 74, 105),
        ("A8", 52, 74), ("A0+", 914, 1292),
        ("B0", 1000, 1414), ("B1", 707, 1000), ("B2", 500, 707), ("B3", 353, 500),
        ("B4", 250, 353), ("B5", 176, 250), ("B6", 125, 176),
        ("C4", 229, 324), ("C5", 162, 229), ("C6", 114, 162), ("DL", 110, 220),
        ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6), ("Tabloid", 279.4, 431.8),
        ("Executive", 184.15, 266.7), ("Half Letter", 139.7, 215.9),
        ("ANSI C", 431.8, 558.8), ("ANSI D", 558.8, 863.6), ("ANSI E", 863.6, 1117.6),
        ("ARCH A", 228.6, 304.8), ("ARCH B", 304.8, 457.2), ("ARCH C", 457.2, 609.6),
        ("ARCH D", 609.6, 914.4), ("ARCH E", 914.4, 1219.2), ("ARCH E1", 762, 1066.8),
    };

    public readonly record struct Paper(string Name, bool Landscape);

    /// <returns>A name like "A4"/"Letter" + orientation, or null if it matches none.</returns>
    public static Paper? Identify(double widthMm, double heightMm)
    {
        if (widthMm <= 0 || heightMm <= 0) return null;
        // Square pages count as portrait.
        bool landscape = widthMm > heightMm;
        double w = Math.Min(widthMm, heightMm), h = Math.Max(widthMm, heightMm);
        // The first entry that fits is returned, so table order decides any overlap.
        foreach (var (name, pw, ph) in Known)
        {
            if (Math.Abs(w - pw) <= ToleranceMm && Math.Abs(h - ph) <= ToleranceMm)
                return new Paper(name, landscape);
        }
        return null;
    }

    /// <summary>
    /// 72 points make 25.4 mm, so 595×842pt gives 209.9×297.0 mm and is identified as A4 portrait.
    /// </summary>
    public static Paper? IdentifyPoints(double widthPt, double heightPt)
        => Identify(widthPt * 25.4 / 72.0, heightPt * 25.4 / 72.0);

    /// <returns>"A4 Landscape" etc., or "" when the size matches none.</returns>
    public static string Describe(double widthPt, double heightPt)
    {
        var p = IdentifyPoints(widthPt, heightPt);
        // The orientation word comes from the localisation table; an unmatched size yields an
        // empty string.
        return p is { } v ? v.Name + " " + TorbeNor.Mvvm.Loc.Instance[v.Landscape ? "paper.landscape" : "paper.portrait"] : "";
    }
}
