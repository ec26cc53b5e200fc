/*
 * Copies objects from a foreign PdfSharp document into a target document, and writes PDF values as
 * text through a callback. Into and ToText both walk references, dictionaries and arrays
 * recursively. Each takes a memo keyed by source object number, so every indirect dictionary or
 * array is copied or numbered once, however often it is referenced. Both walks skip /Parent and
 * /P. For a dictionary that carries a stream, both drop /Length. Direct turns PdfSharp's
 * object-wrapped scalars into plain values, and Name, Hex and Num format single tokens.
 */
using System.Globalization;
using System.Text;
using PdfItem = PdfSharp.Pdf.PdfItem;

namespace TorbeNor.Services;

/// <summary>
/// Deep copy of a foreign object into a target document, plus rendering of a value as PDF text.
/// </summary>
public static class PdfObjectCopy
{
    /// <summary>
    /// Dictionary keys that must never be followed when copying an object out of a foreign document.
    /// </summary>
    /// <remarks>
    /// Only keys whose walk is back-referential: following them turns one object into a copy of its entire
    /// parent subtree, fan-in included.
    /// </remarks>
    private static readonly HashSet<string> NotFollowed = new(StringComparer.Ordinal)
    {
        "/Parent", // page tree / resources fan-in
        "/P", // struct elements -> page tree
    };

    /// <summary>
    /// The caller owns the memo and should pass the same one for every item copied into one target;
    /// otherwise a source object reached from two items is copied twice.
    /// </summary>
    public static PdfItem Into(PdfSharp.Pdf.PdfDocument target, PdfItem item, Dictionary<int, PdfSharp.Pdf.Advanced.PdfReference> memo)
    {
        switch (item)
        {
            case PdfSharp.Pdf.Advanced.PdfReference r:
            {
                if (memo.TryGetValue(r.ObjectNumber, out var done))
                {
                    return done;
                }

                var value = r.Value;
                if (value is PdfSharp.Pdf.PdfDictionary d)
                {
                    var copy = new PdfSharp.Pdf.PdfDictionary(target);
                    target.Internals.AddObject(copy);
                    // The memo entry is written before CopyDict recurses, so an entry that leads
                    // back to this object resolves to the new reference instead of recursing
                    // without end.
                    memo[r.ObjectNumber] = copy.Reference;
                    CopyDict(target, d, copy, memo);
                    return copy.Reference;
                }

                if (value is PdfSharp.Pdf.PdfArray arr)
                {
                    var copy = new PdfSharp.Pdf.PdfArray(target);
                    target.Internals.AddObject(copy);
                    // As with dictionaries, the copy is memoised before its elements are walked,
                    // so an array that contains itself through a reference ends the recursion.
                    memo[r.ObjectNumber] = copy.Reference;
                    foreach (var e in arr.Elements)
                    {
                        copy.Elements.Add(Into(target, e, memo));
                    }

                    return copy.Reference;
                }

                // An indirect scalar is not memoised and is inlined as a direct value, so each
                // reference to it yields a separate direct copy.
                return Direct(value);
            }
            case PdfSharp.Pdf.PdfDictionary d:
            {
                // A direct dictionary stays direct in the target. It is not added as an object or
                // memoised, though its referenced children still go through the memo.
                var copy = new PdfSharp.Pdf.PdfDictionary(target);
                CopyDict(target, d, copy, memo);
                return copy;
            }
            case PdfSharp.Pdf.PdfArray arr:
            {
                var copy = new PdfSharp.Pdf.PdfArray(target);
                foreach (var e in arr.Elements)
                {
                    copy.Elements.Add(Into(target, e, memo));
                }

                return copy;
            }
            default:
                return Direct(item);
        }
    }

