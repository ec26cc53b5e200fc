using System.Runtime.InteropServices;
using OpenCvSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TorbeNor.Services;

/// <summary>
/// Photographed pages: where the sheet lies in the picture (its four corners), the upright
/// rectangle it is planned into, and the pages of a book scan straightened into a PDF.
/// </summary>
public static partial class BookScanService
{
    /// <summary>
    /// The sheet's four corners as fractions of the picture's width and height (0 to 1, from the
    /// top left): top-left, top-right, bottom-right, bottom-left.
    /// </summary>
    public sealed record PageQuad((double X, double Y) TopLeft, (double X, double Y) TopRight,
        (double X, double Y) BottomRight, (double X, double Y) BottomLeft)
    {
        /// <summary>The whole picture: nothing to straighten.</summary>
        public static readonly PageQuad Whole = new((0, 0), (1, 0), (1, 1), (0, 1));

        /// <summary>The corners going round clockwise from the top-left.</summary>
        public (double X, double Y)[] Round() => [TopLeft, TopRight, BottomRight, BottomLeft];
    }

    /// <summary>
    /// A plane-to-plane projective map (x, y) → ((a x + b y + c) / w, (d x + e y + f) / w) with
    /// w = g x + h y + 1.
    /// </summary>
    public sealed class Homography(double a, double b, double c, double d, double e, double f, double g, double h)
    {
        /// <summary>The nine entries, row by row, the last one 1.</summary>
        public double[] Matrix { get; } = [a, b, c, d, e, f, g, h, 1];

        public (double X, double Y) Map(double x, double y)
        {
            var m = Matrix;
            double w = m[6] * x + m[7] * y + m[8];
            return ((m[0] * x + m[1] * y + m[2]) / w, (m[3] * x + m[4] * y + m[5]) / w);
        }

        /// <summary>The map back (the inverse matrix, scaled so its last entry is 1).</summary>
        public Homography Inverse()
        {
            var m = Matrix;
            double A = m[4] * m[8] - m[5] * m[7], B = m[2] * m[7] - m[1] * m[8], C = m[1] * m[5] - m[2] * m[4];
            double D = m[5] * m[6] - m[3] * m[8], E = m[0] * m[8] - m[2] * m[6], F = m[2] * m[3] - m[0] * m[5];
            double G = m[3] * m[7] - m[4] * m[6], H = m[1] * m[6] - m[0] * m[7], I = m[0] * m[4] - m[1] * m[3];
            return new Homography(A / I, B / I, C / I, D / I, E / I, F / I, G / I, H / I);
        }
    }

    /// <summary>
    /// The upright page a quad is straightened into: <paramref name="W"/> × <paramref name="H"/>
    /// pixels, and for each of its pixels the point of the picture it is taken from.
    /// </summary>
    public sealed record PagePlan(int W, int H, Homography ToSheet);

