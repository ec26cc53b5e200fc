using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Writes stamps into a collection PDF. Each stamp is one page that carries the visible artwork,
/// one form widget per stamp field with its JavaScript, and the stamp's /SoldadexStamp meta. The pages
/// are named in the catalog's /Names /Pages tree by stamp id and title.
/// </summary>
public static class PdfStampWriter
{
    // WPF units (1/96 inch) to PDF points.
    const double D = 0.75;

    public static System.Windows.Rect Bounds(IEnumerable<Annotation> design)
    {
        // Union with Rect.Empty yields the other rect, so the first item sets the box and an empty
        // design returns Empty.
        var box = System.Windows.Rect.Empty;
        foreach (var a in design)
        {
            var r = AlignTool.Bounds(a);
            // Strokes are drawn centred on the outline, so half the stroke width plus one unit is
            // added; the pad is never below one unit.
            var pad = Math.Max(1.0, a.StrokeThickness / 2 + 1);
            r.Inflate(pad, pad);
            box.Union(r);
        }
        return box;
    }

    /// <summary>
    /// Saves the design as a stamp into the collection PDF at collectionPath (created if absent).
    /// Returns the stamp's id. replaceId removes the stamp with that id first and reuses the id.
    /// </summary>
    public static string Save(string collectionPath, string groupTitle,
                              string stampTitle, IReadOnlyList<Annotation> design,
                              string? replaceId = null, StampLayout? layout = null)
    {
        // A layout's box is used as it is; without one the box is the bounds of the whole design.
        var box = layout?.Box ?? Bounds(design);
        if (box.IsEmpty || box.Width < 1 || box.Height < 1)
            throw new InvalidOperationException("nothing to make a stamp of");

        // With a layout the box is the operator's page area, which may be bigger than
        // what the strokes cover. Take everything whose outline meets it.
        if (layout != null)
            design = design.Where(a => AlignTool.Bounds(a).IntersectsWith(box)).ToList();
        // After filtering by the layout box nothing may remain; this is checked as well as the box
        // size.
        if (design.Count == 0)
            throw new InvalidOperationException("nothing to make a stamp of");

        // Box size in points, e.g. a 400 × 200 unit box becomes a 300 × 150 pt page.
        var wPt = box.Width * D;
        var hPt = box.Height * D;
        // Reusing replaceId keeps the page name and the field-name prefix the same for a replaced
        // stamp.
        var id = replaceId ?? PdfStampFile.NewId();

        // Copies of the items, moved so the box's origin is the stamp's origin.
        var bg = design.Select(a =>
        {
            // Serialize does not carry the image path: carry it over so the copy draws the
            // same picture the operator placed.
            var c = AnnotationRoundTrip.Deserialize(AnnotationRoundTrip.Serialize(a));
            c.ImagePath = a.ImagePath;
            AlignTool.Move(c, -box.X, -box.Y);
            c.ShiftCallout(-box.X, -box.Y);
            return c;
        }).ToList();
        // Stamp fields become widgets; everything else is the visible art.
        var visible = bg.Where(a => !a.IsStampField).ToList();
        var fields = bg.Where(a => a.IsStampField).ToList();
        var art = DrawArt(visible, wPt, hPt);

        PdfDocument collection;
        if (File.Exists(collectionPath))
        {
            // The file is read into memory first, so it is not held open while it is written back
            // below.
            collection = PdfReader.Open(new MemoryStream(File.ReadAllBytes(collectionPath)), PdfDocumentOpenMode.Modify);
            // The old stamp is removed before the new page is added, so its name and fields do not
            // clash with the reused id.
            if (replaceId != null) PdfStampFile.Remove(collection, replaceId);
        }
        else
        {
            collection = new PdfDocument();
            collection.Info.Title = groupTitle;
        }
        using (collection)
        using (var piece = PdfReader.Open(new MemoryStream(art), PdfDocumentOpenMode.Import)!)
        {
            // The artwork page is copied in as it is; the fields are added as widgets on it.
            var page = collection.AddPage(piece.Pages[0]);
            // The copied artwork page may carry annotations from the flattening; they are dropped
            // so the page's only annotations are the widgets added below.
            page.Elements.Remove("/Annots");

            var acro = PdfStampFile.AcroForm(collection);
            var helv = HelvOf(collection, acro);
            var thai = ThaiOf(collection, acro);
            var annots = new PdfArray(collection);
            page.Elements["/Annots"] = annots;

            var meta = new SoldadexStampMeta();
            var asked = new List<(string name, string label, bool date, string fmt)>();

            var widgets = new List<PdfDictionary>();
            var seq = 0;
            // Fields are numbered top to bottom, then left to right, so seq and the default
            // prompts follow reading order.
            foreach (var f in fields.OrderBy(f => f.Y).ThenBy(f => f.X))
            {
                seq++;
                // A field counts as asked unless it is an automatic date or name; a tick or text
                // field is always asked, even in "auto" mode.
                var capture = f.StampFieldMode != "auto" || f.StampField == "tick" || f.StampField == "text";
                var k = f.StampField;
                // The name is the stamp id, "#", "ia" for an asked field, the capitalised kind and
                // a running number, e.g. "#Ab…=" id plus "#iaDate2". Remove finds the fields by
                // the id + "#" prefix.
                var name = $"{id}#{(capture ? "ia" : "")}{Cap(k)}{seq}";
                // A date with no format of its own uses "dd mmm yyyy"; other kinds carry an empty
                // format.
                var fmt = k == "date" ? (f.StampFieldFormat.Length > 0 ? f.StampFieldFormat : "dd mmm yyyy") : "";
                var prompt = f.StampFieldPrompt.Length > 0 ? f.StampFieldPrompt : Cap(k) + " " + seq;

                var widget = Widget(collection, page, helv, thai, f, name, hPt);

                // An automatic date or name is computed by the script; everything else is asked for.
                string script;
                switch (k)
                {
                    case "date" when f.StampFieldMode == "auto":
                        script = "var d = new Date();\n" + "event.value = " + JsDate(fmt, "d") + ";"; break;
                    case "date":
                        script = "// $$$InteractiveField:Date," + Js(prompt) + "\n"
                            + "// DefText:" + Js(AcrobatFormat(fmt)) + ",1"; break;
                    case "name" when f.StampFieldMode == "auto":
                    {
                        script = "event.value = (typeof identity != \"undefined\" && identity.name) " + "? identity.name : \"\";"; break;
                    }
                    default:
                        script = "// $$$InteractiveField:Text," + Js(prompt); break;
                }
                SetScript(collection, widget, script);
                if (capture) asked.Add((name, prompt, k == "date", fmt));

                annots.Elements.Add(widget.Reference!);
                widgets.Add(widget);
                meta.fields[name] = new SoldadexStampFieldMeta
                {
                    k = k, p = prompt, m = f.StampFieldMode, f = fmt, g = f.StampFieldGroup, s = f.StampFieldSingle, mk = f.StampFieldMark,
                    fam = f.FontFamilyName, b = f.FontBold
                };
            }

            // The widget of the last asked field opens the dialog and fills the others.
            // Every widget joins the fields and the calculate order.
            {
                if (asked.Count > 0)
                {
                    // The dialog script goes on the last asked field, because DialogScript assigns
                    // event.value to the last asked item and sets the others by name.
                    var host = widgets.FirstOrDefault(w => w.Elements.GetString("/T") == asked[^1].name);
                    if (host != null)
                        SetScript(collection, host, Script(host) + "\n" + DialogScript(id, stampTitle, asked));
                }

                foreach (var w in widgets)
                {
                    // Every widget is added to /CO as well as /Fields; without a calculate-order
                    // entry its /AA /C script would not run.
                    acro.Elements.GetArray("/Fields")!.Elements.Add(w.Reference!);
                    acro.Elements.GetArray("/CO")!.Elements.Add(w.Reference!);
                }
            }

            // The design is stored whole, not only the items inside the box, each moved so the box
            // origin becomes zero.
            meta.design = string.Join("\n", design.Select(a => AnnotationRoundTrip.Serialize(MovedCopy(a, box))));
            if (layout != null)
            {
                // So the settings dialog reopens on the page sizes this stamp was cropped to.
                meta.sz = layout.Mode;
                meta.mg = layout.MarginMm;
                meta.pw = layout.PageWidth;
                meta.ph = layout.PageHeight;
                // Where the crop box sat on the page. The design is stored moved to the origin,
                // so without these two numbers that place is lost.
                meta.bx = box.X;
                meta.by = box.Y;
            }
            // The meta is written as a Unicode string so non-ASCII titles, prompts and font names
            // survive.
            page.Elements["/SoldadexStamp"] = new PdfString(System.Text.Json.JsonSerializer.Serialize(meta), PdfStringEncoding.Unicode);

            // Name the page in the catalog so the stamp can be found by its id.
            PdfStampFile.AddName(collection, id + "=" + stampTitle, page);

            // The document is saved to memory first, so the file is only written once the whole
            // save has succeeded.
            using (var ms = new MemoryStream())
            {
                collection.Save(ms);
                // Creates the target folder when the collection is new; a path with no folder part
                // would make GetDirectoryName fail.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(collectionPath))!);
                File.WriteAllBytes(collectionPath, XmpTextFix.Apply(ms.ToArray()));
            }
        }
        return id;
    }

