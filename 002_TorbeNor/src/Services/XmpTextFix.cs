/*
 * Repairs a PDF's XMP metadata stream when its XML does not parse, by escaping the text of a few
 * known properties and appending the new stream as an incremental update. Apply and ApplyEncrypted
 * both take the last startxref and trailer from the final 8 KB, follow /Root to /Metadata through
 * Offset and ObjectText, and write only when the original fails to parse and Mend's result parses.
 * ApplyEncrypted also derives the file key with FileKey, checks it with UserKeyMatches, and
 * decrypts and re-encrypts the stream under ObjectKey with AES. It keeps its output only if
 * PdfSharp reopens it and reads well-formed metadata. Every early exit and every caught exception
 * returns the input array itself.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

// Escapes metadata text in the document's /Metadata stream that is not well-formed XML.
// Filtered streams are left alone; the repaired stream is appended as an incremental
// update with its own xref section and a trailer that points back via /Prev.
public static class XmpTextFix
{
    /// <summary>
    /// When Apply declines to repair, it returns the input array, so the original bytes are written
    /// to the path.
    /// </summary>
    public static void Write(string path, byte[] pdf)
        => File.WriteAllBytes(path, Apply(pdf));

    /// <summary>
    /// Group 2 holds the element name, so the backreference requires the matching closing tag, and
    /// the lazy group 3 stops at the first such tag, even across line breaks.
    /// </summary>
    private static readonly Regex Plain = new Regex(
        @"(<(pdf:Producer|pdf:Keywords|xmp:CreatorTool)>)(.*?)(</\2>)",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Only the rdf:li that directly follows the opening dc: element and its Alt or Seq container
    /// can match, so later items in the list are not touched; group 2 is the item's text.
    /// </summary>
    private static readonly Regex Listed = new Regex(
        @"(<dc:(?:title|creator|description)>\s*<rdf:(?:Alt|Seq)>\s*<rdf:li[^>]*>)(.*?)(</rdf:li>)",
        RegexOptions.Compiled | RegexOptions.Singleline);

    public static byte[] Apply(byte[] pdf)
    {
        try
        {
            var latin1 = Encoding.Latin1;
            // A file shorter than 8192 bytes is scanned whole; for a 100000-byte file the tail
            // starts at byte 91808.
            int tailLength = Math.Min(pdf.Length, 8192);
            // Latin1 maps each byte to one char, so indexes into the tail line up one to one with
            // byte offsets.
            string tail = latin1.GetString(pdf, pdf.Length - tailLength, tailLength);
            var starts = Regex.Matches(tail, @"startxref\s+(\d+)");
            if (starts.Count == 0) return pdf;
            // The last match is used because the newest update's startxref comes last in the file.
            long startxref = long.Parse(starts[^1].Groups[1].Value, CultureInfo.InvariantCulture);
            // Searching backwards from the startxref match finds the trailer that belongs to it,
            // not one from an earlier update.
            int tr = tail.LastIndexOf("trailer", starts[^1].Index, StringComparison.Ordinal);
            if (tr < 0) return pdf;
            // The greedy group runs from the first << to the last >>, so nested dictionaries
            // inside the trailer stay within group 1.
            var trailer = Regex.Match(tail.Substring(tr, starts[^1].Index - tr), "<<(.*)>>", RegexOptions.Singleline);
            // Encrypted files are left to ApplyEncrypted, because here the stream bytes are read
            // as plain text.
            if (!trailer.Success || trailer.Groups[1].Value.Contains("/Encrypt")) return pdf;
            var rootRef = Regex.Match(trailer.Groups[1].Value, @"/Root\s+(\d+)\s+\d+\s+R");
            if (!rootRef.Success) return pdf;

            // Called with false, so only the catalog's dictionary text is returned.
            var root = ObjectText(pdf, startxref, Int(rootRef.Groups[1].Value), false);
            if (root is null) return pdf;
            var meta = Regex.Match(root.Value.dict, @"/Metadata\s+(\d+)\s+(\d+)\s+R");
            if (!meta.Success) return pdf;
            int metaNum = Int(meta.Groups[1].Value);
            int metaGen = Int(meta.Groups[2].Value);

            var stream = ObjectText(pdf, startxref, metaNum, true);
            // A filtered stream cannot be edited as text, and null content means the stream bytes
            // could not be located.
            if (stream is null || stream.Value.content is null
                || stream.Value.dict.Contains("/Filter")) return pdf;

            string xml = Encoding.UTF8.GetString(stream.Value.content);
            // Metadata that already parses needs no repair, and the file is returned as it is.
            if (WellFormed(xml)) return pdf;
            string repaired = Mend(xml);
            // An unchanged result means the broken part lies outside the handled properties; a
            // result that still fails to parse is not written.
            if (repaired == xml || !WellFormed(repaired)) return pdf;
            // A /ByteRange anywhere in the file, which signature dictionaries carry, stops the
            // rewrite.
            if (pdf.AsSpan().IndexOf("/ByteRange"u8) >= 0) return pdf;

            byte[] bytes = Encoding.UTF8.GetBytes(repaired);
            // Old /Prev and /XRefStm entries are removed because the new trailer gets its own
            // /Prev; for example "/Size 20/Root 1 0 R/Prev 4000" keeps "/Size 20/Root 1 0 R".
            string trailerItems = Regex.Replace(trailer.Groups[1].Value, @"/(Prev|XRefStm)\s+\d+", "").Trim();

            // The capacity is the original size plus the new stream plus 512 bytes for headers,
            // xref and trailer.
            using var ms = new MemoryStream(pdf.Length + bytes.Length + 512);
            void W(string s) => ms.Write(latin1.GetBytes(s));
            ms.Write(pdf);
            // The added line break makes the new object start on its own line, and objOffset is
            // taken after it.
            if (pdf.Length > 0 && pdf[^1] != '\n') W("\n");
            long objOffset = ms.Position;
            // The object keeps its number and generation so the new xref entry overrides the old
            // one; the dictionary is written fresh, and keys of the old one other than these are
            // not carried over.
            W($"{metaNum} {metaGen} obj\n<</Type/Metadata/Subtype/XML/Length {bytes.Length}>>\nstream\n");
            ms.Write(bytes);
            W("\nendstream\nendobj\n");
            long xrefOffset = ms.Position;
            // Each entry has a 10-digit offset, a 5-digit generation, "n" and a two-character line
            // ending, 20 bytes in all; offset 1234, generation 0 gives "0000001234 00000 n\r\n".
            W($"xref\n{metaNum} 1\n{objOffset:D10} {metaGen:D5} n\r\n");
            // The new startxref points at the new xref section, and /Prev links back to the
            // section that was current before.
            W($"trailer\n<<{trailerItems}/Prev {startxref}>>\nstartxref\n{xrefOffset}\n%%EOF\n");
            return ms.ToArray();
        }
        // Any problem means: leave the file exactly as it was.
        catch { return pdf; }
    }

    // Escapes the text of the simple properties and of the first list item of
    // title, creator and description.
    private static string Mend(string xml) =>
        Listed.Replace(Plain.Replace(xml, m => m.Groups[1].Value + Text(m.Groups[3].Value) + m.Groups[4].Value),
                       m => m.Groups[1].Value + Text(m.Groups[2].Value) + m.Groups[3].Value);

    // Text that already parses is kept as it is; otherwise &, < and > are escaped and
    // characters XML does not allow are dropped, keeping valid surrogate pairs.
    private static string Text(string s)
    {
        // Wrapping the text in an element tests it as content, so text that is already escaped,
        // such as "&amp;", is returned untouched and not escaped twice.
        if (WellFormed("<x>" + s + "</x>")) return s;
        var b = new StringBuilder(s.Length + 16);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // IsXmlChar rejects surrogates on their own, so a valid pair is copied together and i
            // skips its low half; a lone surrogate is dropped.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                b.Append(c).Append(s[++i]);
            else if (XmlConvert.IsXmlChar(c))
                b.Append(c switch
                {
                    '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", _ => c.ToString(),
                });
        }
        return b.ToString();
    }

    /// <summary>
    /// Reading to the end is what detects errors; only XmlException yields false, other exceptions
    /// reach the caller's catch.
    /// </summary>
    private static bool WellFormed(string xml)
    {
        try
        {
            // With DTDs prohibited, a document containing a DOCTYPE throws XmlException and counts
            // as not well-formed.
            var rs = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var r = XmlReader.Create(new StringReader(xml), rs);
            while (r.Read()) { }
            return true;
        }
        catch (XmlException) { return false; }
    }

    /// <summary>
    /// The regexes supply only digits, but a number beyond int.MaxValue throws OverflowException,
    /// which the callers' catch blocks turn into returning the input.
    /// </summary>
    private static int Int(string s)
        => int.Parse(s, CultureInfo.InvariantCulture);

    // Reads "N N obj <dict> (stream <bytes>)? endobj" at the offset the xref gives. With
    // withStream the dictionary ends at the stream keyword and the stream bytes are returned too.
    private static (string dict, byte[]? content)? ObjectText(
        byte[] pdf, long startxref, int num, bool withStream)
    {
        var off = Offset(pdf, startxref, num);
        // The pattern "is not > 0" rejects both a null offset and offset zero.
        if (off is not > 0 || off >= pdf.Length) return null;
        var latin1 = Encoding.Latin1;
        var s = pdf.AsSpan((int)off!);
        // Both keywords are searched from the object's offset; " obj" must appear within its first
        // 32 bytes.
        int obj = s.IndexOf(" obj"u8);
        int end = s.IndexOf("endobj"u8);
        if (obj < 0 || end < 0 || obj > 32) return null;
        // The header before " obj" must read "num gen" with the requested number, which rejects an
        // xref offset that lands on a different object.
        var id = Regex.Match(latin1.GetString(pdf, (int)off!, obj), @"^\s*(\d+)\s+\d+$");
        if (!id.Success || Int(id.Groups[1].Value) != num) return null;
        // The stream keyword is searched only before endobj; the dictionary text starts 4 bytes
        // after the " obj" match.
        int stream = withStream ? s[..end].IndexOf("stream"u8) : -1;
        string dict = latin1.GetString(pdf, (int)off! + obj + 4, (stream < 0 ? end : stream) - obj - 4);
        if (!withStream) return (dict, null);
        if (stream < 0) return null;
        // Skipping 6 bytes passes the "stream" keyword, and then a CR, an LF or both end-of-line
        // bytes are skipped.
        int start = (int)off! + stream + 6;
        if (start < pdf.Length && pdf[start] == '\r') start++;
        if (start < pdf.Length && pdf[start] == '\n') start++;
        // An indirect /Length ("/Length 12 0 R") is not resolved: the content then runs
        // up to endstream, less the line breaks before it.
        var direct = Regex.Match(dict, @"/Length\s+(\d+)\b(?!\s+\d+\s+R)");
        int len;
        if (direct.Success) len = Int(direct.Groups[1].Value);
        else
        {
            int found = pdf.AsSpan(start).IndexOf("endstream"u8);
            if (found < 0) return null;
            len = found;
            while (len > 0 && pdf[start + len - 1] is (byte)'\n' or (byte)'\r') len--;
        }
        // A direct /Length larger than the bytes left in the file makes the object unreadable.
        if (start + len > pdf.Length) return null;
        return (dict, pdf.AsSpan(start, len).ToArray());
    }

    // Walks xref sections through the /Prev chain for num's offset; a free entry gives null.
    private static long? Offset(byte[] pdf, long xrefAt, int num)
    {
        var latin1 = Encoding.Latin1;
        // Stopping after 256 hops ends a /Prev chain that loops back on itself.
        for (int hops = 0; hops < 256 && xrefAt > 0 && xrefAt < pdf.Length; hops++) // bounds prev chains
        {
            var s = pdf.AsSpan((int)xrefAt);
            // Only classic xref tables are read; an offset that does not begin with "xref" makes
            // the lookup return null.
            if (!s.StartsWith("xref"u8)) return null;
            int trailer = s.IndexOf("trailer"u8);
            if (trailer < 0) return null;
            int first = 0, count = 0;
            foreach (var row in latin1.GetString(pdf, (int)xrefAt + 4, trailer - 4)
                                  .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A two-field row is a subsection header, and count then indexes its entries;
                // after "10 3" the next three rows are objects 10, 11 and 12.
                if (f.Length == 2) { first = Int(f[0]); count = 0; }
                else if (f.Length == 3)
                {
                    // The first entry found wins, and the walk starts at the newest section, so
                    // later updates override older ones; a free entry returns null without looking
                    // further back.
                    if (first + count == num)
                        return f[2] == "n" ? long.Parse(f[0], CultureInfo.InvariantCulture) : null;
                    count++;
                }
            }
            // /Prev is looked for only between the trailer and its startxref, or in at most 4096
            // chars when startxref is missing.
            int rest = s[trailer..].IndexOf("startxref"u8);
            var prev = Regex.Match(latin1.GetString(pdf, (int)xrefAt + trailer,
                                               rest < 0 ? Math.Min(4096, s.Length - trailer) : rest), @"/Prev\s+(\d+)");
            if (!prev.Success) return null;
            xrefAt = long.Parse(prev.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        return null;
    }

    /// <summary>
    /// Padded fills short passwords from this table, and UserKeyMatches hashes it with the file ID.
    /// </summary>
    static readonly byte[] Pad =
    {
        0x28,0xBF,0x4E,0x5E,0x4E,0x75,0x8A,0x41,0x64,0x00,0x4E,0x56,0xFF,0xFA,0x01,0x08,
        0x2E,0x2E,0x00,0xB6,0xD0,0x68,0x3E,0x80,0x2F,0x0C,0xA9,0xFE,0x64,0x53,0x69,0x7A,
    };

    // File key from the user password (standard handler, revision 4, 16-byte key).
    internal static byte[] FileKey(string userPassword, byte[] o, int p, byte[] fileId)
    {
        // The capacity 68 covers the 32-byte padded password, the 32-byte /O and the 4 bytes of
        // /P, plus the file ID.
        var md = new List<byte>(68 + fileId.Length);
        md.AddRange(Padded(userPassword));
        md.AddRange(o);
        md.AddRange(BitConverter.GetBytes(p));   // negative /P: low-order four bytes
        md.AddRange(fileId);
        byte[] k = MD5.HashData(md.ToArray());
        // Each of the 50 extra rounds hashes the 16 bytes of the previous MD5, so k[..16] is a
        // copy of the whole last hash.
        for (int i = 0; i < 50; i++) k = MD5.HashData(k.AsSpan(0, 16));
        return k[..16];
    }

    // Revision 4: the first 16 bytes of /U are the hashed padding and file ID, RC4-encrypted
    // under the key and then under 19 keys derived from it.
    private static bool UserKeyMatches(byte[] key, byte[] u, byte[] fileId)
    {
        var md = new byte[Pad.Length + fileId.Length];
        Pad.CopyTo(md, 0);
        fileId.CopyTo(md, Pad.Length);
        // The MD5 of the table followed by the file ID is encrypted once with the unchanged key
        // before the 19 derived rounds.
        byte[] x = Rc4(key, MD5.HashData(md));
        for (int i = 1; i <= 19; i++)
        {
            var k = new byte[key.Length];
            // Round i XORs every key byte with i; key byte 0x5A in round 3 becomes 0x59.
            for (int j = 0; j < key.Length; j++) k[j] = (byte)(key[j] ^ i);
            x = Rc4(k, x);
        }
        // Only the first 16 bytes of /U are compared, which is why ApplyEncrypted requires /U to
        // be at least 16 bytes long.
        return x.AsSpan(0, 16).SequenceEqual(u.AsSpan(0, 16));
    }

    // Object key: MD5 over the file key, the three low bytes of the object number and the
    // two low bytes of the generation (low byte first), and the "sAlT" salt, truncated to
    // the file key length + 5, at most 16.
    private static byte[] ObjectKey(byte[] fileKey, int num, int gen)
    {
        // The extra 4 bytes hold the salt; with a 16-byte file key the buffer is 25 bytes, and the
        // hash is cut to Math.Min(21, 16), that is 16 bytes.
        var md = new byte[fileKey.Length + 5 + 4];
        fileKey.CopyTo(md, 0);
        int f = fileKey.Length;
        md[f] = (byte)num; md[f + 1] = (byte)(num >> 8); md[f + 2] = (byte)(num >> 16);
        md[f + 3] = (byte)gen; md[f + 4] = (byte)(gen >> 8);
        "sAlT"u8.CopyTo(md.AsSpan(f + 5));
        return MD5.HashData(md)[..Math.Min(fileKey.Length + 5, 16)];
    }

    private static byte[] Padded(string password)
    {
        // A null password counts as empty, so the result is then the table's first 32 bytes.
        byte[] given = Encoding.Latin1.GetBytes(password ?? "");
        var outPw = new byte[32];
        // A password longer than 32 bytes is cut to 32; a 5-byte password is followed by the first
        // 27 bytes of the table.
        int len = Math.Min(32, given.Length);
        Array.Copy(given, outPw, len);
        Array.Copy(Pad, 0, outPw, len, 32 - len);
        return outPw;
    }

    private static byte[] AesDecrypt(byte[] key, byte[] ivAndData)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // The first 16 bytes are the IV and the rest is ciphertext; wrong padding throws
        // CryptographicException, which ApplyEncrypted's catch turns into returning the input.
        return aes.DecryptCbc(ivAndData.AsSpan(16), ivAndData.AsSpan(0, 16), PaddingMode.PKCS7);
    }

    // AESV2: random 16-byte IV followed by AES-128-CBC, PKCS #7 padded.
    private static byte[] AesEncrypt(byte[] key, byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // A new IV each call means the ciphertext differs from run to run for the same text.
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        // PKCS #7 always adds padding, so 100 bytes of XML become 112 bytes of ciphertext, 128
        // bytes with the IV.
        byte[] enc = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
        var outBuf = new byte[iv.Length + enc.Length];
        iv.CopyTo(outBuf, 0);
        enc.CopyTo(outBuf, iv.Length);
        return outBuf;
    }

    /// <summary>
    /// RC4 is symmetric, so this one function both encrypts and decrypts; an empty key would throw
    /// on the modulo by zero.
    /// </summary>
    private static byte[] Rc4(byte[] key, byte[] data)
    {
        var s = new byte[256];
        for (int i = 0; i < 256; i++) s[i] = (byte)i;
        int j = 0;
        for (int i = 0; i < 256; i++)
        {
            // The key schedule mixes each key byte into the state permutation, reusing the key
            // cyclically.
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var o = new byte[data.Length];
        int a = 0, b = 0;
        for (int i = 0; i < data.Length; i++)
        {
            a = (a + 1) & 0xFF;
            b = (b + s[a]) & 0xFF;
            (s[a], s[b]) = (s[b], s[a]);
            // Each output byte is the input byte XORed with the next keystream byte taken from the
            // state.
            o[i] = (byte)(data[i] ^ s[(s[a] + s[b]) & 0xFF]);
        }
        return o;
    }

    // Bytes of a dictionary entry written as a hex string or a literal string, the two
    // shapes /O and /U take. Escapes and octal codes in literal strings are decoded.
    private static byte[]? StringAfter(string dict, string key)
    {
        // The key must be followed by optional whitespace and a bracket, so "/U" does not match
        // inside a longer name such as "/UE".
        var hit = Regex.Match(dict, Regex.Escape(key) + @"\s*([(<])");
        if (!hit.Success) return null;
        int i = hit.Groups[1].Index;
        if (dict[i] == '<')
        {
            int end = dict.IndexOf('>', i);
            if (end < 0) return null;
            string hex = Regex.Replace(dict[(i + 1)..end], @"\s", "");
            // An odd count of hex digits gets a trailing zero, so "ABC" becomes the bytes AB C0.
            if (hex.Length % 2 == 1) hex += "0";
            return Convert.FromHexString(hex);
        }
        var sb = new List<byte>(48);
        // Unescaped parentheses count as nested and belong to the string; it ends at the ")"
        // reached with depth 0.
        int depth = 0;
        for (i++; i < dict.Length; i++)
        {
            char c = dict[i];
            if (c == '\\' && i + 1 < dict.Length)
            {
                char n = dict[++i];
                switch (n)
                {
                    case 'n': sb.Add((byte)'\n'); continue;
                    case 'r': sb.Add((byte)'\r'); continue;
                    case 't': sb.Add((byte)'\t'); continue;
                    case 'b': sb.Add((byte)'\b'); continue;
                    case 'f': sb.Add((byte)'\f'); continue;
                    // A backslash before a line break is a line continuation and contributes no
                    // byte, for both LF and CR LF.
                    case '\n': continue;
                    case '\r': if (i + 1 < dict.Length && dict[i + 1] == '\n') i++; continue;
                }
                // Up to three octal digits are read; "\053" gives 43, and a bare "\0" gives 0.
                if (n is >= '0' and <= '7')
                {
                    int octal = n - '0';
                    for (int k = 1; k < 3 && i + 1 < dict.Length && dict[i + 1] is >= '0' and <= '7'; k++)
                        octal = octal * 8 + (dict[++i] - '0');
                    sb.Add((byte)octal);
                    continue;
                }
                // Any other escaped character stands for itself, so "\(" gives "(".
                sb.Add((byte)n);
                continue;
            }
            if (c == '(') depth++;
            else if (c == ')')
            {
                if (depth == 0) return sb.ToArray();
                depth--;
            }
            // The dictionary text came from Latin1, so each char fits in one byte and the cast
            // keeps its value.
            sb.Add((byte)c);
        }
        // A literal string with no closing parenthesis gives null.
        return null;
    }

    // The same repair for files encrypted by the standard handler with AESV2: the metadata
    // is decrypted with the user password and encrypted again; wherever the result cannot be
    // verified to open with the same password, the original encrypted bytes are returned.
    public static byte[] ApplyEncrypted(byte[] pdf, string userPassword)
    {
        try
        {
            var latin1 = Encoding.Latin1;
            int tailLength = Math.Min(pdf.Length, 8192);
            string tail = latin1.GetString(pdf, pdf.Length - tailLength, tailLength);
            var starts = Regex.Matches(tail, @"startxref\s+(\d+)");
            if (starts.Count == 0) return pdf;
            long startxref = long.Parse(starts[^1].Groups[1].Value, CultureInfo.InvariantCulture);
            int tr = tail.LastIndexOf("trailer", starts[^1].Index, StringComparison.Ordinal);
            if (tr < 0) return pdf;
            var trailer = Regex.Match(tail.Substring(tr, starts[^1].Index - tr), "<<(.*)>>", RegexOptions.Singleline);
            if (!trailer.Success) return pdf;
            string items = trailer.Groups[1].Value;
            var enc = Regex.Match(items, @"/Encrypt\s+(\d+)\s+\d+\s+R");
            // Only a hex-string first /ID entry matches; an /ID written as a literal string makes
            // the method return the input.
            var fid = Regex.Match(items, @"/ID\s*\[\s*<([0-9A-Fa-f]+)>");
            var rootRef = Regex.Match(items, @"/Root\s+(\d+)\s+\d+\s+R");
            if (!enc.Success || !fid.Success || !rootRef.Success) return pdf;
            // Rewriting a signed file would invalidate its signature.
            if (pdf.AsSpan().IndexOf("/ByteRange"u8) >= 0) return pdf;

            var encObj = ObjectText(pdf, startxref, Int(enc.Groups[1].Value), false);
            if (encObj is null) return pdf;
            string ed = encObj.Value.dict;
            // Only the standard handler with V4/R4, AESV2 streams and encrypted metadata
            // is handled.
            if (!Regex.IsMatch(ed, @"/Filter\s*/Standard")
                || !Regex.IsMatch(ed, @"/V\s+4\b")
                || !Regex.IsMatch(ed, @"/R\s+4\b")
                || !ed.Contains("/AESV2")
                || !Regex.IsMatch(ed, @"/StmF\s*/StdCF")
                || Regex.IsMatch(ed, @"/EncryptMetadata\s+false")) return pdf;
            var O = StringAfter(ed, "/O");
            var U = StringAfter(ed, "/U");
            var perm = Regex.Match(ed, @"/P\s+(-?\d+)");
            if (O is null || O.Length != 32
                || U is null || U.Length < 16 || !perm.Success) return pdf;

            byte[] key = FileKey(userPassword, O, int.Parse(perm.Groups[1].Value,
                CultureInfo.InvariantCulture), Convert.FromHexString(fid.Groups[1].Value));
            // A password that fails the /U check returns the input before anything is decrypted.
            if (!UserKeyMatches(key, U, Convert.FromHexString(fid.Groups[1].Value)))
                return pdf;

            var root = ObjectText(pdf, startxref, Int(rootRef.Groups[1].Value), false);
            if (root is null) return pdf;
            var meta = Regex.Match(root.Value.dict, @"/Metadata\s+(\d+)\s+(\d+)\s+R");
            if (!meta.Success) return pdf;
            int metaNum = Int(meta.Groups[1].Value);
            int metaGen = Int(meta.Groups[2].Value);

            var stream = ObjectText(pdf, startxref, metaNum, true);
            // Fewer than 32 bytes cannot hold the 16-byte IV plus one cipher block; a /Filter
            // would call for decoding after decryption, which is not done.
            if (stream is null || stream.Value.content is null || stream.Value.content.Length < 32
                || stream.Value.dict.Contains("/Filter")) return pdf;

            // The same per-object key decrypts the old stream and encrypts the new one, since
            // number and generation are kept.
            var okey = ObjectKey(key, metaNum, metaGen);
            string xml = Encoding.UTF8.GetString(AesDecrypt(okey, stream.Value.content));
            if (WellFormed(xml)) return pdf;
            string repaired = Mend(xml);
            if (repaired == xml || !WellFormed(repaired)) return pdf;

            byte[] ciphertext = AesEncrypt(okey, Encoding.UTF8.GetBytes(repaired));
            // As in Apply, /Prev and /XRefStm are removed from the copied entries before the new
            // /Prev is appended.
            string trailerItems = Regex.Replace(items, @"/(Prev|XRefStm)\s+\d+", "").Trim();

            using var ms = new MemoryStream(pdf.Length + ciphertext.Length + 512);
            void W(string s) => ms.Write(latin1.GetBytes(s));
            ms.Write(pdf);
            if (pdf.Length > 0 && pdf[^1] != '\n') W("\n");
            long objOffset = ms.Position;
            W($"{metaNum} {metaGen} obj\n<</Type/Metadata/Subtype/XML/Length {ciphertext.Length}>>\nstream\n");
            ms.Write(ciphertext);
            W("\nendstream\nendobj\n");
            long xrefOffset = ms.Position;
            W($"xref\n{metaNum} 1\n{objOffset:D10} {metaGen:D5} n\r\n");
            W($"trailer\n<<{trailerItems}/Prev {startxref}>>\nstartxref\n{xrefOffset}\n%%EOF\n");
            byte[] output = ms.ToArray();
            // Output that PdfSharp cannot open with the same password, or whose metadata does not
            // parse, is discarded in favour of the input.
            return OpensWithWellFormedXmp(output, userPassword) ? output : pdf;
        }
        catch { return pdf; }
    }

    // Reopens the result with PdfSharp under the same password and checks that its
    // metadata stream reads back as well-formed XML.
    private static bool OpensWithWellFormedXmp(byte[] pdf, string userPassword)
    {
        try
        {
            // The stream is opened read-only over the result, and Import mode only reads the
            // document.
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), userPassword,
                PdfDocumentOpenMode.Import);
            // A catalog without a /Metadata dictionary or stream leaves s null and gives false.
            var s = doc.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream;
            // UnfilteredValue supplies the stream bytes after PdfSharp has decrypted and decoded
            // them.
            return s != null && WellFormed(Encoding.UTF8.GetString(s.UnfilteredValue));
        }
        catch { return false; }
    }
}
