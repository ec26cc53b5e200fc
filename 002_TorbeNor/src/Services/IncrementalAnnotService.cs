using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Saves annotations as an incremental update: the bytes of the file stay as they were and the
/// changed objects, a cross-reference section and a trailer are appended after its %%EOF, so
/// every earlier state stays readable (<see cref="RevisionHistory"/>) and earlier signatures
/// keep what they signed. Also the PDF-text helpers the other appending writers share.
/// </summary>
public static class IncrementalAnnotService
{
    static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// Emits a unit-square XObject (a picture, or a form from a PDF) from <paramref name="next"/>
    /// on and returns its number; 0 when there is nothing to draw.
    /// </summary>
    public delegate int PictureEmit(ref int next, Action<int, string> emit);

    /// <summary>
    /// One annotation to write: <paramref name="Data"/> is saved whole; <paramref name="Shape"/>
    /// is what is drawn and placed (the data with any turn written into its points);
    /// <paramref name="Glyphs"/> a free-text box's lettering as path operators in Base units;
    /// <paramref name="Extra"/> more raw entries (a measurement's /IT, /Measure and /Subj).
    /// </summary>
    public sealed record Annot(AnnotationData Data, AnnotationData Shape, string? Glyphs = null,
        string Extra = "", PictureEmit? Picture = null);

    /// <summary>The annotations a page is to carry, in order, bottom first.</summary>
    public sealed record Page(int Index, IReadOnlyList<Annot> Annots);

    // ---- reading the text of a PDF ----

    /// <summary>The number after the last <paramref name="keyword"/> (e.g. startxref).</summary>
    public static int LastInt(string all, string keyword) => SigningService.LastInt(all, keyword);

    /// <summary>The last classic trailer dictionary.</summary>
    public static string LastTrailer(string all)
    {
        int i = all.LastIndexOf("trailer", StringComparison.Ordinal);
        if (i < 0) throw new InvalidOperationException("No classic trailer (unsupported PDF structure).");
        int open = all.IndexOf("<<", i, StringComparison.Ordinal);
        return PdfDictText.Write(PdfDictText.Entries(all[open..]));
    }

    /// <summary>The integer value of /<paramref name="key"/> in a dictionary's text.</summary>
    public static int DictInt(string dict, string key) => SigningService.DictInt(dict, key);

    /// <summary>The object number /<paramref name="key"/> refers to.</summary>
    public static int RefNum(string dict, string key) => SigningService.RefNum(dict, key);

    /// <summary>The body of object <paramref name="num"/> as the file now stands, between "obj" and "endobj".</summary>
    public static string ObjBody(string all, int num)
    {
        if (PdfXref.For(all).Body(num, out var body)) return body;
        // A file whose cross-reference cannot be followed: the last header of that number wins.
        var m = Regex.Matches(all, $@"(?<![0-9]){num}\s+\d+\s+obj\b");
        if (m.Count == 0) throw new InvalidOperationException($"Object {num} not found.");
        int start = m[^1].Index + m[^1].Length, end = all.IndexOf("endobj", start, StringComparison.Ordinal);
        return all[start..(end < 0 ? all.Length : end)].Trim();
    }

    // ---- saving ----

