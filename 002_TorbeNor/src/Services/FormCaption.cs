using System.Windows.Media;
using PdfSharp.Pdf;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// The caption of an unsigned signature box, drawn as a picture for <see cref="FormAuthorService.CaptionPicture"/>.
/// </summary>
internal static class FormCaption
{
    /// <summary>The caption centred in a box <paramref name="wBase"/> by <paramref name="hBase"/> (Base units), put into <paramref name="doc"/>.</summary>
    public static PdfDictionary? Picture(PdfDocument doc, string caption, double wBase, double hBase)
    {
        var png = AnnotationApRenderer.RenderTextPng(new Annotation
        {
            Text = caption,
            FontSize = Math.Clamp(hBase * 0.34, 9, 15),
            FontFamilyName = FormAuthorService.ResolveFamily(null, null),
            Color = Color.FromRgb(107, 116, 134),
            HasFill = false,
            StrokeThickness = 0,
            HAlignKind = TextHAlignKind.Center,
            VAlignKind = TextVAlignKind.Middle,
        }, wBase, hBase, null);
        return png is null ? null : PdfImageEmbedder.EmbedPng(doc, png, 1);
    }
}
