using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBlock = System.Windows.Controls.TextBlock;

namespace TorbeNor;

/// <summary>
/// The window's making: its state (<c>_shell</c>) and the document in front (<see cref="Doc"/>),
/// the start-up checks, the plain layout that places the controls <c>InitializeComponent</c>
/// creates, the tab strip and page lists bound to the documents, and the helpers the other parts
/// share (texts, menu rows, scrolling to a page, the left panel).
/// </summary>
public partial class MainWindow
{
    /// <summary>The window's state: the documents, the one in front, the start screen.</summary>
    private readonly MainViewModel _shell = new();

    /// <summary>The window's state, for the program's start (files to open, documents made from the command line).</summary>
    internal MainViewModel Shell => _shell;

    /// <summary>The document in front; null while the start screen shows.</summary>
    internal DocumentViewModel? Doc => _shell.ActiveDocument;

    /// <summary>The page text selected with the text tool, as it would be copied; empty without a selection.</summary>
    private string _copyText = "";

    /// <summary>Page text is selected (on <c>_markPage</c>).</summary>
    private bool HasTextSelection => _markPage != null && _copyText.Length > 0;

    /// <summary>The selected comments beyond the first (<c>_selectedAnn</c>), with their pages.</summary>
    private readonly List<(Annotation, PageViewModel)> _extraSel = [];

    /// <summary>The page the last "locate layer" showed; -1 before any.</summary>
    private int _clLocatePage = -1;

    private readonly LayersPanel _layersPanel = new();
    private readonly TextBlock _statusText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

    private static string L(string key) => Loc.Instance[key];

    /// <summary>The start-up checks have run in the program's first window.</summary>
    private static bool _checksRun;

    public MainWindow()
    {
        InitializeComponent();
        Title = "torbeNor";
        Width = 1280;
        Height = 820;
        AllowDrop = true;
        DataContext = _shell;
        Content = BuildLayout();
        WirePanels();
        WireIdleTrim();
        _shell.PropertyChanged += Shell_PropertyChanged;
        Loaded += (_, _) =>
        {
            ArrangeStart(StartLayout.ActualWidth);
            _shell.Start.Refresh(_shell.Recent);
            // The start-up checks are the program's, once; a window torn off later only takes the licence's gates.
            if (_checksRun) { RefreshProGates(); return; }
            _checksRun = true;
            CheckLicenseOnStartup();
            CheckPendingLicenseRequest();
            CheckUpdatesOnStartup();
            ReopenAfterUpdate();
        };
        if (Application.Current != null) Application.Current.SessionEnding += (_, _) => _sessionEnding = true;
    }

