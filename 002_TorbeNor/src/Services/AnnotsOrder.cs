using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Reorders the entries of a page's /Annots array. Annotations are identified
/// by their /NM value, compared case-insensitively. When nothing moves, the
/// input array is returned unchanged and the document is not saved.
/// </summary>
public static class AnnotsOrder
{
    /// <summary>
    /// One of our annotations, keyed by /NM, with the number of other
    /// annotations that should sit below it (null: above all of them).
    /// </summary>
    public readonly record struct Placed(string Nm, int? KeptBelow);

    /// <summary>
    /// <paramref name="bytes"/> with the annotations named in <paramref name="order"/>
    /// re-seated, per page, into the slots they already hold, in the listed order.
    /// </summary>
    public static byte[] Apply(byte[] bytes, IReadOnlyDictionary<int, IReadOnlyList<string>> order)
    {
        if (order.Count == 0) return bytes;

        using var doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Modify);
        var changed = false;

        foreach (var (pageIndex, nms) in order)
        {
            if (pageIndex < 0 || pageIndex >= doc.PageCount) continue;
            if (((PdfDictionary)doc.Pages[pageIndex]).Elements.GetArray("/Annots") is not { } annots) continue;

            var want = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // A later duplicate name overrides the earlier index.
            for (var i = 0; i < nms.Count; i++) want[nms[i]] = i;

            var slots = new List<int>();
            var moved = new List<(int Order, PdfItem Item)>();
            // Only the slots that named annotations already hold are refilled, so every other
            // entry keeps its position.
            for (var slot = 0; slot < annots.Elements.Count; slot++)
            {
                var item = annots.Elements[slot];
                if (Dict(item)?.Elements.GetString("/NM") is not { Length: > 0 } nm
                    || !want.TryGetValue(nm, out var m))
                {
                    continue;
                }
                slots.Add(slot);
                moved.Add((m, item));
            }
            // OrderBy is stable, so two entries mapped to the same position stay in their current
            // relative order.
            var items = moved.OrderBy(o => o.Order).ToList();

            for (var i = 0; i < slots.Count; i++)
            {
                // A reference comparison is enough because entries are only swapped among
                // themselves; this decides whether saving is needed.
                if (!ReferenceEquals(annots.Elements[slots[i]], items[i].Item))
                {
                    annots.Elements[slots[i]] = items[i].Item;
                    changed = true;
                }
            }
        }

        if (!changed) return bytes;

