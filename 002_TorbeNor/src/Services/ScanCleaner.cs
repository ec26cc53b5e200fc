using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using OpenCvSharp;
using Rect = System.Windows.Rect;

namespace TorbeNor.Services;

/// <summary>
/// Image clean-up for scanned or photographed pages and cards: picture adjustments, perspective crop,
/// levelling and sharpening, corner rounding, deskew and a few card-specific helpers.
/// </summary>
public static class ScanCleaner
{
    /// <summary>Default margin, in millimetres, kept around the paper by a page crop.</summary>
    public const double MarginMm = 0.5;

    /// <summary>
    /// Global picture adjustments, applied to everything in <paramref name="img"/> — the whole page,
    /// or one embedded photo. <see cref="PictureMode.BlackAndWhite"/> is decided by this picture's own
    /// tones. No-op when the adjustments are all neutral.
    /// </summary>
    public static void Adjust(Mat img, double dpi, PictureAdjust a)
    {
        if (a.IsNone) return;

        // 1) brightness / contrast as one linear map  v' = α·v + β, pivoting around mid-grey.
        //    α = 1 + contrast/100 ;  β = brightness·1.28.
        if (a.Brightness != 0 || a.Contrast != 0)
        {
            double alpha = 1.0 + a.Contrast / 100.0;
            double beta  = a.Brightness * 1.28;
            // The offset 128 − 128·α + β keeps mid-grey fixed under contrast, so a value of 128
            // always maps to 128 + β. For example, contrast 50 gives α = 1.5 and offset −64 + β,
            // so 0 becomes −64 + β (saturated to 0) and 255 becomes about 318 + β (saturated to
            // 255).
            img.ConvertTo(img, -1, alpha, 128.0 - 128.0 * alpha + beta);
        }

        // 2) saturation, blended against the picture's own greyscale so the neutral point is always 0.
        if (a.Mode == PictureMode.Colour && a.Saturation != 0)
        {
            using Mat grey = new();
            Cv2.CvtColor(img, grey, ColorConversionCodes.BGR2GRAY);
            Cv2.CvtColor(grey, grey, ColorConversionCodes.GRAY2BGR);
            double s = 1.0 + a.Saturation / 50.0;
            // Weights s and 1 − s always sum to 1, so grey pixels are unchanged. Saturation −50
            // gives s = 0, which is pure grey. Saturation +50 gives s = 2, which pushes each pixel
            // twice as far from its grey value. Results outside 0..255 saturate.
            Cv2.AddWeighted(img, s, grey, 1.0 - s, 0, img);
        }

        // 3) sharpen.
        if (a.Sharpness > 0) Sharpen(img, dpi, a.Sharpness / 100.0 * 1.5);

        // 4) greyscale / black-and-white — after the sharpen, so the threshold sees the sharpened edges.
        if (a.Mode != PictureMode.Colour)
        {
            using Mat grey = new();
            Cv2.CvtColor(img, grey, ColorConversionCodes.BGR2GRAY);
            if (a.Mode == PictureMode.BlackAndWhite)
                Cv2.Threshold(grey, grey, Math.Clamp(a.Threshold, 1, 254), 255, ThresholdTypes.Binary);
            Cv2.CvtColor(grey, img, ColorConversionCodes.GRAY2BGR);
        }
    }

