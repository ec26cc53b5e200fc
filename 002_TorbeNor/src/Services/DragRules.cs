namespace TorbeNor.Services;

/// <summary>
/// What a key held during a drag on the page does to where the pointer is taken to be, and the
/// step the arrow keys move the selected comments by; in page units (1/96 inch), with no WPF type.
/// </summary>
internal static class DragRules
{
    /// <summary>An arrow's step for the selected comments, and with Shift or Ctrl.</summary>
    public const double Nudge = 1, BigNudge = 10;

    /// <summary>
    /// The point (<paramref name="x"/>, <paramref name="y"/>) brought onto the nearest line through
    /// (<paramref name="x0"/>, <paramref name="y0"/>) at a multiple of 45°: a line's end with Shift.
    /// </summary>
    public static (double X, double Y) Degrees45(double x0, double y0, double x, double y)
    {
        double turn = Math.Round(Math.Atan2(y - y0, x - x0) / (Math.PI / 4)) * (Math.PI / 4);
        double along = (x - x0) * Math.Cos(turn) + (y - y0) * Math.Sin(turn);
        return (x0 + along * Math.Cos(turn), y0 + along * Math.Sin(turn));
    }

    /// <summary>
    /// The far corner (<paramref name="x"/>, <paramref name="y"/>) of a box from (<paramref name="x0"/>,
    /// <paramref name="y0"/>) moved so the box has the proportions <paramref name="w"/> : <paramref name="h"/>,
    /// as large as the pointer asks on either side (1 : 1 draws a square or a circle).
    /// </summary>
    public static (double X, double Y) Proportional(double x0, double y0, double x, double y, double w, double h)
    {
        if (w <= 0 || h <= 0) return (x, y);
        double scale = Math.Max(Math.Abs(x - x0) / w, Math.Abs(y - y0) / h);
        return (x0 + (x < x0 ? -1 : 1) * w * scale, y0 + (y < y0 ? -1 : 1) * h * scale);
    }

    /// <summary>A move along one axis only: the larger of the two shifts is kept.</summary>
    public static (double X, double Y) OneAxis(double dx, double dy) => Math.Abs(dx) >= Math.Abs(dy) ? (dx, 0) : (0, dy);

    /// <summary>
    /// A point given as fractions of a box (<paramref name="u"/> across, <paramref name="v"/> down)
    /// taken to the nearest point of the box's outline, or of the oval inside it: where a
    /// connection point is put or slid to.
    /// </summary>
    public static (double U, double V) OnEdge(double u, double v, bool oval)
    {
        if (oval)
        {
            double a = Math.Atan2(v - 0.5, u - 0.5);
            return (0.5 + 0.5 * Math.Cos(a), 0.5 + 0.5 * Math.Sin(a));
        }
        (u, v) = (Math.Clamp(u, 0, 1), Math.Clamp(v, 0, 1));
        double nearest = Math.Min(Math.Min(u, 1 - u), Math.Min(v, 1 - v));
        return nearest == u ? (0, v) : nearest == 1 - u ? (1, v) : nearest == v ? (u, 0) : (u, 1);
    }
}
