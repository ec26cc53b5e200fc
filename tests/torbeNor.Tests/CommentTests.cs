/*
 * Exercises comment exchange and drag rules without any window. Comments saved with
 * IncrementalAnnotService are exported to XFDF and imported into a fresh PDF with the same page
 * layout. The imported comments are then compared with what PdfAnnotationReader reads from the
 * saved file, both with and without the editor's own data entry. Other tests check that a comment
 * arrives on its named layer and that CommentSummary groups and sorts comments with or without
 * replies. They also check that PageContentWriter draws a shape into the page rather than adding
 * an annotation, and that DragRules snaps line ends, corners, moves and connection points.
 */
using System.Text.RegularExpressions;
using PdfSharp.Pdf.IO;
using TorbeNor.Models;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;
using Annot = TorbeNor.Services.IncrementalAnnotService.Annot;
using Page = TorbeNor.Services.IncrementalAnnotService.Page;

namespace TorbeNor.Tests;

/// <summary>The comments as files and reports (XFDF, the summary), shapes added to the page content, and what a held key does to a drag.</summary>
[Collection("Environment")]
public sealed class CommentTests
{
    /// <summary>
    /// Every call gets a new Guid, so no two marks share an Id; the fixed date and author make the
    /// JSON comparisons below repeatable.
    /// </summary>
    static AnnotationData A(AnnotationKind kind, double x, double y, double w, double h, string colour, string text = "") =>
        new() { Id = Guid.NewGuid(), Kind = kind, X = x, Y = y, Width = w, Height = h, Color = colour, Text = text, StrokeThickness = 2,
                Created = new DateTime(2024, 5, 11, 10, 32, 1), Author = "Ann" };

    [Fact]
    public void XfdfExportedThenImportedGivesTheSameComments()
    {
        // Created with zero size, then given its two ends, so the line is placed by X2 and Y2 and
        // not by its box.
        var line = A(AnnotationKind.Line, 0, 0, 0, 0, "#FF0000FF");
        (line.X, line.Y, line.X2, line.Y2, line.EndCap) = (100, 500, 300, 560, LineCapKind.Arrow);
        var ink = A(AnnotationKind.Ink, 400, 100, 80, 40, "#FF008000");
        ink.Ink = [0, 0, 40, 40, 80, 10];
        var note = A(AnnotationKind.Note, 500, 300, 22, 22, "#FFFFD700", "ราคารวม 1,250 บาท\nplease check");
        note.Replies.Add(new CommentReply("r1", "Somchai", "ถูกต้องแล้ว", new DateTime(2024, 5, 12, 9, 0, 0)));
        note.States.Add(new ReviewState("s1", "Somchai", "Accepted", new DateTime(2024, 5, 12, 9, 1, 0)));
        var marks = new List<AnnotationData> { A(AnnotationKind.Highlight, 72, 120, 300, 16, "#FFFFFF00", "the scope"), line, ink, note,
            A(AnnotationKind.Rectangle, 40, 700, 200, 100, "#FFCC0000") };
        // The second page is turned a quarter, and the rectangle is saved there as well, so the
        // round trip is also checked on rotated coordinates.
        var saved = IncrementalAnnotService.Save(Pdf(d => d.Pages[1].Rotate = 90, [A4, A4]), [new Page(0, marks.Select(d => new Annot(d, d)).ToList()),
            new Page(1, [new Annot(marks[4], marks[4])])]);

        var xfdf = XfdfService.Export(saved, "plan.pdf");
        // The target is built exactly like the source, because the imported placement depends on
        // each page's size and rotation.
        var back = PdfAnnotationReader.Read(XfdfService.Import(Pdf(d => d.Pages[1].Rotate = 90, [A4, A4]), xfdf));
        var was = PdfAnnotationReader.Read(saved);
        // Compared as JSON, so every saved field must come back, including the thread that follows
        // the note.
        foreach (var page in new[] { 0, 1 })
            Assert.Equal(was[page].Select(f => f.Data.ToJson()), back[page].Select(f => f.Data.ToJson()));
        var thread = back[0].Single(f => f.Data.Kind == AnnotationKind.Note).Data;
        Assert.Equal(("ถูกต้องแล้ว", "Accepted"), (thread.Replies.Single().Text, thread.States.Single().State));

        // Read from the standard entries alone, as another program would: the same as the PDF's own.
        var plain = PdfAnnotationReader.Read(XfdfService.Import(Pdf(d => d.Pages[1].Rotate = 90, [A4, A4]), Regex.Replace(xfdf, "<data xmlns=\"urn:torbenor:annotation\">.*?</data>", "", RegexOptions.Singleline)));
        // Both names are thirteen characters long, so the swap hides the editor's data entry
        // without shifting any byte offset the cross-reference table points to.
        var other = PdfAnnotationReader.Read(System.Text.Encoding.Latin1.GetBytes(System.Text.Encoding.Latin1.GetString(saved).Replace("/SoldadexData", "/SoldadexNone")));
        for (int i = 0; i < marks.Count; i++)
        {
            // Pairs are taken by index, which relies on both reads keeping the order in which the
            // marks were saved.
            var (a, b) = (other[0][i].Data, plain[0][i].Data);
            Assert.Equal((a.Kind, a.Color, a.Text, a.Author), (b.Kind, b.Color, b.Text, b.Author));
            foreach (var (p, q) in new[] { (a.X, b.X), (a.Y, b.Y), (a.Width, b.Width), (a.Height, b.Height), (a.X2, b.X2), (a.Y2, b.Y2) })
                Assert.Equal(p, q, 0.01);
        }
        Assert.Equal("Somchai", plain[0].Single(f => f.Data.Kind == AnnotationKind.Note).Data.Replies.Single().Author);
        // Text that is not XML fails with XmlException instead of leaving the PDF as it was.
        Assert.Throws<System.Xml.XmlException>(() => XfdfService.Import(Pdf(null, [A4, A4]), "not xml"));
    }

