using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace TorbeNor.Services;

/// <summary>
/// The thread of a comment in the file: replies and review states are annotations of their own
/// that point at the comment they answer through /IRT.
/// </summary>
public static class CommentReplies
{
    /// <summary>True for a reply or a review state: an /IRT that is not a /Group member.</summary>
    public static bool IsInReplyTo(PdfDictionary? d)
        => d != null && d.Elements.ContainsKey("/IRT") && d.Elements.GetName("/RT") != "/Group";

    /// <summary>The annotation <paramref name="d"/> answers, or null.</summary>
    public static PdfDictionary? Parent(PdfDictionary d)
        => d.Elements["/IRT"] is PdfReference r ? r.Value as PdfDictionary : d.Elements["/IRT"] as PdfDictionary;

    /// <summary>True for a review state (it names a /StateModel) rather than a reply.</summary>
    public static bool IsState(PdfDictionary d) => d.Elements.ContainsKey("/StateModel") || d.Elements.ContainsKey("/State");
}

/// <summary>Comment layers: a comment sits on an optional-content group through its /OC.</summary>
public static class CommentLayers
{
    /// <summary>The layer's /OCG dictionary (the first group of a membership dictionary), or null.</summary>
    public static PdfDictionary? GroupOf(PdfDictionary d)
    {
        var oc = Resolve(d.Elements["/OC"]) as PdfDictionary;
        if (oc?.Elements.GetName("/Type") == "/OCMD")
            oc = Resolve(oc.Elements["/OCGs"]) switch
            {
                PdfArray a when a.Elements.Count > 0 => Resolve(a.Elements[0]) as PdfDictionary,
                PdfDictionary g => g,
                _ => null,
            };
        return oc;
    }

    /// <summary>The name of the layer <paramref name="d"/> sits on, or null when it sits on none.</summary>
    public static string? NameOf(PdfDictionary d) => GroupOf(d)?.Elements.GetString("/Name") is { Length: > 0 } n ? n : null;

    static PdfItem? Resolve(PdfItem? i) => i is PdfReference r ? r.Value : i;
}
