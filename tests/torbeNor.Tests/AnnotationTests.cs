using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TorbeNor.Models;
using Xunit.Abstractions;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;
using Annot = TorbeNor.Services.IncrementalAnnotService.Annot;
using Page = TorbeNor.Services.IncrementalAnnotService.Page;

namespace TorbeNor.Tests;

/// <summary>The annotations' round trip through the PDF, at the WPF-free level the editor's writers rest on.</summary>
[Collection("Environment")]
public sealed class AnnotationTests(ITestOutputHelper output)
{
    static AnnotationData A(AnnotationKind kind, double x, double y, double w, double h, string colour = "#FF1E90FF", string text = "")
        => new() { Id = Guid.NewGuid(), Kind = kind, X = x, Y = y, Width = w, Height = h, Color = colour, Text = text, StrokeThickness = 2, Created = new DateTime(2024, 5, 11, 10, 32, 1) };

    static Annot Plain(AnnotationData d) => new(d, d);

    /// <summary>Each kind the editor writes, on an upright and on a turned page.</summary>
    static List<AnnotationData> EveryKind()
    {
        var line = A(AnnotationKind.Arrow, 0, 0, 0, 0);
        (line.X, line.Y, line.X2, line.Y2, line.Width, line.Height) = (100, 500, 300, 560, 200, 60);
        (line.StartCap, line.EndCap) = (LineCapKind.Arrow, LineCapKind.Arrow);
        var cloud = A(AnnotationKind.Cloud, 60, 600, 120, 80, "#FFCC0000");
        cloud.CloudPoints = [0, 0, 120, 20, 60, 80];
        var polygon = A(AnnotationKind.Cloud, 260, 600, 100, 100);
        (polygon.CloudPoints, polygon.StraightPoly, polygon.HasFill, polygon.FillColor) = ([0, 0, 100, 0, 100, 100, 0, 100], true, true, "#FFFFFF00");
        var ink = A(AnnotationKind.Ink, 400, 100, 80, 40, "#FF008000");
        ink.Ink = [0, 0, 40, 40, 80, 10];
        var text = A(AnnotationKind.FreeText, 80, 260, 240, 60, "#FF202020", "ราคารวม 1,250 บาท");
        (text.FontSize, text.BorderColor, text.HAlign) = (18, "#FF0000FF", TextHAlignKind.Center);
        var note = A(AnnotationKind.Note, 500, 300, 22, 22, "#FFFFD700", "Please check\nthe total");
        note.Replies.Add(new CommentReply("r1", "Somchai", "Checked, it is right.", new DateTime(2024, 5, 12, 9, 0, 0)));
        note.States.Add(new ReviewState("s1", "Somchai", "Accepted", new DateTime(2024, 5, 12, 9, 1, 0)));
        var stamp = A(AnnotationKind.Stamp, 420, 700, 150, 60);
        stamp.StampName = "Approved";
        var locked = A(AnnotationKind.Rectangle, 40, 900, 200, 100);
        (locked.IsLocked, locked.Layer) = (true, "Site review");
        var hidden = A(AnnotationKind.Ellipse, 300, 900, 100, 100);
        hidden.IsPrintable = false;
        return [A(AnnotationKind.Highlight, 72, 120, 300, 16, "#FFFFFF00", "the scope"), ink, line, polygon, cloud, text, note, stamp, locked, hidden];
    }

    static Annot WithPicture(AnnotationData d) => new(d, d, Picture: (ref int next, Action<int, string> emit)
        => IncrementalAnnotService.EmitImage(ref next, emit, [0, 0, 255, 255, 0, 0, 255, 128, 0, 0, 255, 0, 0, 0, 255, 255], 2, 2));

