/*
 * Checks the editor's start-up paths against small files made on the fly. It covers the
 * command-line parser, the facts the recent-files list reads from a PDF, the hand-off that lets
 * two processes started together pool their files, the wait on a printed job's folder, and the
 * Office mail run. The mail tests build a job folder with MailJob and hand it to
 * OfficeMailRun.Run, with AttachmentPdf as the attachment converter. They then read the written
 * PDFs back for page counts and titles. Each temporary folder is created per test and removed in a
 * finally block.
 */
using System.Text;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;

namespace TorbeNor.Tests;

/// <summary>The editor's start: its command line, the combine hand-off, a printed job's folder and an Office mail job.</summary>
public sealed class StartTests
{
    [Fact]
    public void EachCommandLineFormIsReadToItsAction()
    {
        // Plain file arguments are kept in the order given, whether full paths or bare names.
        Assert.Equal(new[] { @"C:\a.docx", "b.png" }, StartCommand.Parse([@"C:\a.docx", "b.png"]).Files);
        Assert.Equal(StartAction.Open, StartCommand.Parse(["a.pdf"]).Action);
        // Read is the local helper below: it returns the action and the first file, so each flag
        // is checked together with the one value after it.
        Assert.Equal((StartAction.Combine, "x.pdf"), Read(["--combine", "x.pdf"]));
        Assert.Equal((StartAction.PrintJob, @"C:\t\20250101"), Read(["--print-job", @"C:\t\20250101"]));
        Assert.Equal((StartAction.OfficeMail, "job.json"), Read(["--office-mail", "job.json"]));
        // --office-options carries a host name rather than a file, and the lower-case "powerpoint"
        // is read as OfficeHost.PowerPoint.
        var options = StartCommand.Parse(["--office-options", "powerpoint"]);
        Assert.Equal((StartAction.OfficeOptions, OfficeHost.PowerPoint), (options.Action, options.Host));
        // A host the add-in never sends, and an option missing its value, fall back.
        Assert.Equal(OfficeHost.Word, StartCommand.Parse(["--office-options", "notepad"]).Host);
        Assert.Equal(StartAction.None, StartCommand.Parse(["--combine"]).Action);
        Assert.Equal(StartAction.None, StartCommand.Parse([]).Action);

        // The `is var c` pattern always matches, so the default arm is never taken; it only lets
        // the expression bind the parse result once.
        static (StartAction, string) Read(string[] args) => StartCommand.Parse(args) is var c ? (c.Action, c.Files[0]) : default;
    }

    [Fact]
    public void ARecentSignedFormIsShownWithItsPaperPagesSignatureAndForm()
    {
        // A 2048-bit RSA key and a self-signed certificate, valid from a day before now to a day
        // after, give SigningService a signing identity without touching any certificate store.
        using var key = System.Security.Cryptography.RSA.Create(2048);
        using var id = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=Somchai", key,
                System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Only the time is set in SignInfo. FormTests.Form() gives a one-page A4 form, so the
        // signed copy should report one A4 page, a signature and a form.
        var signed = SigningService.Sign(FormTests.Form(), id, new SigningService.SignInfo(null, null, null, null, DateTime.Now), null);

        Assert.Equal(new RecentFacts(1, "A4", Signed: true, Form: true), RecentFacts.Of(signed));
        // A plain three-page A4 document with no fields and no signature reports both flags false.
        Assert.Equal(new RecentFacts(3, "A4", Signed: false, Form: false), RecentFacts.Of(Pdf(null, [A4, A4, A4])));
        // Bytes that do not parse as a PDF give null rather than an exception.
        Assert.Null(RecentFacts.Of(Encoding.ASCII.GetBytes("not a PDF")));
    }

    [Fact]
    public void CombineGivesAllFilesToTheOneProcessThatCollects()
    {
        // Explorer starts both at once: whichever collects gets both files, the other hands its file over and ends.
        var started = new[] { "first.pdf", "second.docx" }
            .Select(f => Task.Factory.StartNew(() => CombineHandOff.Collect(f, TimeSpan.FromSeconds(3)), TaskCreationOptions.LongRunning))
            .ToList();
        // LongRunning gives each Collect its own thread, so both calls can wait at the same time;
        // Result then blocks until both have returned.
        var results = started.Select(t => t.Result).ToList();
        // Exactly one call returns null: the one that handed its file over.
        Assert.Single(results, r => r == null);
        // The collector returns full paths. Order() sorts them, so the check holds whichever
        // process collected.
        Assert.Equal(new[] { Path.GetFullPath("first.pdf"), Path.GetFullPath("second.docx") }, results.Single(r => r != null)!.Order());
    }

