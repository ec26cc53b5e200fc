namespace TorbeNor.Services;

/// <summary>The exports' checks on a page's own text layer.</summary>
public static partial class ExportService
{
    /// <summary>
    /// True when a text layer looks as if it came through a damaged character map: characters from the
    /// private use area or the replacement character, or Thai words with Latin letters inside them (a Thai
    /// font's marks and punctuation mapped onto Latin) in one Thai word of ten or more.
    /// </summary>
    public static bool TextLayerLooksDamaged(string text)
    {
        int thaiWords = 0, mixed = 0;
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (word.Any(c => c == '\uFFFD' || c is >= '\uE000' and <= '\uF8FF')) return true;
            if (!word.Any(c => c is >= '\u0E01' and <= '\u0E5B')) continue;
            thaiWords++;
            if (word.Any(char.IsAsciiLetter)) mixed++;
        }
        return thaiWords > 0 && mixed * 10 >= thaiWords;
    }
}
