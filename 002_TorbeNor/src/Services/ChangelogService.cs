using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>One change in a release: its kind (new, improved, fixed) and its text in both languages.</summary>
/// <param name="WhereEn">Where in the program to find it, shown under the text; may be empty.</param>
public sealed record ChangeItem(string Kind, string En, string Th, string? WhereEn = null, string? WhereTh = null)
{
    /// <summary>The Thai text when asked for and given, else the English.</summary>
    public string Text(bool th) => th && !string.IsNullOrWhiteSpace(Th) ? Th : En;

    /// <summary>Where to find it, in the same language choice as <see cref="Text"/>.</summary>
    public string? Where(bool th) => th && !string.IsNullOrWhiteSpace(WhereTh) ? WhereTh : WhereEn;
}

/// <summary>One release of the changelog: its version (three parts), its date (yyyy-MM-dd) and its changes.</summary>
public sealed record ChangeRelease(string Version, string Date, List<ChangeItem> Items);

/// <summary>
/// The release log: changelog.json beside the version manifest on the update feed, kept in
/// <see cref="DataFolders.Local"/> once fetched, so the update offer lists what a new version
/// brings and, after the update, the start screen and the what's-new window show it.
/// </summary>
public static class ChangelogService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static string FilePath => Path.Combine(DataFolders.Local, "changelog.json");

    private static string FeedUrl => new Uri(new Uri(UpdateService.VersionUrl), "changelog.json").ToString();

    /// <summary>The release log this install holds; empty before the first fetch.</summary>
    public static List<ChangeRelease> BuiltIn
    {
        get
        {
            try { return File.Exists(FilePath) ? Parse(File.ReadAllText(FilePath)) ?? [] : []; }
            catch { return []; }
        }
    }

    /// <summary>
    /// The release log up to <paramref name="latest"/>: the kept one when it already has that release,
    /// else the feed's, which is then kept. Null when the feed can't be reached or read.
    /// </summary>
    public static async Task<List<ChangeRelease>?> FetchAsync(Version latest)
    {
        var kept = BuiltIn;
        if (kept.Any(r => System.Version.TryParse(r.Version, out var v) && Three(v) >= Three(latest))) return kept;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"torbeNor/{UpdateService.Current}");
            var text = await http.GetStringAsync(FeedUrl).ConfigureAwait(false);
            if (Parse(text) is not { } log) return null;
            Directory.CreateDirectory(DataFolders.Local);
            File.WriteAllText(FilePath, text);
            return log;
        }
        catch { return null; }
    }

    /// <summary>The releases after <paramref name="current"/> up to <paramref name="latest"/>, newest first.</summary>
    public static List<ChangeRelease> Between(IEnumerable<ChangeRelease> releases, Version current, Version latest) =>
        releases
            .Select(r => (r, v: System.Version.TryParse(r.Version, out var v) ? Three(v) : null))
            .Where(x => x.v != null && x.v > Three(current) && x.v <= Three(latest))
            .OrderByDescending(x => x.v)
            .Select(x => x.r)
            .ToList();

    /// <summary>A release date (yyyy-MM-dd) as "d MMM yyyy" in the chosen language; anything else as it stands.</summary>
    public static string DateText(string date, bool th) =>
        DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d MMM yyyy", CultureInfo.GetCultureInfo(th ? "th-TH" : "en-GB"))
            : date;

    private static List<ChangeRelease>? Parse(string json)
    {
        try { return JsonSerializer.Deserialize<List<ChangeRelease>>(json, Json)?.Where(r => r.Version != null && r.Items != null).ToList(); }
        catch { return null; }
    }

    private static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));
}
