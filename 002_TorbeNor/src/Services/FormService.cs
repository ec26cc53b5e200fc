using System.Text;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

// -----------------------------------------------------------------------------------------------
//  FormService — the values of form fields, not their layout (that is FormAuthorService).
//
//  Fields are read and filled by their full name; form data goes out and comes in as XFDF (one
//  set of values) or CSV (a header row of field names, then one row of values a filled copy); a
//  field's place among the page's annotations is its stacking and, when the page says so, its tab
//  order. กรอกฟอร์ม นำเข้า/ส่งออกข้อมูลฟอร์ม และลำดับช่องบนหน้า
// -----------------------------------------------------------------------------------------------

public static class FormService
{
    static readonly XNamespace Xfdf = "http://ns.adobe.com/xfdf/";

    // ================================================================== APPEARANCE

    /// <summary>
    /// How far a field's content keeps in from its edge, in points: the width of the border it
    /// draws (/BS /W, else the third number of /Border, else 1), twice that for a bevelled or inset
    /// border, which draws a second band inside; 0 when it has no border colour and draws none.
    /// </summary>
    public static double AutoInsetPt(PdfDictionary widget)
    {
        var bc = widget.Elements.GetDictionary("/MK")?.Elements.GetArray("/BC");
        if (bc is null || bc.Elements.Count == 0) return 0;
        var bs = widget.Elements.GetDictionary("/BS");
        double width = bs is not null && bs.Elements.ContainsKey("/W") ? bs.Elements.GetReal("/W")
            : widget.Elements.GetArray("/Border") is { Elements.Count: >= 3 } border ? border.Elements.GetReal(2) : 1;
        return bs?.Elements.GetName("/S") is "/B" or "/I" ? width * 2 : width;
    }

    /// <summary>
    /// After a field's box, font, colours or value changed: the drawn appearance of every text and
    /// choice field is dropped and the form asks the viewer to draw them again from the fields' own
    /// entries (/NeedAppearances), as for the fields FormAuthorService adds. Check boxes and radio
    /// buttons keep theirs, which are drawn a state each. The bytes as they were without a form.
    /// </summary>
    public static byte[] RedrawAppearances(byte[] bytes) => Change(bytes, doc =>
    {
        if (AcroForm(doc) is not { } form) return false;
        foreach (PdfPage page in doc.Pages)
            foreach (var widget in WidgetsOf(page))
                if (Inherited(widget, "/FT") is PdfName { Value: "/Tx" or "/Ch" })
                    widget.Elements.Remove("/AP");
        form.Elements.SetBoolean("/NeedAppearances", true);
        return true;
    });

    // ================================================================== VALUES

