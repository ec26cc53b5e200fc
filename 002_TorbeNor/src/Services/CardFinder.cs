using OpenCvSharp;

namespace TorbeNor.Services;

/// <summary>
/// Finds cards, booklet pages and papers lying on a scanner's glass or photographed on a table: the
/// outlines that stand apart from the background, each as four corners in the order
/// <see cref="ScanCleaner.Extract"/> wants them (top-left, top-right, bottom-right, bottom-left).
/// </summary>
public static class CardFinder
{
    /// <summary>The largest outline of at least <paramref name="minMm"/> a side, or null when none stands out.</summary>
    public static Point2f[]? Find(Mat scan, double dpi, bool landscape, double minMm = 30) =>
        FindAll(scan, dpi, landscape, minMm).OrderByDescending(Area).FirstOrDefault();

    /// <summary>
    /// Every outline of at least <paramref name="minMm"/> a side, top to bottom then left to right.
    /// With <paramref name="landscape"/> each outline's first edge is a long one, so a card laid on
    /// its side still comes out wide.
    /// </summary>
    public static List<Point2f[]> FindAll(Mat scan, double dpi, bool landscape, double minMm = 30)
    {
        // The search runs on a copy whose longer side is at most 1000 px.
        double k = Math.Min(1.0, 1000.0 / Math.Max(scan.Width, scan.Height));
        using var small = new Mat();
        Cv2.Resize(scan, small, new Size(0, 0), k, k, InterpolationFlags.Area);
        using var grey = new Mat();
        if (small.Channels() == 1) small.CopyTo(grey);
        else Cv2.CvtColor(small, grey, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(grey, grey, new Size(5, 5), 0);

        // Edges, closed into rings: an outline's edge, not the print inside it, makes the ring.
        using var edges = new Mat();
        Cv2.Canny(grey, edges, 30, 90);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
        Cv2.MorphologyEx(edges, edges, MorphTypes.Close, kernel, iterations: 2);
        Cv2.FindContours(edges, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        double minPx = minMm / 25.4 * dpi * k;
        double whole = (double)small.Width * small.Height;
        var found = new List<Point2f[]>();
        foreach (var c in contours)
        {
            var box = Cv2.MinAreaRect(c);
            if (Math.Min(box.Size.Width, box.Size.Height) < minPx || box.Size.Width * box.Size.Height > whole * 0.95) continue;
            // A clean four-cornered outline keeps its own corners (a photo's slant); a rounded or
            // ragged one takes its smallest enclosing rectangle.
            var hull = Cv2.ConvexHull(c);
            var poly = Cv2.ApproxPolyDP(hull, Cv2.ArcLength(hull, true) * 0.02, true);
            var corners = poly.Length == 4 ? poly.Select(p => new Point2f(p.X, p.Y)).ToArray() : box.Points();
            found.Add(Order(corners.Select(p => new Point2f((float)(p.X / k), (float)(p.Y / k))).ToArray(), landscape));
        }
        return found.OrderBy(q => Math.Round(q.Average(p => p.Y) / (minPx / k))).ThenBy(q => q.Average(p => p.X)).ToList();
    }

    /// <summary>Corners put clockwise from the top-left; with <paramref name="landscape"/> the first edge is a long one.</summary>
    public static Point2f[] Order(Point2f[] q, bool landscape)
    {
        float cx = q.Average(p => p.X), cy = q.Average(p => p.Y);
        var round = q.OrderBy(p => Math.Atan2(p.Y - cy, p.X - cx)).ToList();   // clockwise on screen
        int first = round.IndexOf(round.OrderBy(p => p.X + p.Y).First());
        var ordered = Enumerable.Range(0, 4).Select(i => round[(first + i) % 4]).ToArray();
        if (landscape && Length(ordered[0], ordered[1]) < Length(ordered[1], ordered[2]))
            ordered = new[] { ordered[3], ordered[0], ordered[1], ordered[2] };
        return ordered;
    }

    static double Length(Point2f a, Point2f b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    static double Area(Point2f[] q) =>
        Math.Abs(Enumerable.Range(0, 4).Sum(i => q[i].X * q[(i + 1) % 4].Y - q[(i + 1) % 4].X * q[i].Y)) / 2;
}
