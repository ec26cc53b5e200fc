using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;

namespace TorbeNor.Services;

/// <summary>
/// Embeds the fonts a print job's pages drew with in the PDF it produces, as CID fonts cut down to the
/// glyphs the pages used, with their widths and a /ToUnicode map so the printed text can be copied back out.
/// </summary>
internal sealed class PrintedFonts
{
    /// <summary>One document font, kept for the rest of the job (a job's pages do not change the fonts).</summary>
    internal sealed class Embedded
    {
        public required SubsetFont.Face Face;       // the whole font - the subset is cut at the end
        public required PdfDictionary Type0;
        public required string Res;                 // e.g. "SoldadexP1"
        public readonly SortedSet<int> Used = [];   // glyphs the printout showed - the subset keeps these
        private Dictionary<int, string>? _letters;  // glyph -> the letters that reach it

        /// <summary>Horizontal advance, in 1000ths of an em.</summary>
        public double Width(int gid) => gid < Face.Glyphs ? Face.Metric(gid).Advance * 1000d / Face.UnitsPerEm : 0;

        /// <summary>What a glyph means, in the font's own cmap - kept so the printout can be copied.</summary>
        public string? LettersOf(int gid)
            => (_letters ??= PrintedFonts.ReverseMap(Face)).TryGetValue(gid, out var s) ? s : null;
    }

    private readonly PdfDocument _doc;
    private int _next;
    private readonly Dictionary<string, Embedded?> _byFile = new(StringComparer.OrdinalIgnoreCase); // null = nothing usable
    // Fonts a document carried in its own EOT blocks, by the name it gave them.
    private readonly List<(string Name, bool Bold, bool Italic, string File)> _carried = [];
    private readonly Dictionary<string, Uri?> _carriedFaces = new(StringComparer.OrdinalIgnoreCase);

    public PrintedFonts(PdfDocument doc) => _doc = doc;

    /// <summary>
    /// Reads a font a document carried in its own EOT block and writes it to a temporary file,
    /// so the face can later be found by its name.
    /// </summary>
    public void Carry(byte[] record)
    {
        try
        {
            // A carried record starts with two 32-bit values, 0 and 1, then the font's length at
            // 8; the font bytes begin at 16.
            if (record.Length < 16 || BitConverter.ToUInt32(record, 0) != 0 || BitConverter.ToUInt32(record, 4) != 1) return;
            int len = (int)BitConverter.ToUInt32(record, 8), o = 16;
            // A length too short to be a font, or one running past the record, is rejected before
            // slicing.
            if (len <= 12 || o + len > record.Length) return;
            var under = record.AsSpan(o, len).ToArray();
            var face = SubsetFont.Face.Read(under);
            if (face == null) return;                               // not a font this can read
            string? name = Eot.Name(under, 16) ?? Eot.Name(under, 1);
            if (string.IsNullOrWhiteSpace(name)) return;

            // A face is named by its file's URI (as For takes it) - so it goes to disk.
            var dir = Path.Combine(Path.GetTempPath(), "torbeNor-print-fonts");
            Directory.CreateDirectory(dir);
            // The file is named by a hash of the font bytes, so the same font carried twice shares
            // one file and is written only once.
            var file = Path.Combine(dir, Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(under)) + ".ttf");
            if (!File.Exists(file)) File.WriteAllBytes(file, under);
            // Deduplicated by file so repeated blocks do not add the same face again.
            if (!_carried.Any(c => c.File == file)) _carried.Add((name, face.Bold, face.Italic, file));
        }
        catch (IOException) { }                                     // a font that cannot be written out is skipped
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The file of the face a document carried by this name, nearest in weight and slant; null when there is none.</summary>
    public Uri? Carried(string family, bool bold, bool italic)
    {
        var key = family + "|" + bold + "|" + italic;
        if (_carriedFaces.TryGetValue(key, out var cached)) return cached;
        Uri? face = null;
        var pick = _carried.Where(c => string.Equals(c.Name, family, StringComparison.OrdinalIgnoreCase))
                           .OrderBy(c => (c.Bold == bold ? 0 : 2) + (c.Italic == italic ? 0 : 1)).FirstOrDefault();
        if (pick.File != null) face = new Uri(pick.File);
        // A miss is cached as null too, so a family that is not carried is not searched again.
        return _carriedFaces[key] = face;
    }