    [Fact]
    public void AnXfdfCommentOnALayerComesInOnThatLayer()
    {
        // A Thai layer name checks that the name survives XFDF text, not just ASCII.
        var box = A(AnnotationKind.Rectangle, 40, 700, 200, 100, "#FFCC0000");
        box.Layer = "ตรวจแบบ";
        var saved = IncrementalAnnotService.Save(Pdf(null, [A4, A4]), [new Page(0, [new Annot(box, box)])]);
        var xfdf = XfdfService.Export(saved, "plan.pdf");
        var found = PdfAnnotationReader.Read(XfdfService.Import(Pdf(null, [A4, A4]), xfdf))[0].Single();
        // On the layer in the editor and, as a layer of the file, in other programs.
        Assert.Equal(("ตรวจแบบ", "ตรวจแบบ"), (found.Data.Layer, CommentLayers.NameOf(found.Dict)));
        // Into a file that has the layer already: that one, not a second of the name.
        using var doc = PdfReader.Open(new MemoryStream(XfdfService.Import(saved, xfdf)), PdfDocumentOpenMode.Import);
        // The file already holds the layer from the first save, so the import must reuse it:
        // exactly one optional content group.
        Assert.Single(doc.Internals.Catalog.Elements.GetDictionary("/OCProperties")!.Elements.GetArray("/OCGs")!.Elements);
    }

    [Fact]
    public void TheSummaryListsTheCommentsInTheChosenOrderWithTheirReplies()
    {
        // Page indexes are zero-based and out of order, and the dates are shuffled, so both the
        // date sort and the page sort have work to do.
        var comments = new List<SummaryComment>
        {
            new(1, "Note", "Somchai", new DateTime(2024, 5, 12, 9, 0, 0), "#FFD700", "Second by date", []),
            new(0, "Highlight", "Ann", new DateTime(2024, 5, 13, 9, 0, 0), "#FFFF00", "Third by date",
                [new SummaryReply("Bob", "Agreed", new DateTime(2024, 5, 14, 8, 0, 0))]),
            new(2, "Rectangle", "Ann", new DateTime(2024, 5, 11, 9, 0, 0), "#CC0000", "First by date", []),
        };
        var byAuthor = new SummaryOptions(SummaryLayout.CommentsOnly, SummaryGroup.Author, CommentOrder.Sort.Date, Replies: true);
        // Extracted page text breaks lines at arbitrary points, so all whitespace is collapsed to
        // single spaces before matching.
        var text = Regex.Replace(ThaiPdfTextTests.PageText(CommentSummary.ToPdf(comments, byAuthor, "plan.pdf", null, [])), @"\s+", " ");
        // Within Ann's group the May 11 comment comes before the May 13 one, and that comment's
        // reply follows it before Somchai's group starts.
        Assert.Matches("plan.pdf Ann .*First by date .*Third by date .*Agreed .*Somchai .*Second by date", text);

        // Headings count pages from 1, so the comments on page indexes 0, 1 and 2 fall under pages
        // 1 to 3.
        var byPage = byAuthor with { Group = SummaryGroup.Page, Sort = CommentOrder.Sort.Page, Replies = false };
        Assert.Equal(["Comments on page 1", "Comments on page 2", "Comments on page 3"],
            CommentSummary.Lines(comments, byPage).Where(l => l.Level == 0).Select(l => l.Text));
        Assert.DoesNotContain(CommentSummary.Lines(comments, byPage), l => l.Text.Contains("Agreed"));
    }

