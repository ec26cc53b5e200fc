using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;

namespace TorbeNor.Tests;

/// <summary>The Protect tab's jobs and PDF/A, on PDFs made here with a standard font.</summary>
public sealed class ProtectTests
{
    /// <summary>The document's XMP metadata, read as XML (which throws where it is not well-formed).</summary>
    internal static System.Xml.Linq.XDocument Xmp(PdfDocument doc) => System.Xml.Linq.XDocument.Parse(
        System.Text.Encoding.UTF8.GetString(doc.Internals.Catalog.Elements.GetDictionary("/Metadata")!.Stream.UnfilteredValue));

    [Fact]
    public void EncryptedFileOpensOnlyWithItsPasswordAndDecryptsBack()
    {
        var pdf = Pdf(doc => doc.Info.Title = "Q&A <draft>", Line(700, "Salary list"));
        var locked = PasswordProtection.Encrypt(pdf, "s3cret");

        Assert.ThrowsAny<PdfReaderException>(() => PdfReader.Open(new MemoryStream(locked), PdfDocumentOpenMode.Import));
        using (var opened = PdfReader.Open(new MemoryStream(locked), "s3cret", PdfDocumentOpenMode.Import))
        {
            Assert.Equal(1, opened.PageCount);
            // The metadata PDFsharp writes the title into unescaped is mended under the encryption.
            Assert.Equal("Q&A <draft>", Xmp(opened).Descendants().First(e => e.Name.LocalName == "li").Value);
        }
        Assert.True(PasswordProtection.IsEncrypted(locked));
        Assert.False(PasswordProtection.IsEncrypted(pdf));
        // A protected file is not protected twice, and a wrong password takes nothing off.
        Assert.Throws<InvalidOperationException>(() => PasswordProtection.Encrypt(locked, "other"));
        Assert.Throws<InvalidOperationException>(() => PasswordProtection.Decrypt(locked, "wrong"));

        var open = PasswordProtection.Decrypt(locked, "s3cret");
        Assert.False(PasswordProtection.IsEncrypted(open));
        Assert.Contains("Salary list", ExportService.ToText(open));
    }

    [Fact]
    public void SanitizeRemovesOnlyTheKindsChosen()
    {
        var pdf = Pdf(doc =>
        {
            doc.Info.Author = "Ann Secret";
            var script = new PdfDictionary(doc);
            script.Elements["/S"] = new PdfName("/JavaScript");
            script.Elements["/JS"] = new PdfString("app.alert('hi')");
            var file = new PdfDictionary(doc);
            file.Elements["/Type"] = new PdfName("/Filespec");
            file.Elements["/F"] = new PdfString("budget.xlsx");
            file.Elements["/UF"] = new PdfString("budget.xlsx");
            var names = new PdfDictionary(doc);
            names.Elements["/JavaScript"] = new PdfDictionary(doc) { Elements = { ["/Names"] = new PdfArray(doc, new PdfString("hello"), script) } };
            names.Elements["/EmbeddedFiles"] = new PdfDictionary(doc) { Elements = { ["/Names"] = new PdfArray(doc, new PdfString("budget"), file) } };
            doc.Internals.Catalog.Elements["/Names"] = names;
        }, Line(700, "Hello"));

        var found = HiddenInfo.Find(pdf);
        Assert.Contains(found, i => i.What == HiddenInfo.Kind.Metadata && i.Value.Contains("Ann Secret"));
        Assert.Contains(found, i => i.What == HiddenInfo.Kind.JavaScript && i.Value.Contains("app.alert"));
        Assert.Contains(found, i => i.What == HiddenInfo.Kind.Attachments && i.Value == "budget.xlsx");

        var cleaned = HiddenInfo.Find(HiddenInfo.Remove(pdf, [HiddenInfo.Kind.Metadata, HiddenInfo.Kind.JavaScript]));
        // Nothing of the document details is left, not even what PDFsharp writes on saving.
        Assert.DoesNotContain(cleaned, i => i.What is HiddenInfo.Kind.Metadata or HiddenInfo.Kind.JavaScript);
        Assert.Contains(cleaned, i => i.What == HiddenInfo.Kind.Attachments);
        Assert.DoesNotContain(HiddenInfo.Find(HiddenInfo.Remove(pdf, [HiddenInfo.Kind.Attachments])), i => i.What == HiddenInfo.Kind.Attachments);
    }

