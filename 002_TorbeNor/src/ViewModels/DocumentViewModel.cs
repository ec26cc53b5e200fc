using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Docnet.Core.Exceptions;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>
/// One open document, shown in one tab: its pages with their comments, the view (zoom, page,
/// tool), and the bytes behind them. The page content is kept without the comments the editor
/// reads (<see cref="WorkingBytesSnapshot"/>); the comments live as <see cref="Annotation"/>s on
/// the pages and are written back into the file on save (README, "Annotations in the PDF"). What
/// the pages show is drawn from the content with the comments written in, so they look as saved.
/// </summary>
public sealed partial class DocumentViewModel : ObservableObject, IDisposable
{
    public const double MinZoom = 0.1, MaxZoom = 8;

    /// <summary>The pages' content as edited, without the comments the editor shows.</summary>
    private byte[] _working;
    /// <summary>The file as last opened or saved, comments and all.</summary>
    private byte[] _fileBytes;
    /// <summary>The working bytes whose pages are still those of <see cref="_fileBytes"/>.</summary>
    private byte[] _cleanWorking;
    /// <summary>Pages that carry comments in <see cref="_fileBytes"/>.</summary>
    private readonly HashSet<int> _markedInFile;
    private readonly DispatcherTimer _displayTimer;
    private int _displayVersion;
    private bool _disposed;

    /// <summary>Draws and reads the pages as shown.</summary>
    public PdfRenderService Renderer { get; }

    /// <summary>The file's bytes read, its comments taken out of its pages, and its pages sized, ready for a tab.</summary>
    public sealed record Prepared(byte[] File, byte[] Working, IReadOnlyDictionary<int, List<Annotation>> Marks,
        PdfRenderService Renderer, IReadOnlyList<string> MissingFonts);

    /// <summary>
    /// The slow part of opening, for any thread: the comments read (pictures of stamps made again),
    /// the page content without them, the renderer loaded and the fonts the file embeds kept. An
    /// encrypted file keeps its comments in its pages, where they are drawn but not edited; one
    /// locked with a password is drawn with <paramref name="password"/>, and without the right one
    /// throws PDFium's password error.
    /// </summary>
    public static Prepared Prepare(byte[] file, string? password = null)
    {
        var marks = AnnotationRoundTrip.Read(file).Where(p => p.Value.Count > 0).ToDictionary(p => p.Key, p => p.Value);
        byte[] working = file;
        if (marks.Count > 0)
        {
            try
            {
                working = IncrementalAnnotService.Save(file, marks.Keys.Select(i => new IncrementalAnnotService.Page(i, [])).ToList());
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException or ArgumentException or IOException or PdfSharp.Pdf.IO.PdfReaderException)
            {
                marks.Clear();
            }
            // A picture that cannot be made again leaves the comment drawn from the file's appearance, which saving keeps.
            try { RestorePictures(file, marks); }
            catch (Exception e) when (e is InvalidOperationException or IOException or PdfSharp.Pdf.IO.PdfReaderException) { }
        }
        var renderer = new PdfRenderService { Password = password };
        // The file itself shows the pages as they are, its comments drawn as their program drew them.
        // A file PDFium cannot read has no pages, nor has an empty one (Docnet's ArgumentNullException).
        try { renderer.Load(file); }
        catch (Exception e) when (e is ArgumentNullException || e is DocnetLoadDocumentException { ErrorCode: not PdfiumNative.PasswordNeeded }) { }
        catch (DocnetLoadDocumentException) { renderer.Dispose(); throw; }
        if (renderer.PageCount == 0)
        {
            renderer.Dispose();
            throw new InvalidDataException(Loc.Instance["doc.notpdf"]);
        }
        // The fonts the file embeds are kept, so its text can be rewritten in its own faces.
        DocumentFontCache.Keep(working);
        return new Prepared(file, working, marks, renderer, MissingFonts(working));
    }

