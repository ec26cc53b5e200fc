using TorbeNor.Models;

namespace TorbeNor.ViewModels;

/// <summary>
/// Comments added several at once (the marks of a text selection, a file's comments taken in)
/// and comments moved up or down a page's stack, each as one undoable change.
/// </summary>
public sealed partial class DocumentViewModel
{
    /// <summary>Puts the comments on the page as one undoable change, each on the default comment layer when it names none.</summary>
    public void AddAnnotations(PageViewModel page, IReadOnlyList<Annotation> added)
    {
        if (added.Count == 0) return;
        PushUndo();
        foreach (var a in added) Place(page, a);
        RebuildCommentLayers();
        MarkDirty();
    }

    /// <summary>
    /// Takes in comments read from elsewhere (by page index), as one undoable change; those the
    /// document already has (the same id) and those of pages it lacks are left out. How many came in.
    /// </summary>
    public int ImportComments(IReadOnlyDictionary<int, List<Annotation>> marks)
    {
        var have = Pages.SelectMany(p => p.Annotations).Select(a => a.Id).ToHashSet();
        var added = marks.Where(p => p.Key >= 0 && p.Key < Pages.Count)
            .SelectMany(p => p.Value.Where(a => have.Add(a.Id)).Select(a => (Page: Pages[p.Key], A: a))).ToList();
        if (added.Count == 0) return 0;
        PushUndo();
        foreach (var (page, a) in added) Place(page, a);
        RebuildCommentLayers();
        MarkDirty();
        return added.Count;
    }

    private void Place(PageViewModel page, Annotation a)
    {
        if (a.Layer == null && DefaultCommentLayer != null) a.Layer = DefaultCommentLayer;
        if (a.Layer != null && CommentLayers.FirstOrDefault(r => r.Name == a.Layer) is { } row)
        {
            a.LayerHidden = !row.IsVisible;
            a.Unpickable = row.IsLocked;
        }
        page.Annotations.Add(a);
    }

    /// <summary>The page's stack as it would be with the comments moved that way (bottom first).</summary>
    private static List<Annotation> Restacked(IReadOnlyList<Annotation> stack, IReadOnlyCollection<Annotation> which, Restack how)
    {
        var order = stack.ToList();
        var moving = order.Where(which.Contains).ToList();
        switch (how)
        {
            case Restack.Front: return [.. order.Except(moving), .. moving];
            case Restack.Back: return [.. moving, .. order.Except(moving)];
            case Restack.Forward:
                for (int i = order.Count - 2; i >= 0; i--)
                    if (which.Contains(order[i]) && !which.Contains(order[i + 1])) (order[i], order[i + 1]) = (order[i + 1], order[i]);
                return order;
            default:
                for (int i = 1; i < order.Count; i++)
                    if (which.Contains(order[i]) && !which.Contains(order[i - 1])) (order[i], order[i - 1]) = (order[i - 1], order[i]);
                return order;
        }
    }

    /// <summary>Whether moving the comments that way changes the page's stack.</summary>
    public bool CanRestack(PageViewModel page, IReadOnlyCollection<Annotation> which, Restack how)
        => !Restacked(page.Annotations, which, how).SequenceEqual(page.Annotations);

    /// <summary>Moves the comments to the top or bottom of the page's stack, or one step, as one undoable change.</summary>
    public void RestackComments(PageViewModel page, IReadOnlyCollection<Annotation> which, Restack how)
    {
        var order = Restacked(page.Annotations, which, how);
        if (order.SequenceEqual(page.Annotations)) return;
        PushUndo();
        // To the front is above what the file has that the editor leaves as it is (links, form
        // fields, …); to the back, below it.
        if (how is Restack.Front or Restack.Back)
            foreach (var a in which) a.KeptBelow = how == Restack.Front ? null : 0;
        for (int i = 0; i < order.Count; i++)
        {
            int at = page.Annotations.IndexOf(order[i]);
            if (at != i) page.Annotations.Move(at, i);
        }
        MarkDirty();
    }
}