    /// <summary>
    /// <paramref name="pdf"/> with each listed page carrying exactly the given annotations as an
    /// appended update. What the editor read from the page is replaced; what it does not read
    /// (links, form fields, other kinds) stays, each comment above as many of those as its
    /// <see cref="AnnotationData.KeptBelow"/> says. An annotation that is unchanged, thread and all,
    /// keeps its object untouched; a changed one is rewritten under its own number. The comment
    /// layers' shown and locked state goes into the default view.
    /// </summary>
    public static byte[] Save(byte[] pdf, IReadOnlyList<Page> pages) => Append(pdf, (u, doc) =>
    {
        var layers = PdfAnnotationReader.LayerStates(doc);
        string? blank = null;
        foreach (var page in pages)
        {
            if ((uint)page.Index >= (uint)doc.PageCount) continue;
            var pdfPage = doc.Pages[page.Index];
            int pageNum = pdfPage.Reference!.ObjectNumber;
            var frame = PageFrame.Of(pdfPage);
            var read = PdfAnnotationReader.Page(doc, page.Index, layers);
            var ours = read.SelectMany(f => f.Thread.Append(f.Number)).Where(n => n > 0).ToHashSet();

            // What stays: every entry the editor did not read, in its order. The popups of a
            // comment stay while it does, and go with it.
            var popups = new List<(string Item, int Parent)>();
            var stay = new List<string>();
            string body = ObjBody(u.All, pageNum);
            foreach (var item in PdfDictText.Items(u.Value(PdfDictText.Get(body, "/Annots"))))
            {
                var num = Regex.Match(item, @"^(\d+)\s+\d+\s+R$");
                if (!num.Success) { stay.Add(item); continue; }
                int n = int.Parse(num.Groups[1].Value);
                if (ours.Contains(n)) continue;
                var d = doc.Internals.GetObject(new PdfObjectID(n)) as PdfDictionary;
                if (d?.Elements.GetName("/Subtype") == "/Popup" && d.Elements["/Parent"] is PdfReference parent && ours.Contains(parent.ObjectNumber))
                    popups.Add((item, parent.ObjectNumber));
                else stay.Add(item);
            }

            var kept = new HashSet<int>();
            // Pieces cut from one annotation of another program stay that annotation while all
            // of them are unchanged.
            foreach (var cut in page.Annots.Where(a => a.Data.NameOf != null).GroupBy(a => a.Data.NameOf!))
            {
                var was = read.Where(f => f.Data.NameOf == cut.Key).ToList();
                if (was.Count > 0 && was.Count == cut.Count()
                    && was.Select(f => f.Data.ToJson() + f.Data.ThreadJson()).Order().SequenceEqual(cut.Select(a => a.Data.ToJson() + a.Data.ThreadJson()).Order()))
                    kept.Add(was[0].Number);
            }
            var placed = new HashSet<int>();
            // Each comment's entries: itself, its thread and popups.
            var groups = new List<List<string>>();
            foreach (var a in page.Annots)
            {
                var refs = new List<string>();
                groups.Add(refs);
                string name = a.Data.Name ?? a.Data.Id.ToString();
                var old = a.Data.NameOf != null
                    ? read.FirstOrDefault(f => f.Data.NameOf == a.Data.NameOf && kept.Contains(f.Number))
                    : read.FirstOrDefault(f => f.Data.NameOf == null && (f.Data.Name ?? f.Data.Id.ToString()) == name);
                if (old != null && old.Number > 0 && kept.Contains(old.Number) && placed.Contains(old.Number)) continue;
                if (old != null && old.Number > 0 && placed.Contains(old.Number))
                {
                    // A second comment under the same name (a copy that kept it) is a new one.
                    (old, name) = (null, Guid.NewGuid().ToString());
                }
                if (old != null && old.Number > 0
                    && (kept.Contains(old.Number) || old.Data.ToJson() + old.Data.ThreadJson() == a.Data.ToJson() + a.Data.ThreadJson()))
                {
                    placed.Add(old.Number);
                    refs.Add($"{old.Number} 0 R");
                    refs.AddRange(old.Thread.Select(t => $"{t} 0 R"));
                    continue;
                }
                int picture = a.Picture?.Invoke(ref u.Next, u.Emit) ?? 0;
                var (form, rect) = AnnotationApText.Appearance(a.Shape, frame, a.Glyphs, picture, ref u.Next, u.Emit);
                string ap = $"<< /N {form} 0 R >>";
                // A picture that cannot be drawn again keeps the appearance it had.
                if (picture == 0 && old != null && old.Number > 0 && a.Shape.Kind is Models.AnnotationKind.Stamp
                        or Models.AnnotationKind.Image or Models.AnnotationKind.Signature
                    && PdfDictText.Get(ObjBody(u.All, old.Number), "/AP") is { } oldAp)
                    ap = oldAp;
                int num = old != null && old.Number > 0 && a.Data.NameOf == null && placed.Add(old.Number) ? old.Number : u.Next++;
                int ocg = string.IsNullOrWhiteSpace(a.Data.Layer) ? 0 : u.Layer(a.Data.Layer!);
                u.Emit(num, $"{num} 0 obj\n{AnnotationApText.Dict(a.Data, a.Shape, frame, rect, ap, pageNum, ocg, a.Extra, name)}\nendobj\n");
                refs.Add($"{num} 0 R");
                // A reply draws nothing (its comment shows it), not the icon a viewer makes for a note without a picture.
                if (a.Data.Replies.Count > 0) blank ??= u.Add("<< /Type /XObject /Subtype /Form /BBox [0 0 1 1] /Length 0 >>\nstream\n\nendstream");
                foreach (var r in a.Data.Replies)
                    refs.Add(u.Add(AnnotationApText.Thread(num, rect, r.Id, r.Author, r.Text, r.When, r.FileCreated, r.FileModified, null, blank)));
                foreach (var s in a.Data.States)
                    refs.Add(u.Add(AnnotationApText.Thread(num, rect, s.Id, s.Author, "", s.When, s.FileCreated, s.FileModified, s.State)));
            }
            foreach (var (item, parent) in popups)
                groups.FirstOrDefault(g => g.Contains($"{parent} 0 R"))?.Add(item);
            foreach (var a in page.Annots)
                if (a.Data.Layer is { } layer && u.Layers.TryGetValue(layer, out int group)) u.States[group] = (a.Data.LayerHidden, a.Data.LayerLocked);

            // Each comment goes back above as many of the entries that stay as it had below it
            // (all of them when new or brought to the front).
            var levels = AnnotsOrder.Levels(page.Annots.Select(a => a.Data.KeptBelow).ToList(), stay.Count);
            var annots = new List<string>();
            int next = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                while (next < levels[i]) annots.Add(stay[next++]);
                annots.AddRange(groups[i]);
            }
            annots.AddRange(stay.Skip(next));
            var entries = PdfDictText.Entries(body).Where(p => p.Key != "/Annots").ToList();
            entries.Add(("/Annots", "[" + string.Join(" ", annots) + "]"));
            u.Emit(pageNum, $"{pageNum} 0 obj\n{PdfDictText.Write(entries)}\nendobj\n");
        }
    });

    /// <summary>
    /// <paramref name="pdf"/> with the given annotations painted into their pages' content as an
    /// appended update: they become part of the page and are no longer annotations. With
    /// <paramref name="printing"/> those not marked to print are left out, as on paper.
    /// </summary>
    public static byte[] Burn(byte[] pdf, IReadOnlyList<Page> pages, bool printing) => Append(pdf, (u, doc) =>
    {
        foreach (var page in pages)
        {
            if ((uint)page.Index >= (uint)doc.PageCount) continue;
            var pdfPage = doc.Pages[page.Index];
            int pageNum = pdfPage.Reference!.ObjectNumber;
            var frame = PageFrame.Of(pdfPage);
            var content = new StringBuilder("Q\n");
            var names = new List<string>();
            foreach (var a in page.Annots.Where(a => !printing || a.Data.IsPrintable))
            {
                int picture = a.Picture?.Invoke(ref u.Next, u.Emit) ?? 0;
                var (form, rect) = AnnotationApText.Appearance(a.Shape, frame, a.Glyphs, picture, ref u.Next, u.Emit, burned: true);
                // The form's turn moves its box; the translation puts the turned box on the /Rect.
                var box = AnnotationApText.Box(a.Shape);
                var (ta, tb, tc, td) = frame.Turn;
                double w = box.W * 0.75, h = box.H * 0.75;
                double minX = new[] { 0, ta * w, tc * h, ta * w + tc * h }.Min(), minY = new[] { 0, tb * w, td * h, tb * w + td * h }.Min();
                string nm = "/SdxB" + names.Count;
                names.Add($"{nm} {form} 0 R");
                content.Append($"q 1 0 0 1 {AnnotationApText.N(rect[0] - minX)} {AnnotationApText.N(rect[1] - minY)} cm {nm} Do Q\n");
            }
            if (names.Count == 0) continue;
            // The page's own drawing is closed in q … Q so its state cannot reach ours.
            string open = u.Add("<< /Length 2 >>\nstream\nq\n\nendstream");
            string ours = u.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");

            string body = ObjBody(u.All, pageNum);
            var entries = PdfDictText.Entries(body);
            // /Contents is a stream, an array, or a reference to either; a stream stays a reference.
            string? was = PdfDictText.Get(body, "/Contents");
            string? array = u.Value(was);
            var contents = PdfDictText.Items(array != null && array.TrimStart().StartsWith('[') ? array : was);
            var resources = PdfDictText.Entries(u.Value(Inherited(u.All, body, "/Resources")) ?? "<< >>");
            var xobjects = PdfDictText.Entries(u.Value(resources.Where(p => p.Key == "/XObject").Select(p => p.Value).LastOrDefault()) ?? "<< >>");
            xobjects.AddRange(names.Select(n => (n.Split(' ')[0], n[(n.IndexOf(' ') + 1)..])));
            resources = resources.Where(p => p.Key != "/XObject").Append(("/XObject", PdfDictText.Write(xobjects))).ToList();
            entries = entries.Where(p => p.Key is not ("/Contents" or "/Resources")).ToList();
            entries.Add(("/Contents", "[" + string.Join(" ", contents.Prepend(open).Append(ours)) + "]"));
            entries.Add(("/Resources", PdfDictText.Write(resources)));
            u.Emit(pageNum, $"{pageNum} 0 obj\n{PdfDictText.Write(entries)}\nendobj\n");
        }
    });

    /// <summary>
    /// A picture as an image XObject from <paramref name="next"/> on: BGRA pixels, top row first.
    /// The alpha goes into a soft mask when any pixel is not opaque. Returns its number.
    /// </summary>
    public static int EmitImage(ref int next, Action<int, string> emit, byte[] bgra, int width, int height)
    {
        var rgb = new byte[width * height * 3];
        var alpha = new byte[width * height];
        bool see = false;
        for (int i = 0; i < width * height; i++)
        {
            rgb[3 * i] = bgra[4 * i + 2]; rgb[3 * i + 1] = bgra[4 * i + 1]; rgb[3 * i + 2] = bgra[4 * i];
            alpha[i] = bgra[4 * i + 3];
            see |= alpha[i] != 255;
        }
        string Image(int num, byte[] raw, string space, string more)
        {
            var z = SigningService.Deflate(raw);
            return $"{num} 0 obj\n<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace {space} " +
                   $"/BitsPerComponent 8{more} /Filter /FlateDecode /Length {z.Length} >>\nstream\n{Latin1.GetString(z)}\nendstream\nendobj\n";
        }
        int mask = see ? next++ : 0;
        if (see) emit(mask, Image(mask, alpha, "/DeviceGray", ""));
        int id = next++;
        emit(id, Image(id, rgb, "/DeviceRGB", see ? $" /SMask {mask} 0 R" : ""));
        return id;
    }

    // ---- the update ----

    /// <summary>The appended part being written: its objects, and the layers it adds.</summary>
    sealed class Update(string all, int baseLen, int next)
    {
        public readonly string All = all;
        public readonly StringBuilder Text = new();
        public readonly Dictionary<int, int> Offsets = new();
        public readonly Dictionary<string, int> Layers = new(StringComparer.Ordinal);
        public readonly List<int> NewLayers = new();
        /// <summary>The comment layers' state as the editor has it (off, locked), by object number.</summary>
        public readonly Dictionary<int, (bool Off, bool Locked)> States = new();
        public int Next = next;

        public void Emit(int num, string text) { Offsets[num] = baseLen + Text.Length; Text.Append(text); }

        /// <summary>Writes a new object and returns a reference to it.</summary>
        public string Add(string body) { int n = Next++; Emit(n, $"{n} 0 obj\n{body}\nendobj\n"); return $"{n} 0 R"; }

        /// <summary>The object a value refers to, or the value itself.</summary>
        public string? Value(string? v)
            => v != null && Regex.Match(v, @"^(\d+)\s+\d+\s+R$") is { Success: true } m ? ObjBody(All, int.Parse(m.Groups[1].Value)) : v;

        /// <summary>The optional-content group named <paramref name="name"/>, made when the file has none.</summary>
        public int Layer(string name)
        {
            if (Layers.TryGetValue(name, out int n)) return n;
            n = Next++;
            Emit(n, $"{n} 0 obj\n<< /Type /OCG /Name {AnnotationApText.Str(name)} >>\nendobj\n");
            NewLayers.Add(n);
            return Layers[name] = n;
        }
    }

    static byte[] Append(byte[] pdf, Action<Update, PdfDocument> write)
    {
        string all = Latin1.GetString(pdf);
        var xref = PdfXref.For(all);
        int startxref = LastInt(all, "startxref");
        string trailer = xref.TrailerDict.Length > 0 ? xref.TrailerDict : LastTrailer(all);
        // Plain-text objects in an encrypted file would not match its encryption.
        if (Regex.IsMatch(trailer, @"/Encrypt\b")) throw new InvalidOperationException("The document is encrypted.");
        int size = DictInt(trailer, "Size");
        int root = RefNum(trailer, "Root");

        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
        int baseLen = pdf.Length + (all.EndsWith('\n') ? 0 : 1);
        var u = new Update(all, baseLen, size);
        // The layers the file already has, by name.
        var ocProps = Resolve(doc.Internals.Catalog.Elements["/OCProperties"]) as PdfDictionary;
        foreach (var g in (Resolve(ocProps?.Elements["/OCGs"]) as PdfArray)?.Elements.OfType<PdfReference>() ?? [])
            if ((g.Value as PdfDictionary)?.Elements.GetString("/Name") is { Length: > 0 } n) u.Layers.TryAdd(n, g.ObjectNumber);

        write(u, doc);
        if (u.NewLayers.Count > 0 || u.States.Count > 0)
        {
            string catalog = ObjBody(all, root);
            var props = PdfDictText.Entries(u.Value(PdfDictText.Get(catalog, "/OCProperties")) ?? "<< >>");
            var view = PdfDictText.Entries(u.Value(props.Where(p => p.Key == "/D").Select(p => p.Value).LastOrDefault()) ?? "<< >>");
            // The comment layers switched off or locked go in the default view's /OFF and /Locked.
            bool changed = u.NewLayers.Count > 0;
            foreach (var (key, on) in new (string, Func<(bool Off, bool Locked), bool>)[] { ("/OFF", s => s.Off), ("/Locked", s => s.Locked) })
            {
                var was = PdfDictText.Items(u.Value(view.Where(p => p.Key == key).Select(p => p.Value).LastOrDefault()));
                var now = was.Where(r => !u.States.ContainsKey(int.TryParse(r.Split(' ')[0], out int n) ? n : 0))
                    .Concat(u.States.Where(g => on(g.Value)).Select(g => $"{g.Key} 0 R")).ToList();
                if (now.Order().SequenceEqual(was.Order())) continue;
                view = view.Where(p => p.Key != key).Append((key, "[" + string.Join(" ", now) + "]")).ToList();
                changed = true;
            }
            if (changed)
            {
                // The catalog lists the new layers, which are on in the default view unless switched off.
                var groups = PdfDictText.Items(u.Value(props.Where(p => p.Key == "/OCGs").Select(p => p.Value).LastOrDefault())).ToList();
                groups.AddRange(u.NewLayers.Select(n => $"{n} 0 R"));
                if (!props.Any(p => p.Key == "/D")) view.Insert(0, ("/Order", "[" + string.Join(" ", groups) + "]"));
                props = props.Where(p => p.Key is not ("/OCGs" or "/D")).Prepend(("/OCGs", "[" + string.Join(" ", groups) + "]"))
                    .Append(("/D", PdfDictText.Write(view))).ToList();
                var entries = PdfDictText.Entries(catalog).Where(p => p.Key != "/OCProperties").Append(("/OCProperties", PdfDictText.Write(props)));
                u.Emit(root, $"{root} 0 obj\n{PdfDictText.Write(entries)}\nendobj\n");
            }
        }
        if (u.Offsets.Count == 0) return pdf;
        XrefSection.Append(u.Text, baseLen, u.Offsets, u.Next, root, startxref, xref.IdArray,
                           XrefSection.InfoRef(all), XrefSection.IsStreamAt(all, startxref));

        byte[] tail = Latin1.GetBytes((baseLen > pdf.Length ? "\n" : "") + u.Text);
        var output = new byte[pdf.Length + tail.Length];
        Buffer.BlockCopy(pdf, 0, output, 0, pdf.Length);
        Buffer.BlockCopy(tail, 0, output, pdf.Length, tail.Length);
        return output;
    }

    /// <summary>A page entry that may be inherited from the page tree (/Resources).</summary>
    static string? Inherited(string all, string body, string key)
    {
        for (int depth = 0; depth < 16; depth++)
        {
            if (PdfDictText.Get(body, key) is { } v) return v;
            if (PdfDictText.Get(body, "/Parent") is not { } parent || !Regex.IsMatch(parent, @"^\d+\s+\d+\s+R$")) return null;
            body = ObjBody(all, int.Parse(parent.Split(' ')[0]));
        }
        return null;
    }

    static PdfItem? Resolve(PdfItem? i) => i is PdfReference r ? r.Value : i;
}