    [Fact]
    public void APhoneNumberIsFoundAndWhatABoxCoversIsTakenOutOfThePage()
    {
        // Find and redact reads each page's text through PatternSearch.Scan (DocumentViewModel.MarkPatterns).
        const string text = "Call 081 234 5678 today, mail ann@example.com";
        var hit = Assert.Single(PatternSearch.Scan(text, [PatternSearch.Kind.Phone]));
        Assert.Equal("081 234 5678", text.Substring(hit.Start, hit.Length));
        // A row number one space before it is no part of it.
        Assert.Equal("081 234 5678", Assert.Single(PatternSearch.Scan("7 081 234 5678", [PatternSearch.Kind.Phone])).Text);

        // Saving burns the boxes in: RedactionService first removes what they cover (DIP, from the top left).
        var pdf = Pdf("0.9 g 0 0 612 792 re f 0 g\n" + Line(700, "Call 081 234 5678 today") + Line(650, "Keep this line"), Line(700, "Mail ann@example.com"));
        var boxes = new Dictionary<int, List<PdfiumNative.RectDip>> { [0] = [new(150, 110, 80, 16)] };
        lock (PdfiumNative.PdfiumLock)
        {
            var redacted = PdfiumNative.RemoveObjectsInBoxes(pdf, boxes, out _);
            var left = ExportService.ToText(redacted);
            Assert.DoesNotContain("5678", left);
            Assert.Contains("Keep this line", left);
            Assert.Contains("ann@example.com", left);   // page 2 had no box

            // The page's background fill meets the box too: it goes with the rest, unless the page's
            // paths were cut around the boxes already (RedactionService.CutPaths finds them here, by
            // their place among the page's paths), when the paths stay for what is left of them.
            Assert.Equal(0, PdfiumNative.PathsInBoxes(redacted, 0, boxes[0])!.Value.Count);
            var found = PdfiumNative.PathsInBoxes(pdf, 0, boxes[0])!.Value;
            Assert.Equal((0, 1, 2), (Assert.Single(found.Paths).Order, found.Count, found.Paths[0].FillMode));
            var kept = PdfiumNative.RemoveObjectsInBoxes(pdf, boxes, out _, new HashSet<int> { 0 });
            Assert.Equal(1, PdfiumNative.PathsInBoxes(kept, 0, boxes[0])!.Value.Count);
            Assert.DoesNotContain("5678", ExportService.ToText(kept));
        }
    }

    [Fact]
    public void PdfACheckFailsThenPassesAfterConvert()
    {
        // A page of a square and a picture: no font that would have to be embedded.
        var pdf = Pdf(doc => doc.Pages[0].Elements.GetDictionary("/Resources")!.Elements.Remove("/Font"),
            "0 0 1 rg 72 600 200 100 re f q 100 0 0 50 72 500 cm /Im1 Do Q\n");
        var before = PdfAService.Check(pdf, PdfAService.Level.A2b);
        Assert.False(before.Passes);
        Assert.Contains(before.Problems, p => p.Code == "outputintent");

        var converted = PdfAService.Convert(pdf, out var report, PdfAService.Level.A2b, "Archive");
        Assert.True(report.Passes, string.Join("; ", report.Problems.Select(p => p.Code + " " + p.Detail)));
        Assert.True(PdfAService.Check(converted, PdfAService.Level.A2b).Passes);
        // The output intent carries the sRGB profile: an ICC display profile of RGB colour.
        using var doc = PdfReader.Open(new MemoryStream(converted), PdfDocumentOpenMode.Import);
        var intent = doc.Internals.Catalog.Elements.GetArray("/OutputIntents")!.Elements.GetDictionary(0)!;
        var profile = intent.Elements.GetDictionary("/DestOutputProfile")!.Stream.UnfilteredValue;
        Assert.Equal(profile.Length, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(profile));
        Assert.Equal("acspmntrRGB ", System.Text.Encoding.ASCII.GetString(profile, 36, 4) + System.Text.Encoding.ASCII.GetString(profile, 12, 8));

        // Text in a font the file does not carry cannot be made PDF/A: the report says why (the batch's reason for failing it).
        PdfAService.Convert(Pdf(Line(700, "Hello")), out var failed, PdfAService.Level.A2b);
        Assert.False(failed.Passes);
        Assert.Contains(failed.Problems, p => !p.Fixable && p.Say().Contains("Helvetica"));
    }
}
