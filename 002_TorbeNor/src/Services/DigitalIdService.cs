using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// One Digital ID the user can sign with: a certificate with its private key in the user's
/// certificate store, or a password-protected .pfx file.
/// </summary>
public sealed class DigitalId
{
    /// <summary>"store:" and the thumbprint, or "file:" and the path; what a signing template remembers.</summary>
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public string Subject { get; init; } = "";
    /// <summary>The issuer's name.</summary>
    public string Issuer { get; init; } = "";
    /// <summary>When the certificate ends; <see cref="DateTime.MaxValue"/> when it isn't known (a file not opened yet).</summary>
    public DateTime Expires { get; init; } = DateTime.MaxValue;
    /// <summary>The .pfx file, for a file ID; null for one in the store.</summary>
    public string? PfxPath { get; init; }
    public bool IsFile => PfxPath != null;
    /// <summary>The certificate: a store ID's always, a file ID's once it was opened in this session.</summary>
    public X509Certificate2? Certificate { get; init; }
    /// <summary>Where it is kept, as the user reads it.</summary>
    public string Store => PfxPath ?? Loc.Instance["mid.badge.store"];

    public override string ToString() => DisplayName;
}

/// <summary>
/// The user's Digital IDs: those in the current user's certificate store ("My") that hold a
/// private key fit for signing, and the .pfx files added by path (<see cref="AppSettings.DigitalIdFiles"/>).
/// A file's password is asked when it is first used and its opened certificate is kept until the
/// program closes.
/// </summary>
public static class DigitalIdService
{
    /// <summary>Opened .pfx files of this session, by path.</summary>
    private static readonly Dictionary<string, X509Certificate2> Opened = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every Digital ID: the store's first, then the files that still exist.</summary>
    public static List<DigitalId> List()
    {
        var ids = new List<DigitalId>();
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            foreach (var cert in store.Certificates)
                if (cert.HasPrivateKey && CanSign(cert)) ids.Add(FromStore(cert));
        }
        catch (CryptographicException) { }   // no store for this user yet
        foreach (var path in AppSettings.Current.DigitalIdFiles.Where(File.Exists))
            ids.Add(FromFile(path));
        return ids;
    }

    /// <summary>
    /// Adds a .pfx file to the list. <paramref name="askPassword"/> may open it now (blank skips);
    /// a password that opens it is kept for this session.
    /// </summary>
    public static DigitalId AddFileAsking(string path, Func<string?> askPassword)
    {
        path = Path.GetFullPath(path);
        var files = AppSettings.Current.DigitalIdFiles;
        if (!files.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            files.Add(path);
            AppSettings.Current.Save();
        }
        if (askPassword() is { Length: > 0 } password)
        {
            try { Open(path, password); }
            catch (CryptographicException) { }   // listed all the same; signing asks again
        }
        return FromFile(path);
    }

    /// <summary>
    /// The ID's certificate with its private key: a store ID's at once, a file's after its
    /// password. Null when the password is not given; a wrong one throws <see cref="CryptographicException"/>.
    /// </summary>
    public static X509Certificate2? Load(DigitalId id, Func<string?> askPassword)
    {
        if (!id.IsFile) return id.Certificate;
        if (Opened.TryGetValue(id.PfxPath!, out var open)) return open;
        return askPassword() is { } password ? Open(id.PfxPath!, password) : null;
    }

    /// <summary>
    /// Makes a new self-signed Digital ID from <paramref name="request"/>: into the user's
    /// certificate store, or as a .pfx file with its password, which is then listed.
    /// </summary>
    public static DigitalId CreateSelfSigned(SelfSignedRequest request)
    {
        using var key = RSA.Create(request.KeyBits);
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(request.Name);
        if (!string.IsNullOrWhiteSpace(request.OrgUnit)) name.AddOrganizationalUnitName(request.OrgUnit);
        if (!string.IsNullOrWhiteSpace(request.Org)) name.AddOrganizationName(request.Org);
        if (!string.IsNullOrWhiteSpace(request.Email)) name.AddEmailAddress(request.Email);
        if (!string.IsNullOrWhiteSpace(request.CountryCode)) name.AddCountryOrRegion(request.CountryCode);
        var req = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Signing PDFs needs the signature bits; a general-purpose ID may also encrypt.
        var usage = X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation;
        if (request.ForEncryption) usage |= X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment;
        req.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.4"), new Oid("1.3.6.1.4.1.311.10.3.12")], false));   // e-mail protection, document signing
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        if (!string.IsNullOrWhiteSpace(request.Email))
        {
            var san = new SubjectAlternativeNameBuilder();
            san.AddEmailAddress(request.Email);
            req.CertificateExtensions.Add(san.Build());
        }
        var now = DateTimeOffset.Now;
        using var made = req.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(Math.Max(1, request.ValidYears)));

        if (request.ToWindowsStore)
        {
            var stored = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null,
                X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(stored);
            return FromStore(stored);
        }
        string path = Path.GetFullPath(request.PfxPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, made.Export(X509ContentType.Pkcs12, request.PfxPassword));
        return AddFileAsking(path, () => request.PfxPassword);
    }

    /// <summary>
    /// Removes the ID: a file is only taken off the list (it stays on disk); a store ID is deleted
    /// from the store. False when that fails.
    /// </summary>
    public static bool Remove(DigitalId id)
    {
        if (id.IsFile)
        {
            Opened.Remove(id.PfxPath!);
            bool removed = AppSettings.Current.DigitalIdFiles.RemoveAll(p => string.Equals(p, id.PfxPath, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed) AppSettings.Current.Save();
            return removed;
        }
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, id.Key["store:".Length..], false);
            if (found.Count == 0) return false;
            store.RemoveRange(found);
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    private static X509Certificate2 Open(string path, string password)
    {
        var cert = X509CertificateLoader.LoadPkcs12FromFile(path, password);
        if (!cert.HasPrivateKey) throw new CryptographicException("The file holds no private key.");
        Opened[path] = cert;
        return cert;
    }

    /// <summary>Whether the certificate's key may sign: no key usage named, or a signing one.</summary>
    private static bool CanSign(X509Certificate2 cert) =>
        cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault() is not { } ku
        || (ku.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0;

    private static DigitalId FromStore(X509Certificate2 cert) => new()
    {
        Key = "store:" + cert.Thumbprint,
        DisplayName = cert.GetNameInfo(X509NameType.SimpleName, false),
        Subject = cert.Subject,
        Issuer = cert.GetNameInfo(X509NameType.SimpleName, true),
        Expires = cert.NotAfter,
        Certificate = cert,
    };

    private static DigitalId FromFile(string path)
    {
        Opened.TryGetValue(path, out var cert);
        return new DigitalId
        {
            Key = "file:" + path,
            DisplayName = cert?.GetNameInfo(X509NameType.SimpleName, false) ?? Path.GetFileNameWithoutExtension(path),
            Subject = cert?.Subject ?? "",
            Issuer = cert?.GetNameInfo(X509NameType.SimpleName, true) ?? "",
            PfxPath = path,
            Certificate = cert,
        };
    }
}
