using System.Globalization;
using System.Text.RegularExpressions;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// A drawing's scale, set by calibrating a line of known length: how many units one PDF point
/// stands for (the factor <see cref="MeasureKeys"/> writes in a measurement's /Measure) and the
/// unit. It measures a line's length, a polyline's perimeter and a polygon's area in that unit.
/// </summary>
public sealed record MeasureScale(double Factor, string Unit)
{
    /// <summary>Points in one Base unit (1/96 inch).</summary>
    const double D = 0.75;

    /// <summary>The length units a scale is kept in: the ones a received /Measure is taken up in.</summary>
    public static readonly string[] Units = ["mm", "cm", "m", "in", "ft"];

    /// <summary>
    /// The scale that makes a line <paramref name="drawnPoints"/> long as long as
    /// <paramref name="typed"/> says ("5 m", "2,500 mm", "16ft"); a number alone is in
    /// <paramref name="unit"/>. Null for a length that is not a positive number in a known unit.
    /// </summary>
    public static MeasureScale? Calibrate(double drawnPoints, string typed, string unit = "m")
    {
        var m = Regex.Match(typed.Trim(), @"^([0-9][0-9,]*(?:\.[0-9]+)?)\s*([A-Za-z]*)$");
        if (!m.Success || drawnPoints <= 0) return null;
        double known = double.Parse(m.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture);
        string u = m.Groups[2].Value.Length > 0 ? m.Groups[2].Value.ToLowerInvariant() : unit;
        return known > 0 && Units.Contains(u) ? new MeasureScale(known / drawnPoints, u) : null;
    }

    /// <summary>
    /// What a measuring shape comes to in this scale, with the takeoff category it counts under: a
    /// line's length through its bends ("cable"), or a straight-sided polygon's area in the unit
    /// squared, written unit + "2" ("area"). Null for any other shape.
    /// </summary>
    public (double Quantity, string Unit, string Category)? Measure(AnnotationData d) => d.Kind switch
    {
        AnnotationKind.Line or AnnotationKind.Arrow => (PathPoints(AnnotationApText.Path(d)) * Factor, Unit, "cable"),
        AnnotationKind.Cloud when d.StraightPoly && d.CloudPoints is { Length: >= 6 }
            => (AreaPoints(AnnotationApText.Corners(d)) * Factor * Factor, Unit + "2", "area"),
        _ => null,
    };

    /// <summary>The length of a path through points in Base units, in PDF points.</summary>
    public static double PathPoints(IReadOnlyList<(double X, double Y)> path)
        => path.Zip(path.Skip(1), (a, b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y))).Sum() * D;

    /// <summary>The area a closed ring of points in Base units encloses, in square PDF points.</summary>
    public static double AreaPoints(IReadOnlyList<(double X, double Y)> ring)
    {
        double twice = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var (a, b) = (ring[i], ring[(i + 1) % ring.Count]);
            twice += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(twice) / 2 * D * D;
    }

    /// <summary>A quantity as it is shown: "12.35 m", "9 m²", "4 ea".</summary>
    public static string Label(double quantity, string unit)
        => quantity.ToString("0.##", CultureInfo.InvariantCulture) + " " + (unit.EndsWith('2') ? unit[..^1] + "²" : unit);
}