    /// <summary>
    /// Writes a new document title into the collection's /Info and replaces the file through a
    /// temporary copy.
    /// </summary>
    public static void Rename(string collectionPath, string title)
    {
        byte[] bytes;
        using (var doc = PdfReader.Open(new MemoryStream(File.ReadAllBytes(collectionPath)), PdfDocumentOpenMode.Modify)!)
        {
            doc.Info.Title = title;
            using var ms = new MemoryStream();
            doc.Save(ms);
            bytes = XmpTextFix.Apply(ms.ToArray());
        }
        // Never write over the file directly: write a temporary copy and move it into place.
        var tmp = collectionPath + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        ReplaceWith(tmp, collectionPath);
    }

    // The collection may be held briefly by a reader, so the replacement is retried a few
    // times before the error is let through.
    internal static void ReplaceWith(string tmp, string path)
    {
        // Up to 21 attempts 50 ms apart, about one second, before the last IOException or
        // UnauthorizedAccessException is thrown.
        for (var tries = 0; ; tries++)
            try
            {
                File.Move(tmp, path, overwrite: true);
                return;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && tries < 20)
            {
                Thread.Sleep(50);
            }
    }

    /// <summary>
    /// The crop box for a stamp's mode. "page" takes the whole page, "crop" the operator's own box
    /// intersected with the page, so a drawing dragged half off the page still yields a valid box,
    /// and any other mode the design's bounds ringed by the margin.
    /// </summary>
    public static System.Windows.Rect BoxFor(IEnumerable<Annotation> design, string mode,
        double marginMm, System.Windows.Size page, System.Windows.Rect crop)
    {
        var pageBox = new System.Windows.Rect(0, 0, page.Width, page.Height);
        System.Windows.Rect box;
        switch (mode)
        {
            case StampLayout.Page:
                return pageBox;
            case StampLayout.Crop:
                box = System.Windows.Rect.Intersect(crop, pageBox);
                if (!box.IsEmpty) return box;
                break;
            default:
                box = Bounds(design);
                // An empty design stays empty; inflating an empty Rect would not give a usable
                // box.
                if (box.IsEmpty) return box;
                // The margin, in millimetres, rings the design's bounds.
                var pad = Math.Max(0, marginMm) * 96.0 / 25.4;
                box.Inflate(pad, pad);
                return box;
        }
        // A crop drag entirely off the page has no intersection: nothing to take.
        return System.Windows.Rect.Empty;
    }