    [Fact]
    public void EveryKindComesBackWithItsPlaceColourTextFlagsAndThread()
    {
        // The first page cropped, so shown by its crop box; the second turned a quarter.
        var pdf = PageEdits.Crop(Pdf(d => d.Pages[1].Rotate = 90, [A4, A4]), [0], 30, 80, 50, 20);
        var wrote = EveryKind();
        var second = EveryKind();
        var saved = IncrementalAnnotService.Save(pdf,
        [
            new Page(0, wrote.Select(d => d.Kind == AnnotationKind.Stamp ? WithPicture(d) : Plain(d)).ToList()),
            new Page(1, second.Select(Plain).ToList()),
        ]);
        Assert.Equal(pdf, saved[..pdf.Length]);   // appended, the original bytes untouched

        var read = PdfAnnotationReader.Read(saved);
        // Read again from the standard entries alone, as another program's would be: the
        // placement written for other programs says the same as the saved data.
        var plain = PdfAnnotationReader.Read(Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(saved).Replace("/SoldadexData", "/SoldadexNone")));
        foreach (var (page, list) in new[] { (0, wrote), (1, second) })
        {
            Assert.Equal(list.Count, read[page].Count);
            for (int i = 0; i < list.Count; i++)
            {
                var (was, back, other) = (list[i], read[page][i].Data, plain[page][i].Data);
                Assert.Equal(was.ToJson(), back.ToJson());
                Assert.Equal(was.Id.ToString(), back.Name);
                Assert.Equal(was.Kind, other.Kind);
                foreach (var (a, b) in new[] { (was.X, other.X), (was.Y, other.Y), (was.Width, other.Width), (was.Height, other.Height), (was.X2, other.X2), (was.Y2, other.Y2) })
                    Assert.Equal(a, b, 0.01);
                Assert.Equal(was.Color, other.Color);
                Assert.Equal(was.Text, other.Text);
                Assert.Equal((was.IsLocked, was.IsPrintable), (other.IsLocked, other.IsPrintable));
            }
        }
        var note = read[0].Single(f => f.Data.Kind == AnnotationKind.Note).Data;
        Assert.Equal("Checked, it is right.", note.Replies.Single().Text);
        Assert.Equal(("Somchai", "Accepted"), (note.States.Single().Author, note.States.Single().State));
        Assert.Equal(18, plain[0].Single(f => f.Data.Kind == AnnotationKind.FreeText).Data.FontSize, 0.01);
        var arrow = plain[1][2].Data;
        Assert.Equal((LineCapKind.Arrow, LineCapKind.Arrow), (arrow.StartCap, arrow.EndCap));
        Assert.True(plain[0].Single(f => f.Data.Kind == AnnotationKind.Cloud && f.Data.StraightPoly).Data.HasFill);
        Assert.Equal("Site review", read[1].Single(f => f.Data.IsLocked).Data.Layer);
        using var doc = PdfReader.Open(new MemoryStream(saved), PdfDocumentOpenMode.Import);
        var layer = ((PdfDictionary)((PdfReference)doc.Internals.Catalog.Elements.GetDictionary("/OCProperties")!.Elements.GetArray("/OCGs")!.Elements[0]).Value);
        Assert.Equal("Site review", layer.Elements.GetString("/Name"));   // one layer for both pages
        Assert.Single(doc.Internals.Catalog.Elements.GetDictionary("/OCProperties")!.Elements.GetArray("/OCGs")!.Elements);
        Assert.Contains("/SMask", Encoding.Latin1.GetString(saved));   // the stamp's half-clear picture keeps its alpha
    }

    /// <summary>
    /// What the page shows of each comment - its saved appearance, drawn by PDFium as the editor
    /// draws its pages - lies in the box the editor picks the comment up by, on an upright page
    /// cropped (shown by its crop box) and on a turned one; a note's replies draw nothing.
    /// </summary>
    [Fact]
    public void EachCommentIsDrawnInTheBoxItIsPickedUpBy()
    {
        var pdf = PageEdits.Crop(Pdf(d => d.Pages[1].Rotate = 90, [A4, A4]), [0], 30, 80, 50, 20);
        var kinds = EveryKind().Where(d => d.Kind is not (AnnotationKind.Rectangle or AnnotationKind.Ellipse))
            .Concat([A(AnnotationKind.Rectangle, 40, 400, 200, 100), A(AnnotationKind.Ellipse, 300, 400, 100, 100)]);
        foreach (var d in kinds)
            foreach (int index in new[] { 0, 1 })
            {
                var saved = IncrementalAnnotService.Save(pdf, [new Page(index, [d.Kind == AnnotationKind.Stamp ? WithPicture(d) : Plain(d)])]);
                byte[] px;
                int w, h;
                lock (PdfiumNative.PdfiumLock)
                {
                    Assert.True(PdfiumNative.TryOpenDocument(saved, out var doc, out var pin));
                    try { px = PdfiumNative.RenderPage(doc, index, 1, out w, out h, false)!; }
                    finally { PdfiumNative.CloseDocument(doc, pin); }
                }
                // One pixel a point is 0.75 of a Base unit; a stroke and an arrowhead reach a little past the box, a cloud's bumps more.
                double pad = d.Kind == AnnotationKind.Cloud && !d.StraightPoly ? 10 : d.StrokeThickness + 2;
                int inside = 0, outside = 0;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        if (px[(y * w + x) * 4 + 3] == 0) continue;
                        if (x / 0.75 >= d.X - pad && x / 0.75 <= d.X + d.Width + pad && y / 0.75 >= d.Y - pad && y / 0.75 <= d.Y + d.Height + pad) inside++;
                        else outside++;
                    }
                Assert.True(inside > 0 && outside == 0, $"{d.Kind} on page {index + 1}: {inside} pixels in its box, {outside} outside");
            }
    }

    [Fact]
    public void AnIncrementalSaveKeepsTheEarlierRevisionAndLeavesUnchangedCommentsAlone()
    {
        var first = IncrementalAnnotService.Save(Pdf(null, [A4, A4]), [new Page(0, EveryKind().Select(d => d.Kind == AnnotationKind.Stamp ? WithPicture(d) : Plain(d)).ToList())]);
        // Reopen, change one comment's words, move the stamp (its picture file is not at hand), save again.
        var again = PdfAnnotationReader.Read(first)[0].Select(f => f.Data).ToList();
        again[0].Text = "the whole scope";
        var stamp = again.Single(d => d.Kind == AnnotationKind.Stamp);
        stamp.X += 30;
        var second = IncrementalAnnotService.Save(first, [new Page(0, again.Select(Plain).ToList())]);

        var revisions = RevisionHistory.Read(second);
        Assert.Equal(3, revisions.Count);
        Assert.Equal(first, second[..revisions[1].End]);
        // The earlier state still reads as it was saved.
        Assert.Equal("the scope", PdfAnnotationReader.Read(second[..revisions[1].End])[0][0].Data.Text);
        Assert.Equal("the whole scope", PdfAnnotationReader.Read(second)[0][0].Data.Text);
        // Only what changed was written again, under its own number.
        var added = RevisionHistory.AnnotationsIn(second, revisions[2]);
        Assert.Equal(["Highlight", "Stamp"], added.Select(a => a.Subtype).Order());
        Assert.Equal(added.Select(a => a.ObjectNumber).Order(),
            RevisionHistory.AnnotationsIn(second, revisions[1]).Where(a => a.Subtype is "Highlight" or "Stamp").Select(a => a.ObjectNumber).Order());
        Assert.Contains(RevisionHistory.AllAnnotationStates(second), s => s.Text == "the whole scope" && s.OwnKind == (int)AnnotationKind.Highlight);
        // What each save did, on its page: the first added every comment, the second changed two.
        var changes = RevisionHistory.Changes(second, revisions);
        Assert.All(changes[1], c => Assert.Equal(('+', 1), (c.What, c.Page)));
        Assert.Equal(again.Count, changes[1].Count(c => c.State.OwnKind != null));
        Assert.Equal([('~', "Highlight"), ('~', "Stamp")], changes[2].Select(c => (c.What, c.State.Subtype)).Order());
        // The moved stamp keeps the picture it had.
        string stampNow = IncrementalAnnotService.ObjBody(Encoding.Latin1.GetString(second), added.Single(a => a.Subtype == "Stamp").ObjectNumber);
        string stampWas = IncrementalAnnotService.ObjBody(Encoding.Latin1.GetString(first), added.Single(a => a.Subtype == "Stamp").ObjectNumber);
        Assert.Equal(PdfDictText.Get(stampWas, "/AP"), PdfDictText.Get(stampNow, "/AP"));
        // A copy that kept its original's name and place is saved as a comment of its own.
        var copy = AnnotationData.FromJson(again[1].ToJson())!;
        copy.Name = again[1].Name;
        var withCopy = IncrementalAnnotService.Save(second, [new Page(0, [.. again.Select(Plain), Plain(copy)])]);
        Assert.Equal(again.Count + 1, PdfAnnotationReader.Read(withCopy)[0].Count);
        // Deleting every comment leaves the page with none, in a fourth revision.
        var third = IncrementalAnnotService.Save(second, [new Page(0, [])]);
        Assert.Empty(PdfAnnotationReader.Read(third)[0]);
        var thirdRevisions = RevisionHistory.Read(third);
        Assert.Equal(4, thirdRevisions.Count);
        var removed = RevisionHistory.Changes(third, thirdRevisions)[3];
        Assert.Equal(changes[1].Select(c => (c.State.Key, 1)).Order(), removed.Where(c => c.What == '-').Select(c => (c.State.Key, c.Page)).Order());
        Assert.Equal(removed.Count, removed.Count(c => c.What == '-'));
    }

    [Fact]
    public void AnotherProgramsCommentsReadAsPiecesAndStayUntouchedUntilChanged()
    {
        // A two-line highlight and a two-stroke ink drawing, with a reply, as another program writes them.
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(800);
        PdfDictionary Annot(string subtype, string nm, params (string, PdfItem)[] more)
        {
            var d = new PdfDictionary(doc);
            d.Elements["/Type"] = new PdfName("/Annot");
            d.Elements["/Subtype"] = new PdfName(subtype);
            d.Elements["/NM"] = new PdfString(nm);
            d.Elements["/Rect"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(10), new PdfReal(10));
            foreach (var (k, v) in more) d.Elements[k] = v;
            doc.Internals.AddObject(d);
            page.Annotations.Elements.Add(d.Reference!);
            return d;
        }
        PdfArray Nums(params double[] n) => new(doc, n.Select(v => (PdfItem)new PdfReal(v)).ToArray());
        var hl = Annot("/Highlight", "hl-1", ("/QuadPoints", Nums(75, 725, 375, 725, 75, 710, 375, 710, 75, 700, 225, 700, 75, 685, 225, 685)),
            ("/C", Nums(1, 1, 0)), ("/T", new PdfString("Ann")), ("/F", new PdfInteger(4)));
        Annot("/Ink", "ink-1", ("/InkList", new PdfArray(doc, Nums(300, 400, 330, 370), Nums(400, 400, 430, 430))), ("/C", Nums(0, 0, 1)));
        Annot("/Text", "re-1", ("/IRT", hl.Reference!), ("/T", new PdfString("Bob")), ("/Contents", new PdfString("Agreed")));
        using var ms = new MemoryStream();
        doc.Save(ms);
        var pdf = ms.ToArray();

        var read = PdfAnnotationReader.Read(pdf)[0];
        Assert.Equal(4, read.Count);
        var bands = read.Where(f => f.Data.Kind == AnnotationKind.Highlight).Select(f => f.Data).ToList();
        Assert.Equal([(100.0, 100.0, 400.0), (100.0, 133.33, 200.0)], bands.Select(b => (Math.Round(b.X, 2), Math.Round(b.Y, 2), Math.Round(b.Width, 2))));
        Assert.All(bands, b => Assert.Equal(("Ann", "hl-1", "#FFFFFF00"), (b.Author, b.NameOf, b.Color)));
        Assert.Equal("Agreed", bands[0].Replies.Single().Text);
        Assert.Equal(2, read.Count(f => f.Data.Kind == AnnotationKind.Ink));

        // Saved as read: the other program's objects stay as they were, reply and all.
        var same = IncrementalAnnotService.Save(pdf, [new Page(0, read.Select(f => Plain(f.Data)).ToList())]);
        var last = RevisionHistory.Read(same)[^1];
        Assert.Empty(RevisionHistory.AnnotationsIn(same, last));
        Assert.Equal(read.Select(f => f.Number), PdfAnnotationReader.Read(same)[0].Select(f => f.Number));
        // One stroke moved: the drawing becomes two of ours and the highlight stays.
        var moved = read.Select(f => f.Data).ToList();
        moved.First(d => d.Kind == AnnotationKind.Ink).X += 10;
        var changed = IncrementalAnnotService.Save(pdf, [new Page(0, moved.Select(Plain).ToList())]);
        Assert.Equal(["Ink", "Ink"], RevisionHistory.AnnotationsIn(changed, RevisionHistory.Read(changed)[^1]).Select(a => a.Subtype));
        Assert.Contains(PdfAnnotationReader.Read(changed)[0], f => f.Data.NameOf == "hl-1" && f.Data.Replies.Count == 1);
    }

    [Fact]
    public void ALockedAndAHiddenCommentLayerStaySoAfterSaving()
    {
        var locked = A(AnnotationKind.Rectangle, 40, 100, 200, 100);
        (locked.Layer, locked.LayerLocked) = ("Site review", true);
        var hidden = A(AnnotationKind.Ellipse, 300, 100, 100, 100);
        (hidden.Layer, hidden.LayerHidden) = ("Draft", true);
        var saved = IncrementalAnnotService.Save(Pdf(null, [A4, A4]), [new Page(0, [Plain(locked), Plain(hidden)])]);
        var back = PdfAnnotationReader.Read(saved)[0].Select(f => f.Data).ToList();
        Assert.Equal([("Site review", false, true), ("Draft", true, false)], back.Select(d => (d.Layer!, d.LayerHidden, d.LayerLocked)));
        // Shown and unlocked again: saved so, though the comments themselves did not change.
        foreach (var d in back) (d.LayerHidden, d.LayerLocked) = (false, false);
        var again = IncrementalAnnotService.Save(saved, [new Page(0, back.Select(Plain).ToList())]);
        Assert.All(PdfAnnotationReader.Read(again)[0], f => Assert.False(f.Data.LayerHidden || f.Data.LayerLocked));
    }

    [Fact]
    public void CommentsKeepTheirPlaceAmongOtherAnnotationsAndOneBroughtToTheFrontIsLast()
    {
        var (low, high) = (A(AnnotationKind.Rectangle, 40, 100, 100, 100), A(AnnotationKind.Ellipse, 300, 100, 100, 100));
        var pdf = IncrementalAnnotService.Save(Pdf(null, [A4, A4]), [new Page(0, [Plain(low), Plain(high)])]);
        // A link of another program between them, which the editor leaves as it is.
        using (var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify))
        {
            var link = new PdfDictionary(doc);
            link.Elements["/Subtype"] = new PdfName("/Link");
            link.Elements["/Rect"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(10), new PdfReal(10));
            doc.Internals.AddObject(link);
            doc.Pages[0].Elements.GetArray("/Annots")!.Elements.Insert(1, link.Reference!);
            using var ms = new MemoryStream();
            doc.Save(ms);
            pdf = ms.ToArray();
        }
        static string[] Order(byte[] file)
        {
            using var doc = PdfReader.Open(new MemoryStream(file), PdfDocumentOpenMode.Import);
            return doc.Pages[0].Elements.GetArray("/Annots")!.Elements.Select(i => ((PdfDictionary)((PdfReference)i).Value).Elements.GetString("/NM") is { Length: > 0 } nm ? nm : "link").ToArray();
        }
        var read = PdfAnnotationReader.Read(pdf)[0].Select(f => f.Data).ToList();
        read[0].Text = "changed";
        var saved = IncrementalAnnotService.Save(pdf, [new Page(0, read.Select(Plain).ToList())]);
        Assert.Equal([low.Id.ToString(), "link", high.Id.ToString()], Order(saved));

        // Brought to the front (Arrange sets it above all the others): last, and read back so.
        var front = PdfAnnotationReader.Read(saved)[0].Select(f => f.Data).ToList();
        front[0].KeptBelow = null;
        var again = IncrementalAnnotService.Save(saved, [new Page(0, [Plain(front[1]), Plain(front[0])])]);
        Assert.Equal(["link", high.Id.ToString(), low.Id.ToString()], Order(again));
        Assert.Equal(low.Id, PdfAnnotationReader.Read(again)[0][^1].Data.Id);
    }

    /// <summary>Runs only when TORBENOR_ANNOT_PDF names a PDF: on one made here, the round trip is the first test's.</summary>
    private sealed class AnnotPdfFactAttribute : FactAttribute
    {
        public AnnotPdfFactAttribute()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORBENOR_ANNOT_PDF"))) Skip = "TORBENOR_ANNOT_PDF names no PDF";
        }
    }

    /// <summary>
    /// Every comment of the PDF TORBENOR_ANNOT_PDF names, moved and saved again, comes back as it
    /// was, moved; the result is written beside it as *.saved.pdf to compare.
    /// </summary>
    [AnnotPdfFact]
    public void EveryCommentOfAPdfComesBackMovedAfterASave()
    {
        string path = Environment.GetEnvironmentVariable("TORBENOR_ANNOT_PDF")!;
        var pdf = File.ReadAllBytes(path);
        var moved = PdfAnnotationReader.Read(pdf).ToDictionary(p => p.Key, p => p.Value.Select(f => f.Data).ToList());
        foreach (var d in moved.Values.SelectMany(l => l))
        {
            (d.X, d.Y, d.X2, d.Y2) = (d.X + 10, d.Y + 10, d.X2 + 10, d.Y2 + 10);
            if (d.CalloutTip is { Length: 2 } t) d.CalloutTip = [t[0] + 10, t[1] + 10];
            if (d.CalloutKnee is { Length: 2 } k) d.CalloutKnee = [k[0] + 10, k[1] + 10];
        }
        var saved = IncrementalAnnotService.Save(pdf, moved.Select(p => new Page(p.Key, p.Value.Select(Plain).ToList())).ToList());
        File.WriteAllBytes(Path.ChangeExtension(path, ".saved.pdf"), saved);
        var back = PdfAnnotationReader.Read(saved);
        foreach (var (page, list) in moved)
        {
            Assert.Equal(list.Select(d => d.ToJson() + d.ThreadJson()), back[page].Select(f => f.Data.ToJson() + f.Data.ThreadJson()));
            output.WriteLine($"page {page + 1}: {list.Count} comments came back");
        }
    }
}
