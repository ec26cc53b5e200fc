using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>
/// The stamp library and the stamps in it. Drawing a stamp (StampService, PdfStamps.Bake,
/// PdfStampWriter) is WPF-bound, so these run the Core layer under it: the library's folders and
/// files, its collections' stamps by id (PdfStampFile), the dynamic templates, and the PDF writing a
/// fill is baked with.
/// </summary>
[Collection("Environment")]
public sealed class StampLibraryTests
{
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact]
    public void TextAndDynamicStampsComeBackFromTheLibrary()
    {
        using var home = new TempHome();
        const string group = "งานสารบรรณ";
        // A text stamp's picture goes where StampService.CreateTextStamp keeps it; the same label twice keeps both.
        foreach (var _ in new[] { 1, 2 })
            File.WriteAllBytes(StampLibrary.FreeName(StampLibrary.Folder(group), "อนุมัติ", ".png"), Png);
        var saved = DynamicStamp.Save(new DynamicStamp.Template("รับเรื่อง", "รับ {date.be} โดย {ask:ผู้รับ}", "Tahoma", 20, "#1A3E8B", Group: group));
        DynamicStamp.Save(saved with { ColorHex = "#C62828" });   // edited: written over its own file

        var files = StampLibrary.Files(group);
        Assert.Equal(["รับเรื่อง", "อนุมัติ", "อนุมัติ (2)"], files.Select(f => f.Name).Order(StringComparer.Ordinal));
        var dynamic = Assert.Single(files, f => f.Kind == StampFileKind.Dynamic).Dynamic!;
        Assert.Equal(("#C62828", saved.FilePath, group), (dynamic.ColorHex, dynamic.FilePath, dynamic.Group));
        Assert.Equal("รับ 13 ธันวาคม 2569 โดย สมชาย",
            StampTokens.Fill(dynamic.Pattern, new DateTime(2026, 12, 13), label => label == "ผู้รับ" ? "สมชาย" : null));
        Assert.Equal([group], StampLibrary.Groups());
    }

    [Fact]
    public void AStampDesignedIsListedInItsGroupsCollection()
    {
        using var home = new TempHome();
        // The designer saves into the group's collection; a PDF stamp's preview lies beside it.
        var path = StampLibrary.CollectionPath("แบบฟอร์ม");
        using (var doc = new PdfDocument()) { doc.AddPage(); doc.Save(path); }
        File.WriteAllBytes(path + ".png", Png);
        File.WriteAllText(Path.Combine(StampLibrary.Folder("แบบฟอร์ม"), "broken.json"), "{ not a template");

        var file = Assert.Single(StampLibrary.Files("แบบฟอร์ม"));
        Assert.Equal((StampFileKind.Collection, path), (file.Kind, file.Path));
    }

    [Fact]
    public void AnAddedPdfsStampsAreDeletedAndMovedOneByOne()
    {
        using var home = new TempHome();
        // "Add from a file…" with a plain two-page PDF: a collection of the group, a stamp a page.
        var path = StampLibrary.FreeName(StampLibrary.Folder("สัญญา"), "ใบรับ", ".pdf");
        PdfStampFile.Add(AnnotationTests.Blank(), "ใบรับ", path, "สัญญา");
        var added = Stamps(path);
        Assert.Equal(["ใบรับ 1", "ใบรับ 2"], added.Select(s => s.Title));

        PdfStampFile.RemoveStamp(path, added[0].Id);
        Assert.Equal([added[1]], Stamps(path));
        var elsewhere = StampLibrary.CollectionPath("อื่น ๆ");
        PdfStampFile.MoveStamp(path, added[1].Id, elsewhere, "อื่น ๆ");
        Assert.Equal([added[1]], Stamps(elsewhere));
        Assert.False(File.Exists(path), "nothing is left in the group's collection");
    }

    /// <summary>A collection's stamps in page order: their ids and titles, as its name tree gives them.</summary>
    private static List<(string Id, string Title)> Stamps(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var names = PdfStampFile.PageNames(doc);
        return Enumerable.Range(0, doc.PageCount).Select(i => names[doc.Pages[i].Reference!.ObjectNumber]).ToList();
    }

    [Fact]
    public void AFilledStampIsBakedIntoItsPage()
    {
        // A fillable stamp: an empty text field with its appearance, as PdfStampWriter leaves it.
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        var look = new PdfDictionary(doc);
        look.Elements["/Subtype"] = new PdfName("/Form");
        look.Elements["/BBox"] = new PdfArray(doc, new PdfInteger(0), new PdfInteger(0), new PdfInteger(200), new PdfInteger(30));
        look.CreateStream("0 0 1 RG 1 w 0.5 0.5 199 29 re S"u8.ToArray());
        doc.Internals.AddObject(look);
        var appearance = new PdfDictionary(doc);
        appearance.Elements["/N"] = look.Reference;
        var field = new PdfDictionary(doc);
        field.Elements["/Type"] = new PdfName("/Annot");
        field.Elements["/Subtype"] = new PdfName("/Widget");
        field.Elements["/FT"] = new PdfName("/Tx");
        field.Elements["/T"] = new PdfString("#stamp#iaText1");
        field.Elements["/Rect"] = new PdfArray(doc, new PdfInteger(72), new PdfInteger(700), new PdfInteger(272), new PdfInteger(730));
        field.Elements["/AP"] = appearance;
        doc.Internals.AddObject(field);
        page.Elements["/Annots"] = new PdfArray(doc, field.Reference!);
        using var ms = new MemoryStream();
        doc.Save(ms);

        // Bake: the value written as shaped text over the field, then the widgets flattened into the page.
        const string value = "สมชาย ใจดี";
        var face = CidFontEmbedder.FontBytes!;
        byte[] baked;
        lock (PdfiumNative.PdfiumLock)
            baked = PdfiumNative.FlattenPages(CidFontEmbedder.WriteRuns(ms.ToArray(),
                [new CidFontEmbedder.Run(0, value, ThaiShaper.Shape(face, value)!.Value, face, 76, 710, 12, 0, 0, 0)]));

        Assert.Equal(value, ThaiPdfTextTests.PageText(baked).Trim());
        using var back = PdfReader.Open(new MemoryStream(baked), PdfDocumentOpenMode.Import);
        var annots = back.Pages[0].Elements.GetArray("/Annots");
        Assert.True(annots == null || annots.Elements.Count == 0, "the field is part of the page now");
    }
}
