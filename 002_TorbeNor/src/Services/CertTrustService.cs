using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Makes one Digital ID's signatures read as trusted: on this machine (its certificate in the
/// user's trusted roots, or trusted people when another authority issued it), or elsewhere by
/// handing the certificate over as a .cer file or an Acrobat FDF data-exchange file.
/// </summary>
public static class CertTrustService
{
    /// <summary>Whether the certificate itself is among the trusted roots or trusted people of this user or machine.</summary>
    public static bool IsTrustedOnThisMachine(X509Certificate2 cert)
    {
        foreach (var location in (StoreLocation[])[StoreLocation.CurrentUser, StoreLocation.LocalMachine])
            foreach (var name in (StoreName[])[StoreName.Root, StoreName.TrustedPeople])
            {
                try
                {
                    using var store = new X509Store(name, location);
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0) return true;
                }
                catch (CryptographicException) { }   // a store this user has none of
            }
        return false;
    }

    /// <summary>
    /// Trusts the certificate for this user: a self-issued one as a root, another in trusted
    /// people. False when the store refuses (Windows asks the user to confirm a new root).
    /// </summary>
    public static bool TrustOnThisMachine(X509Certificate2 cert)
    {
        bool selfIssued = cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);
        try
        {
            using var store = new X509Store(selfIssued ? StoreName.Root : StoreName.TrustedPeople, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Only the public part: the private key never leaves its ID.
            store.Add(X509CertificateLoader.LoadCertificate(cert.RawData));
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>A file name (without extension) for the certificate: its holder's name with what a file name can't hold replaced.</summary>
    public static string FileNameFor(X509Certificate2 cert)
    {
        string name = cert.GetNameInfo(X509NameType.SimpleName, false);
        if (string.IsNullOrWhiteSpace(name)) name = "certificate";
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Trim();
    }

    /// <summary>Writes the certificate (public part, DER) as a .cer file.</summary>
    public static void SaveCer(X509Certificate2 cert, string path) =>
        File.WriteAllBytes(path, cert.Export(X509ContentType.Cert));

    /// <summary>
    /// The certificate as an Acrobat FDF data-exchange file: one contact with its name, e-mail
    /// and certificate in the PPKLite address book, which Acrobat and Reader import as a trusted
    /// identity. <paramref name="when"/> dates the file.
    /// </summary>
    public static byte[] BuildAcrobatFdf(X509Certificate2 cert, DateTime when)
    {
        string name = SigningService.PdfText(cert.GetNameInfo(X509NameType.SimpleName, false));
        string email = SigningService.PdfText(cert.GetNameInfo(X509NameType.EmailName, false));
        string date = SigningService.PdfDate(when);
        var body = new StringBuilder()
            .Append("%FDF-1.2\n%\u00E2\u00E3\u00CF\u00D3\n")
            .Append("1 0 obj\n<< /FDF << /PPK << /AddressBook << /Entries [")
            .Append($"<< /ABEType 1 /ID 1 /Cert <{Convert.ToHexString(cert.RawData)}> /Trust 2 >> ")
            .Append($"<< /ABEType 3 /ID 2 /Name {name} /Email {email} /Certs [1] >>")
            .Append("] /NextID 3 >> >> ")
            .Append($"/Created ({date}) >> /Type /Catalog >>\nendobj\n")
            .Append("trailer\n<< /Root 1 0 R >>\n%%EOF\n");
        return Encoding.Latin1.GetBytes(body.ToString());
    }
}