    public static byte[] PreviewPng(IReadOnlyList<Annotation> design, System.Windows.Size page, double pxPerPt = 1.5)
    {
        // The preview keeps page coordinates: items are not moved, and the art page is the full
        // page size.
        var shape = DrawArt(design.Select(a =>
        {
            var c = AnnotationRoundTrip.Deserialize(AnnotationRoundTrip.Serialize(a));
            c.ImagePath = a.ImagePath;   // image art does not survive serialize: carry the path
            return c;
        }).ToList(), page.Width * D, page.Height * D);
        return PdfStamps.RenderPng(shape, pxPerPt);
    }

    static Annotation MovedCopy(Annotation a, System.Windows.Rect box)
    {
        var c = AnnotationRoundTrip.Deserialize(AnnotationRoundTrip.Serialize(a));
        AlignTool.Move(c, -box.X, -box.Y);
        // A callout is a set of points, not a rectangle: move it along with the box.
        c.ShiftCallout(-box.X, -box.Y);
        return c;
    }

    static string Cap(string k)
        => k.Length == 0 ? "Field" : char.ToUpperInvariant(k[0]) + k[1..];

    /// <summary>
    /// The visible ink as a one-page document sized in points: the ink is burnt into the page,
    /// the real markup written as annotations after it, and the page then flattened.
    /// </summary>
    static byte[] DrawArt(IReadOnlyList<Annotation> art, double wPt, double hPt)
    {
        // A blank page of the stamp's size to draw on.
        var blank = new PdfDocument();
        var pg = blank.AddPage();
        pg.Width = XUnit.FromPoint(wPt);
        pg.Height = XUnit.FromPoint(hPt);
        byte[] result;
        using (var ms = new MemoryStream()) { blank.Save(ms); result = ms.ToArray(); }

        // Ink is burnt into the page content first, so real markup written afterwards lies above
        // it; flattening then makes both plain page content.
        var ink = art.Where(a => !PdfMarkupWriter.IsRealMarkup(a)).ToList();
        var markup = art.Where(PdfMarkupWriter.IsRealMarkup).ToList();
        if (ink.Count > 0) result = PdfAnnotationWriter.Burn(result,
            [new PdfAnnotationWriter.PageAnnotations(0, ink)], false);
        // The real objects after the ink.
        if (markup.Count > 0) result = PdfMarkupWriter.Write(result,
            [new PdfMarkupWriter.PageAnnotations(0, markup)]);
        return PdfiumNative.FlattenPages(result, null);
    }

