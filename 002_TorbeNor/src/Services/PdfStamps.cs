/*
 * Turns a multi-page fillable PDF into a list of stamp definitions, then turns one definition back
 * into a finished stamp picture. ReadCollection walks each page and reads its crop box, its text
 * widgets and the JSON metadata stored under MetaKey. It classifies each field from its calculate
 * script with a set of regular expressions, and the metadata can override that result. Template
 * copies one page into its own document, shifted to a zero origin, which matches the field
 * coordinates stored relative to the box origin. Defaults proposes values; Bake strips scripts and
 * appearance text, draws shaped values and flattens; PictureFrom renders and stores a blank stamp
 * in the temp folder.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

public static class PdfStamps
{
    const double K = 4.0 / 3.0; // PDF points -> Win32 DIPs

    /// <summary>Page dictionary key holding the stamp's JSON metadata.</summary>
    internal const string MetaKey = "/SoldadexStamp";

    // ─────────────────────────────────────────────────────────────────────
    // READ: page -> stamp definition
    // ─────────────────────────────────────────────────────────────────────

    public static (string Title, List<PdfStampDef> Stamps) ReadCollection(string path)
    {
        var list = new List<PdfStampDef>();
        string title = Path.GetFileNameWithoutExtension(path);
        // Any exception while opening or walking the document clears the list, so a damaged file
        // yields no stamps rather than a partial set, while the title keeps whatever was read
        // before the failure.
        try
        {
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            // The info dictionary's /Title replaces the file-name title only when it is non-empty.
            var d = (PdfDictionary)doc.Info;
            var t = d.Elements.GetString("/Title");
            if (!string.IsNullOrEmpty(t)) title = t;

            // Names are keyed by the page object's number, so a page without an indirect
            // reference, or one absent from that map, gets the generated name below.
            var names = PdfStampFile.PageNames(doc);
            // Font resources are read once per document and shared by the /DA parsing of every
            // page.
            var fonts = DrFonts(doc);
            for (int n = 0; n < doc.PageCount; n++)
            {
                var page = doc.Pages[n];
                var (x0, y0, w, h) = Box(page);
                // A page with a degenerate box is skipped, but n still counts it, so PageIndex
                // always points at the source page even when some pages produce no stamp.
                if (w <= 0 || h <= 0) continue;

                string name; string descr;
                // Fallback name: '#' plus the first 22 hex digits of a new GUID, so it differs on
                // each read. The description is the title alone for a single-page file, otherwise
                // the title and the 1-based page number; page index 2 gives "Title 3".
                if (page.Reference is { } pr && names.TryGetValue(pr.ObjectNumber, out var nm))
                { name = nm.Name; descr = nm.Descr; }
                else
                { name = "#" + Guid.NewGuid().ToString("N")[..22]; descr = doc.PageCount == 1 ? title : $"{title} {n + 1}"; }

                // Overrides are matched by full field name. Fields missing from meta.fields keep
                // what their script implied, and a page without metadata keeps every field as
                // read.
                var meta = MetaOf(page);
                var fields = Fields(page, x0, y0, fonts);
                if (meta != null)
                    fields = fields.Select(f => meta.fields.TryGetValue(f.Name, out var m) ? Apply(f, m) : f).ToList();
                list.Add(new PdfStampDef(path, n, name, descr, w, h, fields)
                {
                    Design = meta?.design,
                    Layout = StampLayout.Of(meta),
                });
            }
        }
        catch { list.Clear(); }
        return (title, list);
    }

    internal static SoldadexStampMeta? MetaOf(PdfPage page)
    {
        try
        {
            var s = (Resolve(page.Elements[MetaKey]) as PdfString)?.Value;
            return string.IsNullOrEmpty(s) ? null : JsonSerializer.Deserialize<SoldadexStampMeta>(s);
        }
        catch { return null; }
    }

    // Author intent stored in the page metadata overrides what the field's script says.
    static PdfStampField Apply(PdfStampField f, SoldadexStampFieldMeta m)
    {
        // A date whose mode is "auto" becomes AutoDate; an unknown or missing kind falls to Text.
        var kind = m.k switch
        {
            "date" => m.m == "auto" ? PdfStampFieldKind.AutoDate : PdfStampFieldKind.Date,
            "name" => PdfStampFieldKind.AutoName,
            "tick" => PdfStampFieldKind.Tick,
            _ => PdfStampFieldKind.Text,
        };
        // Editable is false whenever the mode is "auto", whatever the kind.
        return f with { Kind = kind, Prompt = m.p, DateFormat = m.f, FontFamily = m.fam, Bold = m.b, Editable = m.m != "auto", Group = m.g, Single = m.s, Mark = m.mk };
    }

    // /AcroForm/DR/Font: the document's font resources, addressable by what the field
    // /DA strings call them.
    static Dictionary<string, string> DrFonts(PdfDocument doc)
    {
        // Ordinal keys keep the exact resource names, so Da can look up a /DA token such as
        // "/Helv" verbatim.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // /AcroForm, /DR and /Font are resolved one level at a time; a missing or non-dictionary
        // level anywhere leaves fonts null and the map empty.
        var fonts = Resolve(Resolve(Resolve(doc.Internals.Catalog.Elements["/AcroForm"])
            is PdfDictionary afd ? Resolve(afd.Elements["/DR"]) : null) is PdfDictionary dr ? Resolve(dr.Elements["/Font"]) : null) as PdfDictionary;
        if (fonts != null)
            foreach (var key in fonts.Elements.Keys)
                if (Resolve(fonts.Elements[key]) is PdfDictionary f)
                    map[key] = f.Elements.GetName("/BaseFont") is string b && b.Length > 1 ? b[1..] : key.TrimStart('/');
        return map;
    }

    static (double X, double Y, double W, double H) Box(PdfPage page)
    {
        // The crop box is preferred; the media box is used when the crop box is absent or empty.
        var box = page.Elements.GetRectangle("/CropBox");
        if (box is null || box.IsEmpty) box = page.Elements.GetRectangle("/MediaBox");
        // Min and Abs make the result independent of corner order: a box [110 70 10 20] gives
        // origin (10, 20), width 100 and height 50.
        return (Math.Min(box.X1, box.X2), Math.Min(box.Y1, box.Y2),
                Math.Abs(box.X2 - box.X1), Math.Abs(box.Y2 - box.Y1));
    }

    static List<PdfStampField> Fields(PdfPage page, double x0, double y0, Dictionary<string, string> fonts)
    {
        var list = new List<PdfStampField>();
        // A page without an /Annots array has no fields.
        if (Resolve(page.Elements["/Annots"]) is not PdfArray annots) return list;
        // Only widgets whose field type is text (/Tx) count, and that type may be inherited from a
        // parent field.
        var widgets = annots.Elements.Select(Resolve)
            .OfType<PdfDictionary>().Where(w => w.Elements.GetName("/Subtype") == "/Widget"
                && Inherited(w, "/FT") is PdfName { Value: "/Tx" }).ToList();

        // Dialog questions are scanned across every widget: a field without a script
        // of its own takes the label and date format from the first widget declaring it.
        var sibDate = new Dictionary<string, (string Label, bool Date, string Fmt)>(StringComparer.Ordinal);
        // TryAdd keeps the first widget's entry when several dialogs name the same field.
        foreach (var w in widgets)
            foreach (var (fname, dl) in DialogFields(Script(w)))
                sibDate.TryAdd(fname, dl);

        foreach (var w in widgets)
        {
            // A widget without a usable /Rect has no position and is dropped.
            if (w.Elements.GetRectangle("/Rect") is not { } rect || rect.IsEmpty) continue;
            var full = FullName(w);
            var (kind, prompt, fmt) = KindOf(full, Script(w));
            // Only a field that its own script left as Fixed takes another widget's dialog
            // question. A non-date question makes it Text with an empty format; a date question
            // makes it Date with the format the dialog assigned.
            if (kind == PdfStampFieldKind.Fixed && sibDate.TryGetValue(full, out var sib))
            {
                if (!sib.Date) { prompt = sib.Label; fmt = ""; kind = PdfStampFieldKind.Text; }
                else
                {
                    prompt = sib.Label;
                    string dfmt = sib.Fmt;
                    fmt = dfmt; kind = PdfStampFieldKind.Date;
                }
            }
            // /DA, /Q and /V may sit on a parent field, so each is read through Inherited. A
            // missing /DA parses as size 0, black, Arial.
            var (fs, color, family, bold) = Da((Inherited(w, "/DA") as PdfString)?.Value ?? "", fonts);
            // Q is the quadding that ValueRun reads: 1 centred, 2 right, anything else left.
            int q = Inherited(w, "/Q") is PdfInteger qInt ? qInt.Value : 0;
            string stored = (Inherited(w, "/V") as PdfString)?.Value ?? "";
            // Positions are stored relative to the box origin, so they line up with the page that
            // Template moves to (0, 0).
            list.Add(new PdfStampField(full, kind, prompt, fmt,
                Math.Min(rect.X1, rect.X2) - x0, Math.Min(rect.Y1, rect.Y2) - y0,
                Math.Abs(rect.X2 - rect.X1), Math.Abs(rect.Y2 - rect.Y1),
                fs, color, family, bold, q, stored, BorderOf(w)));
        }
        return list;
    }

    // Border width from /BS/W, else the /Border array's third element, else 1.
    static double BorderOf(PdfDictionary w)
    {
        // A /BS dictionary with any /W entry wins, even a non-numeric one, which Num turns into 0.
        if (Resolve(w.Elements["/BS"]) is PdfDictionary bs && Resolve(bs.Elements["/W"]) is { } bw)
            return Num(bw);
        if (Resolve(w.Elements["/Border"]) is PdfArray b && b.Elements is { Count: >= 3 })
            return Num(b.Elements[2]);
        return 1;
    }

    /// <summary>
    /// Integer, real and long integer values become doubles; anything else, null included, gives 0.
    /// </summary>
    static double Num(PdfItem? i) => Resolve(i) switch
    { PdfInteger x => x.Value, PdfReal x => x.Value, PdfLongInteger x => x.Value, _ => 0 };

    static PdfItem? Inherited(PdfDictionary d, string key)
    {
        // Walks upward through /Parent and returns the nearest value found. The 16-level cap ends
        // the walk on deep or cyclic parent chains.
        for (int depth = 0; d != null && depth < 16; depth++)
        {
            if (d.Elements[key] is { } v) return Resolve(v);
            d = Resolve(d.Elements["/Parent"]) as PdfDictionary;
        }
        return null;
    }

    static string FullName(PdfDictionary d)
    {
        var parts = new List<string>();
        // Partial names are prepended while climbing, so widget "b" under parent "a" gives "a.b".
        // An empty or missing /T adds nothing.
        for (int depth = 0; d != null && depth < 16; depth++)
        {
            if ((Resolve(d.Elements["/T"]) as PdfString)?.Value is { Length: > 0 } t) parts.Insert(0, t);
            d = Resolve(d.Elements["/Parent"]) as PdfDictionary;
        }
        return string.Join(".", parts);
    }

    /// <summary>The JavaScript of the widget's /AA calculate (/C) action, or empty.</summary>
    static string Script(PdfDictionary w)
    {
        // /AA may be inherited from the parent field. Only the calculate action's /JS is read,
        // either as a string or as a stream whose decoded bytes are taken as Latin-1.
        var js = Inherited(w, "/AA") is PdfDictionary aa
            && Resolve(aa.Elements["/C"]) is PdfDictionary c
            ? Resolve(c.Elements["/JS"]) : null;
        return js switch
        {
            PdfString str => str.Value,
            PdfDictionary { Stream: { } s } => System.Text.Encoding.Latin1.GetString(s.UnfilteredValue),
            _ => "",
        };
    }

    /// <summary>
    /// Patterns that KindOf and DialogFields apply to field scripts. Each captures its quoted value
    /// in group 1, except Marker, whose group 1 is Text or Date and group 2 the default text.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Marker =
        new(@"\$\$\$InteractiveField:(Text|Date)\s*,\s*""([^""]*)""", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex DefText =
        new(@"DefText:\s*""([^""]*)""", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex Printd =
        new(@"util\.printd\(\s*[""']([^""']+)[""']\s*,\s*new\s+Date\s*\(\s*\)", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex Question =
        new(@"cQuestion\s*:\s*[""']([^""']*)[""']", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex StrFmt =
        new(@"\bstrFmt\s*:\s*""([^""]+)""", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex AfDate =
        new(@"AFDate_FormatEx\(\s*[""']([^""']+)[""']\s*\)", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex DialogItem =
        new(@"item_id:\s*""([^""]+)""\s*,\s*type:\s*""edit_text""", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex DialogLabel =
        new(@"name:\s*""([^""]*)""\s*,\s*type:\s*""static_text""", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Captures the body of an aStrFmts array of double-quoted strings; DialogFields splits it into
    /// single formats.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex DialogFormats =
        new(@"aStrFmts:\s*\[\s*((?:""[^""]*""\s*,\s*)*(?:""[^""]*""\s*)?)\]", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Field name -> (question label, date?, format): the execDialog blocks of one
    /// widget's JS. Dates take their formats positionally from aStrFmts.</summary>
    internal static Dictionary<string, (string Label, bool Date, string Fmt)> DialogFields(string js)
    {
        var result = new Dictionary<string, (string, bool, string)>(StringComparer.Ordinal);
        if (!js.Contains("execDialog", StringComparison.Ordinal)) return result;
        // Only the first aStrFmts array in the script is used.
        var formats = DialogFormats.Match(js) is { Success: true } fm
            ? System.Text.RegularExpressions.Regex.Matches(fm.Groups[1].Value, "\"([^\"]*)\"").Select(x => x.Groups[1].Value).ToList()
            : [];
        // di counts date items only, so formats are assigned by position among dates. With formats
        // ["a", "b"] and items text, date, date, the dates get "a" and "b" and the text item gets
        // none.
        int di = 0;
        foreach (System.Text.RegularExpressions.Match item in DialogItem.Matches(js))
        {
            // The label is the last static_text name anywhere before the item, with trailing
            // colons and every ampersand removed; without one, the item id serves.
            var before = js[..item.Index];
            var labels = DialogLabel.Matches(before);
            string label = labels.Count > 0 ? labels[^1].Groups[1].Value.TrimEnd(':').Replace("&", "") : item.Groups[1].Value;
            // The item is a date only when "DateEdit: true" appears between it and the next
            // closing brace. With no brace after it, close is -1 and the item is text.
            int close = js.IndexOf('}', item.Index);
            bool date = close > 0 && js[item.Index..close].Contains("DateEdit: true", StringComparison.Ordinal);
            // A date past the end of the format list falls back to "dd mmm yyyy".
            string fmt = date ? (di < formats.Count ? formats[di] : "dd mmm yyyy") : "";
            if (date) di++;
            // A repeated item id keeps its first entry, but a repeated date still advances di.
            result.TryAdd(item.Groups[1].Value, (label, date, fmt));
        }
        return result;
    }

    internal static (PdfStampFieldKind Kind, string Prompt, string Fmt) KindOf(string name, string js)
    {
        // The prompt fallback is the name's tail after its last '#', minus an "ia" prefix when
        // more follows: "x#iaAmount" gives "Amount", while "ia" alone stays "ia".
        string suffix = name;
        int dot = suffix.LastIndexOf('#');
        if (dot >= 0) suffix = suffix[(dot + 1)..];
        if (suffix.StartsWith("ia", StringComparison.Ordinal) && suffix.Length > 2) suffix = suffix[2..];

        // The checks run in a fixed order and the first match decides, so an explicit field marker
        // outranks any date or identity code in the same script.
        if (Marker.Match(js) is { } m && m.Success)
        {
            // An empty quoted default falls back to the suffix. A Date marker takes its format
            // from a DefText entry, otherwise "dd mmm yyyy".
            string defText = m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : suffix;
            if (m.Groups[1].Value == "Date")
                return (PdfStampFieldKind.Date, defText, DefText.Match(js) is { Success: true } d ? d.Groups[1].Value : "dd mmm yyyy");
            return (PdfStampFieldKind.Text, defText, "");
        }
        if (Printd.Match(js) is { Success: true } pd)
            return (PdfStampFieldKind.AutoDate, suffix, pd.Groups[1].Value);
        // An AFDate_FormatEx format counts as automatic only when the script creates a Date
        // without a dialog. Dialog scripts go on to the checks below.
        if (js.Contains("new Date", StringComparison.Ordinal) && !js.Contains("execDialog", StringComparison.Ordinal)
            && AfDate.Match(js) is { Success: true } af)
            return (PdfStampFieldKind.AutoDate, suffix, af.Groups[1].Value);
        if (js.Contains("identity.name", StringComparison.Ordinal)
            || js.Contains("identity.loginName", StringComparison.Ordinal))
            return (PdfStampFieldKind.AutoName, suffix, "");
        if (js.Contains("app.response", StringComparison.Ordinal))
            return (PdfStampFieldKind.Text, Question.Match(js) is { Success: true } q ? q.Groups[1].Value : suffix, "");
        // A dialog that creates a Date gives an editable Date labelled "Date" only when a strFmt
        // is found; without one, the field ends as Fixed.
        if (js.Contains("execDialog", StringComparison.Ordinal) && js.Contains("new Date", StringComparison.Ordinal))
            if (StrFmt.Match(js) is { Success: true } sf)
                return (PdfStampFieldKind.Date, "Date", sf.Groups[1].Value);
        // Fixed fields keep their stored value, though Fields may still turn them into Text or
        // Date from a sibling's dialog.
        return (PdfStampFieldKind.Fixed, suffix, "");
    }

    /// <summary>Reads the font size, text color and font family out of a /DA default appearance string.</summary>
    internal static (double Size, Color Color, string Family, bool Bold) Da(string da, Dictionary<string, string> fonts)
    {
        // Channels are clamped to 0..1 before scaling, so 0.5 gives 128 and 1.2 gives 255.
        byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
        var tok = da.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // Operands come before their operator, so each case reads the tokens just before it; an
        // index out of range or a non-numeric token reads as 0.
        double Num(int i) => i >= 0 && i < tok.Length && double.TryParse(tok[i], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        double size = 0;
        Color color = Colors.Black;
        string family = "Arial";
        bool bold = false;
        // Later operators overwrite earlier ones, so the last Tf and the last colour win. In
        // "/Helv 12 Tf 0 0 1 rg", Tf at index 2 sets size 12 and looks up "/Helv", and rg at index
        // 6 gives blue (0, 0, 255).
        for (int i = 0; i < tok.Length; i++)
        {
            switch (tok[i])
            {
                case "Tf":
                    size = Num(i - 1);
                    if (i >= 2 && tok[i - 2].StartsWith('/'))
                        (family, bold) = FamilyOf(fonts.TryGetValue(tok[i - 2], out var bf) ? bf : tok[i - 2].TrimStart('/'));
                    break;
                case "rg": color = Color.FromRgb(B(Num(i - 3)), B(Num(i - 2)), B(Num(i - 1))); break;
                case "g": var g = B(Num(i - 1)); color = Color.FromRgb(g, g, g); break;
                case "k":
                    var c = Num(i - 4); var m = Num(i - 3); var y = Num(i - 2); var kk = Num(i - 1);
                    // Each RGB channel is (1 − ink)(1 − k), so "0 1 1 0 k" gives pure red.
                    color = Color.FromRgb(B((1 - c) * (1 - kk)), B((1 - m) * (1 - kk)), B((1 - y) * (1 - kk)));
                    break;
            }
        }
        return (size, color, family, bold);
    }

    /// <summary>PDF BaseFont name (optionally ABCDEF+ subset tagged) -> family + bold: the common
    /// Core14 names map to their platform equivalents; every other name is its own
    /// family.</summary>
    internal static (string Family, bool Bold) FamilyOf(string baseFont)
    {
        // A six-character subset tag and '+' are stripped: "ABCDEF+Arial-BoldMT" becomes
        // "Arial-BoldMT", which is bold with stem "Arial".
        string n = baseFont.Length > 7 && baseFont[6] == '+' ? baseFont[7..] : baseFont;
        bool bold = n.Contains("Bold", StringComparison.OrdinalIgnoreCase);
        string stem = n.Split('-', ',')[0];
        // Other stems get a space at each lower-to-upper case change and lose every "MT", so
        // "BookFaceMT" becomes "Book Face"; an empty result falls back to Arial.
        string family = stem.ToLowerInvariant() switch
        {
            "helv" or "helvetica" or "arialmt" or "arial" => "Arial",
            "times" or "timesnewroman" or "timesnewromanps" or "timesnewromanpsmt" or "times-roman" => "Times New Roman",
            "cour" or "courier" or "couriernew" or "couriernewpsmt" => "Courier New",
            _ => System.Text.RegularExpressions.Regex.Replace(stem, "(?<=[a-z])(?=[A-Z])", " ").Replace("MT", "").Trim(),
        };
        return (family.Length == 0 ? "Arial" : family, bold);
    }

    /// <summary>
    /// Follows one indirect reference; direct objects and null pass through unchanged.
    /// </summary>
    internal static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;

    // ─────────────────────────────────────────────────────────────────────
    // TEMPLATE: one stamp page as a standalone fillable PDF
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>One stamp of a collection as a standalone fillable PDF.</summary>
    public static byte[] Template(PdfStampDef def)
    {
        // The collection is opened only for import and the page is copied into a new document, so
        // the source file is only read.
        using var src = PdfReader.Open(def.CollectionPath, PdfDocumentOpenMode.Import);
        var work = new PdfDocument();
        var page = work.AddPage(src.Pages[def.PageIndex]);
        // The stamp metadata travels with the page.
        if (Resolve(src.Pages[def.PageIndex].Elements[MetaKey]) is PdfString ms)
            page.Elements[MetaKey] = new PdfString(ms.Value, PdfStringEncoding.Unicode);

        // Normalize to x0=y0=0 boxes so export/print/preview can trust the geometry.
        var (x0, y0, w, h) = Box(page);
        // Only a box off the origin is moved. For a crop box [10 20 110 70], the content is
        // wrapped in q ... Q with a translation of (-10, -20), and a widget Rect [30 40 80 60]
        // becomes [20 20 70 40].
        if (Math.Abs(x0) > 1e-6 || Math.Abs(y0) > 1e-6)
        {
            string m = $"1 0 0 1 {PdfObjectCopy.Num(-x0)} {PdfObjectCopy.Num(-y0)} cm\n";
            byte[] old = PdfPictureForm.Contents(page);
            byte[] newC = [.. System.Text.Encoding.Latin1.GetBytes("q " + m), .. old, .. System.Text.Encoding.Latin1.GetBytes("\nQ\n")];
            // The old /Contents entry is replaced by a single new indirect stream that holds the
            // wrapped bytes.
            page.Elements.Remove("/Contents");
            var ns = new PdfDictionary(work);
            work.Internals.AddObject(ns);
            ns.CreateStream(newC);
            page.Elements["/Contents"] = ns.Reference;

            // Every annotation with a rectangle moves by the same offset, which keeps the fields
            // on top of the moved artwork.
            if (Resolve(page.Elements["/Annots"]) is PdfArray an)
                foreach (var item in an.Elements)
                    if (Resolve(item) is PdfDictionary w2 && w2.Elements.GetRectangle("/Rect") is { } r2 && !r2.IsEmpty)
                        w2.Elements["/Rect"] = new PdfArray(work, new PdfItem[]
                        {
                            new PdfReal(r2.X1 - x0), new PdfReal(r2.Y1 - y0),
                            new PdfReal(r2.X2 - x0), new PdfReal(r2.Y2 - y0),
                        });
        }
        // The new media box covers exactly the old crop area. The crop box and rotation are
        // removed, so the page is drawn unrotated at the origin.
        page.Elements["/MediaBox"] = new PdfArray(work, new PdfItem[] { new PdfInteger(0), new PdfInteger(0), new PdfReal(w), new PdfReal(h) });
        page.Elements.Remove("/CropBox");
        page.Elements.Remove("/Rotate");

        using var ms2 = new MemoryStream();
        // false leaves the MemoryStream open so ToArray can read it.
        work.Save(ms2, false);
        return ms2.ToArray();
    }

    // defaults per field kind; `now` drives the auto-filled date fields.
    public static Dictionary<string, string> Defaults(PdfStampDef def, DateTime now)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Fixed and any other unlisted kind fall to the stored /V, which reproduces the value read
        // from the collection.
        foreach (var f in def.Fields)
            d[f.Name] = f.Kind switch
            {
                PdfStampFieldKind.Date or PdfStampFieldKind.AutoDate => FormatDate(now, f.DateFormat),
                PdfStampFieldKind.AutoName => IdentityService.AuthorName,
                PdfStampFieldKind.Text or PdfStampFieldKind.Tick => "",
                _ => f.Stored,
            };
        return d;
    }

    public static byte[] Bake(byte[] template, PdfStampDef def, IReadOnlyDictionary<string, string> values)
    {
        // The template should come from the same def, because widgets are matched to fields by
        // full name and values are drawn at def's field coordinates.
        using var doc = PdfReader.Open(new MemoryStream(template, false), PdfDocumentOpenMode.Modify);
        var page = doc.Pages[0];
        var annots = Resolve(page.Elements["/Annots"]) as PdfArray;

        // Prepare every widget first: drop the scripts, clear /V and the appearance
        // text, and shape each value for drawing by our own text writer.
        var runs = new List<ShapedTextWriter.Run>();
        if (annots != null)
            foreach (var item in annots.Elements)
            {
                if (Resolve(item) is not PdfDictionary w || w.Elements.GetName("/Subtype") != "/Widget") continue;
                // FullName is recomputed for each widget, and the first definition with that name
                // wins.
                var f = def.Fields.FirstOrDefault(x => x.Name == FullName(w));
                // The /AA scripts are removed from every widget, Fixed and unmatched ones
                // included, so the saved page carries none of them.
                w.Elements.Remove("/AA");
                // Fixed and unmatched widgets keep their value and appearance exactly as in the
                // template.
                if (f == null || f.Kind == PdfStampFieldKind.Fixed) continue;
                ClearValue(w);
                string value = values.TryGetValue(f.Name, out var v) ? v : "";
                // An empty or missing value leaves the widget cleared and draws nothing.
                if (value.Length == 0) continue;
                // A value that no face can cover yields no run and is dropped.
                if (ValueRun(f, value) is { } run) runs.Add(run);
            }

        // NeedAppearances would make viewers overwrite our APs.
        doc.Internals.Catalog.Elements.Remove("/AcroForm");

        // The document is saved first because the runs are written onto the saved bytes.
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        byte[] pdf = ms.ToArray();

        if (runs.Count > 0)
            pdf = ShapedTextWriter.WriteRuns(pdf, runs);

        return PdfiumNative.FlattenPages(pdf);
    }

    /// <summary>Empties /V and the text between the normal appearance's /Tx BMC and EMC.</summary>
    static void ClearValue(PdfDictionary w)
    {
        // /V is emptied even when the widget has no appearance stream.
        w.Elements["/V"] = new PdfString("");
        if (Resolve(w.Elements["/AP"]) is PdfDictionary ap && Resolve(ap.Elements["/N"]) is PdfDictionary strm && strm.Stream != null)
        {
            string content = System.Text.Encoding.Latin1.GetString(strm.Stream.UnfilteredValue);
            // Only the first /Tx BMC ... EMC pair is emptied; if either marker is missing, the
            // stream is left as it was.
            int b = content.IndexOf("/Tx BMC", StringComparison.Ordinal);
            int e = b < 0 ? -1 : content.IndexOf("EMC", b + 7, StringComparison.Ordinal);
            if (b < 0 || e < 0) return;
            string stripped = content[..b] + "/Tx BMC\nEMC\n" + content[(e + 3)..];
            // The replacement bytes are stored unencoded, so the filter entries are removed to
            // match.
            strm.Elements.Remove("/Filter");
            strm.Elements.Remove("/DecodeParms");
            strm.Stream.Value = System.Text.Encoding.Latin1.GetBytes(stripped);
        }
    }

    /// <summary>Shapes an author value for its field's font/border geometry; null
    /// when no face covers it.</summary>
    internal static ShapedTextWriter.Run? ValueRun(PdfStampField f, string value)
    {
        byte[]? face = FaceFor(f.FontFamily, f.Bold, value);
        if (face is null) return null;
        // Shaping that reports no units per em or no glyphs gives no run.
        if (ThaiShaper.Shape(face, value) is not { UnitsPerEm: > 0 } shaped || shaped.Glyphs.Count == 0) return null;
        double adv = shaped.Glyphs.Sum(g => (double)g.XAdvance) / shaped.UnitsPerEm;
        double bd = f.Border;
        // A /DA size of 0 means automatic: the smaller of the height less two borders and the size
        // that fits the width less four borders, at least 1, floored to hundredths. For W 100, H
        // 20, border 1 and a text width of 5 ems, that is min(18, 96/5 = 19.2) = 18.
        double fs = f.FontSize > 0 ? f.FontSize
            : Math.Floor(Math.Max(1, Math.Min(f.H - 2 * bd, adv > 0 ? (f.W - 4 * bd) / adv : f.H - 2 * bd)) * 100) / 100;
        double w = adv * fs;
        // /Q picks the horizontal start.
        double x = f.Q switch { 1 => (f.W - w) / 2, 2 => f.W - 2 * bd - w, _ => 2 * bd };
        // The baseline sits 0.29 em below the vertical centre, which is 4.78 in the example.
        double y = f.H / 2 - 0.29 * fs;
        return new ShapedTextWriter.Run(0, value, shaped, face, f.X + x, f.Y + y, fs, f.Color);
    }

    /// <summary>Per-face cache, keyed by family+bold.</summary>
    static readonly Dictionary<(string Family, bool Bold), byte[]?> Faces = new();

    /// <summary>The selected family when it embeds and covers the text; else the
    /// bundled face (Sarabun Bold when bold is wanted); else Segoe UI Symbol or
    /// Segoe UI when they cover it; finally the selected family or the bundled face.</summary>
    internal static byte[]? FaceFor(string family, bool bold, string text)
    {
        var two = LoadFace(family, bold);
        if (two != null && Covers(two, text)) return two;
        // A bold request replaces the default bundled face with the bold file in the app's fonts
        // folder, provided that file exists and can be read.
        var bundled = CidFontEmbedder.FontBytes;
        if (bold)
        {
            string p = Path.Combine(AppContext.BaseDirectory, "fonts", "Sarabun", "Sarabun-Bold.ttf");
            if (File.Exists(p)) try { bundled = File.ReadAllBytes(p); } catch { }
        }
        if (bundled != null && Covers(bundled, text)) return bundled;
        foreach (var fam in new[] { "Segoe UI Symbol", "Segoe UI" })
            if (LoadFace(fam, bold) is { } any && Covers(any, text))
                return any;
        // When no face covers every character, the requested family is returned if it loaded,
        // otherwise the bundled face, which may be null.
        return two ?? bundled;
    }

    static byte[]? LoadFace(string family, bool bold)
    {
        // The lock guards the shared cache. Failures are cached as null too, so a family that
        // cannot load is not tried again.
        lock (Faces)
        {
            if (Faces.TryGetValue((family, bold), out var hit)) return hit;
            try
            {
                // Only the weight follows the bold flag; style and stretch are always normal.
                var wpf = new Typeface(new FontFamily(family), System.Windows.FontStyles.Normal,
                    bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                    System.Windows.FontStretches.Normal);
                // Only a face whose family names include the requested family is taken.
                if (wpf.TryGetGlyphTypeface(out var gt)
                    && System.Linq.Enumerable.Any(gt.FamilyNames.Values,
                        n => string.Equals(n, family, StringComparison.OrdinalIgnoreCase)))
                    using (var s = gt.GetFontStream())
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        // What ToEmbeddable returns, null included, is cached and served to later
                        // lookups.
                        return Faces[(family, bold)] = CidFontEmbedder.ToEmbeddable(ms.ToArray());
                    }
            }
            catch { }
            return Faces[(family, bold)] = null;
        }
    }

    static bool Covers(byte[] ttf, string text)
    {
        try
        {
            // Glyph ID 0 is the TrueType missing-glyph slot, so a single zero glyph means the face
            // lacks a character. Empty shaping results and exceptions count as not covered.
            if (ThaiShaper.Shape(ttf, text) is { Glyphs.Count: > 0 } r)
                return r.Glyphs.All(g => g.GlyphId != 0);
        }
        catch { }
        return false;
    }

    // Renders the first page through PDFium to a PNG.
    public static byte[]? RenderPng(byte[] pdf, double pxPerPt = 4.0)
    {
        if (!PdfiumNative.TryOpenDocument(pdf, out var doc, out var pin)) return null;
        try
        {
            var px = PdfiumNative.RenderPage(doc, 0, pxPerPt, out int w, out int h, false);
            if (px is null) return null;
            // The DPI works out to 72 × pxPerPt (288 for the default 4), so the PNG's physical
            // size equals the page size in points. Pixels are BGRA with a stride of 4 bytes per
            // pixel.
            var src = System.Windows.Media.Imaging.BitmapSource.Create(w, h,
                96 * pxPerPt * 72 / 96, 96 * pxPerPt * 72 / 96,
                System.Windows.Media.PixelFormats.Bgra32, null, px, w * 4);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }
        finally { PdfiumNative.CloseDocument(doc, pin); }
    }

    /// <summary>Blank picture of a collection's first stamp: its template flattened,
    /// rendered and stored. (null, 0) when the file holds no stamp.</summary>
    public static (string? Path, double WidthPt) PictureFrom(string pdfPath)
    {
        var cols = ReadCollection(pdfPath).Stamps;
        if (cols.Count == 0) return (null, 0);
        // Template reads only the path and page index, so clearing Fields on this copy leaves the
        // page content unchanged.
        var def = cols[0] with { Fields = [] };
        var template = Template(def);
        byte[] baked, png;
        // Flattening and rendering both go through PDFium, so they run together under the shared
        // PdfiumLock.
        lock (PdfRenderService.PdfiumLock)
        {
            baked = PdfiumNative.FlattenPages(template);
            png = RenderPng(baked);
        }
        return (Store(baked, png), def.WidthPt);
    }

    /// <summary>Persists the picture and its preview; returns the PDF path.</summary>
    public static string Store(byte[] baked, byte[]? png)
    {
        string dir = Path.Combine(Path.GetTempPath(), "torbeNor", "stamps");
        Directory.CreateDirectory(dir);
        // Each call writes a new GUID-named file under torbeNor\stamps in the temp folder; nothing
        // here deletes these files.
        string path = Path.Combine(dir, "stamp_" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, baked);
        // The preview goes to the path PdfPictureForm.PreviewPath derives from the PDF path, and
        // it is skipped when rendering returned null.
        if (png != null) File.WriteAllBytes(PdfPictureForm.PreviewPath(path), png);
        return path;
    }

    readonly static CultureInfo ThaiNames = MakeThai();
    static CultureInfo MakeThai()
    {
        // GetCultureInfo returns a read-only culture, so it is cloned before the calendar is
        // changed. With the Gregorian calendar, month and day names stay Thai while 'b' adds the
        // Buddhist Era offset itself.
        var c = (CultureInfo)CultureInfo.GetCultureInfo("th-TH").Clone();
        c.DateTimeFormat.Calendar = new GregorianCalendar();
        return c;
    }

    /// <summary>Acrobat picture clause syntax; a leading "th:" switches month/day
    /// names to Thai. "b" gives the Buddhist Era year.</summary>
    public static string FormatDate(DateTime when, string format)
    {
        if (string.IsNullOrEmpty(format)) format = "dd mmm yyyy";
        bool thai = format.StartsWith("th:", StringComparison.Ordinal);
        if (thai) format = format[3..];
        var culture = thai ? ThaiNames : CultureInfo.GetCultureInfo("en-US");

        var sb = new System.Text.StringBuilder();
        int i = 0;
        // The format is read as runs of one repeated character, and each run is formatted by its
        // letter and length: "dd mmm yyyy" splits into "dd", " ", "mmm", " ", "yyyy".
        while (i < format.Length)
        {
            char c = format[i];
            int n = 1;
            while (i + n < format.Length && format[i + n] == c) n++;
            // For d and m: one letter gives no padding, two pad to two digits, three give the
            // short name, four or more the full name. y and b give two digits below four letters;
            // b adds 543. m is month and M minute; h turns hours 0 and 12 into 12; a single t
            // gives the first character of the AM/PM designator. Any other run is copied
            // unchanged.
            string piece = c switch
            {
                'd' => n == 1 ? when.Day.ToString(culture) : n == 2 ? when.Day.ToString("00", culture) : n == 3 ? when.ToString("ddd", culture) : when.ToString("dddd", culture),
                'm' => n == 1 ? when.Month.ToString(culture) : n == 2 ? when.Month.ToString("00", culture) : n == 3 ? when.ToString("MMM", culture) : when.ToString("MMMM", culture),
                'y' => n >= 4 ? when.Year.ToString("0000", CultureInfo.InvariantCulture) : (when.Year % 100).ToString("00", CultureInfo.InvariantCulture),
                'b' => n >= 4 ? (when.Year + 543).ToString(CultureInfo.InvariantCulture) : ((when.Year + 543) % 100).ToString("00", CultureInfo.InvariantCulture),
                'H' => n >= 2 ? when.Hour.ToString("00", culture) : when.Hour.ToString(culture),
                'h' => n >= 2 ? (when.Hour % 12 == 0 ? 12 : when.Hour % 12).ToString("00", culture) : (when.Hour % 12 == 0 ? 12 : when.Hour % 12).ToString(culture),
                'M' => n >= 2 ? when.Minute.ToString("00", culture) : when.Minute.ToString(culture),
                's' => n >= 2 ? when.Second.ToString("00", culture) : when.Second.ToString(culture),
                't' => n >= 2 ? when.ToString("tt", culture) : when.ToString("tt", culture)[..1],
                _ => new string(c, n),
            };
            sb.Append(piece);
            i += n;
        }
        return sb.ToString();
    }
}
