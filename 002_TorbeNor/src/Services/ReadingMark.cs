namespace TorbeNor.Services;

/// <summary>One remembered file in <see cref="ReadingMarks"/>: where it was left, how it pairs in book mode, its pinned pages.</summary>
public sealed class ReadingMark
{
    public string Path { get; set; } = "";
    public int LastPage { get; set; }
    /// <summary>Pages shown alone before the pairs begin (1 = a cover on its own).</summary>
    public int LeadSingles { get; set; } = BookPairing.Book.Lead;
    public bool RightToLeft { get; set; }
    /// <summary>Pinned pages, ascending.</summary>
    public List<int> Pinned { get; set; } = new();
}

/// <summary>How book mode pairs pages: <paramref name="Lead"/> single pages first, then two a spread in <paramref name="Direction"/>.</summary>
public sealed record BookPairing(int Lead, ReadingDirection Direction)
{
    /// <summary>A printed book: the cover alone, then spreads left to right.</summary>
    public static readonly BookPairing Book = new(1, ReadingDirection.LeftToRight);

    public bool LeftToRight => Direction == ReadingDirection.LeftToRight;
}