    /// <summary>A tab for a prepared file; <paramref name="path"/> is null for one not saved yet.</summary>
    public DocumentViewModel(Prepared prepared, string? path, string title)
    {
        Renderer = prepared.Renderer;
        _fileBytes = prepared.File;
        _working = _cleanWorking = prepared.Working;
        _markedInFile = [.. prepared.Marks.Keys];
        _filePath = path;
        _title = title;
        _displayTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _displayTimer.Tick += (_, _) => { _displayTimer.Stop(); RebuildDisplay(); };
        for (int i = 0; i < Renderer.PageCount; i++)
        {
            var size = Renderer.BasePageSizes[i];
            var page = new PageViewModel(this, i, size.Width, size.Height);
            // The comments read are followed as they change, as those added later are (Hook).
            if (prepared.Marks.TryGetValue(i, out var list))
                foreach (var a in list) { page.Annotations.Add(a); a.PropertyChanged += Annotation_PropertyChanged; }
            Hook(page);
            Pages.Add(page);
        }
        Rights = DocumentFile.RightsOf(_fileBytes);
        FitWidthCommand = new RelayCommand(_ => FitWidth());
        FitPageCommand = new RelayCommand(_ => FitPage());
        ReadLayers();
        RebuildCommentLayers();
        ShowFontNotice(prepared.MissingFonts);
        Signatures.CollectionChanged += (_, _) => ShowBadges();
        ShowBadges();
    }

    /// <summary>A new tab for a file on disk (a locked one opened with <paramref name="password"/>).</summary>
    public static async Task<DocumentViewModel> OpenAsync(string path, string? password = null)
    {
        var prepared = await Task.Run(() => Prepare(File.ReadAllBytes(path), password));
        return new DocumentViewModel(prepared, path, Path.GetFileName(path));
    }

    // ---- the tab / แท็บ ----

    private string? _filePath;
    /// <summary>Where the document is saved; null for one that never was.</summary>
    public string? FilePath { get => _filePath; private set { if (SetProperty(ref _filePath, value)) OnPropertyChanged(nameof(Title)); } }

    private string _title;
    /// <summary>What the tab says: the file's name, or the name given to a document not saved yet.</summary>
    public string Title => FilePath is { } p ? Path.GetFileName(p) : _title;

    /// <summary>Open and loaded: it has pages to show.</summary>
    public bool IsDocumentOpen => !_disposed && Pages.Count > 0;

    private string _status = "";
    /// <summary>The status bar's line for this document.</summary>
    public string Status { get => _status; set => SetProperty(ref _status, value ?? ""); }

    /// <summary>The pages, in order.</summary>
    public ObservableCollection<PageViewModel> Pages { get; } = [];

    private int _currentPage = 1;
    /// <summary>The page in view, from 1.</summary>
    public int CurrentPage
    {
        get => _currentPage;
        set => SetProperty(ref _currentPage, Math.Clamp(value, 1, Math.Max(1, Pages.Count)));
    }

    /// <summary>The digital signatures the file carries, as they were checked.</summary>
    public ObservableCollection<SignatureInfo> Signatures { get; } = [];

    /// <summary>What the file's owner allows.</summary>
    public DocumentFile.Rights Rights { get; private set; }

    /// <summary>Text may be copied or exported from it.</summary>
    public bool CanCopyText => Rights.CopyText;

    /// <summary>
    /// Whether a mark of this kind may be added or changed: the owner's rights, and no certifying
    /// signature that forbids it (level 1 allows nothing, level 2 only signing and form filling).
    /// </summary>
    public bool IsChangeAllowed(AnnotationKind kind)
    {
        int certified = Signatures.Where(s => s.IsCertification).Select(s => s.CertifyLevel).DefaultIfEmpty(0).Min();
        if (certified == 1) return false;
        if (certified == 2) return kind is AnnotationKind.Signature or AnnotationKind.SignaturePreview;
        return kind == AnnotationKind.Signature ? Rights.Modify || Rights.Annotate : Rights.Annotate;
    }

    // ---- view / มุมมอง ----

    private ToolMode _activeTool;
    /// <summary>What the pointer does on the pages.</summary>
    public ToolMode ActiveTool { get => _activeTool; set => SetProperty(ref _activeTool, value); }

    private bool _isSnapshot;
    /// <summary>A drag on the page takes a picture of the area instead of its tool's work.</summary>
    public bool IsSnapshot { get => _isSnapshot; set => SetProperty(ref _isSnapshot, value); }

