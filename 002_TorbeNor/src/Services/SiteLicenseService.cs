using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>
/// The site licence: an *.arnsite file the licence server issues for one Windows domain (its SID),
/// signed like a personal licence. It counts on the domain's machines once they have been on the
/// company network — a domain controller answered — within the last <see cref="ConfirmDays"/> days.
/// The app re-checks every six hours (MainWindow's CheckLicenseOnStartup).
/// </summary>
public static class SiteLicenseService
{
    private const string Header = "TORBENOR-SITE";

    /// <summary>How long a confirmation on the company network lasts, in days.</summary>
    internal const int ConfirmDays = 60;

    internal static string FilePath => Path.Combine(DataFolders.Local, "site.arnsite");

    /// <summary>Raised when an import or a re-check changed the state.</summary>
    public static event Action? Changed;

    /// <summary>The installed site licence as it stands on this machine now.</summary>
    public static SiteLicenseState Current()
    {
        string text;
        try
        {
            if (!File.Exists(FilePath)) return SiteLicenseState.None;
            text = File.ReadAllText(FilePath);
        }
        catch { return SiteLicenseState.None; }
        if (Read(text) is not { } sheet) return new SiteLicenseState(SiteLicenseStatus.Invalid);

        var verified = AppSettings.Current.SiteVerifiedUtc;
        var state = new SiteLicenseState(SiteLicenseStatus.Active, sheet.id, sheet.customer, sheet.edition, sheet.domain,
            verified, sheet.expires);
        var dom = DomainMembership.Current;
        // The SID decides: a domain can be renamed, its SID stays.
        if (!dom.Joined || !string.Equals(dom.Sid, sheet.sid, StringComparison.OrdinalIgnoreCase))
            return state with { Status = SiteLicenseStatus.NotThisDomain };
        var now = TrustedTime.UtcNow;
        if (sheet.expires is { } end && end < now) return state with { Status = SiteLicenseStatus.Expired };
        if (verified is not { } at || now - at > TimeSpan.FromDays(ConfirmDays))
            return state with { Status = SiteLicenseStatus.NeedsDomainCheck };
        return state;
    }

    /// <summary>The tier the site licence's edition stands for.</summary>
    public static Tier TierOf(SiteLicenseState state) => LicenseService.TierOf(state.Edition);

    /// <summary>
    /// Installs a site licence file. <paramref name="error"/> is "invalid" when its signature does not
    /// verify, else the reason it could not be read or kept.
    /// </summary>
    public static bool TryImport(string path, out string? error)
    {
        try
        {
            var text = File.ReadAllText(path);
            if (Read(text) == null)
            {
                error = "invalid";
                return false;
            }
            Directory.CreateDirectory(DataFolders.Local);
            File.WriteAllText(FilePath, text);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        // A new licence starts unconfirmed; the re-check that follows confirms it on the company network.
        AppSettings.Current.SiteVerifiedUtc = null;
        AppSettings.Current.Save();
        error = null;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Confirms the domain on the network when a site licence for it is installed; raises <see cref="Changed"/> when the state moved.</summary>
    public static async Task RefreshAsync()
    {
        var before = Current();
        if (before.Status is not (SiteLicenseStatus.Active or SiteLicenseStatus.NeedsDomainCheck)) return;
        if (await DomainControllerAnswersAsync(DomainMembership.Current.DnsName).ConfigureAwait(false))
        {
            AppSettings.Current.SiteVerifiedUtc = TrustedTime.UtcNow;
            AppSettings.Current.Save();
        }
        if (Current() != before) Changed?.Invoke();
    }

    /// <summary>True when the domain's name resolves and one of its addresses takes an LDAP connection: the machine is on the company network.</summary>
    private static async Task<bool> DomainControllerAnswersAsync(string? domain)
    {
        if (string.IsNullOrEmpty(domain)) return false;
        try
        {
            foreach (var ip in await Dns.GetHostAddressesAsync(domain).ConfigureAwait(false))
            {
                using var tcp = new TcpClient(ip.AddressFamily);
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try
                {
                    await tcp.ConnectAsync(ip, 389, wait.Token).ConfigureAwait(false);
                    return true;
                }
                catch { /* this address did not answer: try the next */ }
            }
        }
        catch { /* the name does not resolve: off the company network */ }
        return false;
    }

    private static SiteSheet? Read(string text)
    {
        if (LicenseService.VerifiedPayload(text, Header) is not { } payload) return null;
        try { return JsonSerializer.Deserialize<SiteSheet>(payload); }
        catch { return null; }
    }

    /// <summary>The signed content of a site licence.</summary>
    private sealed record SiteSheet(string? id, string? customer, string? edition, string? domain, string? sid, DateTime? expires);
}
