using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace TorbeNor.Views;

/// <summary>
/// Two documents side by side, page against page (<see cref="ComparePairing"/>): a list of the
/// pages, each marked as the same or changed (<see cref="PageCompareService.Compare"/>), and the
/// chosen pair drawn over each other with what only the first has in red and what only the second
/// has in blue. F3 goes to the next changed page, Shift+F3 back.
/// เทียบเอกสารสองฉบับทีละหน้า
/// </summary>
public sealed class CompareWindow : FluentWindow
{
    /// <summary>Pixels per point the pages are drawn at for comparing (108 dpi).</summary>
    private const double Scale = 1.5;

    private readonly List<(byte[] Bgr, int W, int H)> _left, _right;
    private readonly ListBox _rows = new() { Width = 280 };
    private readonly Image _overlay = new() { Stretch = Stretch.Uniform };
    private readonly ComboBox _viewpoint = new() { Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _summary = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private int _tolerance = PageCompareService.DefaultTolerance;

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
        _viewpoint.SelectedIndex = 0;
        _viewpoint.SelectionChanged += (_, _) => Compare();
        _rows.SelectionChanged += (_, _) => ShowRow();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F3) return;
            NextChange(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
            e.Handled = true;
        };

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(_viewpoint);
        top.Children.Add(_summary);
        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_rows, Dock.Left);
        layout.Children.Add(top);
        layout.Children.Add(_rows);
        layout.Children.Add(new Border { Margin = new Thickness(8, 0, 0, 0), Background = Brushes.White, Child = _overlay });
        Content = layout;
        Compare();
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

    /// <summary>Pairs the pages and compares each pair under the viewpoint chosen.</summary>
    private void Compare()
    {
        var t = Loc.Instance;
        var preset = PageCompareService.PresetFor((PageCompareService.Viewpoint)Math.Max(0, _viewpoint.SelectedIndex));
        _tolerance = preset.Tolerance;
        int selected = Math.Max(0, _rows.SelectedIndex), changed = 0;
        _rows.Items.Clear();
        for (int row = 0; row < ComparePairing.RowCount(_left.Count, _right.Count, 0); row++)
        {
            var (l, r) = ComparePairing.Pair(row, _left.Count, _right.Count, 0);
            string text;
            bool differs = true;
            if (l < 0) text = string.Format(t["cmp.onlyright"], r + 1);
            else if (r < 0) text = string.Format(t["cmp.onlyleft"], l + 1);
            else
            {
                var (a, b) = (_left[l], _right[r]);
                var result = PageCompareService.Compare(a.Bgr, a.W, a.H, b.Bgr, b.W, b.H, preset.Tolerance, preset.CellFillPercent);
                differs = result.AnyChange;
                text = differs ? string.Format(t["cmp.changed"], l + 1, r + 1, result.Places.Count) : string.Format(t["cmp.same"], l + 1, r + 1);
            }
            if (differs) changed++;
            _rows.Items.Add(new ListBoxItem { Content = text, Tag = (l, r, differs), FontWeight = differs ? FontWeights.SemiBold : FontWeights.Normal });
        }
        _summary.Text = changed == 0 ? t["cmp.nochange"] : string.Format(t["cmp.summary"], changed);
        if (_rows.Items.Count > 0) _rows.SelectedIndex = Math.Min(selected, _rows.Items.Count - 1);
    }

    /// <summary>The chosen pair over each other, or the one page a side has alone.</summary>
    private void ShowRow()
    {
        if (_rows.SelectedItem is not ListBoxItem { Tag: (int l, int r, bool _) }) { _overlay.Source = null; return; }
        (byte[] Bgr, int W, int H) shown;
        if (l >= 0 && r >= 0)
        {
            var (a, b) = (_left[l], _right[r]);
            var o = PageCompareService.Overlay(a.Bgr, a.W, a.H, b.Bgr, b.W, b.H, (0xC6, 0x28, 0x28), (0x15, 0x65, 0xC0), _tolerance);
            shown = (o.Bgr, o.Width, o.Height);
        }
        else shown = l >= 0 ? _left[l] : _right[r];
        _overlay.Source = shown.W == 0 ? null
            : BitmapSource.Create(shown.W, shown.H, 96, 96, PixelFormats.Bgr24, null, shown.Bgr, shown.W * 3);
    }

    /// <summary>Selects the next (or, going back, the previous) changed page, round the list.</summary>
    private void NextChange(int by)
    {
        int count = _rows.Items.Count;
        for (int step = 1; step <= count; step++)
        {
            int i = ((_rows.SelectedIndex + by * step) % count + count) % count;
            if (_rows.Items[i] is ListBoxItem { Tag: (int, int, true) })
            {
                _rows.SelectedIndex = i;
                _rows.ScrollIntoView(_rows.Items[i]);
                return;
            }
        }
    }
}
