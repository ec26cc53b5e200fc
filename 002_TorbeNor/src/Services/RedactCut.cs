using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TorbeNor.Services;

/// <summary>
/// Pure geometry and chord math behind vector cutting of a cover tile. WPF is
/// used only for the <see cref="System.Windows.Rect"/>/<see cref="System.Windows.Point"/>
/// types, with every input passed as an argument.
///
/// Each overlapping box is cut out: path segments are tested against the box,
/// the parts outside it are kept, and the cut edges are left open. Filled
/// polygons are split into strips around each box.
/// </summary>
public static class RedactCut
{
    public const double FlattenTolerance = 0.1;

    /// <summary>Overshoot past the box each way, so the seam lands on tile, not text.</summary>
    public const double SeamOverlap = 0.25;

    // ---- polyline: a stroked LINE is cut segment by segment ----

    /// <summary>
    /// Splits a broken polyline (one entry per m/l/h run, in order) at the parts
    /// inside any box, so a cut stroke comes back as several runs, none crossing
    /// a box. Joins are kept: two pieces that share their meeting point stay in
    /// one run.
    /// </summary>
    public static List<List<Point>> CutPolyline(IReadOnlyList<Point> pts,
        IReadOnlyList<Rect> boxes)
    {
        var runs = new List<List<Point>>();
        List<Point>? cur = null;
        for (var i = 0; i + 1 < pts.Count; i++)
            foreach (var (a, b) in OutsideAll(pts[i], pts[i + 1], boxes))
            {
                // A piece that starts where the current run ended continues it, so joins survive;
                // a gap made by a box starts a new run.
                if (cur != null && Near(cur[^1], a)) cur.Add(b);
                else runs.Add(cur = new List<Point> { a, b });
            }
        return runs;
    }

    public static List<(Point, Point)> OutsideAll(Point a, Point b, IReadOnlyList<Rect> boxes)
    {
        var parts = new List<(Point, Point)> { (a, b) };
        foreach (var box in boxes)
        {
            var next = new List<(Point, Point)>();
            foreach (var (p, q) in parts) next.AddRange(Outside(p, q, box));
            parts = next;
            // Once a segment is fully inside some box nothing is left to test against later boxes.
            if (parts.Count == 0) break;
        }
        return parts;
    }

