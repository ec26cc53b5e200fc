namespace TorbeNor.Services;

/// <summary>
/// Which page objects the layers switched off hide. Built from a document's layer map
/// (<see cref="PdfLayers.ReadMap"/>) and the /OCGs indices turned off; an object is hidden when
/// one of its /OC marks names a layer whose every layer of that name on the page is off.
/// Membership dictionaries (/OCMD) carry no name PDFium can report, so their objects stay shown.
/// </summary>
public sealed class LayerFilter
{
    private readonly IReadOnlyList<PdfLayers.PageLayers> _pages;
    private readonly HashSet<int> _hidden;

    public LayerFilter(IReadOnlyList<PdfLayers.PageLayers> pages, IEnumerable<int> hidden)
    {
        _pages = pages;
        _hidden = [.. hidden];
    }

    /// <summary>Nothing is switched off.</summary>
    public bool IsEmpty => _hidden.Count == 0;

    /// <summary>True when a layer the page names is off, so its objects need asking.</summary>
    public bool PageMayHide(int index) =>
        !IsEmpty && (uint)index < (uint)_pages.Count && _pages[index].ByName.Values.Any(HidesAll);

    private bool HidesAll(List<int> layers) => layers.Count > 0 && layers.All(_hidden.Contains);

    /// <summary>True when the PDFium page object <paramref name="obj"/> of page
    /// <paramref name="index"/> sits in a layer that is off.</summary>
    public bool Hides(int index, nint obj)
    {
        if (!PageMayHide(index)) return false;
        var byName = _pages[index].ByName;
        return PdfiumNative.LayerNamesOf(obj).Any(name => byName.TryGetValue(name.Trim(), out var layers) && HidesAll(layers));
    }
}
