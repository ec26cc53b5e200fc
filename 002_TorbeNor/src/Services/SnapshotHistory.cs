namespace TorbeNor.Services;

/// <summary>
/// Undo and redo over whole snapshots of some state. Each change pushes the state as it stands
/// after it, so the newest entry is the present; undo steps back to the entry before it and redo
/// forward again. A push after an undo drops the steps that could have been redone. At most
/// <c>capacity</c> snapshots are kept; the oldest go first.
/// </summary>
public sealed class SnapshotHistory<T>(int capacity)
{
    private readonly List<T> _steps = [];
    private int _at = -1;   // the present snapshot

    public bool CanUndo => _at > 0;
    public bool CanRedo => _at < _steps.Count - 1;

    public void Push(T state)
    {
        _steps.RemoveRange(_at + 1, _steps.Count - _at - 1);
        _steps.Add(state);
        if (_steps.Count > Math.Max(1, capacity)) _steps.RemoveAt(0);
        _at = _steps.Count - 1;
    }

    /// <summary>The snapshot before the present one, which becomes the present.</summary>
    public T Undo() => CanUndo ? _steps[--_at] : throw new InvalidOperationException("Nothing to undo.");

    /// <summary>The snapshot after the present one, which becomes the present.</summary>
    public T Redo() => CanRedo ? _steps[++_at] : throw new InvalidOperationException("Nothing to redo.");

    public void Clear()
    {
        _steps.Clear();
        _at = -1;
    }
}