        using var outMs = new MemoryStream();
        doc.Save(outMs, false);
        return outMs.ToArray();
    }

    /// <summary>
    /// <paramref name="bytes"/> with each page's /Annots rebuilt so that every
    /// placed annotation, together with its popups and replies, sits above the
    /// requested number of other annotations, keeping the placed order.
    /// </summary>
    public static byte[] Interleave(byte[] bytes, IReadOnlyDictionary<int, IReadOnlyList<Placed>> stack)
    {
        if (stack.Count == 0) return bytes;

        using var doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Modify);
        var changed = false;

        foreach (var (pageIndex, placed) in stack)
        {
            // The unsigned cast rejects negative indices in the same comparison as too large ones.
            if ((uint)pageIndex >= (uint)doc.PageCount) continue;
            if (((PdfDictionary)doc.Pages[pageIndex]).Elements.GetArray("/Annots") is not { } annots) continue;

            var ours = new HashSet<string>(placed.Select(p => p.Nm), StringComparer.OrdinalIgnoreCase);
            var groups = new Dictionary<string, List<PdfItem>>(StringComparer.OrdinalIgnoreCase);
            var kept = new List<PdfItem>();
            foreach (var item in annots.Elements)
            {
                // Popups and replies are grouped under the annotation they belong to, so they move
                // with it and never count as kept.
                var owner = OwnerOf(Dict(item), ours);
                if (owner != null)
                {
                    if (!groups.TryGetValue(owner, out var group))
                        groups[owner] = group = new List<PdfItem>();
                    group.Add(item);
                }
                else
                {
                    kept.Add(item);
                }
            }

            var levels = Levels(placed.Select(p => p.KeptBelow).ToList(), kept.Count);
            var result = new List<PdfItem>(annots.Elements.Count);
            var next = 0;
            var seated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < placed.Count; i++)
            {
                // A duplicated /NM in placed is seated only at its first position; later copies
                // would otherwise add the group twice.
                if (!groups.TryGetValue(placed[i].Nm, out var group) || !seated.Add(placed[i].Nm)) continue;
                while (next < levels[i]) result.Add(kept[next++]);
                result.AddRange(group);
            }
            while (next < kept.Count) result.Add(kept[next++]);
            // Groups owned by one of ours but never seated through placed still keep their
            // entries, appended on top.
            foreach (var (nm, group) in groups)
            {
                if (!seated.Contains(nm)) result.AddRange(group);
            }

            // Rewriting only on a real change keeps the document unsaved when the order already
            // matches.
            var same = result.Count == annots.Elements.Count;
            for (var i = 0; same && i < result.Count; i++)
                same = ReferenceEquals(result[i], annots.Elements[i]);
            if (!same)
            {
                annots.Elements.Clear();
                foreach (var item in result) annots.Elements.Add(item);
                changed = true;
            }
        }

        if (!changed) return bytes;

        using var outMs = new MemoryStream();
        doc.Save(outMs, false);
        return outMs.ToArray();
    }

    /// <summary>
    /// Clamps each wanted level to [0, keptCount] (null meaning keptCount), keeps
    /// the longest non-decreasing run of them and lifts every other entry to its
    /// neighbour on that run, so the result never decreases.
    /// </summary>
    internal static List<int> Levels(IReadOnlyList<int?> wanted, int keptCount)
    {
        var count = wanted.Count;
        // A null level means above every kept annotation, so it becomes keptCount; out-of-range
        // requests are clamped, e.g. -2 becomes 0 and 9 with 4 kept becomes 4.
        var levels = wanted.Select(w => Math.Clamp(w ?? keptCount, 0, keptCount)).ToArray();
        var tails = new List<int>();
        var prev = new int[count];
        for (var i = 0; i < count; i++)
        {
            int lo = 0, hi = tails.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                // Using <= finds the first tail strictly greater, so equal levels extend the run
                // and the run is the longest non-decreasing one.
                if (levels[tails[mid]] <= levels[i]) lo = mid + 1;
                else hi = mid;
            }
            // prev links each entry to its predecessor on the best run ending there, so the run
            // can be walked back from the last tail.
            prev[i] = lo > 0 ? tails[lo - 1] : -1;
            if (lo == tails.Count) tails.Add(i);
            else tails[lo] = i;
        }

        var onRun = new bool[count];
        for (var k = tails.Count > 0 ? tails[tails.Count - 1] : -1; k >= 0; k = prev[k]) onRun[k] = true;

        var result = new List<int>(count);
        int? current = null;
        for (var i = 0; i < count; i++)
        {
            if (onRun[i])
            {
                current = levels[i];
            }
            else if (!current.HasValue)
            {
                var j = i + 1;
                while (j < count && !onRun[j]) j++;
                // Entries before the first run entry take the next run level, or keptCount if no
                // run entry follows, so they never sit higher than what comes after. With wanted
                // [3, 1, 2] and four kept, the run is 1, 2 and the result is [1, 1, 2].
                current = j < count ? levels[j] : keptCount;
            }
            // Off-run entries reuse the last run level, which keeps the result non-decreasing as
            // Interleave's single forward pass over kept requires.
            result.Add(onRun[i] ? levels[i] : current.Value);
        }
        return result;
    }

    /// <summary>
    /// One flag per /Annots entry of <paramref name="pageIndex"/>: false for a
    /// /Popup, true otherwise. Empty when the page or its /Annots can't be read.
    /// </summary>
    public static bool[] KeptCounts(byte[] bytes, int pageIndex)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Import);
            if ((uint)pageIndex >= (uint)doc.PageCount
                || ((PdfDictionary)doc.Pages[pageIndex]).Elements.GetArray("/Annots") is not { } annots)
                return Array.Empty<bool>();

            // Entries that cannot be resolved to a dictionary count as true, not as popups.
            return annots.Elements.Select(i => Dict(i)?.Elements.GetName("/Subtype") != "/Popup").ToArray();
        }
        catch { return Array.Empty<bool>(); }
    }

    /// <summary>
    /// <paramref name="bytes"/> with the first order.Count entries of
    /// <paramref name="pageIndex"/>'s /Annots rewritten to <paramref name="order"/>,
    /// or the very same array when the page has no such entries.
    /// </summary>
    public static byte[] ReorderKept(byte[] bytes, int pageIndex, IReadOnlyList<int> order)
    {
        using var doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Modify);
        if (pageIndex < 0 || pageIndex >= doc.PageCount
            || ((PdfDictionary)doc.Pages[pageIndex]).Elements.GetArray("/Annots") is not { } annots
            || annots.Elements.Count < order.Count)
            return bytes;

        // The prefix is copied first so that reading items[order[i]] is not affected by slots
        // already overwritten; order must be a permutation of 0..order.Count-1.
        var items = annots.Elements.Take(order.Count).ToList();
        for (var i = 0; i < order.Count; i++) annots.Elements[i] = items[order[i]];
        using var outMs = new MemoryStream();
        doc.Save(outMs, false);
        return outMs.ToArray();
    }

    /// <summary>
    /// /Annots entries may be indirect references or inline dictionaries; both resolve to the
    /// dictionary, anything else to null.
    /// </summary>
    static PdfDictionary Dict(PdfItem item) =>
        (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;

    // Follows popups to their /Parent and replies to the annotation they answer
    // (at most 16 hops) and returns the /NM reached when it is one of ours.
    static string OwnerOf(PdfDictionary d, HashSet<string> ours)
    {
        // The hop limit stops a /Parent or reply cycle from looping forever.
        for (var hop = 0; d != null && hop < 16; hop++)
        {
            if (d.Elements.GetName("/Subtype") == "/Popup")
            {
                d = Dict(d.Elements["/Parent"]);
            }
            else if (CommentReplies.IsInReplyTo(d))
            {
                d = CommentReplies.Parent(d);
            }
            else
            {
                // A chain ending at an annotation that is not ours, or has no /NM, yields null so
                // its members stay kept.
                return d.Elements.GetString("/NM") is { Length: > 0 } nm && ours.Contains(nm) ? nm : null;
            }
        }
        return null;
    }
}
