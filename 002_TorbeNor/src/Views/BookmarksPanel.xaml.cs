using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor.Views;

/// <summary>
/// The bookmarks of the document in front, as a tree: a click goes to the place, and bookmarks
/// are added at the top of the view (named after the selected text), renamed, deleted, cut,
/// copied and pasted after the selected one (Ctrl+X, C, V). Every
/// change is written into the file as one undoable change.
/// </summary>
public partial class BookmarksPanel : UserControl
{
    /// <summary>One bookmark in the tree.</summary>
    public sealed class Node : ObservableObject
    {
        private string _title = "";
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public int PageIndex { get; init; }
        public double TopPt { get; init; }
        public ObservableCollection<Node> Children { get; } = [];
        public Node? Parent { get; set; }
    }

    private readonly ObservableCollection<Node> _roots = [];
    private DocumentViewModel? _doc;
    private byte[]? _shownFrom;

    public BookmarksPanel()
    {
        InitializeComponent();
        Tree.ItemsSource = _roots;
    }

    /// <summary>A click on a bookmark: its page (from 0) and how far down it, in page DIP.</summary>
    public event Action<int, double>? GoTo;

    /// <summary>Where the top of the view is (page, DIP down it), for a new bookmark; null when unknown.</summary>
    public Func<(int, double)?>? ViewTop { get; set; }

    /// <summary>The selected text as a title for a new bookmark; null without a selection.</summary>
    public Func<string?>? TitleFromSelection { get; set; }

    /// <summary>The document whose bookmarks are shown; the tree follows its changes (undo included).</summary>
    public DocumentViewModel? Document
    {
        get => _doc;
        set
        {
            if (_doc != null) _doc.PropertyChanged -= Doc_PropertyChanged;
            _doc = value;
            if (_doc != null) _doc.PropertyChanged += Doc_PropertyChanged;
            Reload();
        }
    }

    private void Doc_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentViewModel.WorkingBytesSnapshot)) Reload();
    }

    private static string L(string key) => Loc.Instance[key];

    /// <summary>Reads the bookmarks again, unless the tree already shows these bytes.</summary>
    private async void Reload()
    {
        var bytes = _doc?.WorkingBytesSnapshot;
        if (ReferenceEquals(bytes, _shownFrom)) return;
        _shownFrom = bytes;
        var read = bytes == null ? [] : await Task.Run(() => PdfBookmarks.Read(bytes));
        if (!ReferenceEquals(bytes, _shownFrom)) return;
        _roots.Clear();
        foreach (var b in read) _roots.Add(ToNode(b, null));
        EmptyText.Visibility = _roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Node ToNode(PdfBookmarks.Bookmark b, Node? parent)
    {
        var node = new Node { Title = b.Title, PageIndex = b.PageIndex, TopPt = b.TopPt, Parent = parent };
        foreach (var c in b.Children) node.Children.Add(ToNode(c, node));
        return node;
    }

    private static PdfBookmarks.Bookmark ToBookmark(Node n) => new(n.Title, n.PageIndex, n.TopPt, n.Children.Select(ToBookmark).ToList());

    /// <summary>Writes the tree into the document as one undoable change.</summary>
    private void Commit()
    {
        if (_doc == null) return;
        var bytes = PdfBookmarks.Write(_doc.WorkingBytesSnapshot, _roots.Select(ToBookmark).ToList());
        _shownFrom = bytes;
        _doc.ReplaceBytes(bytes);
        EmptyText.Visibility = _roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private Node? Selected => Tree.SelectedItem as Node;

    /// <summary>The bookmark cut or copied, with those under it, to paste after the selected one.</summary>
    private Node? _clip;

    private static Node Copy(Node n, Node? parent)
    {
        var copy = new Node { Title = n.Title, PageIndex = n.PageIndex, TopPt = n.TopPt, Parent = parent };
        foreach (var c in n.Children) copy.Children.Add(Copy(c, copy));
        return copy;
    }

    private Collection<Node> SiblingsOf(Node n) => n.Parent?.Children ?? _roots;

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is Node { PageIndex: >= 0 } n) GoTo?.Invoke(n.PageIndex, n.TopPt * 4 / 3);
    }

    /// <summary>A new bookmark after the selected one (at the end when none is), at the top of the view.</summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null || ViewTop?.Invoke() is not var (page, yDip)) return;
        var title = TitleFromSelection?.Invoke() ?? string.Format(L("bm.page"), page + 1);
        InsertAfterSelected(parent => new Node { Title = title, PageIndex = page, TopPt = yDip * 0.75, Parent = parent });
    }

    /// <summary>A bookmark made under the selected one's parent, put after it (at the end when none is selected).</summary>
    private void InsertAfterSelected(Func<Node?, Node> make)
    {
        var parent = Selected?.Parent;
        var list = parent?.Children ?? _roots;
        list.Insert(Selected is { } at ? list.IndexOf(at) + 1 : list.Count, make(parent));
        Commit();
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } n) return;
        var title = SoldadexDialog.Prompt(L("bm.rename"), L("bm.title"), n.Title);
        if (string.IsNullOrWhiteSpace(title) || title == n.Title) return;
        n.Title = title.Trim();
        Commit();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string tag && Enum.TryParse<BookmarkDelete>(tag, out var how)) Delete(how);
    }

    /// <summary>Deletes the selected bookmark, with what is under it or keeping it, or only what is under it.</summary>
    private void Delete(BookmarkDelete how)
    {
        if (Selected is not { } n) return;
        var siblings = SiblingsOf(n);
        int at = siblings.IndexOf(n);
        switch (how)
        {
            case BookmarkDelete.OnlyChildren:
                if (n.Children.Count == 0) return;
                n.Children.Clear();
                break;
            case BookmarkDelete.RetainChildren:
                siblings.RemoveAt(at);
                foreach (var child in n.Children.ToList())
                {
                    child.Parent = n.Parent;
                    siblings.Insert(at++, child);
                }
                break;
            default:
                siblings.RemoveAt(at);
                break;
        }
        Commit();
    }

    private void Tree_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F2: Rename_Click(sender, e); break;
            case Key.Delete: Delete(BookmarkDelete.WithChildren); break;
            case Key.Insert: Add_Click(sender, e); break;
            case Key.Enter when Selected is { PageIndex: >= 0 } n: GoTo?.Invoke(n.PageIndex, n.TopPt * 4 / 3); break;
            case Key.C or Key.X when Keyboard.Modifiers == ModifierKeys.Control && Selected is { } n:
                _clip = Copy(n, null);
                if (e.Key == Key.X) Delete(BookmarkDelete.WithChildren);
                break;
            case Key.V when Keyboard.Modifiers == ModifierKeys.Control && _clip is { } clip:
                InsertAfterSelected(parent => Copy(clip, parent));
                break;
            default: return;
        }
        e.Handled = true;
    }
}
