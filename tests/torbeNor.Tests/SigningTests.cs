using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>Digital IDs, signing, checking signatures, the signing route and timestamps, as the Sign tab's handlers join them.</summary>
[Collection("Environment")]   // Digital IDs are listed in the settings
public sealed class SigningTests
{
    private const string Thai = "สมชาย ใจดี";

    /// <summary>
    /// The editor lays a visible signature's text out and rasterises its pictures with WPF
    /// (SignLook); here each line of the text is one laid-out line, drawn over a clear picture.
    /// </summary>
    private static readonly SigningService.Appearance Look = new(
        (spec, _) => new SigningService.TextPlan(
            spec.Text.Split('\n').Select((t, i) => new SigningService.TextLine(t, 20, 60 + 50 * i)).ToList(),
            "Loma", 40, (0, 0, 128), 0, (10, 10, 980, 320)),
        (w, h, _, _) => (w, h, new byte[w * h * 3], new byte[w * h]),
        _ => CidFontEmbedder.FontBytes);

    /// <summary>The document signed: an A4 page with a grey box drawn on it.</summary>
    private static readonly byte[] Document = TestPdf.Pdf(null, [TestPdf.A4], "0.5 g 72 670 200 100 re f");

    private static X509Certificate2 NewId(string folder, string name)
    {
        var id = DigitalIdService.CreateSelfSigned(new SelfSignedRequest(name, "", "", "", "TH", 2048, false, 5,
            false, Path.Combine(folder, name + ".pfx"), "pw"));
        Assert.Contains(DigitalIdService.List(), d => d.Key == id.Key);
        return DigitalIdService.Load(id, () => "pw")!;
    }

    private static SigningService.SignInfo Info(SigningService.VisiblePlacement? visible = null, int certify = 0, string? tsa = null, bool ltv = false) =>
        new(null, "อนุมัติ", "กรุงเทพฯ", null, DateTime.Now, tsa, visible, certify, Ltv: ltv);

    /// <summary>The text every form XObject of the signature widget's appearance draws, decompressed.</summary>
    private static string AppearanceText(byte[] pdf)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        var widget = (PdfDictionary)((PdfReference)doc.Pages[0].Elements.GetArray("/Annots")!.Elements[0]).Value;
        var sb = new StringBuilder();
        void Walk(PdfDictionary form)
        {
            sb.Append(Encoding.Latin1.GetString(form.Stream.UnfilteredValue));
            foreach (var x in form.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject")?.Elements.Values ?? [])
                if (x is PdfReference { Value: PdfDictionary inner } && inner.Elements.GetName("/Subtype") == "/Form") Walk(inner);
        }
        Walk((PdfDictionary)((PdfReference)widget.Elements.GetDictionary("/AP")!.Elements["/N"]!).Value);
        return sb.ToString();
    }

    [Fact]
    public void ASelfSignedIdSignsVisiblyInThaiAndAChangedByteBreaksTheSignature()
    {
        using var home = new TempHome();
        var cert = NewId(home.Folder, Thai);
        var signed = SigningService.Sign(Document, cert, Info(new SigningService.VisiblePlacement(0, 300, 600, 240, 81.6)), Look);

        var sig = Assert.Single(SignatureValidator.Validate(signed));
        Assert.Equal((Thai, SignatureInfo.Standing.Sealed, 0), (sig.SignerName, sig.Status, sig.PageIndex));
        Assert.True(sig.SelfIssued);
        Assert.Equal(SignatureInfo.Identity.Untrusted, sig.SignerIdentity);
        Assert.Equal((300, 600, 240), (Math.Round(sig.XDip), Math.Round(sig.YDip), Math.Round(sig.WDip)));
        // The name is drawn as shaped text in an embedded subset, and copies out as Thai.
        Assert.Matches("/ActualText <FEFF[0-9A-F]*" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(Thai)), AppearanceText(signed));
        Assert.Contains("/FontFile2", Encoding.Latin1.GetString(signed));

