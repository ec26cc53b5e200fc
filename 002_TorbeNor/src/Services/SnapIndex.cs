namespace TorbeNor.Services;
using System.Windows;

/// <summary>
/// Nejbližší vrchol ke kurzoru napříč všemi objekty stránky.
/// Hustá kresba má desítky tisíc vrcholů na stránku, proto mřížka 32 pt místo prohledávání všech.
/// </summary>
public sealed class SnapIndex
{
    /// <summary>
    /// A 32 pt cell means a vertex within tolerance of up to 32 pt always lies in the 3×3 block
    /// around the cursor's cell.
    /// </summary>
    private const double Cell = 32;
    public int Count { get; }

    private readonly Dictionary<long, List<Point>> _cells = new();
    private readonly IReadOnlyList<(Point A, Point B)> _edges;

    /// <summary>The vertices to snap to, and the <paramref name="edges"/> to snap along.</summary>
    public SnapIndex(IReadOnlyList<Point> points, IReadOnlyList<(Point A, Point B)>? edges = null)
    {
        _edges = edges ?? [];
        Count = points.Count;
        foreach (var p in points)
        {
            // Points are bucketed by cell. Several vertices in one cell share a list, and
            // duplicates are kept.
            var key = Key(p.X, p.Y);
            if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<Point>(4);
            list.Add(p);
        }
    }

    /// <summary>
    /// The X cell goes in the high 32 bits. The Y cell is cast through uint so a negative Y does
    /// not sign-extend over X. For example, (-1, -1) gives 0xFFFFFFFF_FFFFFFFF.
    /// </summary>
    private static long Key(double x, double y) =>
        ((long)Math.Floor(x / Cell) << 32) ^ (uint)(int)Math.Floor(y / Cell);

    /// <summary>Nejbližší vrchol do <paramref name="tolerance"/>, jinak <paramref name="p"/> beze změny.</summary>
    public Point Nearest(Point p, double tolerance)
    {
        if (_cells.Count == 0 || tolerance <= 0) return p;
        var best2 = tolerance * tolerance;
        var best = p;
        var cx = (int)Math.Floor(p.X / Cell);
        var cy = (int)Math.Floor(p.Y / Cell);
        // Only the 3×3 cells around the cursor are searched, so the cost stays small even with
        // tens of thousands of vertices.
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                if (_cells.TryGetValue(((long)(cx + dx) << 32) ^ (uint)(cy + dy), out var list))
                    foreach (var v in list)
                    {
                        var ex = v.X - p.X; var ey = v.Y - p.Y;
                        var d2 = ex * ex + ey * ey;
                        // The strict comparison means a vertex at exactly the tolerance is not
                        // taken, and on a tie the first vertex found wins.
                        if (d2 < best2) { best2 = d2; best = v; }
                    }
        return best;
    }

    /// <summary>The nearest point of an edge within <paramref name="tolerance"/> (line-along-line), else <paramref name="p"/> unchanged.</summary>
    public Point Along(Point p, double tolerance)
    {
        var best2 = tolerance * tolerance;
        var best = p;
        foreach (var (a, b) in _edges)
        {
            var ab = b - a;
            var t = ab.LengthSquared > 0 ? Math.Clamp((p - a) * ab / ab.LengthSquared, 0, 1) : 0;
            var q = a + ab * t;
            var d2 = (q - p).LengthSquared;
            if (d2 < best2) { best2 = d2; best = q; }
        }
        return best;
    }

    /// <summary>
    /// A difference of 0.01 or less on both axes counts as not moved.
    /// </summary>
    public static bool Moved(Point before, Point after) =>
        Math.Abs(before.X - after.X) > 0.01 || Math.Abs(before.Y - after.Y) > 0.01;
}
