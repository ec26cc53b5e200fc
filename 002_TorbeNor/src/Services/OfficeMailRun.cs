using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Carries out a mail job the Office add-in hands over (<c>--office-mail job.json</c>): each mail's
/// page made into PDF pages, its attachments put inside the PDF (<see cref="OfficeMailJob.Embed"/>)
/// or added as pages (<see cref="OfficeMailJob.Convert"/>), the mails merged into one file or kept
/// one file each as the job says, written to its <see cref="OfficeMailJob.Output"/>; the job's
/// folder is removed afterwards.
/// ทำงานแปลงอีเมลที่ add-in ส่งมา แล้วลบโฟลเดอร์งานทิ้ง
/// </summary>
public static class OfficeMailRun
{
    /// <summary>How long one mail page may take to convert.</summary>
    public static readonly TimeSpan PageTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Runs the job at <paramref name="jobPath"/> with <paramref name="engine"/>;
    /// <paramref name="attachmentToPdf"/> makes an attachment into PDF (null for one that cannot
    /// be). The files written, in the job's order. The job's folder is removed whatever happens.
    /// </summary>
    public static List<string> Run(string jobPath, OfficeEngine engine, Func<string, byte[]?> attachmentToPdf,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken cancel = default)
    {
        try
        {
            var job = OfficeMailJob.Load(jobPath);
            var mails = new List<(OfficeMailItem Item, byte[] Pdf)>();
            foreach (var item in job.Items)
            {
                cancel.ThrowIfCancellationRequested();
                mails.Add((item, Mail(item, job, engine, attachmentToPdf, cancel)));
                progress?.Report((mails.Count, job.Items.Count));
            }
            var written = new List<string>();
            if (job.Merge)
            {
                if (mails.Count == 0) return written;
                written.Add(Write(job.Output, DocumentFile.Merge(mails.Select(m => m.Pdf).ToList()), job.Overwrite));
            }
            else
            {
                Directory.CreateDirectory(job.Output);
                foreach (var (item, pdf) in mails)
                    written.Add(Write(Path.Combine(job.Output, OfficeMail.SafeFileName(item.Name, "mail") + ".pdf"), pdf, job.Overwrite));
            }
            return written;
        }
        finally
        {
            try { Directory.Delete(Path.GetDirectoryName(Path.GetFullPath(jobPath))!, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>One mail as PDF: its page, then its attachments as pages when asked; its attachments inside it when asked; its title set.</summary>
    private static byte[] Mail(OfficeMailItem item, OfficeMailJob job, OfficeEngine engine, Func<string, byte[]?> attachmentToPdf,
        CancellationToken cancel)
    {
        var parts = new List<byte[]> { OfficeConvert.HtmlToPdf(item.Page, engine, job.ForScreen, PageTimeout, cancel) };
        var present = item.Attachments.Where(File.Exists).ToList();
        if (job.Convert)
            foreach (var file in present)
                if (attachmentToPdf(file) is { } pages) parts.Add(pages);
        var merged = DocumentFile.Merge(parts);
        using var doc = PdfReader.Open(new MemoryStream(merged, false), PdfDocumentOpenMode.Modify);
        if (item.Title.Length > 0) doc.Info.Title = item.Title;
        if (job.Embed)
            foreach (var file in present)
            {
                using var stream = File.OpenRead(file);
                doc.AddEmbeddedFile(Path.GetFileName(file), stream);
            }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Writes a result: over an existing file when the job allows, else beside it under a name not taken.</summary>
    private static string Write(string path, byte[] pdf, bool overwrite)
    {
        if (!overwrite && File.Exists(path)) path = OfficeMail.Unique(path);
        DocumentFile.Write(path, pdf);
        return path;
    }
}
