using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// Cropping a picture, stamp or signature on the page: a box over it (a CropPreview comment, never
/// saved) is sized to what is kept, then the page's right-click menu crops it or gives it up.
/// </summary>
public partial class MainWindow
{
    /// <summary>Starts cropping <paramref name="picture"/> (the picture menu's entry point): the box starts over the whole of it, selected.</summary>
    internal void StartCrop(Annotation picture, PageViewModel page)
    {
        CancelCrop();
        if (picture.ImagePath is not { } path || !File.Exists(path)) return;
        FlushEdit();
        _cropping = picture;
        _cropPreviewPage = page;
        _cropPreviewAnn = new Annotation
        {
            Kind = AnnotationKind.CropPreview, X = picture.X, Y = picture.Y, Width = picture.Width, Height = picture.Height,
            Color = Colors.DodgerBlue, StrokeThickness = 1.5, StrokeStyle = StrokeStyleKind.Dashed, HasFill = false,
        };
        _cropMode = true;
        page.Annotations.Add(_cropPreviewAnn);
        SelectAnnotation(_cropPreviewAnn, page);
        page.Owner.Status = L("crop.hint");
    }

    /// <summary>Takes the crop box off the page; the picture stays as it was.</summary>
    private void CancelCrop()
    {
        if (_cropPreviewAnn is { } preview)
        {
            if (_selectedAnn == preview) SelectAnnotation(null);
            _cropPreviewPage?.Annotations.Remove(preview);
        }
        (_cropping, _cropPreviewAnn, _cropPreviewPage, _cropMode) = (null, null, null, false);
    }

    /// <summary>
    /// Keeps the part of the picture under the box, as one undoable change: a PNG or JPEG is cut to a
    /// new PNG, a PDF stamp gets a crop box (it stays vector) and a new preview. A box drawn to crop
    /// pages (Pages tab) crops them instead.
    /// </summary>
    private void FinalizeCrop()
    {
        if (_cropping == null && _cropPagesChosen != null) { ApplyPageCrop(); return; }
        var (picture, preview, page) = (_cropping, _cropPreviewAnn, _cropPreviewPage);
        CancelCrop();
        if (picture?.ImagePath is not { } path || preview == null || page == null) return;
        var whole = new Rect(picture.X, picture.Y, picture.Width, picture.Height);
        var keep = Rect.Intersect(whole, new Rect(preview.X, preview.Y, preview.Width, preview.Height));
        if (keep.IsEmpty || keep.Width < 1 || keep.Height < 1 || keep == whole) return;
        // The part kept, as fractions of the picture from its top left.
        var part = new Rect((keep.X - whole.X) / whole.Width, (keep.Y - whole.Y) / whole.Height,
            keep.Width / whole.Width, keep.Height / whole.Height);
        string cropped;
        try
        {
            if (PdfPictureForm.IsPdf(path)) cropped = CropPdfStamp(path, part);
            else if (StampPicture(path) is { } source) cropped = KeepPng(new CroppedBitmap(source, Pixels(source, part)));
            else return;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            SoldadexDialog.Error(L("crop.docrop"), ex.Message);
            return;
        }
        FlushEdit();
        page.Owner.PushUndo();
        picture.ImagePath = cropped;
        (picture.X, picture.Y, picture.Width, picture.Height) = (keep.X, keep.Y, keep.Width, keep.Height);
        page.Owner.MarkDirty();
    }

    /// <summary>The pixels of <paramref name="source"/> that the fractions <paramref name="part"/> cover, at least one.</summary>
    private static Int32Rect Pixels(BitmapSource source, Rect part)
    {
        int w = source.PixelWidth, h = source.PixelHeight;
        int x = Math.Clamp((int)Math.Floor(part.X * w), 0, w - 1), y = Math.Clamp((int)Math.Floor(part.Y * h), 0, h - 1);
        return new Int32Rect(x, y, Math.Clamp((int)Math.Round(part.Width * w), 1, w - x), Math.Clamp((int)Math.Round(part.Height * h), 1, h - y));
    }

    /// <summary>A copy of a PDF stamp whose crop box keeps only <paramref name="part"/> (PDF space runs up from the bottom), stored with its preview.</summary>
    private static string CropPdfStamp(string path, Rect part)
    {
        byte[] bytes;
        using (var doc = PdfReader.Open(new MemoryStream(File.ReadAllBytes(path)), PdfDocumentOpenMode.Modify))
        {
            var page = doc.Pages[0];
            var box = page.Elements.GetRectangle("/CropBox") is { IsZero: false } crop ? crop : page.Elements.GetRectangle("/MediaBox");
            double x0 = Math.Min(box.X1, box.X2), y0 = Math.Min(box.Y1, box.Y2), w = Math.Abs(box.X2 - box.X1), h = Math.Abs(box.Y2 - box.Y1);
            page.Elements["/CropBox"] = new PdfArray(doc, new PdfReal(x0 + part.Left * w), new PdfReal(y0 + (1 - part.Bottom) * h),
                new PdfReal(x0 + part.Right * w), new PdfReal(y0 + (1 - part.Top) * h));
            using var ms = new MemoryStream();
            doc.Save(ms);
            bytes = ms.ToArray();
        }
        byte[]? png;
        lock (PdfRenderService.PdfiumLock) png = PdfStamps.RenderPng(bytes, 4);
        return PdfStamps.Store(bytes, png);
    }
}
