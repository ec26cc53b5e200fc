using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using PdfSharp.Pdf.IO;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Annot = TorbeNor.Services.IncrementalAnnotService.Annot;
using Page = TorbeNor.Services.IncrementalAnnotService.Page;

namespace TorbeNor.Tests;

/// <summary>New documents, the recent files, and saving.</summary>
public sealed class OpenSaveTests
{
    [Fact]
    public void ANewDocumentHasTheChosenSizeAndNumberOfPages()
    {
        // A4 landscape, three pages, as the new-document dialog hands it on.
        var info = DocumentInfo.Read(BlankDocument.Create(210, 297, landscape: true, pages: 3))!;
        Assert.Equal(3, info.Pages);
        Assert.All(info.PageSizes, s => Assert.Equal((841.9, 595.3), (Math.Round(s.Width, 1), Math.Round(s.Height, 1))));
        // A size given the long side first is still turned as asked; a page is always made.
        var letter = DocumentInfo.Read(BlankDocument.Create(279.4, 215.9, landscape: false, pages: 0))!;
        Assert.Equal((612.0, 792.0), (Math.Round(letter.PageSizes.Single().Width, 1), Math.Round(letter.PageSizes.Single().Height, 1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => BlankDocument.Create(0, 297, false, 1));
    }

    [Fact]
    public void APageTurnedAQuarterShowsItsSizeAsTurned()
    {
        using var doc = PdfReader.Open(new MemoryStream(BlankDocument.Create(210, 297, false, 1)), PdfDocumentOpenMode.Modify);
        doc.Pages[0].Rotate = 90;
        using var ms = new MemoryStream();
        doc.Save(ms);
        var size = DocumentInfo.Read(ms.ToArray())!.PageSizes.Single();
        Assert.True(size.Width > size.Height);
    }

    [Fact]
    public void ADamagedLockedOrNonPdfFileGivesTheCodesErrorAndALockedOneOpensWithItsPassword()
    {
        var pdf = TestPdf.Pdf(null, [TestPdf.A4, TestPdf.A4]);
        var locked = PasswordProtection.Encrypt(pdf, "s3cret");
        // Opening (DocumentViewModel.Prepare) reads the comments: a file cut short is damaged (doc.notpdf), even
        // one PDFium still shows; the others have none, then loading the pages gives none for a file not a PDF
        // (doc.notpdf) and asks the password for a locked one.
        // So is one of 30 bytes or fewer; an empty one has no comments, and Docnet's refusal of it
        // (ArgumentNullException) gives no pages.
        var cut = pdf[..System.Text.Encoding.Latin1.GetString(pdf).LastIndexOf("startxref")];
        foreach (var damaged in new[] { cut, "%PDF-1.7\n%%EOF\n"u8.ToArray() })
            Assert.Equal(Loc.Instance["doc.notpdf"], Assert.Throws<InvalidDataException>(() => PdfAnnotationReader.Read(damaged)).Message);
        Assert.True(PdfiumNative.TryOpenDocument(cut, out var doc, out var pin));
        PdfiumNative.CloseDocument(doc, pin);
        Assert.Empty(PdfAnnotationReader.Read([]));
        Assert.Throws<ArgumentNullException>(() => DocLib.Instance.GetDocReader([], null, new PageDimensions(1)));
        foreach (var (file, needsPassword) in new[] { ("Not a PDF\n"u8.ToArray(), false), (locked, true) })
        {
            Assert.Empty(PdfAnnotationReader.Read(file));
            var error = Assert.Throws<DocnetLoadDocumentException>(() => DocLib.Instance.GetDocReader(file, null, new PageDimensions(1)));
            Assert.Equal(needsPassword, error.ErrorCode == PdfiumNative.PasswordNeeded);
        }
        Assert.True(PdfiumNative.TryOpenDocument(locked, out doc, out pin, "s3cret"));
        Assert.Equal(2, PdfiumNative.TryReadPagePointSizes(doc)?.Count);
        PdfiumNative.CloseDocument(doc, pin);
    }

    [Fact]
    public void TheRecentListCountsVisitsKeepsPinnedFilesAndIsSearched()
    {
        var folder = Directory.CreateTempSubdirectory("torbeNor-recent-").FullName;
        try
        {
            string file = Path.Combine(folder, "recent.json");
            var store = RecentFilesStore.Load(file);
            var now = new DateTime(2025, 3, 1, 9, 0, 0);
            string budget = "/work/Reports/Budget 2024.pdf", letter = "/home/ann/Letters/budget-old.pdf", notes = "/home/ann/notes.pdf";
            foreach (var path in new[] { budget, letter, notes, budget }) store.Visit(path, now = now.AddMinutes(1));
            Assert.Equal([budget, notes, letter], store.Entries.Select(e => e.Path));
            Assert.Equal(2, store.Entries[0].Visits);
            // A file in temporary storage (a mail's attachment) is not remembered.
            Assert.False(store.Visit(Path.Combine(Path.GetTempPath(), "attachment.pdf"), now));

            // Pinned, the oldest file stays when the list runs over; the oldest unpinned go.
            store.SetPinned(letter, true);
            for (int i = 0; i < RecentFilesStore.Limit; i++) store.Visit($"/data/scan-{i}.pdf", now = now.AddMinutes(1));
            Assert.Equal(RecentFilesStore.Limit + 1, store.Entries.Count);
            Assert.Contains(store.Entries, e => e.Path == letter && e.Pinned);
            Assert.DoesNotContain(store.Entries, e => e.Path == budget || e.Path == notes);

            // Every word is looked for in the name or the folder, in any case; pinned files come first.
            store.Visit(budget, now.AddMinutes(1));
            Assert.Equal([letter, budget], store.Search("BUDGET").Select(e => e.Path));
            Assert.Equal([letter], store.Search("ann budget").Select(e => e.Path));
            Assert.Empty(store.Search("budget notes"));
            Assert.Equal(store.Entries.Count, store.Search(" ").Count());

            // What is removed and pinned is kept on disk.
            store.Remove(budget);
            var again = RecentFilesStore.Load(file);
            Assert.Equal(store.Entries, again.Entries);
            Assert.DoesNotContain(again.Entries, e => e.Path == budget);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void SavingKeepsTheCommentsAndTheDocumentInformation()
    {
        var made = TestPdf.Pdf(doc =>
        {
            (doc.Info.Title, doc.Info.Author, doc.Info.Keywords) = ("ใบเสนอราคา", "Somchai", "quote; 2024");
            doc.Info.CreationDate = new DateTime(2024, 5, 11, 10, 0, 0);
        }, [TestPdf.A4]);
        var first = Note("Please check the total");
        var file = IncrementalAnnotService.Save(made, [new Page(0, [new Annot(first, first)])]);

        // Saved with one more comment, appended to the file.
        var second = Note("Checked");
        var saved = IncrementalAnnotService.Save(file, [new Page(0, [new Annot(first, first), new Annot(second, second)])]);
        Assert.Equal([first.Id, second.Id], PdfAnnotationReader.Read(saved)[0].Select(f => f.Data.Id));
        var info = DocumentInfo.Read(saved)!;
        Assert.Equal(("ใบเสนอราคา", "Somchai", "quote; 2024"), (info.Title, info.Author, info.Keywords));
        Assert.Equal(new DateTime(2024, 5, 11), info.Created?.Date);
    }

    [Fact]
    public void AFileWrittenHasItsMetadataMended()
    {
        var pdf = TestPdf.Pdf(doc => doc.Info.Title = "Q&A <draft>", TestPdf.Line(700, "Hello"));
        string path = Path.Combine(Path.GetTempPath(), $"torbeNor-{Guid.NewGuid():N}.pdf");
        try
        {
            DocumentFile.Write(path, pdf);
            using var written = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            Assert.Equal("Q&A <draft>", ProtectTests.Xmp(written).Descendants().First(e => e.Name.LocalName == "li").Value);
        }
        finally { File.Delete(path); }
    }

    static AnnotationData Note(string text) => new()
    {
        Id = Guid.NewGuid(), Kind = AnnotationKind.Note, X = 100, Y = 120, Width = 22, Height = 22,
        Color = "#FFFFD700", Text = text, Created = new DateTime(2024, 5, 12, 9, 0, 0),
    };
}
