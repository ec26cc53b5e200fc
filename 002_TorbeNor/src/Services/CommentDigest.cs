using System.Globalization;
using System.Text;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// The page's comments as text, in two dialects from the one list.
///
/// Markdown is a blockquote section with each note headed by its
/// kind, author and date in bold. Plain is an indented list of the
/// same notes.
/// </summary>
public static class CommentDigest
{
    /// <summary>True if the note says something worth passing along.</summary>
    public static bool Speaks(Annotation a)
        => !string.IsNullOrWhiteSpace(a.Text)
           && a.Kind is not AnnotationKind.CropPreview and not AnnotationKind.SignaturePreview;

    /// <summary>
    /// True if the note's own words are on the page itself. Only a typed
    /// note draws its words on the page.
    /// </summary>
    public static bool DrawsItsOwnText(Annotation a) => a.Kind == AnnotationKind.FreeText;

    /// <summary>
    /// The words that ride on the page, one line per note, with a note's
    /// own line breaks turned into spaces.
    /// </summary>
    public static string TypedOnPage(IReadOnlyList<Annotation> annotations)
    {
        // Breaks inside a note are flattened so each note is exactly one line of the joined
        // result.
        var words = annotations
            .Where(a => Speaks(a) && DrawsItsOwnText(a))
            .Select(a => a.Text.Trim().Replace("\r\n", " ").Replace('\n', ' '))
            .Where(t => t.Length > 0);
        return string.Join('\n', words);
    }

    /// <summary>Who wrote a note on this machine — the user's own
    /// identity, or a reply's own.</summary>
    public static string Author(Annotation a)
        => string.IsNullOrWhiteSpace(a.ForeignAuthor) ? IdentityService.AuthorName : a.ForeignAuthor!;

    /// <summary>The notes as plain indented lines. Empty when the page
    /// says nothing worth passing along.</summary>
    public static string Plain(IReadOnlyList<Annotation> annotations, int pageNumber)
    {
        var notes = annotations.Where(Speaks).ToList();
        // An empty string, not a bare heading, when nothing speaks, so callers can skip the
        // section.
        if (notes.Count == 0) return "";

        var sb = new StringBuilder();
        sb.Append(string.Format(Mvvm.Loc.Instance["cmt.onpage"], pageNumber)).Append('\n');
        foreach (var a in notes)
        {
            sb.Append("  - ").Append(Head(a)).Append('\n')
              .Append("    ").Append(a.Text.Trim().Replace("\n", "\n    ")).Append('\n');
        }
        // TrimEnd drops the final newline so callers control spacing between sections.
        return sb.ToString().TrimEnd();
    }

    /// <summary>The markdown blockquote a chat UI renders natively.
    /// <paramref name="pageAlreadyShows"/> drops the notes whose words
    /// the page itself already shows.</summary>
    public static string Markdown(IReadOnlyList<Annotation> annotations, int pageNumber,
        bool pageAlreadyShows = false)
    {
        // With pageAlreadyShows set, typed notes are dropped because their words already travel
        // with the page text, which would otherwise repeat them.
        var notes = annotations.Where(a => Speaks(a)
            && !(pageAlreadyShows && DrawsItsOwnText(a))).ToList();
        if (notes.Count == 0) return "";

        var sb = new StringBuilder();
        // The lone ">" line keeps a blank line between heading and list without leaving the quote.
        sb.Append("> **")
          .Append(string.Format(Mvvm.Loc.Instance["cmt.onpage"], pageNumber)).Append("**\n>\n");
        foreach (var a in notes)
        {
            sb.Append("> - **").Append(Head(a)).Append("**\n");
            // Carriage returns are stripped before splitting so no quoted line ends in a stray \r,
            // and every line gets its own "> " prefix so a multi-line note stays inside the
            // blockquote.
            foreach (var line in a.Text.Trim().Replace("\r\n", "\n").Split('\n'))
                sb.Append(">   ").Append(line).Append('\n');
        }
        // Same as Plain: no trailing newline after the last quoted line.
        return sb.ToString().TrimEnd();
    }

    // kind — author · date
    private static string Head(Annotation a)
        => $"{AnnotationNames.Of(a)} — {Author(a)} · "
           + $"{a.Created.ToString("d MMM yyyy", CultureInfo.CurrentCulture)}";
}
