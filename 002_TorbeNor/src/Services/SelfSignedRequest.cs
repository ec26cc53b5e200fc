/*
 * Immutable record holding eleven request settings; it only stores them, with no validation,
 * defaults or range checks.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorbeNor.Services
{
    /// <summary>
    /// Positional parameters become init-only properties, and two instances are equal when all
    /// their values match.
    /// </summary>
    public sealed record SelfSignedRequest(
        string Name,
        string OrgUnit,
        string Org,
        string Email,
        string CountryCode,
        int KeyBits,
        bool ForEncryption,
        int ValidYears,
        bool ToWindowsStore,
        string PfxPath,
        string PfxPassword);
}
