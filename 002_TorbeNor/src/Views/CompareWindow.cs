using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using static TorbeNor.Services.PageCompareService;

namespace TorbeNor.Views;

/// <summary>
/// Two documents side by side, page against page (<see cref="ComparePairing"/>, shifted by the page
/// offset typed in): a list of the pairs, each marked as the same or changed (<see cref="PageCompareService.Compare"/>
/// at the viewpoint's cell fill and the Sensitivity slider's tolerance), and the chosen pair in two
/// panes with each changed region marked on the pane it shows on in its side's colour, or, over each
/// other, what only the first has in red and what only the second has in blue. F3 / Shift+F3 step
/// through the changed places of all pairs, ←/→ and PgUp/PgDn through the pairs, Ctrl+wheel zooms,
/// Esc closes.
/// </summary>
public sealed class CompareWindow : FluentWindow
{
    /// <summary>Pixels per point the pages are drawn at for comparing (108 dpi).</summary>
    private const double Scale = 1.5;

    private static readonly Brush Red = Frozen(0xC6, 0x28, 0x28), Blue = Frozen(0x15, 0x65, 0xC0), Both = Frozen(0x7B, 0x1F, 0xA2);

    /// <summary>One row of the list: the pages it pairs (-1 for none) and what comparing them found.</summary>
    private sealed record Row(int Left, int Right, Result? Found);

