using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Puts a TrueType face into a PDF as a Type0 / CIDFontType2 font whose character codes are the
/// face's own glyph ids (Identity-H, CIDToGIDMap Identity), so shaped text - Thai with its marks
/// placed - is written glyph by glyph, with widths and a /ToUnicode map that give the letters back
/// when the text is copied or searched.
/// </summary>
public static class CidFontEmbedder
{
    /// <summary>A shaped line to draw: where its baseline starts on the page (points, y up), its size and fill colour (0-1).</summary>
    public sealed record Run(int PageIndex, string Text, ThaiShaper.Result Shaped, byte[] Face,
        double X, double Y, double Size, double Red, double Green, double Blue, int Line = 0, int Block = 0,
        IReadOnlyList<string>? Layers = null);

    /// <summary>A filled rectangle (an underline, a strike-through rule), in points with y up, and its colour (0-1).</summary>
    public sealed record Box(int PageIndex, double L, double B, double R, double T, double Red, double Green, double Blue);

    private static readonly Lazy<byte[]?> Bundled = new(() =>
    {
        // The face shipped beside the program; a machine without it uses an installed Thai face.
        string p = Path.Combine(AppContext.BaseDirectory, "fonts", "Sarabun", "Sarabun-Regular.ttf");
        try { if (File.Exists(p)) return ToEmbeddable(File.ReadAllBytes(p)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return PdfFontSetup.ThaiFace(false) is { } installed ? ToEmbeddable(installed) : null;
    });

    /// <summary>The Thai face the program writes with when a chosen face cannot: Sarabun from the program's fonts folder, else an installed Thai face. Null when neither exists.</summary>
    public static byte[]? FontBytes => Bundled.Value;

    /// <summary>
    /// The face as a single TrueType font that may be embedded: a collection gives its first face.
    /// Null when it is no TrueType font or its licence keeps it out of documents.
    /// </summary>
    public static byte[]? ToEmbeddable(byte[] raw)
    {
        if (raw is null) return null;
        var ttf = raw.Length > 12 && raw[0] == 't' && raw[1] == 't' && raw[2] == 'c' && raw[3] == 'f'
            ? ExtractFromCollection(raw, 0) : raw;
        if (ttf is null || SubsetFont.Face.Read(ttf) is null || !FontLicense.MayEmbed(ttf)) return null;
        return ttf;
    }

    /// <summary>
    /// Face <paramref name="index"/> of a TrueType collection as a font of its own: its table
    /// directory and tables copied out, offsets rewritten. Null when the collection has no such face.
    /// </summary>
    public static byte[]? ExtractFromCollection(byte[] ttc, int index)
    {
        try
        {
            int count = (int)U32(ttc, 8);
            if (index < 0 || index >= count) return null;
            int dir = (int)U32(ttc, 12 + 4 * index);
            int tables = U16(ttc, dir + 4);
            var parts = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            for (int t = 0; t < tables; t++)
            {
                int rec = dir + 12 + 16 * t;
                int off = (int)U32(ttc, rec + 8), len = (int)U32(ttc, rec + 12);
                if (off < 0 || len < 0 || off + (long)len > ttc.Length) return null;
                parts[Encoding.ASCII.GetString(ttc, rec, 4)] = ttc.AsSpan(off, len).ToArray();
            }
            return SubsetFont.Write(parts);
        }
        catch (IndexOutOfRangeException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Fonts already put into a document, so every field and stamp of it shares one.</summary>
    private static readonly ConditionalWeakTable<PdfDocument, PdfReference> Shared = new();

    /// <summary>
    /// The document's one shared Thai face (<see cref="FontBytes"/>, embedded whole so a form
    /// field can later show any letter), added the first time it is asked for. Null when no Thai face can be embedded.
    /// </summary>
    public static PdfReference? EnsureFont(PdfDocument doc)
    {
        lock (Shared)
        {
            if (Shared.TryGetValue(doc, out var known)) return known;
            if (FontBytes is not { } ttf || SubsetFont.Face.Read(ttf) is not { } face) return null;
            var font = AddFont(doc, face, ttf, Mapped(face), null);
            Shared.AddOrUpdate(doc, font);
            return font;
        }
    }

    /// <summary>
    /// Writes the font objects for an incremental update, numbering them from
    /// <paramref name="nextObj"/> on (which is left past the last): font file, descriptor, CID font,
    /// ToUnicode and the Type0 font, whose number is returned. The face goes in whole. Null when
    /// <paramref name="font"/> is null or no TrueType font.
    /// </summary>
    public static int? EmitFontObjects(ref int nextObj, Action<int, string> add, byte[]? font)
    {
        if (font is null || SubsetFont.Face.Read(font) is not { UnitsPerEm: > 0 } face) return null;
        var parts = Parts(face, font, Mapped(face), null);
        int file = nextObj++, desc = nextObj++, cid = nextObj++, map = nextObj++, type0 = nextObj++;
        var latin1 = Encoding.Latin1;
        var z = SigningService.Deflate(font);
        add(file, $"{file} 0 obj\n<< /Length1 {font.Length} /Filter /FlateDecode /Length {z.Length} >>\nstream\n{latin1.GetString(z)}\nendstream\nendobj\n");
        add(desc, $"{desc} 0 obj\n<< /Type /FontDescriptor /FontName /{parts.Name} /Flags 4 /FontBBox [{string.Join(' ', parts.Box)}] " +
                  $"/ItalicAngle 0 /Ascent {parts.Ascent} /Descent {parts.Descent} /CapHeight {parts.CapHeight} /StemV 80 /FontFile2 {file} 0 R >>\nendobj\n");
        add(cid, $"{cid} 0 obj\n<< /Type /Font /Subtype /CIDFontType2 /BaseFont /{parts.Name} " +
                 $"/CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor {desc} 0 R " +
                 $"/CIDToGIDMap /Identity /DW 1000 /W [{string.Join(' ', parts.Widths.Select(w => $"{w.Gid} [{Num(w.Width)}]"))}] >>\nendobj\n");
        var cmap = SigningService.Deflate(Encoding.ASCII.GetBytes(parts.ToUnicode));
        add(map, $"{map} 0 obj\n<< /Filter /FlateDecode /Length {cmap.Length} >>\nstream\n{latin1.GetString(cmap)}\nendstream\nendobj\n");
        add(type0, $"{type0} 0 obj\n<< /Type /Font /Subtype /Type0 /BaseFont /{parts.Name} /Encoding /Identity-H " +
                   $"/DescendantFonts [{cid} 0 R] /ToUnicode {map} 0 R >>\nendobj\n");
        return type0;
    }

    /// <summary>
    /// Draws shaped lines into a PDF's pages. Each face goes in once, cut down to the glyphs the
    /// lines use; each line is drawn glyph by glyph at the shaper's positions, inside a span whose
    /// /ActualText is the line as typed (pieces of one stretched line, sharing a <see cref="Run.Line"/>
    /// id, share one span; the lines of one paragraph, sharing a <see cref="Run.Block"/> id, are marked
    /// as one /P sequence). A run in layers is drawn in those optional-content groups. Filled boxes (rules, highlights) and an <paramref name="underlay"/> block
    /// go beneath the text. The page's own content is kept in q … Q so its graphics state cannot move
    /// the new text; with <paramref name="behind"/> the new content goes under the page's instead.
    /// The same array comes back when there is nothing to write.
    /// </summary>
    public static byte[] WriteRuns(byte[] pdf, IReadOnlyList<Run> runs, IReadOnlyList<Box>? boxes = null,
        string? underlay = null, bool behind = false)
    {
        boxes ??= [];
        if (runs.Count == 0 && boxes.Count == 0) return pdf;
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        var fonts = new Dictionary<byte[], PdfReference>(ReferenceEqualityComparer.Instance);
        foreach (var group in runs.GroupBy(r => r.Face, ReferenceEqualityComparer.Instance))
        {
            var ttf = (byte[])group.Key!;
            if (SubsetFont.Face.Read(ttf) is not { } face) continue;
            var letters = new Dictionary<int, string>();
            foreach (var run in group) Letters(face, run.Text, run.Shaped, letters);
            fonts[ttf] = AddFont(doc, face, ttf, letters, new SortedSet<int>(letters.Keys));
        }
        var pages = runs.Where(r => fonts.ContainsKey(r.Face)).Select(r => r.PageIndex).Concat(boxes.Select(b => b.PageIndex)).Distinct();
        foreach (int p in pages)
        {
            if (p < 0 || p >= doc.PageCount) continue;
            var page = doc.Pages[p];
            var fontDict = page.Resources.Elements.GetDictionary("/Font");
            if (fontDict is null) page.Resources.Elements["/Font"] = fontDict = new PdfDictionary(doc);
            var sb = new StringBuilder(behind ? "q\n" : "Q\nq\n");
            if (!string.IsNullOrWhiteSpace(underlay)) sb.Append("q\n").Append(underlay).Append("\nQ\n");
            foreach (var b in boxes.Where(b => b.PageIndex == p))
                sb.Append($"{Num(b.Red)} {Num(b.Green)} {Num(b.Blue)} rg {Num(b.L)} {Num(b.B)} {Num(b.R - b.L)} {Num(b.T - b.B)} re f\n");
            var onPage = runs.Where(r => r.PageIndex == p && fonts.ContainsKey(r.Face)).ToList();
            for (int i = 0; i < onPage.Count; i++)
            {
                var run = onPage[i];
                if (run.Block != 0 && (i == 0 || onPage[i - 1].Block != run.Block)) sb.Append("/P BDC\n");
                var layers = LayerKeys(doc, page, run.Layers);
                foreach (var key in layers) sb.Append($"/OC /{key} BDC\n");
                // A span opens at the first piece of a line and closes after its last.
                bool opens = run.Line == 0 || i == 0 || onPage[i - 1].Line != run.Line;
                bool closes = run.Line == 0 || i == onPage.Count - 1 || onPage[i + 1].Line != run.Line;
                if (opens)
                {
                    sb.Append("/Span << /ActualText <FEFF");
                    for (int j = i; j < onPage.Count && (j == i || (run.Line != 0 && onPage[j].Line == run.Line)); j++)
                        foreach (char ch in onPage[j].Text) sb.Append(((int)ch).ToString("X4"));
                    sb.Append("> >> BDC\n");
                }
                string name = "/TnS" + fonts[run.Face].ObjectNumber;
                fontDict.Elements[name] = fonts[run.Face];
                double scale = run.Size / run.Shaped.UnitsPerEm;
                sb.Append($"{Num(run.Red)} {Num(run.Green)} {Num(run.Blue)} rg\nBT {name} {Num(run.Size)} Tf\n");
                double pen = run.X;
                foreach (var g in run.Shaped.Glyphs)
                {
                    sb.Append($"1 0 0 1 {Num(pen + g.XOffset * scale)} {Num(run.Y + g.YOffset * scale)} Tm <{g.GlyphId:X4}> Tj\n");
                    pen += g.XAdvance * scale;
                }
                sb.Append(closes ? "ET\nEMC\n" : "ET\n");
                foreach (var _ in layers) sb.Append("EMC\n");
                if (run.Block != 0 && (i == onPage.Count - 1 || onPage[i + 1].Block != run.Block)) sb.Append("EMC\n");
            }
            sb.Append("Q\n");
            if (behind)
                page.Contents.PrependContent().CreateStream(Encoding.Latin1.GetBytes(sb.ToString()));
            else
            {
                page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
                page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(sb.ToString()));
            }
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// The page's resource keys (/Properties) for the optional-content groups named
    /// <paramref name="layers"/>, added where missing; names the document has no group for are passed over.
    /// </summary>
    private static List<string> LayerKeys(PdfDocument doc, PdfPage page, IReadOnlyList<string>? layers)
    {
        var keys = new List<string>();
        if (layers is not { Count: > 0 }) return keys;
        var ocgs = doc.Internals.Catalog.Elements.GetDictionary("/OCProperties")?.Elements.GetArray("/OCGs");
        if (ocgs is null) return keys;
        var props = page.Resources.Elements.GetDictionary("/Properties");
        if (props is null) page.Resources.Elements["/Properties"] = props = new PdfDictionary(doc);
        foreach (var name in layers)
            foreach (var item in ocgs.Elements)
            {
                if (item is not PdfReference r || r.Value is not PdfDictionary ocg || ocg.Elements.GetString("/Name") != name) continue;
                string key = "Ly" + r.ObjectNumber;
                props.Elements["/" + key] = r;
                keys.Add(key);
                break;
            }
        return keys;
    }

    /// <summary>
    /// What each glyph of a shaped line reads as: the letter the face's cmap maps to it (a Thai
    /// private-use form stands for its letter); a glyph the cmap does not reach - an alternate
    /// from the face's substitutions - gets the letters of its cluster that no other glyph there reads as.
    /// </summary>
    internal static void Letters(SubsetFont.Face face, string text, ThaiShaper.Result shaped, Dictionary<int, string> letters)
    {
        var reverse = Reverse(face);
        var glyphs = shaped.Glyphs;
        var clusters = glyphs.Select(g => g.Cluster).Distinct().OrderBy(c => c).ToList();
        foreach (var cluster in clusters)
        {
            int end = clusters.FirstOrDefault(c => c > cluster, text.Length);
            if (cluster >= text.Length) continue;
            var left = new List<char>(text[cluster..Math.Min(end, text.Length)]);
            var inCluster = glyphs.Where(g => g.Cluster == cluster).ToList();
            foreach (var g in inCluster)
                if (reverse.TryGetValue(g.GlyphId, out var c) && left.Remove(c)) letters.TryAdd(g.GlyphId, c.ToString());
            // Sara am is drawn as nikhahit and sara aa: those glyphs read as the letters they draw.
            if (left.Remove('\u0E33')) { left.Add('\u0E4D'); left.Add('\u0E32'); }
            foreach (var g in inCluster.Where(g => !letters.ContainsKey(g.GlyphId)))
            {
                if (g.GlyphId == 0) continue;
                if (reverse.TryGetValue(g.GlyphId, out var c)) { letters[g.GlyphId] = c.ToString(); left.Remove(c); }
                else if (left.Count > 0) { letters[g.GlyphId] = left[0].ToString(); left.RemoveAt(0); }
                else letters[g.GlyphId] = "";
            }
        }
    }

    /// <summary>Glyph → the letter that reaches it: ordinary codes first, a Thai private-use form as the letter it stands for.</summary>
    internal static Dictionary<int, char> Reverse(SubsetFont.Face face)
    {
        var formOf = new Dictionary<char, char>();
        foreach (var (to, from) in SubsetFont.ThaiForms) foreach (var f in from) formOf.TryAdd(f, to);
        var reverse = new Dictionary<int, char>();
        foreach (var (c, gid) in face.Map.OrderBy(p => p.Key is >= '\uE000' and <= '\uF8FF' ? 1 : 0).ThenBy(p => p.Key))
        {
            if (gid <= 0 || char.IsControl(c)) continue;
            if (c is >= '\uE000' and <= '\uF8FF') { if (formOf.TryGetValue(c, out var letter)) reverse.TryAdd(gid, letter); }
            else reverse.TryAdd(gid, c);
        }
        return reverse;
    }

    /// <summary>Every glyph the face's cmap reaches, read as its letter - for a face that goes in whole.</summary>
    private static Dictionary<int, string> Mapped(SubsetFont.Face face)
        => Reverse(face).Where(p => p.Key < face.Glyphs).ToDictionary(p => p.Key, p => p.Value.ToString());

    /// <summary>The values of the font objects, shared by the PDFsharp and the incremental writers.</summary>
    private sealed record FontParts(string Name, int[] Box, int Ascent, int Descent, int CapHeight,
        List<(int Gid, double Width)> Widths, string ToUnicode, byte[] File);

    private static FontParts Parts(SubsetFont.Face face, byte[] ttf, Dictionary<int, string> letters, SortedSet<int>? keep)
    {
        double scale = 1000d / face.UnitsPerEm;
        int T(double v) => (int)Math.Round(v * scale);
        byte[] head = face.Table("head")!, hhea = face.Table("hhea")!;
        short S(byte[] b, int o) => (short)(b[o] << 8 | b[o + 1]);
        int cap = S(hhea, 4);
        if (face.Table("OS/2") is { Length: >= 90 } os2 && (os2[0] << 8 | os2[1]) >= 2) cap = S(os2, 88);
        var glyphs = keep ?? new SortedSet<int>(letters.Keys);
        glyphs.Add(0);
        var ps = new string(face.PostScript.Where(c => c > ' ' && c < 127 && "[](){}<>/%#".IndexOf(c) < 0).ToArray());
        string name = (keep != null ? SubsetFont.Tag(glyphs) + "+" : "") + (ps.Length > 0 ? ps : "Font");
        var widths = glyphs.Where(g => g < face.Glyphs).Select(g => (g, Math.Round(face.Metric(g).Advance * scale, 3))).ToList();
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        var entries = letters.Where(p => p.Value.Length > 0 && glyphs.Contains(p.Key)).OrderBy(p => p.Key).ToList();
        // A bfchar block holds at most 100 entries.
        for (int i = 0; i < entries.Count; i += 100)
        {
            var chunk = entries.Skip(i).Take(100).ToList();
            sb.Append(chunk.Count).Append(" beginbfchar\n");
            foreach (var (g, s) in chunk)
            {
                sb.Append('<').Append(g.ToString("X4")).Append("> <");
                foreach (char c in s) sb.Append(((int)c).ToString("X4"));
                sb.Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return new FontParts(name, [T(S(head, 36)), T(S(head, 38)), T(S(head, 40)), T(S(head, 42))],
            T(S(hhea, 4)), T(S(hhea, 6)), T(cap), widths, sb.ToString(), keep != null ? SubsetFont.KeepGlyphs(face, glyphs) : ttf);
    }

    /// <summary>Adds the font objects through PDFsharp and returns the Type0 font.</summary>
    internal static PdfReference AddFont(PdfDocument doc, SubsetFont.Face face, byte[] ttf, Dictionary<int, string> letters,
        SortedSet<int>? keep, PdfDictionary? into = null)
    {
        var parts = Parts(face, ttf, letters, keep);
        PdfDictionary Add(PdfDictionary d) { doc.Internals.AddObject(d); return d; }
        var file = Add(new PdfDictionary(doc));
        file.Elements["/Length1"] = new PdfInteger(parts.File.Length);
        file.Elements["/Filter"] = new PdfName("/FlateDecode");
        file.CreateStream(SigningService.Deflate(parts.File));
        var desc = Add(new PdfDictionary(doc));
        desc.Elements["/Type"] = new PdfName("/FontDescriptor");
        desc.Elements["/FontName"] = new PdfName("/" + parts.Name);
        desc.Elements["/Flags"] = new PdfInteger(4);
        desc.Elements["/FontBBox"] = new PdfArray(doc, parts.Box.Select(v => (PdfItem)new PdfInteger(v)).ToArray());
        desc.Elements["/ItalicAngle"] = new PdfInteger(0);
        desc.Elements["/Ascent"] = new PdfInteger(parts.Ascent);
        desc.Elements["/Descent"] = new PdfInteger(parts.Descent);
        desc.Elements["/CapHeight"] = new PdfInteger(parts.CapHeight);
        desc.Elements["/StemV"] = new PdfInteger(80);
        desc.Elements["/FontFile2"] = file.Reference;
        var cid = Add(new PdfDictionary(doc));
        cid.Elements["/Type"] = new PdfName("/Font");
        cid.Elements["/Subtype"] = new PdfName("/CIDFontType2");
        cid.Elements["/BaseFont"] = new PdfName("/" + parts.Name);
        var ros = new PdfDictionary(doc);
        ros.Elements["/Registry"] = new PdfString("Adobe");
        ros.Elements["/Ordering"] = new PdfString("Identity");
        ros.Elements["/Supplement"] = new PdfInteger(0);
        cid.Elements["/CIDSystemInfo"] = ros;
        cid.Elements["/FontDescriptor"] = desc.Reference;
        cid.Elements["/CIDToGIDMap"] = new PdfName("/Identity");
        cid.Elements["/DW"] = new PdfInteger(1000);
        var w = new PdfArray(doc);
        foreach (var (g, width) in parts.Widths)
        {
            w.Elements.Add(new PdfInteger(g));
            w.Elements.Add(new PdfArray(doc, width == Math.Floor(width) ? new PdfInteger((int)width) : new PdfReal(width)));
        }
        cid.Elements["/W"] = w;
        var map = Add(new PdfDictionary(doc));
        map.Elements["/Filter"] = new PdfName("/FlateDecode");
        map.CreateStream(SigningService.Deflate(Encoding.ASCII.GetBytes(parts.ToUnicode)));
        // A Type0 object reserved earlier, while its pages were written, is filled in here.
        var type0 = into ?? Add(new PdfDictionary(doc));
        type0.Elements["/Type"] = new PdfName("/Font");
        type0.Elements["/Subtype"] = new PdfName("/Type0");
        type0.Elements["/BaseFont"] = new PdfName("/" + parts.Name);
        type0.Elements["/Encoding"] = new PdfName("/Identity-H");
        type0.Elements["/DescendantFonts"] = new PdfArray(doc, cid.Reference!);
        type0.Elements["/ToUnicode"] = map.Reference;
        return type0.Reference!;
    }

    internal static string Num(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

    private static int U16(byte[] b, int o) => b[o] << 8 | b[o + 1];
    private static uint U32(byte[] b, int o) => (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];
}
