using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>Pages put in another order (the thumbnails dragged), and the file as saved for its history.</summary>
public sealed partial class DocumentViewModel
{
    /// <summary>The file as last opened or saved, comments and all: what its amendment history is read from.</summary>
    public byte[] FileBytes => _fileBytes;

    /// <summary>
    /// Moves the pages <paramref name="moving"/> (from 0) before the page <paramref name="before"/>
    /// (the page count for the end), as one undoable change; each page's comments go with it. The
    /// new places of the moved pages, or none when nothing moved.
    /// </summary>
    public IReadOnlyList<int> MovePages(IReadOnlyCollection<int> moving, int before)
    {
        var order = PageMove.Order(Pages.Count, moving, before);
        if (!PageMove.Changes(order)) return [];
        var marks = Pages.Select(p => p.Annotations.ToList()).ToList();
        var (bytes, moved) = PageMove.Apply(_working, marks, order);
        PushUndo();
        for (int i = 0; i < Pages.Count; i++)
        {
            var list = Pages[i].Annotations;
            // One by one, so each leaves with its change handler and comes with it again.
            for (int k = list.Count - 1; k >= 0; k--) list.RemoveAt(k);
            foreach (var a in moved[i]) list.Add(a);
        }
        int current = CurrentPage - 1;
        SetWorking(bytes);
        CurrentPage = Array.IndexOf(order, current) + 1;
        MarkDirty();
        return order.Select((old, at) => (old, at)).Where(x => moving.Contains(x.old)).Select(x => x.at).ToList();
    }
}
