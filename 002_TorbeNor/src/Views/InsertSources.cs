using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// A file to open or insert, as PDF: a PDF as it is, a picture as a page of its size, an SVG
/// drawn onto a page, an Office file through the Office program installed.
/// ไฟล์ที่จะเปิดหรือแทรก แปลงเป็น PDF — PDF ใช้ได้เลย รูปภาพเป็นหน้าหนึ่ง ไฟล์ Office แปลงผ่านโปรแกรม Office
/// </summary>
public static class InsertSources
{
    private static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>How long an Office file may take to convert.</summary>
    public static readonly TimeSpan OfficeTimeout = TimeSpan.FromMinutes(3);

    /// <summary>The file's first bytes say PDF, whatever its name.</summary>
    public static bool LooksLikePdf(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var head = new byte[1024];
            int n = f.Read(head, 0, head.Length);
            return PdfPictureForm.LooksLikePdf(head[..n]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The file as PDF; <see cref="InvalidDataException"/> for a kind of file that cannot be one.</summary>
    public static byte[] ToPdf(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".pdf" || LooksLikePdf(path)) return File.ReadAllBytes(path);
        if (Pictures.Contains(ext)) return ImagePdfBuilder.FromImages([File.ReadAllBytes(path)]);
        if (SvgArt.IsSvg(path)) return SvgPage(path);
        if (OfficeConvert.KindOf(path) is { } kind && OfficeConvert.Engines(kind) is [var engine, ..])
            return OfficeConvert.ToPdf(path, new OfficeOptions(), engine, OfficeTimeout);
        throw new InvalidDataException(path);
    }

    /// <summary>The file as PDF, or null when it cannot be made one (a mail's attachment of another kind).</summary>
    public static byte[]? ToPdfOrNull(string path)
    {
        try { return ToPdf(path); }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or TimeoutException or IOException or NotSupportedException) { return null; }
    }

    /// <summary>The number of pages; <see cref="InvalidDataException"/> for bytes that are no readable PDF.</summary>
    public static int PageCount(byte[] pdf) =>
        DocumentFile.PageCount(pdf) is > 0 and var n ? n : throw new InvalidDataException();

    /// <summary>An SVG drawn at twice its size onto a page of its size.</summary>
    private static byte[] SvgPage(string path)
    {
        var drawing = SvgArt.Load(path) ?? throw new InvalidDataException(path);
        var bounds = drawing.Bounds;
        int w = (int)Math.Ceiling(bounds.Width * 2), h = (int)Math.Ceiling(bounds.Height * 2);
        if (w < 1 || h < 1) throw new InvalidDataException(path);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, bounds.Width, bounds.Height));
            dc.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
            dc.DrawDrawing(drawing);
        }
        var bitmap = new RenderTargetBitmap(w, h, 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        png.Save(ms);
        return ImagePdfBuilder.FromImages([ms.ToArray()]);
    }
}
