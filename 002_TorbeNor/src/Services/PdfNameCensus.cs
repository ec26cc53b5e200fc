using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Which PDF names an input can possibly contain.
///
/// Coverage is the question, not presence. A negative answer is only possible when the bytes are *complete*:
/// every object stream is accounted for. Object streams are inflated and searched. A stream this reader cannot
/// account for leaves the census incomplete, because "absent" only means something when everything that could
/// hold the name was looked in.
///
/// Only `Flate`-coded object streams without `DecodeParms` are read. A direct `/Length` is taken as the file gives
/// it. An indirect or missing one is answered by searching for the `endstream` keyword. The census is left
/// incomplete by a stream whose length runs past the end of the file, whose body does not inflate, or whose filter
/// chain the reader does not provide.
///
/// The reader does not parse objects. It scans for names, so a name written with `#` escapes is not seen.
///
/// Caching is per byte array: asking again about the same array returns the same census without re-scanning.
/// </summary>
internal sealed class PdfNameCensus
{
    /// <summary>
    /// The table holds each census only as long as its byte array is alive, so cached answers never
    /// keep a document in memory.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], PdfNameCensus> Cache = new();

    // Total inflated bytes beyond which the census gives up and reports itself incomplete.
    private const long MaxUnpacked = 256L << 20;

    private enum Filter { None, Flate, Unknown }

    private readonly byte[] _raw;
    private readonly List<byte[]> _unpacked = new();
    private HashSet<string>? _subtypes;

    /// <summary>Whether every stream was accounted for, so absence is an answer rather than a guess.</summary>
    public bool Complete { get; }

    /// <summary>Number of object streams found.</summary>
    public int ObjectStreams { get; }

    /// <summary>
    /// The key is the array instance, not its contents: an equal copy of the same file is scanned
    /// again.
    /// </summary>
    public static PdfNameCensus Of(byte[] bytes) => Cache.GetValue(bytes, static b => new PdfNameCensus(b));

    private PdfNameCensus(byte[] raw)
    {
        _raw = raw;
        // Completeness is fixed once here; every negative answer below depends on it and is false
        // whenever this is false.
        Complete = Unpack(raw, _unpacked, out var streams);
        ObjectStreams = streams;
    }

    /// <summary>
    /// True only when every byte that could hold the name was inspected and the name was not there.
    /// </summary>
    public bool CannotHave(string name) => Complete && !Contains(name);

    /// <summary>
    /// True only when every /Subtype in the file, in ordinary objects and in object streams, is known and none of
    /// them is the subtype asked about. A stream this reader cannot read leaves the census incomplete.
    /// </summary>
    public bool CannotHaveSubtype(string subtype) => Complete && !Subtypes().Contains(subtype);

    /// <summary>
    /// True only when the census is complete and none of <paramref name="subtypes"/> occurs.
    /// </summary>
    public bool CannotHaveAnySubtype(IEnumerable<string> subtypes)
    {
        if (!Complete)
        {
            return false;
        }

        var seen = Subtypes();
        // An empty subtypes sequence yields true for a complete census, since nothing asked about
        // can occur.
        return !subtypes.Any(seen.Contains);
    }

