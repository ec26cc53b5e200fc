namespace TorbeNor.ViewModels;

/// <summary>
/// WithChildren is numbered 0, so an unset value removes the whole subtree.
/// </summary>
public enum BookmarkDelete
{
    /// <summary>The bookmark and every bookmark under it.</summary>
    WithChildren,
    /// <summary>Only the bookmark; its children stay.</summary>
    RetainChildren,
    /// <summary>The children only.</summary>
    OnlyChildren,
}

public enum CommentCategory { Shape, Line, Text, Markup, Note, Picture, Drawing, Other }
