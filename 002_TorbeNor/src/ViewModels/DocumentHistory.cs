namespace TorbeNor.ViewModels;

/// <summary>
/// The undo and redo steps of one open document, and whether it differs from what was last saved.
/// A step is the whole state from before a change (<typeparamref name="T"/>), pushed before the
/// change is made; each state carries a version, so undoing back to the saved one makes the
/// document clean again.
/// </summary>
public sealed class DocumentHistory<T> where T : class
{
    private readonly LinkedList<(T State, long Version)> _undo = new();
    private readonly Stack<(T State, long Version)> _redo = new();
    private long _version, _saved, _issued;

    /// <param name="limit">The most undo steps kept; the oldest go first.</param>
    public DocumentHistory(int limit = 100) => Limit = Math.Max(1, limit);

    public int Limit { get; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The state shown is not the one last saved (or opened).</summary>
    public bool IsDirty => _version != _saved;

    /// <summary>Records <paramref name="before"/> as the state to undo back to; what could be redone is gone.</summary>
    public void Push(T before)
    {
        _undo.AddLast((before, _version));
        if (_undo.Count > Limit) _undo.RemoveFirst();
        _redo.Clear();
        _version = ++_issued;
    }

    /// <summary>A change with no undo step of its own: the state is new all the same.</summary>
    public void MarkDirty() => _version = ++_issued;

    /// <summary>The state to go back to, with <paramref name="current"/> kept for redo; null when there is none.</summary>
    public T? Undo(T current)
    {
        if (_undo.Last is not { } last) return null;
        _undo.RemoveLast();
        _redo.Push((current, _version));
        _version = last.Value.Version;
        return last.Value.State;
    }

    /// <summary>The state an undo left, with <paramref name="current"/> kept for undo; null when there is none.</summary>
    public T? Redo(T current)
    {
        if (!_redo.TryPop(out var next)) return null;
        _undo.AddLast((current, _version));
        _version = next.Version;
        return next.State;
    }

    /// <summary>The state shown is now the saved one.</summary>
    public void MarkSaved() => _saved = _version;

    /// <summary>Forgets every step; the state shown stays as it is, saved or not.</summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
