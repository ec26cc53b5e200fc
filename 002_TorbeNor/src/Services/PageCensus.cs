using System.Collections.Generic;

namespace TorbeNor.Services;

/// <summary>
/// One page read by its own objects: chars, images and forms, via
/// <see cref="PdfiumNative.Census"/>, and the page kind that
/// <see cref="Classify"/> derives from them.
/// </summary>
public readonly record struct PageCensus(
    PageKind Kind,
    int Chars,
    int Images,
    double BiggestImageCoverage,
    int Forms)
{
    /// <summary>
    /// A page with an image covering at least this much of it mostly belongs
    /// to that image.
    /// </summary>
    public const double CoverThreshold = 0.75;

    /// <summary>Whether the page has any characters at all.</summary>
    public bool HasText => Chars > 0;

    /// <summary>A scan with a text layer over it.</summary>
    public bool HasTextOverAScan => Kind == PageKind.ScannedText;

    /// <summary>
    /// Census of one page, taken under the same <c>PdfiumLock</c> as the rest
    /// of the Pdfium interop, since pdfium is not safe to enter from two
    /// threads at once.
    /// </summary>
    public static PageCensus Of(byte[] bytes, int pageIndex)
    {
        PdfiumNative.ObjCensus census;
        // Only the native call is under the lock; classifying afterwards is pure and needs none.
        lock (PdfiumNative.PdfiumLock) census = PdfiumNative.Census(bytes, pageIndex);
        return From(census);
    }

    /// <summary>Census of every page in order.</summary>
    public static IReadOnlyList<PageCensus> OfAll(byte[] bytes, int pageCount)
    {
        var census = new List<PageCensus>(pageCount);
        // The lock is taken and released once per page, so other pdfium work can run between
        // pages.
        for (var page = 0; page < pageCount; page++) census.Add(Of(bytes, page));
        return census;
    }

    /// <summary>
    /// Kind depends only on chars and the biggest image; image and form counts are carried but
    /// never change it.
    /// </summary>
    internal static PageCensus From(PdfiumNative.ObjCensus c) =>
        new(Classify(c.Chars, c.BiggestImage), c.Chars, c.Image, c.BiggestImage, c.Form);

    /// <summary>
    /// Pure. <paramref name="biggestImageCoverage"/>: the largest image's area
    /// over the page's.
    /// </summary>
    public static PageKind Classify(int chars, double biggestImageCoverage)
    {
        // The threshold is inclusive, so coverage of exactly 0.75 counts as image-dominant and
        // 0.74 does not.
        var imageDominant = biggestImageCoverage >= CoverThreshold;
        // A single character is enough to count as text; over a dominant image it means a scan
        // with a text layer.
        if (chars > 0)
            return imageDominant ? PageKind.ScannedText : PageKind.Digital;
        // With no characters and no dominant image the page is Empty, even with smaller images or
        // forms on it.
        return imageDominant ? PageKind.Scan : PageKind.Empty;
    }
}

/// <summary>
/// The badges one page should show: its kind and whether it carries a form,
/// a signature or a comment.
/// </summary>
public readonly record struct PageBadges(
    PageKind Kind,
    bool Form,
    bool Signature,
    bool Comment)
{
    public bool IsText => Kind == PageKind.Digital;
    public bool IsPicture => Kind == PageKind.Scan;
    public bool IsScannedText => Kind == PageKind.ScannedText;
}