    // === the AcroForm ===

    // ONE font for the widgets, /Helv, registered in the AcroForm dictionary's own resources.
    static PdfReference HelvOf(PdfDocument doc, PdfDictionary form)
    {
        var dr = PdfStamps.Resolve(form.Elements["/DR"]) as PdfDictionary;
        if (dr == null)
        {
            dr = new PdfDictionary(doc);
            form.Elements["/DR"] = dr;
        }
        var fonts = PdfStamps.Resolve(dr.Elements["/Font"]) as PdfDictionary;
        if (fonts == null)
        {
            fonts = new PdfDictionary(doc);
            dr.Elements["/Font"] = fonts;
        }
        // An existing /Helv is reused, so several stamps in one collection share a single font
        // object.
        if (fonts.Elements["/Helv"] is PdfReference r) return r;

        var helv = new PdfDictionary(doc);
        helv.Elements["/Type"] = new PdfName("/Font");
        helv.Elements["/Subtype"] = new PdfName("/Type1");
        helv.Elements["/BaseFont"] = new PdfName("/Helvetica");
        helv.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        doc.Internals.AddObject(helv);
        fonts.Elements["/Helv"] = helv.Reference!;
        return helv.Reference!;
    }

    // The embedded Thai face for widget text, registered beside /Helv in the AcroForm's
    // resources as /SoldadexThai. Null when no Thai font can be embedded.
    static PdfReference? ThaiOf(PdfDocument doc, PdfDictionary form)
    {
        // HelvOf runs first and creates /DR and /Font, which this relies on.
        var fonts = PdfStamps.Resolve((PdfStamps.Resolve(form.Elements["/DR"]) as PdfDictionary)?.Elements["/Font"]) as PdfDictionary;
        const string name = "/SoldadexThai";
        if (fonts!.Elements[name] is PdfReference r) return r;
        var reference = CidFontEmbedder.EnsureFont(doc);
        // Without an embeddable Thai font nothing is registered, and widgets fall back to /Helv.
        if (reference != null) fonts.Elements[name] = reference;
        return reference;
    }

