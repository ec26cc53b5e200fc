using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>The pages a page command works on, as <see cref="PageScopePicker"/> offers them.</summary>
public enum PageScopeKind { Current, All, Selected, Range }

/// <summary>
/// The one "which pages?" choice of a page dialog (the picker's data): the page in view, every
/// page, the pages picked among the thumbnails, or the pages typed ("1-3, 5").
/// </summary>
public sealed class PageScope
{
    public PageScopeKind Kind { get; set; }

    /// <summary>The pages typed, for <see cref="PageScopeKind.Range"/>.</summary>
    public string Range { get; set; } = "";

    /// <summary>The pages chosen, from 0 and in order, of <paramref name="pageCount"/>; empty when the range names none.</summary>
    public List<int> Pages(int pageCount, int current, IReadOnlyCollection<int> selected) => Kind switch
    {
        PageScopeKind.All => Enumerable.Range(0, pageCount).ToList(),
        PageScopeKind.Selected => selected.Where(i => i >= 0 && i < pageCount).Distinct().Order().ToList(),
        PageScopeKind.Range => PageRange.Parse(Range, pageCount),
        _ => current >= 0 && current < pageCount ? [current] : [],
    };
}
