/*
 * Finds every signature in a PDF and reports on each one. Validate reads the file as Latin-1 text
 * and follows the trailer, catalog, page tree and AcroForm fields. Collect walks the field tree
 * and gathers each signature field whose /ByteRange has four numbers. Check then handles each one
 * in turn: it places the widget on its page, counts the saves made after signing, decodes the CMS
 * signature or RFC 3161 token, and judges certificate trust offline with Trusted. CheckRevocation
 * is a separate, later online step that updates a SignatureInfo that Validate already returned.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>
/// Checks every digital signature and document timestamp a PDF carries: whether the bytes it
/// signed are unchanged, who signed and whether this machine trusts them, its timestamp, and what
/// the file's later updates changed.
/// </summary>
public static class SignatureValidator
{
    private static readonly Encoding Latin1 = Encoding.Latin1;
    /// <summary>
    /// The unsigned attribute that holds a signer's embedded timestamp token; it is matched against
    /// attribute OIDs in the CMS branch of Check.
    /// </summary>
    private const string TimestampTokenOid = "1.2.840.113549.1.9.16.2.14";

    /// <summary>The signatures of <paramref name="pdf"/>, in the order they were made; empty when it has none.</summary>
    public static List<SignatureInfo> Validate(byte[] pdf)
    {
        var found = new List<(string Field, string Widget, string Sig, int[] Range)>();
        // Latin-1 maps each byte to one char, so offsets into this string are the same as byte
        // offsets into pdf, which the ByteRange numbers rely on.
        string all = Latin1.GetString(pdf);
        List<int> pages;
        try
        {
            var xref = PdfXref.For(all);
            // When the cross-reference data yields no trailer dictionary, the last trailer written
            // in the text is used instead.
            string trailer = xref.TrailerDict.Length > 0 ? xref.TrailerDict : IncrementalAnnotService.LastTrailer(all);
            string catalog = SigningService.ObjBody(all, IncrementalAnnotService.RefNum(trailer, "Root"));
            pages = SigningService.CollectPages(all, IncrementalAnnotService.RefNum(catalog, "Pages"));
            var form = Resolve(all, PdfDictText.Get(catalog, "/AcroForm"));
            foreach (var field in PdfDictText.Items(Resolve(all, form == null ? null : PdfDictText.Get(form, "/Fields"))))
                Collect(all, field, found, 0);
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException) { return []; }

        var revisions = RevisionHistory.Read(pdf);
        // The end offset of every signed stretch, passed to each Check so it can tell whether a
        // later save holds another signature.
        var ends = found.Select(f => f.Range[2] + f.Range[3]).ToList();
        // The end of the signed bytes orders the signatures by when they were made: a range of 0
        // 1000 9000 500 ends at 9500 and comes before one ending further on.
        return found.OrderBy(f => f.Range[2] + f.Range[3])
            .Select(f => Check(pdf, all, pages, f.Field, f.Widget, f.Sig, f.Range, revisions, ends)).ToList();
    }

    /// <summary>Signature fields, down the field tree: each filled one with its widget and signature dictionary.</summary>
    private static void Collect(string all, string reference, List<(string, string, string, int[])> found, int depth)
    {
        // The depth cap stops recursion in /Kids trees that are very deep or loop back on
        // themselves.
        if (depth > 16 || Resolve(all, reference) is not { } field) return;
        // Children are visited first, so a parent that is itself a filled /Sig field is added
        // after its kids.
        foreach (var kid in PdfDictText.Items(PdfDictText.Get(field, "/Kids")))
            Collect(all, kid, found, depth + 1);
        if (PdfDictText.Get(field, "/FT") != "/Sig" || Resolve(all, PdfDictText.Get(field, "/V")) is not { } sig) return;
        var range = PdfDictText.Items(PdfDictText.Get(sig, "/ByteRange")).Select(int.Parse).ToArray();
        // Only the (start, length, start, length) form is kept; any other count is skipped.
        if (range.Length == 4) found.Add((reference, field, sig, range));
    }

    private static SignatureInfo Check(byte[] pdf, string all, List<int> pages, string fieldRef, string field, string sig,
        int[] range, List<RevisionHistory.Revision> revisions, List<int> ends)
    {
        // For a range of 0 1000 9000 500, signedEnd is 9500.
        int signedEnd = range[2] + range[3];
        // The signed stretch must end where one of the file's saves ends; anything else means the
        // file was written anew after signing.
        bool rangeMissing = range[0] != 0 || signedEnd > pdf.Length || range[1] > range[2]
                            || !revisions.Any(r => r.End == signedEnd || r.End == signedEnd + EolAfter(all, signedEnd));

        // Where its widget sits: the page it names, else the page whose /Annots lists it.
        var (x, y, w, h, pageIndex) = (0.0, 0.0, 0.0, 0.0, -1);
        if (PdfDictText.Get(field, "/P") is { } p && Regex.Match(p, @"^(\d+)") is { Success: true } pm)
            pageIndex = pages.IndexOf(int.Parse(pm.Groups[1].Value));
        if (pageIndex < 0 && Regex.Match(fieldRef, @"^(\d+)\s+\d+\s+R$") is { Success: true } fm)
            pageIndex = pages.FindIndex(n => PdfDictText.Items(Resolve(all, PdfDictText.Get(SigningService.ObjBody(all, n), "/Annots")))
                .Any(a => a.StartsWith(fm.Groups[1].Value + " ", StringComparison.Ordinal)));
        // x, y, w and h stay 0 when no page was found or the widget has no readable /Rect.
        if (pageIndex >= 0 && SigningService.ParseRect(PdfDictText.Get(field, "/Rect") ?? "") is { } r)
            (x, y, w, h) = SigningService.UserRectToDisplay(all, pages[pageIndex], r[0], r[1], r[2], r[3]);

        // Later saves, each counted once: a save that only adds validation data is no change.
        int after = 0, signedAfter = 0, comments = 0;
        // Only non-empty saves that begin at or after the signed end count as changes made after
        // this signature.
        foreach (var rev in revisions.Where(rv => rv.Start >= signedEnd && rv.End > rv.Start))
        {
            if (RevisionHistory.OnlyAddsValidationData(pdf, rev)) continue;
            after++;
            // A save that contains the end of some signature's range added a signature of its own.
            if (ends.Any(e => e > rev.Start && e <= rev.End)) signedAfter++;
            comments += RevisionHistory.AnnotationsIn(pdf, rev).Count;
        }

        var verified = SignatureInfo.Verification.Unverifiable;
        X509Certificate2? cert = null;
        X509Certificate2Collection? chain = null;
        DateTime? signedAt = PdfDate(PdfDictText.Get(sig, "/M"));
        string? name = PdfString(PdfDictText.Get(sig, "/Name"));
        bool hasTimestamp = false, timestampVerified = false;
        var timestampState = SignatureInfo.TimestampTrust.None;
        string? authority = null;
        DateTime? timestampAt = null;
        try
        {
            // The hex value of /Contents, with its brackets and any whitespace removed.
            byte[] contents = Convert.FromHexString(Regex.Replace(PdfDictText.Get(sig, "/Contents") ?? "", @"[<>\s]", ""));
            // The reserved room is padded with zeros after the DER value.
            AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out int used);
            // For example, if 8192 bytes were reserved and the DER value takes 3000 of them, only
            // those 3000 bytes are kept.
            contents = contents[..used];
            // The two signed stretches are joined, leaving out the gap that holds /Contents. When
            // the range failed its checks, nothing is checked and the result stays Unverifiable.
            byte[] content = rangeMissing ? [] : [.. pdf.AsSpan(range[0], range[1]), .. pdf.AsSpan(range[2], range[3])];
            Rfc3161TimestampToken? token = null;
            if (PdfDictText.Get(sig, "/SubFilter") == "/ETSI.RFC3161")
            {
                // A document timestamp: the authority's token over the signed bytes.
                if (!Rfc3161TimestampToken.TryDecode(contents, out token, out _)) throw new CryptographicException();
                if (!rangeMissing) verified = token.VerifySignatureForData(content, out cert)
                    ? SignatureInfo.Verification.Valid : SignatureInfo.Verification.Invalid;
                // Falls back to the certificate embedded with the token's first signer when
                // verification gave none back.
                cert ??= token.AsSignedCms().SignerInfos[0].Certificate;
                chain = token.AsSignedCms().Certificates;
                name = cert?.GetNameInfo(X509NameType.SimpleName, false);
                // For a document timestamp, the token's own time is both the signing time and the
                // timestamp time.
                signedAt = timestampAt = token.TokenInfo.Timestamp.LocalDateTime;
                (hasTimestamp, authority, timestampVerified) = (true, name, verified == SignatureInfo.Verification.Valid);
                timestampState = !timestampVerified ? SignatureInfo.TimestampTrust.Unverified
                    : Trusted(cert!, chain, timestampAt.Value) ? SignatureInfo.TimestampTrust.Trusted
                    : SignatureInfo.TimestampTrust.UnknownIssuer;
            }
            else
            {
                // The signature is detached: the signed bytes come from content, not from inside
                // the CMS.
                var cms = new SignedCms(new ContentInfo(content), detached: true);
                cms.Decode(contents);
                var signer = cms.SignerInfos[0];
                cert = signer.Certificate;
                chain = cms.Certificates;
                if (!rangeMissing)
                {
                    // Passing true checks only the signature value; whether the certificate is
                    // trusted is judged later with Trusted.
                    try { signer.CheckSignature(true); verified = SignatureInfo.Verification.Valid; }
                    catch (CryptographicException) { verified = SignatureInfo.Verification.Invalid; }
                }
                foreach (var a in signer.SignedAttributes)
                    if (a.Values[0] is Pkcs9SigningTime t) signedAt ??= t.SigningTime.ToLocalTime();
                var stamp = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == TimestampTokenOid);
                if (stamp != null && Rfc3161TimestampToken.TryDecode(stamp.Values[0].RawData, out token, out _))
                {
                    hasTimestamp = true;
                    // This checks that the token covers this signer's signature value, and returns
                    // the authority's certificate.
                    timestampVerified = token.VerifySignatureForSignerInfo(signer, out var tsa);
                    authority = tsa?.GetNameInfo(X509NameType.SimpleName, false);
                    timestampAt = token.TokenInfo.Timestamp.LocalDateTime;
                    timestampState = !timestampVerified ? SignatureInfo.TimestampTrust.Unverified
                        : Trusted(tsa!, token.AsSignedCms().Certificates, timestampAt.Value) ? SignatureInfo.TimestampTrust.Trusted
                        : SignatureInfo.TimestampTrust.UnknownIssuer;
                }
                else if (stamp != null) { hasTimestamp = true; timestampState = SignatureInfo.TimestampTrust.Unverified; }
            }
            // A token whose signing certificate could not be found cannot be judged, whatever the
            // earlier check said.
            if (token != null && cert == null) verified = SignatureInfo.Verification.Unverifiable;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or AsnContentException or ArgumentException)
        {
            // Any decoding or crypto failure leaves the signature Unverifiable, not Invalid.
            verified = SignatureInfo.Verification.Unverifiable;
        }

        var identity = SignatureInfo.Identity.Unchecked;
        // Trust is judged as of the timestamp, else the signing time, else now; a certificate this
        // machine trusts on its own also counts. Expiry is measured against the timestamp time or
        // now.
        if (cert != null)
            identity = Trusted(cert, chain, timestampAt ?? signedAt ?? DateTime.Now) || CertTrustService.IsTrustedOnThisMachine(cert)
                ? SignatureInfo.Identity.Trusted
                : cert.NotAfter < (timestampAt ?? DateTime.Now) ? SignatureInfo.Identity.Expired
                : SignatureInfo.Identity.Untrusted;
        // The certification level from the DocMDP transform parameters; 0 when the signature does
        // not certify.
        var level = Regex.Match(sig, @"/TransformMethod\s*/DocMDP[\s\S]*?/P\s+(\d)");
        // HasLtv searches the whole file for a /DSS entry, so every signature in one file gets the
        // same value.
        return new SignatureInfo
        {
            SignerName = name ?? cert?.GetNameInfo(X509NameType.SimpleName, false) ?? "(unknown)",
            FieldName = PdfString(PdfDictText.Get(field, "/T")) ?? "",
            PageIndex = pageIndex, XDip = x, YDip = y, WDip = w, HDip = h,
            Reason = PdfString(PdfDictText.Get(sig, "/Reason")),
            Location = PdfString(PdfDictText.Get(sig, "/Location")),
            ContactInfo = PdfString(PdfDictText.Get(sig, "/ContactInfo")),
            SignedAt = signedAt,
            Verified = verified,
            SignedRangeMissing = rangeMissing,
            Certificate = cert,
            ChainCertificates = chain,
            SelfIssued = cert != null && cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData),
            CertificateExpiry = cert?.NotAfter,
            SignerIdentity = identity,
            HasTimestamp = hasTimestamp,
            TimestampVerified = timestampVerified,
            TimestampState = timestampState,
            TimestampAuthority = authority,
            TimestampAt = timestampAt,
            CertifyLevel = level.Success ? int.Parse(level.Groups[1].Value) : 0,
            HasLtv = Regex.IsMatch(all, @"/DSS\s*(<<|\d+\s+\d+\s+R)"),
            RevisionsAfter = after,
            SignedRevisionsAfter = signedAfter,
            CommentsAfter = comments,
        };
    }

    /// <summary>
    /// Asks whether the signer's certificate was revoked, online, of the revocation services (OCSP,
    /// CRL) its certificates name, and sets the answer on <paramref name="signature"/> with
    /// <see cref="SignatureInfo.SetRevocation"/>: Checking meanwhile, then Good or Revoked, or
    /// Unreachable when no service answered. A self-issued certificate names none and is not asked
    /// about (<see cref="SignatureInfo.CanCheckRevocationOnline"/>). The answer is set on the
    /// caller's thread.
    /// </summary>
    public static async Task CheckRevocation(SignatureInfo signature)
    {
        if (!signature.CanCheckRevocationOnline) return;
        signature.SetRevocation(RevocationState.Checking, null, false);
        // The chain build blocks on network fetches, so it runs on the thread pool; the await
        // resumes on the caller's context before the second SetRevocation.
        var state = await Task.Run(() => Revocation(signature.Certificate!, signature.ChainCertificates));
        signature.SetRevocation(state, null, state != RevocationState.Unreachable);
    }

    private static RevocationState Revocation(X509Certificate2 cert, X509Certificate2Collection? extra)
    {
        using var chain = new X509Chain();
        // Online lookups for every element except the root, each fetch limited to 15 seconds.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
        if (extra != null) chain.ChainPolicy.ExtraStore.AddRange(extra);
        // The result of Build is not used; the per-element status flags below decide the answer.
        try { chain.Build(cert); }
        catch (CryptographicException) { return RevocationState.Unreachable; }
        // Combines the status flags of all chain elements into one value.
        var found = chain.ChainElements.SelectMany(e => e.ChainElementStatus).Aggregate(X509ChainStatusFlags.NoError, (all, s) => all | s.Status);
        // Revoked takes precedence over unknown. Statuses unrelated to revocation, such as an
        // untrusted root, do not change the answer to Good.
        return found.HasFlag(X509ChainStatusFlags.Revoked) ? RevocationState.Revoked
            : (found & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0 ? RevocationState.Unreachable
            : RevocationState.Good;
    }

    /// <summary>Whether <paramref name="cert"/> leads to a root this machine trusts, as of <paramref name="at"/>.</summary>
    private static bool Trusted(X509Certificate2 cert, X509Certificate2Collection? extra, DateTime at)
    {
        using var chain = new X509Chain();
        // Revocation is left to CheckRevocation. Checking the chain at the given time lets a
        // certificate that was valid when it signed still count as trusted after it expires.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = at;
        if (extra != null) chain.ChainPolicy.ExtraStore.AddRange(extra);
        try { return chain.Build(cert); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>The dictionary a value refers to, or the value itself; null for none.</summary>
    private static string? Resolve(string all, string? value) =>
        value != null && Regex.Match(value, @"^(\d+)\s+\d+\s+R$") is { Success: true } m
            ? SigningService.ObjBody(all, int.Parse(m.Groups[1].Value)) : value;

    /// <summary>The end-of-line bytes right after <paramref name="at"/>, which a save counts as its own.</summary>
    private static int EolAfter(string all, int at)
    {
        // For example, if a CR LF pair follows offset 9500, this returns 2, so a save ending at
        // 9502 still matches a signature ending at 9500.
        int i = at;
        while (i < all.Length && all[i] is '\r' or '\n') i++;
        return i - at;
    }

    /// <summary>A PDF text string, literal or hex (UTF-16 with its mark, else Latin-1).</summary>
    internal static string? PdfString(string? value)
    {
        // Null and empty both read as no string.
        if (string.IsNullOrEmpty(value)) return null;
        if (value.StartsWith('<'))
        {
            // A hex string starting with the FE FF mark is UTF-16 big-endian; any other hex string
            // is Latin-1.
            var raw = Convert.FromHexString(Regex.Replace(value, @"[<>\s]", ""));
            return raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF
                ? Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2) : Latin1.GetString(raw);
        }
        // Values that are not strings, such as names, come back as written.
        if (!value.StartsWith('(')) return value;
        var sb = new StringBuilder();
        // Walks between the outer parentheses. A named escape becomes its control character, and
        // any other escaped char is kept as itself. A backslash in the last inner position is kept
        // as it is.
        for (int i = 1; i < value.Length - 1; i++)
        {
            char c = value[i];
            if (c != '\\' || i + 1 >= value.Length - 1) { sb.Append(c); continue; }
            c = value[++i];
            sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => c });
        }
        // A literal string can also carry the UTF-16 mark, so it is checked for after the escapes
        // are resolved.
        var bytes = Latin1.GetBytes(sb.ToString());
        return bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF
            ? Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2) : sb.ToString();
    }

    /// <summary>A PDF date (D:YYYYMMDDHHmmSS+HH'mm'), in local time; null when it doesn't read.</summary>
    private static DateTime? PdfDate(string? value)
    {
        // Fourteen digits, then an optional sign with hours and minutes (the apostrophes are
        // optional), or Z.
        var m = Regex.Match(PdfString(value) ?? "", @"D:(\d{14})(?:([+-])(\d{2})'?(\d{2})'?|Z)?");
        if (!m.Success) return null;
        var local = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // With no offset, or with Z, the clock time is returned exactly as written, with no zone
        // conversion.
        if (!m.Groups[2].Success) return local;
        var offset = new TimeSpan(int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value), 0);
        // The signed offset places the time in its zone, and the result is converted to this
        // machine's local time.
        return new DateTimeOffset(local, m.Groups[2].Value == "-" ? -offset : offset).LocalDateTime;
    }
}
