/*
 * Acts as the one COM add-in object that every Office host loads. OnConnection stores the host
 * application and works out which host it is, and that host value then decides the ribbon layout,
 * label text, which controls are visible and which action a button runs. In Word, Excel and
 * PowerPoint the buttons go through Create, which settles an output path, has Exporter write the
 * PDF, and then opens it in the desktop app or shows a status note. In Outlook they go through
 * Mail, which saves the chosen items into a temporary job folder, writes a job file and starts the
 * desktop app on it. Check boxes load and save the shared options file on every callback rather
 * than caching it. Callbacks that do work run inside Run or Safe, so exceptions are caught before
 * they reach Office.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TorbeNor.Services;

namespace TorbeNor.OfficeAddin;

/// <summary>
/// The COM add-in for Microsoft Office.
///
/// One registered ProgID serves Word, Excel, PowerPoint and Outlook. Documents are exported
/// through <see cref="Exporter"/>; mails are handed to the desktop app.
/// </summary>
[ComVisible(true)]
[Guid(ClassId)]
[ProgId(ProgIdName)]
[ClassInterface(ClassInterfaceType.AutoDispatch)]
public sealed class Connect : IDTExtensibility2, IRibbonExtensibility
{
    /// <summary>Fixed on purpose: changing a GUID orphans the registration already written on user machines.</summary>
    public const string ClassId = "6E8F4B1A-3C2D-4E5F-9A7B-A1B2C3D4E5F6";
    /// <summary>
    /// Exposed through the ProgId attribute on the class, next to the fixed ClassId.
    /// </summary>
    public const string ProgIdName = "torbeNor.OfficeAddin";

    /// <summary>The host Office application.</summary>
    private object? _app;
    /// <summary>
    /// Set only in OnConnection. If HostOf returns null or throws, it keeps the enum's default
    /// value, and every later branch treats the host as that value.
    /// </summary>
    private OfficeHost _host;
    /// <summary>
    /// Holds one entry per loaded ribbon. A host that asks for several layouts calls OnLoad once
    /// for each, so Refresh must reach all of them.
    /// </summary>
    private readonly List<IRibbonUI> _ribbons = new();

    /// <summary>Buttons whose labels stay on one line.</summary>
    private static readonly HashSet<string> OneLineButtons = new(StringComparer.Ordinal)
    {
        "btnCreate", "btnCreateOpen", "btnOptions", "btnOpenApp",
    };

    // ------------------------------------------------------------------
    // IDTExtensibility2 — the entry points every Office host calls.
    // ------------------------------------------------------------------

    public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
    {
        // Kept for every later late-bound call. Create and Mail return early once OnDisconnection
        // has set it back to null.
        _app = application;
        // Detection errors are swallowed so that loading the add-in never fails.
        try { _host = Exporter.HostOf(application).GetValueOrDefault(); }
        catch { }
    }

    public void OnDisconnection(int removeMode, ref Array custom)
    {
        // Stops any pending options watcher so its Tick cannot fire after the host is released.
        _optionsWatch?.Dispose();
        _app = null;
    }

    /// <summary>
    /// Required by IDTExtensibility2; these three do nothing here.
    /// </summary>
    public void OnAddInsUpdate(ref Array custom) { }
    public void OnStartupComplete(ref Array custom) { }
    public void OnBeginShutdown(ref Array custom) { }

    // ------------------------------------------------------------------
    // IRibbonExtensibility
    // ------------------------------------------------------------------

    public string GetCustomUI(string ribbonId)
    {
        // Maps the ribbon ID Office asks about to an embedded layout. The Outlook explorer and
        // four read-window types each get their own XML, and any other Outlook ID gets none. For
        // example "Microsoft.Outlook.Mail.Compose" falls to the StartsWith arm and yields null.
        // All non-Outlook IDs share Ribbon.xml.
        string? layout = ribbonId switch
        {
            "Microsoft.Outlook.Explorer" => "RibbonOutlook.xml",
            "Microsoft.Outlook.Mail.Read" or "Microsoft.Outlook.Post.Read" or "Microsoft.Outlook.MeetingRequest.Read" or "Microsoft.Outlook.Response.Read" => "RibbonOutlookRead.xml",
            var id when id.StartsWith("Microsoft.Outlook.", StringComparison.Ordinal) => null,
            _ => "Ribbon.xml",
        };
        // An empty string gives Office no custom UI for that ribbon ID.
        if (layout is null) return "";
        // Resource names are the namespace plus the file name, so the XML files must be embedded
        // under TorbeNor.OfficeAddin.
        using var stream = typeof(Connect).Assembly.GetManifestResourceStream($"TorbeNor.OfficeAddin.{layout}")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Office calls this through the layout's onLoad callback, once for each loaded layout.
    /// </summary>
    public void OnLoad(IRibbonUI ribbon) => _ribbons.Add(ribbon);

    private void Refresh()
    {
        foreach (var ribbon in _ribbons)
        {
            // Invalidate makes Office call every get callback again, so labels, visibility and
            // pressed states are re-read from the options file.
            try { ribbon.Invalidate(); }
            catch { /* an orphaned ribbon COM object; nothing to do */ }
        }
    }

    public string GetLabel(IRibbonControl control) => Safe(() =>
    {
        // The control's Tag is the text key, looked up for the current host so one key can read
        // differently in each application.
        var label = Strings.Get(control.Tag, _host);
        // Only the Ids in OneLineButtons go through OneLine; every other label is returned as
        // looked up.
        return OneLineButtons.Contains(control.Id) ? OfficeRibbonText.OneLine(label) : label;
    }, "");

    /// <summary>
    /// Uses the same key with ".tip" appended, so a Tag of "x" reads "x.tip". Any failure gives an
    /// empty tip.
    /// </summary>
    public string GetTip(IRibbonControl control) => Safe(() => Strings.Get(control.Tag + ".tip", _host), "");

    /// <summary>
    /// Icons are keyed by control Id rather than Tag. On failure Office gets null and shows no
    /// image.
    /// </summary>
    public object? GetImage(IRibbonControl control) => Safe(() => Icons.Get(control.Id), null);

    /// <summary>
    /// Bookmarks shows only in Word, and PDF/A shows in every host except Excel. Every other
    /// control is always visible.
    /// </summary>
    public bool GetVisible(IRibbonControl control) => control.Id switch
    {
        "chkBookmarks" => _host == OfficeHost.Word,
        "chkPdfA" => _host != OfficeHost.Excel,
        _ => true,
    };

    public bool GetPressed(IRibbonControl control) => Safe(() =>
    {
        // Loaded fresh on each call, so changes saved by the desktop app appear after the next
        // Refresh.
        var o = OfficePdfOptions.Load(OfficePdfOptions.DefaultFolder);
        return control.Id switch
        {
            "chkBookmarks" => o.Bookmarks,
            "chkPdfA" => o.PdfA,
            "chkScreen" => o.ForScreen,
            "chkAttach" => o.MailAttach,
            "chkConvert" => o.MailConvert,
            _ => false,
        };
    }, false);

    public void OnToggle(IRibbonControl control, bool pressed) => Run(() =>
    {
        // Reads the whole options object, changes one flag and writes it back, so the other values
        // are carried over from the file just read.
        var o = OfficePdfOptions.Load(OfficePdfOptions.DefaultFolder);
        switch (control.Id)
        {
            case "chkBookmarks": o.Bookmarks = pressed; break;
            case "chkPdfA": o.PdfA = pressed; break;
            case "chkScreen": o.ForScreen = pressed; break;
            case "chkAttach": o.MailAttach = pressed; break;
            case "chkConvert": o.MailConvert = pressed; break;
        }
        o.Save(OfficePdfOptions.DefaultFolder);
        // Refresh runs only when more than one ribbon is loaded, so that the others pick up the
        // new state.
        if (_ribbons.Count > 1) Refresh();
    });

    public void OnCreate(IRibbonControl control) => Run(() =>
    {
        // Outlook converts mail, leaving the merge choice to the options. Other hosts export with
        // DefaultScope to the usual location.
        if (_host == OfficeHost.Outlook) Mail(control, null, false);
        else Create(DefaultScope, false);
    });

    public void OnCreateScope(IRibbonControl control) => Run(() =>
    {
        if (_host == OfficeHost.Outlook)
        {
            // In Outlook the scope buttons choose merging: scopeMerge passes true and every other
            // Id passes false.
            Mail(control, merge: control.Id == "scopeMerge", false);
            return;
        }
        // Any unknown Id falls back to the whole document.
        var scope = control.Id switch
        {
            "scopeCurrent" => OfficePdfScope.Current,
            "scopeSelection" => OfficePdfScope.Selection,
            _ => OfficePdfScope.All,
        };
        Create(scope, false);
    });

    public void OnCreateOpen(IRibbonControl control) => Run(() =>
    {
        // Like OnCreate, but keepInTemp sends the result to a fresh temp folder and opens it.
        if (_host == OfficeHost.Outlook) Mail(control, null, true);
        else Create(DefaultScope, true);
    });

    /// <summary>
    /// The Settings dialog lives in the desktop app.
    /// </summary>
    public void OnOptions(IRibbonControl control) => Run(() =>
    {
        // The host goes in lower case, e.g. PowerPoint gives "--office-options powerpoint".
        var process = StartTorbeNor($"--office-options {_host.ToString().ToLowerInvariant()}");
        // Null means the app is missing, and StartTorbeNor has already told the user.
        if (process is null) return;

        // The dialog runs in a separate process, so nothing here sees it close. A process
        // exit is the only signal.
        _optionsWatch?.Dispose();
        // A WinForms timer ticks on the UI thread, so Refresh runs on the same thread as the
        // ribbon callbacks.
        _optionsWatch = new Timer { Interval = 400 };
        _optionsWatch.Tick += (_, _) =>
        {
            bool exited;
            // HasExited can throw when the process can no longer be queried. That case counts as
            // exited, so the polling stops.
            try { exited = process.HasExited; }
            catch { exited = true; }
            if (!exited) return;

            _optionsWatch?.Dispose();
            _optionsWatch = null;
            Refresh(); // The options may have changed what the ribbon shows.
        };
        _optionsWatch.Start();
    });

    /// <summary>
    /// Starts the desktop app without arguments.
    /// </summary>
    public void OnOpenApp(IRibbonControl control) => Run(() => StartTorbeNor(null));

    /// <summary>
    /// Shared by OnOptions and OnDisconnection. It is null whenever no settings dialog is being
    /// watched.
    /// </summary>
    private Timer? _optionsWatch;

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    private OfficePdfScope DefaultScope => _host == OfficeHost.Excel ? OfficePdfScope.Current : OfficePdfScope.All;

    private void Create(OfficePdfScope scope, bool keepInTemp)
    {
        // After disconnection there is nothing left to export from.
        if (_app is null) return;
        var document = Exporter.Active(_app, _host);
        // Active returns null both when no document is open and when the lookup fails.
        if (document is null)
        {
            Say(Strings.Get("office.err.nodoc", _host));
            return;
        }

        var o = OfficePdfOptions.Load(OfficePdfOptions.DefaultFolder);
        // Folder is null for a document that has never been saved.
        var info = Exporter.Describe(document);
        string? output;

        if (keepInTemp)
        {
            // "Create and open": nothing is asked.
            var dir = Path.Combine(Path.GetTempPath(), "torbeNor-office", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            // The millisecond timestamp keeps two quick exports out of the same folder.
            Directory.CreateDirectory(dir);
            output = Path.Combine(dir, OfficePdfCall.PdfName(info.Name));
        }
        else
        {
            output = OfficePdfCall.BesideOriginal(info.Folder, info.Name);
            // Asks the user when the option says so, when no path beside the original could be
            // built, or when that file exists and overwriting is off.
            if (o.AskWhere || output is null || (File.Exists(output) && !o.Overwrite))
            {
                // The dialog opens in the suggested path's folder, or in Documents when there is
                // none.
                output = AskWhere(output, info);
                if (output is null) return; // cancelled
            }
        }

        try
        {
            // The output path is final here; Exporter only picks the host-specific call.
            Exporter.Export(_app, _host, document, scope, o, output);
        }
        catch (Exception error)
        {
            // Export() calls Office through reflection, so the real exception arrives
            // wrapped in TargetInvocationException.
            var cause = error is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : error;
            Say(string.Format(Strings.Get("office.err.export", _host), cause.Message));
            return;
        }

        // Both "create and open" and the OpenAfter option open the PDF in the desktop app.
        // Otherwise only a status-bar note follows, which Exporter.Status skips in Excel and
        // PowerPoint.
        if (keepInTemp || o.OpenAfter)
            StartTorbeNor($"\"{output}\"");
        else
            Exporter.Status(_app, _host, string.Format(Strings.Get("office.done", _host), output));
    }

    /// <summary>
    /// Mail is converted by the desktop app: this saves the chosen items and writes a job for it.
    /// </summary>
    private void Mail(IRibbonControl control, bool? merge, bool keepInTemp)
    {
        if (_app is null) return;
        // Checked before anything is saved, so no job folder is left behind when the app cannot
        // run.
        if (!File.Exists(TorbeNorExe))
        {
            Say(Strings.Get("office.err.noapp", _host));
            return;
        }

        object? context = null;
        // If reading Context throws, context stays null and Chosen works from the application
        // alone.
        try { context = control.Context; }
        catch { /* context menu rather than ribbon */ }
        var selection = OutlookMail.Chosen(_app, context);
        if (selection.Count == 0)
        {
            Say(Strings.Get("office.err.nomail", _host));
            return;
        }

        var o = OfficePdfOptions.Load(OfficePdfOptions.DefaultFolder);
        // One stamp names both the job folder and the temp output folder used by "create and
        // open".
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var job = Path.Combine(Path.GetTempPath(), "torbeNor-office", "mail", stamp);
        var collected = new List<(OfficeMailItem Item, DateTime? Time)>();
        var cursor = Cursor.Current;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            // Each item is saved into its own numbered subfolder (001, 002, …), so names never
            // collide. The order stays as selected until the sort below. Each selected item is
            // released in the finally block whether saving succeeds or not.
            for (var i = 0; i < selection.Count; i++)
                collected.Add(OutlookMail.Save(selection[i], Path.Combine(job, (i + 1).ToString("000"))));
        }
        catch (Exception error)
        {
            Cursor.Current = cursor;
            Say(string.Format(Strings.Get("office.err.mail", _host), error.Message));
            // Removes the partly written job so no half-filled folder stays in temp.
            TryDelete(job);
            return;
        }
        finally { Cursor.Current = cursor; foreach (var item in selection) OutlookMail.Release(item); }

        // Oldest first, so merged pages follow the conversation order.
        collected.Sort((a, b) => (a.Time ?? DateTime.MaxValue).CompareTo(b.Time ?? DateTime.MaxValue));

        // One item always counts as merged. With several, the button's choice wins, and MailMerge
        // applies only when merge is null. For example, OnCreate passes null, so two mails are
        // merged only if MailMerge is set. Items without a time were sorted last through
        // DateTime.MaxValue.
        var mailJob = new OfficeMailJob
        {
            Merge = collected.Count == 1 || (merge ?? o.MailMerge),
            Embed = o.MailAttach,
            Convert = o.MailConvert,
            ForScreen = o.ForScreen,
            OpenAfter = keepInTemp || o.OpenAfter,
            Overwrite = o.Overwrite,
        };
        // Items are added in the sorted order, which is the order the desktop app receives.
        foreach (var (item, _) in collected) mailJob.Items.Add(item);

        // A single item keeps its own name. Several take their stem from the last entry's time,
        // which is the newest one that has a time, plus the merged text carrying the count.
        var name = collected.Count == 1
            ? collected[0].Item.Name
            : OfficeMail.FileStem(collected[collected.Count - 1].Time, string.Format(Strings.Get("office.mail.merged", _host), collected.Count), Strings.Get("office.mail.fallback", _host));

        if (keepInTemp)
        {
            // Same stamp as the job folder, but directly under torbeNor-office, so the output and
            // the job files stay apart.
            var outDir = Path.Combine(Path.GetTempPath(), "torbeNor-office", stamp);
            Directory.CreateDirectory(outDir);
            // A merged output is a single file path; otherwise it is a folder that the desktop app
            // fills.
            mailJob.Output = mailJob.Merge ? Path.Combine(outDir, name + ".pdf") : outDir;
            mailJob.Overwrite = true; // a fresh directory nothing else points at
        }
        else
        {
            // Falls back to Documents when the remembered folder is unset or no longer exists.
            var folder = Directory.Exists(o.MailFolder) ? o.MailFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string? target;
            if (mailJob.Merge)
            {
                using var dialog = new SaveFileDialog
                {
                    Title = Strings.Get("office.save.title", _host),
                    Filter = Strings.Get("office.save.filter", _host),
                    FileName = name + ".pdf",
                    InitialDirectory = folder,
                    OverwritePrompt = true,
                    AddExtension = true,
                    DefaultExt = "pdf",
                };
                // The user already confirmed replacing the chosen file in the dialog.
                target = dialog.ShowDialog(new Owner(Exporter.WindowOf(_app, _host))) == DialogResult.OK ? dialog.FileName : null;
                // The chosen file's folder is remembered as the next default.
                if (target != null) { mailJob.Overwrite = true; o.MailFolder = Path.GetDirectoryName(target) ?? ""; }
            }
            else
            {
                // Separate PDFs need only a folder, so a folder picker replaces the save dialog.
                target = FolderPicker.Pick(Exporter.WindowOf(_app, _host), Strings.Get("office.mail.folder", _host), folder);
                if (target != null) o.MailFolder = target;
            }
            // Cancelling either picker deletes the saved items and stops.
            if (target is null) { TryDelete(job); return; }
            mailJob.Output = target;
            try { o.Save(OfficePdfOptions.DefaultFolder); } catch { /* unsaved default folder is cosmetic */ }
        }

        // The job file is written only after every item and the output are fixed, and the desktop
        // app gets just its path.
        var jobPath = Path.Combine(job, OfficeMailJob.FileName);
        mailJob.Save(jobPath);
        StartTorbeNor($"--office-mail \"{jobPath}\"");
    }

    /// <summary>
    /// Best-effort removal: any error, such as a locked file, is swallowed and the folder may stay.
    /// </summary>
    private static void TryDelete(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Used only by Create. The suggested file name is always derived from the document's name,
    /// even when a full path was suggested.
    /// </summary>
    private string? AskWhere(string? suggested, Exporter.Doc doc)
    {
        using var dialog = new SaveFileDialog
        {
            Title = Strings.Get("office.save.title", _host),
            Filter = Strings.Get("office.save.filter", _host),
            FileName = OfficePdfCall.PdfName(doc.Name),
            InitialDirectory = suggested != null ? Path.GetDirectoryName(suggested) : Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "pdf",
        };
        // Cancel returns null, which Create treats as giving up the export.
        return dialog.ShowDialog(new Owner(Exporter.WindowOf(_app, _host))) == DialogResult.OK ? dialog.FileName : null;
    }

    private System.Diagnostics.Process? StartTorbeNor(string? args)
    {
        // Resolved again on each call, so a change to TORBENOR_EXE takes effect without reloading.
        var exe = TorbeNorExe;
        if (!File.Exists(exe)) { Say(Strings.Get("office.err.noapp", _host)); return null; }
        // Runs the exe directly without the shell. Arguments are passed unchanged, so callers
        // quote file paths themselves.
        return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args ?? "") { UseShellExecute = false });
    }

    /// <summary>
    /// The desktop app sits one folder above the add-in. TORBENOR_EXE overrides that, so the
    /// same DLL can find an app that lives elsewhere.
    /// </summary>
    internal static string TorbeNorExe
    {
        get
        {
            // A set, non-empty variable is returned as it is; existence is checked by the callers.
            var env = Environment.GetEnvironmentVariable("TORBENOR_EXE");
            if (!string.IsNullOrEmpty(env)) return env;
            var folder = Path.GetDirectoryName(typeof(Connect).Assembly.Location) ?? "";
            // An add-in DLL in X\addin resolves to X\torbeNor.exe.
            return Path.GetFullPath(Path.Combine(folder, "..", "torbeNor.exe"));
        }
    }

    /// <summary>
    /// The message is parented to the host's window, or to no owner once disconnected.
    /// </summary>
    private void Say(string message) =>
        MessageBox.Show(new Owner(_app is null ? IntPtr.Zero : Exporter.WindowOf(_app, _host)), message, Strings.Get("office.err.title", _host), MessageBoxButtons.OK, MessageBoxIcon.Information);

    private void Run(Action work)
    {
        // One exception crossing the Office COM boundary can take the host down with it,
        // so every entry point funnels through here.
        try { work(); }
        catch (Exception error)
        {
            // Every failure reuses the export error text. An error while showing it is dropped as
            // well.
            try { Say(string.Format(Strings.Get("office.err.export", _host), error.Message)); }
            catch { /* nothing more to do */ }
        }
    }

    /// <summary>
    /// Used by the ribbon getters, where Office expects a value back; any exception yields the
    /// fallback instead.
    /// </summary>
    private static T Safe<T>(Func<T> f, T fallback)
    {
        try { return f(); } catch { return fallback; }
    }

    /// <summary>
    /// Wraps a raw window handle so that WinForms dialogs can be parented to an Office window.
    /// </summary>
    private sealed class Owner : IWin32Window
    {
        public Owner(IntPtr handle) => Handle = handle;
        public IntPtr Handle { get; }
    }
}
