using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Carries out a mail job the Office add-in hands over (<c>--office-mail job.json</c>): each mail's
/// page made into PDF pages, its attachments put inside the PDF (<see cref="OfficeMailJob.Embed"/>)
/// or added as pages (<see cref="OfficeMailJob.Convert"/>), the mails merged into one file or kept
/// one file each as the job says, written to its <see cref="OfficeMailJob.Output"/>; the job's
/// folder is removed afterwards.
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
                var merged = DocumentFile.Merge(mails.Select(m => m.Pdf).ToList());
                string title = mails.Count == 1 ? mails[0].Item.Title : Path.GetFileNameWithoutExtension(job.Output);
                written.Add(Write(job.Output, Finish(merged, title, job.Embed ? mails.SelectMany(m => m.Item.Attachments) : []), job.Overwrite));
            }
            else
            {
                Directory.CreateDirectory(job.Output);
                foreach (var (item, pdf) in mails)
                    written.Add(Write(Path.Combine(job.Output, OfficeMail.SafeFileName(item.Name, "mail") + ".pdf"),
                        Finish(pdf, item.Title, job.Embed ? item.Attachments : []), job.Overwrite));
            }
            return written;
        }
        finally
        {
            try { Directory.Delete(Path.GetDirectoryName(Path.GetFullPath(jobPath))!, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>One mail as PDF: its page, then its attachments as pages when the job asks.</summary>
    private static byte[] Mail(OfficeMailItem item, OfficeMailJob job, OfficeEngine engine, Func<string, byte[]?> attachmentToPdf,
        CancellationToken cancel)
    {
        var parts = new List<byte[]> { OfficeConvert.HtmlToPdf(item.Page, engine, job.ForScreen, PageTimeout, cancel) };
        if (job.Convert)
            foreach (var file in item.Attachments.Where(File.Exists))
                if (attachmentToPdf(file) is { } pages) parts.Add(pages);
        return DocumentFile.Merge(parts);
    }

    /// <summary>A finished file: its title set and the attachments put inside it (after merging, which keeps pages only).</summary>
    private static byte[] Finish(byte[] pdf, string title, IEnumerable<string> attachments)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        if (title.Length > 0) doc.Info.Title = title;
        foreach (var file in attachments.Where(File.Exists))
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
