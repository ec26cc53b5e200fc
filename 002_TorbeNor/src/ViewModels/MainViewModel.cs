using System.Collections.ObjectModel;
using System.IO;
using Docnet.Core.Exceptions;
using Microsoft.Win32;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor.ViewModels;

/// <summary>
/// The main window's state: the open documents (one tab each) and the one in front, the start
/// screen, the recent files, and which Pro features the licence opens.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private static string L(string key) => Loc.Instance[key];

    public MainViewModel()
    {
        Recent.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasRecent));
        Documents.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDocuments));
    }

    /// <summary>The open documents, in tab order.</summary>
    public ObservableCollection<DocumentViewModel> Documents { get; } = [];

    public bool HasDocuments => Documents.Count > 0;

    private DocumentViewModel? _active;
    /// <summary>The document in front; null shows the start screen.</summary>
    public DocumentViewModel? ActiveDocument
    {
        get => _active;
        set
        {
            if (value != null && !Documents.Contains(value)) return;
            if (SetProperty(ref _active, value)) OnPropertyChanged(nameof(ShowsStart));
        }
    }

    /// <summary>No document is in front: the start screen shows.</summary>
    public bool ShowsStart => _active == null;

    /// <summary>What the start screen shows.</summary>
    public StartInfo Start { get; } = new();

    /// <summary>The recent files.</summary>
    public ObservableCollection<RecentFile> Recent => RecentFilesService.Items;

    public bool HasRecent => Recent.Count > 0;

    // ---- opening / เปิดเอกสาร ----

    /// <summary>
    /// Opens a PDF in a tab of its own and brings it to the front; one already open is only brought
    /// to the front. A PDF locked with a password is opened with <paramref name="password"/>, asked
    /// for when not given or wrong. Null when it cannot be read (the user is told why) or no password is given.
    /// </summary>
    public async Task<DocumentViewModel?> Open(string path, string? password = null)
    {
        path = Path.GetFullPath(path);
        if (Documents.FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase)) is { } open)
        {
            ActiveDocument = open;
            return open;
        }
        try
        {
            var doc = await DocumentViewModel.OpenAsync(path, password);
            doc.CurrentPage = ReadingMarks.LastPage(path);
            Add(doc);
            RecentFilesService.Visit(path);
            return doc;
        }
        catch (DocnetLoadDocumentException e) when (e.ErrorCode == PdfiumNative.PasswordNeeded)
        {
            var typed = SoldadexDialog.Prompt(L("doc.open.title"),
                password == null ? string.Format(L("mid.pfxpw"), Path.GetFileName(path)) : L("msg_bad_password"), "", mask: true);
            return typed == null ? null : await Open(path, typed);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            SoldadexDialog.Error(L("doc.open.title"), string.Format(L("doc.open.failed"), Path.GetFileName(path)), e.Message);
            return null;
        }
    }

    /// <summary>
    /// A new tab for a PDF made here (a scan, an OCR copy, a printed job, a stamp being designed),
    /// not saved yet, named <paramref name="title"/>, its status line saying
    /// <paramref name="status"/>. Null when the bytes are no PDF (the user is told).
    /// </summary>
    public DocumentViewModel? OpenNewFromBytes(byte[] bytes, string status, string title)
    {
        try
        {
            var doc = new DocumentViewModel(DocumentViewModel.Prepare(bytes), null, title) { Status = status };
            Add(doc);
            return doc;
        }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or IOException)
        {
            SoldadexDialog.Error(L("doc.open.title"), string.Format(L("doc.open.failed"), title), e.Message);
            return null;
        }
    }

    private void Add(DocumentViewModel doc)
    {
        Documents.Add(doc);
        ActiveDocument = doc;
    }

    // ---- saving and closing / บันทึกและปิด ----

    /// <summary>Saves to the document's own file, asking for one when it has none; false when it was not saved.</summary>
    public bool Save(DocumentViewModel doc) => doc.FilePath == null ? SaveAs(doc) : SaveTo(doc, doc.FilePath);

    /// <summary>Asks where to save the document and saves it there; false when cancelled or failed.</summary>
    public bool SaveAs(DocumentViewModel doc)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = Path.ChangeExtension(doc.Title, ".pdf"),
            InitialDirectory = Path.GetDirectoryName(doc.FilePath) ?? doc.SuggestedFolder
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        return dialog.ShowDialog() == true && SaveTo(doc, dialog.FileName);
    }

    private bool SaveTo(DocumentViewModel doc, string path)
    {
        try
        {
            doc.Save(path);
            doc.Status = string.Format(L("doc.saved"), Path.GetFileName(path));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            SoldadexDialog.Error(L("doc.save.title"), string.Format(L("doc.save.failed"), Path.GetFileName(path)), e.Message);
            return false;
        }
    }

    /// <summary>
    /// Closes a tab, first offering to save what would be lost; false when the user kept it open.
    /// The tab beside it comes to the front.
    /// </summary>
    public bool CloseTab(DocumentViewModel? doc)
    {
        if (doc == null || !Documents.Contains(doc)) return false;
        if (doc.NeedsSaving && !doc.ClosesQuietly)
        {
            ActiveDocument = doc;
            if (doc.StampDesign != null)
            {
                // A stamp is kept through "save as stamp", not as a file: only losing it is asked about.
                if (!SoldadexDialog.Confirm(doc.Title, L("sd.close.ask"))) return false;
            }
            else
            {
                var answer = SoldadexDialog.AskThree(doc.Title, string.Format(L("doc.close.ask"), doc.Title),
                    L("doc.close.save"), L("doc.close.discard"), L("common.cancel"), Wpf.Ui.Controls.SymbolRegular.Save24);
                if (answer == System.Windows.MessageBoxResult.Yes) { if (!Save(doc)) return false; }
                else if (answer != System.Windows.MessageBoxResult.No) return false;
            }
        }
        int at = Documents.IndexOf(doc);
        Documents.Remove(doc);
        if (ActiveDocument == doc || ActiveDocument == null)
            ActiveDocument = Documents.Count == 0 ? null : Documents[Math.Min(at, Documents.Count - 1)];
        if (doc.FilePath != null)
        {
            ReadingMarks.SetLastPage(doc.FilePath, doc.CurrentPage);
            ReadingMarks.Save();
        }
        doc.Dispose();
        return true;
    }

    // ---- Pro features / ฟีเจอร์ Pro ----

    private readonly Dictionary<ProFeature, bool> _allowed = [];

    /// <summary>Which Pro features the licence opens, as last checked.</summary>
    public IReadOnlyDictionary<ProFeature, bool> Allowed => _allowed;

    /// <summary>Asks the licence again about every Pro feature; the start screen's licence line follows.</summary>
    public void RefreshProGates()
    {
        foreach (var feature in Enum.GetValues<ProFeature>()) _allowed[feature] = LicenseService.Allows(feature);
        OnPropertyChanged(nameof(Allowed));
        Start.Refresh(Recent);
    }
}
