using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;

namespace TorbeNor.Tests;

/// <summary>The page commands on a PDF's bytes, as the thumbnails' menu, split, extract and resize run them.</summary>
public sealed class PageTests
{
    static PdfDocument Open(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);

    static PdfDictionary Annot(PdfPage page, int i = 0) => (PdfDictionary)((PdfReference)page.Annotations.Elements[i]).Value;

    static List<double> RectOf(PdfPage page)
    {
        var rect = Annot(page).Elements.GetArray("/Rect")!;
        return Enumerable.Range(0, 4).Select(i => Math.Round(rect.Elements.GetReal(i))).ToList();
    }

    static (double W, double H, int Rotate, string Names) Describe(PdfPage p) =>
        (Math.Round(p.MediaBox.Width), Math.Round(p.MediaBox.Height), p.Rotate,
         string.Join(",", Enumerable.Range(0, p.Annotations.Count).Select(i => Annot(p, i).Elements.GetString("/NM"))));

    [Fact]
    public void TurnedMirroredCopiedLeftOutAndLetInPagesKeepTheirSizesAndAnnotations()
    {
        var pdf = Pdf(Squares, [A4, (400, 300), (300, 500)]);

        using (var turned = Open(PageEdits.Rotate(pdf, [1], -1)))
            Assert.Equal([0, 270, 0], turned.Pages.Cast<PdfPage>().Select(p => p.Rotate));

        // Mirrored left to right: the square's rectangle is mirrored across the page too.
        using (var mirrored = Open(PageEdits.Flip(pdf, [0], horizontal: true)))
            Assert.Equal([535, 20, 585, 50], RectOf(mirrored.Pages[0]));
        // On a page shown turned a quarter, left to right as shown is up and down in the page's own space.
        using (var turnedMirrored = Open(PageEdits.Flip(PageEdits.Rotate(pdf, [1], 1), [1], horizontal: true)))
            Assert.Equal([10, 250, 60, 280], RectOf(turnedMirrored.Pages[1]));

        // Reordered, the first page copied and the second left out: each page brings its own annotation.
        using (var arranged = Open(PageEdits.Arrange(pdf, [2, 0, 0])))
            Assert.Equal([(300, 500, 0, "p3"), (595, 842, 0, "p1"), (595, 842, 0, "p1")], arranged.Pages.Cast<PdfPage>().Select(Describe));

        using (var inserted = Open(PageEdits.Insert(pdf, 1, Pdf(Squares, [(200, 200)]))))
            Assert.Equal([(595, 842, 0, "p1"), (200, 200, 0, "p1"), (400, 300, 0, "p2"), (300, 500, 0, "p3")], inserted.Pages.Cast<PdfPage>().Select(Describe));

        Assert.Throws<ArgumentException>(() => PageEdits.Arrange(pdf, []));
    }

    [Fact]
    public void CropTakesTheMarginsAsThePageShowsThem()
    {
        var pdf = PageEdits.Rotate(Pdf(Squares, [(600, 800)]), [0], 1);
        using var cropped = Open(PageEdits.Crop(pdf, [0], left: 10, top: 20, right: 30, bottom: 40));
        var box = cropped.Pages[0].CropBox;
        // Turned clockwise, the page's own left edge shows at the top, its bottom at the left.
        Assert.Equal((20, 10, 560, 770), (Math.Round(box.X1), Math.Round(box.Y1), Math.Round(box.X2), Math.Round(box.Y2)));
    }

    [Fact]
    public void ResizedToA4TheContentAndAnnotationsScaleIntoThePage()
    {
        // The second page is A4 as it shows: landscape paper turned a quarter, so it stays as it is.
        var pdf = PageEdits.Resize(PageEdits.Rotate(Pdf(Squares, [(400, 300), (842, 595)]), [1], 1), [0, 1], 595.28, 841.89);
        using var resized = Open(pdf);
        Assert.Equal([(595, 842), (842, 595)], resized.Pages.Cast<PdfPage>().Select(p => (Math.Round(p.MediaBox.Width), Math.Round(p.MediaBox.Height))));
        // 400 wide onto 595: scale 1.4882, centred from the foot by (841.89 - 300 * 1.4882) / 2.
        Assert.Equal([15, 227, 89, 272], RectOf(resized.Pages[0]));
        Assert.Equal([10, 20, 60, 50], RectOf(resized.Pages[1]));

        // A cropped page is fitted by its media box as well: the comments, as shown from the crop
        // box's corner, move with the content under them (the square's top left shows at 5, 692).
        var cropped = PageEdits.Crop(Pdf(Squares, [A4]), [0], left: 5, top: 100, right: 50, bottom: 10);
        var fit = PageEdits.ResizeFits(cropped, [0], 612, 792)[0];
        using var letter = Open(PageEdits.Resize(cropped, [0], 612, 792));
        var square = RectOf(letter.Pages[0]);
        Assert.Equal([square[0], 792 - square[3]], [Math.Round(5 * fit.Scale + fit.OffsetX * 0.75), Math.Round(692 * fit.Scale + fit.OffsetY * 0.75)]);
    }

