/*
 * Tests that a chosen language switches the shared Loc instance at once and is saved for the next
 * load, and that AI profiles get unique names and keep the chat and OCR choices that name them
 * through a rename.
 */
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>What the settings window changes: the language and the AI profiles.</summary>
[Collection("Environment")]
public sealed class SettingsWindowTests
{
    [Fact]
    public void ALanguageChosenAppliesAtOnceAndOnTheNextStart()
    {
        using var home = new TempHome();
        var s = AppSettings.Load();
        try
        {
            // Loc is shared state, so the finally below puts English back for the tests that
            // follow.
            s.ChooseLanguage("th");
            Assert.True(Loc.Instance.IsThai);
            Assert.Equal("th", AppSettings.Load().Language);   // the language App's start sets
        }
        finally { Loc.SetLanguage("en"); }
    }

    [Fact]
    public void AiProfilesAddedAndRenamedKeepTheChoicesThatNameThem()
    {
        var s = new AppSettings();
        var ollama = AiProviders.All.Single(p => p.Name == "Ollama (local)");
        var first = s.AddAi(ollama);
        var second = s.AddAi(ollama);
        Assert.Equal(["Ollama (local)", "Ollama (local) 2"], s.AiProfiles.Select(p => p.Name));
        Assert.Equal(ollama.BaseUrl, s.ActiveAiBaseUrl);

        // The rename trims the name and carries both choices over to it, so ActiveAi still finds
        // the same profile.
        s.AiProfileForChat = s.AiProfileForOcr = second.Name;
        Assert.True(s.RenameAi(second, " Home server "));
        Assert.Equal("Home server", s.AiProfileForChat);
        Assert.Equal("Home server", s.AiProfileForOcr);
        Assert.Same(second, s.ActiveAi());

        Assert.False(s.RenameAi(first, "Home server"));   // the pickers choose by name
        Assert.False(s.RenameAi(first, " "));
        Assert.Equal("Ollama (local)", first.Name);
    }
}
