using System.IO;
using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// What each command line the other parts start the program with leads to.
/// </summary>
public partial class App
{
    /// <summary>How long a print session may wait for the watcher's data.</summary>
    private static readonly TimeSpan PrintWait = TimeSpan.FromHours(1);

    private static string L(string key) => Loc.Instance[key];

    private async Task Run(StartCommand command)
    {
        switch (command.Action)
        {
            case StartAction.Combine:
                await Combine(command.Files[0]);
                break;
            case StartAction.PrintJob:
                await PrintJob(command.Files[0]);
                break;
            case StartAction.OfficeOptions:
                ThemeService.Apply(ThemeService.ModeFor(AppSettings.Current.Theme));
                new OfficeOptionsDialog(command.Host).ShowDialog();
                Shutdown();
                break;
            case StartAction.OfficeMail:
                await OfficeMailJob(command.Files[0]);
                break;
            default:
                var main = ShowMain();
                if (command.Action == StartAction.Open) await main.OpenFiles(command.Files);
                break;
        }
    }

    /// <summary>
    /// <c>--combine file</c>: hands the file to the process already collecting and ends, or
    /// collects the others' files and opens them all, made into PDF, as one new document.
    /// </summary>
    private async Task Combine(string file)
    {
        var files = await Task.Run(() => CombineHandOff.Collect(file));
        if (files == null)
        {
            Shutdown();
            return;
        }
        var main = ShowMain();
        if (InsertFiles.ToPdfs(main, files) is not var (pdfs, _)) return;
        var merged = await Task.Run(() => DocumentFile.Merge(pdfs));
        if (main.Shell.OpenNewFromBytes(merged, string.Format(L("combine.made"), files.Count), L("combine.title") + ".pdf") is { } doc)
            doc.SuggestedFolder = Path.GetDirectoryName(files[0]);
    }

    /// <summary>
    /// <c>--print-job folder</c>: waits for the watcher's data, makes it a PDF (from the spooled
    /// pages, as pictures when the printer choices say so) named after the printed document, and
    /// either opens it as a new document, to be saved beside the original, or — when the choices
    /// say not to open it — saves it there straight away. The session folder is removed afterwards.
    /// </summary>
    private async Task PrintJob(string folder)
    {
        var choices = PrintedChoices.Load();
        MainWindow? main = choices.OpenAfter ? ShowMain() : null;
        try
        {
            var made = await Task.Run<(byte[] Pdf, string Title)?>(() =>
            {
                if (PrintJobFolder.Wait(folder, PrintWait) is not { } printed) return null;
                // A PDF from Windows' own PDF driver has its thinnest lines (0.5 pt) drawn as hairlines.
                var pdf = printed.Spool ? PrintedJob.FromSpool(printed.Data) : PrintedLines.Thin(printed.Data);
                if (pdf != null && choices.AsPictures) pdf = PrintedJob.AsPictures(pdf);
                return pdf == null ? null : (pdf, printed.Title);
            });
            if (made is not var (pdf, title))
            {
                if (main != null) SoldadexDialog.Info(L("printjob.title"), L("printjob.empty"));
                else Shutdown();
                return;
            }
            string stem = PrintJobName.FileStem(title, DateTime.Now, "Printed");
            string? place = PrintedJob.OriginalFolder(title) ?? (Directory.Exists(choices.LastFolder) ? choices.LastFolder : null);
            if (main == null)
            {
                place ??= Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string path = OfficeMail.Unique(Path.Combine(place, stem + ".pdf"));
                DocumentFile.Write(path, pdf);
                RecentFilesService.Visit(path);
                Remember(path);
                Shutdown();
                return;
            }
            if (main.Shell.OpenNewFromBytes(pdf, string.Format(L("printjob.made"), title), stem + ".pdf") is not { } doc) return;
            doc.SuggestedFolder = place;
            doc.Printed = choices;
            // The folder a printed document is first saved to is offered for the next one.
            doc.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DocumentViewModel.FilePath) && doc.FilePath != null) Remember(doc.FilePath);
            };
        }
        finally
        {
            try { Directory.Delete(folder, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Keeps the folder a printed document was saved to, over the choices as they are now (the banner or the settings may have changed them).</summary>
    private static void Remember(string savedTo)
    {
        var choices = PrintedChoices.Load();
        choices.LastFolder = Path.GetDirectoryName(savedTo) ?? "";
        choices.Save();
    }

    /// <summary>
    /// <c>--office-mail job.json</c>: the mails made into PDF as the job says (with its progress
    /// shown), then opened when the job asks; the job's folder is removed.
    /// </summary>
    private async Task OfficeMailJob(string jobPath)
    {
        var job = Services.OfficeMailJob.Load(jobPath);
        if (OfficeConvert.Engines(OfficeKind.Word) is not [var engine, ..])
        {
            SoldadexDialog.Error(L("office.title"), string.Format(L("office.engine.none"), "Word"));
            try { Directory.Delete(Path.GetDirectoryName(Path.GetFullPath(jobPath))!, true); } catch (IOException) { }
            Shutdown();
            return;
        }
        // Attachments are made into pages as the batch makes them: WPF draws an SVG, so the work has an STA thread.
        var work = StaThread.Run(() => OfficeMailRun.Run(jobPath, engine, InsertSources.ToPdfOrNull));
        new SaveProgressDialog(work, L("office.title"), L("office.mailjob"), string.Join(", ", job.Items.Select(i => i.Title))).ShowDialog();
        List<string> written;
        try { written = await work; }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("office.title"), string.Format(L("office.failed"), engine == OfficeEngine.MsOffice ? "Word" : "LibreOffice", e.Message));
            Shutdown();
            return;
        }
        if (!job.OpenAfter || written.Count == 0)
        {
            Shutdown();
            return;
        }
        var main = ShowMain();
        foreach (var pdf in written) await main.Shell.Open(pdf);
    }
}
