/*
 * Checks licensing inside a TempHome. With nothing installed, every ProFeature is refused. Made-up
 * keys and site files fail to activate and leave no licence file behind. A purchase request sent
 * to StandInServers is taken and answered with a refusal. TrustedTime keeps the latest server time
 * it is given and uses it to spot a clock turned back. Tests in the Environment collection run one
 * at a time rather than in parallel with each other.
 */
using System.Security.Cryptography;
using System.Text;
using TorbeNor.Services;

namespace TorbeNor.Tests;

[Collection("Environment")]
public sealed class LicenseTests
{
    [Fact]
    public void WithoutALicenceEveryProFeatureIsRefused()
    {
        using var home = new TempHome();
        Assert.Equal(LicenseStatus.None, LicenseService.Current().Status);
        Assert.Equal(SiteLicenseStatus.None, SiteLicenseService.Current().Status);
        Assert.Equal(Tier.Free, LicenseService.EffectiveTier());
        foreach (var feature in Enum.GetValues<ProFeature>())
        {
            Assert.False(LicenseService.Allows(feature));                    // ProGate asks this, then offers activation
            Assert.True(LicenseService.RequiredTier(feature) > Tier.Free);   // … naming a paid plan
        }
        Assert.Null(LicenseService.ReleaseForTransfer());                    // nothing to release
    }

    [Fact]
    public void MadeUpKeysAreRefusedAndNothingIsInstalled()
    {
        using var home = new TempHome();
        var content = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $$"""{"name":"Ann","edition":"professional","mid":"{{MachineCode.Get()}}","expires":"2099-01-01"}"""));
        var forged = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256));
        foreach (var key in new[] { "", "PRO-2026-ABCD-EFGH", $"TORBENOR-LICENSE\n{content}", $"TORBENOR-LICENSE\n{content}.{forged}" })
            Assert.Equal(LicenseStatus.Invalid, LicenseService.Activate(key).Status);
        Assert.False(File.Exists(LicenseService.FilePath));
        Assert.False(LicenseService.Allows(ProFeature.Ocr));

        var site = Path.Combine(home.Folder, "made-up.arnsite");
        // A site file carries the same content with a random 256-byte signature and must be
        // refused with the error invalid.
        File.WriteAllText(site, $"TORBENOR-SITE\n{content}.{forged}");
        Assert.False(SiteLicenseService.TryImport(site, out var error));
        Assert.Equal("invalid", error);
        Assert.Equal(SiteLicenseStatus.None, SiteLicenseService.Current().Status);
    }

    [Fact]
    public async Task APurchaseRequestIsTakenAndItsAnswerIsARefusal()
    {
        using var home = new TempHome();
        using var server = new StandInServers();
        var reference = LicenseRequestService.NewRef();
        Assert.Equal((null, false, null), await LicenseRequestService.PollAsync(reference));   // not asked: no answer yet
        Assert.True(await LicenseRequestService.SubmitAsync(reference, new LicenseRequestService.Buyer("person", "Ann", "ann@example.com")));
        var (key, rejected, reason) = await LicenseRequestService.PollAsync(reference);
        Assert.Null(key);
        Assert.True(rejected);
        Assert.NotNull(reason);
        Assert.True(await LicenseRequestService.PostReceiptAsync(reference, "deactivated", "0123"));
    }

    [Fact]
    public void AServerDateAheadOfTheClockShowsItWasTurnedBack()
    {
        using var home = new TempHome();
        try
        {
            // A server time behind the local clock does not count as a rollback.
            TrustedTime.ReportNetworkTime(DateTime.UtcNow.AddMinutes(-5));
            Assert.False(TrustedTime.RollbackDetected);
            var ahead = DateTime.UtcNow.AddDays(3);
            TrustedTime.ReportNetworkTime(ahead);
            TrustedTime.ReportNetworkTime(DateTime.UtcNow);              // an earlier date doesn't lower it
            Assert.True(TrustedTime.RollbackDetected);
            Assert.True(TrustedTime.UtcNow >= ahead);                     // expiry counts from the server's date
        }
        finally { AppSettings.Current.LastNetworkTimeUtc = default; }
    }
}
