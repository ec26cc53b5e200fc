using TorbeNor.Models;

namespace TorbeNor.ViewModels;

/// <summary>One row of the comments list: a comment and its page.</summary>
public sealed record CommentListItem(Annotation Ann, PageViewModel Page)
{
    /// <summary>Its layer is hidden: the row stays listed but takes no selection.</summary>
    public bool IsHidden => Ann.LayerHidden;
    public string? Layer => Ann.Layer;
}
