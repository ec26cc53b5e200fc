using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// The page commands on a PDF's bytes: pages put in another order, left out or copied, turned,
/// mirrored, straightened by a few degrees, cropped, pages let in from another file, and pages
/// taken out into a document of their own. Each page keeps its own dictionary, so links, form
/// fields and the annotations the file carries go with it.
/// </summary>
public static class PageEdits
{
    /// <summary>
    /// The pages in a new order: each entry the place (from 0) of the page that stands there; a
    /// page named twice is copied, one not named is left out. A bookmark to a page left out goes to
    /// the first page kept under it, or goes.
    /// </summary>
    public static byte[] Arrange(byte[] pdf, IReadOnlyList<int> order)
    {
        bool leftOut = false;
        var result = Edit(pdf, doc => leftOut = ArrangeIn(doc, pdf, order));
        return leftOut ? Rebookmark(pdf, result, order, ExtractScope.All) : result;
    }

    /// <summary>Turns the pages by quarter turns, clockwise as shown (negative: anticlockwise).</summary>
    public static byte[] Rotate(byte[] pdf, IEnumerable<int> pages, int quarters) => Edit(pdf, doc =>
    {
        foreach (var page in Pick(doc, pages)) page.Rotate = Normal(page.Rotate + quarters * 90);
    });

    /// <summary>Mirrors the pages' content left to right (<paramref name="horizontal"/>) or top to bottom, as the page is shown.</summary>
    public static byte[] Flip(byte[] pdf, IEnumerable<int> pages, bool horizontal) => Edit(pdf, doc =>
    {
        foreach (var page in Pick(doc, pages))
        {
            var (x0, y0, x1, y1) = Visible(page);
            // On a page shown turned a quarter, across as shown is up and down in its own space.
            if (horizontal == (Normal(page.Rotate) % 180 == 0)) Transform(page, -1, 0, 0, 1, x0 + x1, 0);
            else Transform(page, 1, 0, 0, -1, 0, y0 + y1);
        }
    });

    /// <summary>Turns each page's content by its angle (degrees, anticlockwise as shown) about the middle of the page.</summary>
    public static byte[] Tilt(byte[] pdf, IReadOnlyDictionary<int, double> degrees) => Edit(pdf, doc =>
    {
        foreach (var (index, deg) in degrees)
        {
            if (index < 0 || index >= doc.PageCount || Math.Abs(deg) < 0.01) continue;
            var page = doc.Pages[index];
            var (x0, y0, x1, y1) = Visible(page);
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, t = deg * Math.PI / 180, cos = Math.Cos(t), sin = Math.Sin(t);
            Transform(page, cos, sin, -sin, cos, cx - cos * cx + sin * cy, cy - sin * cx - cos * cy);
        }
    });

    /// <summary>
    /// Crops the pages by margins at their left, top, right and bottom as shown (a turned page's
    /// sides taken as it shows them): in points, or with <paramref name="percent"/> in hundredths of
    /// the page's width (left, right) and height (top, bottom) as shown. A page the margins would
    /// leave less than a point of stays as it is.
    /// </summary>
    public static byte[] Crop(byte[] pdf, IEnumerable<int> pages, double left, double top, double right, double bottom, bool percent = false) => Edit(pdf, doc =>
    {
        foreach (var page in Pick(doc, pages))
        {
            var (x0, y0, x1, y1) = Visible(page);
            int q = Normal(page.Rotate) / 90;
            var (w, h) = q % 2 == 0 ? (x1 - x0, y1 - y0) : (y1 - y0, x1 - x0);
            var (across, down) = percent ? (w / 100, h / 100) : (1.0, 1.0);
            // The shown margins going round as PDF's own sides do (left, bottom, right, top); a turned page turns them.
            double[] shown = [left * across, bottom * down, right * across, top * down];
            double Margin(int side) => Math.Max(0, shown[(side - q + 4) % 4]);
            (x0, y0, x1, y1) = (x0 + Margin(0), y0 + Margin(1), x1 - Margin(2), y1 - Margin(3));
            if (x1 - x0 >= 1 && y1 - y0 >= 1) page.CropBox = new PdfRectangle(new XPoint(x0, y0), new XPoint(x1, y1));
        }
    });

