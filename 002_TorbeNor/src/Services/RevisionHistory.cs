namespace TorbeNor.Services;

/// <summary>
/// The document's amendment history: the incremental updates saved into one PDF file,
/// and what each of them added.
///
/// <para>A revision here is the stretch of file a writer appended up to and including
/// one <c>%%EOF</c>. Each revision's objects are read from its own bytes.</para>
/// </summary>
public static class RevisionHistory
{
    // ── revisions ────────────────────────────────────────────────────────────

    /// <summary>
    /// One saved state of a document: its number, its byte range, and where its
    /// cross-reference section is. <see cref="XrefOffset"/> is −1 for trailing bytes
    /// that no cross-reference section covers.
    /// </summary>
    public sealed record Revision(int Number, int Start, int End, int XrefOffset)
    {
        public int AddedBytes => End - Start;
        public bool IsOriginal => Number == 1;
    }

    static readonly System.Text.Encoding Latin1 = System.Text.Encoding.Latin1;

    /// <summary>
    /// Every saved state in <paramref name="bytes"/>, the last one last.
    ///
    /// <para>Found by walking the <c>/Prev</c> chain backwards from the last
    /// <c>startxref</c>, then ordering the sections by where each one's <c>%%EOF</c> ends.</para>
    /// </summary>
    public static List<Revision> Read(byte[] bytes)
    {
        var revisions = new List<Revision>();
        if (bytes.Length == 0) return revisions;

        string all = Latin1.GetString(bytes);
        var chain = new List<int>();
        var seen = new HashSet<int>();
        int at = LastStartXref(all);
        // The loop stops at the first offset that is negative, past the end of the file, already
        // visited, or beyond 1000 steps, so a cycle in the /Prev chain cannot run forever.
        for (int guard = 0; at >= 0 && at < bytes.Length && seen.Add(at) && guard++ < 1000; at = PrevOf(all, at))
        {
            int prev = PrevOf(all, at);
            // The chain is walked newest first. A linearized file's first-page section points
            // forward to its main section; the two are one save, so only the main one is listed.
            // Only a missing or self pointer ends the walk here; the seen set and the 1000-step
            // guard keep corrupt files from cycling.
            if (prev <= at) chain.Add(at);
            if (prev < 0 || prev == at) break;          // self pointers are corruption
        }
        if (chain.Count == 0) return revisions;

        // Each revision runs from the end of the previous one to the end of its own %%EOF.
        var ends = new List<int>();
        foreach (int x in chain)
        {
            // The search starts at the section's own cross-reference offset, so the %%EOF found is
            // the one closing that section. With no %%EOF, the revision runs to the end of the
            // file.
            int eof = all.IndexOf("%%EOF", x, System.StringComparison.Ordinal);
            // End-of-line bytes after %%EOF are counted in this revision, so the next revision
            // starts at its first real byte.
            ends.Add(eof < 0 ? bytes.Length : SkipEol(all, eof + "%%EOF".Length));
        }
        // The chain lists sections newest first and offsets need not rise with it. Sorting by end
        // position gives file order, so revision 1 is the earliest save.
        var order = System.Linq.Enumerable.Range(0, ends.Count).OrderBy(i => ends[i]).ToList();

        int start = 0;
        for (int n = 0; n < order.Count; n++)
        {
            int i = order[n];
            revisions.Add(new Revision(n + 1, start, ends[i], chain[i]));
            start = ends[i];
        }
        // Bytes after the last %%EOF that no cross-reference section claims still form a revision,
        // marked with XrefOffset −1, so the ranges always cover the whole file.
        if (start < bytes.Length)
            revisions.Add(new Revision(revisions.Count + 1, start, bytes.Length, -1));
        return revisions;
    }

