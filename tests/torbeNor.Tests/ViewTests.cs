using PdfSharp.Pdf;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;

namespace TorbeNor.Tests;

/// <summary>The WPF-free work under viewing a document: finding text, reordering pages, reading marks and pins, page layers.</summary>
[Collection("Environment")]
public sealed class ViewTests
{
    [Fact]
    public void FindReturnsEveryHitInPageOrderWhateverTheCaseAndLineBreaks()
    {
        var pdf = Pdf(
            Line(700, "Total due") + Line(600, "and the total paid"),
            Line(700, "Grand") + Line(680, "total"),
            "",
            Line(500, "TOTAL"));
        var pages = PageChars.Read(pdf);

        var hits = PageSearch.Find(pages, "  total ");
        Assert.Equal([0, 0, 1, 3], hits.Select(h => h.PageIndex));
        Assert.True(hits[0].Start < hits[1].Start);
        Assert.All(hits, h => Assert.Equal("total", pages[h.PageIndex].Text.Substring(h.Start, h.Length), StringComparer.OrdinalIgnoreCase));
        Assert.All(hits, h => Assert.True(h.Boxes.Count == 1 && h.Boxes[0].W > 10));
        Assert.True(hits[0].Boxes[0].Y < hits[1].Boxes[0].Y);   // page units run down the page

        // A phrase broken over two lines is found, with a box for each line.
        var phrase = Assert.Single(PageSearch.Find(pages, "grand total"));
        Assert.Equal((1, 2), (phrase.PageIndex, phrase.Boxes.Count));
        Assert.Empty(PageSearch.Find(pages, "   "));
        Assert.Empty(PageSearch.Find(pages, "subtotal"));
    }

    [Fact]
    public void ReorderingPagesMovesTheirCommentsWithThem()
    {
        var pdf = Pdf(Line(700, "Alpha"), Line(700, "Bravo"), Line(700, "Charlie"));
        string[][] comments = [["on alpha"], [], ["on charlie", "also charlie"]];

        var order = PageMove.Order(3, [0], 3);                  // the first page dragged to the end
        Assert.Equal([1, 2, 0], order);
        var (moved, marks) = PageMove.Apply(pdf, comments, order);
        Assert.Equal(["Bravo", "Charlie", "Alpha"], PageChars.Read(moved).Select(p => p.Text.Trim()));
        Assert.Equal(["", "on charlie|also charlie", "on alpha"], marks.Select(m => string.Join("|", m)));

        Assert.Equal([0, 3, 4, 1, 2], PageMove.Order(5, [4, 3], 1));   // picked pages keep their own order
        Assert.False(PageMove.Changes(PageMove.Order(3, [1], 2)));      // dropped just below itself: nothing moves
        Assert.Throws<ArgumentException>(() => PageMove.Apply(pdf, comments, [0, 0, 1]));
    }

    [Fact]
    public void ReadingMarksAndPinsPersist()
    {
        using var home = new TempHome();
        string path = Path.Combine(home.Folder, "book.pdf");
        bool resume = AppSettings.Current.ResumeReading;
        try
        {
            AppSettings.Current.ResumeReading = true;
            ReadingMarks.SetLastPage(path, 12);
            Assert.True(ReadingMarks.TogglePin(path, 9));
            Assert.True(ReadingMarks.TogglePin(path, 3));
            Assert.True(ReadingMarks.TogglePin(path, 5));
            Assert.False(ReadingMarks.TogglePin(path, 9));       // pinned again: the pin comes off
            ReadingMarks.Save();

            var kept = AppSettings.Load().ReadingMarks.Single(m => m.Path == path);
            Assert.Equal(12, kept.LastPage);
            Assert.Equal([3, 5], kept.Pinned);
            Assert.Equal([3, 5], ReadingMarks.Pins(path.ToUpperInvariant()));   // a path in another case is the same file

            AppSettings.Current.ResumeReading = false;
            Assert.Equal(0, ReadingMarks.LastPage(path));        // resuming off: files open at page one
        }
        finally
        {
            ReadingMarks.Forget(path);
            AppSettings.Current.ResumeReading = resume;
        }
    }

    [Fact]
    public void ALayerHiddenIsAbsentFromTheRenderedPage()
    {
        // /L1 names a layer "Plan".
        var pdf = Pdf(doc =>
        {
            var layer = new PdfDictionary(doc);
            layer.Elements["/Type"] = new PdfName("/OCG");
            layer.Elements["/Name"] = new PdfString("Plan");
            doc.Internals.AddObject(layer);
            doc.Internals.Catalog.Elements["/OCProperties"] = new PdfDictionary(doc) { Elements =
            {
                ["/OCGs"] = new PdfArray(doc, layer.Reference!),
                ["/D"] = new PdfDictionary(doc) { Elements = { ["/Order"] = new PdfArray(doc, layer.Reference!) } },
            } };
            doc.Pages[0].Elements.GetDictionary("/Resources")!.Elements["/Properties"] = new PdfDictionary(doc) { Elements = { ["/L1"] = layer.Reference! } };
        }, "/OC /L1 BDC 0 0 0 rg 100 100 200 200 re f EMC 0 0 0 rg 400 100 100 100 re f");
        var (layers, pages) = PdfLayers.ReadMap(pdf);
        var layer = Assert.Single(layers);
        Assert.Equal(("Plan", true), (layer.Name, layer.OnByDefault));
        Assert.Equal([layer.Index], pages[0].ByName["Plan"]);   // the page draws in it

        var hidden = PdfLayers.WithHidden(pdf, [layer.Index]);
        Assert.Equal((255, 255), (AlphaAt(pdf, 200, 200), AlphaAt(pdf, 450, 150)));
        Assert.Equal((0, 255), (AlphaAt(hidden, 200, 200), AlphaAt(hidden, 450, 150)));   // the layer goes; the rest stays
        Assert.False(PdfLayers.ReadMap(hidden).Entries.Single().OnByDefault);
    }

    /// <summary>The coverage PDFium paints at a point of page 1 (PDF points, from the bottom left).</summary>
    private static int AlphaAt(byte[] pdf, int x, int y)
    {
        lock (PdfiumNative.PdfiumLock)
        {
            Assert.True(PdfiumNative.TryOpenDocument(pdf, out var doc, out var pin));
            try
            {
                var pixels = PdfiumNative.RenderPage(doc, 0, 1, out int w, out int h, false)!;
                return pixels[((h - y) * w + x) * 4 + 3];
            }
            finally { PdfiumNative.CloseDocument(doc, pin); }
        }
    }
}
