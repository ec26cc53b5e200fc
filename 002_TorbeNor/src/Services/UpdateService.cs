using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>
/// Checks the published version manifest and upgrades in place - download the new setup and run it SILENTLY
/// (close → install → relaunch). The existing install's settings/translation are kept and no wizard opens.
/// Verifies the installer's own signing before running anything it downloads.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// The version manifest. `..._url` exists only so the update flow can be verified against a local
    /// manifest + installer - never a way to point a production build at someone else's updates.
    /// </summary>
    private const string DefaultVersionUrl = "https://app.example/version.json";
    private const string DefaultSetupUrl = "https://dl.app.example/torbenor-setup.exe";
    private const string SetupHost = "dl.app.example";

    internal static string VersionUrl =>
        Environment.GetEnvironmentVariable("TORBENOR_UPDATE_URL") is { Length: > 0 } custom ? custom : DefaultVersionUrl;

    /// <summary>
    /// A manifest is the one thing here deciding where an installer comes from - an absolute https URL
    /// on our host only. Anything else falls back to the canonical address (which is itself Authenticode-
    /// verified before it's run), so a hijacked or broken manifest can't redirect the download.
    /// </summary>
    internal static bool SetupUrlAllowed(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && string.Equals(uri.Host, SetupHost, StringComparison.OrdinalIgnoreCase);

    public static Version Current => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
    public static string CurrentText => Current.ToString(3);

    /// <summary>
    /// Did a downgrade reach this install? Whatever installer the check ran is Authenticode-verified, so a
    /// signed rollback is a "valid" update - but it isn't one. <paramref name="target"/> is the version
    /// version.json points at.
    /// </summary>
    public static bool DidNotReach(string target) => DidNotReach(target, Current);

    /// <summary>
    /// cmd.exe arguments for the silent upgrade: give this process a few seconds to exit, run the setup
    /// silently, and when a relaunch was asked for but the setup failed, start the existing copy again.
    /// </summary>
    public static string UpdateCommand(string setup, bool thai, bool relaunch, string? self)
    {
        var args = "/SILENT /SUPPRESSMSGBOXES /NORESTART /SP- /LANG=" + (thai ? "thai" : "english")
                   + " /ARNUPDATE" + (relaunch ? " /RELAUNCH" : "");
        // "if errorlevel 1" is true for any exit code of 1 or more. The old copy is restarted only
        // when a relaunch was asked for and its path is known.
        var fallback = relaunch && !string.IsNullOrEmpty(self) ? " & if errorlevel 1 start \"\" \"" + self + "\"" : "";
        // ping sends 4 echoes one second apart, so this waits about 3 seconds for the app to exit
        // before setup touches its files. The empty "" is the window title that start expects
        // first, and /wait makes errorlevel carry the setup's exit code.
        return $"/c ping -n 4 127.0.0.1 > nul & start \"\" /wait \"{setup}\" {args}{fallback}";
    }

    /// <summary>
    /// Offer <paramref name="latest"/> unless the user declined that same version (compared on three parts)
    /// less than a day ago.
    /// </summary>
    public static bool ShouldOffer(Version latest, string? declined, DateTime declinedUtc, DateTime nowUtc)
    {
        static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));
        // With no declined version, or one that doesn't parse, the offer is always made.
        if (!Version.TryParse(declined, out var skipped)) return true;
        // A release newer than the declined one is offered at once, whatever the time.
        if (Three(latest) > Three(skipped)) return true;
        // The declined version returns after 24 hours: declined at 09:00, it is offered again from
        // 09:00 the next day. A declinedUtc ahead of nowUtc keeps it hidden until that gap closes.
        return nowUtc - declinedUtc >= TimeSpan.FromDays(1);
    }

    internal static bool DidNotReach(string target, Version current) =>
        Version.TryParse(target, out var wanted)
        && new Version(current.Major, current.Minor, Math.Max(0, current.Build)) <
           new Version(wanted.Major, wanted.Minor, Math.Max(0, wanted.Build));

    /// <summary>
    /// version.json's `notes` split into display lines. One string keeps the manifest small, but the old
    /// dialog drew the whole thing as ONE paragraph - every feature of a release ran together on a wrapped
    /// line, and a long one could be clipped from view. Bullets count as separators, and each entry's own
    /// leading dash is dropped so the UI draws exactly one marker per line.
    /// </summary>
    public static List<string> NoteLines(string? notes) =>
        (notes ?? "").Split(['\n', '\r', '·', '•'])
            .Select(l => l.Trim().TrimStart('-', '*', ' ').Trim())
            .Where(l => l.Length > 0)
            .ToList();

    /// <summary>Check for a newer release. Network failure / no valid manifest ⇒ <see cref="UpdateOutcome.CouldNotCheck"/>.
    /// skipThrottle = data migration's forced refresh: don't spend the normal 20h gap AND don't move it on.</summary>
    public static async Task<UpdateResult> CheckAsync(bool force = false, bool skipThrottle = false)
    {
        var s = AppSettings.Current;
        if (!s.UpdateCheckEnabled && !force) return new(UpdateOutcome.Skipped);
        // A LastUpdateCheckUtc ahead of the clock makes the difference negative, so checks stay
        // skipped until the clock passes it.
        if (!force && !skipThrottle && DateTime.UtcNow - s.LastUpdateCheckUtc < TimeSpan.FromHours(20))
            return new(UpdateOutcome.Skipped);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"torbeNor/{Current}");
            // Always ask for a fresh manifest - a cached one could hide a release that is already out.
            http.DefaultRequestHeaders.CacheControl = new() { NoCache = true, NoStore = true };
            using var resp = await http.GetAsync(VersionUrl).ConfigureAwait(false);
            // The response's Date header is a network clock reading for TrustedTime - taken before the status
            // check, so an error response still counts.
            if (resp.Headers.Date is { } srvDate) TrustedTime.ReportNetworkTime(srvDate.UtcDateTime);
            resp.EnsureSuccessStatusCode();
            var dto = JsonSerializer.Deserialize<Dto>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // The gap is stamped before the manifest is validated, so a malformed manifest still
            // waits 20 hours for the next automatic check.
            if (!skipThrottle) { s.LastUpdateCheckUtc = DateTime.UtcNow; s.Save(); }
            if (dto?.version is null || !Version.TryParse(dto.version, out var latest))
                return new(UpdateOutcome.CouldNotCheck);
            if (latest <= Current) return new(UpdateOutcome.UpToDate);
            // version.json says where the hosted setup lives, so the app downloads it directly. Only a URL
            // under our own host counts: a hijacked or broken manifest mustn't get to point the downloader
            // somewhere else. Anything else ⇒ the canonical one.
            return new(UpdateOutcome.Available,
                       new UpdateInfo(latest, string.IsNullOrWhiteSpace(dto.url) ? "https://app.example/" : dto.url,
                                      dto.notes ?? "", dto.notesTh ?? "",
                                      SetupUrlAllowed(dto.setup ?? "") ? dto.setup! : DefaultSetupUrl));
        }
        catch { return new(UpdateOutcome.CouldNotCheck); }
    }

    /// <summary>
    /// Fetch the new setup to a temp .exe, reporting fractional progress. Returns the path, or null on any failure.
    /// The returned file gets run, so it is checked as an ARTIFACT, not just by where it came from: its size,
    /// its 'MZ' header and the installer's own Authenticode trust.
    /// </summary>
    public static async Task<string?> DownloadInstallerAsync(string url, IProgress<double>? progress, CancellationToken ct)
    {
        // A fresh GUID per download means runs never collide, and the name matches
        // DownloadedInstallerName, so the sweep can remove leftovers.
        var path = Path.Combine(Path.GetTempPath(), $"torbenor-setup-{Guid.NewGuid():N}.exe");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"torbeNor/{Current}");
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(path))
            {
                var buf = new byte[128 * 1024];
                long done = 0; int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                { await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false); done += n;
                  // Progress is only reported when the server sent a positive Content-Length. The
                  // clamp keeps it at 1 if more bytes arrive than announced.
                  if (total is > 0) progress?.Report(Math.Clamp((double)done / total.Value, 0, 1)); }
            }
            var len = new FileInfo(path).Length;
            if (len < 1_000_000) { TryDelete(path); return null; }                  // too small to be the installer
            using (var chk = File.OpenRead(path))                                   // 'MZ'
                if (chk.ReadByte() != 0x4D || chk.ReadByte() != 0x5A) { TryDelete(path); return null; }
            // The signature check runs last, after the cheap size and header checks have ruled out
            // obvious junk.
            if (!InstallerTrust.IsOurInstaller(path, out var why))
                { LogRefusal(url, why!); TryDelete(path); return null; }
            return path;
        }
        catch { TryDelete(path); return null; }
    }

    private static void LogRefusal(string url, string why)
    {
        try
        {
            // Logging failures are swallowed, so a refusal still returns null to the caller.
            var dir = DataFolders.Roaming; Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "update-check.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm}  refused installer from {url} - {why}{Environment.NewLine}");
        }
        catch { }
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// Exactly the names <see cref="DownloadInstallerAsync"/> gives its temp files (a 32-hex-digit GUID).
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DownloadedInstallerName =
        new(@"^torbenor-setup-[0-9a-f]{32}\.exe$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Sweep installers orphaned by an update that was downloaded and then never ran. Only names matching
    /// <see cref="DownloadedInstallerName"/> count, and the age filter leaves a download that may still be in
    /// use alone. Best-effort, and never the caller's problem.
    /// </summary>
    internal static (int Deleted, long Bytes) DeleteDownloadedInstallers(string folder, TimeSpan minAge, DateTime nowUtc)
    {
        int deleted = 0; long bytes = 0;
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "torbenor-setup-*.exe"))
            {
                // The wildcard alone would also take names like torbenor-setup-old.exe, so the
                // regex is the real filter.
                if (!DownloadedInstallerName.IsMatch(Path.GetFileName(path))) continue;   // not ours at all
                try
                {
                    var fi = new FileInfo(path);
                    // Files with a future write time give a negative age and are skipped as well.
                    if (nowUtc - fi.LastWriteTimeUtc < minAge) continue;                  // possibly working right now

                    var size = fi.Length;
                    fi.Delete();
                    // A file only counts once its delete has succeeded, so a locked installer adds
                    // nothing to the totals.
                    deleted++;
                    bytes += size;
                }
                catch { }
            }
        }
        catch { }
        // A missing or unreadable folder yields (0, 0), and one file's failure doesn't stop the
        // rest.
        return (deleted, bytes);
    }

    /// <summary>
    /// Removes downloaded installers older than ten minutes from the temp folder.
    /// Fire-and-forget and never throws.
    /// </summary>
    public static void CleanUpDownloadedInstallers() =>
        _ = Task.Run(() => DeleteDownloadedInstallers(Path.GetTempPath(), TimeSpan.FromMinutes(10), DateTime.UtcNow));

    private sealed record Dto(string? version, string? url, string? notes, string? notesTh, string? setup);
}
