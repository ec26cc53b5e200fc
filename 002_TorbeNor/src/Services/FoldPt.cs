namespace TorbeNor.Services;

/// <summary>A point or vector on a page being turned, in page points.</summary>
public readonly record struct FoldPt(double X, double Y)
{
    public double Length => Math.Sqrt(X * X + Y * Y);
    public double Dot(FoldPt o) => X * o.X + Y * o.Y;
    public static FoldPt operator +(FoldPt a, FoldPt b) => new(a.X + b.X, a.Y + b.Y);
    public static FoldPt operator -(FoldPt a, FoldPt b) => new(a.X - b.X, a.Y - b.Y);
    public static FoldPt operator *(FoldPt a, double k) => new(a.X * k, a.Y * k);
}

/// <summary>
/// One strip of the curl between two roll angles: how a point's depth behind the crease maps to
/// where it shows (<see cref="Slope"/>, <see cref="Offset"/> and <see cref="OffsetSlope"/> along
/// the crease), the strip's middle angle, and its shading.
/// </summary>
public readonly record struct FoldStrip(double From, double To, double Slope, double OffsetSlope, double Offset,
    double Middle, double Shade);

/// <summary>The part of the page a fold lifts.</summary>
public static class FoldOutline
{
    /// <summary>The page's corners and cut points behind the crease, in order; fewer than three when nothing is lifted.</summary>
    public static FoldPt[] Region(SheetFold fold, double width, double height)
        => fold.Wedge(0d, double.PositiveInfinity, width, height);
}

/// <summary>The page-turn's pace.</summary>
public static class PageFlip
{
    /// <summary>How far the sheet opens into a curl at a pull of 0..1: flat at both ends, fullest midway.</summary>
    public static double Openness(double pull) => Math.Sin(Math.PI * Math.Clamp(pull, 0d, 1d));
}