    [Fact]
    public void AnAddedShapeIsPageContentNotAComment()
    {
        // The numbers are corners in Base units, 0.75 pt each: x 96 and 192 become 72 and 144 pt,
        // and y 96 and 144 become 72 and 108 pt down, that is 770 and 734 pt up on the 842 pt
        // page.
        var pdf = PageContentWriter.AddShape(Pdf(null, [A4, A4]), 0, ContentShapeKind.Rectangle, 96, 96, 192, 144, (255, 0, 0), null, 2);

        Assert.Empty(PdfAnnotationReader.Read(pdf)[0]);
        using (var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
            Assert.Null(doc.Pages[0].Elements["/Annots"]);
        // Every PDFium call is made under the shared lock, and the page is closed before its
        // document.
        lock (PdfiumNative.PdfiumLock)
        {
            Assert.True(PdfiumNative.TryOpenDocument(pdf, out var doc, out var pin));
            nint page = PdfiumNative.LoadPage(doc, 0);
            try
            {
                // 1 inch in, 72 pt wide and 36 high, from the top of the 842 pt page, with the 2 pt pen around it.
                var (l, b, r, t) = Assert.Single(PdfiumNative.BoxesWhere(page, _ => true));
                Assert.Equal((70, 732, 146, 772), ((int)Math.Round(l), (int)Math.Round(b), (int)Math.Round(r), (int)Math.Round(t)));
            }
            finally
            {
                PdfiumNative.ClosePage(page);
                PdfiumNative.CloseDocument(doc, pin);
            }
        }
    }

    [Fact]
    public void ShiftTakesALineEndTo45DegreeSteps()
    {
        static (double, double) End(double x, double y)
        {
            // Each end is projected onto the nearest 45-degree ray from (100, 100): for (118, 122)
            // the diagonal gets (18 + 22) / 2 = 20, giving (120, 120), and for (76, 122) the ray
            // up-left gets (24 + 22) / 2 = 23, giving (77, 123).
            var (ex, ey) = DragRules.Degrees45(100, 100, x, y);
            return (Math.Round(ex, 6), Math.Round(ey, 6));
        }
        Assert.Equal((140, 100), End(140, 104));
        Assert.Equal((120, 120), End(118, 122));
        Assert.Equal((100, 60), End(98, 60));
        Assert.Equal((77, 123), End(76, 122));
    }

    [Fact]
    public void ACornerDragKeepsTheProportionsAndAShiftedMoveOneAxis()
    {
        // A 60 x 20 shape dragged from its top-left corner to (90, 10): it grows to 90 x 30.
        Assert.Equal((90, 30), DragRules.Proportional(0, 0, 90, 10, 60, 20));
        // A square drawn up and to the left takes the longer side both ways.
        Assert.Equal((-40, -40), DragRules.Proportional(0, 0, -5, -40, 1, 1));
        // The axis with the larger movement is kept and the other is zeroed: |-7| beats |3|.
        Assert.Equal((0, -7), DragRules.OneAxis(3, -7));
    }

    [Fact]
    public void AConnectionPointGoesOntoTheShapesOutline()
    {
        // In the unit square, (0.3, 0.1) lies nearest the top edge, and (1.4, 0.6) is pulled back
        // to x = 1.
        Assert.Equal((0.3, 0.0), DragRules.OnEdge(0.3, 0.1, false));
        Assert.Equal((1.0, 0.6), DragRules.OnEdge(1.4, 0.6, false));
        // On an ellipse the point goes along its direction from the centre (0.5, 0.5) to radius
        // 0.5: 0.5 + 0.5 x cos 45 degrees is about 0.8536.
        var (u, v) = DragRules.OnEdge(0.9, 0.9, true);
        Assert.Equal((0.8536, 0.8536), (Math.Round(u, 4), Math.Round(v, 4)));
    }
}
