using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// The private information a PDF carries out of sight: its document details and XMP metadata,
/// its scripts, and the files attached to it. <see cref="Find"/> lists them for
/// HiddenInfoDialog; <see cref="Remove"/> takes out the kinds chosen.
/// </summary>
public static class HiddenInfo
{
    public enum Kind { Metadata, JavaScript, Attachments }

    /// <summary>One piece found: its kind, the row's label and what it holds.</summary>
    public sealed record Item(Kind What, string Type, string Value);

    /// <summary>Every piece of hidden information in the file, metadata first.</summary>
    public static List<Item> Find(byte[] pdf)
    {
        var found = new List<Item>();
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
        var t = Loc.Instance;
        foreach (var (key, value) in doc.Info.Elements)
            if (Text(value) is { Length: > 0 } text)
                found.Add(new Item(Kind.Metadata, t["hi.metadata"], key.TrimStart('/') + ": " + text));
        if (doc.Internals.Catalog.Elements.ContainsKey("/Metadata"))
            found.Add(new Item(Kind.Metadata, t["hi.xmp"], "XMP"));
        foreach (var script in Scripts(doc))
            found.Add(new Item(Kind.JavaScript, "JavaScript", script.Length > 60 ? script[..60] + "…" : script));
        foreach (var name in Attachments(doc))
            found.Add(new Item(Kind.Attachments, t["hi.attachment"], name));
        return found;
    }

    /// <summary>The file with the chosen kinds of hidden information taken out.</summary>
    public static byte[] Remove(byte[] pdf, IReadOnlyCollection<Kind> kinds)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        var catalog = doc.Internals.Catalog;
        var names = catalog.Elements.GetDictionary("/Names");
        if (kinds.Contains(Kind.Metadata))
        {
            doc.Info.Elements.Clear();
            catalog.Elements.Remove("/Metadata");
        }
        if (kinds.Contains(Kind.JavaScript))
        {
            names?.Elements.Remove("/JavaScript");
            if (IsScript(catalog.Elements.GetDictionary("/OpenAction"))) catalog.Elements.Remove("/OpenAction");
            catalog.Elements.Remove("/AA");
            foreach (var page in doc.Pages)
            {
                page.Elements.Remove("/AA");
                foreach (var annot in Annotations(page))
                {
                    annot.Elements.Remove("/AA");
                    if (IsScript(annot.Elements.GetDictionary("/A"))) annot.Elements.Remove("/A");
                }
            }
        }
        if (kinds.Contains(Kind.Attachments))
        {
            names?.Elements.Remove("/EmbeddedFiles");
            catalog.Elements.Remove("/AF");
            foreach (var page in doc.Pages)
                if (page.Elements.GetArray("/Annots") is { } annots)
                    for (int i = annots.Elements.Count - 1; i >= 0; i--)
                        if (annots.Elements.GetDictionary(i)?.Elements.GetName("/Subtype") == "/FileAttachment")
                            annots.Elements.RemoveAt(i);
        }
        using var output = new MemoryStream();
        doc.Save(output, false);
        return kinds.Contains(Kind.Metadata) ? WithoutSaverMarks(output.ToArray()) : output.ToArray();
    }

    /// <summary>
    /// The file as PDFsharp saved it, without the Creator, Producer and XMP packet it writes on every
    /// save: overwritten with spaces, so no object moves and the cross-reference table still holds.
    /// </summary>
    private static byte[] WithoutSaverMarks(byte[] pdf)
    {
        string all = System.Text.Encoding.Latin1.GetString(pdf);
        var text = all.ToCharArray();
        foreach (Match m in Regex.Matches(all, @"/(Creator|Producer)\s*(\((?:\\.|[^\\)])*\)|<[^>]*>)|/Metadata\s+\d+\s+\d+\s+R|(?<=/Type\s*/Metadata[^>]*>>\s*stream\r?\n).*?(?=\r?\nendstream)",
                     RegexOptions.Singleline))
            Array.Fill(text, ' ', m.Index, m.Length);
        return System.Text.Encoding.Latin1.GetBytes(text);
    }

    /// <summary>The document's scripts: named ones, the opening action's, and those of links and fields.</summary>
    private static IEnumerable<string> Scripts(PdfDocument doc)
    {
        var catalog = doc.Internals.Catalog;
        foreach (var (name, spec) in NameTree(catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/JavaScript")))
            yield return ScriptOf(spec) is { Length: > 0 } js ? js : name;
        if (ScriptOf(catalog.Elements.GetDictionary("/OpenAction")) is { } open) yield return open;
        foreach (var page in doc.Pages)
            foreach (var annot in Annotations(page))
                if (ScriptOf(annot.Elements.GetDictionary("/A")) is { } js) yield return js;
    }

    /// <summary>The names of the attached files: the document's own and those pinned to pages.</summary>
    private static IEnumerable<string> Attachments(PdfDocument doc)
    {
        foreach (var (name, spec) in NameTree(doc.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles")))
            yield return spec?.Elements.GetString("/UF") is { Length: > 0 } uf ? uf : name;
        foreach (var page in doc.Pages)
            foreach (var annot in Annotations(page))
                if (annot.Elements.GetName("/Subtype") == "/FileAttachment")
                    yield return annot.Elements.GetDictionary("/FS")?.Elements.GetString("/F") ?? "";
    }

    private static IEnumerable<PdfDictionary> Annotations(PdfPage page)
    {
        if (page.Elements.GetArray("/Annots") is not { } annots) yield break;
        for (int i = 0; i < annots.Elements.Count; i++)
            if (annots.Elements.GetDictionary(i) is { } a) yield return a;
    }

    /// <summary>A name tree's leaves (key, value), its /Kids followed.</summary>
    internal static IEnumerable<(string Name, PdfDictionary? Value)> NameTree(PdfDictionary? node, int depth = 0)
    {
        if (node is null || depth > 32) yield break;
        if (node.Elements.GetArray("/Names") is { } pairs)
            for (int i = 0; i + 1 < pairs.Elements.Count; i += 2)
                yield return (Text(pairs.Elements[i]) ?? "", pairs.Elements.GetDictionary(i + 1));
        if (node.Elements.GetArray("/Kids") is { } kids)
            for (int i = 0; i < kids.Elements.Count; i++)
                foreach (var leaf in NameTree(kids.Elements.GetDictionary(i), depth + 1)) yield return leaf;
    }

    private static bool IsScript(PdfDictionary? action) => action?.Elements.GetName("/S") == "/JavaScript";

    /// <summary>A JavaScript action's script, a string or a stream; null for any other action.</summary>
    private static string? ScriptOf(PdfDictionary? action)
    {
        if (!IsScript(action)) return null;
        var js = action!.Elements["/JS"];
        if ((js as PdfReference)?.Value is PdfDictionary stream && stream.Stream is { } s)
            return System.Text.Encoding.Latin1.GetString(s.UnfilteredValue);
        return Text(js) ?? "";
    }

    private static string? Text(PdfItem? item) => ((item as PdfReference)?.Value ?? item) switch
    {
        PdfString s => s.Value,
        PdfName n => n.Value.TrimStart('/'),
        PdfDate d => d.Value.ToString("yyyy-MM-dd HH:mm"),
        _ => null,
    };
}