    private bool _showReplyBadges = true;
    /// <summary>Comments with replies show a badge with the count.</summary>
    public bool ShowReplyBadges { get => _showReplyBadges; set => SetProperty(ref _showReplyBadges, value); }

    private int _commentSelectionCount;
    /// <summary>How many comments are selected now.</summary>
    public int CommentSelectionCount { get => _commentSelectionCount; set => SetProperty(ref _commentSelectionCount, value); }

    private double _zoom = 1;
    /// <summary>How large the pages are shown: 1 is their size on paper.</summary>
    public double Zoom => _zoom;

    /// <summary>Sets the zoom, kept within <see cref="MinZoom"/> … <see cref="MaxZoom"/>; the pages draw again at it.</summary>
    public void SetZoom(double zoom)
    {
        zoom = Math.Clamp(double.IsFinite(zoom) ? zoom : 1, MinZoom, MaxZoom);
        if (Math.Abs(zoom - _zoom) < 1e-6) return;
        _zoom = zoom;
        OnPropertyChanged(nameof(Zoom));
        foreach (var p in Pages) p.ZoomChanged();
    }

    /// <summary>The room the pages are shown in, in DIP; the fit commands fill it.</summary>
    public Size Viewport { get; set; }

    /// <summary>The screen's pixels per DIP, so pages are drawn sharp.</summary>
    public double DpiScale { get; set; } = 1;

    /// <summary>The gap kept around a fitted page, in DIP.</summary>
    private const double FitMargin = 40;

    public ICommand FitWidthCommand { get; }
    public ICommand FitPageCommand { get; }

    private void FitWidth()
    {
        double widest = Pages.Select(p => p.BaseWidth).DefaultIfEmpty(0).Max();
        if (widest > 0 && Viewport.Width > FitMargin) SetZoom((Viewport.Width - FitMargin) / widest);
    }

    private void FitPage()
    {
        if (Pages.Count == 0 || Viewport.Width <= FitMargin || Viewport.Height <= FitMargin) return;
        var page = Pages[CurrentPage - 1];
        SetZoom(Math.Min((Viewport.Width - FitMargin) / page.BaseWidth, (Viewport.Height - FitMargin) / page.BaseHeight));
    }

    // ---- what the pages show / สิ่งที่หน้าแสดง ----

    private readonly HashSet<PageViewModel> _wanted = [];
    private readonly HashSet<PageViewModel> _wantedThumbs = [];
    private bool _renderLoop;
    /// <summary>The zoom thumbnails are drawn at.</summary>
    internal const double ThumbZoom = 0.18;

    /// <summary>A page's picture is asked for; it is drawn again when it is missing or out of date.</summary>
    internal void WantImage(PageViewModel page, bool thumbnail)
    {
        if (_disposed) return;
        if (thumbnail ? page.ThumbVersion == _displayVersion : page.ImageVersion == _displayVersion && page.ImageZoom == _zoom) return;
        if (!(thumbnail ? _wantedThumbs : _wanted).Add(page) || _renderLoop) return;
        _renderLoop = true;
        _ = RenderLoopAsync();
    }

    /// <summary>Draws the pages asked for, one at a time off the UI thread, the pages in view before the thumbnails.</summary>
    private async Task RenderLoopAsync()
    {
        try
        {
            while (!_disposed && (_wanted.Count > 0 || _wantedThumbs.Count > 0))
            {
                bool thumb = _wanted.Count == 0;
                var set = thumb ? _wantedThumbs : _wanted;
                var page = set.OrderBy(p => Math.Abs(p.PageNumber - CurrentPage)).First();
                set.Remove(page);
                if (page.Index >= Renderer.PageCount) continue;
                double zoom = thumb ? ThumbZoom : _zoom, dpi = DpiScale;
                int version = _displayVersion;
                // A page in view being drawn keeps the pointer's lookups off the renderer (PdfRenderService.ViewBusy).
                if (!thumb) Renderer.ViewDrawingStarted();
                var drawn = await Task.Run(() =>
                {
                    try { return Renderer.RenderPage(page.Index, zoom, dpi, background: thumb); }
                    catch (Exception e) when (e is InvalidOperationException or RenderStoppedException or ObjectDisposedException) { return null; }
                    finally { if (!thumb) Renderer.ViewDrawingEnded(); }
                });
                if (drawn == null || version != _displayVersion) continue;
                if (thumb) page.SetThumbnail(drawn.Image, version);
                else if (zoom == _zoom) page.SetImage(drawn.Image, zoom, version);
            }
        }
        finally { _renderLoop = false; }
    }

