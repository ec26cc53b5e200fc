using OpenCvSharp;

namespace TorbeNor.Services;

/// <summary>
/// Covers a part of a scanned picture that must not be read on the copy (the laser code on the back
/// of an ID card, a religion or blood group field, …): filled black, blurred past reading, or broken
/// into coarse blocks.
/// </summary>
public static class ScanMasks
{
    /// <summary>
    /// Covers the area <paramref name="xMm"/>, <paramref name="yMm"/>, <paramref name="wMm"/> ×
    /// <paramref name="hMm"/> (millimetres from the picture's top-left at <paramref name="dpi"/>);
    /// the part outside the picture is ignored.
    /// </summary>
    public static void Cover(Mat img, double dpi, double xMm, double yMm, double wMm, double hMm, HideStyle style)
    {
        double px = dpi / 25.4;
        var area = new Rect((int)Math.Floor(xMm * px), (int)Math.Floor(yMm * px),
                            (int)Math.Ceiling(wMm * px), (int)Math.Ceiling(hMm * px))
                   & new Rect(0, 0, img.Width, img.Height);
        if (area.Width < 1 || area.Height < 1) return;
        using var part = new Mat(img, area);
        switch (style)
        {
            case HideStyle.Blur:
                // A blur about 2 mm wide, run twice, leaves no stroke of print readable.
                double sigma = Math.Max(2, 2 * px);
                Cv2.GaussianBlur(part, part, new Size(0, 0), sigma);
                Cv2.GaussianBlur(part, part, new Size(0, 0), sigma);
                break;
            case HideStyle.Mosaic:
                // Blocks about 1.5 mm square, each one flat colour.
                int block = Math.Max(4, (int)Math.Round(1.5 * px));
                using (var tiny = new Mat())
                {
                    Cv2.Resize(part, tiny, new Size(Math.Max(1, area.Width / block), Math.Max(1, area.Height / block)), 0, 0, InterpolationFlags.Area);
                    Cv2.Resize(tiny, part, area.Size, 0, 0, InterpolationFlags.Nearest);
                }
                break;
            default:
                part.SetTo(Scalar.All(0));
                break;
        }
    }
}