    [Fact]
    public void APrintedJobIsReadOnceTheWatcherMarksItDone()
    {
        var folder = Directory.CreateTempSubdirectory("torbeNor-print-").FullName;
        try
        {
            // The document's title is the Word file's name, while the file on disk is named
            // differently; Wait is expected to report the title.
            var pdf = Pdf(d => d.Info.Title = "Quarterly report.docx", [A4, A4]);
            // Wait runs on the pool with a 20-second limit, so the test can write the job's files
            // while it watches.
            var waiting = Task.Run(() => PrintJobFolder.Wait(folder, TimeSpan.FromSeconds(20)));
            File.WriteAllBytes(Path.Combine(folder, "Quarterly report.pdf"), pdf);
            // The 400 ms pause gives Wait time to see the PDF before the next assert checks that
            // it is still waiting.
            Thread.Sleep(400);
            Assert.False(waiting.IsCompleted);   // the data is there, the marker not yet
            // Writing the empty marker is what releases Wait.
            File.WriteAllText(Path.Combine(folder, PrintJobFolder.DoneMarker), "");
            var printed = waiting.Result!;
            Assert.Equal(pdf, printed.Data);
            Assert.Equal((false, "Quarterly report.docx"), (printed.Spool, printed.Title));
            Assert.Equal(2, DocumentFile.PageCount(printed.Data));

            // A job deleted from the queue ends its session with the marker alone.
            File.Delete(Path.Combine(folder, "Quarterly report.pdf"));
            // With only the marker left, Wait returns null within its one-second limit.
            Assert.Null(PrintJobFolder.Wait(folder, TimeSpan.FromSeconds(1)));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>A mail job as the add-in leaves it: a folder per mail with its page (and attachments), and job.json.</summary>
    static (string JobPath, string Folder) MailJob(OfficeMailJob job, params (string Subject, string Body, string? Attachment)[] mails)
    {
        var folder = Directory.CreateTempSubdirectory("torbeNor-mail-").FullName;
        for (int i = 0; i < mails.Length; i++)
        {
            // The format "000" gives three-digit folder names, so they sort in mail order: the
            // first mail is 001 and the twelfth is 012.
            var dir = Directory.CreateDirectory(Path.Combine(folder, (i + 1).ToString("000"))).FullName;
            var page = Path.Combine(dir, "mail.htm");
            // new UTF8Encoding(true) writes a byte order mark ahead of the HTML, so the page's
            // encoding can be detected from the file itself.
            File.WriteAllText(page, OfficeMail.Page("", mails[i].Body, mails[i].Subject,
                [new("From", "Ann <ann@example.com>"), new("Sent", "2 April 2025 09:30")]), new UTF8Encoding(true));
            // Title is a date prefix followed by the subject; the separate-mails test expects it
            // to become the output PDF's title.
            var item = new OfficeMailItem { Page = page, Name = mails[i].Subject, Title = "2025-04-02  " + mails[i].Subject };
            if (mails[i].Attachment is { } name)
            {
                // Each attachment sits in its mail's att subfolder as a one-page A4 PDF, so it
                // adds exactly one page when it is converted.
                var file = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "att")).FullName, name);
                File.WriteAllBytes(file, Pdf(null, [A4]));
                item.Attachments.Add(file);
            }
            job.Items.Add(item);
        }
        var jobPath = Path.Combine(folder, OfficeMailJob.FileName);
        // job.json is saved in the same folder as the mails; the merged test later checks that the
        // whole folder is gone.
        job.Save(jobPath);
        return (jobPath, folder);
    }

    /// <summary>What the editor hands the job for attachments: PDFs as they are (pictures and Office files need WPF or Office).</summary>
    static byte[]? AttachmentPdf(string file) => file.EndsWith(".pdf") ? File.ReadAllBytes(file) : null;

    [Fact]
    public void AMailJobOfTwoMailsBecomesOneMergedPdfWithTheAttachmentInside()
    {
        var outFolder = Directory.CreateTempSubdirectory("torbeNor-out-").FullName;
        try
        {
            // Output is a file path here because Merge is on; the next test sets Merge off and
            // passes a folder.
            var output = Path.Combine(outFolder, "2 emails.pdf");
            var (jobPath, folder) = MailJob(new OfficeMailJob { Merge = true, Embed = true, Overwrite = true, Output = output },
                ("Budget", "The draft is attached.", "draft.pdf"), ("Re: Budget", "Thanks, งบประมาณผ่านแล้ว", null));

            // AttachmentPdf returns draft.pdf's own bytes, and null for anything that is not a
            // PDF.
            var written = OfficeMailRun.Run(jobPath, OfficeEngine.LibreOffice, AttachmentPdf);

            Assert.Equal(new[] { output }, written);
            var pdf = File.ReadAllBytes(output);
            // Two pages for two mails, so the attachment's A4 page is not among them.
            Assert.Equal(2, DocumentFile.PageCount(pdf));
            // Latin1 maps each byte to one char, so the attachment's name can be searched for in
            // the raw PDF bytes.
            Assert.Contains("draft.pdf", Encoding.Latin1.GetString(pdf));          // embedded, not made a page
            Assert.False(Directory.Exists(folder));                                 // the job's folder is cleaned up
        }
        finally { Directory.Delete(outFolder, true); }
    }

    [Fact]
    public void SeparateMailsGetTheirAttachmentsAsPagesAndLeaveAnExistingPdfAlone()
    {
        var outFolder = Directory.CreateTempSubdirectory("torbeNor-out-").FullName;
        try
        {
            var existing = Path.Combine(outFolder, "Budget.pdf");
            // A five-page file already sits where the first mail's output would go. With Overwrite
            // off, it must keep its five pages and the new file must take another name.
            File.WriteAllBytes(existing, Pdf(null, [A4, A4, A4, A4, A4]));
            var (jobPath, _) = MailJob(new OfficeMailJob { Merge = false, Convert = true, Overwrite = false, Output = outFolder },
                ("Budget", "The draft is attached.", "draft.pdf"), ("Minutes", "See you Monday.", null));

            var written = OfficeMailRun.Run(jobPath, OfficeEngine.LibreOffice, AttachmentPdf);

            // Merge is off, so one file is written per mail.
            Assert.Equal(2, written.Count);
            Assert.NotEqual(existing, written[0]);
            Assert.Equal(5, DocumentFile.PageCount(File.ReadAllBytes(existing)));
            Assert.Equal(2, DocumentFile.PageCount(File.ReadAllBytes(written[0])));   // the mail, then its attachment
            // Import mode opens the second mail's PDF only to read its Info, where the item's
            // Title should appear.
            using var titled = PdfReader.Open(written[1], PdfDocumentOpenMode.Import);
            Assert.Equal("2025-04-02  Minutes", titled.Info.Title);
        }
        finally { Directory.Delete(outFolder, true); }
    }
}