    /// <summary>
    /// What a glyph was drawn with - a font file, a collection's face named by the URI's fragment -
    /// embedded once per file. Null when the font cannot leave.
    /// </summary>
    public Embedded? For(Uri font)
    {
        var uri = font.ToString();
        // Failures are cached as null as well, so a font that cannot be embedded is tried only
        // once per job.
        if (_byFile.TryGetValue(uri, out var hit)) return hit;
        Embedded? e = null;
        try { e = Make(font); } catch { /* the printout is still printed, without this font embedded */ }
        _byFile[uri] = e;
        return e;
    }

    /// <summary>Reads a font for embedding and reserves its Type0 font object and resource name.</summary>
    private Embedded? Make(Uri font)
    {
        byte[] raw;
        using (var s = File.OpenRead(font.LocalPath)) {
            raw = new byte[s.Length];
            // A stream may return fewer bytes than asked for, so reading repeats until the buffer
            // is full or the stream ends.
            for (int o = 0; o < raw.Length;) { int r = s.Read(raw, o, raw.Length - o); if (r <= 0) break; o += r; }
        }
        // A font collection: take the face the URI's fragment names.
        if (raw.Length > 12 && raw[0] == 't' && raw[1] == 't' && raw[2] == 'c' && raw[3] == 'f') {
            // The URI fragment holds the face index in the collection; with no readable index the
            // first face is used.
            int ix = int.TryParse(font.Fragment.TrimStart('#'), out var f) ? f : 0;
            raw = CidFontEmbedder.ExtractFromCollection(raw, ix) ?? [];
        }
        // A licence that forbids embedding keeps its font off the printed page.
        if (FontLicense.Of(raw) is FontLicense.Embedding.NoEmbedding or FontLicense.Embedding.PreviewAndPrint) return null;
        var face = SubsetFont.Face.Read(raw);
        if (face == null || face.UnitsPerEm <= 0) return null;
        var stream = new PdfDictionary(_doc);
        _doc.Internals.AddObject(stream);
        // The Type0 object is reserved now so pages can name it by reference; Build fills it in
        // from Finish.
        return new Embedded { Face = face, Type0 = stream, Res = "SoldadexP" + (++_next) };
    }

    /// <summary>Each glyph's letters, from the font's cmap. A Thai presentation form stands for its one letter;
    /// other private-use codes are not taken as text. Glyphs with no cmap entry of their own are read through
    /// the glyphs the font's GSUB makes them from.</summary>
    internal static Dictionary<int, string> ReverseMap(SubsetFont.Face face)
    {
        // Thai presentation forms rank best, ordinary codes next, and private-use codes last; rank
        // 2 is dropped below.
        static int Rank(char c, bool thaiForm) => thaiForm ? 0 : c is < '\uE000' or > '\uF8FF' ? 1 : 2;
        var fromForm = new Dictionary<char, char>();
        foreach (var (lett, forms) in SubsetFont.ThaiForms) foreach (var form in forms) fromForm.TryAdd(form, lett);
        var best = new Dictionary<int, (char L, int Rank)>();
        foreach (var (c, gid) in face.Map) {
            // Glyph 0 is what unmapped characters draw, so it is never given letters.
            if (gid <= 0) continue;                                 // .notdef is every unmapped character
            bool thaiForm = fromForm.TryGetValue(c, out var lett);
            char want = thaiForm ? lett : c;                        // a form only ever means its one letter
            var key = (L: want, Rank: Rank(c, thaiForm));
            // A better rank replaces what is held; on equal rank the lower letter wins, so the
            // result does not depend on cmap order.
            if (!best.TryGetValue(gid, out var held) || key.Rank < held.Rank || key.Rank == held.Rank && key.L < held.L)
                best[gid] = key;                                    // of equals, the lowest letter
        }
        var letters = best.Where(p => p.Value.Rank < 2 && !char.IsControl(p.Value.L)).ToDictionary(p => p.Key, p => p.Value.L.ToString());
        // A glyph with no cmap entry of its own is read through the glyphs the GSUB makes it from,
        // repeated until nothing more can be read.
        var src = GsubSources(face);
        // Each pass can resolve glyphs whose sources were resolved in the pass before, so a
        // ligature of ligatures is read in a few passes; letters only grows, so the loop ends.
        for (bool grew = true; grew; ) {
            grew = false;
            foreach (var (gid, from) in src)
                if (!letters.ContainsKey(gid) && from.All(letters.ContainsKey)) {
                    // A ligature reads as its sources' letters in order: glyphs for f and i give
                    // "fi".
                    letters[gid] = string.Concat(from.Select(g => letters[g]));
                    grew = true;
                }
        }
        return letters;
    }