    private static void CopyDict(PdfSharp.Pdf.PdfDocument target, PdfSharp.Pdf.PdfDictionary src, PdfSharp.Pdf.PdfDictionary dst, Dictionary<int, PdfSharp.Pdf.Advanced.PdfReference> memo)
    {
        var hadStream = src.Stream is not null;
        foreach (var key in src.Elements.Keys)
        {
            if (NotFollowed.Contains(key))
            {
                continue;
            }

            if (hadStream && key == "/Length")
            {
                continue; // PdfSharp writes its own Length when the stream is recreated
            }

            // Entries whose value is null are left out of the copy.
            if (src.Elements[key] is { } v)
            {
                dst.Elements[key] = Into(target, v, memo);
            }
        }

        if (hadStream)
        {
            // The stream bytes are added after all entries, and Value is passed as it is, so a
            // /Filter copied above still describes them.
            dst.CreateStream(src.Stream!.Value);
        }
    }

    /// <summary>
    /// Maps each object-wrapped scalar to a fresh direct value of the same kind, and null to
    /// PdfNull. Any other item, including a dictionary or array, comes back as the same instance.
    /// </summary>
    private static PdfItem Direct(PdfItem v) => v switch
    {
        PdfSharp.Pdf.PdfIntegerObject io => new PdfSharp.Pdf.PdfInteger(io.Value),
        PdfSharp.Pdf.PdfLongIntegerObject lo => new PdfSharp.Pdf.PdfLongInteger(lo.Value),
        PdfSharp.Pdf.PdfRealObject ro => new PdfSharp.Pdf.PdfReal(ro.Value),
        PdfSharp.Pdf.PdfBooleanObject bo => new PdfSharp.Pdf.PdfBoolean(bo.Value),
        PdfSharp.Pdf.PdfNameObject no => new PdfSharp.Pdf.PdfName(no.Value),
        PdfSharp.Pdf.PdfStringObject so => new PdfSharp.Pdf.PdfString(so.Value),
        PdfSharp.Pdf.PdfNullObject => PdfSharp.Pdf.PdfNull.Value,
        null => PdfSharp.Pdf.PdfNull.Value,
        _ => v,
    };

    // -----------------------------------------------------------------------
    // Serialising a value as PDF text
    // -----------------------------------------------------------------------