    // Numbers in PDF syntax, independent of the current culture.
    static string N(double v) => PdfObjectCopy.Num(v);

    // === widgets ===

    static PdfDictionary Widget(PdfDocument doc, PdfPage page, PdfReference helv,
                                PdfReference? thai, Annotation f, string name, double hPt)
    {
        var x = f.X * D;
        var w = f.Width * D;
        var h = f.Height * D;
        // Only a tick with a stroke gets a border; other fields have a zero-width border and no
        // /MK colour.
        var hasBorder = f.StampField == "tick" && f.StrokeThickness > 0;
        var borderPt = hasBorder ? f.StrokeThickness * D : 0.0;
        var c = f.Color;

        var widget = new PdfDictionary(doc);
        doc.Internals.AddObject(widget);
        widget.Elements["/Type"] = new PdfName("/Annot");
        widget.Elements["/Subtype"] = new PdfName("/Widget");
        widget.Elements["/FT"] = new PdfName("/Tx");
        // The field name starts with the stamp id, so the stamp's fields can be found and removed.
        widget.Elements["/T"] = new PdfString(name);
        widget.Elements["/F"] = new PdfInteger(4);     // print
        widget.Elements["/P"] = page.Reference!;
        // PDF rects grow UP from the page's bottom edge.
        widget.Elements["/Rect"] = new PdfArray(doc, new PdfItem[]
        {
            new PdfReal(x), new PdfReal(hPt - (f.Y + f.Height) * D),
            new PdfReal(x + w), new PdfReal(hPt - f.Y * D),
        });
        // A tick uses font size 0, which lets the viewer size the text to the box.
        var fs = f.StampField == "tick" ? 0.0 : f.FontSize * D;
        // /Helv is WinAnsi only, so the embedded Thai face is used whenever there is one.
        var daFont = thai != null ? "/SoldadexThai" : "/Helv";
        widget.Elements["/DA"] = new PdfString(
            $"{N(c.R / 255.0)} {N(c.G / 255.0)} {N(c.B / 255.0)} rg {daFont} {N(fs)} Tf");
        // A tick is centred; other fields take the annotation's alignment.
        widget.Elements["/Q"] = new PdfInteger(f.StampField == "tick" ? 1 : PdfMarkupWriter.QOf(f));
        widget.Elements["/V"] = new PdfString("");

        // Border width and colour: only a tick field with a stroke has a border.
        var bs = new PdfDictionary(doc);
        bs.Elements["/W"] = new PdfReal(borderPt);
        widget.Elements["/BS"] = bs;
        var mk = new PdfDictionary(doc);
        if (hasBorder)
        {
            var bc = f.BorderColor;
            mk.Elements["/BC"] = new PdfArray(doc, new PdfItem[] {
                new PdfReal(bc.R / 255.0), new PdfReal(bc.G / 255.0), new PdfReal(bc.B / 255.0) });
        }
        widget.Elements["/MK"] = mk;

        // The appearance stream: the border, if any, and an empty /Tx marked-content block
        // for the viewer to fill.
        var ap = new PdfDictionary(doc);
        doc.Internals.AddObject(ap);
        ap.Elements["/Type"] = new PdfName("/XObject");
        ap.Elements["/Subtype"] = new PdfName("/Form");
        ap.Elements["/BBox"] = new PdfArray(doc, new PdfItem[] {
            new PdfInteger(0), new PdfInteger(0), new PdfReal(w), new PdfReal(h) });
        var apRes = new PdfDictionary(doc);
        var apFonts = new PdfDictionary(doc);
        apFonts.Elements["/Helv"] = helv;
        if (thai != null) apFonts.Elements["/SoldadexThai"] = thai;
        apRes.Elements["/Font"] = apFonts;
        ap.Elements["/Resources"] = apRes;
        var apBody = "";
        if (hasBorder)
        {
            var bc = f.BorderColor;
            apBody = $"{N(bc.R / 255.0)} {N(bc.G / 255.0)} {N(bc.B / 255.0)} RG " +
                     $"{N(borderPt)} w {N(borderPt / 2)} {N(borderPt / 2)} " +
                     $"{N(w - borderPt)} {N(h - borderPt)} re S\n";
        }
        // The body holds only ASCII operators and numbers, so Latin1 writes it byte for byte.
        ap.CreateStream(System.Text.Encoding.Latin1.GetBytes(apBody + "/Tx BMC\nEMC\n"));
        var apDict = new PdfDictionary(doc);
        apDict.Elements["/N"] = ap.Reference!;
        widget.Elements["/AP"] = apDict;
        return widget;
    }