    /// <summary>The comments changed: what the pages show is written again a moment later.</summary>
    private void MarksChanged()
    {
        if (_disposed) return;
        _displayTimer.Stop();
        _displayTimer.Start();
    }

    /// <summary>
    /// Writes the pages as shown — the working content with the visible comments in and the layers
    /// switched off hidden — and draws them again. A newer change supersedes a write under way.
    /// </summary>
    private async void RebuildDisplay()
    {
        if (_disposed) return;
        var working = _working;
        int version = ++_displayVersion;
        var pages = Pages.Select(p => new PdfMarkupWriter.PageAnnotations(p.Index,
                p.Annotations.Where(a => !a.LayerHidden && !a.IsTransient).Select(Clone).ToList()))
            .Where(p => p.Annotations.Count > 0).ToList();
        var hidden = _hiddenLayers.ToList();
        byte[] display = await StaThread.Run(() =>
        {
            byte[] shown = working;
            // A file that cannot take the comments (encrypted, damaged) is shown without them.
            try { if (pages.Count > 0) shown = PdfMarkupWriter.Write(working, pages); }
            catch (Exception e) when (e is InvalidOperationException or FormatException or ArgumentException or IOException or PdfSharp.Pdf.IO.PdfReaderException) { }
            return hidden.Count > 0 ? PdfLayers.WithHidden(shown, hidden) : shown;
        });
        if (_disposed || version != _displayVersion) return;
        // Pictures drawn while the comments were written show the content as it was: out of date.
        _displayVersion++;
        // The same pages with other comments draw about as slowly as they did.
        var times = Renderer.RenderTimes;
        Renderer.Load(display, _layerFilter);
        Renderer.AssumeRenderTimes(times);
        foreach (var p in Pages) p.DisplayChanged();
    }

    // ---- the thumbnails' badges / ป้ายบนภาพย่อ ----

    /// <summary>The content whose pages were read for their kind and form fields, and what was read.</summary>
    private byte[]? _censusOf;
    private IReadOnlyList<PageCensus> _census = [];
    private bool[] _formPages = [];

