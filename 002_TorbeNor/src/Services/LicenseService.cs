using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>What the installed licence (or the key just offered) amounts to on this computer.</summary>
public enum LicenseStatus { None, Licensed, Trial, Expired, Invalid, WrongMachine, Released }

/// <summary>A licence as checked: its status and, when its signature verified, what it names.</summary>
public sealed record LicenseInfo(
    LicenseStatus Status,
    string? Name = null,
    string? Edition = null,
    DateTime? Issued = null,
    DateTime? Expires = null)
{
    /// <summary>Whole days left until <see cref="Expires"/>; 0 without an end date or after it.</summary>
    public int TrialDaysLeft => Expires is { } end ? Math.Max(0, (int)Math.Ceiling((end - TrustedTime.UtcNow).TotalDays)) : 0;
}

/// <summary>
/// The personal licence: a text the licence server issues for one computer, signed with the
/// server's private key and checked here against its public key, so only the server can make one.
/// It is kept in license.arnlic in <see cref="DataFolders.Local"/>; a released or refunded licence
/// is remembered by its hash and is not taken again on this computer. What a licence allows, with
/// a site licence (<see cref="SiteLicenseService"/>) counted as well, is <see cref="EffectiveTier"/>.
/// </summary>
public static class LicenseService
{
    private const string Header = "TORBENOR-LICENSE";

    /// <summary>The trial length the licence messages name, in days.</summary>
    public const int TrialLength = 30;

    internal static string FilePath => Path.Combine(DataFolders.Local, "license.arnlic");
    private static string ReleasedPath => Path.Combine(DataFolders.Local, "released.txt");

    /// <summary>
    /// No launch-free period runs: every feature free until a date would pass the licence check by
    /// the date alone.
    /// </summary>
    public static bool LaunchFreeActive => false;
    public static string LaunchFreeUntilText => "";

    /// <summary>The string key of why the last licence checked was not taken (lic.bad, lic.wrongmachine, …); null when it was, or when there was none.</summary>
    public static string? LastReason { get; private set; }

    /// <summary>The installed licence as it stands now.</summary>
    public static LicenseInfo Current()
    {
        string? text = null;
        try { if (File.Exists(FilePath)) text = File.ReadAllText(FilePath); }
        catch { /* unreadable: as if none */ }
        var info = text == null ? new LicenseInfo(LicenseStatus.None) : Check(text);
        LastReason = ReasonFor(info.Status);
        return info;
    }

    /// <summary>Checks a pasted key or a licence file's text and installs it when it is a valid licence for this computer.</summary>
    public static LicenseInfo Activate(string? text)
    {
        var info = Check(text);
        LastReason = ReasonFor(info.Status);
        if (info.Status != LicenseStatus.Licensed) return info;
        try
        {
            Directory.CreateDirectory(DataFolders.Local);
            File.WriteAllText(FilePath, text!.Trim() + "\n");
        }
        catch { return new LicenseInfo(LicenseStatus.None); }
        AppSettings.Current.LicenseActivatedOn = DateTime.Now.ToString("yyyy-MM-dd");
        AppSettings.Current.Save();
        return info;
    }

    /// <summary>Removes the licence from this computer; the same key may be activated again.</summary>
    public static void Deactivate()
    {
        try { File.Delete(FilePath); } catch { }
        AppSettings.Current.LicenseActivatedOn = "";
        AppSettings.Current.Save();
    }

    /// <summary>Releases the licence so it can move to another computer: the tombstone (sealed for the server), or null when none is installed.</summary>
    public static string? ReleaseForTransfer() => Release("released", null);

    /// <summary>Removes the licence for a refund under <paramref name="refundRef"/>: the tombstone, or null when none is installed.</summary>
    public static string? RefundAndRevoke(string refundRef) => Release("refund", refundRef);

    /// <summary>The SHA-256 (hex) of the installed licence's signed content; "" when none verifies.</summary>
    public static string CurrentLicenseHash()
    {
        try { return File.Exists(FilePath) && VerifiedPayload(File.ReadAllText(FilePath), Header) is { } p ? Hash(p) : ""; }
        catch { return ""; }
    }

    /// <summary>The personal licence's tier, or the site licence's when that is higher; Free without either.</summary>
    public static Tier EffectiveTier()
    {
        var lic = Current();
        var own = lic.Status == LicenseStatus.Licensed ? TierOf(lic.Edition) : Tier.Free;
        var site = SiteLicenseService.Current();
        var bySite = site.Status == SiteLicenseStatus.Active ? SiteLicenseService.TierOf(site) : Tier.Free;
        return own > bySite ? own : bySite;
    }

