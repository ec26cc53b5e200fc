/*
 * Checks that settings saved to a JSON file under a temporary home come back on load, and that a
 * missing or malformed file yields the defaults.
 */
using TorbeNor.Services;

namespace TorbeNor.Tests;

[Collection("Environment")]
public sealed class SettingsTests
{
    [Fact]
    public void SavedSettingsComeBackAndTheAddinCanReadTheLanguage()
    {
        using var home = new TempHome();
        Assert.False(File.Exists(AppSettings.FilePath));
        Assert.True(AppSettings.Load().UpdateCheckEnabled);   // no file: the defaults

        var s = AppSettings.Load();
        s.Language = "th";
        s.Theme = AppTheme.Dark;
        s.Save();

        // The saved file sits in a torbeNor folder under the temporary home, and its raw text is
        // checked as well as its reload.
        string file = Path.Combine(home.Folder, "torbeNor", "settings.json");
        Assert.Matches("\"Language\"\\s*:\\s*\"th\"", File.ReadAllText(file));   // the Office add-in's pattern
        var back = AppSettings.Load();
        Assert.Equal("th", back.Language);
        Assert.Equal(AppTheme.Dark, back.Theme);

        File.WriteAllText(file, "{ not json");
        Assert.Equal(AppTheme.System, AppSettings.Load().Theme);   // unreadable: the defaults
    }
}
