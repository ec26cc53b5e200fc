using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// A stamp collection's file, the part of its writing that needs no drawing: its pages named by
/// stamp id and title in the catalog's /Names /Pages tree, the form that holds their fields, a PDF
/// added to the library written as the designer (<c>PdfStampWriter</c>) writes a
/// collection, and a stamp taken out of its file or moved to another by its id.
/// </summary>
public static class PdfStampFile
{
    /// <summary>A new stamp id: "#" and 22 random letters, digits or underscores.</summary>
    internal static string NewId()
    {
        const string t = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_";
        // 22 random bytes mapped onto 63 characters; the modulo makes the first characters
        // slightly more likely. The id starts with "#".
        var b = RandomNumberGenerator.GetBytes(22);
        return "#" + new string(b.Select(x => t[x % t.Length]).ToArray());
    }

    // The catalog's AcroForm holds the fields and the calculate order for the whole
    // collection. The first stamp that is added creates it.
    internal static PdfDictionary AcroForm(PdfDocument doc)
    {
        var catalog = doc.Internals.Catalog;
        var existing = Resolve(catalog.Elements["/AcroForm"]) as PdfDictionary;
        if (existing == null)
        {
            existing = new PdfDictionary(doc);
            catalog.Elements["/AcroForm"] = existing;
        }
        if (existing.Elements.GetArray("/Fields") == null)
            existing.Elements["/Fields"] = new PdfArray(doc);
        if (existing.Elements.GetArray("/CO") == null)
            existing.Elements["/CO"] = new PdfArray(doc);
        return existing;
    }

    // === the catalog's /Names /Pages tree ===

    /// <summary>The stamps named in the catalog's /Names /Pages tree: page object number to stamp id and title.</summary>
    internal static Dictionary<int, (string Name, string Descr)> PageNames(PdfDocument doc)
    {
        var map = new Dictionary<int, (string, string)>();
        var names = Resolve(doc.Internals.Catalog.Elements["/Names"]) as PdfDictionary;
        var tree = Resolve(names?.Elements["/Pages"]) as PdfDictionary;
        if (tree != null) Walk(tree, 0);
        return map;

        void Walk(PdfDictionary node, int depth)
        {
            // Depth limits here and in PdfStamps' Inherited and FullName stop reference cycles from
            // looping forever.
            if (depth > 16) return;
            if (Resolve(node.Elements["/Names"]) is PdfArray arr)
                for (int i = 0; i + 1 < arr.Elements.Count; i += 2)
                {
                    var key = (Resolve(arr.Elements[i]) as PdfString)?.Value ?? "";
                    if (arr.Elements[i + 1] is not PdfReference r) continue;
                    // A key "name=description" is split at the first '='; a key without one serves
                    // as both.
                    var eq = key.IndexOf('=');
                    string name = eq > 0 ? key[..eq] : key;
                    string descr = eq > 0 ? key[(eq + 1)..] : key;
                    if (!name.StartsWith('#')) name = "#" + name;
                    map[r.ObjectNumber] = (name, descr);
                }
            if (Resolve(node.Elements["/Kids"]) is PdfArray kids)
                foreach (var kid in kids.Elements)
                    if (Resolve(kid) is PdfDictionary kidD) Walk(kidD, depth + 1);
        }
    }

    internal static void AddName(PdfDocument doc, string key, PdfPage page)
    {
        // A flat name tree: the pairs are re-sorted by key, and /Kids and /Limits are dropped.
        var catalog = doc.Internals.Catalog;
        var names = Resolve(catalog.Elements["/Names"]) as PdfDictionary
                    ?? new PdfDictionary(doc);
        catalog.Elements["/Names"] = names;
        var pages = Resolve(names.Elements["/Pages"]) as PdfDictionary ?? new PdfDictionary(doc);
        names.Elements["/Pages"] = pages;
        var arr = Resolve(pages.Elements["/Names"]) as PdfArray ?? new PdfArray(doc);
        pages.Elements["/Names"] = arr;

        var pairs = new List<(string, PdfItem)>();
        // Names come in key/value pairs; a trailing odd element is dropped.
        for (var i = 0; i + 1 < arr.Elements.Count; i += 2)
        {
            var n = Resolve(arr.Elements[i]) as PdfString;
            pairs.Add((n?.Value ?? "", arr.Elements[i + 1]));
        }
        pairs.Add((key, page.Reference!));

        arr.Elements.Clear();
        // Keys are kept sorted by ordinal comparison, as a flat name tree requires.
        foreach (var (n, v) in pairs.OrderBy(p => p.Item1, StringComparer.Ordinal))
        {
            arr.Elements.Add(new PdfString(n, n.Any(ch => ch > '~') ? PdfStringEncoding.Unicode : PdfStringEncoding.PDFDocEncoding));
            arr.Elements.Add(v);
        }
        pages.Elements.Remove("/Kids");
        pages.Elements.Remove("/Limits");
    }

