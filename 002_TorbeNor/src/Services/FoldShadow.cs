namespace TorbeNor.Services;

/// <summary>
/// The shadow a page being turned casts on what lies under it: the outline of the part the fold
/// lifts, each corner thrown away from the light by its height (<see cref="SheetFold.ShadowThrow"/>)
/// and its edge softer the higher it is, filled into a <see cref="ShadowMap"/>.
/// </summary>
public static class FoldShadow
{
    /// <summary>How dark the shadow is where it is fullest (0..1).</summary>
    private const double Strength = 0.45;
    /// <summary>The soft edge's width: this much per point of height, and never less than <see cref="MinSpan"/>.</summary>
    private const double SpanPerLift = 0.8, MinSpan = 3;

    /// <summary>
    /// The shadow's outline, counter-clockwise as a convex ring of edges: the lifted part's corners
    /// where the fold shows them, and the top of the roll standing behind the crease, each thrown by its height.
    /// </summary>
    public static List<ShadowEdge> Outline(SheetFold fold, double width, double height)
    {
        var points = new List<(FoldPt At, double Lift)>();
        foreach (var corner in FoldOutline.Region(fold, width, height))
        {
            double depth = fold.Behind(corner), along = (corner - fold.Mid).Dot(fold.Along);
            double lift = fold.Lift(depth, along);
            points.Add((fold.Mid + fold.Along * along + fold.Across * fold.Project(depth, along), lift));
            // Where the crease meets the page's edge, the roll stands a radius behind it and a radius high.
            double radius = fold.RadiusAt(along);
            if (depth < 1e-6 && radius > 0)
                points.Add((fold.Mid + fold.Along * along - fold.Across * radius, radius));
        }
        var hull = Hull(points.Select(p => (p.At + SheetFold.ShadowThrow * p.Lift, p.Lift)).ToList());
        var edges = new List<ShadowEdge>(hull.Count);
        for (int i = 0; i < hull.Count && hull.Count >= 3; i++)
        {
            var (a, b) = (hull[i], hull[(i + 1) % hull.Count]);
            edges.Add(new ShadowEdge(a.At, b.At, a.Lift, b.Lift,
                Math.Max(MinSpan, a.Lift * SpanPerLift), Math.Max(MinSpan, b.Lift * SpanPerLift)));
        }
        return edges;
    }

    /// <summary>
    /// The shadow over the area from (<paramref name="left"/>, <paramref name="top"/>),
    /// <paramref name="areaWidth"/> by <paramref name="areaHeight"/>, in the turned page's points,
    /// sampled every <paramref name="cell"/> points; empty when the fold lifts nothing.
    /// </summary>
    public static ShadowMap Cast(SheetFold fold, double width, double height,
        double left, double top, double areaWidth, double areaHeight, double cell = 6)
    {
        var edges = fold.Active ? Outline(fold, width, height) : [];
        if (edges.Count < 3 || areaWidth <= 0 || areaHeight <= 0 || cell <= 0) return new ShadowMap();
        int cols = Math.Clamp((int)Math.Ceiling(areaWidth / cell), 1, 1024), rows = Math.Clamp((int)Math.Ceiling(areaHeight / cell), 1, 1024);
        var alpha = new byte[cols * rows];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var q = new FoldPt(left + (c + 0.5) * areaWidth / cols, top + (r + 0.5) * areaHeight / rows);
                // Inside a convex ring a point is as far in as its nearest edge; that edge's softness applies.
                double inside = double.MaxValue, span = MinSpan;
                foreach (var e in edges)
                {
                    var along = e.B - e.A;
                    double length = along.Length;
                    if (length < 1e-9) continue;
                    double distance = (q - e.A).Dot(new FoldPt(-along.Y, along.X)) / length;
                    if (distance >= inside) continue;
                    inside = distance;
                    double t = Math.Clamp((q - e.A).Dot(along) / (length * length), 0, 1);
                    span = e.SpanA + (e.SpanB - e.SpanA) * t;
                }
                alpha[r * cols + c] = (byte)Math.Round(255 * Strength * Math.Clamp(0.5 + inside / span, 0, 1));
            }
        return new ShadowMap { Left = left, Top = top, Width = areaWidth, Height = areaHeight, Cols = cols, Rows = rows, Alpha = alpha };
    }

    /// <summary>The convex hull, turning so that the inside lies to the left of each edge as (−y, x) points.</summary>
    private static List<(FoldPt At, double Lift)> Hull(List<(FoldPt At, double Lift)> points)
    {
        var sorted = points.OrderBy(p => p.At.X).ThenBy(p => p.At.Y).ToList();
        if (sorted.Count < 3) return sorted;
        static double Cross(FoldPt o, FoldPt a, FoldPt b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var hull = new List<(FoldPt At, double Lift)>();
        // Andrew's monotone chain: the lower run, then the upper one, each keeping only left turns.
        foreach (var pass in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
        {
            int floor = hull.Count;
            foreach (var p in pass)
            {
                while (hull.Count >= floor + 2 && Cross(hull[^2].At, hull[^1].At, p.At) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }
}
