/*
 * Maps annotation kinds, tool modes and individual annotations to localisation keys, and resolves
 * those keys through Loc.Instance to display names. Kinds or modes without a specific key fall
 * back to "rb.select".
 */
using TorbeNor.Models;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

public static class AnnotationNames
{
    // key ของข้อความแปลภาษา
    public static string KeyOf(AnnotationKind k) => k switch
    {
        AnnotationKind.Highlight => "rb.highlight", AnnotationKind.Underline => "rb.underline", AnnotationKind.Strikethrough => "rb.strike",
        AnnotationKind.Rectangle => "rb.box", AnnotationKind.Ellipse => "rb.oval", AnnotationKind.Cloud => "rb.cloud", AnnotationKind.Line => "rb.line",
        AnnotationKind.Arrow => "rb.arrow", AnnotationKind.Note => "rb.note", AnnotationKind.FreeText => "rb.text",
        AnnotationKind.Signature or AnnotationKind.SignaturePreview => "rb.sign", AnnotationKind.Redact => "rb.rfill", AnnotationKind.Ink => "rb.draw",
        AnnotationKind.Whiteout => "rb.erase",
        _ => "rb.select"
    };
    public static string KeyOf(ToolMode t) => t switch
    {
        ToolMode.Highlight or ToolMode.HighlightFree or ToolMode.HighlightArea => "rb.highlight", ToolMode.Underline => "rb.underline",
        ToolMode.Strikethrough => "rb.strike", ToolMode.Rectangle => "rb.box", ToolMode.Ellipse => "rb.oval", ToolMode.Cloud => "rb.cloud",
        ToolMode.Area => "rb.area", ToolMode.Line => "rb.line", ToolMode.Arrow => "rb.arrow", ToolMode.Polyline => "rb.polyline", ToolMode.Connector => "rb.connector",
        ToolMode.Note => "rb.note", ToolMode.FreeText => "rb.text", ToolMode.Callout => "rb.callout", ToolMode.Signature => "rb.sign", ToolMode.Redact => "rb.rfill",
        ToolMode.Ink => "rb.draw", ToolMode.Erase => "rb.erase", _ => "rb.select"
    };
    /// <summary>
    /// Only Signature is split further: a signature mark gets "rb.sign", an image without StampName
    /// gets "rb.picture", and a named stamp gets "stamp". SignaturePreview and all other kinds go
    /// through the kind mapping.
    /// </summary>
    public static string KeyOf(Annotation a) => a.Kind == AnnotationKind.Signature
        ? (a.IsSignatureMark ? "rb.sign" : string.IsNullOrEmpty(a.StampName) ? "rb.picture" : "stamp")
        : KeyOf(a.Kind);
    /// <summary>
    /// The display name is whatever the Loc.Instance indexer returns for the chosen key.
    /// </summary>
    public static string Of(Annotation a) => Loc.Instance[KeyOf(a)];
    public static string Of(AnnotationKind k) => Loc.Instance[KeyOf(k)];
    public static string Of(ToolMode t) => Loc.Instance[KeyOf(t)];
}
