namespace TorbeNor.Services;

/// <summary>How comments are listed in the comments panel and the summary.</summary>
public static class CommentOrder
{
    /// <summary>The order: by page, by author, by date, or by kind.</summary>
    public enum Sort { Page, Author, Date, Kind }
}