    /// <summary>
    /// Cut the paper out of a scan and flatten it to <paramref name="wMm"/> × <paramref name="hMm"/>.
    ///
    /// The warp is done at <c>max(<paramref name="outDpi"/>, <paramref name="scanDpi"/>)</c>; when that
    /// is above <paramref name="outDpi"/> the result is brought back down to <c>outDpi</c> with area
    /// resampling. A negative <paramref name="insetMm"/> keeps that much margin around the corners.
    /// </summary>
    public static Mat Extract(Mat scan, Point2f[] corners, double scanDpi, double wMm, double hMm, double outDpi,
                              double insetMm = -MarginMm)
    {
        double dpi = Math.Max(outDpi, scanDpi);
        // The output size comes from millimetres at the working dpi. For example, 85.6 mm at 300
        // dpi gives 1011 px. The floor of 8 px keeps the warp from getting a zero or degenerate
        // size.
        int w = Math.Max(8, (int)Math.Round(wMm / 25.4 * dpi));
        int h = Math.Max(8, (int)Math.Round(hMm / 25.4 * dpi));
        float m = (float)(insetMm / 25.4 * dpi);
        // With the default inset of −0.5 mm, m is negative, so the target corners land |m| pixels
        // inside the output and a band of margin around the paper is kept. At 300 dpi that is
        // about 5.9 px. A positive inset maps the corners outside the output and trims the paper
        // edge instead.
        var dst = new[] { new Point2f(-m, -m), new Point2f(w + m, -m), new Point2f(w + m, h + m), new Point2f(-m, h + m) };

        // The corners must be in the same order as dst: top-left, top-right, bottom-right,
        // bottom-left. Otherwise the page comes out mirrored or twisted.
        using var H = Cv2.GetPerspectiveTransform(corners, dst);
        var fullSize = new Mat();
        // Lanczos keeps the small print crisp after the warp.
        Cv2.WarpPerspective(scan, fullSize, H, new OpenCvSharp.Size(w, h), InterpolationFlags.Lanczos4, BorderTypes.Replicate);
        // The 0.5 dpi tolerance treats scanDpi that equals outDpi, or is only a rounding step
        // above it, as needing no second pass.
        if (dpi <= outDpi + 0.5) return fullSize;

        // Second pass down to the output resolution.
        var outSize = new Mat();
        // This size is computed from millimetres at outDpi and has no 8 px floor, unlike the warp
        // size.
        Cv2.Resize(fullSize, outSize,
                   new OpenCvSharp.Size((int)Math.Round(wMm / 25.4 * outDpi), (int)Math.Round(hMm / 25.4 * outDpi)),
                   0, 0, InterpolationFlags.Area);
        fullSize.Dispose();
        return outSize;
    }

    /// <summary>
    /// Lighting levelling + sharpening, no geometry. A card is denoised first. Levelling happens
    /// before sharpening so the sharpening halos are bounded by the levelled tones.
    /// </summary>
    public static void Enhance(Mat img, double dpi, bool card)
    {
        if (card)
        {
            // Camera sensor noise is removed before anything is amplified.
            using var denoised = new Mat();
            Cv2.FastNlMeansDenoisingColored(img, denoised, 3, 3, 7, 21);
            denoised.CopyTo(img);
        }
        Balance(img, paper: false);
        // A card gets a slightly stronger sharpen than a page.
        Sharpen(img, dpi, card ? 0.6 : 0.45);
    }

    /// <summary>
    /// Sheet-specific: the white point is judged from the paper itself (90th-percentile bright pixel)
    /// rather than from the brightest few pixels.
    /// </summary>
    public static void EnhanceSheet(Mat img, double dpi)
    {
        Balance(img, paper: true);
        Sharpen(img, dpi, 0.40);
    }

