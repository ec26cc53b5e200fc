using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Windows;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Wpf.Ui.Controls;
using Color = System.Windows.Media.Color;

namespace TorbeNor.Services;

/// <summary>
/// Turns print jobs into PDF files.
/// </summary>
public static class PrintedJob
{
    /// <summary>The folder of a job's original file. A rooted name in the job's title is used when its folder exists; otherwise
    /// the file's shortcut in the recent folder is resolved and its target's folder used. What cannot be resolved, names nothing
    /// that exists here, or names temporary storage, is not used.</summary>
    public static string? OriginalFolder(string title)
    {
        // The program's part of the title is stripped first, so only the document name is looked
        // at.
        string name = PrintJobName.WithoutProgram(title);
        if (string.IsNullOrWhiteSpace(name)) return null;

        try
        {
            if (Path.IsPathRooted(name))
            {
                string dir = Path.GetDirectoryName(name)!;
                if (Directory.Exists(dir))
                    return VolatilePath.IsVolatile(name) ? null : dir;
            }

            // The recent folder keys shortcuts by file name alone. So two documents with the same
            // name in different folders resolve to whichever shortcut exists.
            string file = Path.GetFileName(name);
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Recent),
                                       file + ".lnk");
            if (!File.Exists(link)) return null;

            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");   // COM shell object resolves the shortcut
            if (shellType is null) return null;

            dynamic shell = Activator.CreateInstance(shellType)!;
            // The shortcut file is read, not written, even though the method is named
            // CreateShortcut.
            string target = (string)shell.CreateShortcut(link).TargetPath;

            // The target is checked for temporary storage as well, because a shortcut can point
            // there.
            if (string.IsNullOrEmpty(target) || VolatilePath.IsVolatile(target)) return null;
            string? dir2 = Path.GetDirectoryName(target);
            return dir2 is not null && Directory.Exists(dir2) ? dir2 : null;
        }
        catch { return null; }
    }

    /// <summary>The spooled job's pages as a PDF, or null when the spool holds no pages.</summary>
    public static byte[]? FromSpool(byte[] spool)
    {
        var job = SpoolFile.Read(spool);
        // A spool that cannot be read and a spool with zero pages both give null.
        if (job is null || job.Pages.Count == 0) return null;

        // A blank document name is passed as null so the PDF gets no empty title.
        // The fonts the job carries are drawn with before the ones installed here.
        byte[]? pdf = MetafilePdf.PagesToPdf(job.Pages, string.IsNullOrWhiteSpace(job.DocumentName) ? null : job.DocumentName, null, job.FontRecords);
        return pdf is not null ? XmpTextFix.Apply(pdf) : null;
    }

    /// <summary>
    /// Rasterises each page onto white as a JPEG and wraps it in a page of the original size, so no text layer remains.
    /// </summary>
    public static byte[] AsPictures(byte[] pdf, int dpi = 200, Action<int, int>? progress = null)
    {
        PdfFontSetup.Ensure();

        var pages = new List<(byte[] jpeg, double w, double h)>();

        IDocReader? reader = null;
        try
        {
            // All Pdfium use shares this lock. The reader is created inside it as well as used
            // there.
            lock (PdfRenderService.PdfiumLock)
            {
                // The scale is pixels per point. At 200 dpi that is 200/72, about 2.78, so a 612
                // pt wide page renders about 1700 px wide.
                reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions((double)dpi / 72.0));
                int count = reader.GetPageCount();
                for (int i = 0; i < count; i++)
                {
                    using var p = reader.GetPageReader(i);
                    int w = p.GetPageWidth(), h = p.GetPageHeight();
                    byte[] bgra = p.GetImage(RenderFlags.RenderAnnotations);

                    var src = System.Windows.Media.Imaging.BitmapSource.Create(
                        w, h, dpi, dpi, System.Windows.Media.PixelFormats.Bgr24, null,
                        PdfRenderService.OnWhite(bgra, w, h), w * 3);

                    var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                    using var ms = new MemoryStream();
                    enc.Save(ms);
                    // Pixels are turned back into points so the page keeps its size. For example,
                    // 1700 px at 200 dpi is 612 pt.
                    pages.Add((ms.ToArray(), w * 72.0 / dpi, h * 72.0 / dpi));
                    progress?.Invoke(i + 1, count);
                }
            }
        }
        finally
        {
            // The reader is handed over for release even when rendering throws partway. It may
            // still be null then.
            PdfRenderService.Retire(reader);
        }

        string? title = null;
        // Only the title is carried over. If the input cannot be opened by PdfSharp, the output
        // simply has no title.
        try { using var d = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import); title = d.Info.Title; }
        catch { }

        using var outDoc = new PdfDocument();
        if (!string.IsNullOrEmpty(title)) outDoc.Info.Title = title;

        foreach (var (jpeg, w, h) in pages)
        {
            var page = outDoc.AddPage();
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(h);
            // The stream's buffer is made publicly visible so the image loader can read it without
            // another copy.
            using var img = XImage.FromStream(new MemoryStream(jpeg, 0, jpeg.Length, false, true));
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawImage(img, 0, 0, w, h);
        }

        using var ms2 = new MemoryStream();
        outDoc.Save(ms2, false);
        return XmpTextFix.Apply(ms2.ToArray());
    }
}
