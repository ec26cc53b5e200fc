/*
 * Maps PDF object numbers to their locations in a PDF held as one string, then returns object
 * bodies through that map. For() keeps one instance per string, and the constructor runs Build.
 * Build starts at the last "startxref" offset and follows /Prev and /XRefStm links, sending each
 * section to either the classic-table parser or the xref-stream parser. Entries reached first are
 * kept, so sections earlier in the chain override later ones. Body reads either a direct "obj ...
 * endobj" span or a member of an object stream; LoadObjStm decodes that stream through
 * DecodeStreamAt and caches the result in _objStms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>
/// Builds an xref that covers BOTH classic "xref"/"trailer" tables AND PDF 1.5+
/// compressed xref streams, and resolves object bodies through it.
/// </summary>
internal sealed class PdfXref
{
    /// <summary>
    /// Free entries are never stored, so any key present in _entries is an in-use object.
    /// </summary>
    private readonly struct Entry
    {
        public readonly bool Compressed;
        public readonly long A;   // file offset, or object-stream number when Compressed
        public readonly int B;    // index within the object stream, when Compressed
        public Entry(bool c, long a, int b) { Compressed = c; A = a; B = b; }
    }

    // One instance per source string, shared by every caller that parses the same bytes.
    private static readonly ConditionalWeakTable<string, PdfXref> _cache = new();
    /// <summary>
    /// ConditionalWeakTable matches keys by reference, so two equal but distinct strings each build
    /// their own instance, and an entry lives only as long as its string.
    /// </summary>
    public static PdfXref For(string all) =>
        _cache.GetValue(all, static s => new PdfXref(s));

    private readonly string _all;
    private readonly Dictionary<int, Entry> _entries = new();
    /// <summary>
    /// Keyed by object-stream number; a null value records a stream that failed to load, so it is
    /// not decoded again.
    /// </summary>
    private readonly Dictionary<int, List<(int num, string body)>?> _objStms = new();

    /// <summary>First trailer dictionary captured (raw text). Empty if none.</summary>
    public string TrailerDict { get; private set; } = "";

    /// <summary>The /ID array, e.g. "[&lt;..&gt; &lt;..&gt;]" or null.</summary>
    public string? IdArray { get; private set; }

    private PdfXref(string all)
    {
        _all = all;
        // If Build throws, the constructor still succeeds: entries added so far remain, and
        // TrailerDict may stay empty.
        try { Build(); } catch { /* best effort: whatever resolved before the failure stays */ }
    }

    // ---------------------------------------------------------------- construction

    private void Build()
    {
        // startxref is always the last construct in a cross-reference section
        int sx = _all.LastIndexOf("startxref", StringComparison.Ordinal);
        // With no "startxref", the map stays empty and Body returns false for every object.
        if (sx < 0) return;
        // 9 is the length of "startxref"; the first digit run anywhere after it is taken as the
        // section offset.
        var m = Regex.Match(_all.Substring(sx + 9), @"\d+");
        if (!m.Success) return;

        long pos = long.Parse(m.Value);
        // Offsets already visited stop the walk, which ends /Prev cycles; /XRefStm offsets share
        // this set.
        var seen = new HashSet<long>();
        bool first = true;

        // newest section first; /Prev chain; keep the FIRST occurrence of each object number
        while (pos >= 0 && pos < _all.Length && seen.Add(pos))
        {
            (long prev, long xrefStm) = ParseSectionAt((int)pos, first);
            first = false;

            // Prev returns -1 when there is no /Prev, which fails the loop test and ends the walk.
            pos = prev;

            // Hybrid-reference: a classic trailer may point at an additional xref stream
            // that supplies entries the table doesn't (those must not override the table).
            if (xrefStm >= 0 && xrefStm < _all.Length && seen.Add(xrefStm))
                ParseSectionAt((int)xrefStm, captureTrailer: false);
        }
    }

    /// <summary>Parse one xref section (classic or stream) at byte offset. Returns (prev, xrefStm).</summary>
    private (long prev, long xrefStm) ParseSectionAt(int off, bool captureTrailer)
    {
        // skip leading whitespace to see which flavour this is
        int i = off;
        while (i < _all.Length && IsWs(_all[i])) i++;
        // "xref" must be followed by whitespace or end of text; anything else is parsed as an xref
        // stream object such as "12 0 obj << /Type /XRef ... >>".
        if (i + 4 <= _all.Length && _all.AsSpan(i, 4).SequenceEqual("xref")
            && (i + 4 == _all.Length || IsWs(_all[i + 4])))
        {
            return ParseClassic(i + 4, captureTrailer);
        }
        // Passes the original offset, not i, because ParseXrefStream searches forward for "<<"
        // itself.
        return ParseXrefStream(off, captureTrailer);
    }

    // ------------------------------------------------------------ classic xref/trailer

    private (long prev, long xrefStm) ParseClassic(int i, bool captureTrailer)
    {
        // subsections until "trailer"
        while (true)
        {
            while (i < _all.Length && IsWs(_all[i])) i++;
            if (i + 7 <= _all.Length && _all.AsSpan(i, 7).SequenceEqual("trailer")) { i += 7; break; }

            // Each subsection starts with "start count", e.g. "0 6" followed by six entries;
            // entries are read as tokens rather than as fixed-width rows.
            int start = ReadInt(ref i);
            // A non-number ends the subsection loop, and the code then goes straight to the
            // trailer search from the current position.
            if (start < 0) break;
            int count = ReadInt(ref i);
            if (count < 0) break;
            for (int k = 0; k < count; k++)
            {
                long offset = ReadLong(ref i);
                ReadInt(ref i);                      // generation
                while (i < _all.Length && IsWs(_all[i])) i++;
                // The flag is the first non-whitespace character after the generation; at end of
                // text it counts as 'f', which means free.
                int flag = i < _all.Length ? _all[i++] : 'f';
                int num = start + k;
                // Keeps only in-use entries that have a parsed offset and were not already set;
                // e.g. if object 5 is at 900 in the first table and at 300 in a /Prev table, 900
                // stays.
                if (flag == 'n' && offset >= 0 && !_entries.ContainsKey(num))
                    _entries[num] = new Entry(false, offset, 0);
            }
        }

        // trailer dictionary
        while (i < _all.Length && IsWs(_all[i])) i++;
        // The search for "<<" is not bounded, so the next dictionary anywhere after "trailer" is
        // used.
        int dictOpen = _all.IndexOf("<<", i, StringComparison.Ordinal);
        string dict = dictOpen >= 0 ? DictAt(dictOpen) : "";
        MaybeCapture(captureTrailer, dict);
        return (Prev(dict), XRefStm(dict));
    }

    private void MaybeCapture(bool capture, string dict)
    {
        // Only the first non-empty dictionary offered with capture set is kept; every later call
        // does nothing.
        if (capture && TrailerDict.Length == 0 && dict.Length > 0)
        {
            TrailerDict = dict;
            // IdArray can stay null even when a trailer dictionary was captured.
            IdArray = IdFrom(dict);
        }
    }

    // ----------------------------------------------------------- xref streams (1.5+)

    private (long prev, long xrefStm) ParseXrefStream(int objOff, bool captureTrailer)
    {
        int dictOpen = _all.IndexOf("<<", objOff, StringComparison.Ordinal);
        if (dictOpen < 0) return (-1, -1);
        string dict = DictAt(dictOpen);

        // /W gives the byte width of the three fields in each row; e.g. [1 2 1] gives a rowLen of
        // 4.
        var w = ReadIntArray(dict, "W");
        // Without usable /W widths, no entries are read, but the dictionary is still captured and
        // its /Prev is still followed.
        if (w.Count < 3) { MaybeCapture(captureTrailer, dict); return (Prev(dict), -1); }
        int w0 = w[0], w1 = w[1], w2 = w[2];
        int rowLen = w0 + w1 + w2;
        if (rowLen <= 0) { MaybeCapture(captureTrailer, dict); return (Prev(dict), -1); }

        byte[] data = DecodeStreamAt(dictOpen, dict);
        // Empty data covers both a missing stream and a failed inflate.
        if (data.Length == 0) { MaybeCapture(captureTrailer, dict); return (Prev(dict), -1); }

        var index = ReadIntArray(dict, "Index");
        if (index.Count < 2)
        {
            int size = DictInt(dict, "Size");
            // /Index lists "first count" pairs; it defaults to 0 and /Size, or to the number of
            // whole rows when /Size is missing (-1).
            index = new List<int> { 0, size > 0 ? size : data.Length / rowLen };
        }

        // p runs continuously across all /Index subsections, because rows are packed back to back.
        int p = 0;
        for (int s = 0; s + 1 < index.Count; s += 2)
        {
            int first = index[s], count = index[s + 1];
            for (int k = 0; k < count && p + rowLen <= data.Length; k++, p += rowLen)
            {
                // With W [1 2 1], the row bytes 01 03 E8 00 give type 1 and offset 1000; a zero
                // first width makes every row type 1.
                long type = w0 == 0 ? 1 : ReadBE(data, p, w0);
                long f2 = ReadBE(data, p + w0, w1);
                long f3 = ReadBE(data, p + w0 + w1, w2);
                int num = first + k;
                if (_entries.ContainsKey(num)) continue;          // first (newest) wins
                // Type 1 holds a file offset in f2; type 2 holds the object-stream number in f2
                // and the index within that stream in f3.
                if (type == 1) _entries[num] = new Entry(false, f2, 0);
                else if (type == 2) _entries[num] = new Entry(true, f2, (int)f3);
                // type 0 = free
            }
        }

        MaybeCapture(captureTrailer, dict);
        return (Prev(dict), -1);
    }

    // ------------------------------------------------------------------ object access

    /// <summary>Raw body between the object number and "endobj" (or its idx'th member if compressed).</summary>
    public bool Body(int num, out string body)
    {
        body = "";
        if (!_entries.TryGetValue(num, out var e)) return false;
        try
        {
            if (!e.Compressed)
            {
                int at = (int)e.A;
                // Searches forward from the recorded offset for "obj"; the body is everything up
                // to the next "endobj", including any stream data.
                int objKw = _all.IndexOf("obj", at, StringComparison.Ordinal);
                if (objKw < 0) return false;
                int end = _all.IndexOf("endobj", objKw + 3, StringComparison.Ordinal);
                if (end < 0) return false;
                body = _all.Substring(objKw + 3, end - (objKw + 3)).Trim();
                return true;
            }
            else
            {
                // A compressed member is chosen by its position B in stream order; the object
                // number stored in the stream header is not consulted.
                var members = LoadObjStm((int)e.A);
                if (members == null || e.B < 0 || e.B >= members.Count) return false;
                body = members[e.B].body.Trim();
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>True if this xref has an in-use entry for the object.</summary>
    public bool Has(int num) => _entries.ContainsKey(num);

    /// <summary>Members of an object stream, in stream order. Cached.</summary>
    private List<(int num, string body)>? LoadObjStm(int streamNum)
    {
        // Cached results include null, so a failed stream is not decoded again.
        if (_objStms.TryGetValue(streamNum, out var cached)) return cached;
        List<(int, string)>? result = null;

        try
        {
            // The object stream itself must have a direct entry; a stream listed only as
            // compressed yields null.
            if (_entries.TryGetValue(streamNum, out var se) && !se.Compressed)
            {
                int dictOpen = _all.IndexOf("<<", (int)se.A, StringComparison.Ordinal);
                if (dictOpen >= 0)
                {
                    string dict = DictAt(dictOpen);
                    int n = DictInt(dict, "N");
                    int first = DictInt(dict, "First");
                    // /N is the member count and /First is where member bodies begin in the
                    // decoded data; a missing key gives -1 and leaves the result null.
                    if (n > 0 && first > 0)
                    {
                        byte[] raw = DecodeStreamAt(dictOpen, dict);
                        // Latin-1 maps each byte to one char, so header offsets index the string
                        // directly.
                        string all = L1.GetString(raw);
                        var members = new List<(int num, int off)>();
                        int p = 0;
                        for (int i = 0; i < n; i++)
                        {
                            int num = ReadIntFrom(all, ref p);
                            int off = ReadIntFrom(all, ref p);
                            // A truncated header keeps only the pairs read before it.
                            if (num < 0 || off < 0) break;
                            members.Add((num, off));
                        }
                        result = new List<(int, string)>(members.Count);
                        for (int i = 0; i < members.Count; i++)
                        {
                            // Offsets are relative to /First, and each body runs to the next
                            // member's start; e.g. First 20 with offsets 0 and 35 gives [20,55)
                            // and [55,end).
                            int start = first + members[i].off;
                            int end = i + 1 < members.Count ? first + members[i + 1].off : all.Length;
                            // A start beyond the data discards the whole stream's result.
                            if (start < 0 || start > all.Length) { result = null; break; }
                            // The clamp turns a next offset that lies before this start into an
                            // empty body.
                            end = Math.Clamp(end, start, all.Length);
                            result.Add((members[i].num, all.Substring(start, end - start)));
                        }
                    }
                }
            }
        }
        catch { result = null; }

        _objStms[streamNum] = result;
        return result;
    }

    // ------------------------------------------------------------- stream decoding

    /// <summary>Decode the stream whose dictionary starts at dictOpen: Flate (with PNG/TIFF predictors) or raw.</summary>
    private byte[] DecodeStreamAt(int dictOpen, string dict)
    {
        // stream data follows the dictionary's ">>"
        int dictClose = Math.Min(_all.Length, dictOpen + dict.Length);
        int sk = _all.IndexOf("stream", dictClose, StringComparison.Ordinal);
        if (sk < 0) return Array.Empty<byte>();
        int p = sk + 6;
        // Skips one end-of-line after "stream": CRLF, LF or a lone CR.
        if (p < _all.Length && _all[p] == '\r') p++;
        if (p < _all.Length && _all[p] == '\n') p++;

        int end = _all.IndexOf("endstream", p, StringComparison.Ordinal);
        if (end < 0) return Array.Empty<byte>();
        int len = end - p;
        // The end is found by searching for "endstream", not by /Length, and one trailing EOL
        // before it is dropped.
        if (len > 0 && _all[p + len - 1] == '\n') len--;
        if (len > 0 && _all[p + len - 1] == '\r') len--;
        // Latin-1 turns the chars back into the original bytes.
        byte[] raw = L1.GetBytes(_all.Substring(p, Math.Max(0, len)));

        // Flate is the only filter handled; "/FlateDecode" anywhere in the dictionary triggers it,
        // and any other filter leaves the bytes undecoded.
        byte[] decoded = dict.Contains("/FlateDecode") ? Inflate(raw) : raw;

        // predictor parameters from the stream dictionary
        int pred = ParmInt(dict, "Predictor");
        if (pred >= 2)
        {
            int columns = Math.Max(1, ParmInt(dict, "Columns"));
            int colors = Math.Max(1, ParmIntOr(dict, "Colors", 1));
            int bpc = Math.Max(1, ParmIntOr(dict, "BitsPerComponent", 8));
            // a row can never be longer than the data it is taken from
            double cap = decoded.Length + 1.0;
            // Both bpp and rowLen are at least 1; e.g. Colors 1, BitsPerComponent 8 and Columns 4
            // give bpp 1 and rowLen 4.
            int bpp = (int)Math.Clamp(Math.Floor((double)colors * bpc / 8), 1.0, cap);
            int rowLen = (int)Math.Clamp(Math.Floor((double)columns * colors * bpc / 8), 1.0, cap);
            // Predictor 10 and above use PNG per-row filter bytes; 2 through 9 are treated as TIFF
            // horizontal differencing.
            decoded = pred >= 10 ? UndoPng(decoded, rowLen, bpp) : UndoTiff(decoded, rowLen, bpp);
        }
        return decoded;
    }

    /// <summary>
    /// Tries a zlib stream first; on failure it tries raw deflate after the 2-byte header, and if
    /// that also fails it returns an empty array, which callers treat as no data.
    /// </summary>
    private static byte[] Inflate(byte[] data)
    {
        try
        {
            using var src = new MemoryStream(data);
            using var z = new ZLibStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            z.CopyTo(dst);
            return dst.ToArray();
        }
        catch
        {
            // fall back to raw deflate past the 2-byte zlib header
            try
            {
                using var src = new MemoryStream(data, 2, Math.Max(0, data.Length - 2));
                using var z = new DeflateStream(src, CompressionMode.Decompress);
                using var dst = new MemoryStream();
                z.CopyTo(dst);
                return dst.ToArray();
            }
            catch { return Array.Empty<byte>(); }
        }
    }

    private static byte[] UndoPng(byte[] data, int rowLen, int bpp)
    {
        int stride = rowLen + 1;
        // Each row is one filter byte plus rowLen data bytes; e.g. Columns 4 gives a stride of 5,
        // and a trailing partial row is dropped.
        int rows = data.Length / stride;
        var outp = new byte[rows * rowLen];
        // The row above the first row is all zeros, so Up on row 0 leaves the bytes unchanged.
        var prev = new byte[rowLen];
        for (int r = 0; r < rows; r++)
        {
            int rowStart = r * stride;
            int filter = data[rowStart];
            var cur = new byte[rowLen];
            for (int x = 0; x < rowLen; x++)
            {
                int raw = data[rowStart + 1 + x];
                int left = x >= bpp ? cur[x - bpp] : 0;
                int up = prev[x];
                int upLeft = x >= bpp ? prev[x - bpp] : 0;
                int val = filter switch
                {
                    1 => raw + left,
                    2 => raw + up,
                    3 => raw + ((left + up) >> 1),
                    4 => raw + Paeth(left, up, upLeft),
                    _ => raw,
                };
                // Sums wrap modulo 256, so e.g. 200 + 100 gives 44.
                cur[x] = (byte)(val & 0xFF);
            }
            Array.Copy(cur, 0, outp, r * rowLen, rowLen);
            prev = cur;
        }
        return outp;
    }

    private static byte[] UndoTiff(byte[] data, int rowLen, int bpp)
    {
        // Changes each byte in place on a copy, so the byte bpp to the left is already decoded
        // when it is added; a trailing partial row is left unchanged.
        int rows = data.Length / rowLen;
        var outp = (byte[])data.Clone();
        for (int r = 0; r < rows; r++)
            for (int x = bpp; x < rowLen; x++)
                outp[r * rowLen + x] = (byte)((outp[r * rowLen + x] + outp[r * rowLen + x - bpp]) & 0xFF);
        return outp;
    }

    /// <summary>
    /// Returns whichever of left, up and upper-left is closest to a+b-c, preferring a and then b on
    /// ties; e.g. a=10, b=20, c=15 gives pv 15 and returns c.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int pv = a + b - c, pa = Math.Abs(pv - a), pb = Math.Abs(pv - b), pc = Math.Abs(pv - c);
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    // --------------------------------------------------------------- small helpers

    /// <summary>Return the dictionary starting at "&lt;&lt;" at this offset, balancing nested dicts.</summary>
    private string DictAt(int open)
    {
        int depth = 0;
        for (int i = open; i + 1 < _all.Length; i++)
        {
            // Only "<<" and ">>" change the depth, so single '<' and '>' hex-string delimiters are
            // ignored.
            if (_all[i] == '<' && _all[i + 1] == '<') { depth++; i++; }
            else if (_all[i] == '>' && _all[i + 1] == '>')
            {
                depth--; i++;
                // The returned text includes both the opening "<<" and the matching ">>".
                if (depth == 0) return _all.Substring(open, i - open + 1);
            }
        }
        // unterminated — fall back to a conservative window so key lookups don't run away
        return _all.Substring(open, Math.Min(2000, _all.Length - open));
    }

    private static long Prev(string dict)
    {
        var m = Regex.Match(dict, @"/Prev\s+(\d+)");
        return m.Success ? long.Parse(m.Groups[1].Value) : -1;
    }

    private static long XRefStm(string dict)
    {
        var m = Regex.Match(dict, @"/XRefStm\s+(\d+)");
        return m.Success ? long.Parse(m.Groups[1].Value) : -1;
    }

    private static int DictInt(string dict, string key)
    {
        // A missing key returns -1; callers test for a positive value before using it.
        var m = Regex.Match(dict, @"/" + key + @"\s+(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : -1;
    }

    private static string? IdFrom(string dict)
    {
        // two literal strings or hex strings, space-separated, inside [ ]
        var m = Regex.Match(dict, @"/ID\s*(\[\s*(?:<[0-9A-Fa-f\s]*>|\([^)]*\))\s*(?:<[0-9A-Fa-f\s]*>|\([^)]*\))\s*\])");
        // Returns the bracketed array text, brackets included, e.g. "[<AB> <CD>]".
        return m.Success ? m.Groups[1].Value : null;
    }

    private static List<int> ReadIntArray(string dict, string key)
    {
        var list = new List<int>();
        // Reads up to the first ']' and keeps only unsigned digit runs; e.g. "/W [1 2 1]" gives 1,
        // 2, 1.
        var m = Regex.Match(dict, @"/" + key + @"\s*\[([^\]]*)\]");
        if (m.Success)
            foreach (Match t in Regex.Matches(m.Groups[1].Value, @"\d+"))
                list.Add(int.Parse(t.Value));
        return list;
    }

    private static int ParmInt(string dict, string key) => ParmIntOr(dict, key, -1);

    private static int ParmIntOr(string dict, string key, int fallback)
    {
        var m = Regex.Match(dict, @"/" + key + @"\s+(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : fallback;
    }

    private static long ReadBE(byte[] b, int off, int len)
    {
        long v = 0;
        // Big-endian: the bytes 03 E8 give 1000, and a length of 0 gives 0.
        for (int i = 0; i < len; i++) v = (v << 8) | b[off + i];
        return v;
    }

    // tiny tokeniser over the raw text

    private int ReadInt(ref int i)
    {
        while (i < _all.Length && IsWs(_all[i])) i++;
        int start = i;
        while (i < _all.Length && _all[i] is >= '0' and <= '9') i++;
        // Returns -1 when no digit follows the whitespace; i is left on the first non-digit
        // character.
        if (i <= start) return -1;
        return int.Parse(_all.AsSpan(start, i - start));
    }

    private long ReadLong(ref int i)
    {
        while (i < _all.Length && IsWs(_all[i])) i++;
        int start = i;
        while (i < _all.Length && _all[i] is >= '0' and <= '9') i++;
        if (i <= start) return -1;
        return long.Parse(_all.AsSpan(start, i - start));
    }

    private static int ReadIntFrom(string s, ref int i)
    {
        while (i < s.Length && IsWs(s[i])) i++;
        int start = i;
        while (i < s.Length && s[i] is >= '0' and <= '9') i++;
        if (i <= start) return -1;
        return int.Parse(s.AsSpan(start, i - start));
    }

    /// <summary>
    /// These are the PDF whitespace characters: space, LF, CR, tab, NUL and form feed.
    /// </summary>
    private static bool IsWs(char c) => c is ' ' or '\n' or '\r' or '\t' or '\0' or '\f';

    private static readonly Encoding L1 = Encoding.Latin1;
}
