namespace TorbeNor.Services;

/// <summary>
/// Reads the top-level entries of a PDF dictionary written as text, so an object can be
/// rewritten with one entry changed and every other value kept byte for byte.
/// </summary>
public static class PdfDictText
{
    /// <summary>
    /// The entries of the first dictionary in <paramref name="dict"/>, in order: each key with
    /// its "/" and its value as written (a nested dictionary, array, string, name, number or
    /// "N G R" reference). Empty when there is no dictionary.
    /// </summary>
    public static List<(string Key, string Value)> Entries(string dict)
    {
        var list = new List<(string, string)>();
        int i = dict.IndexOf("<<", StringComparison.Ordinal);
        if (i < 0) return list;
        i += 2;
        while (true)
        {
            i = Skip(dict, i);
            if (i >= dict.Length || dict[i] != '/') break;   // ">>" or something unreadable ends it
            int keyStart = i++;
            while (i < dict.Length && !IsDelimiter(dict[i])) i++;
            string key = dict[keyStart..i];
            int valueStart = Skip(dict, i);
            int valueEnd = ValueEnd(dict, valueStart);
            if (valueEnd <= valueStart) break;
            list.Add((key, dict[valueStart..valueEnd].Trim()));
            i = valueEnd;
        }
        return list;
    }

    /// <summary>The items of an array written as text, each as written; a lone value counts as one item.</summary>
    public static List<string> Items(string? array)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(array)) return list;
        int i = Skip(array, 0);
        if (array[i] != '[') { list.Add(array.Trim()); return list; }
        i++;
        while (true)
        {
            i = Skip(array, i);
            if (i >= array.Length || array[i] == ']') break;
            int end = ValueEnd(array, i);
            if (end <= i) break;
            list.Add(array[i..end].Trim());
            i = end;
        }
        return list;
    }

    /// <summary>One dictionary written back from its entries.</summary>
    public static string Write(IEnumerable<(string Key, string Value)> entries)
        => "<<\n" + string.Join("\n", entries.Select(p => p.Key + " " + p.Value)) + "\n>>";

    /// <summary>The value of <paramref name="key"/>, or null.</summary>
    public static string? Get(string dict, string key)
        => Entries(dict).Where(p => p.Key == key).Select(p => p.Value).LastOrDefault();

    static int Skip(string s, int i)
    {
        while (i < s.Length)
        {
            if (RevisionHistory.IsWhitespace(s[i])) i++;
            // A comment runs to the end of its line.
            else if (s[i] == '%') { while (i < s.Length && s[i] is not ('\n' or '\r')) i++; }
            else break;
        }
        return i;
    }

    static bool IsDelimiter(char c)
        => RevisionHistory.IsWhitespace(c) || c is '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%';

    /// <summary>Where the value that starts at <paramref name="i"/> ends.</summary>
    static int ValueEnd(string s, int i)
    {
        if (i >= s.Length) return i;
        char c = s[i];
        if (c == '/')
        {
            i++;
            while (i < s.Length && !IsDelimiter(s[i])) i++;
            return i;
        }
        if (c == '(') return StringEnd<char>(s, i);
        if (c == '<' && i + 1 < s.Length && s[i + 1] != '<')
        {
            int e = s.IndexOf('>', i);
            return e < 0 ? s.Length : e + 1;
        }
        if (c == '[' || c == '<')
        {
            // Arrays and dictionaries nest; strings inside may hold brackets of their own.
            int depth = 0;
            while (i < s.Length)
            {
                char d = s[i];
                if (d == '(') { i = StringEnd<char>(s, i); continue; }
                if (d == '%') { i = Skip(s, i); continue; }
                if (d == '[' || (d == '<' && i + 1 < s.Length && s[i + 1] == '<')) { depth++; i += d == '[' ? 1 : 2; }
                else if (d == ']' || (d == '>' && i + 1 < s.Length && s[i + 1] == '>')) { depth--; i += d == ']' ? 1 : 2; }
                else if (d == '<') { int e = s.IndexOf('>', i); i = e < 0 ? s.Length : e + 1; }
                else i++;
                if (depth == 0) return i;
            }
            return i;
        }
        // A number, true, false or null; two numbers followed by R make a reference.
        int end = i;
        while (end < s.Length && !IsDelimiter(s[end])) end++;
        var m = System.Text.RegularExpressions.Regex.Match(s[i..], @"^\d+\s+\d+\s+R\b");
        return m.Success ? i + m.Length : end;
    }

    /// <summary>The end of the literal string starting at <paramref name="i"/>, in text or in content bytes.</summary>
    internal static int StringEnd<T>(ReadOnlySpan<T> s, int i) where T : System.Numerics.IBinaryInteger<T>
    {
        int depth = 0;
        for (; i < s.Length; i++)
        {
            if (s[i] == T.CreateTruncating('\\')) { i++; continue; }
            if (s[i] == T.CreateTruncating('(')) depth++;
            else if (s[i] == T.CreateTruncating(')') && --depth == 0) return i + 1;
        }
        return s.Length;
    }
}
