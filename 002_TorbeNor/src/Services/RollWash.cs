namespace TorbeNor.Services;

/// <summary>The wash a page roll casts over the page, as a grid of packed pixels.</summary>
public sealed class WashMap
{
    /// <summary>Largest roll radius over the covered span (page points).</summary>
    public double Across { get; init; }
    /// <summary>Start of the range covered along the fold axis (page points).</summary>
    public double From { get; init; }
    public double Span { get; init; }
    public int Cols { get; init; }
    public int Rows { get; init; }
    /// <summary>Packed words: alpha in the top byte; a zero low byte marks a dark wash, a grey
    /// value in the low bytes marks a light one.</summary>
    public int[] Pixels { get; init; } = [];

    public bool Empty => Cols <= 0 || Rows <= 0;

    /// <summary>Signed delta at one cell: dark wash is positive, light wash negative.</summary>
    public double Tone(int col, int row)
    {
        var px = Pixels[row * Cols + col];
        // The unsigned shift keeps alpha in 0..255 even when the top bit makes the word negative.
        var a = (px >>> 24) / 255.0;
        // Dark words have a zero low byte; light words repeat the grey in every byte, so the low
        // byte is nonzero.
        return (px & 0xFF) <= 0 ? a : -a;
    }
}

/// <summary>Samples a sheet fold's shading over the part of the page the roll covers.</summary>
public static class RollWash
{
    private const int ShadeSteps = 128;

    /// <summary>Builds the wash grid for a fold on a page of the given size, or null when the
    /// fold is inactive or covers too little.</summary>
    public static WashMap Render(SheetFold fold, double width, double height,
        int maxCols = 80, int maxRows = 448)
    {
        if (!fold.Active || fold.Radius < 0.5) return null;

        var region = FoldOutline.Region(fold, width, height);
        if (region.Length < 3) return null;
        var lo = double.MaxValue;
        var hi = double.MinValue;
        foreach (var p in region)
        {
            var a = (p - fold.Mid).Dot(fold.Along);
            lo = Math.Min(lo, a);
            hi = Math.Max(hi, a);
        }
        var span = hi - lo;
        if (span < 1) return null;
        var rMax = Math.Max(fold.RadiusAt(lo), fold.RadiusAt(hi));
        if (rMax < 0.5) return null;
        // About one column per page point of radius: rMax 20 gives 20 columns, never fewer than 4
        // nor more than maxCols.
        var cols = Math.Clamp((int)Math.Ceiling(rMax), 4, maxCols);
        // Roughly one row per three points along the fold: span 300 gives 100 rows.
        var rows = Math.Clamp((int)Math.Ceiling(span / 3), 4, maxRows);
        var dx = rMax / cols;
        var dy = span / rows;
        var sample = new double[ShadeSteps + 1];
        // Samples shading at 129 evenly spaced angles from π/2 to π, so each interpolation step
        // reads two neighbouring entries.
        for (var i = 0; i <= ShadeSteps; i++) sample[i] = fold.ShadeAt(Math.PI / 2 * (1 + i / (double)ShadeSteps));
        var colors = new int[cols * rows];
        for (var i = 0; i < rows; i++)
        {
            var along = lo + (i + 0.5) * dy;
            var R = fold.RadiusAt(along);
            if (R < 0.5) continue; // the skipped row's words stay 0 -> alpha 0
            var trace = fold.Mid + fold.Along * along;
            for (var j = 0; j < cols; j++)
            {
                var a = -rMax + (j + 0.5) * dx;
                // s is the sine of the roll angle; negative a lies on the rolled side, so a
                // positive offset is skipped.
                var s = -a / R;
                if (s < 0) continue;
                if (s > 1)
                {
                    // Beyond the roll radius the wash is clamped to the last angle for up to two
                    // columns, softening the outer rim.
                    if (a + R < -2 * dx) continue;
                    s = 1;
                }
                var angle = Math.PI - Math.Asin(s);
                var at = trace - fold.Across * (angle * R);
                var edge = Math.Max(Math.Max(-at.X, at.X - width), Math.Max(-at.Y, at.Y - height));
                // Fades the wash linearly over 1.5 points once the traced point leaves the page.
                var mask = Math.Clamp(1 - edge / 1.5, 0, 1);
                if (mask <= 0) continue;
                var pos = (angle / (Math.PI / 2) - 1) * ShadeSteps;
                // Capping j0 at 127 keeps j0+1 inside the 129 samples when the angle reaches π.
                var j0 = Math.Clamp((int)pos, 0, ShadeSteps - 1);
                var d = sample[j0] + (sample[j0 + 1] - sample[j0]) * Math.Clamp(pos - j0, 0, 1);
                if (d >= 0)
                {
                    // Dark wash is capped at 0.85 alpha and light wash at 0.6, so neither fully
                    // hides the page.
                    var a8 = (int)(255 * Math.Clamp(d, 0, 0.85) * mask + 0.5);
                    if (a8 > 0) colors[i * cols + j] = a8 << 24;
                }
                else
                {
                    var g = (int)(255 * Math.Clamp(-d, 0, 0.6) * mask + 0.5);
                    if (g > 0) colors[i * cols + j] = g << 24 | g << 16 | g << 8 | g;
                }
            }
        }
        return new WashMap { Across = rMax, From = lo, Span = span, Cols = cols, Rows = rows, Pixels = colors };
    }
}
