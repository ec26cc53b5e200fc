using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TorbeNor.Services;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TorbeNor;

/// <summary>
/// Opening files: dropped on the window, from the recent menu and the start screen's recent list
/// (searched, shown four ways, each file's menu), and the start screen's tips.
/// </summary>
public partial class MainWindow
{
    /// <summary>The menu of a file in the recent list (made in <c>InitializeComponent</c>).</summary>
    private ContextMenu _recentItemMenu = null!;

    /// <summary>The start screen's recent list (made by the layout).</summary>
    private ListBox? _recentList;

    /// <summary>The details view's pane under the list: the chosen file's size, times, visits and the PDF's own information.</summary>
    private readonly ContentControl _recentPane = new() { Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>The recent list's plain template, as the layout made it: the "list" view.</summary>
    private DataTemplate? _recentListTemplate;

    /// <summary>How long a tip shows before the next one comes.</summary>
    private static readonly TimeSpan TipShowTime = TimeSpan.FromSeconds(20);

    /// <summary>The most files the ribbon's recent menu lists.</summary>
    private const int RecentMenuRows = 15;

    /// <summary>Hands the layout's recent list and tab strip their menus, views and dragging.</summary>
    private void WireFilesAndTabs()
    {
        if (_recentList is { } list)
        {
            list.ContextMenu = _recentItemMenu;
            _recentListTemplate = list.ItemTemplate;
            _recentPane.ContentTemplate = RecentPaneTemplate();
            _recentPane.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ListBox.SelectedItem)) { Source = list });
            if (list.Parent is Panel host) host.Children.Insert(host.Children.IndexOf(list) + 1, _recentPane);
            list.SelectionChanged += (_, _) => ReadRecentInfo();
            var view = CollectionViewSource.GetDefaultView(_shell.Recent);
            view.SortDescriptions.Add(new SortDescription(nameof(RecentFile.IsPinned), ListSortDirection.Descending));
            view.SortDescriptions.Add(new SortDescription(nameof(RecentFile.LastVisit), ListSortDirection.Descending));
            view.Filter = o => o is RecentFile f && f.Matches(RecentSearchBox.Text);
            ShowRecentAs(AppSettings.Current.RecentView);
        }
        _recentItemMenu.Opened += (_, _) => LabelRecentMenu();
        TabStrip.ContextMenuOpening += (_, e) => _tabMenuDoc = DocAt(e.OriginalSource) ?? Doc;
        TabStrip.PreviewMouseLeftButtonDown += TabStrip_PressForDrag;
        TabStrip.PreviewMouseMove += TabStrip_DragTab;
    }

    // ---- dropped files / ไฟล์ที่ลากมาวาง ----

    /// <summary>The files (not folders) being dragged.</summary>
    private static List<string> DroppedFiles(DragEventArgs e) =>
        e.Data.GetData(DataFormats.FileDrop) is string[] paths ? paths.Where(File.Exists).ToList() : [];

    /// <summary>Files, and tabs of this program's windows, may be dropped anywhere on the window; other drags are left to what they pass over.</summary>
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(TabDragFormat) && s_tabDragPayload != null) e.Effects = DragDropEffects.Move;
        else if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effects = DroppedFiles(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        else return;
        e.Handled = true;
    }

    /// <summary>Files dropped on the window open in tabs; a tab dragged from another window moves here.</summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (TakeDraggedTab(e, -1)) return;
        var files = DroppedFiles(e);
        if (files.Count == 0) return;
        e.Handled = true;
        Activate();
        await OpenFiles(files);
    }

    // ---- the recent files / ไฟล์ล่าสุด ----

    /// <summary>Opens a recent file; one that is gone is offered to be taken off the list.</summary>
    private async Task OpenRecent(RecentFile file)
    {
        if (file.Exists) { await _shell.Open(file.Path); return; }
        if (SoldadexDialog.Confirm(L("doc.open.title"), string.Format(L("rc.missing"), file.FileName), file.Path))
            RecentFilesService.Remove(file.Path);
    }

    /// <summary>The ribbon's recent button: a menu of the recent files, pinned ones first.</summary>
    private void Recent_Click(object sender, RoutedEventArgs e)
    {
        RecentMenu.Items.Clear();
        foreach (var file in _shell.Recent.OrderByDescending(f => f.IsPinned).Take(RecentMenuRows))
        {
            var item = Mi(file.FileName, () => _ = OpenRecent(file));
            item.ToolTip = file.Path;
            if (file.IsPinned) MenuIcon.With(item, SymbolRegular.PinMap24);
            RecentMenu.Items.Add(item);
        }
        if (RecentMenu.Items.Count == 0) RecentMenu.Items.Add(new MenuItem { Header = L("rc.none"), IsEnabled = false });
        RecentMenu.PlacementTarget = RecentBtn;
        RecentMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        RecentMenu.IsOpen = true;
    }

    /// <summary>
    /// The search box: Esc clears it, Enter opens the first file found, Down goes into the list;
    /// any other key narrows the list once the box has taken it.
    /// </summary>
    private void RecentSearch_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape when RecentSearchBox.Text.Length > 0:
                RecentSearchClear_Click(sender, e);
                e.Handled = true;
                break;
            case Key.Enter:
                if (_recentList?.Items.Count > 0 && _recentList.Items[0] is RecentFile first) _ = OpenRecent(first);
                e.Handled = true;
                break;
            case Key.Down when _recentList?.Items.Count > 0:
                _recentList.SelectedIndex = 0;
                (_recentList.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
                e.Handled = true;
                break;
            default:
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () => _recentList?.Items.Refresh());
                break;
        }
    }

    private void RecentSearchClear_Click(object sender, RoutedEventArgs e)
    {
        RecentSearchBox.Clear();
        _recentList?.Items.Refresh();
        RecentSearchBox.Focus();
    }

    /// <summary>The four view buttons: list, details, tiles or thumbnails; the choice is kept.</summary>
    private void RecentView_Click(object sender, RoutedEventArgs e)
    {
        string name = ReferenceEquals(sender, RvDetails) ? "details" : ReferenceEquals(sender, RvTiles) ? "tiles"
            : ReferenceEquals(sender, RvThumbs) ? "thumbs" : "list";
        AppSettings.Current.RecentView = name;
        AppSettings.Current.Save();
        ShowRecentAs(name);
    }

    private void ShowRecentAs(string name)
    {
        (RvList.IsChecked, RvDetails.IsChecked, RvTiles.IsChecked, RvThumbs.IsChecked) = (name == "list", name == "details", name == "tiles", name == "thumbs");
        if (_recentList is not { } list) return;
        bool wrap = name is "tiles" or "thumbs";
        list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(wrap ? typeof(WrapPanel) : typeof(VirtualizingStackPanel)));
        ScrollViewer.SetHorizontalScrollBarVisibility(list, wrap ? System.Windows.Controls.ScrollBarVisibility.Disabled : System.Windows.Controls.ScrollBarVisibility.Auto);
        // A file's name, then a mark for a signed one and one with a form.
        string named = "<StackPanel Orientation='Horizontal'><StackPanel.Resources><BooleanToVisibilityConverter x:Key='shown' /></StackPanel.Resources>" +
            "<TextBlock Text='{Binding FileName}' FontWeight='SemiBold' TextTrimming='CharacterEllipsis' ToolTip='{Binding Path}' />" +
            $"<TextBlock Text=' ✍' ToolTip='{SecurityElement.Escape(L("di.signatures"))}' Visibility='{{Binding IsSigned, Converter={{StaticResource shown}}}}' />" +
            $"<TextBlock Text=' ☑' ToolTip='{SecurityElement.Escape(L("di.form"))}' Visibility='{{Binding HasForm, Converter={{StaticResource shown}}}}' /></StackPanel>";
        list.ItemTemplate = name switch
        {
            "details" => Template(
                "<Grid Margin='2,3'><Grid.ColumnDefinitions><ColumnDefinition Width='260' /><ColumnDefinition Width='170' />" +
                "<ColumnDefinition Width='130' /><ColumnDefinition Width='*' /></Grid.ColumnDefinitions>" + named +
                "<TextBlock Grid.Column='1' Text='{Binding FactsLine}' Opacity='0.7' />" +
                "<TextBlock Grid.Column='2' Text='{Binding WriteTimeText}' Opacity='0.7' />" +
                "<TextBlock Grid.Column='3' Text='{Binding Directory}' Opacity='0.6' TextTrimming='CharacterEllipsis' /></Grid>"),
            "tiles" => Template(
                "<Border Width='230' Margin='4' Padding='10,8' CornerRadius='4' Background='{DynamicResource CardBackgroundFillColorDefaultBrush}'>" +
                "<StackPanel>" + named + "<TextBlock Text='{Binding FactsLine}' Opacity='0.7' />" +
                "<TextBlock Text='{Binding Directory}' Opacity='0.6' FontSize='11' TextTrimming='CharacterEllipsis' /></StackPanel></Border>"),
            // Until the first page is drawn (or when it cannot be), the frame shows the file's kind.
            "thumbs" => Template(
                "<StackPanel Width='140' Margin='4'><StackPanel.Resources><BooleanToVisibilityConverter x:Key='shown' /></StackPanel.Resources>" +
                "<Border Height='170' Background='White' BorderThickness='1' BorderBrush='{DynamicResource ControlStrokeColorDefaultBrush}'><Grid>" +
                "<TextBlock Text='PDF' Foreground='Gray' FontSize='20' HorizontalAlignment='Center' VerticalAlignment='Center' />" +
                "<Image Source='{Binding Thumbnail}' Stretch='Uniform' Visibility='{Binding HasThumbnail, Converter={StaticResource shown}}' /></Grid></Border>" +
                named + "</StackPanel>"),
            _ => _recentListTemplate,
        };
        // The details pane: what the chosen file is and says about itself.
        _recentPane.Visibility = name == "details" ? Visibility.Visible : Visibility.Collapsed;
        ReadRecentInfo();
        if (name != "list") RequestRecentFacts();
    }

    /// <summary>The pane's rows: each fact's name and the chosen file's value.</summary>
    private static DataTemplate RecentPaneTemplate()
    {
        var rows = new[]
        {
            ("di.size", nameof(RecentFile.SizeText)), ("di.modified", nameof(RecentFile.WriteTimeText)), ("rf.visited", nameof(RecentFile.VisitTimeText)),
            ("rf.visits", nameof(RecentFile.VisitsText)), ("di.doctitle", nameof(RecentFile.InfoTitle)), ("di.author", nameof(RecentFile.InfoAuthor)),
            ("di.subject", nameof(RecentFile.InfoSubject)), ("di.keywords", nameof(RecentFile.InfoKeywords)), ("di.creator", nameof(RecentFile.InfoCreator)),
            ("di.producer", nameof(RecentFile.InfoProducer)), ("di.version", nameof(RecentFile.InfoVersion)), ("di.form", nameof(RecentFile.InfoForm)),
            ("di.pages", nameof(RecentFile.InfoPages)),
        };
        return Template("<UniformGrid Columns='2'>" + string.Concat(rows.Select(r =>
            $"<TextBlock Margin='0,1' TextTrimming='CharacterEllipsis'><Run Text='{SecurityElement.Escape(L(r.Item1))}: ' Foreground='Gray' />" +
            $"<Run Text='{{Binding {r.Item2}, Mode=OneWay}}' /></TextBlock>")) + "</UniformGrid>");
    }

    /// <summary>The details pane shows a file: what the PDF says about itself is read, once.</summary>
    private void ReadRecentInfo()
    {
        if (_recentPane.Visibility == Visibility.Visible && _recentList?.SelectedItem is RecentFile f) f.EnsureInfo();
    }

    /// <summary>
    /// Reads, one file at a time off the UI thread, what the rows show after their name (pages,
    /// paper, signed, form) and the first page's picture, of <paramref name="files"/> or the whole
    /// list; each file once.
    /// </summary>
    private void RequestRecentFacts(IEnumerable<RecentFile>? files = null)
    {
        var wanted = (files ?? _shell.Recent).Where(f => !f.ThumbnailRequested && f.Exists).ToList();
        if (wanted.Count == 0) return;
        foreach (var f in wanted) f.ThumbnailRequested = true;
        _ = Task.Run(() =>
        {
            foreach (var f in wanted)
            {
                byte[] bytes;
                try { bytes = File.ReadAllBytes(f.Path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                var facts = RecentFacts.Of(bytes);
                var picture = facts == null ? null : PrintService.RenderPreviewPage(bytes, 0, annotations: true, grayscale: false, scale: 0.3);
                Dispatcher.BeginInvoke(() => { f.Facts = facts; f.Thumbnail = picture; });
            }
        });
    }

    /// <summary>The recent file the list's menu was opened on.</summary>
    private RecentFile? RecentMenuFile => _recentList?.SelectedItem as RecentFile;

    /// <summary>The file menu's rows say what they do; "pin" says "unpin" for a pinned file.</summary>
    private void LabelRecentMenu()
    {
        var file = RecentMenuFile;
        if (file == null) { _recentItemMenu.IsOpen = false; return; }
        var rows = new (SymbolRegular Icon, string Key, bool Enabled)[]
        {
            (SymbolRegular.Open24, "rc.open", true), (SymbolRegular.Open24, "rc.reveal", file.Exists),
            (SymbolRegular.Open24, "rc.openfolder", Directory.Exists(file.Directory)), (SymbolRegular.Copy24, "rc.copypath", true),
            (SymbolRegular.Copy24, "rc.copyname", true), (SymbolRegular.PinMap24, file.IsPinned ? "rc.unpin" : "rc.pin", true),
            (SymbolRegular.Dismiss24, "rc.remove", true),
        };
        var items = _recentItemMenu.Items.OfType<MenuItem>().ToList();
        for (int i = 0; i < Math.Min(rows.Length, items.Count); i++)
        {
            MenuIcon.With(items[i], rows[i].Icon).Header = L(rows[i].Key);
            items[i].IsEnabled = rows[i].Enabled;
        }
    }

    private void RecentCtx_Open(object sender, RoutedEventArgs e) { if (RecentMenuFile is { } f) _ = OpenRecent(f); }

    private void RecentCtx_Reveal(object sender, RoutedEventArgs e) { if (RecentMenuFile is { } f) AfterExport.Reveal(f.Path); }

    private void RecentCtx_OpenFolder(object sender, RoutedEventArgs e) { if (RecentMenuFile is { } f) AfterExport.OpenFolder(f.Directory); }

    private void RecentCtx_CopyPath(object sender, RoutedEventArgs e) { if (RecentMenuFile is { } f) CopyToClipboard(f.Path); }

    private void RecentCtx_CopyName(object sender, RoutedEventArgs e) { if (RecentMenuFile is { } f) CopyToClipboard(f.FileName); }

    /// <summary>Pins the file, so it stays at the top of the list, or unpins it.</summary>
    private void RecentCtx_Pin(object sender, RoutedEventArgs e)
    {
        if (RecentMenuFile is not { } f) return;
        RecentFilesService.SetPinned(f.Path, !f.IsPinned);
        _recentList?.Items.Refresh();
    }

    /// <summary>Takes the file off the list, and forgets where it was read to; the file stays on disk.</summary>
    private void RecentCtx_Remove(object sender, RoutedEventArgs e)
    {
        if (RecentMenuFile is not { } f) return;
        RecentFilesService.Remove(f.Path);
        ReadingMarks.Forget(f.Path);
        ReadingMarks.Save();
        UpdateSideFolders();
    }

    // ---- the start screen and its tips / หน้าเริ่มต้นและเคล็ดลับ ----

    /// <summary>Showing again, the start screen is brought up to date and its tips turn; hidden, they stop.</summary>
    private void StartScreen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!StartScreen.IsVisible)
        {
            _tipClock?.Stop(TipCard);
            return;
        }
        _shell.Start.Refresh(_shell.Recent);
        UpdateSideFolders();
        _recentList?.Items.Refresh();
        RequestRecentFacts();
        StartTipClock();
    }

    /// <summary>Starts the time the tip shows; at its end another tip comes. A pointer on the card holds it.</summary>
    private void StartTipClock()
    {
        if (_tipClock == null)
        {
            _tipClock = new Storyboard { Duration = new Duration(TipShowTime) };
            _tipClock.Completed += (_, _) =>
            {
                if (!StartScreen.IsVisible) return;
                _shell.Start.NewTip();
                StartTipClock();
            };
        }
        _tipClock.Begin(TipCard, true);
        if (_tipHeld) _tipClock.Pause(TipCard);
    }

    private void TipCard_MouseEnter(object sender, MouseEventArgs e)
    {
        _tipHeld = true;
        _tipClock?.Pause(TipCard);
    }

    private void TipCard_MouseLeave(object sender, MouseEventArgs e)
    {
        _tipHeld = false;
        _tipClock?.Resume(TipCard);
    }

    /// <summary>The next tip, in order; its time starts again.</summary>
    private void TipNext_Click(object sender, RoutedEventArgs e)
    {
        _shell.Start.NextTip();
        StartTipClock();
    }
}
