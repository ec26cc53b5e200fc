using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor;

/// <summary>
/// Looking at the pages: going to a page, scrolling and zooming with the wheel, the rulers, the
/// magnifier, the side panels, a snapshot of an area, and the file's saved versions.
/// </summary>
public partial class MainWindow
{
    /// <summary>The document the view's parts follow (its page, for the pins and thumbnails).</summary>
    private DocumentViewModel? _viewDoc;

    /// <summary>Sets up what the view adds to the layout, and follows the document in front.</summary>
    private void WireView()
    {
        ResumeToggle.IsChecked = AppSettings.Current.ResumeReading;
        ShowRulerUnit();
        VirtualizingPanel.SetScrollUnit(ThumbList, ScrollUnit.Pixel);
        WireSearch();
        WireSnapshot();
        ShowPinState();
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(SideWheel);
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.ActiveDocument)) return;
            if (_viewDoc != null) _viewDoc.PropertyChanged -= ViewDoc_PropertyChanged;
            _viewDoc = Doc;
            if (_viewDoc != null) _viewDoc.PropertyChanged += ViewDoc_PropertyChanged;
            ClearSearch();
            ShowPinState();
            if (_historyTab != null) ShowHistory();
        };
    }

    private void ViewDoc_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentViewModel.Zoom)) KeepPlaceOnZoom();
        if (e.PropertyName != nameof(DocumentViewModel.CurrentPage)) return;
        ShowPinState();
        FollowThumbs();
    }

    // ---- going to a page / ไปยังหน้า ----

    /// <summary>Enter in either page box goes to the page typed; Escape, or a page that is not there, puts the current one back.</summary>
    private void PageBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || Doc is not { } doc || e.Key is not (Key.Enter or Key.Escape)) return;
        e.Handled = true;
        if (e.Key == Key.Enter && int.TryParse(box.Text.Trim(), out int page) && page >= 1 && page <= doc.Pages.Count)
            ScrollToPage(page - 1);
        box.Text = doc.CurrentPage.ToString();
        box.SelectAll();
    }

    private void Nav_First(object sender, RoutedEventArgs e) => ScrollToPage(0);

    private void Nav_Last(object sender, RoutedEventArgs e)
    {
        if (Doc is { } doc) ScrollToPage(doc.Pages.Count - 1);
    }

    // ---- scrolling and zoom / การเลื่อนและซูม ----

    /// <summary>
    /// Ctrl with the wheel zooms about the point under the pointer (a notch is a tenth); Shift
    /// with it scrolls sideways; the wheel alone scrolls as usual. While the loupe is out the
    /// wheel sets it instead (<see cref="LoupeWheel"/>).
    /// </summary>
    private void PagesList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Doc == null || PagesSv is not { } sv) return;
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            if (_loupeActive)
            {
                LoupeWheel(e);
                return;
            }
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) return;
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
            e.Handled = true;
            return;
        }
        e.Handled = true;
        _pendingNotches += e.Delta / 120.0;
        _pendingAnchor = e.GetPosition(sv);
        // Notches that come faster than the pages can be laid out are added up and applied once.
        if (_zoomApplyQueued) return;
        _zoomApplyQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, ApplyWheelZoom);
    }

    /// <summary>A wheel tilted, or a touchpad swept, sideways over the pages scrolls them sideways (WPF hands no such wheel on).</summary>
    private IntPtr SideWheel(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_MOUSEHWHEEL || Doc == null || PagesSv is not { } sv || !PagesList.IsMouseOver) return IntPtr.Zero;
        sv.ScrollToHorizontalOffset(sv.HorizontalOffset + (short)((wParam.ToInt64() >> 16) & 0xFFFF));
        handled = true;
        return IntPtr.Zero;
    }

    private void ApplyWheelZoom()
    {
        _zoomApplyQueued = false;
        double notches = _pendingNotches;
        _pendingNotches = 0;
        if (Doc is not { } doc || PagesSv is not { } sv || notches == 0) return;
        // The page under the pointer, and how far into it, so the same spot stays under the pointer
        // (unless a place is kept already for a zoom the pages are not yet laid out at).
        if (!_reAnchorArmed)
            foreach (var (page, container) in RealizedContainers(PagesList))
            {
                var at = PageBoundsIn(page, container, sv);
                if (at.Width <= 0 || !at.Contains(_pendingAnchor)) continue;
                (_anchorPage, _anchorFx, _anchorFy, _anchorPos) =
                    (page, (_pendingAnchor.X - at.Left) / at.Width, (_pendingAnchor.Y - at.Top) / at.Height, _pendingAnchor);
                break;
            }
        doc.SetZoom(doc.Zoom * Math.Pow(1.1, notches));
        // A zoom already at its limit changes nothing, and keeps nothing.
        if (!_reAnchorArmed) _anchorPage = null;
    }

    /// <summary>
    /// The zoom changed: once the pages are laid out at it, the spot under the pointer (a wheel
    /// zoom, <see cref="_anchorPage"/>) or in the middle of the view (the keys, the menus, the fit
    /// commands: <see cref="_zoomFocusPage"/>) is scrolled back where it was. Changes that come
    /// before that keep the place taken at the first.
    /// </summary>
    private void KeepPlaceOnZoom()
    {
        if (_reAnchorArmed || PagesSv is not { } sv) return;
        if (_anchorPage == null)
        {
            // Read off the pages as they are still laid out, at the zoom before.
            _anchorPos = new Point(sv.ViewportWidth / 2, sv.ViewportHeight / 2);
            foreach (var (page, container) in RealizedContainers(PagesList))
            {
                var at = BoundsIn(container, sv);
                if (at.Width <= 0 || at.Height <= 0 || !at.Contains(_anchorPos)) continue;
                (_zoomFocusPage, _anchorFx, _anchorFy) = (page, (_anchorPos.X - at.Left) / at.Width, (_anchorPos.Y - at.Top) / at.Height);
                break;
            }
            if (_zoomFocusPage == null) return;
        }
        _reAnchorArmed = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, ReAnchorZoom);
    }

    /// <summary>Once the pages are laid out at the new zoom, scrolls the spot kept by <see cref="KeepPlaceOnZoom"/> back where it was.</summary>
    private void ReAnchorZoom()
    {
        var page = _anchorPage ?? _zoomFocusPage;
        bool wheel = _anchorPage != null;
        (_anchorPage, _zoomFocusPage, _reAnchorArmed) = (null, null, false);
        if (page == null || PagesSv is not { } sv
            || PagesList.ItemContainerGenerator.ContainerFromItem(page) is not FrameworkElement container) return;
        var at = wheel ? PageBoundsIn(page, container, sv) : BoundsIn(container, sv);
        sv.ScrollToHorizontalOffset(sv.HorizontalOffset + at.Left + _anchorFx * at.Width - _anchorPos.X);
        sv.ScrollToVerticalOffset(sv.VerticalOffset + at.Top + _anchorFy * at.Height - _anchorPos.Y);
    }

    /// <summary>The page at the top of the view becomes the current page (the last one once the view reaches the end); the rulers follow.</summary>
    private void PagesList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_switchingDocs || Doc is not { } doc || PagesSv is not { } sv) return;
        if (!_suppressScrollTracking && (e.VerticalChange != 0 || e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0))
        {
            bool atEnd = sv.ScrollableHeight > 0 && sv.VerticalOffset >= sv.ScrollableHeight - 1;
            PageViewModel? shown = null;
            foreach (var (page, container) in RealizedContainers(PagesList))
            {
                if (container.ActualHeight <= 0 || !IsNear(container, sv, PageGap, sv.ViewportHeight)) continue;
                if (shown == null || (atEnd ? page.Index > shown.Index : page.Index < shown.Index)) shown = page;
            }
            if (shown != null && ReferenceEquals(doc.Pages.ElementAtOrDefault(shown.Index), shown)) doc.CurrentPage = shown.PageNumber;
        }
        UpdateRulers();
    }

    /// <summary>A banner opening or closing above the pages moves them on the screen: the view scrolls so they stand still.</summary>
    private void TopBars_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.HeightChanged || e.PreviousSize.Height <= 0 && e.NewSize.Height <= 0 || Doc == null || PagesSv is not { } sv) return;
        sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset + e.NewSize.Height - e.PreviousSize.Height));
    }

    // ---- rulers / ไม้บรรทัด ----

    /// <summary>The rulers' units in turn, with the points in one of each.</summary>
    private static readonly (string Unit, double Points)[] RulerUnits = [("mm", 72 / 25.4), ("cm", 72 / 2.54), ("in", 72), ("pt", 1)];

    /// <summary>A click on the corner between the rulers turns them to the next unit, kept for next time.</summary>
    private void RulerUnit_Click(object sender, MouseButtonEventArgs e)
    {
        int at = Array.FindIndex(RulerUnits, u => u.Unit == AppSettings.Current.RulerUnit);
        AppSettings.Current.RulerUnit = RulerUnits[(at + 1) % RulerUnits.Length].Unit;
        AppSettings.Current.Save();
        ShowRulerUnit();
        e.Handled = true;
    }

    private void ShowRulerUnit()
    {
        var unit = RulerUnits.FirstOrDefault(u => u.Unit == AppSettings.Current.RulerUnit);
        if (unit.Unit == null) unit = RulerUnits[0];
        RulerUnitButton.Text = unit.Unit;
        TopRuler.PointsPerUnit = LeftRuler.PointsPerUnit = unit.Points;
        UpdateRulers();
    }

    /// <summary>The rulers measure the current page from its top-left corner, at the zoom.</summary>
    private void UpdateRulers()
    {
        if (Doc is { Pages.Count: > 0 } doc && PagesSv is { } sv
            && PagesList.ItemContainerGenerator.ContainerFromItem(doc.Pages[doc.CurrentPage - 1]) is FrameworkElement container)
        {
            var at = PageBoundsIn(doc.Pages[doc.CurrentPage - 1], container, sv);
            double perPoint = doc.Zoom * 96 / 72;
            TopRuler.Update(perPoint, at.Left, true);
            LeftRuler.Update(perPoint, at.Top, true);
            return;
        }
        TopRuler.Update(0, 0, false);
        LeftRuler.Update(0, 0, false);
    }

    // ---- magnifier / แว่นขยาย ----

    private const double LoupeSize = 180, LoupeZoom = 2.5;

    /// <summary>The lens's size and how much it magnifies, as the wheel set them.</summary>
    private double _loupeSize = LoupeSize, _loupeZoom = LoupeZoom;

    /// <summary>The magnifier on or off: while on, a glass follows the pointer over the pages and shows them larger.</summary>
    private void ToggleLoupe(object sender, RoutedEventArgs e)
    {
        _loupeActive = LoupeBtn.IsChecked == true;
        if (_loupeBrush == null)
        {
            _loupeBrush = new VisualBrush(PagesList) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
            LoupeGlass.Fill = _loupeBrush;
            LoupeGlass.Stroke = Brushes.DimGray;
            LoupeGlass.StrokeThickness = 2;
            ShowLoupeSettings();
            LoupeMagText.HorizontalAlignment = HorizontalAlignment.Center;
            LoupeMagText.VerticalAlignment = VerticalAlignment.Bottom;
            LoupeMagText.Margin = new Thickness(0, 0, 0, 10);
            // The glass takes no pointer, so clicks go on reaching the pages under it.
            LoupeHost.IsHitTestVisible = false;
            PagesList.MouseMove += (_, m) => MoveLoupe(m.GetPosition(PagesList));
            PagesList.MouseLeave += (_, _) => LoupeHost.Visibility = Visibility.Collapsed;
        }
        if (!_loupeActive) LoupeHost.Visibility = Visibility.Collapsed;
    }

    private void MoveLoupe(Point at)
    {
        if (!_loupeActive || _loupeBrush == null) return;
        double seen = _loupeSize / _loupeZoom;
        _loupeBrush.Viewbox = new Rect(at.X - seen / 2, at.Y - seen / 2, seen, seen);
        Canvas.SetLeft(LoupeHost, at.X - _loupeSize / 2);
        Canvas.SetTop(LoupeHost, at.Y - _loupeSize / 2);
        LoupeHost.Visibility = Visibility.Visible;
    }

    /// <summary>The wheel magnifies more or less (1.5× to 8×); with Shift it makes the lens larger or smaller (80 to 400).</summary>
    private void LoupeWheel(MouseWheelEventArgs e)
    {
        double notches = e.Delta / 120.0;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) _loupeSize = Math.Clamp(_loupeSize + 20 * notches, 80, 400);
        else _loupeZoom = Math.Clamp(_loupeZoom * Math.Pow(1.25, notches), 1.5, 8);
        ShowLoupeSettings();
        MoveLoupe(e.GetPosition(PagesList));
        e.Handled = true;
    }

    private void ShowLoupeSettings()
    {
        LoupeHost.Width = LoupeHost.Height = LoupeGlass.Width = LoupeGlass.Height = _loupeSize;
        LoupeMagText.Text = _loupeZoom.ToString("0.#") + "×";
    }

    // ---- side panels / แผงข้าง ----

    /// <summary>The Pages button opens the left panel on the thumbnails, or closes it.</summary>
    private void ToggleLeftPanel(object sender, RoutedEventArgs e)
    {
        bool open = PagesPanelBtn.IsChecked == true;
        SetLeftPanel(open);
        if (open) LeftTabs.SelectedIndex = 0;
    }

    private void CollapseLeft_Click(object sender, RoutedEventArgs e) => SetLeftPanel(false);

    private void ExpandLeft_Click(object sender, MouseButtonEventArgs e) => SetLeftPanel(true);

    /// <summary>The properties panel shown or hidden; shown, it shows the picked form field or the selected comment.</summary>
    private void ToggleProps(object sender, RoutedEventArgs e)
    {
        bool open = PropsPanelBtn.IsChecked == true;
        PropsPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (open && _fieldPick is { } field) PropsPanel.ShowField(field, FieldPropsChanged);
        else if (open) PropsPanel.ShowAnnotation(_selectedAnn, Doc);
    }

    // ---- snapshot of an area / จับภาพบางส่วน ----

    /// <summary>The layer a snapshot is dragged on; shown while the document in front asks for one.</summary>
    private readonly Canvas _snapLayer = new() { Background = Brushes.Transparent, Cursor = Cursors.Cross, Visibility = Visibility.Collapsed };
    private readonly Rectangle _snapBox = new() { Stroke = Brushes.DodgerBlue, StrokeThickness = 1, StrokeDashArray = [4, 2], Fill = new SolidColorBrush(Color.FromArgb(0x30, 0x1E, 0x90, 0xFF)) };
    private Point? _snapFrom;

    private void WireSnapshot()
    {
        _snapLayer.SetBinding(VisibilityProperty, new Binding("ActiveDocument.IsSnapshot") { Converter = new BooleanToVisibilityConverter() });
        _snapLayer.Children.Add(_snapBox);
        _snapBox.Visibility = Visibility.Collapsed;
        if (LoupeLayer.Parent is Grid viewer) viewer.Children.Add(Cell(_snapLayer, 1, 1));
        _snapLayer.MouseLeftButtonDown += (_, e) =>
        {
            _snapFrom = e.GetPosition(_snapLayer);
            _snapLayer.CaptureMouse();
            SnapBox(_snapFrom.Value);
        };
        _snapLayer.MouseMove += (_, e) => { if (_snapFrom != null) SnapBox(e.GetPosition(_snapLayer)); };
        _snapLayer.MouseLeftButtonUp += (_, e) =>
        {
            if (_snapFrom is not { } from) return;
            _snapFrom = null;
            _snapLayer.ReleaseMouseCapture();
            _snapBox.Visibility = Visibility.Collapsed;
            TakeSnapshot(new Rect(from, e.GetPosition(_snapLayer)));
        };
        // A right click gives up the snapshot.
        _snapLayer.MouseRightButtonUp += (_, _) => { if (Doc != null) Doc.IsSnapshot = false; };
    }

    private void SnapBox(Point to)
    {
        var r = new Rect(_snapFrom ?? to, to);
        Canvas.SetLeft(_snapBox, r.X);
        Canvas.SetTop(_snapBox, r.Y);
        (_snapBox.Width, _snapBox.Height, _snapBox.Visibility) = (r.Width, r.Height, Visibility.Visible);
    }

    /// <summary>
    /// The area dragged, on the page under its middle, drawn as the page shows (comments in) at
    /// twice its size on paper and put on the clipboard as a picture.
    /// </summary>
    private void TakeSnapshot(Rect dragged)
    {
        if (Doc is not { } doc) return;
        doc.IsSnapshot = false;
        var centre = new Point(dragged.X + dragged.Width / 2, dragged.Y + dragged.Height / 2);
        foreach (var (page, container) in RealizedContainers(PagesList))
        {
            var sheet = new Rect(0, 0, page.BaseWidth, page.BaseHeight);
            if (FindInputOverlay(container) is not { } overlay || !sheet.Contains(_snapLayer.TranslatePoint(centre, overlay))) continue;
            var area = new Rect(_snapLayer.TranslatePoint(dragged.TopLeft, overlay), _snapLayer.TranslatePoint(dragged.BottomRight, overlay));
            area.Intersect(sheet);
            if (SnapshotService.Render(doc.Flattened(false), page.Index, area, 2) is not { } picture) break;
            try
            {
                Clipboard.SetImage(picture);
                doc.Status = string.Format(L("snap.copied"), page.PageNumber);
            }
            catch (ExternalException ex) { doc.Status = string.Format(L("snap.failed"), ex.Message); }
            return;
        }
        doc.Status = L("snap.small");
    }

    // ---- the file's saved versions / ประวัติการบันทึกของไฟล์ ----

    private TabItem? _historyTab;

    /// <summary>Turns on the History tab of the left panel: the versions saved into the file, newest first.</summary>
    private void HistoryTurnOn_Click(object sender, RoutedEventArgs e)
    {
        if (_historyTab == null)
        {
            _historyTab = new TabItem { Header = L("hist.tab") };
            LeftTabs.Items.Add(_historyTab);
        }
        SetLeftPanel(true);
        _historyTab.IsSelected = true;
        ShowHistory();
    }

    /// <summary>
    /// Lists the document's saved versions (<see cref="RevisionHistory"/>): what each save did to
    /// the comments and overlays (<see cref="RevisionHistory.Changes"/>), each on its page; a double
    /// click opens that version, as it was, in a tab of its own.
    /// </summary>
    private async void ShowHistory()
    {
        if (_historyTab == null) return;
        var list = new ListBox { BorderThickness = new Thickness(0) };
        _historyTab.Content = new DockPanel { Children = { Docked(new TextBlock { Text = L("hist.hint"), Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) }, System.Windows.Controls.Dock.Top), list } };
        if (Doc is not { } doc) return;
        var bytes = doc.FileBytes;
        var versions = await Task.Run(() =>
        {
            var revisions = RevisionHistory.Read(bytes);
            var changes = RevisionHistory.Changes(bytes, revisions);
            return revisions.Select((r, i) => (Revision: r, Changes: changes[i], Validation: RevisionHistory.OnlyAddsValidationData(bytes, r))).Reverse().ToList();
        });
        if (Doc != doc) return;
        foreach (var (revision, changes, validation) in versions)
        {
            string what = revision.IsOriginal ? L("hist.original") : validation ? L("hist.validation")
                : string.Format(L("hist.comments"), changes.Count(c => c.What == '+' && c.State.Overlay == null));
            var lines = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = string.Format(L("hist.version"), revision.Number), FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = $"{what} · {revision.AddedBytes / 1024.0:0.#} KB", Opacity = 0.7 },
                },
            };
            // What a later save did, one line each; the first is the document as made.
            if (!revision.IsOriginal)
                foreach (var change in changes)
                    lines.Children.Add(new TextBlock { Text = ChangeLine(change), Opacity = 0.7, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
            var row = new ListBoxItem { Content = lines };
            row.MouseDoubleClick += (_, _) => _shell.OpenNewFromBytes(bytes[..revision.End],
                string.Format(L("hist.opened"), revision.Number, doc.Title),
                $"{System.IO.Path.GetFileNameWithoutExtension(doc.Title)} (v{revision.Number}).pdf");
            list.Items.Add(row);
        }
        if (versions.Count == 0) list.Items.Add(L("hist.none"));
    }

    /// <summary>
    /// One line of what a save did: added, changed or removed, the comment's kind as the editor
    /// names it (or the overlay's, with its label), who and when, and its page.
    /// </summary>
    private static string ChangeLine(RevisionHistory.Change change)
    {
        var s = change.State;
        string name = s.Overlay != null ? L("hist." + s.Overlay) + (string.IsNullOrEmpty(s.OverlayLabel) ? "" : $" “{s.OverlayLabel}”")
            : s.OwnKind is int kind && Enum.IsDefined((Models.AnnotationKind)kind) ? AnnotationNames.Of((Models.AnnotationKind)kind) : s.Subtype;
        var parts = new List<string> { string.Format(L(change.What switch { '+' => "hist.added", '~' => "hist.changed", _ => "hist.removed" }), name) };
        if (s.Author.Length > 0) parts.Add(s.Author);
        if (s.When is { } when) parts.Add(when.ToString("g"));
        if (change.Page > 0) parts.Add(string.Format(L("hist.page"), change.Page));
        return string.Join(" · ", parts);
    }
}
