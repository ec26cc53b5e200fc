using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorbeNor.Services;

/// <summary>Which pixels of the background colour are knocked out.</summary>
public enum BackgroundScope
{
    /// <summary>Only those joined to the picture's edge, so the same colour inside the drawing stays.</summary>
    Edges,
    /// <summary>Every pixel near the colour.</summary>
    Everywhere,
}

/// <summary>
/// Makes the paper behind a scanned or photographed signature or logo transparent: the
/// background colour is guessed from the picture's border, and pixels near it become clear, with a
/// soft rim so the strokes keep smooth edges.
/// </summary>
public static class BackgroundRemoval
{
    /// <summary>The picture as frozen straight-alpha BGRA32; null when the file isn't a picture WPF reads.</summary>
    public static BitmapSource? LoadFile(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;   // the file is not kept open
            image.UriSource = new Uri(Path.GetFullPath(path));
            image.EndInit();
            var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            bgra.Freeze();
            return bgra;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException or ArgumentException
                                  or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The most common opaque colour along the picture's border, in steps of 16 per channel.</summary>
    public static Color GuessBackground(BitmapSource image)
    {
        var (px, w, h) = Pixels(image);
        var counts = new Dictionary<int, (int N, long B, long G, long R)>();
        void Count(int x, int y)
        {
            int i = (y * w + x) * 4;
            if (px[i + 3] < 128) return;
            int bucket = (px[i] >> 4) | (px[i + 1] >> 4 << 4) | (px[i + 2] >> 4 << 8);
            var c = counts.GetValueOrDefault(bucket);
            counts[bucket] = (c.N + 1, c.B + px[i], c.G + px[i + 1], c.R + px[i + 2]);
        }
        for (int x = 0; x < w; x++) { Count(x, 0); Count(x, h - 1); }
        for (int y = 0; y < h; y++) { Count(0, y); Count(w - 1, y); }
        if (counts.Count == 0) return Colors.White;
        var (n, b, g, r) = counts.Values.MaxBy(c => c.N);
        return Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }

    /// <summary>
    /// The picture with pixels near <paramref name="background"/> made clear: within
    /// <paramref name="tolerance"/> (0-100) fully, up to half as much again partly.
    /// </summary>
    public static BitmapSource Remove(BitmapSource image, Color background, int tolerance, BackgroundScope scope)
    {
        var (px, w, h) = Pixels(image);
        // Tolerance 100 reaches half the colour cube's diagonal (about 221 of 442).
        double full = Math.Clamp(tolerance, 0, 100) * 2.21, soft = Math.Max(1, full * 0.5);
        double Distance(int i)
        {
            int db = px[i] - background.B, dg = px[i + 1] - background.G, dr = px[i + 2] - background.R;
            return Math.Sqrt(db * db + dg * dg + dr * dr);
        }
        bool[] reach = new bool[w * h];
        if (scope == BackgroundScope.Everywhere) Array.Fill(reach, true);
        else
        {
            // Flood from every border pixel close to the background, through close pixels only.
            var todo = new Stack<int>();
            void Seed(int x, int y) { int k = y * w + x; if (!reach[k] && Distance(k * 4) <= full + soft) { reach[k] = true; todo.Push(k); } }
            for (int x = 0; x < w; x++) { Seed(x, 0); Seed(x, h - 1); }
            for (int y = 0; y < h; y++) { Seed(0, y); Seed(w - 1, y); }
            while (todo.Count > 0)
            {
                int k = todo.Pop(), x = k % w, y = k / w;
                if (Distance(k * 4) > full) continue;   // a rim pixel is cleared partly, not passed through
                if (x > 0) Seed(x - 1, y);
                if (x < w - 1) Seed(x + 1, y);
                if (y > 0) Seed(x, y - 1);
                if (y < h - 1) Seed(x, y + 1);
            }
        }
        for (int k = 0; k < w * h; k++)
        {
            if (!reach[k]) continue;
            double d = Distance(k * 4);
            if (d <= full) px[k * 4 + 3] = 0;
            else if (d < full + soft) px[k * 4 + 3] = (byte)(px[k * 4 + 3] * (d - full) / soft);
        }
        var result = BitmapSource.Create(w, h, image.DpiX, image.DpiY, PixelFormats.Bgra32, null, px, w * 4);
        result.Freeze();
        return result;
    }

    private static (byte[] Px, int W, int H) Pixels(BitmapSource image)
    {
        var bgra = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var px = new byte[w * h * 4];
        bgra.CopyPixels(px, w * 4, 0);
        return (px, w, h);
    }
}
