using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>
/// The stamp library and the stamps in it. Drawing a stamp (StampService, PdfStamps.Bake,
/// PdfStampWriter) is WPF-bound, so these run the Core layer under it: the library's folders and
/// files, its collections' stamps by id (PdfStampFile), the dynamic templates, and the flattening
/// a fill is baked with.
/// </summary>
[Collection("Environment")]
public sealed class StampLibraryTests
{
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact]
    public void DynamicStampsAreKeptInTheirGroupAndASecondOfTheSameNameIsNumbered()
    {
        using var home = new TempHome();
        const string group = "งานสารบรรณ";
        var template = new DynamicStamp.Template("รับเรื่อง", "รับ {date.be} โดย {ask:ผู้รับ}", "Tahoma", 20, "#1A3E8B", Group: group);
        var saved = DynamicStamp.Save(template);
        DynamicStamp.Save(saved with { ColorHex = "#C62828" });   // edited: written over its own file
        var second = DynamicStamp.Save(template);

        Assert.Equal("รับเรื่อง (2).json", Path.GetFileName(second.FilePath));
        var files = StampLibrary.Files(group);
        Assert.All(files, f => Assert.Equal((StampFileKind.Dynamic, group), (f.Kind, f.Dynamic!.Group)));
        var colours = files.ToDictionary(f => f.Path, f => f.Dynamic!.ColorHex);
        Assert.Equal(2, colours.Count);
        Assert.Equal(("#C62828", "#1A3E8B"), (colours[saved.FilePath!], colours[second.FilePath!]));
        Assert.Equal([group], StampLibrary.Groups());
    }

    [Fact]
    public void AGroupListsItsPicturesAndCollectionsButNoPreviewOrBrokenTemplate()
    {
        using var home = new TempHome();
        // As the library's "Add files" adds them: a picture copied in, a PDF as a collection.
        var folder = StampLibrary.Folder("แบบฟอร์ม");
        File.WriteAllBytes(StampLibrary.FreeName(folder, "อนุมัติ", ".png"), Png);
        PdfStampFile.Add(TestPdf.Pdf(null, [TestPdf.A4]), "approvals", StampLibrary.FreeName(folder, "approvals", ".pdf"), "แบบฟอร์ม");
        File.WriteAllBytes(Path.Combine(folder, "approvals.pdf.png"), Png);   // a PDF stamp's preview
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{ not a template");

        Assert.Equal([("approvals", StampFileKind.Collection), ("อนุมัติ", StampFileKind.Picture)],
            StampLibrary.Files("แบบฟอร์ม").Select(f => (f.Name, f.Kind)));
    }

    [Fact]
    public void AnAddedPdfsStampsAreDeletedAndMovedOneByOne()
    {
        using var home = new TempHome();
        // "Add from a file…" with a plain two-page PDF: a collection of the group, a stamp a page.
        var path = StampLibrary.FreeName(StampLibrary.Folder("สัญญา"), "ใบรับ", ".pdf");
        PdfStampFile.Add(TestPdf.Pdf(null, [TestPdf.A4, TestPdf.A4]), "ใบรับ", path, "สัญญา");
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
    public void AFillableStampsFieldsAreFlattenedIntoItsPage()
    {
        // A fillable stamp: a text field with its appearance, as PdfStampWriter leaves it. Once its
        // values are written (CidFontEmbedder.WriteRuns: ThaiPdfTextTests), PdfStamps.Bake flattens it.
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

        byte[] baked;
        lock (PdfiumNative.PdfiumLock) baked = PdfiumNative.FlattenPages(ms.ToArray());

        using var back = PdfReader.Open(new MemoryStream(baked), PdfDocumentOpenMode.Import);
        var annots = back.Pages[0].Elements.GetArray("/Annots");
        Assert.True(annots == null || annots.Elements.Count == 0, "the field is part of the page now");
        Assert.Single(back.Pages[0].Resources.Elements.GetDictionary("/XObject")!.Elements);   // its look, drawn by the page
    }
}