    /// <summary>Whether an update only adds new objects and validation entries to the catalog, leaving every earlier object as it was.</summary>
    public static bool OnlyAddsValidationData(byte[] bytes, Revision revision)
    {
        // The first save, a section with no cross-reference, or an empty range can never be a
        // validation-only update.
        if (revision.IsOriginal || revision.XrefOffset < 0 || revision.End <= revision.Start) return false;
        try
        {
            string before = Latin1.GetString(bytes, 0, revision.Start);
            string appended = Latin1.GetString(bytes, revision.Start, revision.End - revision.Start);
            var originalXref = PdfXref.For(before);
            string original = originalXref.TrailerDict.Length > 0
                ? originalXref.TrailerDict : IncrementalAnnotService.LastTrailer(before);
            // /Size of the earlier trailer is one past the highest object number that existed
            // before this update. Any object numbered below it that is redefined here is a change
            // to earlier content.
            int size = IncrementalAnnotService.DictInt(original, "Size");
            int root = IncrementalAnnotService.RefNum(original, "Root");
            // An update that points the trailer at a different catalog changes the document, not
            // just its validation data. Its trailer is a classic one or its cross-reference stream's dictionary.
            var updateXref = PdfXref.For(Latin1.GetString(bytes, 0, revision.End));
            string updated = updateXref.TrailerDict.Length > 0 ? updateXref.TrailerDict : IncrementalAnnotService.LastTrailer(appended);
            if (IncrementalAnnotService.RefNum(updated, "Root") != root)
                return false;
            foreach (var (n, _, bodyStart) in Objects(appended))
            {
                int end = appended.IndexOf("endobj", bodyStart, System.StringComparison.Ordinal);
                if (end < 0) return false;
                string body = appended[bodyStart..end];
                // An object stream can carry objects that this text scan cannot see, so its
                // presence alone disqualifies the update.
                if (System.Text.RegularExpressions.Regex.IsMatch(body, @"/Type\s*/ObjStm\b")) return false;
                if (n == root)
                {
                    // The catalog may be rewritten, but only the keys in NeutralCatalogKeys may
                    // differ. Everything else must match the earlier body.
                    if (!SameApartFromValidation(IncrementalAnnotService.ObjBody(before, root), body.Trim()))
                        return false;
                }
                else if (n < size)
                    return false; // an object that already existed changed: not Validation Data
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Whether two catalog dictionaries hold the same entries once the validation keys are set aside.</summary>
    static bool SameApartFromValidation(string before, string after)
    {
        Dictionary<string, string> Keys(string dict)
            => PdfDictText.Entries(dict)
                .Where(p => !NeutralCatalogKeys.Contains(p.Item1))
                .GroupBy(p => p.Item1, System.StringComparer.Ordinal)
                .ToDictionary(g => g.Key,
                    g => System.Text.RegularExpressions.Regex.Replace(g.Last().Item2, @"\s+", " ").Trim(),
                    System.StringComparer.Ordinal);

        var a = Keys(before);
        var b = Keys(after);
        // Equal counts plus every key matching means neither dictionary has an entry the other
        // lacks.
        return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);
    }

    static readonly HashSet<string> NeutralCatalogKeys =
        new(System.StringComparer.Ordinal) { "/DSS", "/Extensions", "/SoldadexRoute" };

    // ── what an update added ─────────────────────────────────────────────────

    /// <summary>An annotation a single update introduced, named the way the review pane names one.</summary>
    public sealed record AddedAnnotation(string Subtype, string Author, DateTime? When, int ObjectNumber, string Name)
    {
        /// <summary>The identity used to match an annotation here against another in the same update.</summary>
        public string Key => string.IsNullOrEmpty(Name) ? $"#{ObjectNumber}" : Name;
    }

    /// <summary>
    /// An annotation or overlay as it stood in one object of the file — what it was,
    /// who made it, when, where, and the payload it carried.
    /// </summary>
    public sealed record AnnotState(int Number, int Offset, string Subtype, string Author, DateTime? When,
                                    string Name, string Rect, string Payload, string Overlay, string OverlayLabel)
    {
        /// <summary>
        /// Annotations without /NM fall back to "#" plus the object number, so unnamed ones still
        /// get distinct keys within one update.
        /// </summary>
        public string Key => string.IsNullOrEmpty(Name) ? $"#{Number}" : Name;

        /// <summary>The payload's <c>k</c> field, or null.</summary>
        public int? OwnKind
            => int.TryParse(PayloadField(@"""k""\s*:\s*(-?\d+)"), out var k) ? k : null;

        /// <summary>The payload's <c>rot</c> field, or 0.</summary>
        public double Rotation
            => double.TryParse(PayloadField(@"""rot""\s*:\s*(-?[\d.]+)"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 0;

        /// <summary>The payload's <c>txt</c> field, or empty.</summary>
        public string Text => PayloadField(@"""txt""\s*:\s*""((?:[^""\\]|\\.)*)""") ?? "";

        /// <summary>Whether the payload's <c>sp</c> field is true.</summary>
        public bool IsPolygon => PayloadField(@"""sp""\s*:\s*(true|false)") == "true";

        /// <summary>The first group of <paramref name="pattern"/> matched in <see cref="Payload"/>, or null.</summary>
        string? PayloadField(string pattern)
        {
            if (string.IsNullOrEmpty(Payload)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(Payload, pattern);
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    /// <summary>Annotation dictionaries an update defines, widgets and links left out.</summary>
    public static List<AddedAnnotation> AnnotationsIn(byte[] bytes, Revision revision)
    {
        var list = new List<AddedAnnotation>();
        if (revision.End <= revision.Start) return list;
        string text = Latin1.GetString(bytes, revision.Start, revision.End - revision.Start);
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                     text, @"(\d+)\s+\d+\s+obj\b"))
        {
            int bodyStart = m.Index + m.Length;
            int end = text.IndexOf("endobj", bodyStart, System.StringComparison.Ordinal);
            // Without endobj, at most 4000 characters are read as the body, so an unterminated
            // object cannot swallow the rest of the revision.
            if (end < 0) end = System.Math.Min(text.Length, bodyStart + 4000);
            string body = text[bodyStart..end];
            if (!System.Text.RegularExpressions.Regex.IsMatch(body, @"/Type\s*/Annot\b")) continue;

            string subtype = Match1(body, @"/Subtype\s*/(\w+)") ?? "Annot";
            // Form fields and links are annotations too, but the review pane does not list them.
            if (subtype == "Widget" || subtype == "Link") continue;

            string? author = PdfText(Match1(body, @"/T\s*(\((?:[^()\\]|\\.)*\)|<[0-9A-Fa-f\s]*>)"));
            DateTime? when = PdfDate(Match1(body, @"/M\s*(\(D[:'][^)]*\)|<[0-9A-Fa-f\s]*>)"));
            list.Add(new AddedAnnotation(subtype, author ?? "",
                when, int.TryParse(m.Groups[1].Value, out int n) ? n : 0,
                PdfText(Match1(body, @"/NM\s*(\((?:[^()\\]|\\.)*\)|<[0-9A-Fa-f\s]*>)"))));
        }
        return list;
    }

    /// <summary>Every annotation and overlay state in the whole file, in one pass.</summary>
    public static List<AnnotState> AllAnnotationStates(byte[] bytes)
    {
        var result = new List<AnnotState>();
        string all = Latin1.GetString(bytes);
        foreach (var (n, start, bodyStart) in Objects(all))
        {
            int end = all.IndexOf("endobj", bodyStart, System.StringComparison.Ordinal);
            // Bodies are capped; only those naming /Annot or /Soldadex near their start are read.
            if (end >= 0 && end - bodyStart > 200_000) end = bodyStart + 200_000;
            if (end < 0 || (all.IndexOf("/Annot", bodyStart, System.Math.Min(end, bodyStart + 600) - bodyStart, System.StringComparison.Ordinal) < 0 &&
                 all.IndexOf("/Soldadex", bodyStart, System.Math.Min(end, bodyStart + 600) - bodyStart, System.StringComparison.Ordinal) < 0)) continue;
            string body = all[bodyStart..end];
            string? overlay = null, overlayLabel = null;
            if (body.Contains("/SoldadexWM"))
            {
                overlay = "watermark";
                overlayLabel = PdfText(Match1(body, @"/SoldadexWMLabel\s*(\((?:[^()\\]|\\.)*\)|<[0-9A-Fa-f\s]*>)"));
            }
            else if (body.Contains("/SoldadexDeco"))
            {
                overlay = "stamp";
                overlayLabel = PdfText(Match1(body, @"/SoldadexDecoLabel\s*(\((?:[^()\\]|\\.)*\)|<[0-9A-Fa-f\s]*>)"));
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(body, @"/Type\s*/Annot\b"))
                continue;
            // Overlays lacking /Subtype are labelled "Content", and plain annotations lacking it
            // are labelled "Annot".
            string subtype = Match1(body, @"/Subtype\s*/(\w+)") ?? (overlay is null ? "Annot" : "Content");
            // Overlays are kept whatever their subtype. Only plain links and widgets are dropped.
            if (overlay is null && (subtype == "Link" || subtype == "Widget")) continue;
            result.Add(new AnnotState(
                n, start, subtype,
                PdfText(Match1(body, @"/T\s*(\((?:[^()\\]|\\.)*\)|<[0-9A-Fa-f\s]*>)")) ?? "",
                PdfDate(Match1(body, @"/M\s*(\(D[:'][^)]*\)|<[0-9A-Fa-f\s]*>)")),
                PdfText(Match1(body, @"/NM\s*(\((?:[^()\\]|\\.)*\)|<[0-9A-Fa-f\s]*>)")),
                Normalise(Match1(body, @"/Rect\s*\[([^\]]*)\]")),
                PdfText(Match1(body, System.Text.RegularExpressions.Regex.Escape("/SoldadexData") + @"\s*(\((?:[^()\\]|\\.)*\)|<[0-9A-Fa-f\s]*>)")),
                overlay, overlayLabel));
        }
        return result;
    }

    /// <summary>
    /// Rect numbers are rounded to one decimal, so the same box written with different precision
    /// compares equal. For example "10.04 20 30.96 40" becomes "10 20 31 40". A token that does not
    /// parse becomes 0.
    /// </summary>
    static string? Normalise(string? rect)
        => rect is null ? null : string.Join(" ", System.Text.RegularExpressions.Regex.Matches(rect, @"-?[\d.]+")
            .Select(m => double.TryParse(m.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? System.Math.Round(d, 1) : 0));

    /// <summary>The pages an update defines, each with the object numbers its <c>/Annots</c> and <c>/Contents</c> name.</summary>
    public static List<(int, List<int>)> PageAnnotsIn(byte[] bytes, Revision revision)
    {
        var list = new List<(int, List<int>)>();
        if (revision.End <= revision.Start) return list;
        string text = Latin1.GetString(bytes, revision.Start, revision.End - revision.Start);
        foreach (var (n, _, bodyStart) in Objects(text))
        {
            int end = text.IndexOf("endobj", bodyStart, System.StringComparison.Ordinal);
            // The cheap check within the first 600 characters filters objects before the regex,
            // which then requires /Type /Page.
            if (end < 0 || text.IndexOf("/Page", bodyStart, System.Math.Min(end, bodyStart + 600) - bodyStart, System.StringComparison.Ordinal) < 0) continue;
            string body = text[bodyStart..end];
            if (!System.Text.RegularExpressions.Regex.IsMatch(body, @"/Type\s*/Page\b")) continue;

            var refs = new List<int>();
            var annots = System.Text.RegularExpressions.Regex.Match(body, @"/Annots\s*\[([^\]]*)\]");
            if (annots.Success)
                foreach (System.Text.RegularExpressions.Match r in System.Text.RegularExpressions.Regex.Matches(annots.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                    refs.Add(int.Parse(r.Groups[1].Value));
            var contents = System.Text.RegularExpressions.Regex.Match(body, @"/Contents\s*(\[[^\]]*\]|\d+\s+\d+\s+R)");
            if (contents.Success)
                foreach (System.Text.RegularExpressions.Match r in System.Text.RegularExpressions.Regex.Matches(contents.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                    refs.Add(int.Parse(r.Groups[1].Value));
            list.Add((n, refs));
        }
        return list;
    }

    // ── document order ───────────────────────────────────────────────────────

    /// <summary>The pages' object numbers in reading order — from the final state, which is what is on screen.</summary>
    public static List<int> PageOrder(byte[] bytes)
    {
        var order = new List<int>();
        string all = Latin1.GetString(bytes);
        // Every object's offset, so the tree can be walked without a library.
        var offsets = ObjectOffsets(all);
        // The last trailer naming a /Root: an incremental update appends its own,
        // which names the current catalog.
        int root = 0;
        // Every trailer is visited and the last one with /Root wins, because a later update's
        // trailer names the current catalog.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(all, @"trailer[\s\S]{0,3000}?>>"))
        {
            var r = System.Text.RegularExpressions.Regex.Match(m.Value, @"/Root\s+(\d+)\s+\d+\s+R");
            if (r.Success) root = int.Parse(r.Groups[1].Value);
        }
        // A file whose sections are all cross-reference streams has no "trailer" keyword, so the
        // catalog is looked for in an XRef dictionary instead.
        if (root == 0)
        {
            // Cross-reference-stream file: the Root named by the first xref stream.
            var xs = System.Text.RegularExpressions.Regex.Match(all, @"/Type\s*/XRef[\s\S]{0,3000}?/Root\s+(\d+)\s+\d+\s+R");
            if (xs.Success) root = int.Parse(xs.Groups[1].Value);
        }
        if (root == 0 || !offsets.TryGetValue(root, out int catPos)) return order;
        var pm = System.Text.RegularExpressions.Regex.Match(BodyAt(all, catPos), @"/Pages\s+(\d+)\s+\d+\s+R");
        if (!pm.Success) return order;
        int pagesRoot = int.Parse(pm.Groups[1].Value);

        var seen = new HashSet<int>();
        void Walk(int num, int depth)
        {
            // The depth limit of 32 and the seen set stop a page tree that loops or is absurdly
            // deep. A page named twice is listed once.
            if (depth > 32 || !seen.Add(num) || !offsets.TryGetValue(num, out int pos)) return;
            string body = BodyAt(all, pos);
            // This matches leaf pages only. /Pages nodes fall through to their /Kids.
            if (System.Text.RegularExpressions.Regex.IsMatch(body, @"/Type\s*/Page\b(?!s)"))
            {
                order.Add(num);
                return;
            }
            var kids = System.Text.RegularExpressions.Regex.Match(body, @"/Kids\s*\[([^\]]*)\]");
            if (!kids.Success) return;
            foreach (System.Text.RegularExpressions.Match k in System.Text.RegularExpressions.Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                Walk(int.Parse(k.Groups[1].Value), depth + 1);
        }
        Walk(pagesRoot, 0);
        return order;

    }

    // ── what an update changed ───────────────────────────────────────────────

    /// <summary>
    /// A comment or overlay an update added (<c>'+'</c>), changed (<c>'~'</c>) or took off its page
    /// (<c>'-'</c>): its state then, and its page from 1 in the order shown (0 when no page lists it).
    /// </summary>
    public sealed record Change(char What, AnnotState State, int Page);

    /// <summary>
    /// What each of <paramref name="revisions"/> (all of the file's, in order) did to the comments
    /// and overlays: each state a save writes is added when no earlier save had one under its
    /// <see cref="AnnotState.Key"/>, changed when its place or payload differs from the last one, and
    /// one a page it writes again no longer lists (<see cref="PageAnnotsIn"/>) is taken off; each on
    /// its page as the pages are shown (<see cref="PageOrder"/>).
    /// </summary>
    public static List<Change>[] Changes(byte[] bytes, IReadOnlyList<Revision> revisions)
    {
        var states = AllAnnotationStates(bytes);
        var order = PageOrder(bytes);
        // As of the saves gone through: each key's last state, what each page lists, and the page listing each object.
        var last = new Dictionary<string, AnnotState>();
        var listed = new Dictionary<int, List<int>>();
        var pageOf = new Dictionary<int, int>();
        int PageNumber(int number) => pageOf.TryGetValue(number, out int page) ? order.IndexOf(page) + 1 : 0;
        var result = new List<Change>[revisions.Count];
        for (int i = 0; i < revisions.Count; i++)
        {
            var revision = revisions[i];
            var written = states.Where(s => s.Offset >= revision.Start && s.Offset < revision.End).ToList();
            var pages = PageAnnotsIn(bytes, revision);
            foreach (var (page, refs) in pages)
                foreach (int n in refs) pageOf[n] = page;
            var changes = result[i] = [];
            foreach (var s in written)
                if (!last.TryGetValue(s.Key, out var was)) changes.Add(new('+', s, PageNumber(s.Number)));
                else if ((was.Rect, was.Payload, was.OverlayLabel) != (s.Rect, s.Payload, s.OverlayLabel)) changes.Add(new('~', s, PageNumber(s.Number)));
            foreach (var (page, refs) in pages)
            {
                foreach (int n in listed.GetValueOrDefault(page, []).Except(refs))
                    if (states.LastOrDefault(s => s.Number == n && s.Offset < revision.Start) is { } gone && written.All(s => s.Key != gone.Key))
                        changes.Add(new('-', gone, order.IndexOf(page) + 1));
                listed[page] = refs;
            }
            foreach (var s in written) last[s.Key] = s;
        }
        return result;
    }

    /// <summary>object number → offset where its body starts; a later definition replaces an earlier one.</summary>
    static Dictionary<int, int> ObjectOffsets(string all)
    {
        var map = new Dictionary<int, int>();
        foreach (var (n, _, bodyStart) in Objects(all))
            map[n] = bodyStart;
        return map;
    }

    /// <summary>Every <c>N G obj</c> header in the text: the object number, where the header starts, and where its body starts.</summary>
    static System.Collections.Generic.IEnumerable<(int Num, int Start, int BodyStart)> Objects(string all)
    {
        int i = 0;
        while ((i = all.IndexOf("obj", i, System.StringComparison.Ordinal)) >= 0)
        {
            int after = i + 3;
            // "obj" followed by a letter, digit or underscore is part of a longer word such as
            // "objstm", not a header keyword.
            if (after < all.Length && (char.IsLetterOrDigit(all[after]) || all[after] == '_')) { i = after; continue; }
            int p = i - 1;
            // A header needs white space, then a generation number, then white space, then an
            // object number before "obj". Any shape that falls short is skipped, not guessed at.
            if (p < 0 || !IsWhitespace(all[p])) { i = after; continue; }
            while (p >= 0 && IsWhitespace(all[p])) p--;
            int gEnd = p + 1;
            while (p >= 0 && char.IsAsciiDigit(all[p])) p--;
            if (p + 1 == gEnd) { i = after; continue; }
            if (p < 0 || !IsWhitespace(all[p])) { i = after; continue; }
            while (p >= 0 && IsWhitespace(all[p])) p--;
            int nEnd = p + 1;
            while (p >= 0 && char.IsAsciiDigit(all[p])) p--;
            int nStart = p + 1;
            if (nStart == nEnd) { i = after; continue; }
            // An object number too large for int is skipped rather than throwing.
            if (int.TryParse(all.AsSpan(nStart, nEnd - nStart), out int num))
                yield return (num, nStart, after);
            i = after;
        }
    }

    /// <summary>PDF white-space characters, vertical tab not among them.</summary>
    internal static bool IsWhitespace(char c)
        => c is '\0' or '\t' or '\n' or '\f' or '\r' or ' ';

    static string BodyAt(string all, int bodyStart)
    {
        int end = all.IndexOf("endobj", bodyStart, System.StringComparison.Ordinal);
        if (end < 0) end = all.Length;
        // Bodies are capped at 20 000 characters. A missing endobj reads to the end of the file,
        // up to that cap.
        return all[bodyStart..System.Math.Min(end, bodyStart + 20000)];
    }

    static int LastStartXref(string all)
    {
        // The last startxref belongs to the newest update, which is where the /Prev chain starts.
        int i = all.LastIndexOf("startxref", System.StringComparison.Ordinal);
        if (i < 0) return -1;
        var m = System.Text.RegularExpressions.Regex.Match(all[(i + "startxref".Length)..], @"\s*(\d+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out int v) ? v : -1;
    }

    static int PrevOf(string all, int xrefOffset)
    {
        if (xrefOffset < 0 || xrefOffset >= all.Length) return -1;
        // Traditional section: trailer dictionary with /Prev.
        int t = all.IndexOf("trailer", xrefOffset, System.StringComparison.Ordinal);
        int e = all.IndexOf("%%EOF", xrefOffset, System.StringComparison.Ordinal);
        // A "trailer" keyword before the next %%EOF marks a traditional section. Otherwise the
        // offset is taken to be a cross-reference stream object.
        if (t >= 0 && (e < 0 || t < e))
        {
            // /Prev is looked for only within 2000 characters after "trailer".
            int te = System.Math.Min(all.Length, t + 2000);
            var tm = System.Text.RegularExpressions.Regex.Match(all[t..te], @"/Prev\s+(\d+)");
            return tm.Success ? int.Parse(tm.Groups[1].Value) : -1;
        }
        // Cross-reference stream: its dictionary sits right after "N N obj".
        int s = all.IndexOf("stream", xrefOffset, System.StringComparison.Ordinal);
        // The stream dictionary ends where "stream" begins. Without it, the search is limited to
        // 2000 characters.
        int dictEnd = s > 0 ? s : System.Math.Min(all.Length, xrefOffset + 2000);
        var dm = System.Text.RegularExpressions.Regex.Match(all[xrefOffset..dictEnd], @"/Prev\s+(\d+)");
        return dm.Success ? int.Parse(dm.Groups[1].Value) : -1;
    }

    static int SkipEol(string all, int i)
    {
        while (i < all.Length && (all[i] == '\r' || all[i] == '\n')) i++;
        return i;
    }

    static string? Match1(string s, string pattern)
    {
        var m = System.Text.RegularExpressions.Regex.Match(s, pattern, System.Text.RegularExpressions.RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>A scanned literal or hex string — its text, or null. Latin-1/UTF-16 only; enough for an author's name.</summary>
    static string? PdfText(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        byte[] b;
        if (raw[0] == '<')
        {
            string hex = System.Text.RegularExpressions.Regex.Replace(raw.Trim('<', '>'), @"\s", "");
            // An odd number of hex digits is completed with a trailing 0, as PDF hex strings are
            // read.
            if (hex.Length % 2 == 1) hex += "0";
            b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        else
        {
            // Only escaped parentheses and backslashes are unescaped. Other escapes stay as
            // written.
            string s = System.Text.RegularExpressions.Regex.Replace(raw[1..^1], @"\\([()\\])", "$1");
            b = Latin1.GetBytes(s);
        }
        // A leading FE FF marks UTF-16BE text. Anything else is read one byte per character as
        // Latin-1.
        return b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF
            ? System.Text.Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2)
            : Latin1.GetString(b);
    }

    static DateTime? PdfDate(string? raw)
    {
        string? s = PdfText(raw);
        if (s is null) return null;
        // D:YYYYMMDDHHmmSS, any of it after the year optional.
        var m = System.Text.RegularExpressions.Regex.Match(s, @"D:(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?");
        int P(int g, int fallback) => m.Groups[g].Success ? int.Parse(m.Groups[g].Value) : fallback;
        if (!m.Success) return null;
        // Missing month or day default to 1 and missing time parts to 0, so "D:2020" becomes the
        // start of that year. Impossible values such as month 13 make the constructor throw, which
        // yields null.
        try { return new DateTime(P(1, 1), P(2, 1), P(3, 1), P(4, 0), P(5, 0), P(6, 0)); }
        catch { return null; }
    }
}
