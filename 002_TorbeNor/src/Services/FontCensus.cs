/*
 * Builds a font inventory of a PDF given as bytes, opened read-only with PdfSharp. Read walks each
 * page's inherited resources, and through Walk the resources of nested form XObjects, recording
 * each font dictionary once, by object identity, together with the pages that use it. A second
 * pass over every object in the file adds font dictionaries that no page reached, with an empty
 * page list. Describe turns one font dictionary into a DocFont, and EncodingOf names its encoding.
 * If an exception is thrown, collection stops and the fonts gathered so far are still returned.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// Font census for documents: which fonts the file embeds, which are
/// only referenced (not embedded - a print problem downstream),
/// subset status, encoding, and which pages use each.
public sealed record DocFont(
    string Name,
    string BaseFont,
    bool Embedded,
    bool Subset,
    string Type,
    string Encoding,
    int ObjectNumber,
    IReadOnlyList<int> Pages);

public static class FontCensus
{
    /// <summary>
    /// Matches the six capital letters and plus sign that prefix a subset font's BaseFont.
    /// </summary>
    private static readonly Regex SubsetTag =
        new(@"^[A-Z]{6}\+", RegexOptions.Compiled);

    /// Annotations bypass page resources - collected separately.
    public static List<DocFont> Read(byte[] bytes)
    {
        // Keys compare by reference, so one font object reached from several pages merges into one
        // entry, while separate objects with equal contents stay apart. The SortedSet keeps page
        // numbers ascending and ignores repeats.
        var found = new Dictionary<PdfDictionary, (DocFont Font, SortedSet<int> Pages)>(
            ReferenceEqualityComparer.Instance);
        try
        {
            using var doc = PdfReader.Open(
                new MemoryStream(bytes, writable: false),
                PdfDocumentOpenMode.ReadOnly);
            for (int i = 0; i < doc.PageCount; i++)
            {
                // A new visited set for each page lets a form shared by several pages be walked
                // again for each of them, while still stopping cycles within one page.
                var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
                Walk(Inherited(doc.Pages[i], "/Resources") as PdfDictionary, i + 1, found, seen, 0);
            }
            // Fonts reachable outside any page's resources (orphaned
            // or annotation-only) still belong in the census.
            foreach (var obj in doc.Internals.GetAllObjects())
            {
                if (obj is not PdfDictionary d) continue;
                if (d.Elements.GetName("/Type") != "/Font") continue;
                // Fonts already found through pages are skipped so their page sets are not
                // replaced with empty ones.
                if (found.ContainsKey(d)) continue;

                // Describe returns null for CID descendant fonts, which are reported through their
                // Type0 wrapper instead.
                var described = Describe(d);
                if (described is not null)
                    found[d] = (described, new SortedSet<int>());
            }
        }
        catch { }

        // The empty Pages placeholder from Describe is replaced with the collected set as a list.
        return found.Values
            .Select(v => v.Font with { Pages = v.Pages.ToList() })
            .OrderBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.ObjectNumber)
            .ToList();
    }

    private static void Walk(
        PdfDictionary? res, int page,
        Dictionary<PdfDictionary, (DocFont Font, SortedSet<int> Pages)> found,
        HashSet<PdfDictionary> seen, int depth)
    {
        // The depth limit of 12 nested forms and the visited set both stop recursion on resources
        // that refer back to themselves.
        if (res is null || depth > 12 || !seen.Add(res)) return;

        if (Deref(res.Elements["/Font"]) is PdfDictionary fonts)
        {
            foreach (var key in fonts.Elements.Keys)
            {
                if (Deref(fonts.Elements[key]) is not PdfDictionary f) continue;

                if (!found.TryGetValue(f, out var entry))
                {
                    var described = Describe(f);
                    if (described is null) continue;
                    entry = found[f] = (described, new SortedSet<int>());
                }
                entry.Pages.Add(page);
            }
        }

        if (Deref(res.Elements["/XObject"]) is PdfDictionary xobjs)
        {
            foreach (var key in xobjs.Elements.Keys)
            {
                if (Deref(xobjs.Elements[key]) is not PdfDictionary x) continue;
                // Only form XObjects have their own resources; images and other subtypes are
                // skipped.
                if (x.Elements.GetName("/Subtype") != "/Form") continue;
                Walk(Deref(x.Elements["/Resources"]) as PdfDictionary,
                     page, found, seen, depth + 1);
            }
        }
    }

    /// A composite font's leaf (DescendantFonts[0]) carries the
    /// FontDescriptor; the Type0 wrapper has BaseFont "-" and no
    /// descriptor. Embedding lives on the descriptor either way.
    internal static DocFont? Describe(PdfDictionary font)
    {
        string subtype = font.Elements.GetName("/Subtype"); // /Type1 /TrueType /Type3 /Type0
        if (subtype is "/CIDFontType0" or "/CIDFontType2")
            return null; // reached directly; the /Type0 wrapper reports these

        string baseFont = font.Elements.GetName("/BaseFont").TrimStart('/');
        PdfDictionary leaf = font;
        string type = subtype.TrimStart('/');
        if (subtype == "/Type0")
        {
            if (Deref(font.Elements["/DescendantFonts"]) is PdfArray desc
                && desc.Elements.Count > 0
                && Deref(desc.Elements[0]) is PdfDictionary cid)
            {
                leaf = cid;
                // An unrecognised descendant subtype keeps the label "Type0".
                type = cid.Elements.GetName("/Subtype") switch
                {
                    "/CIDFontType2" => "TrueType (CID)",
                    "/CIDFontType0" => "Type1 (CID)",
                    _ => "Type0",
                };
            }
        }

        var fd = Deref(leaf.Elements["/FontDescriptor"]) as PdfDictionary;
        // Type3 fonts always count as embedded. For other fonts, any one of the three FontFile
        // keys on the leaf's descriptor counts.
        bool embedded = subtype == "/Type3" // procedure fonts ship their glyphs
            || (fd is not null
                && (fd.Elements.ContainsKey("/FontFile")
                    || fd.Elements.ContainsKey("/FontFile2")
                    || fd.Elements.ContainsKey("/FontFile3")));

        // A Type3 font without a BaseFont falls back to its /Name entry.
        if (subtype == "/Type3" && baseFont.Length == 0)
            baseFont = font.Elements.GetString("/Name").TrimStart('/');

        bool subset = SubsetTag.IsMatch(baseFont);
        // For example, "ABCDEF+Helvetica" matches the tag, and slicing from index 7 leaves
        // "Helvetica".
        string name = subset ? baseFont[7..] : baseFont;
        // A font with no name at all is shown by its type, for example "(Type3)".
        if (name.Length == 0) name = "(" + type + ")";

        // ObjectNumber is 0 when the font is a direct object without a reference.
        return new DocFont(name, baseFont, embedded, subset, type,
            EncodingOf(font), font.Reference?.ObjectNumber ?? 0, []);
    }

    private static string EncodingOf(PdfDictionary font)
    {
        switch (Deref(font.Elements["/Encoding"]))
        {
            case PdfName n:
                return n.Value.TrimStart('/');        // /WinAnsiEncoding etc.
            // An encoding dictionary reports its BaseEncoding if it has one. Otherwise it is only
            // a Differences table and is labelled "Custom".
            case PdfDictionary d:
                string? @base = d.Elements.GetName("/BaseEncoding");
                return (@base is { Length: > 0 })
                    ? @base.TrimStart('/') : "Custom"; // Differences table
            // With no /Encoding entry, the font's own built-in encoding applies.
            default:
                return "Built-in";
        }
    }

    /// <summary>
    /// Resolves one level of indirect reference and returns any other item unchanged.
    /// </summary>
    private static PdfItem? Deref(PdfItem? item) =>
        item is PdfReference r ? r.Value : item;

    /// Resources inherit down the pages tree; walk to the root.
    private static PdfItem? Inherited(PdfDictionary page, string key)
    {
        // Climbs from the page through its /Parent chain; the nearest node holding the key wins.
        // Returns null when no node in the chain holds it.
        for (var d = page; d is not null; d = Deref(d.Elements["/Parent"]) as PdfDictionary)
            if (d.Elements.ContainsKey(key)) return Deref(d.Elements[key]);
        return null;
    }
}