    /// <summary>
    /// Plans the quad of a <paramref name="w"/> × <paramref name="h"/> picture into a rectangle as
    /// wide as its top and bottom edges are on average, and as high as its sides; the output's
    /// corner pixels fall on the quad's corners.
    /// </summary>
    public static PagePlan PlanPage(PageQuad quad, int w, int h)
    {
        var p = quad.Round().Select(c => (X: c.X * (w - 1), Y: c.Y * (h - 1))).ToArray();
        static double Length((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        int outW = Math.Max(2, (int)Math.Round((Length(p[0], p[1]) + Length(p[3], p[2])) / 2));
        int outH = Math.Max(2, (int)Math.Round((Length(p[0], p[3]) + Length(p[1], p[2])) / 2));
        // The unit square onto the quad (Heckbert's square-to-quad), then output pixels onto the unit square.
        double dx1 = p[1].X - p[2].X, dx2 = p[3].X - p[2].X, dx3 = p[0].X - p[1].X + p[2].X - p[3].X;
        double dy1 = p[1].Y - p[2].Y, dy2 = p[3].Y - p[2].Y, dy3 = p[0].Y - p[1].Y + p[2].Y - p[3].Y;
        double den = dx1 * dy2 - dx2 * dy1;
        double gu = Math.Abs(den) < 1e-12 ? 0 : (dx3 * dy2 - dx2 * dy3) / den;
        double gv = Math.Abs(den) < 1e-12 ? 0 : (dx1 * dy3 - dx3 * dy1) / den;
        double su = 1.0 / (outW - 1), sv = 1.0 / (outH - 1);
        return new PagePlan(outW, outH, new Homography(
            (p[1].X - p[0].X + gu * p[1].X) * su, (p[3].X - p[0].X + gv * p[3].X) * sv, p[0].X,
            (p[1].Y - p[0].Y + gu * p[1].Y) * su, (p[3].Y - p[0].Y + gv * p[3].Y) * sv, p[0].Y,
            gu * su, gv * sv));
    }

    /// <summary>
    /// The sheet in a photo or scan: the largest outline that stands apart from what it lies on
    /// (<see cref="CardFinder"/>), as a quad; null when none does.
    /// </summary>
    public static PageQuad? FindQuad(Mat picture)
    {
        // The picture taken as a letter-size sheet's length, so "30 mm" means a few percent of it.
        double dpi = Math.Max(picture.Width, picture.Height) / 11.0;
        if (CardFinder.Find(picture, dpi, landscape: false) is not { } c) return null;
        (double, double) F(Point2f p) => (Math.Clamp(p.X / (picture.Width - 1.0), 0, 1), Math.Clamp(p.Y / (picture.Height - 1.0), 0, 1));
        return new PageQuad(F(c[0]), F(c[1]), F(c[2]), F(c[3]));
    }

    /// <summary>The sheet found in a photo's bytes; null when none stands out.</summary>
    public static PageQuad? FindQuad(byte[] photo)
    {
        using var picture = Read(photo);
        return FindQuad(picture);
    }

    private static Mat Read(byte[] photo)
    {
        var picture = Cv2.ImDecode(photo, ImreadModes.Color);
        if (picture.Empty()) throw new InvalidDataException("A photo could not be read.");
        return picture;
    }

    /// <summary>The sheet of <paramref name="quad"/> in the picture, straightened into its planned rectangle.</summary>
    public static Mat Straighten(Mat picture, PageQuad quad)
    {
        var plan = PlanPage(quad, picture.Width, picture.Height);
        var m = plan.ToSheet.Matrix;
        using var toSheet = Mat.FromPixelData(3, 3, MatType.CV_64FC1, m);
        var page = new Mat();
        Cv2.WarpPerspective(picture, page, toSheet, new Size(plan.W, plan.H),
            InterpolationFlags.Linear | InterpolationFlags.WarpInverseMap, BorderTypes.Replicate);
        return page;
    }

    /// <summary>
    /// A book scan: each photo's sheet at the corners given for it, or found (the whole photo when
    /// none stands out), straightened, and put on a page of its own whose longer side is an A4
    /// page's; one PDF of them, in order.
    /// </summary>
    public static byte[] PhotosToPdf(IEnumerable<byte[]> photos, IReadOnlyList<PageQuad>? corners = null)
    {
        using var doc = new PdfDocument();
        int at = 0;
        foreach (var photo in photos)
        {
            using var picture = Read(photo);
            using var page = Straighten(picture, corners?.ElementAtOrDefault(at++) ?? FindQuad(picture) ?? PageQuad.Whole);
            Cv2.ImEncode(".jpg", page, out var jpeg, new ImageEncodingParam(ImwriteFlags.JpegQuality, 88));
            double k = 297 * 72 / 25.4 / Math.Max(page.Width, page.Height);
            var pdfPage = doc.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.Width * k);
            pdfPage.Height = XUnit.FromPoint(page.Height * k);
            using var g = XGraphics.FromPdfPage(pdfPage);
            using var image = XImage.FromStream(new MemoryStream(jpeg, false));
            g.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>A page of a PDF drawn on white at <paramref name="dpi"/>, three bytes (B, G, R) a pixel; null when it cannot be drawn.</summary>
    public static Mat? RenderPage(byte[] pdf, int index, double dpi)
    {
        byte[]? bgra;
        int w, h;
        lock (PdfiumNative.PdfiumLock)
        {
            if (!PdfiumNative.TryOpenDocument(pdf, out var doc, out var pin)) return null;
            try { bgra = PdfiumNative.RenderPage(doc, index, dpi / 72, out w, out h, false); }
            finally { PdfiumNative.CloseDocument(doc, pin); }
        }
        if (bgra == null) return null;
        var bgr = new byte[w * h * 3];
        for (int i = 0, j = 0; j < bgr.Length; i += 4, j += 3)
        {
            int alpha = bgra[i + 3];
            for (int c = 0; c < 3; c++) bgr[j + c] = (byte)((bgra[i + c] * alpha + 255 * (255 - alpha) + 127) / 255);
        }
        var page = new Mat(h, w, MatType.CV_8UC3);
        Marshal.Copy(bgr, 0, page.Data, bgr.Length);
        return page;
    }

    /// <summary>
    /// How far a page's lines of print lean (degrees, counter-clockwise positive), read from the
    /// page drawn at 100 dpi; 0 when it cannot be drawn or shows too little print.
    /// </summary>
    public static double PageSkew(byte[] pdf, int index)
    {
        using var page = RenderPage(pdf, index, 100);
        if (page == null) return 0;
        using var grey8 = page.CvtColor(ColorConversionCodes.BGR2GRAY);
        var grey = new Gray(grey8.Width, grey8.Height);
        grey8.GetArray<byte>(out var pixels);
        Array.Copy(pixels, grey.P, pixels.Length);
        return FindSkew(Resample(grey, 1200), 16, 0.1);
    }

    /// <summary>The sheet photographed on a page of a PDF (a scan or photo saved as a page), found on the page drawn at 72 dpi.</summary>
    public static PageQuad? FindQuad(byte[] pdf, int index)
    {
        using var page = RenderPage(pdf, index, 72);
        return page == null ? null : FindQuad(page);
    }
}
