/*
 * Converts a PDF's comments to XFDF text and back. Export reads the document without changing it,
 * walks each page's /Annots array, keeps the dictionaries whose subtype is in Elements, and names
 * them all before writing anything, so an inreplyto can point at any of them. Import builds a new
 * annotation dictionary for each recognised element, then in a second pass links replies and
 * appends each comment to its page's /Annots. The tables Elements, Flags and Plain drive both
 * directions, so an entry added to one of them is written and read back alike. The helpers below
 * convert between PDF objects and attribute text.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// A document's comments as an XFDF file (ISO 19444-1), the exchange form other PDF programs
/// read and write: each comment an element named after its kind, its dictionary's entries as
/// attributes and child elements, replies and review states pointing at their comment by name.
/// The editor's own state of a comment rides along in an element of its own namespace, so a
/// file read back here gives the same comment whole.
/// </summary>
public static class XfdfService
{
    /// <summary>
    /// Children are looked up in this namespace on import, so a child element in any other
    /// namespace is not read.
    /// </summary>
    static readonly XNamespace X = "http://ns.adobe.com/xfdf/";
    /// <summary>The namespace of the element that carries /SoldadexData.</summary>
    static readonly XNamespace Own = "urn:torbenor:annotation";
    /// <summary>
    /// Numbers are written and parsed culture-invariant, so 0.5 never becomes "0,5", which would
    /// clash with the comma that separates numbers in an attribute.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The annotation kinds XFDF names, by subtype.</summary>
    static readonly Dictionary<string, string> Elements = new()
    {
        ["/Text"] = "text", ["/FreeText"] = "freetext", ["/Line"] = "line", ["/Square"] = "square",
        ["/Circle"] = "circle", ["/Polygon"] = "polygon", ["/PolyLine"] = "polyline", ["/Highlight"] = "highlight",
        ["/Underline"] = "underline", ["/Squiggly"] = "squiggly", ["/StrikeOut"] = "strikeout", ["/Stamp"] = "stamp",
        ["/Caret"] = "caret", ["/Ink"] = "ink", ["/Redact"] = "redact",
    };

    /// <summary>The /F bits by the names XFDF gives them, lowest bit first.</summary>
    static readonly string[] Flags = ["invisible", "hidden", "print", "nozoom", "norotate", "noview", "readonly", "locked", "togglenoview", "lockedcontents"];

    /// <summary>Plain-valued entries written as attributes: attribute name, key, and whether the value is a name (/X) rather than a string or number.</summary>
    static readonly (string Attr, string Key, bool Name)[] Plain =
    [
        ("name", "/NM", false), ("title", "/T", false), ("subject", "/Subj", false), ("date", "/M", false),
        ("creationdate", "/CreationDate", false), ("opacity", "/CA", false), ("icon", "/Name", true), ("intent", "/IT", true),
        ("rotation", "/Rotate", false), ("justification", "/Q", false), ("state", "/State", false), ("statemodel", "/StateModel", false),
        ("replyType", "/RT", true),
    ];

    /// <summary>
    /// The XFDF of every comment in <paramref name="pdf"/> (form fields, links and popups are not
    /// comments); <paramref name="fileName"/> is named as the file it belongs to.
    /// </summary>
    public static string Export(byte[] pdf, string? fileName)
    {
        // Import mode only reads the document, and Export never saves it.
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
        var annots = new XElement(X + "annots");
        // Every comment gets a name, so replies can point at it.
        var names = new Dictionary<PdfDictionary, string>(ReferenceEqualityComparer.Instance);
        // Collected first because a reply may come before its parent in page order, and the
        // parent's name must already be known when the reply is written.
        var found = new List<(int Page, PdfDictionary Dict, string Element)>();
        for (int p = 0; p < doc.PageCount; p++)
            foreach (var item in (Resolve(doc.Pages[p].Elements["/Annots"]) as PdfArray)?.Elements.ToList() ?? [])
                if (Resolve(item) is PdfDictionary d && Elements.TryGetValue(d.Elements.GetName("/Subtype"), out var element))
                {
                    // An empty or missing /NM gets a fresh GUID that is not stored in the PDF, so
                    // exporting the same file twice gives such comments different names.
                    names[d] = d.Elements.GetString("/NM") is { Length: > 0 } nm ? nm : Guid.NewGuid().ToString();
                    found.Add((p, d, element));
                }
        foreach (var (page, d, element) in found)
        {
            // The page number is the zero-based index that Import expects.
            var e = new XElement(X + element, new XAttribute("page", page));
            Add(e, "rect", Numbers(d.Elements["/Rect"], ","));
            // A name value loses its slash ("/Comment" becomes "Comment"), and a lone "/" is
            // skipped. A string is written as text, a number or array through Numbers, and a
            // missing key gives null, which Add leaves out.
            foreach (var (attr, key, name) in Plain)
                Add(e, attr, name ? (d.Elements.GetName(key) is { Length: > 1 } n ? n[1..] : null)
                    : (Resolve(d.Elements[key]) is PdfString ? d.Elements.GetString(key) : Numbers(d.Elements[key], ",")));
            // Set after the Plain loop so that a generated name replaces the absent or empty /NM
            // value.
            e.SetAttributeValue("name", names[d]);
            Add(e, "color", Colour(d.Elements["/C"]));
            Add(e, "interior-color", Colour(d.Elements["/IC"]));
            int f = d.Elements.GetInteger("/F");
            // Each set bit becomes its name. For example, /F 6 sets bits 1 and 2 and gives
            // "hidden,print".
            Add(e, "flags", f == 0 ? null : string.Join(",", Flags.Where((_, i) => (f & (1 << i)) != 0)));
            if (Resolve(d.Elements["/BS"]) is PdfDictionary bs)
            {
                Add(e, "width", Numbers(bs.Elements["/W"], ","));
                // A border style outside these five gives null, and no attribute is written.
                Add(e, "style", bs.Elements.GetName("/S") switch { "/D" => "dash", "/B" => "bevelled", "/I" => "inset", "/U" => "underline", "/S" => "solid", _ => null });
                Add(e, "dashes", Numbers(bs.Elements["/D"], ","));
            }
            else if (Resolve(d.Elements["/Border"]) is PdfArray { Elements.Count: >= 3 } border)
                Add(e, "width", Numbers(border.Elements[2], ","));
            if (Resolve(d.Elements["/BE"]) is PdfDictionary be && be.Elements.GetName("/S") == "/C")
            {
                // XFDF has one style attribute, so a cloudy border effect replaces any /BS style
                // written above.
                e.SetAttributeValue("style", "cloudy");
                Add(e, "intensity", Numbers(be.Elements["/I"], ","));
            }
            Add(e, "fringe", Numbers(d.Elements["/RD"], ","));
            Add(e, "coords", Numbers(d.Elements["/QuadPoints"], ","));
            Add(e, "callout", Numbers(d.Elements["/CL"], ","));
            if (Resolve(d.Elements["/L"]) is PdfArray { Elements.Count: 4 } line)
            {
                // Each coordinate goes through Numbers alone, giving "x1,y1" and "x2,y2".
                e.SetAttributeValue("start", Numbers(line.Elements[0], "") + "," + Numbers(line.Elements[1], ""));
                e.SetAttributeValue("end", Numbers(line.Elements[2], "") + "," + Numbers(line.Elements[3], ""));
            }
            if (Resolve(d.Elements["/LE"]) is PdfArray { Elements.Count: 2 } ends)
            {
                // A line ending that is not a name gives null, and SetAttributeValue with null
                // leaves the attribute out.
                e.SetAttributeValue("head", (Resolve(ends.Elements[0]) as PdfName)?.Value.TrimStart('/'));
                e.SetAttributeValue("tail", (Resolve(ends.Elements[1]) as PdfName)?.Value.TrimStart('/'));
            }
            // A parent that is not among the exported comments (a popup, say) gives no inreplyto.
            if (CommentReplies.Parent(d) is { } parent && names.TryGetValue(parent, out var parentName))
                e.SetAttributeValue("inreplyto", parentName);
            if (Resolve(d.Elements["/Vertices"]) is PdfArray vertices)
                e.Add(new XElement(X + "vertices", Pairs(vertices)));
            if (Resolve(d.Elements["/InkList"]) is PdfArray inks)
                e.Add(new XElement(X + "inklist", inks.Elements.Select(Resolve).OfType<PdfArray>().Select(s => new XElement(X + "gesture", Pairs(s)))));
            // Contents are written even when empty, because the test is for the key rather than
            // the text.
            if (d.Elements.ContainsKey("/Contents")) e.Add(new XElement(X + "contents", d.Elements.GetString("/Contents")));
            if (d.Elements.GetString("/RC") is { Length: > 0 } rc) e.Add(new XElement(X + "contents-richtext", rc));
            if (d.Elements.GetString("/DA") is { Length: > 0 } da) e.Add(new XElement(X + "defaultappearance", da));
            if (d.Elements.GetString("/DS") is { Length: > 0 } ds) e.Add(new XElement(X + "defaultstyle", ds));
            if (d.Elements.GetString("/SoldadexData") is { Length: > 0 } own) e.Add(new XElement(Own + "data", own));
            annots.Add(e);
        }
        // xml:space="preserve" keeps the whitespace inside contents intact for readers.
        var root = new XElement(X + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"), annots);
        if (!string.IsNullOrEmpty(fileName)) root.Add(new XElement(X + "f", new XAttribute("href", fileName)));
        // Built by hand because an XElement's ToString leaves the XML declaration out.
        return new XDeclaration("1.0", "UTF-8", null) + Environment.NewLine + root;
    }

    /// <summary>
    /// <paramref name="pdf"/> with the comments of an XFDF file added to its pages (a comment for a
    /// page the document lacks is passed over, and so is a reply whose comment is not there).
    /// <see cref="System.Xml.XmlException"/> for text that is not XML.
    /// </summary>
    public static byte[] Import(byte[] pdf, string xfdf)
    {
        // A document without a root, or without an annots element, adds nothing.
        var root = XDocument.Parse(xfdf).Root;
        // Modify mode is needed for the Save at the end.
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        // The inverse of Elements, from element name to subtype.
        var kinds = Elements.ToDictionary(k => k.Value, k => k.Key);
        var byName = new Dictionary<string, PdfDictionary>();
        var added = new List<(XElement Element, PdfDictionary Dict, int Page)>();
        foreach (var e in root?.Element(X + "annots")?.Elements() ?? [])
        {
            // The kind is matched by local name only. An unknown kind, or a page that is missing,
            // not a number or out of range, skips the element.
            if (!kinds.TryGetValue(e.Name.LocalName, out var subtype)
                || !int.TryParse((string?)e.Attribute("page"), NumberStyles.Integer, Inv, out int page) || page < 0 || page >= doc.PageCount) continue;
            var d = new PdfDictionary(doc);
            d.Elements["/Type"] = new PdfName("/Annot");
            d.Elements["/Subtype"] = new PdfName(subtype);
            // A missing rect gives an empty /Rect array.
            d.Elements["/Rect"] = Array(doc, Nums((string?)e.Attribute("rect")));
            // /CA becomes a real and /Rotate and /Q become integers, with unreadable text taken as
            // 0. For example, opacity "0.5" gives /CA 0.5. The other plain attributes become text,
            // or names where Plain marks them so.
            foreach (var (attr, key, name) in Plain)
                if ((string?)e.Attribute(attr) is { } v)
                    d.Elements[key] = name ? new PdfName("/" + v)
                        : key == "/CA" ? new PdfReal(Nums(v).FirstOrDefault())
                        : key is "/Rotate" or "/Q" ? new PdfInteger((int)Nums(v).FirstOrDefault()) : Text(v);
            if (Rgb((string?)e.Attribute("color")) is { } c) d.Elements["/C"] = Array(doc, c);
            if (Rgb((string?)e.Attribute("interior-color")) is { } ic) d.Elements["/IC"] = Array(doc, ic);
            // Flag names are trimmed and unknown ones dropped. For example, "hidden, print" gives
            // 2 + 4 = 6.
            if ((string?)e.Attribute("flags") is { } flags)
                d.Elements["/F"] = new PdfInteger(flags.Split(',').Select(s => System.Array.IndexOf(Flags, s.Trim())).Where(i => i >= 0).Sum(i => 1 << i));
            string? style = (string?)e.Attribute("style");
            // A /BS dictionary is made when a width or a border style is given, and its width
            // defaults to 1.
            if (e.Attribute("width") != null || style is "dash" or "bevelled" or "inset" or "underline" or "solid")
            {
                var bs = new PdfDictionary(doc);
                bs.Elements["/W"] = new PdfReal(Nums((string?)e.Attribute("width")).DefaultIfEmpty(1).First());
                if (style is "dash" or "bevelled" or "inset" or "underline" or "solid")
                    bs.Elements["/S"] = new PdfName(style switch { "dash" => "/D", "bevelled" => "/B", "inset" => "/I", "underline" => "/U", _ => "/S" });
                if ((string?)e.Attribute("dashes") is { } dashes) bs.Elements["/D"] = Array(doc, Nums(dashes));
                d.Elements["/BS"] = bs;
            }
            // A cloudy style becomes a /BE dictionary whose intensity defaults to 1.
            if (style == "cloudy")
            {
                var be = new PdfDictionary(doc);
                be.Elements["/S"] = new PdfName("/C");
                be.Elements["/I"] = new PdfReal(Nums((string?)e.Attribute("intensity")).DefaultIfEmpty(1).First());
                d.Elements["/BE"] = be;
            }
            foreach (var (attr, key) in new[] { ("fringe", "/RD"), ("coords", "/QuadPoints"), ("callout", "/CL") })
                if ((string?)e.Attribute(attr) is { } v) d.Elements[key] = Array(doc, Nums(v));
            // /L needs both ends, giving [x1 y1 x2 y2].
            if ((string?)e.Attribute("start") is { } start && (string?)e.Attribute("end") is { } end)
                d.Elements["/L"] = Array(doc, Nums(start).Concat(Nums(end)).ToArray());
            if ((string?)e.Attribute("head") is { } head && (string?)e.Attribute("tail") is { } tail)
                d.Elements["/LE"] = new PdfArray(doc, new PdfName("/" + head), new PdfName("/" + tail));
            if (e.Element(X + "vertices") is { } vertices) d.Elements["/Vertices"] = Array(doc, Nums(vertices.Value));
            if (e.Element(X + "inklist") is { } inklist)
                d.Elements["/InkList"] = new PdfArray(doc, inklist.Elements(X + "gesture").Select(g => (PdfItem)Array(doc, Nums(g.Value))).ToArray());
            // Rich text that holds markup elements is put back together from its nodes, so the
            // XHTML survives. Plain text uses the element's value.
            foreach (var (child, key) in new[] { ("contents", "/Contents"), ("contents-richtext", "/RC"), ("defaultappearance", "/DA"), ("defaultstyle", "/DS") })
                if (e.Element(X + child) is { } text) d.Elements[key] = Text(child == "contents-richtext" && text.HasElements ? string.Concat(text.Nodes()) : text.Value);
            if (e.Element(Own + "data") is { } own)
            {
                d.Elements["/SoldadexData"] = Text(own.Value);
                // The comment layer it was on, for other programs too.
                if (AnnotationData.FromJson(own.Value)?.Layer is { Length: > 0 } layer) d.Elements["/OC"] = LayerMarks.Group(doc, layer, create: true)!.Reference;
            }
            // Registering the dictionary as an indirect object gives it the Reference that /Annots
            // and /IRT use.
            doc.Internals.AddObject(d);
            // A later element with the same name replaces an earlier one as the target of replies.
            if ((string?)e.Attribute("name") is { Length: > 0 } nm) byName[nm] = d;
            added.Add((e, d, page));
        }
        // A second pass, so a reply can name a comment that comes after it in the file.
        foreach (var (e, d, page) in added)
        {
            if ((string?)e.Attribute("inreplyto") is { } parent)
            {
                // A reply whose parent is absent is not added to any page.
                if (!byName.TryGetValue(parent, out var to)) continue;
                d.Elements["/IRT"] = to.Reference;
            }
            var pageDict = doc.Pages[page];
            // A page without /Annots gets a new array, and an existing one is resolved and
            // appended to in place.
            if (Resolve(pageDict.Elements["/Annots"]) is not PdfArray list)
                pageDict.Elements["/Annots"] = list = new PdfArray(doc);
            list.Elements.Add(d.Reference!);
            // /P links the comment back to its page.
            d.Elements["/P"] = pageDict.Reference;
        }
        using var ms = new MemoryStream();
        // Saving leaves the stream open, so ToArray can still read it.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// Follows one level of indirection and returns any other item unchanged.
    /// </summary>
    static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;

    static void Add(XElement e, string name, string? value)
    {
        // Null or empty values write no attribute, which keeps absent entries out of the XFDF.
        if (!string.IsNullOrEmpty(value)) e.SetAttributeValue(name, value);
    }

    /// <summary>A number, or an array's numbers joined by <paramref name="sep"/>; null for anything else.</summary>
    static string? Numbers(PdfItem? item, string sep) => Resolve(item) switch
    {
        PdfInteger i => i.Value.ToString(Inv),
        PdfReal r => PdfObjectCopy.Num(r.Value),
        PdfArray a => string.Join(sep, a.Elements.Select(v => Numbers(v, sep)).Where(v => v != null)),
        _ => null,
    };

    /// <summary>Point pairs as XFDF writes them: "x,y;x,y".</summary>
    static string Pairs(PdfArray a)
    {
        // An odd count drops the last number. For example, [1 2 3 4 5] gives "1,2;3,4".
        var n = a.Elements.Select(v => Numbers(v, "")).ToList();
        return string.Join(";", Enumerable.Range(0, n.Count / 2).Select(i => n[2 * i] + "," + n[2 * i + 1]));
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace, so "1,2;3,4" gives [1, 2, 3, 4]. A token that
    /// is not a number becomes 0, which keeps the later values in their places.
    /// </summary>
    static double[] Nums(string? text) => (text ?? "").Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
        .Select(s => double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : 0).ToArray();

    /// <summary>
    /// Every value is stored as a real, integers included.
    /// </summary>
    static PdfArray Array(PdfDocument doc, double[] values) => new(doc, values.Select(v => (PdfItem)new PdfReal(v)).ToArray());

    /// <summary>A string as PDF text: PDFDocEncoding when it fits, else UTF-16 (Thai).</summary>
    static PdfString Text(string s) => new(s, s.All(ch => ch < 128) ? PdfStringEncoding.PDFDocEncoding : PdfStringEncoding.Unicode);

    /// <summary>A /C or /IC colour (gray, RGB or CMYK) as #RRGGBB; null for none.</summary>
    static string? Colour(PdfItem? item)
    {
        // Any other number of components, or no array at all, means no colour.
        if (Resolve(item) is not PdfArray { Elements.Count: 1 or 3 or 4 } a) return null;
        // A component that is not a number counts as 0.
        var v = a.Elements.Select(x => Resolve(x) switch { PdfReal r => r.Value, PdfInteger i => i.Value, _ => 0.0 }).ToArray();
        (double r, double g, double b) = v.Length switch
        {
            1 => (v[0], v[0], v[0]),
            3 => (v[0], v[1], v[2]),
            _ => ((1 - v[0]) * (1 - v[3]), (1 - v[1]) * (1 - v[3]), (1 - v[2]) * (1 - v[3])),
        };
        // Clamped to 0..1 and then scaled. For example, gray [0.5] gives 127.5, which rounds to
        // even (128) for #808080. CMYK [0 1 1 0] gives (1, 0, 0) for #FF0000.
        static int B(double x) => (int)Math.Round(Math.Clamp(x, 0, 1) * 255);
        return $"#{B(r):X2}{B(g):X2}{B(b):X2}";
    }

    /// <summary>#RRGGBB as three values 0..1; null for anything else.</summary>
    static double[]? Rgb(string? hex)
    {
        // Only "#" followed by six hex digits is accepted, so a short "#f00" gives null and the
        // colour is skipped. For example, "#FF8000" gives [1, 0.502, 0].
        if (hex is not { Length: 7 } || hex[0] != '#' || !int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, Inv, out int v)) return null;
        return [(v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0];
    }
}
