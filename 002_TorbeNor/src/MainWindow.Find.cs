using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TorbeNor;

/// <summary>
/// Finding text: Enter in the search box finds every place the text stands, goes to the first at
/// or after the page in view and marks it; Enter again goes to the next (Shift+Enter the one
/// before); the hits list beside the box goes to any of them; Escape clears the search.
/// </summary>
public partial class MainWindow
{
    /// <summary>The hits list <c>InitializeComponent</c> makes; shown under the search box by its list button.</summary>
    private ListBox _searchHits = null!;
    private readonly Popup _searchPopup = new() { StaysOpen = false, Placement = PlacementMode.Bottom, MaxHeight = 420, Width = 360 };
    private List<SearchHit> _hits = [];
    private string _hitsFor = "";
    private DocumentViewModel? _hitsDoc;
    private byte[]? _hitsBytes;
    /// <summary>The marks over the hit shown, with the page canvas each lies on.</summary>
    private readonly List<(Panel, UIElement)> _hitMarks = [];

    private void WireSearch()
    {
        SearchBox.ToolTip = L("find.tip");
        _searchPopup.PlacementTarget = SearchBox;
        _searchPopup.Child = new Border { Child = _searchHits, BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Background = SystemColors.WindowBrush };
        _searchPopup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = SearchListBtn, Mode = BindingMode.TwoWay });
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SearchBox.Text = "";
            ClearSearch();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter || Doc is not { } doc) return;
        e.Handled = true;
        string query = SearchBox.Text.Trim();
        if (query.Length == 0) { ClearSearch(); return; }
        bool back = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // The same search on the same pages goes on to the next hit.
        if (query == _hitsFor && doc == _hitsDoc && ReferenceEquals(doc.WorkingBytesSnapshot, _hitsBytes))
        {
            if (_hits.Count == 0) return;
            int at = _searchHits.SelectedIndex;
            _searchHits.SelectedIndex = at < 0 ? 0 : (at + (back ? _hits.Count - 1 : 1)) % _hits.Count;
            return;
        }
        var bytes = doc.WorkingBytesSnapshot;
        doc.Status = L("find.searching");
        List<SearchHit> hits;
        try { hits = await Task.Run(() => PageSearch.Find(PageChars.Read(bytes), query)); }
        catch (InvalidDataException ex) { doc.Status = ex.Message; return; }
        if (Doc != doc || SearchBox.Text.Trim() != query) return;
        ClearSearch();
        (_hits, _hitsFor, _hitsDoc, _hitsBytes) = (hits, query, doc, bytes);
        foreach (var hit in hits)
            _searchHits.Items.Add(new ListBoxItem { Content = string.Format(L("find.hit"), hit.PageIndex + 1, hit.Context), Tag = hit });
        if (hits.Count == 0) { doc.Status = string.Format(L("find.none"), query); return; }
        int first = hits.FindIndex(h => h.PageIndex >= doc.CurrentPage - 1);
        _searchHits.SelectedIndex = first < 0 ? 0 : first;
    }

    /// <summary>A hit picked (from the list, or by Enter) is brought into view and marked on its page.</summary>
    private void SearchHit_Selected(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as ListBox)?.SelectedItem is not ListBoxItem { Tag: SearchHit hit } item || Doc is not { } doc || hit.PageIndex >= doc.Pages.Count) return;
        var all = Rect.Empty;
        foreach (var b in hit.Boxes) all.Union(new Rect(b.X, b.Y, b.W, b.H));
        if (all.IsEmpty) ScrollToPage(hit.PageIndex);
        else ScrollToBox(hit.PageIndex, all.X, all.Y, all.Width, all.Height, 40, scrollOnly: true);
        ((ListBox)sender).ScrollIntoView(item);
        doc.Status = string.Format(L("find.at"), _hits.IndexOf(hit) + 1, _hits.Count, hit.PageIndex + 1);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => MarkHit(hit));
    }

    /// <summary>Lays a see-through box over each line of the hit, on its page's canvas (in page units).</summary>
    private void MarkHit(SearchHit hit)
    {
        UnmarkHits();
        if (Doc is not { } doc || hit.PageIndex >= doc.Pages.Count
            || PagesList.ItemContainerGenerator.ContainerFromItem(doc.Pages[hit.PageIndex]) is not FrameworkElement container
            || FindInputOverlay(container) is not { } overlay) return;
        foreach (var b in hit.Boxes)
        {
            var mark = new Rectangle { Width = b.W + 2, Height = b.H + 2, Fill = HitFill, IsHitTestVisible = false };
            Canvas.SetLeft(mark, b.X - 1);
            Canvas.SetTop(mark, b.Y - 1);
            overlay.Children.Add(mark);
            _hitMarks.Add((overlay, mark));
        }
    }

    private static readonly SolidColorBrush HitFill = new(Color.FromArgb(0x66, 0xFF, 0x8C, 0x00));

    private void UnmarkHits()
    {
        foreach (var (panel, mark) in _hitMarks) panel.Children.Remove(mark);
        _hitMarks.Clear();
    }

    /// <summary>Forgets the search: its hits, their list and their marks.</summary>
    private void ClearSearch()
    {
        UnmarkHits();
        (_hits, _hitsFor, _hitsDoc, _hitsBytes) = ([], "", null, null);
        _searchHits.Items.Clear();
    }
}
