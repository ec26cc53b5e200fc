using TorbeNor.Models;
using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>Undo and redo, the unsaved state, and the bytes taken as a change.</summary>
public sealed partial class DocumentViewModel
{
    /// <summary>
    /// The whole document at one moment: its page content, and a copy of each page's comments
    /// (moments when a comment was only being drawn leave it out).
    /// </summary>
    public sealed record UndoEntry(byte[] Bytes, IReadOnlyList<IReadOnlyList<Annotation>> Pages);

    private readonly DocumentHistory<UndoEntry> _history = new();

    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    /// <summary>Changed since it was opened or last saved.</summary>
    public bool HasUnsavedChanges => _history.IsDirty;

    /// <summary>The page content as it stands, without the comments; for reading, exporting and OCR.</summary>
    public byte[] WorkingBytesSnapshot => _working;

    /// <summary>The document as it is now, to push later as the state before a change (a drag, an edit).</summary>
    public UndoEntry Snapshot() => new(_working,
        Pages.Select(p => (IReadOnlyList<Annotation>)p.Annotations.Where(a => !a.IsTransient).Select(Clone).ToList()).ToList());

    /// <summary>Records the state before a change: <paramref name="before"/> when given, else the document as it is now.</summary>
    public void PushUndo(UndoEntry? before = null)
    {
        _history.Push(before ?? Snapshot());
        StateChanged();
    }

    /// <summary>A change was made (after <see cref="PushUndo"/>, or one that takes no undo step).</summary>
    public void MarkDirty()
    {
        _history.MarkDirty();
        StateChanged();
    }

    /// <summary>Goes back one step; false when there is none.</summary>
    public bool Undo() => Restore(_history.Undo(Snapshot()));

    /// <summary>Goes forward again one undone step; false when there is none.</summary>
    public bool Redo() => Restore(_history.Redo(Snapshot()));

    private bool Restore(UndoEntry? entry)
    {
        if (entry == null) return false;
        SetWorking(entry.Bytes);
        for (int i = 0; i < Pages.Count; i++)
        {
            var list = Pages[i].Annotations;
            // One by one, so each leaves with its change handler.
            for (int k = list.Count - 1; k >= 0; k--) list.RemoveAt(k);
            if (i < entry.Pages.Count)
                foreach (var a in entry.Pages[i]) list.Add(Clone(a));
        }
        RebuildCommentLayers();
        StateChanged();
        return true;
    }

    /// <summary>
    /// New page content for the document as one undoable change (a text layer added, text
    /// rewritten, pages changed): the comments stay on their pages, those of pages that are gone
    /// go with them.
    /// </summary>
    public void ReplaceBytes(byte[] bytes)
    {
        if (ReferenceEquals(bytes, _working)) return;
        PushUndo();
        SetWorking(bytes);
        MarkDirty();
    }

    /// <summary>Takes <paramref name="bytes"/> as the page content: the pages are sized (and added or dropped) to match it.</summary>
    private void SetWorking(byte[] bytes)
    {
        if (ReferenceEquals(bytes, _working)) return;
        _working = bytes;
        Renderer.Load(bytes, _layerFilter);
        int count = Renderer.PageCount;
        while (Pages.Count > count) Pages.RemoveAt(Pages.Count - 1);
        for (int i = 0; i < count; i++)
        {
            var size = Renderer.BasePageSizes[i];
            if (i < Pages.Count) Pages[i].Resize(size.Width, size.Height);
            else
            {
                var page = new PageViewModel(this, i, size.Width, size.Height);
                Hook(page);
                Pages.Add(page);
            }
        }
        CurrentPage = CurrentPage;
        Rights = DocumentFile.RightsOf(bytes);
        ReadLayers();
        RebuildDisplay();
        ShowBadges();
        OnPropertyChanged(nameof(WorkingBytesSnapshot));
    }

    /// <summary>The unsaved mark, and undo and redo, as they now stand.</summary>
    private void StateChanged()
    {
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(NeedsSaving));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    /// <summary>
    /// An independent copy of a comment, the same comment (same id) with its picture and layer
    /// state, as kept for undo.
    /// </summary>
    public static Annotation Clone(Annotation a)
    {
        var copy = AnnotationRoundTrip.FromData(AnnotationRoundTrip.ToData(a));
        copy.ImagePath = a.ImagePath;
        return copy;
    }

    /// <summary>A copy made to be pasted: a new comment of its own, with a new id and no name from the file.</summary>
    public static Annotation CopyOf(Annotation a)
    {
        var copy = Clone(a);
        copy.Id = Guid.NewGuid();
        (copy.ForeignName, copy.KeptBelow) = (null, null);
        copy.Created = DateTime.Now;
        return copy;
    }
}
