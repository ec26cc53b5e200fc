using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

// Optional-content layers: list what the /OCProperties dictionary declares.
// The default configuration's /D /Order tree is walked depth-first, because
// grouping lives there, and labels are kept as the PDF wrote them.
// Enumeration only: the alternate /Configs array is not read. A producer that
// ships no /Order still gets one flat row per layer in the root's /OCGs order.
public static class PdfLayers
{
    private const int MaxRows = 5000;

    public sealed record Entry(int Index, string Name, int Depth, bool OnByDefault, bool Locked)
    {
        // A group label: an Order entry that is an array whose first element
        // is a string, per 8.11.4.3 — a caption, not a layer.
        public bool IsLabel => Index < 0;
    }

    // Per page, what its /Resources /Properties refer to. ByName maps a
    // layer's name to the /OCGs indices of the layers carrying that name,
    // for every property entry that is itself a layer; Memberships holds,
    // for every property entry that is a membership dictionary, the indices
    // of the layers its /OCGs names.
    public sealed record PageLayers(
        Dictionary<string, List<int>> ByName,
        List<List<int>> Memberships);

    public static List<Entry> Read(byte[] pdf) => ReadMap(pdf).Entries;

    // The same walk, also returning the per-page layer references. Both
    // lists are empty when the document declares no layers or cannot be read.
    public static (List<Entry> Entries, List<PageLayers> Pages) ReadMap(byte[] pdf)
    {
        var list = new List<Entry>();
        var pages = new List<PageLayers>();
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            var props = ((PdfDictionary)doc.Internals.Catalog).Elements.GetDictionary("/OCProperties");
            var ocgs = props?.Elements.GetArray("/OCGs");
            if (ocgs == null || ocgs.Elements.Count == 0) return (list, pages);

            // Keyed by object identity, because the same layer dictionary is reached through
            // different references from /OCGs, /Order and page resources.
            var index = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < ocgs.Elements.Count; i++)
            {
                // A layer listed twice in /OCGs keeps its first index.
                if (Resolve(ocgs.Elements[i]) is PdfDictionary g && !index.ContainsKey(g)) index[g] = i;
            }

            // Default configuration /D: one /Order tree and the flat lists.
            var d = props!.Elements.GetDictionary("/D");
            string baseState = d?.Elements.GetName("/BaseState");
            // /BaseState absent, or no /D at all, counts as on; /OFF and /Unchanged both count as
            // off, so then only layers listed in /ON show by default.
            bool baseOn = baseState != "/OFF" && baseState != "/Unchanged" || d == null;
            var on = Set(d?.Elements.GetArray("/ON"));
            var off = Set(d?.Elements.GetArray("/OFF"));
            var locked = Set(d?.Elements.GetArray("/Locked"));
            bool VisibleByDefault(PdfDictionary g)
                => baseOn ? !off.Contains(g) : on.Contains(g);

            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            // Arrays on the current descent path, so an /Order array that
            // contains itself (directly or through its children) is entered once.
            var walking = new HashSet<PdfArray>(ReferenceEqualityComparer.Instance);
            var order = d?.Elements.GetArray("/Order");
            if (order != null)
            {
                walking.Add(order);
                Walk(order, 0);
            }
            // /Order is optional and order-partial: whatever is left, flat,
            // in the document's own array order, so nothing is dropped.
            foreach (var (g, _) in index.OrderBy(p => p.Value)) Emit(g, 0);

            void Walk(PdfArray arr, int depth)
            {
                for (int i = 0; i < arr.Elements.Count; i++)
                {
                    var item = arr.Elements[i];
                    if (Resolve(item) is PdfArray nested)
                    {
                        if (!walking.Add(nested)) continue;   // already on the path
                        if (nested.Elements.Count > 0 && Resolve(nested.Elements[0]) is PdfString caption)
                        {
                            // A label: element 0 is the caption, its remaining
                            // elements are the group's contents.
                            list.Add(new Entry(-1, caption.Value, depth, true, false));
                            // A fresh array of elements 1..n lets Walk treat the group contents
                            // like any /Order array; it is never on the walking set, so cycles are
                            // caught at nested.
                            var inner = new PdfArray(doc);
                            for (int k = 1; k < nested.Elements.Count; k++) inner.Elements.Add(nested.Elements[k]);
                            Walk(inner, depth + 1);
                        }
                        else
                        {
                            Walk(nested, depth + 1);   // nesting without a label
                        }
                        // Leaving the path lets a sibling reuse the same array; its layers are
                        // then skipped by seen, but its label row repeats.
                        walking.Remove(nested);
                    }
                    else if (Resolve(item) is PdfDictionary g) Emit(g, depth);
                    // Returns from this level only; each enclosing level sees the same count and
                    // returns after its current item.
                    if (list.Count > MaxRows) return;   // pathological guard
                }
            }

            void Emit(PdfDictionary g, int depth)
            {
                // Entries not listed in /OCGs are ignored, and each layer is emitted once.
                if (!index.TryGetValue(g, out int i) || !seen.Add(g)) return;
                list.Add(new Entry(i, NameOf(g, i), depth, VisibleByDefault(g), locked.Contains(g)));
            }