    /// <summary>True when the effective tier reaches the one the feature needs.</summary>
    public static bool Allows(ProFeature feature) => EffectiveTier() >= RequiredTier(feature);

    /// <summary>The plan a feature needs: the everyday Pro tools need Standard, the heavy ones Professional.</summary>
    public static Tier RequiredTier(ProFeature feature) => feature switch
    {
        ProFeature.Ocr or ProFeature.Ai or ProFeature.BookScanExport or ProFeature.FormDataMerge or ProFeature.Batch
            => Tier.Professional,
        _ => Tier.Standard,
    };

    public static string TierName(Tier tier) => Loc.Instance[tier switch
    {
        Tier.Professional => "tier.professional",
        Tier.Standard => "tier.standard",
        _ => "tier.free",
    }];

    /// <summary>The tier an edition name stands for ("professional", "standard"); anything else is Free.</summary>
    internal static Tier TierOf(string? edition) => edition?.Trim().ToLowerInvariant() switch
    {
        "professional" or "pro" => Tier.Professional,
        "standard" => Tier.Standard,
        _ => Tier.Free,
    };

    private static LicenseInfo Check(string? text)
    {
        if (VerifiedPayload(text, Header) is not { } payload) return new LicenseInfo(LicenseStatus.Invalid);
        Sheet? sheet;
        try { sheet = JsonSerializer.Deserialize<Sheet>(payload); }
        catch { return new LicenseInfo(LicenseStatus.Invalid); }
        if (sheet is null) return new LicenseInfo(LicenseStatus.Invalid);
        var info = new LicenseInfo(LicenseStatus.Licensed, sheet.name, sheet.edition, sheet.issued, sheet.expires);
        if (!string.Equals(sheet.mid, MachineCode.Get(), StringComparison.OrdinalIgnoreCase))
            return info with { Status = LicenseStatus.WrongMachine };
        if (IsReleased(Hash(payload))) return info with { Status = LicenseStatus.Released };
        if (sheet.expires is { } end && end < TrustedTime.UtcNow) return info with { Status = LicenseStatus.Expired };
        return info;
    }

    private static string? ReasonFor(LicenseStatus status) => status switch
    {
        LicenseStatus.Invalid => "lic.bad",
        LicenseStatus.WrongMachine => "lic.wrongmachine",
        LicenseStatus.Released => "lic.released",
        _ => null,
    };

    private static string? Release(string eventType, string? refundRef)
    {
        var hash = CurrentLicenseHash();
        if (hash.Length == 0) return null;
        try
        {
            Directory.CreateDirectory(DataFolders.Local);
            File.AppendAllText(ReleasedPath, hash + "\n");
            File.Delete(FilePath);
        }
        catch { return null; }
        AppSettings.Current.LicenseActivatedOn = "";
        AppSettings.Current.Save();
        // Sealed like the receipts: only the licence server can read which licence left which computer.
        var tomb = JsonSerializer.Serialize(new { ev = eventType, mid = MachineCode.Get(), licHash = hash, rfd = refundRef,
            ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") });
        return CryptoBox.Encrypt(tomb, LicenseRequestService.EncPublicKeyXml);
    }

    private static bool IsReleased(string hash)
    {
        try { return File.Exists(ReleasedPath) && File.ReadLines(ReleasedPath).Any(l => l.Trim() == hash); }
        catch { return false; }
    }

    private static string Hash(byte[] payload) => Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();

    /// <summary>
    /// The signed content of a licence text ("<paramref name="header"/>", then base64 content "." base64
    /// signature, line breaks allowed) when its RSA-PSS SHA-256 signature verifies against the licence
    /// server's public key — the one requests are sealed to, whose private half signs what the server
    /// issues. Null for anything else.
    /// </summary>
    internal static byte[]? VerifiedPayload(string? text, string header)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var lines = text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length < 2 || lines[0] != header) return null;
        var parts = string.Concat(lines.Skip(1)).Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);
            using var rsa = RSA.Create();
            rsa.FromXmlString(LicenseRequestService.EncPublicKeyXml);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss) ? payload : null;
        }
        catch { return null; }
    }

    /// <summary>The signed content of a personal licence.</summary>
    private sealed record Sheet(string? name, string? edition, string? mid, DateTime? issued, DateTime? expires);
}
