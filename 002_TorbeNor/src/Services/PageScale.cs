using System.Windows;

namespace TorbeNor.Services;

/// <summary>Lengths and areas on the page in PDF points, from Base units (1/96 inch).</summary>
public static class PageScale
{
    const double D = 0.75;

    /// <summary>The length of a path through <paramref name="path"/>, in points.</summary>
    public static double PathPoints(IReadOnlyList<Point> path)
        => path.Zip(path.Skip(1), (a, b) => (b - a).Length).Sum() * D;

    /// <summary>The area a closed ring of <paramref name="ring"/> encloses, in square points.</summary>
    public static double AreaPoints(IReadOnlyList<Point> ring)
    {
        double twice = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var (a, b) = (ring[i], ring[(i + 1) % ring.Count]);
            twice += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(twice) / 2 * D * D;
    }
}
