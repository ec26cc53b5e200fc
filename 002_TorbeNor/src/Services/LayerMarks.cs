using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace TorbeNor.Services;

/// <summary>Optional-content marks for page content: the /Properties key under which a page
/// names a layer, for "/OC key BDC … EMC" around what is drawn in it.</summary>
internal static class LayerMarks
{
    /// <summary>
    /// The page's /Properties key for the layer named <paramref name="layer"/> (<see cref="Group"/>),
    /// added to the page when missing; null where the document has no such layer and none is made.
    /// </summary>
    public static string? KeyForLayer(PdfPage page, string layer, bool create)
    {
        var doc = page.Owner;
        if (Group(doc, layer, create) is not { } group) return null;
        var resources = page.Elements.GetDictionary("/Resources");
        if (resources == null)
        {
            resources = new PdfDictionary(doc);
            page.Elements["/Resources"] = resources;
        }
        if (Resolve(resources.Elements["/Properties"]) is not PdfDictionary properties)
        {
            properties = new PdfDictionary(doc);
            resources.Elements["/Properties"] = properties;
        }
        foreach (var key in properties.Elements.Keys)
            if (ReferenceEquals(Resolve(properties.Elements[key]), group))
                return key;
        int n = 0;
        while (properties.Elements.ContainsKey("/TbnLayer" + n)) n++;
        properties.Elements["/TbnLayer" + n] = group.Reference;
        return "/TbnLayer" + n;
    }

    /// <summary>
    /// The document's layer named <paramref name="layer"/> (as <see cref="PdfLayers"/> names
    /// layers). With <paramref name="create"/> a layer not in the document is added to it (shown,
    /// at the end of the layer list); without, null.
    /// </summary>
    public static PdfDictionary? Group(PdfDocument doc, string layer, bool create)
    {
        var catalog = doc.Internals.Catalog;
        var props = catalog.Elements.GetDictionary("/OCProperties");
        var ocgs = props?.Elements.GetArray("/OCGs");
        PdfDictionary? group = null;
        for (int i = 0; ocgs != null && i < ocgs.Elements.Count && group == null; i++)
            if (Resolve(ocgs.Elements[i]) is PdfDictionary g && PdfLayers.NameOf(g, i) == layer.Trim())
                group = g;
        if (group == null)
        {
            if (!create) return null;
            group = new PdfDictionary(doc);
            group.Elements["/Type"] = new PdfName("/OCG");
            group.Elements["/Name"] = new PdfString(layer.Trim(), PdfStringEncoding.Unicode);
            doc.Internals.AddObject(group);
            if (props == null)
            {
                props = new PdfDictionary(doc);
                catalog.Elements["/OCProperties"] = props;
            }
            ocgs = Array(doc, props, "/OCGs");
            var d = props.Elements.GetDictionary("/D");
            if (d == null)
            {
                d = new PdfDictionary(doc);
                props.Elements["/D"] = d;
            }
            ocgs.Elements.Add(group.Reference!);
            Array(doc, d, "/Order").Elements.Add(group.Reference!);
            Array(doc, d, "/ON").Elements.Add(group.Reference!);
        }
        return group;
    }

    private static PdfArray Array(PdfDocument doc, PdfDictionary owner, string key)
    {
        if (Resolve(owner.Elements[key]) is PdfArray array) return array;
        array = new PdfArray(doc);
        owner.Elements[key] = array;
        return array;
    }

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;
}
