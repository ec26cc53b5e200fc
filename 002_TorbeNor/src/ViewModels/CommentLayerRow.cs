/*
 * Wraps one comment layer for binding, holding its name, visibility, lock, default flag and
 * comment count. The public setters push changes back to the owning DocumentViewModel. The
 * internal Quietly setters only raise change notifications, so the owner can sync rows without
 * re-entering itself.
 */
using TorbeNor.Mvvm;

namespace TorbeNor.ViewModels;

/// <summary>Yorum katmanı satırı: katmanın görünür/kilitli/varsayılan durumu ve yorum sayısı.</summary>
public sealed class CommentLayerRow : ObservableObject
{
    private readonly DocumentViewModel _owner;
    private string _name;
    private bool _locked;
    private int _count;
    private bool _isDefault;
    private bool _visible = true;

    public CommentLayerRow(DocumentViewModel owner, string name) { _owner = owner; _name = name; }

    public string Name { get => _name; internal set => SetProperty(ref _name, value); }

    public bool IsVisible
    {
        get => _visible;
        set { if (SetProperty(ref _visible, value)) _owner.ApplyCommentLayerState(this); }
    }
    /// <summary>
    /// Updates the field and raises IsVisible without calling ApplyCommentLayerState, avoiding a
    /// loop when the owner pushes state in.
    /// </summary>
    internal void SetVisibleQuietly(bool v) { if (_visible != v) { _visible = v; OnPropertyChanged(nameof(IsVisible)); } }

    public bool IsLocked
    {
        get => _locked;
        // Unlike visibility, a lock change also marks the document dirty.
        set { if (SetProperty(ref _locked, value)) { _owner.ApplyCommentLayerState(this); _owner.MarkDirty(); } }
    }
    internal void SetLockedQuietly(bool v) { if (_locked != v) { _locked = v; OnPropertyChanged(nameof(IsLocked)); } }

    /// <summary>
    /// Meta is built from Count, so a Count change must also notify Meta.
    /// </summary>
    public int Count { get => _count; internal set { if (SetProperty(ref _count, value)) OnPropertyChanged(nameof(Meta)); } }
    public string Meta => string.Format(Loc.Instance["cl.meta"], _count);

    public bool IsDefault
    {
        get => _isDefault;
        set
        {
            // True stores this name as the owner's default; false clears the owner's default only
            // while it still names this layer.
            if (SetProperty(ref _isDefault, value) && value) _owner.DefaultCommentLayer = _name;
            else if (!value && _owner.DefaultCommentLayer == _name) _owner.DefaultCommentLayer = null;
        }
    }
    internal void SetDefaultQuietly(bool v) { if (_isDefault != v) { _isDefault = v; OnPropertyChanged(nameof(IsDefault)); } }
}