    /// <summary>
    /// Levels a BGR image: a shared black point (at most 28) is subtracted and a gain lifts the white
    /// point towards near-white. A near-neutral tint in the brightest pixels is evened out per channel.
    /// <para/>
    /// <paramref name="paper"/> takes the 90th-percentile bright pixel as "page white" instead of the
    /// 99.5th, since a printed form is mostly paper, and solves the gain per channel from each channel's
    /// own 90th percentile instead of applying the tint correction.
    /// </summary>
    internal static void Balance(Mat img, bool paper)
    {
        var px = img.GetGenericIndexer<Vec3b>();
        // The stride keeps roughly 200,000 sampled pixels whatever the image size. For example,
        // 4000 × 3000 = 12 M, divided by 200,000 is 60, and √60 ≈ 7.7 gives a stride of 7.
        int stride = Math.Max(1, (int)Math.Sqrt((double)img.Width * img.Height / 200_000.0));
        var maxs = new List<int>();
        var mins = new List<int>();
        for (int y = 0; y < img.Height; y += stride)
            for (int x = 0; x < img.Width; x += stride)
            {
                Vec3b v = px[y, x];
                maxs.Add(Math.Max(v.Item0, Math.Max(v.Item1, v.Item2)));
                mins.Add(Math.Min(v.Item0, Math.Min(v.Item1, v.Item2)));
            }
        // Fewer than 16 samples cannot give stable percentiles, so the image is left untouched.
        if (maxs.Count < 16) return;             // a tiny image has nothing meaningful to level
        maxs.Sort();
        mins.Sort();
        // The index is taken from the sorted per-pixel maxima. With 10,000 samples, index 9994 is
        // the 99.5th percentile (index 8999 for paper).
        double top = maxs[(int)((maxs.Count - 1) * (paper ? 0.90 : 0.995))];
        double black = mins[(int)((mins.Count - 1) * 0.005)];
        double target = paper ? 252 : 246;       // just under pure white
        // The black point is capped at 28. For example, a scan whose darkest 0.5 % sits at 60
        // still only has 28 subtracted, so mid-tones are not crushed.
        double outBlack = Math.Min(black, 28);   // don't crush an already inky black figure
        // The gain is never below 1, so the image is never darkened. It is capped at 1.2, or 1.5
        // for paper. For example, top 220 and outBlack 20 give 246 / 200 = 1.23, which is clamped
        // to 1.2.
        double gain = Math.Clamp(target / Math.Max(1, top - outBlack), 1.0, paper ? 1.5 : 1.2);

        // Tint of the brightest pixels: averaged per channel, then each channel is scaled towards the
        // common mean — only when the highlight is near-neutral, so coloured content isn't recoloured.
        double brightCut = maxs[(int)((maxs.Count - 1) * (paper ? 0.80 : 0.99))];
        double sumB = 0, sumG = 0, sumR = 0;
        int count = 0;
        for (int y = 0; y < img.Height; y += stride)
            for (int x = 0; x < img.Width; x += stride)
            {
                Vec3b v = px[y, x];
                if (Math.Max(v.Item0, Math.Max(v.Item1, v.Item2)) >= brightCut)
                {
                    sumB += v.Item0;
                    sumG += v.Item1;
                    sumR += v.Item2;
                    count++;
                }
            }
        var balance = new double[] { 1, 1, 1 };
        if (count > 0)
        {
            double meanB = sumB / count, meanG = sumG / count, meanR = sumR / count;
            double mean = (meanB + meanG + meanR) / 3;
            // Highlights whose channel means differ by 22 or more are treated as coloured content,
            // and balance stays at 1.
            if (Math.Max(meanB, Math.Max(meanG, meanR)) - Math.Min(meanB, Math.Min(meanG, meanR)) < 22)
            {
                // Each channel is moved at most 6 % (10 % for paper) towards the common mean.
                double limit = paper ? 0.10 : 0.06;
                balance = new[]
                {
                    Math.Clamp(mean / meanB, 1 - limit, 1 + limit),
                    Math.Clamp(mean / meanG, 1 - limit, 1 + limit),
                    Math.Clamp(mean / meanR, 1 - limit, 1 + limit),
                };
            }
        }

        // Paper: each channel's gain comes from that channel's own 90th percentile instead.
        var lift = new double[] { gain, gain, gain };
        // For paper, each channel gets its own lift from its own 90th percentile, and the tint
        // balance is reset to 1. The per-channel lift takes over that correction.
        if (paper)
        {
            for (int ch = 0; ch < 3; ch++)
            {
                var p = new List<int>(maxs.Count);
                for (int y = 0; y < img.Height; y += stride)
                    for (int x = 0; x < img.Width; x += stride)
                    {
                        Vec3b v = px[y, x];
                        // Channels are in BGR order: ch 0 is Item0 (blue), ch 1 is green and ch 2
                        // is red.
                        p.Add(ch == 1 ? v.Item1 : ch == 0 ? v.Item0 : v.Item2);
                    }
                p.Sort();
                double t = p[(int)((p.Count - 1) * 0.90)];
                lift[ch] = Math.Clamp(target / Math.Max(1, t - outBlack), 1.0, 1.5);
                balance[ch] = 1;
            }
        }

        var luts = new Mat[3];
        for (int c = 0; c < 3; c++)
        {
            var lut = new byte[256];
            for (int v = 0; v < 256; v++)
                lut[v] = (byte)Math.Clamp(Math.Round((v * balance[c] - outBlack) * lift[c]), 0, 255);
            luts[c] = Mat.FromPixelData(1, 256, MatType.CV_8UC1, lut);
        }
        Cv2.Split(img, out var splitSrc);
        for (int c = 0; c < 3; c++)
            Cv2.LUT(splitSrc[c], luts[c], splitSrc[c]);   // src == dst is supported; no clone needed
        Cv2.Merge(splitSrc, img);
        foreach (var m in splitSrc) m.Dispose();
        foreach (var l in luts) l.Dispose();
    }

    internal static void Sharpen(Mat img, double dpi, double amount)
    {
        // Radius is in pixels at 300 dpi; scale it so the effect is the same size on the page.
        double radius = 0.9 * dpi / 300.0;
        using var blur = new Mat();
        Cv2.GaussianBlur(img, blur, new OpenCvSharp.Size(0, 0), radius, borderType: BorderTypes.Reflect101);
        // This is an unsharp mask, img + amount·(img − blur). Weights 1 + amount and −amount sum
        // to 1, so flat areas are unchanged.
        Cv2.AddWeighted(img, 1 + amount, blur, -amount, 0, img);
    }

