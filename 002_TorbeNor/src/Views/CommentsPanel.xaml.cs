using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor.Views;

/// <summary>
/// Every comment of the document in front, page by page: picking rows selects the comments on the
/// pages (with Ctrl they join the selection, or a picked one leaves it), Delete deletes them,
/// dragging them onto a comment layer moves them there; the page's selection is shown back here
/// through <see cref="Reveal"/>.
/// </summary>
public partial class CommentsPanel : UserControl
{
    /// <summary>A row: the comment and its page, with what the row shows.</summary>
    public sealed class Row(CommentListItem item)
    {
        public CommentListItem Item { get; } = item;
        public string Heading => (string.IsNullOrWhiteSpace(Item.Ann.ForeignAuthor) ? IdentityService.AuthorName : Item.Ann.ForeignAuthor!)
            + " · " + AnnotationNames.Of(Item.Ann);
        public string PageText => string.Format(Loc.Instance["cm.page"], Item.Page.PageNumber);
        public string Snippet => Item.Ann.Text.Replace('\n', ' ').Trim();
    }

    private DocumentViewModel? _doc;
    private bool _quiet;
    private readonly DispatcherTimer _refresh;

    public CommentsPanel()
    {
        InitializeComponent();
        _refresh = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(300) };
        _refresh.Tick += (_, _) => { _refresh.Stop(); Fill(); };
    }

    /// <summary>The document whose comments are listed; the list follows its changes.</summary>
    public DocumentViewModel? Document
    {
        get => _doc;
        set
        {
            if (_doc != null)
            {
                _doc.Pages.CollectionChanged -= Changed;
                foreach (var p in _doc.Pages) p.Annotations.CollectionChanged -= Changed;
            }
            _doc = value;
            if (_doc != null)
            {
                _doc.Pages.CollectionChanged += Changed;
                foreach (var p in _doc.Pages) p.Annotations.CollectionChanged += Changed;
            }
            Fill();
        }
    }

    private void Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // New pages are followed too.
        foreach (PageViewModel p in e.NewItems?.OfType<PageViewModel>() ?? []) p.Annotations.CollectionChanged += Changed;
        _refresh.Stop();
        _refresh.Start();
    }

    private void Fill()
    {
        _quiet = true;
        List.ItemsSource = _doc?.Pages.SelectMany(p => p.Annotations
                .Where(a => !a.IsTransient && a.Kind is not (AnnotationKind.SignaturePreview or AnnotationKind.CropPreview))
                .Select(a => new Row(new CommentListItem(a, p)))).ToList();
        _quiet = false;
        EmptyText.Visibility = List.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Rows were picked: their comments are to be selected, joining the selection when <c>add</c>.</summary>
    public event Action<IReadOnlyList<CommentListItem>, bool>? Picked;

    /// <summary>Delete was pressed on the list: the selected comments are to be deleted.</summary>
    public event Action? DeleteRequested;

    /// <summary>A picked row was Ctrl+clicked: its comment is to leave the selection.</summary>
    public event Action<CommentListItem>? Toggled;

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_quiet) return;
        // Ctrl+click on a picked row takes it out of the list's selection, and its comment out of the pages'.
        if (e.AddedItems.Count == 0 && e.RemovedItems.Count == 1 && e.RemovedItems[0] is Row gone
            && Keyboard.Modifiers == ModifierKeys.Control) Toggled?.Invoke(gone.Item);
        if (e.AddedItems.Count == 0) return;
        bool add = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
        Picked?.Invoke(e.AddedItems.OfType<Row>().Select(r => r.Item).ToList(), add);
    }

    private Point? _pressAt;

    private void List_PressRow(object sender, MouseButtonEventArgs e)
        => _pressAt = ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) is ListBoxItem ? e.GetPosition(List) : null;

    /// <summary>Picked rows dragged away carry their comments, selected on the pages, to a comment layer's row ("torbeNor.Comments").</summary>
    private void List_DragRows(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _pressAt is not { } at || List.SelectedItems.Count == 0) return;
        var d = e.GetPosition(List) - at;
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _pressAt = null;
        DragDrop.DoDragDrop(List, new DataObject("torbeNor.Comments", List.SelectedItems.OfType<Row>().Select(r => r.Item.Ann).ToList()), DragDropEffects.Move);
    }

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete || DeleteRequested == null) return;
        DeleteRequested();
        e.Handled = true;
    }

    /// <summary>Shows a comment's row selected and in view, without picking it again on the page.</summary>
    public void Reveal(Annotation ann)
    {
        if (List.ItemsSource is not IEnumerable<Row> rows || rows.FirstOrDefault(r => r.Item.Ann == ann) is not { } row) return;
        _quiet = true;
        List.SelectedItem = row;
        List.ScrollIntoView(row);
        _quiet = false;
    }
}