    /// <summary>
    /// Render a value as PDF object text. Indirect dictionaries and arrays are handed to
    /// <paramref name="emit"/> as their own numbered objects and referenced; other indirect values are
    /// written inline.
    /// </summary>
    public static string ToText(PdfItem item, ref int next, Action<int, string> emit, Dictionary<int, int> memo)
    {
        // next is the next free output object number, and it is advanced for each emitted object.
        // For example, with next at 5, the first reference to a dictionary becomes object 5, next
        // becomes 6, and the text reads "5 0 R".
        var sb = new StringBuilder();
        Write(sb, item, ref next, emit, memo);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, PdfItem? item, ref int next, Action<int, string> emit, Dictionary<int, int> memo)
    {
        switch (item)
        {
            case null or PdfSharp.Pdf.PdfNull or PdfSharp.Pdf.PdfNullObject:
                sb.Append("null");
                break;
            case PdfSharp.Pdf.Advanced.PdfReference r:
            {
                if (!memo.TryGetValue(r.ObjectNumber, out var num))
                {
                    var o = r.Value;
                    var complex = o is PdfSharp.Pdf.PdfDictionary || o is PdfSharp.Pdf.PdfArray;
                    if (!complex)
                    {
                        // Indirect scalars get no number and no memo entry, so every reference to
                        // one writes its value inline again.
                        Write(sb, Direct(o), ref next, emit, memo);
                        break;
                    }

                    // The number is taken and memoised before the body is written, so a nested
                    // reference back to this object writes "num 0 R". Objects reached from the
                    // body are emitted before this one.
                    num = next++;
                    memo[r.ObjectNumber] = num;
                    var body = new StringBuilder();
                    Write(body, o, ref next, emit, memo);
                    emit(num, $"{num} 0 obj\n{body}\nendobj\n");
                }

                sb.Append(num).Append(" 0 R");
                break;
            }
            case PdfSharp.Pdf.PdfDictionary d:
            {
                var hasStream = d.Stream is not null;
                sb.Append("<<");
                foreach (var key in d.Elements.Keys)
                {
                    // Uses the same keys to skip as the copy walk, so the text and the copied
                    // objects leave out the same entries.
                    if (NotFollowed.Contains(key) || (hasStream && key == "/Length"))
                    {
                        continue;
                    }

                    sb.Append(' ').Append(Name(key)).Append(' ');
                    Write(sb, d.Elements[key], ref next, emit, memo);
                }

                if (hasStream)
                {
                    // The other entries, filters included, stay as they are; /Length is recomputed from the bytes written.
                    var body = d.Stream!.Value;
                    // Latin-1 maps each byte to one char, so /Length equals the character count.
                    // The bytes survive only if the caller writes the result back as Latin-1.
                    sb.Append(" /Length ").Append(body.Length).Append(" >>\nstream\n").Append(Encoding.Latin1.GetString(body)).Append("\nendstream");
                }
                else
                {
                    sb.Append(" >>");
                }

                break;
            }
            case PdfSharp.Pdf.PdfArray a:
                sb.Append('[');
                for (var i = 0; i < a.Elements.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(' ');
                    }

                    Write(sb, a.Elements[i], ref next, emit, memo);
                }

                sb.Append(']');
                break;
            case PdfSharp.Pdf.PdfName nm:
                sb.Append(Name(nm.Value));
                break;
            case PdfSharp.Pdf.PdfNameObject no:
                sb.Append(Name(no.Value));
                break;
            case PdfSharp.Pdf.PdfInteger iv:
                sb.Append(iv.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case PdfSharp.Pdf.PdfLongInteger lv:
                sb.Append(lv.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case PdfSharp.Pdf.PdfReal rv:
                sb.Append(Num(rv.Value));
                break;
            case PdfSharp.Pdf.PdfBoolean b:
                sb.Append(b.Value ? "true" : "false");
                break;
            case PdfSharp.Pdf.PdfString s:
                // Every string is written in hex form, so no literal-string escaping is needed.
                sb.Append(Hex(s.Value));
                break;
            case PdfSharp.Pdf.PdfIntegerObject or PdfSharp.Pdf.PdfLongIntegerObject or PdfSharp.Pdf.PdfRealObject
                or PdfSharp.Pdf.PdfBooleanObject or PdfSharp.Pdf.PdfStringObject:
                Write(sb, Direct(item), ref next, emit, memo);
                break;
            // Item kinds not matched above are written as null.
            default:
                sb.Append("null");
                break;
        }
    }

    /// <summary>
    /// Values within 1e-9 of zero print as "0". Otherwise the value is rounded to six decimals with
    /// trailing zeros dropped, for example 2.5 gives "2.5" and 1.00000001 gives "1".
    /// </summary>
    internal static string Num(double v) => (Math.Abs(v) < 1e-9 ? 0 : v).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// A name token: UTF-8 bytes outside the printable range, and the delimiters and `#`, written as `#xx`.
    /// </summary>
    internal static string Name(string value)
    {
        // A leading slash is stripped, so "/Type" and "Type" both give "/Type". For example, "A B"
        // becomes "/A#20B", and "é" becomes "/#C3#A9" from its two UTF-8 bytes.
        var sb = new StringBuilder("/");
        var bare = value.StartsWith('/') ? value[1..] : value;
        foreach (var b in Encoding.UTF8.GetBytes(bare))
        {
            var escape = b < 33 || b > 126 || b is (byte)'#' or (byte)'%' or (byte)'(' or (byte)')' or (byte)'/'
                or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';
            if (escape)
            {
                sb.Append('#').Append(b.ToString("X2"));
            }
            else
            {
                sb.Append((char)b);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// A string as a PDF hex string: UTF-16BE with a byte-order mark when any character lies outside Latin-1,
    /// the Latin-1 bytes otherwise.
    /// </summary>
    internal static string Hex(string value)
    {
        // A single character above 0xFF switches the whole string to UTF-16BE after FE FF.
        // Otherwise each character is cast straight to one byte, so "Ab" gives "<4162>".
        var useHex = value.Any(c => c > 0xFF);
        byte[] bytes = useHex
            ? [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(value)]
            : value.Select(c => (byte)c).ToArray();
        // Convert.ToHexString emits uppercase digits with no separators.
        return "<" + Convert.ToHexString(bytes) + ">";
    }
}