    /// <summary>
    /// Memory handed back to Windows while the program is idle: at once when the window is
    /// minimised (<see cref="EmptyWorkingSet"/>), and after a minute with another program in front
    /// (<see cref="_idleTrim"/>, <see cref="MemoryTrim.ReleaseToSystem"/>); coming back stops the wait.
    /// </summary>
    private void WireIdleTrim()
    {
        _idleTrim = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromMinutes(1) };
        _idleTrim.Tick += (_, _) =>
        {
            _idleTrim?.Stop();
            MemoryTrim.ReleaseToSystem();
        };
        Deactivated += (_, _) => _idleTrim?.Start();
        Activated += (_, _) => _idleTrim?.Stop();
        StateChanged += (_, _) =>
        {
            if (WindowState != WindowState.Minimized) return;
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            EmptyWorkingSet(self.Handle);
        };
    }

    /// <summary>Opens again, once, the documents that were open when an update closed the program.</summary>
    private async void ReopenAfterUpdate()
    {
        var s = AppSettings.Current;
        if (s.ReopenAfterUpdate.Count == 0) return;
        var files = s.ReopenAfterUpdate.Where(File.Exists).ToList();
        s.ReopenAfterUpdate = [];
        s.Save();
        foreach (var f in files) await _shell.Open(f);
    }

    /// <summary>
    /// Opens files in tabs: PDFs as they are; Office files and pictures made into PDF first
    /// (each a tab of its own, not saved yet, named after the file).
    /// </summary>
    internal async Task OpenFiles(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || InsertSources.LooksLikePdf(path))
            {
                await _shell.Open(path);
                continue;
            }
            if (InsertFiles.ToPdfs(this, [path]) is not ({ Count: 1 } pdfs, _)) continue;
            if (_shell.OpenNewFromBytes(pdfs[0], string.Format(L("doc.converted"), Path.GetFileName(path)),
                    Path.GetFileNameWithoutExtension(path) + ".pdf") is { } doc)
                doc.SuggestedFolder = Path.GetDirectoryName(Path.GetFullPath(path));
        }
    }

    // ---- the document in front / เอกสารที่อยู่หน้าสุด ----

    private void Shell_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActiveDocument)) ShowDocument(Doc);
    }

    /// <summary>The lists, panels and AI conversation follow the document brought to the front.</summary>
    private void ShowDocument(DocumentViewModel? doc)
    {
        _switchingDocs = true;
        EndFormWork();
        try
        {
            if (_wiredDoc != null)
            {
                _wiredDoc.PropertyChanged -= Doc_PropertyChanged;
                _wiredDoc.RedactionMarked -= PreviewRedaction;
            }
            _wiredDoc = doc;
            if (doc != null)
            {
                doc.PropertyChanged += Doc_PropertyChanged;
                doc.RedactionMarked += PreviewRedaction;
                doc.Viewport = new Size(PagesList.ActualWidth, PagesList.ActualHeight);
                doc.DpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            _selectedAnn = null;
            _selectedAnnPage = null;
            _extraSel.Clear();
            DropPick();
            _copyText = "";
            _markPage = null;
            PagesList.ItemsSource = doc?.Pages;
            ThumbList.ItemsSource = doc?.Pages;
            BookmarksPanelView.Document = doc;
            CommentsPanelView.Document = doc;
            _layersPanel.DataContext = doc;
            PropsPanel.ShowAnnotation(null, doc);
            StatusPageBox.Text = doc?.CurrentPage.ToString() ?? "";
            AiAssistant.ResetForNewDocument();
            _aiDoc = doc;
            if (doc != null && doc.CurrentPage > 1) ScrollToPage(doc.CurrentPage - 1);
            ShowActiveTool();
        }
        finally { _switchingDocs = false; }
    }

    private void Doc_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentViewModel.CurrentPage) && Doc != null)
            StatusPageBox.Text = PageBox.Text = Doc.CurrentPage.ToString();
        if (e.PropertyName == nameof(DocumentViewModel.ActiveTool)) ShowActiveTool();
        // Picked page content is let go when the page content changes or the Edit tab's tool is put down.
        if (sender == _selRunPage?.Owner && (e.PropertyName == nameof(DocumentViewModel.WorkingBytesSnapshot)
            || (e.PropertyName == nameof(DocumentViewModel.ActiveTool) && _selRunPage.Owner.ActiveTool != ToolMode.EditText)))
            DropPick();
    }

    // ---- closing / ปิดหน้าต่าง ----

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _closeConfirmed) return;
        // The documents to open again after an update are known before their tabs close, every window's.
        _reopenOnUpdate = [.. _reopenOnUpdate.Union(DocumentsToReopen(), StringComparer.OrdinalIgnoreCase)];
        foreach (var doc in _shell.Documents.ToList())
            if (!_shell.CloseTab(doc)) { e.Cancel = true; return; }
        _closeConfirmed = true;
    }

    private static List<string> _reopenOnUpdate = [];

    protected override void OnClosed(EventArgs e)
    {
        _aiPopWindow?.Close();
        // An update waits for the program to end, with its last window.
        if (!Application.Current.Windows.OfType<MainWindow>().Any(w => w != this)) StartPendingUpdate(_reopenOnUpdate);
        base.OnClosed(e);
    }

    // ---- helpers the window's parts share / ตัวช่วยที่ส่วนต่าง ๆ ใช้ร่วมกัน ----

    /// <summary>A context-menu row with its symbol, text and shortcut shown beside it.</summary>
    private static MenuItem Mi(SymbolRegular icon, string header, Action click, string? gesture = null)
    {
        var item = MenuIcon.With(new MenuItem { Header = header, InputGestureText = gesture ?? "" }, icon);
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>A context-menu row with text only.</summary>
    private static MenuItem Mi(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>True when <paramref name="element"/> is <paramref name="ancestor"/> or lies within it (visual or logical tree).</summary>
    private static bool IsInside(DependencyObject? element, DependencyObject? ancestor)
    {
        for (var e = element; e != null && ancestor != null;
             e = e is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(e) ?? LogicalTreeHelper.GetParent(e) : LogicalTreeHelper.GetParent(e))
            if (ReferenceEquals(e, ancestor)) return true;
        return false;
    }

    /// <summary>Keeps the ribbon button that started a task disabled until the returned scope ends, so it is not started twice.</summary>
    private static IDisposable RibbonBusy(object sender)
    {
        var element = sender as UIElement;
        bool was = element?.IsEnabled ?? false;
        if (element != null) element.IsEnabled = false;
        return new Scope(() => { if (element != null) element.IsEnabled = was; });
    }

    private sealed class Scope(Action end) : IDisposable
    {
        private Action? _end = end;
        public void Dispose() { _end?.Invoke(); _end = null; }
    }

    /// <summary>Opens or collapses the left panel.</summary>
    private void SetLeftPanel(bool open)
    {
        _leftCollapsed = !open;
        LeftCol.Width = open ? new GridLength(260) : GridLength.Auto;
        LeftPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        LeftSplitter.Visibility = LeftPanel.Visibility;
        LeftCollapsedStrip.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        PagesPanelBtn.IsChecked = open;
    }

    /// <summary>Brings a page (from 0) to the top of the view and makes it the current page.</summary>
    private void ScrollToPage(int index)
    {
        if (Doc == null || index < 0 || index >= Doc.Pages.Count) return;
        Doc.CurrentPage = index + 1;
        PagesList.ScrollIntoView(Doc.Pages[index]);
        // Until the page stands at the top, the scrolling on the way makes no other page the current one.
        (_navTarget, _navSettleTries, _suppressScrollTracking) = (index, 3, true);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, SettleNavigation);
    }

    /// <summary>
    /// Once the pages are laid out, brings the page gone to (<see cref="_navTarget"/>) up to the top
    /// of the view; a page not laid out yet is brought into view and waited for again, a few times.
    /// </summary>
    private void SettleNavigation()
    {
        if (Doc is { } doc && _navTarget < doc.Pages.Count && PagesSv is { } sv)
        {
            var page = doc.Pages[_navTarget];
            if (PagesList.ItemContainerGenerator.ContainerFromItem(page) is FrameworkElement container)
                sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset + BoundsIn(container, sv).Top));
            else if (--_navSettleTries > 0)
            {
                PagesList.ScrollIntoView(page);
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, SettleNavigation);
                return;
            }
        }
        _suppressScrollTracking = false;
    }

    /// <summary>
    /// Brings a box of a page (base units) into view with <paramref name="margin"/> around it; with
    /// <paramref name="scrollOnly"/> the view does not move when the box is already in it.
    /// </summary>
    private void ScrollToBox(int pageIndex, double x, double y, double width, double height, double margin, bool scrollOnly = false)
    {
        if (Doc == null || pageIndex < 0 || pageIndex >= Doc.Pages.Count) return;
        var page = Doc.Pages[pageIndex];
        if (PagesList.ItemContainerGenerator.ContainerFromItem(page) is not FrameworkElement)
        {
            ScrollToPage(pageIndex);
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ScrollToBox(pageIndex, x, y, width, height, margin, scrollOnly));
            return;
        }
        if (PagesSv is not { } sv || PagesList.ItemContainerGenerator.ContainerFromItem(page) is not FrameworkElement shown) return;
        var at = PageBoundsIn(page, shown, sv);
        double zoom = Doc.Zoom;
        double top = at.Top + (y - margin) * zoom, bottom = at.Top + (y + height + margin) * zoom;
        double left = at.Left + (x - margin) * zoom, right = at.Left + (x + width + margin) * zoom;
        if (scrollOnly && top >= 0 && bottom <= sv.ViewportHeight && left >= 0 && right <= sv.ViewportWidth) return;
        if (top < 0 || bottom > sv.ViewportHeight || !scrollOnly)
            sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset + top - Math.Max(0, (sv.ViewportHeight - (bottom - top)) / 2)));
        if (left < 0 || right > sv.ViewportWidth)
            sv.ScrollToHorizontalOffset(Math.Max(0, sv.HorizontalOffset + left - Math.Max(0, (sv.ViewportWidth - (right - left)) / 2)));
    }

    /// <summary>The canvas over a shown page that takes the pointer, in the page's base units.</summary>
    private static Canvas? FindInputOverlay(DependencyObject container)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(container); i++)
        {
            var child = VisualTreeHelper.GetChild(container, i);
            if (child is Canvas { Name: "InputOverlay" } overlay) return overlay;
            if (FindInputOverlay(child) is { } found) return found;
        }
        return null;
    }
}