    /// <summary>
    /// Fills whatever falls outside a rounded rectangle with white, blending through a supersampled
    /// mask. <paramref name="featherMm"/> softens the edge; a non-zero <paramref name="insetMm"/> pulls
    /// the opaque area that many millimetres inside the outline. With neither, only the corners are
    /// rounded via <see cref="RoundCorners"/>.
    /// </summary>
    public static void Finish(Mat img, double dpi, double radiusMm, double featherMm, double insetMm = 0)
    {
        // A negative inset is treated as 0, so this method only ever pulls the opaque area
        // inwards.
        double inset = Math.Max(0, insetMm) / 25.4 * dpi;   // non-negative: undershooting is the point
        // With no feather and no inset worth a pixel, only the cheaper corner-rounding path runs.
        // A zero radius then leaves the image unchanged.
        if (featherMm <= 0.01 && inset < 0.5)
        {
            if (radiusMm > 0) RoundCorners(img, dpi, radiusMm);
            return;
        }

        const int ss = 4;                                   // supersample factor for a hard edge
        bool soft = featherMm > 0.01;
        // A feathered edge is blurred afterwards anyway, so 2× supersampling is enough. A hard
        // edge uses 4× so its anti-aliasing comes from the area downsample.
        int rSs = soft ? 2 : ss;
        double f = soft ? featherMm / 25.4 * dpi : 0;       // feather width in image pixels

        // The mask extends past every edge so the feather ramp has room on both sides.
        int ext = (int)Math.Ceiling(f * 2) + 2;
        int fullW = img.Width + 2 * ext, fullH = img.Height + 2 * ext;
        int W = fullW * rSs, H = fullH * rSs;

        using var mask = new Mat(new OpenCvSharp.Size(W, H), MatType.CV_8UC1, Scalar.All(0));
        // Adding f/2 to the inset centres the blurred ramp on the intended edge, so half of it
        // falls inside and half outside.
        int il = (int)Math.Round((ext + inset + f / 2) * rSs);
        // The corner radius is reduced by the same f/2, so the blurred curve matches the requested
        // radius.
        int ir = (int)Math.Round(Math.Max(0, radiusMm / 25.4 * dpi - f / 2) * rSs);
        var r = new OpenCvSharp.Rect(il, il, W - 2 * il, H - 2 * il);
        // The image is left unchanged when the inset and feather leave an opaque area under 4
        // supersampled pixels wide.
        if (r.Width < 4 || r.Height < 4) return;            // the inset alone leaves nothing to fill
        // The radius is capped at half the shorter side so the straight bands keep a non-negative
        // size.
        ir = Math.Min(ir, Math.Min(r.Width, r.Height) / 2);
        if (ir <= 0) Cv2.Rectangle(mask, r, Scalar.All(255), -1);
        else
        {
            Cv2.Rectangle(mask, new OpenCvSharp.Rect(r.X + ir, r.Y,      r.Width - 2 * ir, r.Height),     new Scalar(255), -1);
            Cv2.Rectangle(mask, new OpenCvSharp.Rect(r.X,      r.Y + ir, r.Width,          r.Height - 2 * ir), new Scalar(255), -1);
            foreach (var (cx, cy) in new[] { (r.Left + ir, r.Top + ir), (r.Right - 1 - ir, r.Top + ir),
                                             (r.Right - 1 - ir, r.Bottom - 1 - ir), (r.Left + ir, r.Bottom - 1 - ir) })
                Cv2.Circle(mask, new OpenCvSharp.Point(cx, cy), ir, new Scalar(255), -1, LineTypes.AntiAlias);
        }

        using var full = new Mat();
        Cv2.Resize(mask, full, new OpenCvSharp.Size(fullW, fullH), interpolation: InterpolationFlags.Area);
        if (soft) Cv2.GaussianBlur(full, full, new OpenCvSharp.Size(0, 0), Math.Max(0.5, f / 2.5));
        // Cropping ext pixels off every side puts the mask back in the image's own coordinates.
        using var alpha = new Mat(full, new OpenCvSharp.Rect(ext, ext, img.Width, img.Height));

        using var a = new Mat();
        alpha.ConvertTo(a, MatType.CV_32FC1, 1 / 255.0);
        using var a3 = new Mat();
        Cv2.Merge(new[] { a, a, a }, a3);                   // blended in float
        using var content = new Mat();
        img.ConvertTo(content, MatType.CV_32FC3);
        using var paper = new Mat(img.Size(), MatType.CV_32FC3, Scalar.All(255));
        using var inv = new Mat();
        Cv2.Subtract(Scalar.All(1), a3, inv);
        Cv2.Multiply(content, a3, content);
        Cv2.Multiply(paper, inv, paper);
        Cv2.Add(content, paper, content);
        // The conversion to 8-bit rounds and saturates the blended floats.
        content.ConvertTo(img, MatType.CV_8UC3);
    }