    /// <summary>
    /// Every field that holds a value — text, choice, check box and radio group; not push buttons
    /// or signatures — with its full name and its value as text: a check box or radio group gives
    /// the name of the state it is in ("Off" when none).
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> ReadValues(byte[] bytes)
    {
        var values = new List<(string, string)>();
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);
            if (AcroForm(doc) is { } form)
                foreach (var (name, field) in Fields(form))
                    values.Add((name, ValueOf(field)));
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or PdfReaderException) { }
        return values;
    }

    /// <summary>
    /// The form filled from <paramref name="values"/> (full field name → value); names the form
    /// does not have are passed over. A check box is checked by any value but "" and "Off"; a radio
    /// group takes the button whose state has that name, none when no state has it. A text or
    /// choice field is drawn again from its new value. <paramref name="filled"/> counts the fields set.
    /// </summary>
    public static byte[] Fill(byte[] bytes, IReadOnlyDictionary<string, string> values, out int filled)
    {
        int count = 0;
        var result = Change(bytes, doc =>
        {
            if (AcroForm(doc) is not { } form) return false;
            foreach (var (name, field) in Fields(form))
            {
                if (!values.TryGetValue(name, out var value)) continue;
                if (Inherited(field, "/FT") is PdfName { Value: "/Btn" })
                    SetButtons(field, value);
                else
                    SetText(field, value);
                count++;
            }
            form.Elements.SetBoolean("/NeedAppearances", true);
            return count > 0;
        });
        filled = count;
        return result;
    }

    /// <summary>
    /// The value of the field of the widget at <paramref name="annotIndex"/> of the page's /Annots,
    /// as <see cref="ReadValues"/> gives it; "" when there is no such widget.
    /// </summary>
    public static string ValueAt(byte[] bytes, int pageIndex, int annotIndex)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);
            return AnnotsOf(doc, pageIndex) is { } annots && (uint)annotIndex < (uint)annots.Elements.Count
                && annots.Elements.GetDictionary(annotIndex) is { } widget && IsField(widget) ? ValueOf(widget) : "";
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or PdfReaderException) { return ""; }
    }

    /// <summary>
    /// The value typed or chosen in place into the field of the widget at <paramref name="annotIndex"/>
    /// of the page's /Annots (the widget's own field, or the one it is a kid of), drawn again from it.
    /// The bytes as they were when there is no such widget.
    /// </summary>
    public static byte[] SetValue(byte[] bytes, int pageIndex, int annotIndex, string value) => Change(bytes, doc =>
    {
        if (AcroForm(doc) is not { } form || AnnotsOf(doc, pageIndex) is not { } annots || (uint)annotIndex >= (uint)annots.Elements.Count
            || annots.Elements.GetDictionary(annotIndex) is not { } widget || !IsField(widget)) return false;
        SetText(widget.Elements.ContainsKey("/T") ? widget : widget.Elements.GetDictionary("/Parent") ?? widget, value);
        form.Elements.SetBoolean("/NeedAppearances", true);
        return true;
    });

    /// <summary>A text or choice field's value; its widgets' drawn appearances go, to be drawn again from it.</summary>
    static void SetText(PdfDictionary field, string value)
    {
        // PDFDocEncoding cannot hold Thai, so such text goes in as UTF-16.
        field.Elements["/V"] = value.Any(c => c > '~') ? new PdfString(value, PdfStringEncoding.Unicode) : new PdfString(value);
        foreach (var widget in Widgets(field)) widget.Elements.Remove("/AP");
    }

    /// <summary>One filled copy of the form for each row of values.</summary>
    public static List<byte[]> Combine(byte[] bytes, IEnumerable<IReadOnlyDictionary<string, string>> rows)
        => rows.Select(row => Fill(bytes, row, out _)).ToList();

    /// <summary>/AS of each button of the field, and /V: the state named by the value, or /Off.</summary>
    static void SetButtons(PdfDictionary field, string value)
    {
        bool radio = (FormAuthorService.Flags(field) & FormAuthorService.FfRadio) != 0;
        bool check = value.Length > 0 && !value.Equals("Off", StringComparison.OrdinalIgnoreCase);
        string? chosen = null;
        foreach (var widget in Widgets(field))
        {
            var state = FormAuthorService.OnStateOf(widget);
            bool on = radio ? string.Equals(state[1..], value, StringComparison.OrdinalIgnoreCase) : check;
            widget.Elements.SetName("/AS", on ? state : "/Off");
            if (on) chosen ??= state;
        }
        field.Elements.SetName("/V", chosen ?? "/Off");
    }

    // ================================================================== DATA FILES

    /// <summary>
    /// Form values as a data file of the kind <paramref name="extension"/> names: ".csv" gives a
    /// header row of names and one row of values, anything else XFDF, naming the PDF
    /// <paramref name="pdfName"/> when given.
    /// </summary>
    public static string WriteData(IReadOnlyList<(string Name, string Value)> values, string extension, string? pdfName)
    {
        if (IsCsv(extension))
            return CsvLine(values.Select(v => v.Name)) + "\r\n" + CsvLine(values.Select(v => v.Value)) + "\r\n";
        var root = new XElement(Xfdf + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"));
        if (!string.IsNullOrEmpty(pdfName)) root.Add(new XElement(Xfdf + "f", new XAttribute("href", pdfName)));
        root.Add(new XElement(Xfdf + "fields", values.Select(v =>
            new XElement(Xfdf + "field", new XAttribute("name", v.Name), new XElement(Xfdf + "value", v.Value)))));
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + root + "\r\n";
    }

    /// <summary>
    /// The rows of values in a data file of the kind <paramref name="extension"/> names: a CSV file
    /// gives a row for each line under its header row of names (blank lines skipped), an XFDF file
    /// one row, its nested fields named "parent.child".
    /// </summary>
    /// <exception cref="XmlException">An XFDF file that is no XML.</exception>
    public static List<Dictionary<string, string>> ReadData(string text, string extension)
    {
        var rows = new List<Dictionary<string, string>>();
        if (IsCsv(extension))
        {
            var lines = CsvRows(text);
            if (lines.Count == 0) return rows;
            var header = lines[0];
            foreach (var line in lines.Skip(1).Where(l => l.Any(c => c.Length > 0)))
            {
                var row = new Dictionary<string, string>();
                for (int i = 0; i < header.Count && i < line.Count; i++)
                    if (header[i].Length > 0) row[header[i]] = line[i];
                rows.Add(row);
            }
            return rows;
        }
        var values = new Dictionary<string, string>();
        void Walk(XElement parent, string prefix)
        {
            foreach (var field in parent.Elements().Where(e => e.Name.LocalName == "field"))
            {
                string name = prefix + (string?)field.Attribute("name");
                if (field.Elements().FirstOrDefault(e => e.Name.LocalName == "value") is { } value) values[name] = value.Value;
                Walk(field, name + ".");
            }
        }
        foreach (var fields in XDocument.Parse(text).Root?.Elements().Where(e => e.Name.LocalName == "fields") ?? Enumerable.Empty<XElement>())
            Walk(fields, "");
        rows.Add(values);
        return rows;
    }

    static bool IsCsv(string extension) => extension.TrimStart('.').Equals("csv", StringComparison.OrdinalIgnoreCase);

    /// <summary>One CSV line; a cell holding a comma, a quote or a line break is quoted, its quotes doubled.</summary>
    static string CsvLine(IEnumerable<string> cells) => string.Join(",", cells.Select(c =>
        c.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c));

    /// <summary>The cells of each line of CSV text (RFC 4180: a quoted cell may hold commas, "" and line breaks).</summary>
    static List<List<string>> CsvRows(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = [];
            }
            else cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    // ================================================================== ORDER ON THE PAGE

    /// <summary>
    /// The page's field widgets in the order Tab visits them, with their indexes in /Annots and
    /// their names (a radio button's with its state): by rows for /Tabs /R, by columns for /C,
    /// otherwise in the order of /Annots.
    /// </summary>
    public static IReadOnlyList<(int AnnotIndex, string Name)> TabOrder(byte[] bytes, int pageIndex)
    {
        var found = new List<(int, string, double Left, double Top)>();
        string tabs = "";
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);
            if (AnnotsOf(doc, pageIndex) is not { } annots) return [];
            tabs = doc.Pages[pageIndex].Elements.GetName("/Tabs");
            for (int i = 0; i < annots.Elements.Count; i++)
            {
                if (annots.Elements.GetDictionary(i) is not { } widget || !IsField(widget)) continue;
                var r = widget.Elements.GetRectangle("/Rect");
                string name = FullName(widget);
                if (!widget.Elements.ContainsKey("/T") && (FormAuthorService.Flags(widget) & FormAuthorService.FfRadio) != 0) name += " (" + FormAuthorService.OnStateOf(widget)[1..] + ")";
                found.Add((i, name, Math.Min(r.X1, r.X2), Math.Max(r.Y1, r.Y2)));
            }
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or PdfReaderException) { return []; }
        var ordered = tabs switch
        {
            "/R" => found.OrderByDescending(f => f.Top).ThenBy(f => f.Left),
            "/C" => found.OrderBy(f => f.Left).ThenByDescending(f => f.Top),
            _ => found.AsEnumerable(),
        };
        return ordered.Select(f => (f.Item1, f.Item2)).ToList();
    }

    /// <summary>
    /// Tab order set by hand: the widgets at the /Annots indexes of <paramref name="order"/> take
    /// the places those indexes held, in that order (the page's other annotations stay where they
    /// are), and /Tabs /A tells a viewer to follow /Annots. The bytes as they were for an order that
    /// repeats or misses an index.
    /// </summary>
    public static byte[] SetTabOrder(byte[] bytes, int pageIndex, IReadOnlyList<int> order) => Change(bytes, doc =>
    {
        if (AnnotsOf(doc, pageIndex) is not { } annots || order.Distinct().Count() != order.Count
            || order.Any(i => (uint)i >= (uint)annots.Elements.Count)) return false;
        var items = order.Select(i => annots.Elements[i]).ToList();
        var places = order.Order().ToList();
        for (int k = 0; k < places.Count; k++) annots.Elements[places[k]] = items[k];
        doc.Pages[pageIndex].Elements.SetName("/Tabs", "/A");
        return true;
    });

    // ================================================================== the form's tree

    /// <summary>Opens the bytes for change; <paramref name="edit"/> says whether it changed anything.
    /// The bytes as they were when it did not, or they cannot be read.</summary>
    static byte[] Change(byte[] bytes, Func<PdfDocument, bool> edit)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Modify);
            if (!edit(doc)) return bytes;
            using var ms = new MemoryStream();
            doc.Save(ms, false);
            return ms.ToArray();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or PdfReaderException) { return bytes; }
    }

    static PdfDictionary? AcroForm(PdfDocument doc) => ((PdfDictionary)doc.Internals.Catalog).Elements.GetDictionary("/AcroForm");

    static PdfArray? AnnotsOf(PdfDocument doc, int pageIndex)
        => (uint)pageIndex < (uint)doc.PageCount ? doc.Pages[pageIndex].Elements.GetArray("/Annots") : null;

    static IEnumerable<PdfDictionary> WidgetsOf(PdfPage page)
    {
        var annots = page.Elements.GetArray("/Annots");
        for (int i = 0; i < (annots?.Elements.Count ?? 0); i++)
            if (annots!.Elements.GetDictionary(i) is { } d && d.Elements.GetName("/Subtype") == "/Widget") yield return d;
    }

    /// <summary>A widget of a form field (one whose /FT is found on it or up its parents).</summary>
    static bool IsField(PdfDictionary d) => d.Elements.GetName("/Subtype") == "/Widget" && Inherited(d, "/FT") is PdfName;

    /// <summary>
    /// The fields that hold a value, with their full names ("parent.child"): those whose kids are
    /// only widgets (no /T of their own), or that have none.
    /// </summary>
    static IEnumerable<(string Name, PdfDictionary Field)> Fields(PdfDictionary form)
    {
        var stack = new Stack<(string, PdfDictionary, int)>();
        var top = form.Elements.GetArray("/Fields");
        for (int i = (top?.Elements.Count ?? 0) - 1; i >= 0; i--)
            if (top!.Elements.GetDictionary(i) is { } d) stack.Push(("", d, 0));
        while (stack.Count > 0)
        {
            var (prefix, field, depth) = stack.Pop();
            string name = field.Elements.GetString("/T") is { Length: > 0 } t ? (prefix.Length > 0 ? prefix + "." + t : t) : prefix;
            var kids = field.Elements.GetArray("/Kids");
            var named = new List<PdfDictionary>();
            for (int i = 0; i < (kids?.Elements.Count ?? 0); i++)
                if (kids!.Elements.GetDictionary(i) is { } kid && kid.Elements.ContainsKey("/T")) named.Add(kid);
            // Eight levels are as deep as a form goes; a /Kids loop ends there.
            if (named.Count > 0 && depth < 8)
                for (int i = named.Count - 1; i >= 0; i--) stack.Push((name, named[i], depth + 1));
            else if (named.Count == 0 && IsValueType(field))
                yield return (name, field);
        }
    }

    static bool IsValueType(PdfDictionary field) => Inherited(field, "/FT") is PdfName { Value: var type }
        && (type is "/Tx" or "/Ch" || (type == "/Btn" && (FormAuthorService.Flags(field) & FormAuthorService.FfPushButton) == 0));

    /// <summary>The widgets of a field: its kids, or the field itself when it is its own widget.</summary>
    static IEnumerable<PdfDictionary> Widgets(PdfDictionary field)
    {
        var kids = field.Elements.GetArray("/Kids");
        if (kids is null || kids.Elements.Count == 0) { yield return field; yield break; }
        for (int i = 0; i < kids.Elements.Count; i++)
            if (kids.Elements.GetDictionary(i) is { } kid) yield return kid;
    }

    /// <summary>The value as text: a string as it reads, a name without its slash, "Off" for a button with none.</summary>
    static string ValueOf(PdfDictionary field) => Inherited(field, "/V") switch
    {
        PdfString s => s.Value,
        PdfName n => n.Value.TrimStart('/'),
        _ => Inherited(field, "/FT") is PdfName { Value: "/Btn" } ? "Off" : "",
    };

    /// <summary>The full name of a widget's field: the /T of it and its parents, joined with dots.</summary>
    static string FullName(PdfDictionary widget)
    {
        var parts = new List<string>();
        var d = widget;
        for (int hop = 0; d is not null && hop < 8; d = d.Elements.GetDictionary("/Parent"), hop++)
            if (d.Elements.GetString("/T") is { Length: > 0 } t) parts.Insert(0, t);
        return string.Join(".", parts);
    }

    /// <summary>An inheritable entry (/FT, /Ff, /V) from the dictionary or the nearest parent that has it.</summary>
    static PdfItem? Inherited(PdfDictionary d, string key)
    {
        // The walk stops after 8 levels, which also ends a /Parent loop.
        var at = d;
        for (int hop = 0; at is not null && hop < 8; at = at.Elements.GetDictionary("/Parent"), hop++)
        {
            var item = at.Elements[key];
            if (item is PdfSharp.Pdf.Advanced.PdfReference r) item = r.Value;
            if (item is not null) return item;
        }
        return null;
    }
}