    /// <summary>
    /// Each page's badges: its kind (<see cref="PageCensus.OfAll"/>) and form fields, read off the
    /// UI thread once for each content, with the signatures and comments it has now.
    /// </summary>
    private async void ShowBadges()
    {
        var working = _working;
        if (!ReferenceEquals(working, _censusOf))
        {
            _censusOf = working;
            int count = Pages.Count;
            (IReadOnlyList<PageCensus>, bool[]) read;
            // A page that cannot be read has no kind; its badges wait for the next content.
            try { read = await Task.Run(() => (PageCensus.OfAll(working, count), FormAuthorService.PagesWithFields(working, count))); }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or IOException) { return; }
            if (_disposed || !ReferenceEquals(working, _working)) return;
            (_census, _formPages) = read;
        }
        foreach (var page in Pages)
            page.Badges = new PageBadges(page.Index < _census.Count ? _census[page.Index].Kind : PageKind.Empty, page.Index < _formPages.Length && _formPages[page.Index],
                Signatures.Any(s => s.PageIndex == page.Index), page.Annotations.Any(a => !a.IsTransient));
    }

    // ---- comments as they change / ติดตามการเปลี่ยนแปลงของคอมเมนต์ ----

    private void Hook(PageViewModel page) => page.Annotations.CollectionChanged += Annotations_CollectionChanged;

    private void Annotations_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (Annotation a in e.OldItems ?? Array.Empty<Annotation>()) a.PropertyChanged -= Annotation_PropertyChanged;
        foreach (Annotation a in e.NewItems ?? Array.Empty<Annotation>()) a.PropertyChanged += Annotation_PropertyChanged;
        if (e.Action == NotifyCollectionChangedAction.Reset && sender is ObservableCollection<Annotation> list)
            foreach (var a in list) { a.PropertyChanged -= Annotation_PropertyChanged; a.PropertyChanged += Annotation_PropertyChanged; }
        foreach (var mark in (e.Action == NotifyCollectionChangedAction.Reset ? sender as IEnumerable<Annotation> : e.NewItems?.OfType<Annotation>()) ?? [])
            if (mark.Kind == AnnotationKind.Redact) RedactionMarked?.Invoke(mark);
        CountCommentLayers();
        MarksChanged();
        ShowBadges();
    }

    private void Annotation_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Being selected or typed into changes nothing on the page.
        if (e.PropertyName is nameof(Annotation.IsSelected) or nameof(Annotation.IsEditing) or nameof(Annotation.IsNoteEditing)) return;
        if (e.PropertyName == nameof(Annotation.Layer)) CountCommentLayers();
        if (e.PropertyName == nameof(Annotation.RedactPreview)) return;
        if (sender is Annotation { Kind: AnnotationKind.Redact } mark
            && e.PropertyName is nameof(Annotation.X) or nameof(Annotation.Y) or nameof(Annotation.Width) or nameof(Annotation.Height) or nameof(Annotation.RedactMode))
            RedactionMarked?.Invoke(mark);
        MarksChanged();
    }

    /// <summary>A redaction box came onto a page, moved, took another size or another way of covering.</summary>
    public event Action<Annotation>? RedactionMarked;

    // ---- fonts / ฟอนต์ ----

    private string _fontNotice = "";
    /// <summary>Fonts the file uses but neither carries nor finds on this computer; empty when none.</summary>
    public string FontNotice { get => _fontNotice; private set { if (SetProperty(ref _fontNotice, value)) OnPropertyChanged(nameof(HasFontNotice)); } }
    public bool HasFontNotice => FontNotice.Length > 0;

    /// <summary>Standard fonts every reader has, which a file need not carry.</summary>
    private static readonly string[] Standard14 = ["Times", "Helvetica", "Courier", "Symbol", "ZapfDingbats", "Arial", "TimesNewRoman", "CourierNew"];

    /// <summary>Fonts the file uses but neither carries nor finds on this computer, so they are drawn in another face.</summary>
    private static List<string> MissingFonts(byte[] pdf) => FontCensus.Read(pdf)
        .Where(IsMissing).Select(FamilyOf).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The family a font of the file names, without its subset tag and style ("ABCDEF+Sarabun-Bold" is "Sarabun").</summary>
    internal static string FamilyOf(DocFont f) =>
        System.Text.RegularExpressions.Regex.Replace(f.BaseFont.TrimStart('/'), @"^[A-Z]{6}\+", "").Split(',', '-')[0];

    /// <summary>The font is drawn in another face: the file does not carry it, it is no standard font, and this computer lacks it.</summary>
    internal static bool IsMissing(DocFont f) => !f.Embedded && FamilyOf(f) is { Length: > 0 } n
        && !Standard14.Any(s => n.StartsWith(s, StringComparison.OrdinalIgnoreCase)) && PdfFontSetup.FontFile(n, false, false) == null;

    /// <summary>The notice names the missing fonts, when the settings ask for it.</summary>
    private void ShowFontNotice(IReadOnlyList<string> missing) =>
        FontNotice = missing.Count == 0 || !AppSettings.Current.WarnMissingFonts ? ""
            : string.Format(Loc.Instance["doc.fonts.missing"], string.Join(", ", missing));

    /// <summary>Hides the missing-fonts notice for this document.</summary>
    public void DismissFontNotice() => FontNotice = "";

    /// <summary>Fonts were added to the computer: the pages are drawn again and the notice checked again.</summary>
    public async void RedrawForNewFonts()
    {
        var working = _working;
        var missing = await Task.Run(() => MissingFonts(working));
        ShowFontNotice(missing);
        RebuildDisplay();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _displayTimer.Stop();
        Renderer.Dispose();
        OnPropertyChanged(nameof(IsDocumentOpen));
    }
}
