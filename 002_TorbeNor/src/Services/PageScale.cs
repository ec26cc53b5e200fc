using System.Windows;

namespace TorbeNor.Services;

/// <summary>Lengths and areas on the page in PDF points, from Base units (1/96 inch); the sums are <see cref="MeasureScale"/>'s.</summary>
public static class PageScale
{
    /// <summary>The length of a path through <paramref name="path"/>, in points.</summary>
    public static double PathPoints(IReadOnlyList<Point> path) => MeasureScale.PathPoints(path.Select(p => (p.X, p.Y)).ToList());

    /// <summary>The area a closed ring of <paramref name="ring"/> encloses, in square points.</summary>
    public static double AreaPoints(IReadOnlyList<Point> ring) => MeasureScale.AreaPoints(ring.Select(p => (p.X, p.Y)).ToList());
}
