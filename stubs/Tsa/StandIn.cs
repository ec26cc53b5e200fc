// Stands in for an RFC 3161 timestamp authority (the servers the signing dialog names) on
// 127.0.0.1: it answers a POSTed application/timestamp-query with a granted
// application/timestamp-reply whose token, over the request's hash and nonce, is signed by its own
// test authority. That authority's key and certificate are made when it starts and kept nowhere.
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using StandIns;

namespace TsaStandIn;

/// <summary>The stand-in authority; <see cref="Url"/> is what a signature's timestamp server points at.</summary>
public sealed class StandIn : IDisposable
{
    private readonly StandInListener _listener;
    private readonly RSA _key = RSA.Create(2048);
    private long _serial;

    /// <param name="port">0 takes a free one.</param>
    public StandIn(int port = 0)
    {
        var request = new CertificateRequest("CN=torbeNor Test Timestamp Authority", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // A timestamp authority's certificate names time stamping, and only that, as critical.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true));
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _listener = new StandInListener(port, Answer);
        Url = $"http://127.0.0.1:{_listener.Port}/tsa";
    }

    public string Url { get; }

    /// <summary>The test authority's certificate (with its key).</summary>
    public X509Certificate2 Certificate { get; }

    public void Dispose()
    {
        _listener.Dispose();
        Certificate.Dispose();
        _key.Dispose();
    }

    private void Answer(HttpListenerContext context)
    {
        using var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        byte[]? reply = context.Request.HttpMethod == "POST" && context.Request.ContentType == "application/timestamp-query"
            ? Reply(body.ToArray()) : null;
        context.Response.StatusCode = reply == null ? 400 : 200;
        context.Response.ContentType = "application/timestamp-reply";
        if (reply != null) context.Response.OutputStream.Write(reply);
        context.Response.Close();
    }

    /// <summary>TimeStampResp: status granted and the token; null when the request doesn't read.</summary>
    private byte[]? Reply(byte[] query)
    {
        if (!Rfc3161TimestampRequest.TryDecode(query, out var request, out _)) return null;
        var serial = new BigInteger(Interlocked.Increment(ref _serial)).ToByteArray(isUnsigned: true, isBigEndian: true);
        var info = new Rfc3161TimestampTokenInfo(new Oid("1.3.6.1.4.1.99999.1"), request.HashAlgorithmId,
            request.GetMessageHash(), serial, DateTimeOffset.UtcNow, accuracyInMicroseconds: 1_000_000, isOrdering: false,
            nonce: request.GetNonce());
        var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
        var signer = new CmsSigner(Certificate)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = request.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
        };
        signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
        signer.SignedAttributes.Add(SigningCertificateV2());
        cms.ComputeSignature(signer, silent: true);

        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence()) writer.WriteInteger(0);   // PKIStatus granted
            writer.WriteEncodedValue(cms.Encode());
        }
        return writer.Encode();
    }

    /// <summary>The signing-certificate-v2 attribute (RFC 5035) naming the authority's certificate by its SHA-256 hash.</summary>
    private AsnEncodedData SigningCertificateV2()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
            writer.WriteOctetString(SHA256.HashData(Certificate.RawData));
        return new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"), writer.Encode());
    }
}