            // Per page: layers named directly in /Resources /Properties go
            // into the name map, membership dictionaries there into the
            // membership list.
            foreach (var p in doc.Pages)
            {
                var byName = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                var members = new List<List<int>>();
                var pageProps = Resolve(p.Elements.GetDictionary("/Resources")?.Elements["/Properties"]) as PdfDictionary;
                if (pageProps != null)
                    foreach (var key in pageProps.Elements.Keys)
                        if (Resolve(pageProps.Elements[key]) is PdfDictionary g)
                        {
                            // Different layers may share a name, hence a list of indices per name.
                            if (index.TryGetValue(g, out int i))
                                Map(NameOf(g, i), i);
                            else if (g.Elements["/OCGs"] is { } memb)
                            {
                                // A membership dictionary: its /OCGs is a
                                // single layer or an array of layers.
                                var mi = new List<int>();
                                if (Resolve(memb) is PdfArray marr)
                                {
                                    foreach (var e in marr.Elements)
                                        if (Resolve(e) is PdfDictionary md && index.TryGetValue(md, out int j))
                                            mi.Add(j);
                                }
                                else if (Resolve(memb) is PdfDictionary mdg && index.TryGetValue(mdg, out int k))
                                {
                                    mi.Add(k);
                                }
                                // Added even when no member resolves to a layer, so every
                                // membership dictionary gets one entry.
                                members.Add(mi);
                            }
                        }

                void Map(string name, int i)
                {
                    if (!byName.TryGetValue(name, out var l)) byName[name] = l = [];
                    if (!l.Contains(i)) l.Add(i);
                }
                pages.Add(new PageLayers(byName, members));
            }
            return (list, pages);
        }
        catch
        {
            // Partial results are dropped, so callers get either the full map or nothing.
            list.Clear();
            pages.Clear();
        }
        return (list, pages);
    }

    // A copy of the file whose default configuration has exactly the given
    // layers off. The /D dictionary is rebuilt with /BaseState /ON, every
    // hidden index in /OFF and every other index in /ON; its /Order,
    // /RBGroups and /Name are carried over, everything else in /OCProperties
    // is kept, and /Configs is removed, because its alternate configurations
    // could otherwise switch the outcome back on.
    //
    // Every annotation whose /OC is a hidden layer gets its /Hidden flag set
    // as well. Returns the input unchanged when the document declares no
    // layers or cannot be processed.
    public static byte[] WithHidden(byte[] pdf, IReadOnlyCollection<int> hidden)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
            var props = ((PdfDictionary)doc.Internals.Catalog).Elements.GetDictionary("/OCProperties");
            var ocgs = props?.Elements.GetArray("/OCGs");
            if (ocgs == null || ocgs.Elements.Count == 0) return pdf;

            var d = props!.Elements.GetDictionary("/D");
            var cfg = new PdfDictionary(doc);
            // Copied as the same objects, so the references inside still point at the original
            // layer dictionaries.
            if (d?.Elements["/Order"] is { } order) cfg.Elements["/Order"] = order;
            if (d?.Elements["/RBGroups"] is { } rb) cfg.Elements["/RBGroups"] = rb;
            if (d?.Elements["/Name"] is { } n) cfg.Elements["/Name"] = n;
            cfg.Elements["/BaseState"] = new PdfName("/ON");
            var off = new PdfArray(doc);
            var on = new PdfArray(doc);
            for (int i = 0; i < ocgs.Elements.Count; i++)
                (hidden.Contains(i) ? off : on).Elements.Add(ocgs.Elements[i]);
            cfg.Elements["/ON"] = on;
            cfg.Elements["/OFF"] = off;
            props!.Elements["/D"] = cfg;
            props.Elements.Remove("/Configs");

            var offGroups = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var o in off.Elements)
                if (Resolve(o) is PdfDictionary dg) offGroups.Add(dg);
            if (offGroups.Count > 0)
                foreach (var p in doc.Pages)
                    if (p.Elements.GetArray("/Annots") is { } annots)
                        foreach (var a in annots.Elements)
                            if (Resolve(a) is PdfDictionary ad
                                && Resolve(ad.Elements["/OC"]) is PdfDictionary m
                                && offGroups.Contains(m))
                                ad.Elements.SetInteger("/F", ad.Elements.GetInteger("/F") | 0x02);

            using var output = new MemoryStream();
            // false leaves output open, so ToArray can still read it.
            doc.Save(output, false);
            return output.ToArray();
        }
        catch { return pdf; }
    }

    // A cheap preflight (see PdfNameCensus): a document that never spells
    // /OCProperties has no layers to list.
    public static bool MayHave(byte[] pdf)
    {
        // If the census fails, layers are not ruled out.
        try { return !PdfNameCensus.Of(pdf).CannotHave("/OCProperties"); }
        catch { return true; }
    }

    internal static string NameOf(PdfDictionary g, int i)
    {
        string s = (Resolve(g.Elements["/Name"]) as PdfString)?.Value;
        // One-based fallback: index 0 becomes "Layer 1".
        return string.IsNullOrWhiteSpace(s) ? $"Layer {i + 1}" : s.Trim();
    }

    private static HashSet<PdfDictionary> Set(PdfArray? arr)
    {
        var s = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        if (arr != null) foreach (var it in arr.Elements) if (Resolve(it) is PdfDictionary dg) s.Add(dg);
        return s;
    }

    /// <summary>
    /// Follows a single level of indirection.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? i) => i is PdfReference r ? r.Value : i;
}