    /// <summary>
    /// Rounds the four corners of <paramref name="img"/> to <paramref name="radiusMm"/>, blending the
    /// pixels outside the curve into white through a 4× supersampled mask.
    /// </summary>
    public static void RoundCorners(Mat img, double dpi, double radiusMm = 3.18)
    {
        const int ss = 4;
        int W = img.Width * ss, H = img.Height * ss;
        // The radius is in supersampled pixels. For example, 3.18 mm at 300 dpi is 37.6 px, which
        // becomes 150 at 4×.
        int rad = (int)Math.Round(radiusMm / 25.4 * dpi * ss);
        using var mask = new Mat(new OpenCvSharp.Size(W, H), MatType.CV_8UC1, Scalar.All(0));
        Cv2.Rectangle(mask, new OpenCvSharp.Rect(rad, 0, W - 2 * rad, H), Scalar.All(255), -1);
        Cv2.Rectangle(mask, new OpenCvSharp.Rect(0, rad, W, H - 2 * rad), Scalar.All(255), -1);
        foreach (var (cx, cy) in new[] { (rad, rad), (W - 1 - rad, rad), (W - 1 - rad, H - 1 - rad), (rad, H - 1 - rad) })
            Cv2.Circle(mask, new OpenCvSharp.Point(cx, cy), rad, Scalar.All(255), -1, LineTypes.AntiAlias);

        using var alpha = new Mat();
        Cv2.Resize(mask, alpha, img.Size(), 0, 0, InterpolationFlags.Area);
        var px = img.GetGenericIndexer<Vec3b>();
        var ax = alpha.GetGenericIndexer<byte>();
        // Only the corner squares can hold anything outside the curve.
        int n = (int)Math.Ceiling(radiusMm / 25.4 * dpi) + 1;
        // On an image smaller than n, these squares overlap and the bounds are clamped to the
        // image.
        foreach (var (x0, y0) in new[] { (0, 0), (img.Width - n, 0), (0, img.Height - n), (img.Width - n, img.Height - n) })
            for (int y = Math.Max(0, y0); y < Math.Min(img.Height, y0 + n); y++)
                for (int x = Math.Max(0, x0); x < Math.Min(img.Width, x0 + n); x++)
                {
                    byte m = ax[y, x];
                    // Fully opaque mask pixels are skipped. Every other pixel is blended towards
                    // white by (1 − m/255).
                    if (m == 255) continue;
                    Vec3b v = px[y, x];
                    double k = m / 255.0;
                    px[y, x] = new Vec3b((byte)Math.Round(v.Item0 * k + 255 * (1 - k)),
                                         (byte)Math.Round(v.Item1 * k + 255 * (1 - k)),
                                         (byte)Math.Round(v.Item2 * k + 255 * (1 - k)));
                }
    }

