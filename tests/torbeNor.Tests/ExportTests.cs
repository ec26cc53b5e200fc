/*
 * Builds a two-page PDF in memory and runs it through ExportService's Word, Excel and PowerPoint
 * exports, then reopens each result with the Open XML SDK. Each test checks that the validator
 * reports no errors and that the expected text, images, comments, links, sheets or slides are
 * present. Options records switch parts off, pick pages, or turn bookmarks into heading sizes. A
 * per-page dictionary carries comments and link targets into the Word export.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;

namespace TorbeNor.Tests;

/// <summary>The exports to Word, Excel and PowerPoint: valid packages that hold the pages' text, as the export's choices ask.</summary>
public sealed class ExportTests
{
    /// <summary>
    /// Page one holds two text lines and one image drawn with Do inside a q/Q pair scaled to 100 by
    /// 50. Page two holds a label and a separate text object at x 300 with a comma-grouped amount,
    /// which the Excel test expects in its own column.
    /// </summary>
    private static readonly byte[] TwoPages = Pdf(
        Line(700, "Quarterly report") + Line(680, "Sales rose in Q3.") + "q 100 0 0 50 72 500 cm /Im1 Do Q\n",
        Line(700, "Item") + "BT /F1 12 Tf 300 700 Td (1,250.50) Tj ET\n");

    /// <summary>
    /// Projects the validator's errors onto their descriptions, so a failing assertion prints the
    /// text of each error.
    /// </summary>
    private static void AssertValid(OpenXmlPackage package) =>
        Assert.Empty(new OpenXmlValidator().Validate(package).Select(e => e.Description));

    [Fact]
    public void WordExportHoldsTheTextPicturesAndComments()
    {
        using var output = new MemoryStream();
        // The dictionary is keyed by zero-based page index. Each entry pairs a list of string
        // pairs for comments with a list of link targets for that page.
        ExportService.ToWord(TwoPages, output, new WordExportOptions(),
            new Dictionary<int, (IReadOnlyList<(string, string)>, IReadOnlyList<string>)>
            { [0] = ([("Ann", "Check the figure")], ["https://example.com/q3"]) });

        // The output is copied into a new stream before opening, so reading starts at position
        // zero and does not depend on where the writer left its stream.
        using var word = WordprocessingDocument.Open(new MemoryStream(output.ToArray()), false);
        AssertValid(word);
        var text = word.MainDocumentPart!.Document!.Body!.InnerText;
        Assert.Contains("Quarterly report", text);
        Assert.Contains("Item", text);
        Assert.Single(word.MainDocumentPart.ImageParts);
        Assert.Contains("Check the figure", word.MainDocumentPart.WordprocessingCommentsPart!.Comments!.InnerText);
        Assert.Equal("https://example.com/q3", word.MainDocumentPart.HyperlinkRelationships.Single().Uri.ToString());
    }

    [Fact]
    public void WordExportLeavesOutWhatTheOptionsTurnOffAndMakesBookmarkedLinesHeadings()
    {
        // Writes a bookmark tree with one top-level entry and one child, both pointing at page 0.
        // HeadingRoles then turns the bookmarks read back from the PDF into the roles that give
        // those lines heading sizes.
        var pdf = PdfBookmarks.Write(TwoPages, [new("Quarterly report", 0, 0, [new("Sales rose in Q3.", 0, 20, [])])]);
        var options = new WordExportOptions(Images: false, Comments: false, Links: false, Pages: [0],
            Roles: ExportService.HeadingRoles(PdfBookmarks.Read(pdf)));
        using var output = new MemoryStream();
        ExportService.ToWord(pdf, output, options, new Dictionary<int, (IReadOnlyList<(string, string)>, IReadOnlyList<string>)>
            { [0] = ([("Ann", "Check the figure")], ["https://example.com/q3"]) });

        using var word = WordprocessingDocument.Open(new MemoryStream(output.ToArray()), false);
        AssertValid(word);
        var main = word.MainDocumentPart!;
        Assert.DoesNotContain("Item", main.Document!.Body!.InnerText);                 // page 2 not asked for
        Assert.Empty(main.ImageParts);
        Assert.Null(main.WordprocessingCommentsPart);
        Assert.Empty(main.HyperlinkRelationships);
        string? Size(string line) => main.Document.Body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
            .Single(p => p.InnerText.Trim() == line).Descendants<DocumentFormat.OpenXml.Wordprocessing.FontSize>().SingleOrDefault()?.Val?.Value;
        // Word stores font sizes in half-points, so 32 and 28 are 16 pt and 14 pt. The parent
        // bookmark's title is therefore set larger than its child's.
        Assert.Equal(["32", "28"], [Size("Quarterly report"), Size("Sales rose in Q3.")]);   // a bookmark's title and its child's
    }

    [Fact]
    public void ExcelExportPutsAPageOnASheetAndTableColumnsInCells()
    {
        using var output = new MemoryStream();
        ExportService.ToExcel(TwoPages, output);

        using var book = SpreadsheetDocument.Open(new MemoryStream(output.ToArray()), false);
        AssertValid(book);
        var sheets = book.WorkbookPart!.WorksheetParts.Select(s => s.Worksheet!).ToList();
        Assert.Equal(2, sheets.Count);
        // Page one's sheet is found by its text rather than by its position in WorksheetParts.
        Assert.Contains("Quarterly report", sheets.Select(s => s.InnerText).First(t => t.Contains("Sales")));
        // "Item" and the amount stand apart on their line: two cells, the amount a number.
        var cells = book.WorkbookPart.WorksheetParts.Single(s => s.Worksheet!.InnerText.Contains("Item"))
            .Worksheet!.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToList();
        Assert.Equal(["A1", "B1"], cells.Select(c => c.CellReference!.Value));
        // The amount is stored as a plain number, without its thousands separator or trailing
        // zero, so 1,250.50 becomes 1250.5.
        Assert.Equal("1250.5", cells[1].CellValue!.Text);
    }

    [Fact]
    public void PowerPointExportMakesASlideAPageWithTextOrThePagePicture()
    {
        using var output = new MemoryStream();
        ExportService.ToPowerPoint(TwoPages, output, new PowerPointExportOptions());
        using (var deck = PresentationDocument.Open(new MemoryStream(output.ToArray()), false))
        {
            AssertValid(deck);
            var slides = deck.PresentationPart!.SlideParts.Select(s => s.Slide!.InnerText).ToList();
            Assert.Equal(2, slides.Count);
            Assert.Contains(slides, s => s.Contains("Sales rose in Q3."));
        }

        using var pictures = new MemoryStream();
        // Pages [1] picks only the second page, so exactly one slide results. Dpi 50 keeps the
        // rendered page picture small.
        ExportService.ToPowerPoint(TwoPages, pictures, new PowerPointExportOptions(PageAsPicture: true, Dpi: 50, Pages: [1]));
        using var one = PresentationDocument.Open(new MemoryStream(pictures.ToArray()), false);
        AssertValid(one);
        var slide = Assert.Single(one.PresentationPart!.SlideParts);
        Assert.Single(slide.ImageParts);
        // A slide made from the page picture carries no text runs, so its InnerText is empty.
        Assert.Empty(slide.Slide!.InnerText);
    }
}
