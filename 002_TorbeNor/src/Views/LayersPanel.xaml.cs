using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorbeNor.Mvvm;
using TorbeNor.ViewModels;

namespace TorbeNor.Views;

/// <summary>
/// The layers of the document in front (its DataContext): the page content's layers to show or
/// hide and locate on the pages (Shift+click), and the comment layers to show, lock, make the
/// default, locate on the pages (Shift+click) and drop selected comments on.
/// </summary>
public partial class LayersPanel : UserControl
{
    public LayersPanel()
    {
        InitializeComponent();
        // Shift+click on a comment layer or a page layer goes to the next page that has it.
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Shift) return;
            switch ((e.OriginalSource as FrameworkElement)?.DataContext)
            {
                case CommentLayerRow row: Locate?.Invoke(row); break;
                case LayerRow { IsLabel: false } layer: LocateContent?.Invoke(layer); break;
                default: return;
            }
            e.Handled = true;
        };
    }

    /// <summary>A name for a new comment layer that no layer of the document has yet: "Layer 1", "Layer 2", …</summary>
    public static string NextName(DocumentViewModel doc)
    {
        for (int n = 1; ; n++)
        {
            var name = string.Format(Loc.Instance["cl.next"], n);
            if (doc.CommentLayers.All(r => r.Name != name)) return name;
        }
    }

    /// <summary>A comment layer's comments are to be found on the pages.</summary>
    public event Action<CommentLayerRow>? Locate;

    /// <summary>A page layer's content is to be found on the pages.</summary>
    public event Action<LayerRow>? LocateContent;

    private void Locate_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CommentLayerRow row) Locate?.Invoke(row);
    }

    /// <summary>Whether comments are selected for a drop to move.</summary>
    public Func<bool>? HasComments { get; set; }

    /// <summary>Comments dragged from the pages or the comments list ("torbeNor.Comments") were dropped on a comment layer's row.</summary>
    public event Action<CommentLayerRow>? CommentsDropped;

    private void Layer_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent("torbeNor.Comments") && HasComments?.Invoke() == true ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Layer_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("torbeNor.Comments") && (sender as FrameworkElement)?.DataContext is CommentLayerRow row) CommentsDropped?.Invoke(row);
        e.Handled = true;
    }
}