    /// <summary>
    /// Gives the pages a paper size as they are shown (<see cref="PageResizeService"/> works in the
    /// page's own space, so a page turned a quarter is given the size the other way round).
    /// </summary>
    public static byte[] Resize(byte[] pdf, IReadOnlyCollection<int> pages, double widthPt, double heightPt)
    {
        List<int> turned;
        using (var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import))
            turned = pages.Where(i => i >= 0 && i < doc.PageCount && Normal(doc.Pages[i].Rotate) % 180 != 0).ToList();
        var upright = PageResizeService.Resize(pdf, pages.Except(turned).ToList(), widthPt, heightPt);
        return PageResizeService.Resize(upright, turned, heightPt, widthPt);
    }

    /// <summary>
    /// Where <see cref="Resize"/> puts each page's content as shown, in Base units (1/96 inch) from
    /// the page's top-left corner: its media box is fitted to the new size, so a cropped page's
    /// content moves with the place of its crop box in the media box.
    /// </summary>
    public static Dictionary<int, PageResizeService.Placement> ResizeFits(byte[] pdf, IReadOnlyCollection<int> pages, double widthPt, double heightPt)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
        var fits = new Dictionary<int, PageResizeService.Placement>();
        foreach (int i in pages.Where(i => i >= 0 && i < doc.PageCount))
        {
            var frame = PageFrame.Of(doc.Pages[i], media: true);
            var (w, h) = frame.Rotate % 180 == 0 ? (frame.W, frame.H) : (frame.H, frame.W);
            // A page of that size already is left as it is, crop box and all.
            if (Math.Abs(w - widthPt) < 0.01 && Math.Abs(h - heightPt) < 0.01) { fits[i] = new(1, 0, 0); continue; }
            var (x0, y0, x1, y1) = Visible(doc.Pages[i]);
            var (a, b) = (frame.ToDisplay(x0, y0), frame.ToDisplay(x1, y1));
            var fit = PageResizeService.Fit(w, h, widthPt, heightPt);
            fits[i] = new(fit.Scale, fit.OffsetX * 4 / 3 + Math.Min(a.X, b.X) * fit.Scale, fit.OffsetY * 4 / 3 + Math.Min(a.Y, b.Y) * fit.Scale);
        }
        return fits;
    }

    /// <summary>The pages of <paramref name="other"/> let in before the page at <paramref name="at"/> (the page count: at the end).</summary>
    public static byte[] Insert(byte[] pdf, int at, byte[] other) => Edit(pdf, doc =>
    {
        using var source = PdfReader.Open(new MemoryStream(other, false), PdfDocumentOpenMode.Import);
        at = Math.Clamp(at, 0, doc.PageCount);
        for (int i = 0; i < source.PageCount; i++) doc.Pages.Insert(at + i, source.Pages[i]);
    });

    /// <summary>
    /// The pages, in the order given, as a document of their own. Form fields are kept (those with
    /// a widget on the pages), painted into the pages, or left out; bookmarks are all those that
    /// reach the pages with the headings above them, only those, or none; layers and named places
    /// all, those the pages use, or none. <see cref="ExtractOptions.Comments"/> is the caller's:
    /// the comments the file carries as annotations stay with their pages.
    /// </summary>
    public static byte[] Extract(byte[] pdf, IReadOnlyList<int> pages, ExtractOptions options)
    {
        var source = pdf;
        if (options.Fields == ExtractCopy.Flatten)
            lock (PdfiumNative.PdfiumLock) source = PdfiumNative.FlattenPages(pdf, pages.ToHashSet());
        var result = Edit(source, doc =>
        {
            ArrangeIn(doc, source, pages);
            var kept = new HashSet<PdfDictionary>(Enumerable.Range(0, doc.PageCount).Select(i => doc.Pages[i]), ReferenceEqualityComparer.Instance);
            var catalog = doc.Internals.Catalog.Elements;
            KeepFields(doc, catalog, options.Fields);
            if (options.Layers == ExtractScope.None) catalog.Remove("/OCProperties");
            else if (options.Layers == ExtractScope.Related) KeepLayers(doc, catalog);
            var names = Resolve(catalog["/Names"]) as PdfDictionary;
            if (options.Dests == ExtractScope.None) { catalog.Remove("/Dests"); names?.Elements.Remove("/Dests"); }
            else if (options.Dests == ExtractScope.Related) KeepDests(doc, catalog, names, kept);
        });
        return Rebookmark(pdf, result, pages, options.Bookmarks);
    }

    // ---- the pages / หน้า ----

    /// <summary>Opens the PDF to change, runs <paramref name="edit"/> and gives the file saved whole.</summary>
    private static byte[] Edit(byte[] pdf, Action<PdfDocument> edit)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        edit(doc);
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Puts the document's pages in <paramref name="order"/> (see <see cref="Arrange"/>); true when a page was left out.</summary>
    private static bool ArrangeIn(PdfDocument doc, byte[] pdf, IReadOnlyList<int> order)
    {
        int count = doc.PageCount;
        if (order.Count == 0 || order.Any(i => i < 0 || i >= count))
            throw new ArgumentException("The order must name at least one page, each within the document.", nameof(order));
        var pages = Enumerable.Range(0, count).Select(i => doc.Pages[i]).ToList();
        var first = order.Distinct().ToList();
        // Those left out go (from the end, so the places before stay), the others take the order they first come in.
        for (int i = count - 1; i >= 0; i--)
            if (!first.Contains(i)) doc.Pages.RemoveAt(i);
        for (int i = 0; i < first.Count; i++)
        {
            int now = i;
            while (!ReferenceEquals(doc.Pages[now], pages[first[i]])) now++;
            if (now != i) doc.Pages.MovePage(now, i);
        }
        // A page named again is a copy of it, made from the file as it was.
        PdfDocument? copies = null;
        try
        {
            var seen = new HashSet<int>();
            for (int at = 0; at < order.Count; at++)
                if (!seen.Add(order[at]))
                {
                    copies ??= PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
                    doc.Pages.Insert(at, copies.Pages[order[at]]);
                }
        }
        finally { copies?.Dispose(); }
        return first.Count < count;
    }

    /// <summary>The pages of the document at the given places, each once; places outside it are passed over.</summary>
    private static IEnumerable<PdfPage> Pick(PdfDocument doc, IEnumerable<int> pages) =>
        pages.Distinct().Where(i => i >= 0 && i < doc.PageCount).Select(i => doc.Pages[i]).ToList();

    /// <summary>A turn in degrees as 0, 90, 180 or 270.</summary>
    private static int Normal(int degrees) => ((degrees % 360) + 360) % 360 / 90 * 90;

    /// <summary>The box the page shows (its crop box, else its media box), lower left and upper right.</summary>
    private static (double X0, double Y0, double X1, double Y1) Visible(PdfPage page)
    {
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        return (Math.Min(box.X1, box.X2), Math.Min(box.Y1, box.Y2), Math.Max(box.X1, box.X2), Math.Max(box.Y1, box.Y2));
    }

    /// <summary>
    /// Draws the page's content through the matrix [a b c d e f] (as PDF's <c>cm</c> takes it) and
    /// moves the annotations the file carries the same way.
    /// </summary>
    private static void Transform(PdfPage page, double a, double b, double c, double d, double e, double f)
    {
        var doc = page.Owner;
        var contents = new PdfArray(doc);
        contents.Elements.Add(Stream(doc, string.Create(CultureInfo.InvariantCulture, $"q {a:0.######} {b:0.######} {c:0.######} {d:0.######} {e:0.####} {f:0.####} cm\n")));
        var item = page.Elements["/Contents"];
        if (Resolve(item) is PdfArray parts) foreach (var part in parts.Elements) contents.Elements.Add(part);
        else if (item != null) contents.Elements.Add(item);
        contents.Elements.Add(Stream(doc, "\nQ\n"));
        page.Elements["/Contents"] = contents;

        if (Resolve(page.Elements["/Annots"]) is not PdfArray annots) return;
        void MapPairs(PdfArray numbers)
        {
            for (int i = 0; i + 1 < numbers.Elements.Count; i += 2)
            {
                double x = numbers.Elements.GetReal(i), y = numbers.Elements.GetReal(i + 1);
                numbers.Elements[i] = new PdfReal(a * x + c * y + e);
                numbers.Elements[i + 1] = new PdfReal(b * x + d * y + f);
            }
        }
        foreach (var annot in annots.Elements.Select(Resolve).OfType<PdfDictionary>())
        {
            if (Resolve(annot.Elements["/Rect"]) is PdfArray { Elements.Count: 4 } rect)
            {
                // The rectangle round the four corners moved.
                var corners = new PdfArray(doc, rect.Elements[0], rect.Elements[1], rect.Elements[2], rect.Elements[1],
                    rect.Elements[0], rect.Elements[3], rect.Elements[2], rect.Elements[3]);
                MapPairs(corners);
                var xs = Enumerable.Range(0, 4).Select(i => corners.Elements.GetReal(2 * i)).ToList();
                var ys = Enumerable.Range(0, 4).Select(i => corners.Elements.GetReal(2 * i + 1)).ToList();
                annot.Elements["/Rect"] = new PdfArray(doc, new PdfReal(xs.Min()), new PdfReal(ys.Min()), new PdfReal(xs.Max()), new PdfReal(ys.Max()));
            }
            foreach (var key in new[] { "/QuadPoints", "/Vertices", "/L" })
                if (Resolve(annot.Elements[key]) is PdfArray points) MapPairs(points);
            if (Resolve(annot.Elements["/InkList"]) is PdfArray ink)
                foreach (var path in ink.Elements.Select(Resolve).OfType<PdfArray>()) MapPairs(path);
        }
    }

    private static PdfReference Stream(PdfDocument doc, string content)
    {
        var s = new PdfDictionary(doc);
        s.CreateStream(Encoding.ASCII.GetBytes(content));
        doc.Internals.AddObject(s);
        return s.Reference!;
    }

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;

    // ---- what a document of some of the pages keeps / สิ่งที่เอกสารที่แยกออกมาเก็บไว้ ----

    /// <summary>
    /// <paramref name="result"/> with the bookmarks of <paramref name="pdf"/> that reach the pages
    /// of <paramref name="order"/>, pointed at their new places: with <see cref="ExtractScope.All"/>
    /// a bookmark whose page is gone goes to its first child's page (its children stay under it),
    /// with <see cref="ExtractScope.Related"/> its children take its place; none with <see cref="ExtractScope.None"/>.
    /// </summary>
    private static byte[] Rebookmark(byte[] pdf, byte[] result, IReadOnlyList<int> order, ExtractScope scope)
    {
        var marks = PdfBookmarks.Read(pdf);
        if (marks.Count == 0) return result;
        var places = order.ToList();
        List<PdfBookmarks.Bookmark> Remap(IEnumerable<PdfBookmarks.Bookmark> list)
        {
            var kept = new List<PdfBookmarks.Bookmark>();
            foreach (var b in list)
            {
                var children = Remap(b.Children);
                int at = b.PageIndex < 0 ? -1 : places.IndexOf(b.PageIndex);
                if (at >= 0) kept.Add(b with { PageIndex = at, Children = children });
                else if (scope == ExtractScope.All && children.Count > 0) kept.Add(b with { PageIndex = children[0].PageIndex, TopPt = 0, Children = children });
                else kept.AddRange(children);
            }
            return kept;
        }
        return PdfBookmarks.Write(result, scope == ExtractScope.None ? [] : Remap(marks));
    }

    /// <summary>
    /// The form as the extract wants it: fields left only where a widget of theirs is on a page
    /// (<see cref="ExtractCopy.Copy"/>), or none at all, their widgets taken off the pages
    /// (<see cref="ExtractCopy.None"/>) or already painted in (<see cref="ExtractCopy.Flatten"/>).
    /// </summary>
    private static void KeepFields(PdfDocument doc, PdfDictionary.DictionaryElements catalog, ExtractCopy fields)
    {
        var widgets = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < doc.PageCount; i++)
        {
            if (Resolve(doc.Pages[i].Elements["/Annots"]) is not PdfArray annots) continue;
            for (int k = annots.Elements.Count - 1; k >= 0; k--)
                if (Resolve(annots.Elements[k]) is PdfDictionary a && a.Elements.GetName("/Subtype") == "/Widget")
                {
                    if (fields == ExtractCopy.None) annots.Elements.RemoveAt(k);
                    else widgets.Add(a);
                }
        }
        if (fields != ExtractCopy.Copy) { catalog.Remove("/AcroForm"); return; }
        if (Resolve(catalog["/AcroForm"]) is not PdfDictionary form || Resolve(form.Elements["/Fields"]) is not PdfArray all) return;
        bool Shown(PdfDictionary field, int depth) => widgets.Contains(field)
            || depth < 32 && Resolve(field.Elements["/Kids"]) is PdfArray kids && kids.Elements.Select(Resolve).OfType<PdfDictionary>().Any(k => Shown(k, depth + 1));
        for (int i = all.Elements.Count - 1; i >= 0; i--)
            if (Resolve(all.Elements[i]) is not PdfDictionary field || !Shown(field, 0)) all.Elements.RemoveAt(i);
    }

    /// <summary>The layers the pages' resources name (those listed under /Properties, and a membership's members); the others go.</summary>
    private static void KeepLayers(PdfDocument doc, PdfDictionary.DictionaryElements catalog)
    {
        if (Resolve(catalog["/OCProperties"]) is not PdfDictionary props || Resolve(props.Elements["/OCGs"]) is not PdfArray ocgs) return;
        var used = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < doc.PageCount; i++)
        {
            var properties = Resolve(doc.Pages[i].Resources.Elements["/Properties"]) as PdfDictionary;
            foreach (var value in properties?.Elements.Values.Select(Resolve).OfType<PdfDictionary>() ?? [])
            {
                if (value.Elements.GetName("/Type") == "/OCG") used.Add(value);
                else if (Resolve(value.Elements["/OCGs"]) is PdfDictionary one) used.Add(one);
                else if (Resolve(value.Elements["/OCGs"]) is PdfArray many) used.UnionWith(many.Elements.Select(Resolve).OfType<PdfDictionary>());
            }
        }
        // Out of every list that names them: the layers, and the default view's orders and states.
        void Prune(PdfArray list, int depth)
        {
            for (int k = list.Elements.Count - 1; k >= 0; k--)
            {
                var entry = Resolve(list.Elements[k]);
                if (entry is PdfDictionary g && g.Elements.GetName("/Type") == "/OCG" && !used.Contains(g)) list.Elements.RemoveAt(k);
                else if (entry is PdfArray nested && depth < 32) Prune(nested, depth + 1);
            }
        }
        Prune(ocgs, 0);
        if (Resolve(props.Elements["/D"]) is PdfDictionary view)
            foreach (var key in new[] { "/Order", "/ON", "/OFF", "/Locked", "/RBGroups" })
                if (Resolve(view.Elements[key]) is PdfArray list) Prune(list, 0);
    }

    /// <summary>The named places that lead to one of the pages; the others go. A name tree is written again as one list.</summary>
    private static void KeepDests(PdfDocument doc, PdfDictionary.DictionaryElements catalog, PdfDictionary? names, HashSet<PdfDictionary> kept)
    {
        bool Leads(PdfItem? dest) => Resolve(dest) switch
        {
            PdfArray { Elements.Count: > 0 } place => Resolve(place.Elements[0]) is PdfDictionary page && kept.Contains(page),
            PdfDictionary withD => Resolve(withD.Elements["/D"]) is PdfArray { Elements.Count: > 0 } place && Resolve(place.Elements[0]) is PdfDictionary page && kept.Contains(page),
            _ => false,
        };
        if (Resolve(catalog["/Dests"]) is PdfDictionary dests)
            foreach (var key in dests.Elements.Keys.ToList())
                if (!Leads(dests.Elements[key])) dests.Elements.Remove(key);
        if (Resolve(names?.Elements["/Dests"]) is not PdfDictionary tree) return;
        var pairs = new List<(string Name, PdfItem Dest)>();
        void Collect(PdfDictionary node, int depth)
        {
            if (Resolve(node.Elements["/Names"]) is PdfArray leaf)
                for (int i = 0; i + 1 < leaf.Elements.Count; i += 2)
                    if (Resolve(leaf.Elements[i]) is PdfString name && Leads(leaf.Elements[i + 1])) pairs.Add((name.Value, leaf.Elements[i + 1]));
            if (depth < 32 && Resolve(node.Elements["/Kids"]) is PdfArray kids)
                foreach (var kid in kids.Elements.Select(Resolve).OfType<PdfDictionary>()) Collect(kid, depth + 1);
        }
        Collect(tree, 0);
        var flat = new PdfArray(doc);
        foreach (var (name, dest) in pairs.OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            flat.Elements.Add(new PdfString(name));
            flat.Elements.Add(dest);
        }
        var root = new PdfDictionary(doc);
        root.Elements["/Names"] = flat;
        names!.Elements["/Dests"] = root;
    }
}