    /// <summary>Whether <paramref name="name"/> occurs as a name token: followed by a delimiter or the end.</summary>
    internal bool Contains(string name)
    {
        var needle = Encoding.ASCII.GetBytes(name);

        if (HasName(_raw, needle))
        {
            return true;
        }

        foreach (var stream in _unpacked)
        {
            if (HasName(stream, needle))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The /Subtype values found in the raw bytes and in the inflated object streams.
    /// </summary>
    internal IReadOnlySet<string> Subtypes()
    {
        // Built on first use and reused; a race may build the set twice, but only one result is
        // kept.
        return LazyInitializer.EnsureInitialized(ref _subtypes, () =>
        {
            var set = new HashSet<string>();
            ReadSubtypes(_raw, set);

            foreach (var stream in _unpacked)
            {
                ReadSubtypes(stream, set);
            }

            return set;
        });
    }

    /// <summary>
    /// PDF whitespace (NUL, tab, LF, FF, CR, space) plus the PDF delimiter characters; a name ends
    /// at any of these.
    /// </summary>
    private static bool IsDelimiter(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32 or (byte)'%' or (byte)'(' or (byte)')'
        or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';

    private static bool HasName(ReadOnlySpan<byte> hay, ReadOnlySpan<byte> name)
    {
        while (true)
        {
            // A hit followed by a regular character is a longer name sharing this prefix, e.g.
            // "/Sub" inside "/Subtype", so the search goes on.
            var at = hay.IndexOf(name);
            if (at < 0)
            {
                return false;
            }

            var after = at + name.Length;
            if (after == hay.Length || IsDelimiter(hay[after]))
            {
                return true;
            }

            // Restarting one byte past the hit, not past the whole needle, so an occurrence
            // overlapping the rejected one is still found.
            hay = hay[(at + 1)..];
        }
    }

    private static void ReadSubtypes(ReadOnlySpan<byte> hay, HashSet<string> into)
    {
        ReadOnlySpan<byte> prefix = "/Subtype"u8;
        while (true)
        {
            var at = hay.IndexOf(prefix);
            if (at < 0)
            {
                return;
            }

            hay = hay[(at + prefix.Length)..];
            // Rejects longer keys that begin with "/Subtype", such as "/SubtypeX".
            if (hay.Length == 0 || !IsDelimiter(hay[0]))
            {
                continue;
            }

            var slash = 0;
            // Only whitespace may sit between the key and its value; any other value, such as an
            // indirect reference, is skipped rather than recorded.
            for (; slash < hay.Length && hay[slash] is 0 or 9 or 10 or 12 or 13 or 32; slash++)
            {
            }

            if (slash >= hay.Length || hay[slash] != (byte)'/')
            {
                continue;
            }

            var end = slash + 1;
            for (; end < hay.Length && !IsDelimiter(hay[end]); end++)
            {
            }

            // A lone "/" is an empty name and is not recorded.
            if (end > slash + 1)
            {
                into.Add("/" + Encoding.ASCII.GetString(hay[(slash + 1)..end]));
            }
        }
    }

    /// <summary>
    /// Inflate every object stream this reader can read; <paramref name="streams"/> counts every `/ObjStm` name.
    /// Returns false when the set is incomplete (a stream this reader cannot show has no name in it).
    /// </summary>
    private static bool Unpack(byte[] raw, List<byte[]> into, out int streams)
    {
        streams = 0;
        long unpacked = 0;
        var at = 0;

        ReadOnlySpan<byte> keyword = "/ObjStm"u8;
        var buf = new byte[81920];
        using var scratch = new MemoryStream();
        while (true)
        {
            // Scanning resumes after each keyword, so every "/ObjStm" name token in the file is
            // counted once, even one inside a stream body.
            var hit = raw.AsSpan(at).IndexOf(keyword);
            if (hit < 0)
            {
                return true;
            }

            var keywordAt = at + hit;
            at = keywordAt + keyword.Length;
            // "/ObjStm" at the very end of the file still counts, since nothing follows it.
            if (at < raw.Length && !IsDelimiter(raw[at]))
            {
                continue;
            }

            streams++;
            // The remaining budget shrinks with each stream, so the 256 MiB limit applies to the
            // total over all streams, not to each one.
            if (!TryInflate(raw, keywordAt, MaxUnpacked - unpacked, buf, scratch, out var data))
            {
                return false;
            }

            unpacked += data.Length;
            // Empty bodies add nothing to search and are not kept.
            if (data.Length != 0)
            {
                into.Add(data);
            }
        }
    }

    private static bool TryInflate(byte[] raw, int at, long budget, byte[] buf, MemoryStream scratch, out byte[] data)
    {
        data = [];

        // The object header lies within a bounded window before the /ObjStm name, the stream keyword within one after it.
        var from = Math.Max(0, at - 4096);
        // "obj" is searched backwards so the nearest object header before the keyword is taken as
        // the start of the dictionary.
        var span = raw.AsSpan(from, at - from);
        var objAt = span.LastIndexOf("obj"u8);
        if (objAt < 0)
        {
            return false;
        }

        var dictStart = from + objAt + 3;
        // The window is clipped at the end of the file so a keyword near the end does not read
        // past the array.
        var streamAt = raw.AsSpan(at, Math.Min(4096, raw.Length - at)).IndexOf("stream"u8);
        if (streamAt < 0)
        {
            return false;
        }

        var keywordAt = at + streamAt;
        var dict = raw.AsSpan(dictStart, keywordAt - dictStart);

        // Skip the end-of-line after the stream keyword.
        var contentStart = keywordAt + 6;
        // CR, LF and CRLF after "stream" are each consumed once.
        if (contentStart < raw.Length && raw[contentStart] == '\r')
        {
            contentStart++;
        }

        if (contentStart < raw.Length && raw[contentStart] == '\n')
        {
            contentStart++;
        }

        // Predictor parameters would need decoding this reader does not do, so such a stream
        // leaves the census incomplete.
        if (HasName(dict, "/DecodeParms"u8) || HasName(dict, "/DP"u8))
        {
            return false;
        }

        var filter = FilterOf(dict);
        // With no /Filter the body is plain bytes already scanned in the raw search, so nothing is
        // added but the stream still counts as read.
        if (filter == Filter.None)
        {
            return true;
        }

        if (filter == Filter.Unknown)
        {
            return false;
        }

        var length = DirectLength(dict);
        if (length < 0)
        {
            // No direct length: the body ends at the next `endstream` keyword.
            length = SearchMissingDirectDictionaryLength();
            if (length < 0)
            {
                return false;
            }
        }

        // A stream that ends before its length says so is not a stream this census can show.
        if (length <= 0 || contentStart + (long)length > raw.Length)
        {
            return false;
        }

        try
        {
            // The body is a read-only view over the raw array, so nothing is copied before
            // inflating.
            using var body = new MemoryStream(raw, contentStart, length, writable: false);
            using var z = new ZLibStream(body, CompressionMode.Decompress);
            scratch.SetLength(0);
            int read;
            while ((read = z.Read(buf)) > 0)
            {
                scratch.Write(buf, 0, read);
                // The check runs after each chunk, so scratch may grow up to one buffer (80 KiB)
                // past the budget before giving up.
                if (scratch.Length > budget)
                {
                    return false;
                }
            }

            data = scratch.ToArray();
            return true;
        }
        catch
        {
            // A body that does not inflate leaves the census incomplete.
            return false;
        }

        int SearchMissingDirectDictionaryLength()
        {
            var endEntry = raw.AsSpan(contentStart).IndexOf("endstream"u8);
            // The offset is counted from the first body byte, so it equals the body length; any
            // line end before "endstream" stays in the body.
            return endEntry >= 0 ? endEntry : -1;
        }
    }

    private static Filter FilterOf(ReadOnlySpan<byte> dict)
    {
        var name = dict.IndexOf("/Filter"u8);
        if (name < 0)
        {
            return Filter.None;
        }

        var rest = dict[(name + "/Filter"u8.Length)..];
        var start = 0;
        while (start < rest.Length && rest[start] is 0 or 9 or 10 or 12 or 13 or 32)
        {
            start++;
        }

        if (start >= rest.Length)
        {
            return Filter.Unknown;
        }

        if (rest[start] == '/')
        {
            // A single name is read up to the next delimiter, so "/FlateDecode/Foo" yields
            // "FlateDecode".
            return IsFlate(ReadName(rest, start)) ? Filter.Flate : Filter.Unknown;
        }

        if (rest[start] != '[')
        {
            return Filter.Unknown;
        }

        // The first "]" after the key closes the array; arrays are not nested in a filter entry.
        var close = rest.IndexOf((byte)']');
        if (close < 0)
        {
            return Filter.Unknown;
        }

        // An array counts as Flate only when Flate is its one filter; a longer chain is a decoding this reader does not provide.
        var contents = rest[(start + 1)..close];
        var names = 0;
        var flate = false;
        for (var i = 0; i < contents.Length; i++)
        {
            if (contents[i] != '/')
            {
                continue;
            }

            names++;
            // Only the last name read is kept, which is enough because a Flate result is accepted
            // only when there is exactly one name.
            flate = IsFlate(ReadName(contents, i));
        }

        return names == 1 && flate ? Filter.Flate : Filter.Unknown;
    }

    private static string ReadName(ReadOnlySpan<byte> s, int slash)
    {
        var end = slash + 1;
        while (end < s.Length && !IsDelimiter(s[end]))
        {
            end++;
        }

        return Encoding.ASCII.GetString(s[(slash + 1)..end]);
    }

    /// <summary>The standard (`FlateDecode`) and abbreviated (`Fl`) names of the one decoder this census carries.</summary>
    private static bool IsFlate(string name) => name is "FlateDecode" or "Fl";

    /// <summary>
    /// A direct, non-negative `/Length` in the dictionary, or -1 when there is none.
    /// </summary>
    private static int DirectLength(ReadOnlySpan<byte> dict)
    {
        var at = dict.IndexOf("/Length"u8);
        if (at < 0)
        {
            return -1;
        }

        var rest = dict[(at + "/Length"u8.Length)..];
        var i = 0;
        while (i < rest.Length && rest[i] is 0 or 9 or 10 or 12 or 13 or 32)
        {
            i++;
        }

        long value = 0;
        var digits = 0;
        // At most 10 digits are read so the value fits in a long before the int range check; an
        // 11th digit is left unread.
        while (i < rest.Length && rest[i] is >= (byte)'0' and <= (byte)'9' && digits < 10)
        {
            value = value * 10 + (rest[i] - '0');
            i++;
            digits++;
        }

        if (digits == 0 || value > int.MaxValue)
        {
            return -1;
        }

        // `/Length 12 0 R` is indirect, not a direct length.
        var after = i;
        while (after < rest.Length && rest[after] is 0 or 9 or 10 or 12 or 13 or 32)
        {
            after++;
        }

        var genStart = after;
        while (after < rest.Length && rest[after] is >= (byte)'0' and <= (byte)'9')
        {
            after++;
        }

        // Only "number number R" is indirect; a single number followed by something else is taken
        // as a direct length.
        if (after > genStart)
        {
            while (after < rest.Length && rest[after] is 0 or 9 or 10 or 12 or 13 or 32)
            {
                after++;
            }

            if (after < rest.Length && rest[after] == (byte)'R')
            {
                return -1;
            }
        }

        return (int)value;
    }
}
