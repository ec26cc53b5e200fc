/*
 * Rewrites PDFs from one print driver so that lines it stroked at width 0.5 are stroked at width
 * 0. Thin opens the document, walks each page's content streams and form XObjects, and hands each
 * to ThinStream. ThinStream runs the byte-level scanner ThinContent and stores any changed content
 * deflated. ThinContent tokenises just enough of the content syntax to find a number directly
 * followed by the w operator, skipping strings, arrays, dictionaries, hex strings and inline
 * images whole. Any failure along the way returns the input bytes unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace TorbeNor.Services;

public static class PrintedLines
{
    /// <summary>
    /// Thin returns a document untouched when its Info Producer differs from this exact string.
    /// </summary>
    public const string MicrosoftPrintToPdf = "Microsoft: Print To PDF";
    /// <summary>
    /// Only a w operand equal to this value is replaced: 0.5, 0.50 and .5 all parse to it, while
    /// 0.25 or 1 do not.
    /// </summary>
    const double DriverThinnest = 0.5;

    public static byte[] Thin(byte[] pdf)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
            if (doc.Info.Producer != MicrosoftPrintToPdf) return pdf;

            int thinned = 0;
            // Reference equality means a stream reached from several pages, or as both content and
            // form, is rewritten and counted once.
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var page in doc.Pages)
            {
                foreach (var s in ContentStreams(page))
                    thinned += ThinStream(s, seen);

                foreach (var f in Forms(page))
                    thinned += ThinStream(f, seen);
            }

            // When nothing matched, the original bytes are returned rather than a re-saved copy.
            if (thinned == 0) return pdf;

            // An existing Creator is kept; the name is filled in only when it is blank.
            if (string.IsNullOrEmpty(doc.Info.Creator))
                doc.Info.Creator = "torbeNor Printer";

            using var ms = new MemoryStream();
            doc.Save(ms, false);
            return XmpTextFix.Apply(ms.ToArray());
        }
        catch { return pdf; }
    }

    static IEnumerable<PdfDictionary> ContentStreams(PdfPage page)
    {
        // /Contents may be a reference, a single stream dictionary, or an array of streams or
        // references to them; any other shape yields nothing.
        var c = page.Elements["/Contents"];
        if (c is PdfReference reference) c = reference.Value;
        if (c is PdfDictionary s && s.Stream is not null) { yield return s; yield break; }

        if (c is not PdfArray array) yield break;

        foreach (var item in array.Elements)
        {
            var r = item as PdfReference;
            var d = (r?.Value ?? item) as PdfDictionary;
            if (d?.Stream is not null) yield return d;
        }
    }

    static IEnumerable<PdfDictionary> Forms(PdfPage page)
    {
        var resources = page.Elements.GetDictionary("/Resources");
        var xobjects = resources?.Elements.GetDictionary("/XObject");
        if (xobjects is null) yield break;

        foreach (string key in xobjects.Elements.Keys)
        {
            var r = xobjects.Elements[key] as PdfReference;
            var d = (r?.Value ?? xobjects.Elements[key]) as PdfDictionary;
            // Only form XObjects carry content that can hold w operators, so images are passed
            // over; only the page's own /XObject resources are visited.
            if (d?.Stream is not null && d.Elements.GetName("/Subtype") == "/Form") yield return d;
        }
    }

    /// <summary>Thins a stream once; when any width changed, the content is stored again, deflated.</summary>
    static int ThinStream(PdfDictionary stream, HashSet<PdfDictionary> seen)
    {
        // A stream already visited returns 0, so it adds nothing to Thin's total.
        if (!seen.Add(stream)) return 0;

        byte[] src;
        // A stream whose filters cannot be decoded is left as it is.
        try { src = stream.Stream.UnfilteredValue; }
        catch { return 0; }

        var (bytes, thinned) = ThinContent(src);
        if (thinned == 0) return 0;

        // The old filter chain and its /DecodeParms no longer describe the new bytes, so the
        // filter becomes FlateDecode and the decode parameters are dropped; otherwise readers
        // would misdecode the stream.
        stream.Stream.Value = Deflate(bytes);
        stream.Elements["/Filter"] = new PdfName("/FlateDecode");
        stream.Elements.Remove("/DecodeParms");
        return thinned;
    }

    static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        // ZLibStream writes the zlib wrapper that FlateDecode expects; leaveOpen keeps ms usable,
        // and ending this block flushes the compressed tail before ToArray.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
            z.Write(data);

        return ms.ToArray();
    }

    /// <summary>Replaces each line width of 0.5 set by the w operator with 0. Where the content cannot be parsed, the input comes back unchanged.</summary>
    internal static (byte[] bytes, int thinned) ThinContent(byte[] b)
    {
        var hits = new List<(int start, int end)>();
        int i = 0, n = b.Length;
        // opStart and opEnd mark the previous token only while it was a number; every other token
        // clears them, so w matches only when its operand directly precedes it.
        int opStart = -1, opEnd = -1;

        while (i < n)
        {
            if (IsWhite(b[i])) { i++; continue; }
            if (b[i] == '%') { while (i < n && b[i] != '\n' && b[i] != '\r') i++; continue; }

            int tokStart = i;
            byte c0 = b[i];
            bool isNumber = false;

            switch (c0)
            {
                case (byte)'(':
                    // Strings, dictionaries and arrays are skipped as units so that bytes inside
                    // them are never read as operators; an unterminated one aborts the scan with
                    // no change.
                    if (!SkipString(b, ref i)) return (b, 0);
                    break;
                case (byte)'<' when i + 1 < n && b[i + 1] == '<':
                    if (!SkipDict(b, ref i)) return (b, 0);
                    break;
                // A hex string runs to the next '>'.
                case (byte)'<':
                    while (i < n && b[i] != '>') i++;
                    if (i >= n) return (b, 0);
                    i++;
                    break;
                case (byte)'[':
                    if (!SkipArray(b, ref i)) return (b, 0);
                    break;
                // Stray closing bytes and braces are consumed one at a time, so the loop always
                // advances.
                case (byte)')': case (byte)'>': case (byte)']': case (byte)'{': case (byte)'}':
                    i++;
                    break;
                // Names are consumed whole, so /w is never taken for the operator.
                case (byte)'/':
                    i++;

                    while (i < n && !IsWhite(b[i]) && !IsDelim(b[i])) i++;
                    break;
                default:
                    while (i < n && !IsWhite(b[i]) && !IsDelim(b[i])) i++;
                    // A token counts as a number by its first byte alone.
                    isNumber = c0 is (>= (byte)'0' and <= (byte)'9') or (byte)'.' or (byte)'-' or (byte)'+';
                    break;
            }

            int len = i - tokStart;
            bool keep = false;

            if (isNumber)
            {
                keep = true;
            }
            else if (len == 1 && c0 == (byte)'w' && opStart >= 0 && IsDriverThinnest(b, opStart, opEnd))
            {
                hits.Add((opStart, opEnd));
            }
            else if (len == 2 && c0 == (byte)'B' && b[tokStart + 1] == (byte)'I')
            {
                // Inline image data is binary and may hold any byte, so the scan jumps from BI to
                // past EI.
                if (!SkipInlineImage(b, ref i)) return (b, 0);
            }

            if (keep) { opStart = tokStart; opEnd = i; } else opStart = opEnd = -1;
        }

        if (hits.Count == 0) return (b, 0);

        using var outp = new MemoryStream(b.Length);
        int copied = 0;

        // Each hit spans only the number. For "1 0 0 RG 0.5 w", the bytes before 0.5 are copied,
        // '0' is written, and copying resumes at the space before w, giving "1 0 0 RG 0 w". Hits
        // are in ascending order, as the scan found them.
        foreach (var (start, end) in hits)
        {
            outp.Write(b, copied, start - copied);
            outp.WriteByte((byte)'0');
            copied = end;
        }

        outp.Write(b, copied, b.Length - copied);
        return (outp.ToArray(), hits.Count);
    }

    /// <summary>
    /// Latin1 maps each byte to one char, so the text is exactly the token's bytes; the invariant
    /// culture keeps '.' as the decimal point.
    /// </summary>
    static bool IsDriverThinnest(byte[] b, int start, int end) =>
        double.TryParse(Encoding.Latin1.GetString(b, start, end - start),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
        && width == DriverThinnest;

    /// <summary>
    /// These are the PDF whitespace bytes: NUL, tab, LF, FF, CR and space.
    /// </summary>
    static bool IsWhite(byte c) => c is 0x00 or 0x09 or 0x0a or 0x0c or 0x0d or 0x20;

    static bool IsDelim(byte c) => c is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
                                    or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}'
                                    or (byte)'/' or (byte)'%';

    static bool SkipString(byte[] b, ref int i)
    {
        // Called on the opening '(', so depth becomes 1 at once. A backslash skips the next byte,
        // so escaped parentheses leave depth alone, and balanced nested parentheses are allowed.
        int depth = 0;
        while (i < b.Length)
        {
            var c = b[i];
            if (c == '\\') { i++; }
            else if (c == '(') depth++;
            else if (c == ')') { depth--; if (depth == 0) { i++; return true; } }
            i++;
        }
        return false;
    }

    static bool SkipArray(byte[] b, ref int i)
    {
        int depth = 0;
        while (i < b.Length)
        {
            var c = b[i];
            // A string is skipped whole, so a ']' inside it doesn't close the array.
            if (c == '(') { if (!SkipString(b, ref i)) return false; continue; }
            if (c == '[') depth++;
            else if (c == ']') { depth--; if (depth == 0) { i++; return true; } }

            i++;
        }
        return false;
    }

    static bool SkipDict(byte[] b, ref int i)
    {
        int depth = 0;
        while (i < b.Length)
        {
            var c = b[i];

            if (c == '(') { if (!SkipString(b, ref i)) return false; continue; }
            // Only paired << and >> change depth; a single < or > from an inner hex string is
            // stepped over one byte at a time.
            if (c == '<' && i + 1 < b.Length && b[i + 1] == '<') { depth++; i += 2; continue; }
            if (c == '>' && i + 1 < b.Length && b[i + 1] == '>')
            { depth--; i += 2; if (depth == 0) return true; continue; }

            i++;
        }
        return false;
    }

    static bool SkipInlineImage(byte[] b, ref int i)
    {
        // First the image parameters are scanned up to an ID followed by whitespace, a delimiter
        // or the end; i then steps past ID and the single byte after it.
        while (i + 1 < b.Length)
        {
            if (b[i] == (byte)'I' && b[i + 1] == (byte)'D'
                && (i + 2 >= b.Length || IsWhite(b[i + 2]) || IsDelim(b[i + 2])))
            {
                i += 3;
                break;
            }
            if (b[i] == (byte)'(') { if (!SkipString(b, ref i)) return false; continue; }
            i++;
        }

        // The data ends at whitespace, then EI, then whitespace, a delimiter or the end, and i
        // lands just after EI. Reaching the end without finding it fails the whole scan.
        while (i + 2 < b.Length)
        {
            if (IsWhite(b[i]) && b[i + 1] == (byte)'E' && b[i + 2] == (byte)'I'
                && (i + 3 >= b.Length || IsWhite(b[i + 3]) || IsDelim(b[i + 3])))
            {
                i += 3;
                return true;
            }
            i++;
        }

        return false;
    }
}