        // One byte of the page's drawing changes: the signed bytes no longer match.
        int at = Encoding.Latin1.GetString(signed).IndexOf(" re", StringComparison.Ordinal) - 1;
        signed[at] = (byte)(signed[at] == (byte)'0' ? '1' : '0');
        var broken = Assert.Single(SignatureValidator.Validate(signed));
        Assert.Equal(SignatureInfo.Standing.Problem, broken.Status);
        Assert.Equal(SignatureInfo.Verification.Invalid, broken.Verified);
    }

    [Fact]
    public void AnUnsignedSignatureFieldOfTheFormIsSignedIntoWhereItStands()
    {
        using var home = new TempHome();
        const double pageHeight = 842 / 0.75;
        var form = FormAuthorService.AddField(Document, 0, (100, 200, 200, 60), pageHeight, NewFieldKind.Signature, "");
        form = FormAuthorService.AddField(form, 0, (100, 300, 160, 24), pageHeight, NewFieldKind.Text, "Name");
        Assert.True(FormAuthorService.IsUnsignedSignatureField(form, 0, 0));
        Assert.False(FormAuthorService.IsUnsignedSignatureField(form, 0, 1));

        // As the editor signs a press on the field: the placement is the field's box, in the field.
        var signed = SigningService.Sign(form, NewId(home.Folder, "Ann"),
            Info(new SigningService.VisiblePlacement(0, 100, 200, 200, 60)) with { IntoExistingField = true }, Look);

        Assert.False(FormAuthorService.IsUnsignedSignatureField(signed, 0, 0));
        Assert.Equal(["Signature", "Name"], FormAuthorService.GetFieldBoxes(signed, 0, pageHeight).Select(f => f.Name));
        Assert.Equal(SignatureInfo.Standing.Sealed, Assert.Single(SignatureValidator.Validate(signed)).Status);

        // A form whose catalog holds its AcroForm inline, signed on a Thai machine: the signature joins
        // the form's fields, and its date is in the Gregorian calendar.
        using var inline = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(form), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        var acroForm = new PdfDictionary();
        foreach (var (key, value) in inline.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements) acroForm.Elements[key] = value;
        inline.Internals.Catalog.Elements["/AcroForm"] = acroForm;
        using var inlineForm = new MemoryStream();
        inline.Save(inlineForm);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new("th-TH");
        try { signed = SigningService.Sign(inlineForm.ToArray(), NewId(home.Folder, "Ben"), Info(), null); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        using var read = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(signed), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.Equal(3, read.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!.Elements.Count);
        Assert.Equal(DateTime.Now.Year, Assert.Single(SignatureValidator.Validate(signed)).SignedAt!.Value.Year);
    }

    [Fact]
    public void ASecondSignatureKeepsTheFirstValidUnlessTheFirstCertifiedNoChanges()
    {
        using var home = new TempHome();
        var first = NewId(home.Folder, "Ann");
        var second = NewId(home.Folder, "Ben");

        var once = SigningService.Sign(Document, first, Info(), null);
        var twice = SigningService.Sign(once, second, Info(), null);
        var sigs = SignatureValidator.Validate(twice);
        Assert.Equal(["Ann", "Ben"], sigs.Select(s => s.SignerName));
        Assert.Equal(SignatureInfo.Standing.ChangedAllowed, sigs[0].Status);
        Assert.Equal((1, 0), (sigs[0].SignedRevisionsAfter, sigs[0].CommentsAfter));
        Assert.Equal(SignatureInfo.Standing.Sealed, sigs[1].Status);

        // A certification that allows no changes is broken by any later signature.
        var certified = SigningService.Sign(Document, first, Info(certify: 1), null);
        var after = SignatureValidator.Validate(SigningService.Sign(certified, second, Info(), null));
        Assert.Equal((1, false, SignatureInfo.Standing.Problem), (after[0].CertifyLevel, after[0].ChangesPermitted, after[0].Status));

        // A linearized file: its last startxref names the first-page section at its top, whose /Prev
        // points forward to the main one. The two are one save, which the signature covers.
        var pdf = new StringBuilder("%PDF-1.4\n");
        int top = pdf.Length;
        pdf.Append("xref\n0 0\ntrailer\n<< /Size 4 /Root 1 0 R /Prev 0000000000 >>\nstartxref\n0\n%%EOF\n");
        var offsets = new List<int>();
        foreach (var body in new[] { "/Type /Catalog /Pages 2 0 R", "/Type /Pages /Kids [3 0 R] /Count 1", "/Type /Page /Parent 2 0 R /MediaBox [0 0 595 842]" })
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{offsets.Count} 0 obj\n<< {body} >>\nendobj\n");
        }
        pdf.Replace("/Prev 0000000000", $"/Prev {pdf.Length:D10}");
        pdf.Append("xref\n0 4\n0000000000 65535 f \n").AppendJoin("", offsets.Select(o => $"{o:D10} 00000 n \n"))
           .Append($"trailer\n<< /Size 4 /Root 1 0 R >>\nstartxref\n{top}\n%%EOF\n");
        var linearized = Encoding.Latin1.GetBytes(pdf.ToString());
        Assert.Single(RevisionHistory.Read(linearized));
        Assert.Equal(SignatureInfo.Standing.Sealed, Assert.Single(SignatureValidator.Validate(SigningService.Sign(linearized, first, Info(), null))).Status);
    }

    [Fact]
    public void TheSigningRouteReadsBackInOrderThroughSignaturesAndIsNoChangeToThem()
    {
        using var home = new TempHome();
        var route = new SigningRoute([new RouteSigner("Ann", "ann@example.com"), new RouteSigner("Ben", "ben@example.com")],
            "Kim", "กรุณาลงนาม", 0, DateTime.Now, "kim@example.com");
        var routed = SigningRouteStore.Write(Document, route);
        var signed = SigningService.Sign(routed, NewId(home.Folder, "Ann"), Info(), null);

        var back = SigningRouteStore.Read(signed)!;
        Assert.Equal(["Ann", "Ben"], back.Signers.Select(s => s.Name));
        var sigs = SignatureValidator.Validate(signed);
        Assert.Equal(1, back.Next(sigs.Count));
        Assert.Equal("Ann", Assert.Single(RouteMail.SignedSoFar(back, sigs)).Name);
        var mail = RouteMail.Build(RouteMailKind.Next, back, sigs, "Ann", "a.pdf", "a", true, "");
        Assert.Equal(("ben@example.com", "kim@example.com"), (Assert.Single(mail.To).Email, Assert.Single(mail.Cc).Email));

        // Changing the route after signing leaves the signature as it was.
        var rerouted = SigningRouteStore.Write(signed, back with { Signers = [.. back.Signers, new RouteSigner("Cat")] });
        Assert.Equal(3, SigningRouteStore.Read(rerouted)!.Signers.Count);
        Assert.Equal(SignatureInfo.Standing.Sealed, Assert.Single(SignatureValidator.Validate(rerouted)).Status);
    }

    [Fact]
    public void TheValidationDataOfAFileWithACrossReferenceStreamChangesNothingSigned()
    {
        using var home = new TempHome();
        // The file's last section a cross-reference stream, as a file saved with object streams has: the updates follow it.
        var pdf = Document;
        string all = Encoding.Latin1.GetString(pdf), trailer = IncrementalAnnotService.LastTrailer(all);
        var section = new StringBuilder();
        XrefSection.Append(section, pdf.Length, new Dictionary<int, int>(), IncrementalAnnotService.DictInt(trailer, "Size"),
            IncrementalAnnotService.RefNum(trailer, "Root"), IncrementalAnnotService.LastInt(all, "startxref"), null, null, asStream: true);
        pdf = [.. pdf, .. Encoding.Latin1.GetBytes(section.ToString())];
        var cert = NewId(home.Folder, "Ann");

        var signed = SigningService.Sign(pdf, cert, Info(ltv: true), null);
        Assert.Contains("/Type /XRef", Encoding.Latin1.GetString(signed, pdf.Length, signed.Length - pdf.Length));
        Assert.Equal((true, SignatureInfo.Standing.Sealed), Assert.Single(SignatureValidator.Validate(signed)) is var s ? (s.HasLtv, s.Status) : default);
        var certified = SignatureValidator.Validate(SigningService.Sign(pdf, cert, Info(certify: 1, ltv: true), null));
        Assert.Equal(SignatureInfo.Standing.Sealed, Assert.Single(certified).Status);
    }

    [Fact]
    public void ATimestampedSignatureCarriesTheStandInAuthoritysToken()
    {
        using var home = new TempHome();
        using var tsa = new TsaStandIn.StandIn();
        var cert = NewId(home.Folder, "Ann");

        var signed = SigningService.Sign(Document, cert, Info(tsa: tsa.Url, ltv: true), null);
        var sig = Assert.Single(SignatureValidator.Validate(signed));
        Assert.Equal((true, true, "torbeNor Test Timestamp Authority"), (sig.HasTimestamp, sig.TimestampVerified, sig.TimestampAuthority));
        Assert.Equal(SignatureInfo.TimestampTrust.UnknownIssuer, sig.TimestampState);
        Assert.InRange(sig.TimestampAt!.Value, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(2));
        // The certificates went into the document's store in an update of their own, which changes nothing signed.
        Assert.Equal((true, SignatureInfo.Standing.Sealed), (sig.HasLtv, sig.Status));

        // The date and time stamp: the authority's token over the whole file.
        var stamped = SignatureValidator.Validate(SigningService.Timestamp(signed, tsa.Url));
        Assert.Equal((2, "torbeNor Test Timestamp Authority", SignatureInfo.Verification.Valid),
            (stamped.Count, stamped[1].SignerName, stamped[1].Verified));

        string gone = tsa.Url;
        tsa.Dispose();
        Assert.Throws<SigningService.TimestampUnavailableException>(() => SigningService.Sign(Document, cert, Info(tsa: gone), null));
    }

    [Fact]
    public async Task ARevokedSignersCertificateReadsAsRevokedOnceCheckedOnline()
    {
        // An authority this user trusts, whose revocation list (served here) names one of two signers; its name is
        // its own, so another run at the same time neither finds its list nor removes it.
        using var caKey = System.Security.Cryptography.RSA.Create(2048);
        var caRequest = new CertificateRequest($"CN=torbeNor Test CA {Guid.NewGuid():N}", caKey, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(1));
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        string crlUrl = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/ca.crl";
        probe.Stop();
        X509Certificate2 Signer(string name, byte serial)
        {
            using var key = System.Security.Cryptography.RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([crlUrl]));
            using var made = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), [serial]);
            return made.CopyWithPrivateKey(key);
        }
        using var revoked = Signer("Ann", 7);
        using var kept = Signer("Ben", 8);
        var list = new CertificateRevocationListBuilder();
        list.AddEntry(revoked, DateTimeOffset.UtcNow.AddHours(-1));
        byte[] crl = list.Build(ca, 1, DateTimeOffset.UtcNow.AddDays(7), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var server = new System.Net.HttpListener { Prefixes = { crlUrl[..^"ca.crl".Length] } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var asked = await server.GetContextAsync();
                asked.Response.OutputStream.Write(crl);
                asked.Response.Close();
            }
        });
        // Trusted for the test's length only: a revocation list is read for a chain that ends in a trusted root.
        Assert.True(CertTrustService.TrustOnThisMachine(ca));
        try
        {
            var sigs = SignatureValidator.Validate(SigningService.Sign(SigningService.Sign(Document, revoked, Info(), null), kept, Info(), null));
            foreach (var sig in sigs) await SignatureValidator.CheckRevocation(sig);
            Assert.Equal((RevocationState.Revoked, false), (sigs[0].Revocation, sigs[0].IdentityEstablished));
            Assert.Equal((RevocationState.Good, true, true), (sigs[1].Revocation, sigs[1].RevocationOnline, sigs[1].IdentityEstablished));
        }
        finally
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(ca);
            // .NET keeps a copy of each revocation list it read (PEM) under the user's profile on Linux: it goes too.
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "corefx", "cryptography", "crls");
            foreach (var copy in Directory.Exists(cache) ? Directory.GetFiles(cache) : [])
                if (File.ReadAllText(copy).Contains(Convert.ToBase64String(crl)[..48])) File.Delete(copy);
        }
    }
}
