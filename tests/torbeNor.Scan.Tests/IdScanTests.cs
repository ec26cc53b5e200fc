/*
 * Three independent checks on the ID scan pictures: CardFinder locating a tilted card in a
 * synthetic photo, CopyLayout planning and writing front and back at true size into an A4 PDF, and
 * ScanMasks covering one millimetre-placed field on a striped card. Card builds the plain PNG card
 * the layout test uses.
 */
using OpenCvSharp;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>
/// The ID scan window's picture work that needs no WPF. ScanCleaner itself is WPF-bound (its laser-code
/// box is a System.Windows.Rect, its reader PaddleOcrService), so its crop is tested through what it rests
/// on: the corners CardFinder gives Extract (the angle FindSkew gives Straighten: PageScanTests).
/// </summary>
public sealed class IdScanTests
{
    const double Dpi = 150;

    [Fact]
    public void ACardPhotographedOnATableIsFoundCornerForCornerAndLongEdgeFirst()
    {
        // A card (85.6 × 53.98 mm) with print on it, stood on its side and turned 12°, on a dark cloth.
        using var photo = new Mat(900, 1000, MatType.CV_8UC3, new Scalar(40, 60, 50));
        Cv2.Randn(photo, new Scalar(40, 60, 50), new Scalar(8, 8, 8));
        // Millimetres to pixels at 150 dpi, giving about 319 × 506, so the card stands narrow side
        // up before its 12° turn.
        double w = 53.98 / 25.4 * Dpi, h = 85.6 / 25.4 * Dpi;
        var card = new RotatedRect(new Point2f(480, 450), new Size2f((float)w, (float)h), 12);
        Cv2.FillConvexPoly(photo, card.Points().Select(p => (Point)p).ToArray(), new Scalar(225, 215, 200));
        Cv2.PutText(photo, "1 2345 67890 12 3", new Point(400, 450), HersheyFonts.HersheySimplex, 0.8, Scalar.Black, 2);

        var found = CardFinder.Find(photo, Dpi, landscape: true);

        Assert.NotNull(found);
        foreach (var corner in card.Points())
            Assert.Contains(found, p => p.DistanceTo(corner) < 6);
        // With landscape requested, the first edge must be the long one: 85.6 / 53.98 ≈ 1.586,
        // allowed within 5%.
        double top = found![0].DistanceTo(found[1]), side = found[1].DistanceTo(found[2]);
        Assert.InRange(top / side, 85.6 / 53.98 * 0.95, 85.6 / 53.98 * 1.05);   // wide, as a card reads
        // A plain white picture holds no card, so nothing is found.
        Assert.Null(CardFinder.Find(new Mat(600, 600, MatType.CV_8UC3, Scalar.White), Dpi, true));
    }

    [Fact]
    public void FrontAndBackGoOnOnePageAtTrueSizeAndWriteAsAnA4Pdf()
    {
        var front = Card();
        var back = Card();

        var pages = CopyLayout.Plan(new[] { ((IReadOnlyList<CopyPicture>)new[] { front, back }, false) });

        var page = Assert.Single(pages);
        Assert.All(page.Items, i => Assert.Equal((85.6, 53.98), (i.W, i.H)));
        Assert.True(page.Items[0].Y + page.Items[0].H <= page.Items[1].Y);        // one under the other
        Assert.True(page.CertY >= page.Items[1].Y + page.Items[1].H);            // the certify block below
        // With the flag set, the same pair is planned onto two pages instead of one.
        Assert.Equal(2, CopyLayout.Plan(new[] { ((IReadOnlyList<CopyPicture>)new[] { front, back }, true) }).Count);

        var pdf = PdfReader.Open(new MemoryStream(CopyLayout.Write(pages.Select(p => p.Items.Select(i => (i.Picture.Image, i.X, i.Y, i.W, i.H))))), PdfDocumentOpenMode.Import);
        Assert.Equal(1, pdf.PageCount);
        // An A4 page is 210 mm wide, about 595.3 points.
        Assert.Equal(595, (int)pdf.Pages[0].Width.Point);
        string content = System.Text.Encoding.ASCII.GetString(pdf.Pages[0].Contents.Elements.GetDictionary(0)!.Stream.UnfilteredValue);
        // 85.6 / 25.4 × 72 = 242.6457 and 53.98 / 25.4 × 72 = 153.0142; splitting on the matrix
        // and subtracting one counts its uses.
        Assert.Equal(2, content.Split("242.6457 0 0 153.0142 ").Length - 1);   // 85.6 × 53.98 mm in points, twice
    }

    [Fact]
    public void AMaskedFieldIsCoveredInEachStyleAndTheRestIsLeftAlone()
    {
        foreach (var style in new[] { HideStyle.Black, HideStyle.Blur, HideStyle.Mosaic })
        {
            // Card size at 300 dpi: 637 × 1011 pixels.
            using var card = new Mat((int)(53.98 / 25.4 * 300), (int)(85.6 / 25.4 * 300), MatType.CV_8UC3, Scalar.White);
            // Vertical stripes every 14 pixels give the field a high spread for the cover to
            // remove.
            for (int x = 20; x < card.Width - 20; x += 14)
                Cv2.Line(card, new Point(x, 0), new Point(x, card.Height), Scalar.Black, 4);
            // The field, 24 and 31 mm in, 35 × 7.5 mm in size, becomes x 283, y 366, 413 × 88
            // pixels.
            var field = new Rect((int)(24 / 25.4 * 300), (int)(31 / 25.4 * 300), (int)(35 / 25.4 * 300), (int)(7.5 / 25.4 * 300));
            Cv2.MeanStdDev(new Mat(card, field), out _, out var before);
            // Cloned before Cover so the band above the field, 5 pixels clear of it, can be
            // compared pixel for pixel afterwards.
            using var outside = new Mat(card, new Rect(0, 0, card.Width, field.Y - 5)).Clone();

            ScanMasks.Cover(card, 300, 24, 31, 35, 7.5, style);

            Cv2.MeanStdDev(new Mat(card, field), out var mean, out var after);
            // Each style must cut the field's spread to under a quarter.
            Assert.True(after.Val0 < before.Val0 / 4, $"{style}: {after.Val0} of {before.Val0}");
            if (style == HideStyle.Black) Assert.Equal(0, mean.Val0);
            Assert.Equal(0, Cv2.Norm(outside, new Mat(card, new Rect(0, 0, card.Width, field.Y - 5))));
        }
    }

    static CopyPicture Card()
    {
        // Same pixel size as a card at 150 dpi.
        using var m = new Mat(319, 506, MatType.CV_8UC3, new Scalar(200, 180, 160));
        Cv2.ImEncode(".png", m, out var png);
        return new CopyPicture { Image = png, WidthMm = 85.6, HeightMm = 53.98 };
    }
}
