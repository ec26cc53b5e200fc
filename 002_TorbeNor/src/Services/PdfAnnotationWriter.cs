using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// Paints annotations into their pages' content, as an incremental update: a drawing, picture
/// or stamp becomes part of the page itself.
/// </summary>
public static class PdfAnnotationWriter
{
    /// <summary>The annotations to paint on one page, bottom first.</summary>
    public sealed record PageAnnotations(int PageIndex, IReadOnlyList<Annotation> Annotations);

    /// <summary>
    /// <paramref name="pdf"/> with the annotations painted in as their appearance shows them.
    /// With <paramref name="printing"/> those not marked to print are left out, as on paper.
    /// </summary>
    public static byte[] Burn(byte[] pdf, IReadOnlyList<PageAnnotations> pages, bool printing)
        => IncrementalAnnotService.Burn(pdf, pages.Select(p => new IncrementalAnnotService.Page(p.PageIndex,
            p.Annotations.Where(a => !a.IsTransient).Select(PdfMarkupWriter.Out).ToList())).ToList(), printing);
}