    /// <summary>For each glyph a font's GSUB substitutes out of others (first entry wins), the glyphs
    /// it is made from: single, alternate and ligature substitutions, also behind extension lookups.</summary>
    internal static Dictionary<int, int[]> GsubSources(SubsetFont.Face face)
    {
        var made = new Dictionary<int, int[]>();
        var t = face.Table("GSUB");
        if (t == null || t.Length < 10) return made;
        try {
            int lst = U16(t, 8);
            for (int i = 0, n = U16(t, lst); i < n; i++) {
                int lk = lst + U16(t, lst + 2 + 2 * i);
                int kind = U16(t, lk);
                for (int j = 0, m = U16(t, lk + 4); j < m; j++) {
                    int st = lk + U16(t, lk + 6 + 2 * j);
                    int k = kind;
                    // An extension subtable names the real lookup type at +2 and a 32-bit offset,
                    // relative to itself, at +4.
                    if (k == 7) { k = U16(t, st + 2); st += (int)U32(t, st + 4); }   // extension wrapper
                    Substitutions(t, k, st, made);
                }
            }
        } catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException) { }   // odd GSUB: keep what decoded
        return made;
    }

    private static void Substitutions(byte[] t, int kind, int st, Dictionary<int, int[]> made)
    {
        switch (kind) {
        case 1:                                                     // Single
            var cov = Coverage(t, st + U16(t, st + 2));
            if (U16(t, st) == 1) {
                int delta = S16(t, st + 4);
                // The delta wraps modulo 65536, so glyph 0xFFFF with delta 2 yields glyph 1.
                foreach (int g in cov) made.TryAdd((g + delta) & 0xFFFF, [g]);
            } else
                for (int k = 0, c = U16(t, st + 4); k < c && k < cov.Count; k++)
                    made.TryAdd(U16(t, st + 6 + 2 * k), [cov[k]]);
            break;
        case 3:                                                     // Alternate
            var ac = Coverage(t, st + U16(t, st + 2));
            for (int k = 0, c = U16(t, st + 4); k < c && k < ac.Count; k++) {
                int set = st + U16(t, st + 6 + 2 * k);
                for (int a = 0, ga = U16(t, set); a < ga; a++)
                    made.TryAdd(U16(t, set + 2 + 2 * a), [ac[k]]);
            }
            break;
        case 4:                                                     // Ligature
            var lc = Coverage(t, st + U16(t, st + 2));
            for (int k = 0, c = U16(t, st + 4); k < c && k < lc.Count; k++) {
                int set = st + U16(t, st + 6 + 2 * k);
                for (int l = 0, n = U16(t, set); l < n; l++) {
                    int lig = set + U16(t, set + 2 + 2 * l);
                    int cn = U16(t, lig + 2);
                    // A ligature always keeps at least its first glyph, even when its component
                    // count reads 0.
                    int[] from = new int[Math.Max(1, cn)];
                    from[0] = lc[k];
                    // Components after the first are stored from +4; the first is the coverage
                    // glyph.
                    for (int r = 1; r < cn; r++) from[r] = U16(t, lig + 4 + 2 * (r - 1));
                    made.TryAdd(U16(t, lig), from);
                }
            }
            break;
        }
    }

    /// <summary>A coverage table's glyphs, in coverage-index order.</summary>
    private static List<int> Coverage(byte[] t, int at)
    {
        var g = new List<int>();
        if (U16(t, at) == 1) { for (int k = 0, n = U16(t, at + 2); k < n; k++) g.Add(U16(t, at + 4 + 2 * k)); }
        else if (U16(t, at) == 2) { for (int k = 0, n = U16(t, at + 2); k < n; k++)
            for (int a = U16(t, at + 4 + 6 * k), b = U16(t, at + 6 + 6 * k); a <= b; a++) g.Add(a); }
        return g;
    }

    /// <summary>Text as it should read: Thai presentation forms at private-use codes become the letters
    /// they stand for, and a split sara am is put back together.</summary>
    internal static string Readable(string s)
        => Recompose(s.Any(c => c is >= '\uF700' and <= '\uF71A')      // the font's own cmap held the forms
            ? new string(s.Select(c => FormLetters.TryGetValue(c, out var f) ? f : c).ToArray()) : s);
    private static readonly Dictionary<char, char> FormLetters
        = SubsetFont.ThaiForms.SelectMany(f => f.From.Select(form => (form, f.To))).GroupBy(p => p.form).ToDictionary(g => g.Key, g => g.First().To);

    /// <summary>Joins ํ and า, with any tone mark before or between them, back into ำ.</summary>
    internal static string Recompose(string s) => s.Contains('ํ')
        ? Regex.Replace(s, "ํ([่-๋]?)า|([่-๋])ํา", m => m.Groups[1].Value + m.Groups[2].Value + "ำ") : s;

    /// <summary>Builds the PDF objects of every font the job embedded.</summary>
    public void Finish()
    {
        // Must run after every page has been drawn, since each subset and widths array is cut from
        // Used as it then stands.
        foreach (var e in _byFile.Values) if (e != null) Build(e);
    }

    /// <summary>Fills in the Type0 font the pages name: a CIDFontType2 over the cut font, with its
    /// descriptor, widths and a /ToUnicode, so copying the text back out reads it.</summary>
    private void Build(Embedded e)
    {
        var face = e.Face;
        // With 2048 units per em, an advance of 1229 becomes 1229 * 1000 / 2048 = 600.098.
        double scale = 1000d / face.UnitsPerEm;                     // PDF text space
        int T(double v) => (int)Math.Round(v * scale);

        // The cut keeps the font's own glyph numbering, so a glyph's id is its CID.
        var glyphs = new SortedSet<int>(e.Used) { 0 };
        string subTag = SubsetFont.Tag(glyphs) + "+" + PostScriptName(face);
        byte[] cut = SubsetFont.KeepGlyphs(face, glyphs);

        var fontFile = new PdfDictionary(_doc);
        _doc.Internals.AddObject(fontFile);
        fontFile.Elements["/Length1"] = new PdfInteger(cut.Length);   // uncompressed length
        fontFile.Elements["/Filter"] = new PdfName("/FlateDecode");
        fontFile.CreateStream(Deflate(cut));

        byte[] head = face.Table("head")!, hhea = face.Table("hhea")!;
        short xMin = S16(head, 36), yMin = S16(head, 38), xMax = S16(head, 40), yMax = S16(head, 42);
        short asc = S16(hhea, 4), dsc = S16(hhea, 6);
        int capH = asc;                                             // no OS/2 version 2 -> the ascender stands in
        var os2 = face.Table("OS/2");
        if (os2 != null && os2.Length >= 90 && U16(os2, 0) >= 2) capH = S16(os2, 88);
        double italic = 0;
        var post = face.Table("post");
        // post's italicAngle is a big-endian 16.16 fixed value; the bytes are reversed for a
        // little-endian BitConverter. An angle of -12 is 0xFFF40000, -786432 / 65536 = -12.
        if (post != null && post.Length >= 8) italic = BitConverter.ToInt32([post[7], post[6], post[5], post[4]]) / 65536d;

        var desc = new PdfDictionary(_doc);
        _doc.Internals.AddObject(desc);
        desc.Elements["/Type"] = new PdfName("/FontDescriptor");
        desc.Elements["/FontName"] = new PdfName("/" + subTag);
        desc.Elements["/Flags"] = new PdfInteger(4 | (italic != 0 ? 64 : 0));   // symbolic; italic when the font is
        desc.Elements["/FontBBox"] = new PdfArray(_doc, new PdfInteger(T(xMin)), new PdfInteger(T(yMin)), new PdfInteger(T(xMax)), new PdfInteger(T(yMax)));
        desc.Elements["/ItalicAngle"] = new PdfReal(Math.Round(italic, 2));
        desc.Elements["/Ascent"] = new PdfInteger(T(asc));
        desc.Elements["/Descent"] = new PdfInteger(T(dsc));
        desc.Elements["/CapHeight"] = new PdfInteger(T(capH));
        desc.Elements["/StemV"] = new PdfInteger(80);
        desc.Elements["/FontFile2"] = fontFile.Reference;

        var cid = new PdfDictionary(_doc);
        _doc.Internals.AddObject(cid);
        cid.Elements["/Type"] = new PdfName("/Font");
        cid.Elements["/Subtype"] = new PdfName("/CIDFontType2");
        cid.Elements["/BaseFont"] = new PdfName("/" + subTag);
        var ros = new PdfDictionary(_doc);
        ros.Elements["/Registry"] = new PdfString("Adobe");
        ros.Elements["/Ordering"] = new PdfString("Identity");
        ros.Elements["/Supplement"] = new PdfInteger(0);
        cid.Elements["/CIDSystemInfo"] = ros;
        cid.Elements["/FontDescriptor"] = desc.Reference;
        cid.Elements["/CIDToGIDMap"] = new PdfName("/Identity");    // glyph = CID
        cid.Elements["/DW"] = new PdfInteger(1000);
        var w = new PdfArray(_doc);                                 // widths, exactly as the glyphs advance
        foreach (int g in e.Used) {
            double em = Math.Round(e.Width(g), 3);
            w.Elements.Add(new PdfInteger(g));
            // A whole width is written as an integer and any other as a real, so a width of
            // 600.098 stays exact to three places.
            w.Elements.Add(new PdfArray(_doc, em == Math.Floor(em) ? new PdfInteger((int)em) : new PdfReal(em)));
        }
        cid.Elements["/W"] = w;

        var map = new PdfDictionary(_doc);
        _doc.Internals.AddObject(map);
        map.Elements["/Filter"] = new PdfName("/FlateDecode");
        map.CreateStream(Deflate(Encoding.ASCII.GetBytes(ToUnicode(e))));

        var font = e.Type0;
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type0");
        font.Elements["/BaseFont"] = new PdfName("/" + subTag);
        font.Elements["/Encoding"] = new PdfName("/Identity-H");    // two-byte codes, rendered as the glyphs they name
        font.Elements["/DescendantFonts"] = new PdfArray(_doc, cid.Reference);
        font.Elements["/ToUnicode"] = map.Reference;
    }

    /// <summary>The /ToUnicode CMap: each used glyph that has letters, mapped to them, a hundred to a block.</summary>
    private static string ToUnicode(Embedded e)
    {
        var entries = e.Used.Select(g => (GID: g, Letters: e.LettersOf(g))).Where(p => p.Letters is { Length: > 0 }).ToList();
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // A bfchar block may hold at most 100 entries, so 250 mapped glyphs are written as blocks
        // of 100, 100 and 50.
        for (int i = 0; i < entries.Count; i += 100) {
            var chunk = entries.Skip(i).Take(100).ToList();
            sb.Append(chunk.Count).Append(" beginbfchar\n");
            foreach (var (g, ch) in chunk) {
                sb.Append('<').Append(g.ToString("X4")).Append("> <");
                foreach (char c in ch!) sb.Append(((int)c).ToString("X4"));  // one CMap unit per UTF-16 code unit; a surrogate pair is both
                sb.Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return sb.ToString();
    }

    /// <summary>The font's PostScript name, without characters a PDF name cannot hold.</summary>
    private static string PostScriptName(SubsetFont.Face f)
    {
        // Only printable ASCII outside the PDF delimiters is kept; an empty result falls back to
        // "Font".
        var name = new string((f.PostScript ?? "").Where(c => c > ' ' && c < 127 && "[](){}<>/%#".IndexOf(c) < 0).ToArray());
        return name.Length > 0 ? name : "Font";
    }

    private static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the zlib stream is disposed, which flushes its last
        // block; zlib framing is what FlateDecode reads.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(data);
        return ms.ToArray();
    }

    /// <summary>
    /// Font tables are big-endian.
    /// </summary>
    private static int U16(byte[] b, int o) => b[o] << 8 | b[o + 1];
    private static uint U32(byte[] b, int o) => (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];
    private static short S16(byte[] b, int o) => (short)(b[o] << 8 | b[o + 1]);
}
