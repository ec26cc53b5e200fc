using OpenCvSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>Making PDFs from pictures and photographed pages, and straightening leaning pages.</summary>
public sealed class PageScanTests
{
    static List<(double W, double H)> Sizes(byte[] pdf)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        return doc.Pages.Cast<PdfPage>().Select(p => (Math.Round(p.Width.Point), Math.Round(p.Height.Point))).ToList();
    }

    [Fact]
    public void PicturesBecomePagesOfTheirOwnSize()
    {
        using var picture = new Mat(200, 300, MatType.CV_8UC3, new Scalar(0, 128, 255));
        Cv2.ImEncode(".png", picture, out var png);
        Cv2.ImEncode(".jpg", picture, out var jpeg);
        // The JPEG's JFIF header made to say 150 dots per inch: 300 × 200 pixels print 2 × 1⅓ inches.
        (jpeg[13], jpeg[14], jpeg[15], jpeg[16], jpeg[17]) = (1, 0, 150, 0, 150);
        // The PNG says no resolution: a point a pixel.
        Assert.Equal([(300, 200), (144, 96)], Sizes(ImagePdfBuilder.FromImages([png, jpeg])));
    }

    [Fact]
    public void APhotographedBookPageIsFoundAndStraightenedIntoItsRectangle()
    {
        // A page with a black square in its top-left part, photographed at a slant on a dark table.
        using var page = new Mat(800, 600, MatType.CV_8UC3, Scalar.White);
        Cv2.Rectangle(page, new Rect(100, 100, 100, 100), Scalar.Black, -1);
        using var photo = new Mat(1000, 1200, MatType.CV_8UC3, new Scalar(60, 50, 40));
        Point2f[] corners = [new(300, 120), new(880, 180), new(920, 900), new(250, 860)];
        using var toPhoto = Cv2.GetPerspectiveTransform([new(0, 0), new(599, 0), new(599, 799), new(0, 799)], corners);
        Cv2.WarpPerspective(page, photo, toPhoto, photo.Size(), InterpolationFlags.Linear, BorderTypes.Transparent);

        var quad = BookScanService.FindQuad(photo);

        Assert.NotNull(quad);
        var found = quad!.Round().Select(c => new Point2f((float)(c.X * 1199), (float)(c.Y * 999))).ToArray();
        for (int i = 0; i < 4; i++) Assert.True(found[i].DistanceTo(corners[i]) < 8, $"corner {i}: {found[i]}");
        using var straight = BookScanService.Straighten(photo, quad);
        // As wide as the sheet's top and bottom edges are on average, as high as its sides.
        Assert.InRange(straight.Width, 620, 635);
        Assert.InRange(straight.Height, 725, 740);
        // Upright again: the square is dark where it was on the page, the rest white up to the edges.
        Assert.True(straight.At<Vec3b>(straight.Height * 150 / 800, straight.Width * 150 / 600).Item0 < 60);
        foreach (var (y, x) in new[] { (3, 3), (3, straight.Width - 4), (straight.Height - 4, straight.Width - 4), (straight.Height / 2, straight.Width / 2) })
            Assert.True(straight.At<Vec3b>(y, x).Item0 > 200, $"({x}, {y})");

        Cv2.ImEncode(".png", photo, out var png);
        var pdf = BookScanService.PhotosToPdf([png]);
        var size = Assert.Single(Sizes(pdf));
        Assert.Equal(842, size.H);
        Assert.InRange(size.W / size.H, 0.84, 0.87);
        // Corners put right by hand are the ones straightened: here the whole 1200 × 1000 photo.
        Assert.Equal((842, 701), Assert.Single(Sizes(BookScanService.PhotosToPdf([png], [BookScanService.PageQuad.Whole]))));
    }

    [Fact]
    public void ALeaningPageIsMeasuredAndTurnedLevel()
    {
        using var doc = new PdfDocument();
        var pdfPage = doc.AddPage();
        using (var g = XGraphics.FromPdfPage(pdfPage))
            for (double y = 80; y < 760; y += 24) g.DrawRectangle(XBrushes.Black, 70, y, 455, 7);
        using var ms = new MemoryStream();
        doc.Save(ms);

        var leaning = PageEdits.Tilt(ms.ToArray(), new Dictionary<int, double> { [0] = 4 });
        double skew = BookScanService.PageSkew(leaning, 0);
        // The turn that levels lines leaning 4° anticlockwise is 4° the other way.
        Assert.InRange(skew, -4.3, -3.7);
        Assert.InRange(BookScanService.PageSkew(PageEdits.Tilt(leaning, new Dictionary<int, double> { [0] = skew }), 0), -0.3, 0.3);
    }
}
