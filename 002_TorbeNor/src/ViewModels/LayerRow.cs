using TorbeNor.Mvvm;
namespace TorbeNor.ViewModels;
public sealed class LayerRow : ObservableObject
{
    readonly DocumentViewModel _owner;
    bool? _visible;
    public LayerRow(DocumentViewModel owner, string name, int depth,
        System.Collections.Generic.IReadOnlyList<int> indices, bool? visible,
        bool locked,
        System.Collections.Generic.IReadOnlyList<int>? pages = null)
    {
        _owner = owner; Name = name; Depth = depth; Indices = indices;
        _visible = visible; Locked = locked;
        Pages = pages ?? [];
    }
    /// <summary>
    /// Pages that actually carry content on this layer — a layer can be registered on
    /// a page without any BDC content in it (a Photoshop export headline); listing
    /// those as "on 1 page" is misleading. Feeds the footer count and the per-page
    /// chip filter.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<int> Pages { get; }
    /// <summary>
    /// True for a folder/leaf that no page draws content on — a Photoshop header OCG,
    /// or a designer layer hidden since the export. Toggling it never changes the
    /// render, so the panel dims it to lead the eye to the toggles that matter.
    /// </summary>
    public bool IsEmptyLayer => !IsLabel && Pages.Count == 0;
    /// <summary>Second line: pages and, for a merged group, the number of merged layers.</summary>
    public string Meta => IsLabel ? ""
        : Pages.Count == 0 ? Loc.Instance["ly.meta.none"]
        : (Indices.Count > 1 ? $"×{Indices.Count} · " : "") + string.Format(Loc.Instance["ly.meta.pages"], Pages.Count);
    public string Name { get; }
    public int Depth { get; }
    public System.Collections.Generic.IReadOnlyList<int> Indices { get; }
    public bool IsLabel => Indices.Count == 0;
    public bool Locked { get; }            // Printing role: render is always on, no effect
    public bool CanToggle => !Locked && !IsLabel;
    public int Count => Indices.Count;
    public bool ShowCount => Indices.Count > 1;
    /// <summary>
    /// Each nesting level indents by 14 units; depth 2 gives a left margin of 28.
    /// </summary>
    public System.Windows.Thickness Indent => new(Depth * 14, 0, 0, 0);
    public bool? IsVisible
    {
        get => _visible;
        set
        {
            bool v = value ?? true;
            // A null from a three-state toggle is taken as shown; labels, locked rows and
            // unchanged values stop here, so no change event fires and the document is left
            // untouched.
            if (IsLabel || Locked || _visible == v) return;
            _visible = v;
            OnPropertyChanged(nameof(IsVisible));
            // The event is raised before the document is updated, so the switch reflects the click
            // even if applying it to the document takes time.
            _owner.SetLayersVisible(Indices, v);
        }
    }
    internal void Refresh(bool? visible)
    {
        // Unlike the setter, this keeps null so a mixed group can show as partly visible, and it
        // never writes back to the document, which avoids a loop with SetLayersVisible.
        if (_visible != visible) { _visible = visible; OnPropertyChanged(nameof(IsVisible)); }
    }
}
