namespace TorbeNor.Services;

/// <summary>One edge of a shadow outline: two end points with their lift and span.</summary>
public readonly record struct ShadowEdge(FoldPt A, FoldPt B, double LiftA, double LiftB,
    double SpanA = 0, double SpanB = 0);

/// <summary>8-bit shadow coverage for one page on a cols×rows grid spanning
/// Left..Left+Width × Top..Top+Height (page points).</summary>
public sealed class ShadowMap
{
    public double Left { get; init; }
    public double Top { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public int Cols { get; init; }
    public int Rows { get; init; }
    public byte[] Alpha { get; init; } = [];

    /// <summary>
    /// Width and Height are never checked; a zero size with nonzero Cols makes At divide by zero.
    /// </summary>
    public bool Empty => Cols <= 0 || Rows <= 0;

    /// <summary>Coverage at page point (x,y), bilinear across the cell centres; cells outside the
    /// grid read 0.</summary>
    public double At(double x, double y)
    {
        if (Empty) return 0;
        // Subtracting 0.5 puts cell centres on whole numbers, so x at Left reads half of cell 0
        // and half of the zero outside.
        var gx = (x - Left) / Width * Cols - 0.5;
        var gy = (y - Top) / Height * Rows - 0.5;
        var x0 = (int)Math.Floor(gx);
        var row0 = (int)Math.Floor(gy);
        var tx = gx - x0;
        var ty = gy - row0;
        // Weights sum to one; dividing by 255 maps full coverage to 1.0.
        return (Tap(x0, row0) * (1 - tx) * (1 - ty) + Tap(x0 + 1, row0) * tx * (1 - ty) +
                Tap(x0, row0 + 1) * (1 - tx) * ty + Tap(x0 + 1, row0 + 1) * tx * ty) / 255.0;
    }

    /// <summary>
    /// Out-of-range taps read 0, so coverage fades to nothing across the half cell past each grid
    /// edge.
    /// </summary>
    private double Tap(int c, int r) =>
        c >= 0 && r >= 0 && c < Cols && r < Rows ? Alpha[r * Cols + c] : 0;
}
