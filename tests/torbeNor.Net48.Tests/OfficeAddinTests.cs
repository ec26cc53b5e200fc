/*
 * Drives the Office add-in end to end. Each test runs Office.exe under Mono through the Office
 * helper, which points HOME, XDG_DATA_HOME, TMPDIR and TORBENOR_EXE into the sandbox. Tests then
 * assert on three things: the ribbon text the host prints, the files the add-in writes, and the
 * command lines that the recorder script logs. Calls polls that log for up to about ten seconds
 * until the expected number of lines is there. One test calls Connect.GetCustomUI directly, and
 * two read options or mail jobs back through OfficePdfOptions.Load and OfficeMailJob.Load.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TorbeNor.OfficeAddin;
using TorbeNor.Services;
using Xunit;

namespace TorbeNor.Tests;

/// <summary>
/// The add-in as the stand-in Office host (stubs/Office) loads it, each run a Mono process with
/// its home, temp folder and torbeNor.exe (a script that records its arguments) in a sandbox.
/// </summary>
public sealed class OfficeAddinTests
{
    [Fact]
    public void EachHostGetsItsRibbonWithLabelsAndVisibility()
    {
        using var box = new Sandbox();
        // Two mails give the explorer ribbon with its context-menu items. One mail gives the
        // Microsoft.Outlook.Mail.Read ribbon.
        string word = Office(box, false, "Word"), excel = Office(box, false, "Excel");
        string explorer = Office(box, false, "Outlook", Mail(box, "a.eml", ""), Mail(box, "b.eml", ""));
        string read = Office(box, false, "Outlook", Mail(box, "a.eml", ""));

        Assert.Contains("btnCreate \"Create\u00A0PDF\"\nscopeAll \"Whole document\"\nscopeCurrent \"This page\"", word);
        Assert.Contains("chkBookmarks \"Bookmarks from headings\" [x]\nchkPdfA \"PDF/A for archiving\" [ ]\n", word);
        Assert.Contains("scopeAll \"Whole workbook\"\nscopeCurrent \"This sheet\"", excel);
        // Excel still lists the bookmark and PDF/A checkboxes, but each is marked hidden.
        Assert.Contains("chkBookmarks \"Bookmarks from headings\" [x] hidden\nchkPdfA \"PDF/A for archiving\" [ ] hidden\n", excel);
        Assert.Contains("scopeMerge \"All in one PDF\"\nscopeEach \"A PDF for each email\"", explorer);
        Assert.Contains("chkAttach \"Attachments inside the PDF\" [x]\nchkConvert \"Attachments as pages\" [ ]", explorer);
        Assert.Contains("ctxCreateOne \"Create PDF with torbeNor\"\nctxCreateMany \"Create PDF with torbeNor\"", explorer);
        Assert.Contains("ribbon Microsoft.Outlook.Mail.Read\ngrpTorbeNor \"torbeNor\"\nbtnCreate", read);
        // Asked directly for the compose ribbon, the add-in returns an empty string.
        Assert.Equal("", new Connect().GetCustomUI("Microsoft.Outlook.Mail.Compose"));
    }

    [Fact]
    public void CreateWritesThePdfBesideTheSavedOriginal()
    {
        using var box = new Sandbox();
        foreach (string host in new[] { "Word", "Excel", "PowerPoint" })
        {
            // The parentheses check that the PDF string literal escapes them as \( and \).
            string document = Document(box, host + ".txt", "Sales rose (a lot) in " + host);
            string shown = Office(box, false, host, document, "create");
            // The PDF lands beside the source file, with .pdf in place of .txt.
            Assert.Contains("(Sales rose \\(a lot\\) in " + host + ") '", File.ReadAllText(Path.ChangeExtension(document, ".pdf")));
            if (host == "Word") Assert.Contains("status bar: Saved " + Path.ChangeExtension(document, ".pdf"), shown);
        }
    }

    [Fact]
    public void CreateOpenWritesToTheTempFolderAndOpensTorbeNor()
    {
        using var box = new Sandbox();
        string document = Document(box, "report.txt", "Quarterly report");
        // createopen leaves the original's folder alone and passes the new PDF's path to
        // torbeNor.exe as its one argument line.
        Office(box, false, "Word", document, "createopen");

        string pdf = Calls(box, 1).Single();
        // Two GetDirectoryName steps: the PDF sits in a folder one level below torbeNor-office in
        // TMPDIR.
        Assert.Equal(Path.Combine(box.Folder, "tmp", "torbeNor-office"), Path.GetDirectoryName(Path.GetDirectoryName(pdf)));
        Assert.Equal("report.pdf", Path.GetFileName(pdf));
        Assert.Contains("(Quarterly report) '", File.ReadAllText(pdf));
        Assert.False(File.Exists(Path.ChangeExtension(document, ".pdf")));
    }

    [Fact]
    public void OutlookCreateOpenSavesTheMailsAndHandsTheJobToTorbeNor()
    {
        using var box = new Sandbox();
        // The first mail's Attachment header names this file, which sits next to the mails.
        File.WriteAllText(Path.Combine(box.Folder, "notes.txt"), "the notes");
        string newer = Mail(box, "a.eml", "Subject: Budget\nFrom: Ann Lee <ann@example.com>\nDate: 2025-04-02 09:30\nAttachment: notes.txt\n\nThe draft is attached.\n");
        string older = Mail(box, "b.eml", "Subject: Re: Budget\nDate: 2025-04-01 16:00\n\n<p>Thanks, Bob</p>\n");
        Office(box, true, "Outlook", newer, older, "createopen");

        string call = Calls(box, 1).Single();
        // The argument line is the verb followed by the path of a job file under
        // torbeNor-office/mail, which OfficeMailJob.Load reads back.
        const string verb = "--office-mail ";
        Assert.StartsWith(verb + Path.Combine(box.Folder, "tmp", "torbeNor-office", "mail"), call);
        var job = OfficeMailJob.Load(call.Substring(verb.Length));
        Assert.True(job.Merge && job.Embed && job.OpenAfter);
        // The items come out oldest first, even though the newer mail was passed first. Each title
        // is the date, two spaces, then the subject.
        Assert.Equal(new[] { "2025-04-01  Re: Budget", "2025-04-02  Budget" }, job.Items.Select(i => i.Title));
        Assert.Contains("Thanks, Bob", File.ReadAllText(job.Items[0].Page));
        // The page is HTML-escaped, so the angle brackets around the sender's address become &lt;
        // and &gt;.
        Assert.Contains("Ann Lee &lt;ann@example.com&gt;", File.ReadAllText(job.Items[1].Page));
        Assert.Equal("the notes", File.ReadAllText(job.Items[1].Attachments.Single()));
        Assert.Equal(Path.Combine(box.Folder, "tmp", "torbeNor-office"), Path.GetDirectoryName(Path.GetDirectoryName(job.Output)));
        // The merged name here is the newer mail's date followed by the count of mails.
        Assert.Equal("2025-04-02 2 emails.pdf", Path.GetFileName(job.Output));
    }

    [Fact]
    public void ToggleIsKeptInTheOptionsForTheNextRun()
    {
        using var box = new Sandbox();
        // The host prints the ribbon, clicks chkPdfA and prints the ribbon again. The first print
        // shows the box off, the last shows it on.
        string shown = Office(box, false, "Word", "toggle", "chkPdfA", "on");
        Assert.Contains("chkPdfA \"PDF/A for archiving\" [ ]\n", shown);
        Assert.EndsWith("click chkPdfA: OnToggle\nchkPdfA \"PDF/A for archiving\" [x]\n", shown);

        // A new process for another host shows the box ticked, so the choice was saved to disk.
        Assert.Contains("chkPdfA \"PDF/A for archiving\" [x]\n", Office(box, false, "PowerPoint"));
        // The options folder is XDG_DATA_HOME/torbeNor, which this sandbox maps to
        // home/.local/share/torbeNor.
        Assert.True(OfficePdfOptions.Load(Path.Combine(box.Folder, "home", ".local", "share", "torbeNor")).PdfA);
    }

    [Fact]
    public void AnOptionsFileWithoutAFieldKeepsItsDefault()
    {
        using var box = new Sandbox();
        // The JSON names only PdfA. Load must fill in every other field from its default: all true
        // except ForScreen.
        File.WriteAllText(Path.Combine(box.Folder, OfficePdfOptions.FileName), "{\"PdfA\":true}");
        var read = OfficePdfOptions.Load(box.Folder);
        Assert.True(read.PdfA && read.Bookmarks && read.MailAttach && read.Overwrite && read.MailMerge);
        Assert.False(read.ForScreen);
    }

    [Fact]
    public void OptionsAndOpenAppStartTorbeNor()
    {
        using var box = new Sandbox();
        // Waiting for the first recorded line before the second run fixes the order of the two
        // lines in the log.
        Office(box, true, "Excel", "options");
        Calls(box, 1);
        Office(box, false, "Excel", "openapp");
        // openapp starts torbeNor.exe with no arguments, which the recorder logs as an empty line.
        Assert.Equal(new[] { "--office-options excel", "" }, Calls(box, 2));
    }

    /// <summary>
    /// Runs the stand-in Office host and returns what it printed. Mail and the options dialog's
    /// watch use Windows Forms, which needs an X display: those runs get one from xvfb-run.
    /// </summary>
    private static string Office(Sandbox box, bool display, params string[] args)
    {
        // Office.exe is looked up in the test's own output folder.
        string office = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Office.exe");
        // With a display, xvfb-run -a picks a free display number and runs mono on the host.
        // Otherwise mono runs the host directly.
        var line = (display ? new[] { "-a", "mono", office } : new[] { office }).Concat(args);
        // Every argument is wrapped in double quotes, so names with spaces stay one argument.
        var start = new ProcessStartInfo(display ? "xvfb-run" : "mono", string.Join(" ", line.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // TMPDIR points here, so the folder has to exist before the host writes temporary files.
        Directory.CreateDirectory(Path.Combine(box.Folder, "tmp"));
        string recorder = Path.Combine(box.Folder, "torbeNor.sh");
        // The recorder appends all its arguments, joined by spaces, as one line to
        // torbeNor.sh.calls next to itself ($0).
        File.WriteAllText(recorder, "#!/bin/sh\nprintf '%s\\n' \"$*\" >> \"$0.calls\"\n");
        // The script must be executable before the host can start it, so chmod is waited for.
        Process.Start("chmod", "+x \"" + recorder + "\"")!.WaitForExit();
        start.EnvironmentVariables["HOME"] = Path.Combine(box.Folder, "home");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(box.Folder, "home", ".local", "share");
        start.EnvironmentVariables["TMPDIR"] = Path.Combine(box.Folder, "tmp");
        start.EnvironmentVariables["TORBENOR_EXE"] = recorder;
        // MONO_IOMAP=all lets Windows-style paths and mismatched case resolve on Linux.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // This gives UTF-8 output to match StandardOutputEncoding, which the no-break space in the
        // labels needs.
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        using var process = Process.Start(start)!;
        // Output is read to the end before WaitForExit. Otherwise a full pipe could leave both
        // processes waiting on each other.
        string shown = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return shown;
    }

    /// <summary>The argument lines torbeNor.exe was started with, once there are this many.</summary>
    private static string[] Calls(Sandbox box, int count)
    {
        string file = Path.Combine(box.Folder, "torbeNor.sh.calls");
        // Checks every 100 ms, up to 100 times (about ten seconds). After that the file is read
        // anyway, and ReadAllLines throws if it never appeared.
        for (int wait = 0; wait < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < count); wait++) Thread.Sleep(100);
        return File.ReadAllLines(file);
    }

    private static string Document(Sandbox box, string name, string text)
    {
        string path = Path.Combine(box.Folder, name);
        // A trailing newline is added after the given text.
        File.WriteAllText(path, text + "\n");
        return path;
    }

    /// <summary>
    /// A mail is a plain text file of header lines, a blank line, then the body, as the tests write
    /// them.
    /// </summary>
    private static string Mail(Sandbox box, string name, string text) => Document(box, name, text);
}