    /// <summary>The parts of segment pq outside box, endpoints kept. Liang-Barsky.</summary>
    public static List<(Point, Point)> Outside(Point p, Point q, Rect box)
    {
        var parts = new List<(Point, Point)>();
        var dx = q.X - p.X;
        var dy = q.Y - p.Y;
        var t0 = 0.0;
        var t1 = 1.0;

        bool Clip(double pd, double qd)
        {
            // A segment parallel to this edge passes only when p lies on the inner side of it;
            // otherwise it cannot touch the box.
            if (Math.Abs(pd) < 1e-12) return qd >= 0;
            var r = qd / pd;
            if (pd < 0)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        Point At(double t) => new(p.X + dx * t, p.Y + dy * t);

        // Liang-Barsky on the four box edges: t0 and t1 narrow to where pq enters and leaves the
        // box, and any failed test or an empty span means pq misses it and is kept whole.
        if (!Clip(-dx, p.X - box.Left) || !Clip(dx, box.Right - p.X)
            || !Clip(-dy, p.Y - box.Top) || !Clip(dy, box.Bottom - p.Y)
            || t1 - t0 <= 1e-9)
        {
            parts.Add((p, q));
            return parts;
        }
        // Only the pieces before entry and after exit survive, e.g. t0 = 0.25 and t1 = 0.75 leave
        // p to At(0.25) and At(0.75) to q.
        if (t0 > 1e-9) parts.Add((p, At(t0)));
        if (t1 < 1 - 1e-9) parts.Add((At(t1), q));
        return parts;
    }

    // ---- fill: each overlapping box splits the tile into strips around it ----

    /// <summary>
    /// Every tile polygon cut against every box. A box splits a polygon into the
    /// up to four <see cref="Strips"/> just outside it; each strip is intersected
    /// with the polygon. Later boxes redo every strip an earlier one made, so the
    /// sets grow with box count.
    /// </summary>
    public static List<List<List<Point>>> CutFill(IReadOnlyList<List<Point>> subpaths,
        IReadOnlyList<Rect> boxes)
    {
        var result = new List<List<List<Point>>> { subpaths.Select(s => s.ToList()).ToList() };
        foreach (var box in boxes)
        {
            var next = new List<List<List<Point>>>();
            foreach (var poly in result)
            {
                var b = BoundsOf(poly);
                // Polygons clear of this box pass through unchanged; only overlapping ones are
                // split into strips.
                if (b.IsEmpty || !Overlaps(b, box)) { next.Add(poly); continue; }
                foreach (var strip in Strips(box, b))
                {
                    var cut = poly.Select(p => ClipToRect(p, strip))
                                  .Where(p => p.Count >= 3)
                                  .ToList();
                    if (cut.Count > 0) next.Add(cut);
                }
            }
            result = next;
        }
        return result;
    }

    /// <summary>
    /// The parts of <paramref name="within"/> a box would leave free, as up to four
    /// overlapping rects covering within \ box: two full-height side strips, and a
    /// strip above and below that overshoot the box sides by <see cref="SeamOverlap"/>.
    /// </summary>
    public static IEnumerable<Rect> Strips(Rect box, Rect within)
    {
        // The one-unit pad puts every strip edge strictly past the polygon bounds, so clipping to
        // a strip never trims the polygon on the far side.
        var l = Math.Min(within.Left, box.Left) - 1;
        var r = Math.Max(within.Right, box.Right) + 1;
        var b = Math.Min(within.Top, box.Top) - 1;
        var t = Math.Max(within.Bottom, box.Bottom) + 1;
        var o = SeamOverlap;
        // Side strips span the full padded height, so corners beside the box are covered here and
        // the top and bottom strips only need the box's own width plus the seam.
        if (box.Left > l) yield return new Rect(new Point(l, b), new Point(box.Left, t));
        if (box.Right < r) yield return new Rect(new Point(box.Right, b), new Point(r, t));
        // Top and bottom strips overshoot the box sides by SeamOverlap so they overlap the side
        // strips, e.g. box Left 10 and Right 20 give a strip from 9.75 to 20.25.
        var sl = Math.Max(l, box.Left - o);
        var sr = Math.Min(r, box.Right + o);
        if (box.Top > b) yield return new Rect(new Point(sl, b), new Point(sr, box.Top));
        if (box.Bottom < t) yield return new Rect(new Point(sl, box.Bottom), new Point(sr, t));
    }

    /// <summary>
    /// Sutherland-Hodgman against an axis-aligned rect: the polygon ∩ rect, which
    /// keeps the polygon's winding, so the tile fills the same way once cut.
    /// </summary>
    public static List<Point> ClipToRect(IReadOnlyList<Point> poly, Rect r)
    {
        var outPts = poly.ToList();
        outPts = ClipEdge(outPts, p => p.X >= r.Left,   (a, b) => Cross(a, b, r.Left,   true));
        outPts = ClipEdge(outPts, p => p.X <= r.Right,  (a, b) => Cross(a, b, r.Right,  true));
        outPts = ClipEdge(outPts, p => p.Y >= r.Top,    (a, b) => Cross(a, b, r.Top,    false));
        outPts = ClipEdge(outPts, p => p.Y <= r.Bottom, (a, b) => Cross(a, b, r.Bottom, false));
        return outPts;
    }

    private static List<Point> ClipEdge(List<Point> input, Func<Point, bool> inside, Func<Point, Point, Point> cross)
    {
        var output = new List<Point>();
        if (input.Count == 0) return output;
        // Starting from the last vertex makes the closing edge back to the first vertex get
        // clipped too.
        var prev = input[^1];
        foreach (var cur in input)
        {
            var curIn = inside(cur);
            var prevIn = inside(prev);
            if (curIn) { if (!prevIn) output.Add(cross(prev, cur)); output.Add(cur); }
            else if (prevIn) output.Add(cross(prev, cur));
            prev = cur;
        }
        return output;
    }

    /// <summary>
    /// Point on segment ab at boundary coordinate <paramref name="at"/> — x = at
    /// when vertical, else y = at.
    /// </summary>
    private static Point Cross(Point a, Point b, double at, bool vertical)
    {
        if (vertical)
        {
            // When ab is parallel to the boundary t falls back to 0, returning a's coordinate on
            // the line.
            var t = Math.Abs(b.X - a.X) < 1e-12 ? 0 : (at - a.X) / (b.X - a.X);
            return new Point(at, a.Y + (b.Y - a.Y) * t);
        }
        var s = Math.Abs(b.Y - a.Y) < 1e-12 ? 0 : (at - a.Y) / (b.Y - a.Y);
        return new Point(a.X + (b.X - a.X) * s, at);
    }

    // ---- chord math ----

    /// <summary>
    /// Bezier flattened into chords; the chord count follows the control polygon
    /// length over the tolerance, between 1 and 512.
    /// </summary>
    public static List<Point> Flatten(Point p0, Point p1, Point p2, Point p3)
    {
        var chords = Dist(p0, p1) + Dist(p1, p2) + Dist(p2, p3);
        // Chord count grows with the square root of the control polygon length, e.g. length 40
        // over tolerance 0.1 gives sqrt(400) = 20 chords.
        var n = Math.Clamp((int)Math.Ceiling(Math.Sqrt(chords / FlattenTolerance)), 1, 512);
        var pts = new List<Point>(n);
        // Starting at i = 1 leaves out p0, which the caller already holds as the current point;
        // the last point is exactly p3.
        for (var i = 1; i <= n; i++)
        {
            var t = (double)i / n;
            var mt = 1 - t;
            pts.Add(new Point(
                mt * mt * mt * p0.X + 3 * mt * mt * t * p1.X + 3 * mt * t * t * p2.X + t * t * t * p3.X,
                mt * mt * mt * p0.Y + 3 * mt * mt * t * p1.Y + 3 * mt * t * t * p2.Y + t * t * t * p3.Y));
        }
        return pts;
    }

    public static Rect BoundsOf(IEnumerable<IEnumerable<Point>> polys)
    {
        var ls = double.MaxValue; var ts = double.MaxValue;
        var rs = double.MinValue; var bs = double.MinValue;
        foreach (var poly in polys)
            foreach (var p in poly)
            {
                ls = Math.Min(ls, p.X); rs = Math.Max(rs, p.X);
                ts = Math.Min(ts, p.Y); bs = Math.Max(bs, p.Y);
            }
        // With no points the minimum stays above the maximum, so an empty input returns
        // Rect.Empty.
        return ls > rs ? Rect.Empty : new Rect(new Point(ls, ts), new Point(rs, bs));
    }

    public static bool Overlaps(Rect a, Rect b)
        => a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    private static double Dist(Point a, Point b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Tolerance for treating two computed endpoints as the same join point.
    /// </summary>
    private static bool Near(Point a, Point b)
        => Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
}
