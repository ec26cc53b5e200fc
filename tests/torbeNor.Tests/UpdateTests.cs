/*
 * Runs UpdateService and ChangelogService against the local server from StandInServers, each test
 * inside a TempHome so settings, logs and downloads go to a temporary folder. The class is in the
 * Environment collection because both helpers set process-wide environment variables, so these
 * tests must not run in parallel. Next is the current version with its build number raised by one,
 * and the server is told to offer it as the latest release.
 */
using TorbeNor.Services;

namespace TorbeNor.Tests;

[Collection("Environment")]
public sealed class UpdateTests
{
    /// <summary>
    /// Next keeps three parts: a current 1.4.2 gives 1.4.3, and any revision part is dropped.
    /// </summary>
    private static string Next => new Version(UpdateService.Current.Major, UpdateService.Current.Minor, UpdateService.Current.Build + 1).ToString();

    [Fact]
    public async Task ANewerVersionIsOfferedAndTheSameOneIsNot()
    {
        using var home = new TempHome();
        // Disposing the first server clears both URLs before the second one starts and sets them
        // again.
        using (new StandInServers("--version", Next, "--notes", "Faster OCR"))
        {
            // force: true gets past the twenty-hour gap, as the throttle test shows.
            var r = await UpdateService.CheckAsync(force: true);
            Assert.Equal(UpdateOutcome.Available, r.Outcome);
            Assert.Equal(Next, r.Info!.Latest.ToString());
            Assert.Equal("Faster OCR", r.Info.Notes);
            Assert.Equal("https://dl.app.example/torbenor-setup.exe", r.Info.SetupUrl);   // not the feed's own host
        }
        // Offering exactly CurrentText gives UpToDate with no Info.
        using (new StandInServers("--version", UpdateService.CurrentText))
            Assert.Equal(new UpdateResult(UpdateOutcome.UpToDate), await UpdateService.CheckAsync(force: true));
    }

    [Fact]
    public async Task AutomaticChecksWaitTwentyHours()
    {
        using var home = new TempHome();
        using var server = new StandInServers("--version", Next);
        var s = AppSettings.Current;
        // A last check 21 hours ago is past the twenty-hour gap, so the first automatic check
        // runs.
        s.LastUpdateCheckUtc = DateTime.UtcNow.AddHours(-21);
        Assert.Equal(UpdateOutcome.Available, (await UpdateService.CheckAsync()).Outcome);
        // The first check stamped a new time, so a second check within the gap is skipped.
        Assert.Equal(UpdateOutcome.Skipped, (await UpdateService.CheckAsync()).Outcome);
        var stamp = s.LastUpdateCheckUtc;
        Assert.Equal(UpdateOutcome.Available, (await UpdateService.CheckAsync(skipThrottle: true)).Outcome);
        Assert.Equal(stamp, s.LastUpdateCheckUtc);                      // the forced refresh leaves the gap alone
        // force gets through the gap as well.
        Assert.Equal(UpdateOutcome.Available, (await UpdateService.CheckAsync(force: true)).Outcome);
    }

    [Fact]
    public async Task AnInstallerThatIsTooSmallNotAProgramOrUnsignedIsRefused()
    {
        using var home = new TempHome();
        var files = Directory.CreateDirectory(Path.Combine(home.Folder, "dl")).FullName;
        // small.exe starts with MZ but has only 1002 bytes; zeros.exe is large enough but lacks
        // MZ; unsigned.exe has both and so reaches the signature check.
        File.WriteAllBytes(Path.Combine(files, "small.exe"), [(byte)'M', (byte)'Z', .. new byte[1000]]);
        File.WriteAllBytes(Path.Combine(files, "zeros.exe"), new byte[1_200_000]);
        File.WriteAllBytes(Path.Combine(files, "unsigned.exe"), [(byte)'M', (byte)'Z', .. new byte[1_200_000]]);
        using var server = new StandInServers("--files", files);
        foreach (var name in new[] { "small.exe", "zeros.exe", "unsigned.exe" })
            Assert.Null(await UpdateService.DownloadInstallerAsync($"{server.BaseUrl}/dl/{name}", null, CancellationToken.None));
        var log = File.ReadAllLines(Path.Combine(DataFolders.Roaming, "update-check.log"));
        Assert.Contains("unsigned.exe", Assert.Single(log));            // only the signature check logs its refusal
    }

    [Fact]
    public void OnlyOurOwnDownloadedInstallersOlderThanTheWaitAreSweptAway()
    {
        using var home = new TempHome();
        var now = DateTime.UtcNow;
        // File writes a 100-byte file whose modified time is the given number of minutes before
        // now.
        string File(string name, int minutesOld)
        {
            var path = Path.Combine(home.Folder, name);
            System.IO.File.WriteAllBytes(path, new byte[100]);
            System.IO.File.SetLastWriteTimeUtc(path, now.AddMinutes(-minutesOld));
            return path;
        }
        var left = File($"torbenor-setup-{Guid.NewGuid():N}.exe", 60);
        var running = File($"torbenor-setup-{Guid.NewGuid():N}.exe", 1);
        var notOurs = File("torbenor-setup-old.exe", 60);
        // With a ten-minute wait, only the 60-minute-old file with a GUID name goes: the 1-minute
        // file is too new and torbenor-setup-old.exe lacks the GUID form. The count is therefore
        // one file and 100 bytes.
        Assert.Equal((1, 100L), UpdateService.DeleteDownloadedInstallers(home.Folder, TimeSpan.FromMinutes(10), now));
        Assert.False(System.IO.File.Exists(left));
        Assert.True(System.IO.File.Exists(running) && System.IO.File.Exists(notOurs));
    }

    [Fact]
    public async Task ReleaseNotesReachTheWhatsNewListInBothLanguages()
    {
        using var home = new TempHome();
        // Each note has a heading line and a dash-led item, and both become plain items with the
        // dash gone.
        using var server = new StandInServers("--version", Next, "--notes", "Sign with a stamp\n- Faster OCR", "--notes-th", "เซ็นพร้อมตรา\n- OCR เร็วขึ้น");
        var log = await ChangelogService.FetchAsync(Version.Parse(Next));
        // Between the current version and Next lies exactly one release.
        var release = Assert.Single(ChangelogService.Between(log!, UpdateService.Current, Version.Parse(Next)));
        // Text(false) gives the English notes and Text(true) the Thai ones.
        Assert.Equal(["Sign with a stamp", "Faster OCR"], release.Items.Select(i => i.Text(false)));
        Assert.Equal(["เซ็นพร้อมตรา", "OCR เร็วขึ้น"], release.Items.Select(i => i.Text(true)));
        Assert.Empty(ChangelogService.Between(log!, Version.Parse(Next), Version.Parse(Next)));   // nothing newer than itself
        Assert.Equal(Next, Assert.Single(ChangelogService.BuiltIn).Version);   // kept for the start screen after the update
    }
}