    private readonly List<(byte[] Bgr, int W, int H)> _left, _right;
    private readonly ListBox _rows = new() { Width = 280 };
    private readonly ComboBox _viewpoint = new() { Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Slider _sensitivity = new() { Width = 140, Minimum = 0, Maximum = 100, SmallChange = 1, LargeChange = 10, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _offsetBox = new() { Width = 48, Text = "0", VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _together = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _summary = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _counts = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly Grid _leftPane = Pane(), _rightPane = Pane();
    private readonly ScaleTransform _zoom = new(0.35, 0.35);
    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>The slider's value is taken once it has rested a moment, not at every step of a drag.</summary>
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private int _offset, _cellFill, _tolerance;
    /// <summary>The chosen place among the shown pair's <see cref="Result.Places"/>, -1 for none.</summary>
    private int _place = -1;

    public CompareWindow(byte[] left, string leftName, byte[] right, string rightName)
    {
        _left = Render(left);
        _right = Render(right);
        var t = Loc.Instance;
        Title = string.Format(t["cmp.window"], leftName, rightName);
        Width = 1000;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _viewpoint.ItemsSource = new[] { t["cmp.vp.edited"], t["cmp.vp.scanned"], t["cmp.vp.translated"] };
        _viewpoint.SelectedIndex = (int)Viewpoint.Edited;
        _sensitivity.Value = SensitivityForTolerance(PresetFor(Viewpoint.Edited).Tolerance);
        _together.Content = t["cmp.together"];
        _viewpoint.SelectionChanged += (_, _) =>
        {
            _sensitivity.Value = SensitivityForTolerance(PresetFor((Viewpoint)Math.Max(0, _viewpoint.SelectedIndex)).Tolerance);
            _settle.Stop();
            Compare(_rows.SelectedIndex);
        };
        _sensitivity.ValueChanged += (_, _) => { _settle.Stop(); _settle.Start(); };
        _settle.Tick += (_, _) => { _settle.Stop(); Compare(_rows.SelectedIndex); };
        _offsetBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyOffset(); e.Handled = true; } };
        _together.Click += (_, _) => ShowRow();
        _rows.SelectionChanged += (_, _) => { _place = -1; ShowRow(); };
        _scroll.PreviewMouseWheel += Scroll_Wheel;
        PreviewKeyDown += Window_KeyDown;

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(_viewpoint);
        top.Children.Add(new TextBlock { Text = t["cmp.sensitivity"], Margin = new Thickness(12, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(_sensitivity);
        top.Children.Add(new TextBlock { Text = t["cmp.offset"], Margin = new Thickness(12, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(_offsetBox);
        top.Children.Add(_together);
        top.Children.Add(_summary);
        var panes = new StackPanel { Orientation = Orientation.Horizontal, LayoutTransform = _zoom };
        _rightPane.Margin = new Thickness(24, 0, 0, 0);
        panes.Children.Add(_leftPane);
        panes.Children.Add(_rightPane);
        _scroll.Content = panes;
        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_counts, Dock.Bottom);
        DockPanel.SetDock(_rows, Dock.Left);
        layout.Children.Add(top);
        layout.Children.Add(_counts);
        layout.Children.Add(_rows);
        layout.Children.Add(_scroll);
        Content = layout;
        Compare(0);
    }

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>A pane: the page's picture with a layer of boxes over it, in the page's pixels.</summary>
    private static Grid Pane()
    {
        var pane = new Grid { Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        pane.Children.Add(new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
        pane.Children.Add(new Canvas());
        return pane;
    }

    /// <summary>Every page of a PDF drawn on white, as BGR pixels.</summary>
    private static List<(byte[] Bgr, int W, int H)> Render(byte[] pdf)
    {
        var pages = new List<(byte[], int, int)>();
        lock (PdfiumNative.PdfiumLock)
        {
            if (!PdfiumNative.TryOpenDocument(pdf, out var doc, out var pin)) throw new InvalidDataException(Loc.Instance["ins.unreadable"]);
            try
            {
                int count = PdfiumNative.TryReadPagePointSizes(doc)?.Count ?? 0;
                for (int i = 0; i < count; i++)
                {
                    var bgra = PdfiumNative.RenderPage(doc, i, Scale, out int w, out int h, false);
                    pages.Add(bgra == null ? ([], 0, 0) : (PdfRenderService.OnWhite(bgra, w, h), w, h));
                }
            }
            finally { PdfiumNative.CloseDocument(doc, pin); }
        }
        return pages;
    }

    /// <summary>
    /// Pairs the pages at the page offset and compares each pair under the viewpoint and the
    /// sensitivity chosen, then shows row <paramref name="select"/>; a place that was chosen gives
    /// way to the new place nearest it down the page.
    /// </summary>
    private void Compare(int select)
    {
        var t = Loc.Instance;
        _cellFill = PresetFor((Viewpoint)Math.Max(0, _viewpoint.SelectedIndex)).CellFillPercent;
        _tolerance = ToleranceFromSensitivity(_sensitivity.Value);
        var before = PlacesAt(_rows.SelectedIndex);
        double? middle = _place >= 0 && _place < before.Count ? before[_place].Middle : null;
        int changed = 0, count = ComparePairing.RowCount(_left.Count, _right.Count, _offset);
        _rows.Items.Clear();
        for (int row = 0; row < count; row++)
        {
            var (l, r) = ComparePairing.Pair(row, _left.Count, _right.Count, _offset);
            Result? found = null;
            string text;
            if (l < 0) text = string.Format(t["cmp.onlyright"], r + 1);
            else if (r < 0) text = string.Format(t["cmp.onlyleft"], l + 1);
            else
            {
                var (a, b) = (_left[l], _right[r]);
                found = PageCompareService.Compare(a.Bgr, a.W, a.H, b.Bgr, b.W, b.H, _tolerance, _cellFill);
                text = found.AnyChange ? string.Format(t["cmp.changed"], l + 1, r + 1, found.Places.Count) : string.Format(t["cmp.same"], l + 1, r + 1);
            }
            bool differs = found?.AnyChange ?? true;
            if (differs) changed++;
            _rows.Items.Add(new ListBoxItem { Content = text, Tag = new Row(l, r, found), FontWeight = differs ? FontWeights.SemiBold : FontWeights.Normal });
        }
        _summary.Text = changed == 0 ? t["cmp.nochange"] : string.Format(t["cmp.summary"], changed);
        if (count == 0) return;
        _rows.SelectedIndex = Math.Clamp(select, 0, count - 1);
        if (middle is not { } m) return;
        _place = NearestPlace(PlacesAt(_rows.SelectedIndex), m);
        ShowRow();
    }

    /// <summary>Takes the page offset typed in (Enter); the left page shown keeps its place in the list.</summary>
    private void ApplyOffset()
    {
        if (!int.TryParse(_offsetBox.Text.Trim(), out int offset)) { _offsetBox.Text = _offset.ToString(); return; }
        int select = _rows.SelectedItem is ListBoxItem { Tag: Row { Left: >= 0 and var l } }
            ? ComparePairing.RowOfLeftPage(l, offset) : _rows.SelectedIndex;
        _offset = offset;
        _place = -1;
        Compare(select);
    }

    /// <summary>The changed places of a row's pair; none for a page one side has alone.</summary>
    private IReadOnlyList<ChangedPlace> PlacesAt(int row) =>
        row >= 0 && row < _rows.Items.Count && _rows.Items[row] is ListBoxItem { Tag: Row { Found: { } found } } ? found.Places : [];

    /// <summary>
    /// The chosen pair: each page in its pane with the changed regions that show on it marked in
    /// their side's colour, or both over each other with every region marked; the chosen place
    /// stands out and is scrolled into view.
    /// </summary>
    private void ShowRow()
    {
        var t = Loc.Instance;
        (byte[] Bgr, int W, int H) none = ([], 0, 0);
        var row = (_rows.SelectedItem as ListBoxItem)?.Tag as Row;
        var a = row is { Left: >= 0 } ? _left[row.Left] : none;
        var b = row is { Right: >= 0 } ? _right[row.Right] : none;
        // The regions and places are fractions of the area both pages cover, as Compare measured them.
        int w = Math.Max(a.W, b.W), h = Math.Max(a.H, b.H);
        bool together = _together.IsChecked == true;
        double inkDiffers = row?.Found?.DifferingInkFraction ?? 0;
        if (together)
        {
            var o = Overlay(a.Bgr, a.W, a.H, b.Bgr, b.W, b.H, (0xC6, 0x28, 0x28), (0x15, 0x65, 0xC0), _tolerance);
            Paint(_leftPane, (o.Bgr, o.Width, o.Height), w, h);
            inkDiffers = o.ColouredFraction;
        }
        else
        {
            Paint(_leftPane, a, w, h);
            Paint(_rightPane, b, w, h);
        }
        _rightPane.Visibility = together ? Visibility.Collapsed : Visibility.Visible;
        // Marks a box on the panes it shows on (over each other, on the one pane shown).
        void Mark(Rect at, Func<bool, bool> showsOn, Brush colour, bool chosen)
        {
            foreach (var pane in new[] { _leftPane, _rightPane })
                if (together ? pane == _leftPane : showsOn(pane == _leftPane))
                {
                    var box = new Rectangle { Width = at.Width, Height = at.Height, Stroke = colour, StrokeThickness = chosen ? 4 : 2 };
                    if (chosen) box.Fill = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xC1, 0x07));
                    Canvas.SetLeft(box, at.X);
                    Canvas.SetTop(box, at.Y);
                    ((Canvas)pane.Children[1]).Children.Add(box);
                }
        }
        foreach (var region in row?.Found?.Regions ?? [])
            Mark(region.ToRect(w, h), region.ShowsOn, region.Side switch { ChangeSide.LeftOnly => Red, ChangeSide.RightOnly => Blue, _ => Both }, false);
        var places = row?.Found?.Places ?? [];
        Rect chosen = Rect.Empty;
        if (_place >= 0 && _place < places.Count)
        {
            var place = places[_place];
            chosen = place.ToRect(w, h);
            Mark(chosen, place.ShowsOn, place switch { { OnBoth: false, OnRight: false } => Red, { OnBoth: false, OnLeft: false } => Blue, _ => Both }, true);
        }
        _counts.Text = row?.Found is not { } found ? "" : string.Format(t["cmp.counts"],
            _place >= 0 ? (_place + 1).ToString() : "–", places.Count, found.PlacesOnBoth,
            found.CountOf(ChangeSide.LeftOnly), found.CountOf(ChangeSide.RightOnly), found.CountOf(ChangeSide.Both), found.ChangedFraction, inkDiffers);
        if (chosen.IsEmpty) return;
        _scroll.UpdateLayout();
        _scroll.ScrollToVerticalOffset(chosen.Y * _zoom.ScaleY - _scroll.ViewportHeight / 3);
    }

    /// <summary>Puts a page's pixels in a pane the size of the area compared, and clears its boxes.</summary>
    private static void Paint(Grid pane, (byte[] Bgr, int W, int H) page, int w, int h)
    {
        (pane.Width, pane.Height) = (w, h);
        ((Image)pane.Children[0]).Source = page.W == 0 ? null
            : BitmapSource.Create(page.W, page.H, 96, 96, PixelFormats.Bgr24, null, page.Bgr, page.W * 3);
        ((Canvas)pane.Children[1]).Children.Clear();
    }

    /// <summary>
    /// The next (or, going back, the previous) changed place, through the places of every pair in
    /// turn and round: from a pair with no place chosen, its first place going forward (its last
    /// going back), or the nearest pair's beyond it.
    /// </summary>
    private void StepToPlace(int by)
    {
        int row = _rows.SelectedIndex, total = 0, before = 0;
        for (int i = 0; i < _rows.Items.Count; i++)
        {
            if (i == row) before = total;
            total += PlacesAt(i).Count;
        }
        int current = _place >= 0 ? before + _place : by < 0 ? before + PlacesAt(row).Count : before - 1;
        int next = StepPlace(current, total, by);
        if (next < 0) return;
        for (int i = 0; i < _rows.Items.Count; i++)
        {
            int n = PlacesAt(i).Count;
            if (next >= n) { next -= n; continue; }
            if (i != row)
            {
                _rows.SelectedIndex = i;
                _rows.ScrollIntoView(_rows.Items[i]);
            }
            _place = next;
            ShowRow();
            return;
        }
    }

    /// <summary>F3 / Shift+F3 step through the places, ←/→ and PgUp/PgDn through the pairs, Esc closes.</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        int by = e.Key switch { Key.Right or Key.PageDown => 1, Key.Left or Key.PageUp => -1, _ => 0 };
        if (e.Key == Key.F3) StepToPlace(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
        else if (e.Key == Key.Escape && !_viewpoint.IsDropDownOpen) Close();
        else if (by != 0 && e.OriginalSource is not TextBox && _rows.Items.Count > 0)
        {
            _rows.SelectedIndex = Math.Clamp(_rows.SelectedIndex + by, 0, _rows.Items.Count - 1);
            _rows.ScrollIntoView(_rows.SelectedItem);
        }
        else return;
        e.Handled = true;
    }

    /// <summary>Ctrl with the wheel zooms about the point under the pointer (a notch is a tenth).</summary>
    private void Scroll_Wheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        var at = e.GetPosition(_scroll);
        double x = _scroll.HorizontalOffset + at.X, y = _scroll.VerticalOffset + at.Y, old = _zoom.ScaleX;
        double zoom = Math.Clamp(old * Math.Pow(1.1, e.Delta / 120.0), 0.1, 8);
        _zoom.ScaleX = _zoom.ScaleY = zoom;
        _scroll.UpdateLayout();
        _scroll.ScrollToHorizontalOffset(x * zoom / old - at.X);
        _scroll.ScrollToVerticalOffset(y * zoom / old - at.Y);
    }
}