    // Two letters, then 1 + 7 + 2 digits with optional dashes; O is accepted where OCR misreads a 0.
    private static readonly Regex Laser = new(@"[A-Z]{2}\s*[0-9O]\s*[-–]?\s*[0-9O]{7}\s*[-–]?\s*[0-9O]{2}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Fallback position of the laser number on a card back, in millimetres (x, y, width, height).
    /// </summary>
    public static readonly Rect LaserGuess = new(24, 31, 35, 7.5);

    /// <summary>
    /// Only plain spaces are removed before matching, and the text is upper-cased so a lower-case o
    /// also counts as O. The pattern is unanchored, so a match anywhere in the line counts.
    /// </summary>
    public static bool IsLaserNumber(string text) => Laser.IsMatch(text.ToUpperInvariant().Replace(" ", ""));

    /// <summary>
    /// Whether a card photo is upside down, judged by where its orange-yellow pixels concentrate:
    /// mostly in the right third means upside down, mostly in the left third means upright. Null when
    /// neither third carries enough of them or neither clearly dominates.
    /// </summary>
    public static bool? LooksUpsideDown(Mat card)
    {
        using var hsv = new Mat();
        Cv2.CvtColor(card, hsv, ColorConversionCodes.BGR2HSV);
        using var red = new Mat();
        // OpenCV 8-bit hue runs from 0 to 179, so 12..34 is the orange-yellow band. Saturation ≥
        // 70 and value ≥ 90 drop greys and dark pixels.
        Cv2.InRange(hsv, new Scalar(12, 70, 90), new Scalar(34, 255, 255), red);
        int band = card.Width / 3;
        double left = Cv2.CountNonZero(red[new OpenCvSharp.Rect(0, 0, band, card.Height)]);
        double right = Cv2.CountNonZero(red[new OpenCvSharp.Rect(card.Width - band, 0, band, card.Height)]);
        double baseline = (double)band * card.Height;
        // A third must have at least 3 % of its pixels in range before any decision is made.
        if (Math.Max(left, right) < baseline * 0.03) return null;        // too little colour either way
        // One side has to hold more than three times the other's count. Anything closer returns
        // null.
        return right > left * 3 ? true
             : left > right * 3 ? false
             : (bool?)null;
    }

    /// <summary>
    /// Where the laser number sits on a card back, located by OCR: the box of the first recognised
    /// line that matches the number pattern, in millimetres with a 1 mm margin. Null when OCR is not
    /// available or nothing matches, and the caller keeps its own reading.
    /// </summary>
    public static Rect? FindLaserNumber(Mat backBgr, double dpi)
    {
        if (!PaddleOcrService.IsAvailable) return null;
        try
        {
            Cv2.ImEncode(".png", backBgr, out var png);
            // Lines are checked in the order the OCR returns them, and the first match wins.
            foreach (var l in PaddleOcrService.ReadPage(png, (int)Math.Round(dpi), default, "th"))
            {
                if (IsLaserNumber(l.Text))
                {
                    // Line coordinates are in points; convert to millimetres.
                    double toMm = 25.4 / 72.0;
                    // The 1 mm margin on each side adds 2 mm to the width and the height.
                    return new Rect(l.X0 * toMm - 1, l.Y0 * toMm - 1,
                                    (l.X1 - l.X0) * toMm + 2, (l.Y1 - l.Y0) * toMm + 2);
                }
            }
        }
        catch { /* a failed read leaves the caller's own reading */ }
        return null;
    }

    /// <summary>
    /// Deskews a scan: the skew angle (within ±16°) is measured on a downsampled grey copy and the
    /// image is rotated by it onto an enlarged white canvas. Below 0.05° an unchanged copy is returned.
    /// </summary>
    public static Mat Straighten(Mat scan, out double angleDeg)
    {
        using var gray8 = new Mat();
        Cv2.CvtColor(scan, gray8, ColorConversionCodes.BGR2GRAY);
        var gray = new BookScanService.Gray(gray8.Width, gray8.Height);
        gray8.GetArray<byte>(out var src);
        Array.Copy(src, gray.P, src.Length);
        // The skew is measured on a resampled copy, which keeps the cost bounded for large scans.
        // The result is in degrees within the ±16 range passed here.
        angleDeg = BookScanService.FindSkew(BookScanService.Resample(gray, 1200), 16, 0.1);
        if (Math.Abs(angleDeg) < 0.05) return scan.Clone();

        // Grow the canvas so the rotated page keeps its corners.
        double a = angleDeg * Math.PI / 180;
        double cos = Math.Abs(Math.Cos(a)), sin = Math.Abs(Math.Sin(a));
        // This is the bounding box of the rotated image. For example, a 1000 × 1400 scan at 5°
        // needs 1118 × 1482.
        int w = (int)Math.Ceiling(scan.Width * cos + scan.Height * sin);
        int h = (int)Math.Ceiling(scan.Width * sin + scan.Height * cos);
        using var M = Cv2.GetRotationMatrix2D(new Point2f(scan.Width / 2f, scan.Height / 2f), angleDeg, 1.0);
        // The rotation is about the old centre. Shifting by half the growth centres the page on
        // the larger canvas.
        M.Set(0, 2, M.Get<double>(0, 2) + (w - scan.Width) / 2.0);
        M.Set(1, 2, M.Get<double>(1, 2) + (h - scan.Height) / 2.0);
        var rotated = new Mat();
        // Uncovered corners are filled with white paper.
        Cv2.WarpAffine(scan, rotated, M, new OpenCvSharp.Size(w, h), InterpolationFlags.Cubic,
                       BorderTypes.Constant, Scalar.All(255));
        return rotated;
    }
}