    /// <summary>
    /// Sets the widget's calculate action (/AA /C) to the given JavaScript.
    /// </summary>
    static void SetScript(PdfDocument doc, PdfDictionary w, string js)
    {
        var ecma = new PdfDictionary(doc);
        ecma.Elements["/S"] = new PdfName("/JavaScript");
        ecma.Elements["/JS"] = new PdfString(js,
            js.Any(ch => ch > '~') ? PdfStringEncoding.Unicode : PdfStringEncoding.PDFDocEncoding);
        var aa = new PdfDictionary(doc);
        aa.Elements["/C"] = ecma;
        w.Elements["/AA"] = aa;
    }

    static string Script(PdfDictionary w)
        => ((PdfStamps.Resolve(w.Elements["/AA"]) as PdfDictionary)?.Elements.GetDictionary("/C")
           ?.Elements.GetString("/JS")) ?? "";

    internal static string Js(string s) => JsonSerializer.Serialize(s,
        new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    internal static string DialogScript(string id, string title,
        IReadOnlyList<(string name, string label, bool date, string fmt)> asked)
    {
        // One numbered item per field, each with a static text label left of its input.
        static string Item(int i) => "f" + i.ToString("000", System.Globalization.CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        sb.Append("var soldadexDlg = {\n  v: {},\n  DoDialog: function () { return app.execDialog(this); },\n");
        sb.Append("  initialize: function (dialog) {\n    var d = new Date();\n    dialog.load({");
        for (var i = 0; i < asked.Count; i++)
            sb.Append((i > 0 ? ", " : " ") + Js(Item(i)) + ": " + (asked[i].date ? JsDate(asked[i].fmt, "d") : "\"\""));
        sb.Append(" });\n  },\n  commit: function (dialog) { this.v = dialog.store(); },\n");
        sb.Append("  description: { name: " + Js(title) + ", elements: [ { type: \"view\", elements: [\n");
        for (var i = 0; i < asked.Count; i++)
            sb.Append("    { type: \"view\", align_children: \"align_row\", elements: [ { item_id: " + Js("l" + i.ToString("000", System.Globalization.CultureInfo.InvariantCulture))
                + ", name: " + Js(asked[i].label + ":") + ", type: \"static_text\", width: 160 }, { item_id: " + Js(Item(i)) + ", type: \"edit_text\", width: 180 } ] },\n");
        sb.Append("    { type: \"ok_cancel\" } ] } ] }\n};\n");
        // The dialog opens only when the stamp itself is really being placed; on any other run the
        // field is cleared.
        sb.Append("if (event.source && event.source.forReal && event.source.stampName == " + Js(id) + ") {\n");
        sb.Append("  if (soldadexDlg.DoDialog() == \"ok\") {\n");
        // Some viewers run the script without a document as this, so event.target is used when
        // this has no getField.
        sb.Append("    var soldadexDoc = (typeof this.getField == \"function\") ? this : event.target;\n");
        // The other fields are set by name; the field that runs the script, the last one asked,
        // takes event.value.
        for (var i = 0; i < asked.Count; i++)
            sb.Append(i == asked.Count - 1 ? "    event.value = soldadexDlg.v[" + Js(Item(i)) + "];\n"
                : "    soldadexDoc.getField(" + Js(asked[i].name) + ").value = soldadexDlg.v[" + Js(Item(i)) + "];\n");

        sb.Append("  }\n} else {\n  event.value = \"\";\n}\n");
        return sb.ToString();
    }

    internal static string AcrobatFormat(string fmt)
        => (fmt.StartsWith("th:", StringComparison.Ordinal) ? fmt[3..] : fmt)
            .Replace("bbbb", "yyyy").Replace("bb", "yy");

    /// <summary>
    /// A date format as a JavaScript expression over the Date variable <paramref name="var"/>.
    /// Buddhist years ("bb", "bbbb") and, for a "th:" format, Thai month and day names are built in
    /// the script; every other sequence goes through <c>util.printd</c>.
    /// </summary>
    internal static string JsDate(string fmt, string var)
    {
        static string Arr(IEnumerable<string> xs) => "[" + string.Join(",", xs.Select(Js)) + "]";

        var thai = fmt.StartsWith("th:", StringComparison.Ordinal);
        if (thai) fmt = fmt[3..];

        var parts = new List<string>();
        var literal = new System.Text.StringBuilder();
        void Flush() { if (literal.Length > 0) { parts.Add(Js(literal.ToString())); literal.Clear(); } }
        var th = System.Globalization.CultureInfo.GetCultureInfo("th-TH").DateTimeFormat;

        for (var i = 0; i < fmt.Length;)
        {
            var c = fmt[i];
            var n = 1;
            while (i + n < fmt.Length && fmt[i + n] == c) n++;
            var seq = new string(c, n);
            switch (c)
            {
                // A run of four or more b gives the full Buddhist year, e.g. 2024 gives 2567;
                // shorter runs give its last two digits, padded, e.g. "67".
                case 'b':   // Thai years run 543 ahead
                    Flush();
                    parts.Add(n >= 4
                        ? "(" + var + ".getFullYear() + 543)"
                        : "(\"0\" + ((" + var + ".getFullYear() + 543) % 100)).slice(-2)");
                    break;
                // Only with "th:" and three or more letters are month and day names built from
                // th-TH names; otherwise they go to util.printd.
                case 'm' or 'd' when thai && n >= 3:
                    Flush();
                    parts.Add(c == 'm'
                        ? Arr((n == 3 ? th.AbbreviatedMonthNames : th.MonthNames).Take(12)) + "[" + var + ".getMonth()]"
                        : Arr(n == 3 ? th.AbbreviatedDayNames : th.DayNames) + "[" + var + ".getDay()]");
                    break;
                case 'd' or 'm' or 'y' or 'h' or 'H' or 'M' or 's' or 't':
                    Flush();
                    parts.Add("util.printd(" + Js(seq) + ", " + var + ")");
                    break;
                default:
                    // Any other character, including digits and separators, is copied as literal
                    // text.
                    literal.Append(seq);
                    break;
            }
            i += n;
        }
        Flush();
        // An empty format gives an empty string literal rather than an empty expression.
        return parts.Count == 0 ? "\"\"" : string.Join(" + ", parts);
    }
}
