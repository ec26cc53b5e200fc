namespace TorbeNor.Services;

/// <summary>
/// The cached result of the site-license check, or <see cref="None"/> when there is none.
/// </summary>
public sealed record SiteLicenseState(
    SiteLicenseStatus Status,
    string? Id = null,
    string? Customer = null,
    string? Edition = null,
    string? DomainName = null,
    DateTime? LastVerifiedUtc = null,
    DateTime? ExpiresUtc = null)
{
    /// <summary>
    /// Shared empty value; record equality lets callers compare against it.
    /// </summary>
    public static readonly SiteLicenseState None = new(SiteLicenseStatus.None);
}
