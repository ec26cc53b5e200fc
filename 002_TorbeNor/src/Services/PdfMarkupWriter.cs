using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// Writes annotations into a PDF as PDF annotations, each with its appearance and its whole
/// state, as an incremental update (<see cref="IncrementalAnnotService"/>): a page given here ends
/// up carrying exactly the annotations listed for it.
/// </summary>
public static class PdfMarkupWriter
{
    /// <summary>The annotations one page is to carry, bottom first.</summary>
    public sealed record PageAnnotations(int PageIndex, IReadOnlyList<Annotation> Annotations);

    /// <summary>
    /// True for the kinds other programs know as markup comments (text marks, shapes, lines,
    /// notes, text boxes, redaction marks); false for pen strokes, pictures, stamps, signatures
    /// and white-out, which are paint on the page.
    /// </summary>
    public static bool IsRealMarkup(Annotation a) => a.Kind is AnnotationKind.Highlight or AnnotationKind.Underline
        or AnnotationKind.Strikethrough or AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Cloud
        or AnnotationKind.Line or AnnotationKind.Arrow or AnnotationKind.Note or AnnotationKind.FreeText or AnnotationKind.Redact;

    /// <summary>The /Q quadding of a box's text: 0 left, 1 centred, 2 right.</summary>
    public static int QOf(Annotation a) => a.HAlignKind switch { TextHAlignKind.Center => 1, TextHAlignKind.Right => 2, _ => 0 };

    /// <summary><paramref name="pdf"/> with each page carrying the listed annotations; previews and transient marks are never written.</summary>
    public static byte[] Write(byte[] pdf, IReadOnlyList<PageAnnotations> pages)
        => IncrementalAnnotService.Save(pdf, pages.Select(p => new IncrementalAnnotService.Page(p.PageIndex,
            p.Annotations.Where(a => !a.IsTransient && a.Kind is not (AnnotationKind.SignaturePreview or AnnotationKind.CropPreview))
                .Select(Out).ToList())).ToList());

    /// <summary>
    /// What is written for one annotation: its data whole, the shape with any turn written into its
    /// points, a text box's lettering as outlines, a measurement's entries, and its picture.
    /// </summary>
    internal static IncrementalAnnotService.Annot Out(Annotation a)
    {
        var data = AnnotationRoundTrip.ToData(a);
        var shape = AnnotationGeometry.TurnsIntoPoints(a) ? AnnotationRoundTrip.ToData(AnnotationGeometry.ForWriting(a)) : data;
        string? glyphs = null;
        IncrementalAnnotService.PictureEmit? picture = null;
        if (a.Kind == AnnotationKind.FreeText && !string.IsNullOrWhiteSpace(a.Text))
        {
            glyphs = AnnotationApVector.BuildTextContent(a, a.Width, a.Height);
            // Lettering with no outline of its own (underlined) goes in as a picture of the box.
            if (glyphs == null && AnnotationApRenderer.RenderTextPng(a, a.Width, a.Height, null) is { } png)
                picture = Png(png);
        }
        else if (a.Kind is AnnotationKind.Stamp or AnnotationKind.Image or AnnotationKind.Signature
                 && a.ImagePath is { } path && File.Exists(path))
            picture = PdfPictureForm.IsPdf(path)
                ? (ref int next, Action<int, string> emit) => PdfPictureForm.EmitForm(ref next, emit, path)
                : Png(File.ReadAllBytes(path));
        // A measurement names what it measures in its subject line, unless one came with it.
        string extra = (MeasureKeys.Intent(a) is { } it ? "/IT " + it + " " : "") + (MeasureKeys.Raw(a) ?? "")
            + (a.ForeignSubject.Length == 0 && MeasureKeys.Subject(a) is { } subject ? "/Subj (" + subject + ") " : "");
        return new IncrementalAnnotService.Annot(data, shape, glyphs, extra, picture);
    }

    /// <summary>A picture file's pixels as an image XObject.</summary>
    static IncrementalAnnotService.PictureEmit? Png(byte[] file)
    {
        try
        {
            var frame = BitmapDecoder.Create(new MemoryStream(file), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);
            return (ref int next, Action<int, string> emit) => IncrementalAnnotService.EmitImage(ref next, emit, px, w, h);
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException) { return null; }
    }
}
