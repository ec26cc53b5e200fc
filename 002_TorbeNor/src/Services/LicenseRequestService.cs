/*
 * Builds licence requests and receipts for the server, sends them over HTTP, and polls for the
 * result of a request. Each request carries a human-readable reference from NewRef, NewTestRef or
 * NewRefundRef, plus a JSON payload that BuildIssueBody encrypts with the embedded public key.
 * SubmitAsync, PostReceiptAsync and PollAsync each create their own short-lived HttpClient against
 * ApiBase, and they report any network or server failure as false or an empty tuple instead of
 * throwing. PollAsync hands the response body to ParseResult, which tells a delivered key from a
 * rejection.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>Licenckérelmek összeállítása, küldése és az eredmény lekérdezése a szerverről.</summary>
public static class LicenseRequestService
{
    /// <summary>
    /// Fallback server base used when the TORBENOR_API_URL environment variable is unset or empty.
    /// </summary>
    private const string DefaultApiBase = "https://api.license-requests.example";
    /// <summary>
    /// RSA public key in XML form, passed to every CryptoBox.Encrypt call here, for both request
    /// bodies and receipts.
    /// </summary>
    internal const string EncPublicKeyXml = "<RSAKeyValue><Modulus>" +
        "5W/Hh0e+HSeO+Cke1miVgWGVhDrYV/RfGgSH7rvloXaI1zmvsHK7Bg0+6ze0YMqz0apnNup0K0F4" +
        "YedDWf2MxLYNXoy75HpkyAq82OiYJh3AyGASHgXrqVjqc1eIH2myBDHLH02GnCQH6RhRK76Y/EGD" +
        "+T29B1tvBxsMkVgq7oKlCMp4hZ5HwMGWx5UEwZUHPisd+hBJLLVKRGeRL0JLK5fEVTiYU5PVBMbO" +
        "tCnGwdOU6u0kQT+2TtqxXfPSVBb4J6hRPqsP4sFFHszdEEZVDfvcCWau31nNYiczdpWO5stz4kXU" +
        "xmsVd3eG0qxF7bo55qPY5syCDi1YUaHBkncLrQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// Read on every access, so a change to the environment variable takes effect on the next call.
    /// </summary>
    internal static string ApiBase
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("TORBENOR_API_URL");
            // Trailing slashes are trimmed because every caller appends a path that starts with
            // '/'. A base ending in "/" would otherwise give "//v1/...".
            return string.IsNullOrEmpty(v) ? DefaultApiBase : v.TrimEnd('/');
        }
    }

    /// <summary>Belső deduplikációs kulcs gépre (nem kérés-azonosító; a nyers gépkód sosem)</summary>
    private static string DedupeKey() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("torbenor-dedupe|" + MachineCode.Get())), 0, 16).ToLowerInvariant();

    /// <summary>Kérelem-azonosító (REF-XXXX-YYYY, könnyen olvasható ábécé); a kérelem-szövegbe is beágyazódik.</summary>
    public static string NewRef() => NewCode("REF");

    /// <summary>Tesztkulcs-kérelem azonosítója (TEST-XXXX-YYYY).</summary>
    public static string NewTestRef() => NewCode("TEST");

    /// <summary>Visszatérítési kérelem-azonosító (RFD-XXXX-YYYY).</summary>
    public static string NewRefundRef() => NewCode("RFD");

    private static string NewCode(string prefix)
    {
        // The alphabet has 32 symbols and leaves out I, O, 0 and 1.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var b = RandomNumberGenerator.GetBytes(8);
        // 256 is a multiple of 32, so x % 32 picks every symbol equally often. For example, byte
        // 200 gives 200 % 32 = 8, which is 'J'.
        var c = b.Select(x => alphabet[x % alphabet.Length]).ToArray();
        // The eight chosen characters are split into two groups of four after the prefix, giving a
        // form like REF-XXXX-YYYY.
        return $"{prefix}-{new string(c, 0, 4)}-{new string(c, 4, 4)}";
    }

    /// <summary>A kérelem szövege (titkosított adatok); egyedi kiadás esetén annak adatai is benne vannak.</summary>
    public static string BuildIssueBody(string reference, LicenseRequestService.Buyer buyer, LicenseRequestService.SiteRequest? site = null)
    {
        // With a site request, Kind is replaced by "site" and an extra "s" object holds domain,
        // SID and seat count. Otherwise buyer.Kind is sent as given.
        var encJson = site == null
            ? JsonSerializer.Serialize(new { mid = MachineCode.Get(), r = reference, k = buyer.Kind, n = buyer.Name, e = buyer.Email, b = buyer.Billing, v = UpdateService.Current.ToString() })
            : JsonSerializer.Serialize(new { mid = MachineCode.Get(), r = reference, k = "site", n = buyer.Name, e = buyer.Email, b = buyer.Billing, v = UpdateService.Current.ToString(), s = new { domain = site.Domain, sid = site.Sid, seats = site.Seats } });
        // The result is a marker line, then the encrypted payload, then a closing newline.
        return "TORBENOR-REQUEST\n" + CryptoBox.Encrypt(encJson, EncPublicKeyXml) + "\n";
    }

    /// <summary>Küldés előtti áttekintés: mely adatok kerülnek a kérelembe.</summary>
    public static string PreviewText(LicenseRequestService.Buyer buyer)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(buyer.Name)) sb.AppendLine($"• Name: {buyer.Name}   (encrypted)");
        if (!string.IsNullOrWhiteSpace(buyer.Email)) sb.AppendLine($"• E-mail: {buyer.Email}   (encrypted)");
        // CR characters are removed so that CRLF and LF input split the same way. Blank billing
        // lines are dropped, and each remaining line gets its own bullet.
        foreach (var line in buyer.Billing.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            sb.AppendLine($"• {line}   (encrypted)");
        // The machine code is listed without the "(encrypted)" label, unlike the buyer fields
        // above.
        sb.AppendLine($"• Machine code: {MachineCode.Get()}");
        return sb.ToString();
    }

    private static HttpClient NewApiHttp()
    {
        // A new client per call, disposed by each caller's using. A request that runs past 15
        // seconds throws, and the callers' catch blocks turn that into a failure result.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"torbeNor/{UpdateService.Current}");
        return http;
    }
    /// <summary>
    /// The payload is serialized to JSON and posted to ApiBase plus path, with UTF-8 encoding and
    /// the application/json content type.
    /// </summary>
    private static async Task<HttpResponseMessage> PostJsonAsync(HttpClient http, string path, object payload) =>
        await http.PostAsync(ApiBase + path,
            new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")).ConfigureAwait(false);

    /// <summary>A kérelem elküldése a szervernek; hiba/offline esetén false.</summary>
    public static async Task<bool> SubmitAsync(string reference, LicenseRequestService.Buyer buyer, LicenseRequestService.SiteRequest? site = null)
    {
        // Any exception, whether DNS, timeout or encryption, yields false. A non-success HTTP
        // status also yields false.
        try
        {
            using var http = NewApiHttp();
            using var resp = await PostJsonAsync(http, "/v1/request", new { reference, body = BuildIssueBody(reference, buyer, site), dedupeKey = DedupeKey() }).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Nyugta (esemény) titkosított küldése a szervernek; hiba/offline esetén false.</summary>
    public static async Task<bool> PostReceiptAsync(string reference, string eventType, string? licenseHash)
    {
        // A blank reference returns false before any network call.
        if (string.IsNullOrWhiteSpace(reference)) return false;
        try
        {
            // The timestamp is UTC at minute precision. guestRef is read from the current settings
            // at send time.
            var enc = JsonSerializer.Serialize(new { ev = eventType, mid = MachineCode.Get(),
                guestRef = AppSettings.Current.PendingLicenseRef,
                licHash = licenseHash, ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") });
            var blob = "TORBENOR-RECEIPT\n" + CryptoBox.Encrypt(enc, EncPublicKeyXml);
            using var http = NewApiHttp();
            using var resp = await PostJsonAsync(http, "/v1/receipt", new { reference, @event = eventType, blob }).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>A szerverről lekéri a kérelemhez tartozó licenckulcsot; null = nincs még / offline.</summary>
    public static async Task<string?> PollKeyAsync(string reference) => (await PollAsync(reference)).key;

    /// <summary>Az azonosítóhoz tartozó eredmény: <c>key</c> = kulcs; <c>rejected</c> = a kiadó elutasította,
    /// ilyenkor a <c>reason</c> az opcionális indoklás.</summary>
    public static async Task<(string? key, bool rejected, string? reason)> PollAsync(string reference)
    {
        // A blank reference gives the "nothing yet" tuple without contacting the server.
        if (string.IsNullOrWhiteSpace(reference)) return (null, false, null);
        try
        {
            using var http = NewApiHttp();
            using var resp = await http.GetAsync(ApiBase + "/v1/result/" + reference).ConfigureAwait(false);
            // Any non-success status, including not-found, is treated as "no result yet" rather
            // than as a rejection.
            if (!resp.IsSuccessStatusCode) return (null, false, null);
            return ParseResult(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch { return (null, false, null); }
    }

    /// <summary>Az eredmény-válasz kibontása: <c>{ "key": … }</c> vagy
    /// <c>{ "status":"rejected", ["reason":&lt;szöveg&gt;] }</c>.</summary>
    internal static (string? key, bool rejected, string? reason) ParseResult(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A non-string "key" makes GetString throw, and the catch below turns that into the
            // empty tuple.
            var key = root.TryGetProperty("key", out var k) ? k.GetString() : null;
            // Rejection counts only when no key was found. A body that has both a key and status
            // "rejected" is read as a delivered key.
            var rejected = key == null && root.TryGetProperty("status", out var st)
                && string.Equals(st.GetString(), "rejected", StringComparison.OrdinalIgnoreCase);
            var reason = rejected && root.TryGetProperty("reason", out var rsn) && rsn.ValueKind == JsonValueKind.String
                ? rsn.GetString() : null;
            // A reason is trimmed, and an empty one becomes null.
            return (key, rejected, string.IsNullOrEmpty(reason) ? null : reason.Trim());
        }
        catch { return (null, false, null); }
    }

    /// <summary>Az elutasítás üzenete a felületre (indoklással, ha van).</summary>
    public static string RejectedMessage(string reference, string? reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? string.Format(Loc.Instance["lic.req.rejected"], reference)
            : string.Format(Loc.Instance["lic.req.rejected.why"], reference, reason);

    /// <summary>A vevő adatai a licenckérelemhez.</summary>
    public sealed record Buyer(string Kind, string Name, string Email, string Billing = "")
    {
        /// <summary>
        /// Kind is "none" and every text field is empty.
        /// </summary>
        public static readonly LicenseRequestService.Buyer Anonymous = new("none", "", "");
        /// <summary>
        /// Only Name, Email and Billing are checked. Kind is ignored.
        /// </summary>
        public bool IsAnonymous => Name.Length == 0 && Email.Length == 0 && Billing.Length == 0;
    }

    /// <summary>Egyedi licenckiadás: domain + SID + a telepítések tervezett száma.</summary>
    public sealed record SiteRequest(string Domain, string Sid, int Seats);
}