    /// <summary>
    /// Writes a PDF added to the library into <paramref name="collectionPath"/> as the designer
    /// writes a collection: titled with its group, and each page not named yet named by a new id and
    /// its title (the file's title, else <paramref name="name"/>, with the page's number when there
    /// are several), so each of its stamps can be deleted and moved by its id.
    /// </summary>
    public static void Add(byte[] pdf, string name, string collectionPath, string groupTitle)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        string title = doc.Info.Title is { Length: > 0 } t ? t : name;
        var named = PageNames(doc);
        for (int n = 0; n < doc.PageCount; n++)
            if (!named.ContainsKey(doc.Pages[n].Reference!.ObjectNumber))
                AddName(doc, NewId() + "=" + (doc.PageCount == 1 ? title : $"{title} {n + 1}"), doc.Pages[n]);
        doc.Info.Title = groupTitle;
        using var ms = new MemoryStream();
        doc.Save(ms);
        File.WriteAllBytes(collectionPath, XmpTextFix.Apply(ms.ToArray()));
    }

    /// <summary>
    /// Moves one stamp from its collection into another: the page lands in the target (created
    /// if absent) with its meta, form fields and name, and the source is rewritten without it.
    /// The source file is dropped when nothing is left in it. Fonts named by the widgets' /DA
    /// are copied into the target's /DR.
    /// </summary>
    public static void MoveStamp(string collectionPath, string id, string targetPath, string targetTitle)
    {
        // Moving a stamp into its own collection does nothing; paths are compared
        // case-insensitively.
        if (string.Equals(Path.GetFullPath(collectionPath), Path.GetFullPath(targetPath),
                          StringComparison.OrdinalIgnoreCase)) return;
        using var src = PdfReader.Open(new MemoryStream(File.ReadAllBytes(collectionPath)), PdfDocumentOpenMode.Import)!;
        // The stamp's page and title are found by its name; a stamp not named in the source is left where it is.
        var (number, title) = PageNames(src).Where(n => n.Value.Name == id).Select(n => (n.Key, n.Value.Descr)).FirstOrDefault();
        if (((IEnumerable<PdfPage>)src.Pages).FirstOrDefault(p => p.Reference?.ObjectNumber == number) is not { } srcPage) return;

        var target = File.Exists(targetPath)
            ? PdfReader.Open(new MemoryStream(File.ReadAllBytes(targetPath)), PdfDocumentOpenMode.Modify)!
            : new PdfDocument { Info = { Title = targetTitle } };
        using (target)
        {
            // A target that already holds the id is refused, so the same id is never in one collection
            // twice.
            if (PageNames(target).Values.Any(n => n.Name == id))
                throw new InvalidOperationException(string.Format(Mvvm.Loc.Instance["stamp.move.there"],
                    title, targetTitle));
            var page = target.AddPage(srcPage);
            // The stamp's meta is written again on the new page.
            if (Resolve(srcPage.Elements["/SoldadexStamp"]) is PdfString meta)
                page.Elements["/SoldadexStamp"] = new PdfString(meta.Value, PdfStringEncoding.Unicode);

            var acro = AcroForm(target);
            var fields = acro.Elements.GetArray("/Fields")!;
            var co = acro.Elements.GetArray("/CO")!;
            var copied = new HashSet<string>(StringComparer.Ordinal);
            if (Resolve(page.Elements["/Annots"]) is PdfArray annots)
                foreach (var it in annots.Elements)
                {
                    if (Resolve(it) is not PdfDictionary w) continue;
                    if (w.Elements.GetName("/Subtype") != "/Widget") continue;
                    // Points at the TARGET page now.
                    w.Elements["/P"] = page.Reference!;
                    // The field dictionary is not always the annotation: /Fields and /CO must
                    // name the top field, not the widget.
                    var top = w;
                    // Climbs at most eight /Parent links, so a looping parent chain cannot run
                    // forever.
                    for (var up = 0; up < 8 && Resolve(top.Elements["/Parent"]) is PdfDictionary par; up++) top = par;
                    var fromRef = top.Reference ?? it as PdfReference;
                    if (fromRef == null) continue;
                    if (!fields.Elements.OfType<PdfReference>().Any(r => r.Value == fromRef.Value))
                        fields.Elements.Add(fromRef);
                    // Only fields with a calculate action, on the widget or its top field, join
                    // /CO.
                    if (new[] { w, top }.Any(d => Resolve(d.Elements["/AA"]) is PdfDictionary aa
                                                  && aa.Elements.ContainsKey("/C"))
                        && !co.Elements.OfType<PdfReference>().Any(r => r.Value == fromRef.Value))
                        co.Elements.Add(fromRef);
                    // Collect the fonts the /DA strings name, so they can be copied into the target's /DR.
                    foreach (var d in new[] { w, top })
                    {
                        var da = d.Elements.GetString("/DA");
                        if (da is null or "") continue;
                        // Picks each font name before a size and Tf in /DA, e.g. "/SoldadexThai" from
                        // "0 0 0 rg /SoldadexThai 12 Tf".
                        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(da, @"/([^\s/]+)\s+[\d.]+\s+Tf"))
                            copied.Add("/" + m.Groups[1].Value);
                    }
                }
            if (copied.Count > 0 && Resolve(src.Internals.Catalog.Elements["/AcroForm"]) is PdfDictionary form
                && Resolve(form.Elements["/DR"]) is PdfDictionary srcDR
                && Resolve(srcDR.Elements["/Font"]) is PdfDictionary srcFonts)
            {
                var dr = Resolve(acro.Elements["/DR"]) as PdfDictionary ?? (PdfDictionary)(acro.Elements["/DR"] = new PdfDictionary(target));
                var fonts = Resolve(dr.Elements["/Font"]) as PdfDictionary ?? (PdfDictionary)(dr.Elements["/Font"] = new PdfDictionary(target));
                var seen = new Dictionary<int, PdfReference>();
                foreach (var k in copied)
                    if (!fonts.Elements.ContainsKey(k) && srcFonts.Elements[k] is PdfItem it)
                        fonts.Elements[k] = PdfObjectCopy.Into(target, it, seen);
            }
            AddName(target, id + "=" + title, page);

            using (var ms = new MemoryStream())
            {
                target.Save(ms);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
                File.WriteAllBytes(targetPath, XmpTextFix.Apply(ms.ToArray()));
            }
        }
        // The source is only changed after the target is saved, so a failed move leaves the stamp
        // in its source.
        RemoveStamp(collectionPath, id);
    }

    /// <summary>Takes the stamp with this id out of its collection; the file goes once nothing is left in it.</summary>
    public static void RemoveStamp(string collectionPath, string id)
    {
        using var doc = PdfReader.Open(new MemoryStream(File.ReadAllBytes(collectionPath)), PdfDocumentOpenMode.Modify);
        Remove(doc, id);
        // An empty collection is deleted rather than saved with no pages.
        if (doc.PageCount == 0) { File.Delete(collectionPath); return; }
        using var ms = new MemoryStream();
        doc.Save(ms);
        File.WriteAllBytes(collectionPath, XmpTextFix.Apply(ms.ToArray()));
    }

    internal static void Remove(PdfDocument doc, string id)
    {
        var catalog = doc.Internals.Catalog;
        var names = Resolve((Resolve((Resolve(catalog.Elements["/Names"])
                     as PdfDictionary)?.Elements["/Pages"]) as PdfDictionary)?.Elements["/Names"]) as PdfArray;
        if (names == null) return;

        int? page = null;
        for (var i = 0; i + 1 < names.Elements.Count; i += 2)
        {
            var key = (Resolve(names.Elements[i]) as PdfString)?.Value ?? "";
            // Keys are "id=title", so matching on id plus "=" leaves a longer id sharing the
            // prefix alone.
            if (!key.StartsWith(id + "=", StringComparison.Ordinal)) continue;
            page = (names.Elements[i + 1] as PdfReference)?.ObjectNumber;
            names.Elements.RemoveAt(i + 1);
            names.Elements.RemoveAt(i);
            break;
        }
        if (page == null) return;

        // Field names embed the stamp id: strip by that prefix.
        var acro = (Resolve(catalog.Elements["/AcroForm"]) as PdfDictionary);
        if (acro != null)
            foreach (var key in new[] { "/Fields", "/CO" })
            {
                var arr = acro.Elements.GetArray(key);
                if (arr == null) continue;
                // Walks backwards so removing an entry does not shift the ones still to be
                // checked.
                for (var i = arr.Elements.Count - 1; i >= 0; i--)
                    if (Resolve(arr.Elements[i]) is PdfDictionary w
                        && ((w.Elements.GetString("/T") ?? "").StartsWith(id + "#", StringComparison.Ordinal)))
                        arr.Elements.RemoveAt(i);
            }

        // The page is found by the object number its name pointed to, not by position.
        for (var i = 0; i < doc.PageCount; i++)
            if (doc.Pages[i].Reference?.ObjectNumber == page) { doc.Pages.RemoveAt(i); break; }
    }

    static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;
}
