using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>One signer in an ordered route.</summary>
public sealed record RouteSigner(string Name, string Email = "");

/// <summary>
/// The ordered signing route: which signatures (by count) are each person's to add, the sender, an
/// optional note, and the sign-mode start count. Stored as a hex-encoded JSON /SoldadexRoute entry in the
/// document catalog.
/// </summary>
public sealed record SigningRoute(IReadOnlyList<RouteSigner> Signers, string From, string Message,
                                  int StartCount, DateTime Created, string FromEmail = "")
{
    /// <summary>Next signer index (0-based) with the document's current signature count, clamped.</summary>
    public int Next(int signatures) => Math.Clamp(signatures - StartCount, 0, Signers.Count);

    public bool Done(int signatures) => Next(signatures) >= Signers.Count;
}

/// <summary>
/// Embeds/reads the /SoldadexRoute entry as plain JSON in a hex string.
/// </summary>
public static class SigningRouteStore
{
    private static readonly Encoding L1 = Encoding.Latin1;
    private const string Key = "/SoldadexRoute";

    private sealed class Dto
    {
        public List<RouteSigner> Signers { get; set; } = [];
        public string From { get; set; } = "";
        public string FromEmail { get; set; } = "";
        public string Message { get; set; } = "";
        public int StartCount { get; set; }
        public DateTime Created { get; set; }
    }

    /// <summary>The document's route, or null if this document doesn't carry one.</summary>
    public static SigningRoute? Read(byte[] pdf)
    {
        // A quick byte search for the key skips full parsing for documents that never had a route.
        if (pdf.AsSpan().IndexOf(L1.GetBytes(Key)) < 0) return null;
        try
        {
            // Latin-1 maps every byte to one char, so string indexes match byte offsets and the
            // text round-trips to the same bytes.
            string s = L1.GetString(pdf);
            var xref = PdfXref.For(s);
            int rootNum = IncrementalAnnotService.RefNum(
                xref.TrailerDict.Length > 0 ? xref.TrailerDict : IncrementalAnnotService.LastTrailer(s), "Root");
            string? hex = PdfDictText.Entries(IncrementalAnnotService.ObjBody(s, rootNum))
                .FirstOrDefault(p => p.Key == Key).Value?.Trim();
            if (hex == null || !hex.StartsWith('<')) return null;

            // Whitespace inside the hex string is stripped, since FromHexString rejects it.
            string hexBody = Regex.Replace(hex.Trim('<', '>'), "\\s", "");
            var d = JsonSerializer.Deserialize<Dto>(Encoding.UTF8.GetString(Convert.FromHexString(hexBody)));
            // A route with no signers counts as no route.
            if (d == null || d.Signers.Count == 0) return null;

            return new SigningRoute(d.Signers, d.From, d.Message, d.StartCount, d.Created, d.FromEmail ?? "");
        }
        catch { return null; }
    }

    /// <summary>Add or replace the route, as an incremental update ending in %%EOF.</summary>
    public static byte[] Write(byte[] pdf, SigningRoute route)
    {
        string s = L1.GetString(pdf);
        var xref = PdfXref.For(s);
        int startxref = IncrementalAnnotService.LastInt(s, "startxref");
        string trailer = xref.TrailerDict.Length > 0 ? xref.TrailerDict : IncrementalAnnotService.LastTrailer(s);
        // Writing a plain-text catalog into an encrypted file would not match its encryption, so
        // it is refused.
        if (Regex.IsMatch(trailer, "/Encrypt\\b")) throw new InvalidOperationException("The document is encrypted.");

        int prevSize = IncrementalAnnotService.DictInt(trailer, "Size");
        int rootNum = IncrementalAnnotService.RefNum(trailer, "Root");
        var entries = PdfDictText.Entries(IncrementalAnnotService.ObjBody(s, rootNum));

        string json = JsonSerializer.Serialize(new Dto
        {
            Signers = route.Signers.ToList(), From = route.From, FromEmail = route.FromEmail,
            Message = route.Message, StartCount = route.StartCount, Created = route.Created,
        });
        // Any earlier route entry is dropped before the new one is added, so the rewritten catalog
        // holds exactly one /SoldadexRoute.
        var ents = entries.Where(p => p.Key != Key).ToList();
        ents.Add((Key, "<" + Convert.ToHexString(Encoding.UTF8.GetBytes(json)) + ">"));

        var sb = new StringBuilder();
        var newOffsets = new Dictionary<int, int>();
        int baseLen = pdf.Length;
        // The new object must start on its own line; without this it could run into the previous
        // %%EOF marker.
        if (!s.EndsWith("\n", StringComparison.Ordinal)) sb.Append('\n');

        // Offsets are byte positions in the output: Latin-1 maps each char to one byte, so builder
        // length plus the original length gives the position where the new root object starts.
        newOffsets[rootNum] = baseLen + sb.Length;
        sb.Append(rootNum).Append(" 0 obj\n<<\n")
          .Append(string.Join("\n", ents.Select(p => p.Key + " " + p.Value)))
          .Append("\n>>\nendobj\n");

        XrefSection.Append(sb, baseLen, newOffsets, prevSize, rootNum, startxref,
                           xref.IdArray, XrefSection.InfoRef(s), XrefSection.IsStreamAt(s, startxref));

        byte[] tail = L1.GetBytes(sb.ToString());
        var output = new byte[pdf.Length + tail.Length];
        Buffer.BlockCopy(pdf, 0, output, 0, pdf.Length);
        Buffer.BlockCopy(tail, 0, output, pdf.Length, tail.Length);
        return output;
    }
}
