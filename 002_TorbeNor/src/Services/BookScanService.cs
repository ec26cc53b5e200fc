namespace TorbeNor.Services;

/// <summary>
/// Page geometry for scanned and photographed pages: a plain grey picture, shrinking it, and how far
/// its lines of print lean (the skew that <see cref="ScanCleaner.Straighten"/> turns back).
/// </summary>
public static partial class BookScanService
{
    /// <summary>A grey picture, one byte a pixel, row after row.</summary>
    public sealed class Gray
    {
        public Gray(int width, int height)
        {
            W = width;
            H = height;
            P = new byte[width * height];
        }

        public int W { get; }
        public int H { get; }
        public byte[] P { get; }
    }

    /// <summary>
    /// The picture shrunk by a whole factor so its longer side is at most <paramref name="maxSide"/>,
    /// each pixel the average of the block it stands for; a picture small enough comes back as it is.
    /// </summary>
    public static Gray Resample(Gray g, int maxSide)
    {
        int k = (int)Math.Ceiling(Math.Max(g.W, g.H) / (double)Math.Max(1, maxSide));
        if (k <= 1) return g;
        var small = new Gray(Math.Max(1, g.W / k), Math.Max(1, g.H / k));
        for (int y = 0; y < small.H; y++)
            for (int x = 0; x < small.W; x++)
            {
                int sum = 0;
                for (int dy = 0; dy < k; dy++)
                    for (int dx = 0; dx < k; dx++)
                        sum += g.P[(y * k + dy) * g.W + x * k + dx];
                small.P[y * small.W + x] = (byte)(sum / (k * k));
            }
        return small;
    }

    /// <summary>
    /// The turn, in degrees within ±<paramref name="maxDeg"/> (counter-clockwise positive, as OpenCV's
    /// rotation takes it), that sets the picture's lines of print level: the angle at which the dark
    /// pixels pile up into the sharpest rows. Searched in half-degree steps, then in
    /// <paramref name="step"/> around the best. 0 when the picture has too little ink to judge.
    /// </summary>
    public static double FindSkew(Gray g, double maxDeg, double step)
    {
        // Ink: pixels clearly darker than the page's average.
        double mean = 0;
        foreach (var v in g.P) mean += v;
        mean /= Math.Max(1, g.P.Length);
        var xs = new List<float>();
        var ys = new List<float>();
        for (int y = 0; y < g.H; y++)
            for (int x = 0; x < g.W; x++)
                if (g.P[y * g.W + x] < mean * 0.75)
                {
                    xs.Add(x - g.W / 2f);
                    ys.Add(y - g.H / 2f);
                }
        if (xs.Count < 50) return 0;

        double best = 0, bestScore = double.MinValue;
        void Try(double deg)
        {
            double score = Sharpness(xs, ys, g.W + g.H, deg);
            if (score > bestScore) { bestScore = score; best = deg; }
        }
        for (double a = -maxDeg; a <= maxDeg + 1e-9; a += 0.5) Try(a);
        double coarse = best;
        for (double a = coarse - 0.5; a <= coarse + 0.5 + 1e-9; a += step)
            if (Math.Abs(a) <= maxDeg) Try(a);
        return Math.Round(best, 2);
    }

    /// <summary>Sum of squared row counts of the ink turned by <paramref name="deg"/>: larger when rows are sharper.</summary>
    static double Sharpness(List<float> xs, List<float> ys, int span, double deg)
    {
        double a = deg * Math.PI / 180, sin = Math.Sin(a), cos = Math.Cos(a);
        var rows = new int[2 * span + 1];
        for (int i = 0; i < xs.Count; i++)
        {
            // The row a point lands on after OpenCV's rotation by deg: y' = −sin·x + cos·y.
            int r = (int)Math.Round(-sin * xs[i] + cos * ys[i]) + span;
            if ((uint)r < (uint)rows.Length) rows[r]++;
        }
        double sum = 0;
        foreach (var n in rows) sum += (double)n * n;
        return sum;
    }
}