    /// <summary>Four pages, bookmarks "A" (page 1) over "A.1" (page 2) and "B" (page 3) over "B.1" (page 4), a form field on pages 2 and 4.</summary>
    static byte[] Booklet() => Pdf(doc =>
    {
        Squares(doc);
        var a = doc.Outlines.Add("A", doc.Pages[0]);
        a.Outlines.Add("A.1", doc.Pages[1]);
        doc.Outlines.Add("B", doc.Pages[2]).Outlines.Add("B.1", doc.Pages[3]);
        var fields = new PdfArray(doc);
        foreach (int i in new[] { 1, 3 })
        {
            var look = new PdfDictionary(doc);
            look.Elements["/Subtype"] = new PdfName("/Form");
            look.Elements["/BBox"] = Numbers(doc, 0, 0, 100, 20);
            look.CreateStream("0 0 1 rg 0 0 100 20 re f"u8.ToArray());
            doc.Internals.AddObject(look);
            var widget = new PdfDictionary(doc);
            widget.Elements["/Subtype"] = new PdfName("/Widget");
            widget.Elements["/FT"] = new PdfName("/Tx");
            widget.Elements["/T"] = new PdfString("field" + i);
            widget.Elements["/Rect"] = Numbers(doc, 100, 100, 200, 120);
            widget.Elements["/AP"] = new PdfDictionary(doc) { Elements = { ["/N"] = look.Reference! } };
            doc.Internals.AddObject(widget);
            doc.Pages[i].Annotations.Elements.Add(widget.Reference!);
            fields.Elements.Add(widget.Reference!);
        }
        doc.Internals.Catalog.Elements["/AcroForm"] = new PdfDictionary(doc) { Elements = { ["/Fields"] = fields } };
    }, [(500, 500), (510, 510), (520, 520), (530, 530)]);

    static string Outline(byte[] pdf) => string.Join(" ", PdfBookmarks.Read(pdf).Select(Text));
    static string Text(PdfBookmarks.Bookmark b) => $"{b.Title}@{b.PageIndex}" + (b.Children.Count > 0 ? "[" + string.Join(" ", b.Children.Select(Text)) + "]" : "");

    static int FieldCount(byte[] pdf)
    {
        using var doc = Open(pdf);
        return (doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields")?.Elements.Count ?? 0)
               + 100 * doc.Pages.Cast<PdfPage>().Sum(p => Enumerable.Range(0, p.Annotations.Count).Count(i => Annot(p, i).Elements.GetName("/Subtype") == "/Widget"));
    }

    [Fact]
    public void ExtractedPagesKeepTheBookmarksAndFieldsTheOptionsAskFor()
    {
        var pdf = Booklet();
        var extracted = PageEdits.Extract(pdf, [3, 1], ExtractOptions.Default);
        Assert.Equal([530, 510], DocumentFile.PageCount(extracted) == 2 ? Sizes(extracted) : []);
        // All: the headings stay above the bookmarks that reach the pages, going where their first child goes.
        Assert.Equal("A@1[A.1@1] B@0[B.1@0]", Outline(extracted));
        // Fields painted in: no widget and no form left.
        Assert.Equal(0, FieldCount(extracted));

        var kept = PageEdits.Extract(pdf, [1, 2], ExtractOptions.KeepAll with { Bookmarks = ExtractScope.Related });
        Assert.Equal("A.1@0 B@1", Outline(kept));
        // Only the field with a widget on the pages kept stays in the form.
        Assert.Equal(101, FieldCount(kept));
        Assert.Equal(0, FieldCount(PageEdits.Extract(pdf, [1], ExtractOptions.KeepAll with { Fields = ExtractCopy.None })));

        // Leaving pages out of the document itself keeps its bookmarks where they can go.
        Assert.Equal("A@0[A.1@0] B@1", Outline(PageEdits.Arrange(pdf, [1, 2])));
    }

    static List<double> Sizes(byte[] pdf)
    {
        using var doc = Open(pdf);
        return doc.Pages.Cast<PdfPage>().Select(p => Math.Round(p.MediaBox.Width)).ToList();
    }

    [Fact]
    public void SplitByGroupsAndMergedBackTheDocumentIsWholeAgain()
    {
        var pdf = Booklet();
        List<List<int>> groups = [[0, 1], [2], [3]];
        var parts = groups.Select(g => PageEdits.Extract(pdf, g, ExtractOptions.KeepAll)).ToList();
        Assert.Equal([2, 1, 1], parts.Select(DocumentFile.PageCount));
        Assert.Equal("A@0[A.1@1]", Outline(parts[0]));
        Assert.Equal(Sizes(pdf), Sizes(DocumentFile.Merge(parts)));
    }

    [Fact]
    public void AnAttachedFileIsCarriedInTheDocument()
    {
        var pdf = FileAttachments.Add(Pdf(Squares, [(300, 300)]), "notes.txt", "hello"u8.ToArray());
        Assert.Contains(HiddenInfo.Find(pdf), i => i.What == HiddenInfo.Kind.Attachments && i.Value.Contains("notes.txt"));
    }
}
