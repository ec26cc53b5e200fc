/*
 * Drives the shared Loc.Instance through SetLanguage and checks IsThai, lookups by explicit
 * language and by indexer, and that a missing key returns itself. The finally block restores
 * English because the instance is shared across tests.
 */
using TorbeNor.Mvvm;

namespace TorbeNor.Tests;

[Collection("Environment")]
public sealed class LocTests
{
    [Fact]
    public void LookupsFollowTheLanguageAndAMissingKeyComesBackAsItself()
    {
        var loc = Loc.Instance;
        var changed = new List<string?>();
        loc.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        try
        {
            Loc.SetLanguage("th");
            Assert.True(loc.IsThai);
            Assert.Equal("Good morning", loc.In("en", "home.hi.morning"));
            Assert.Equal(["Item[]"], changed);                          // bindings re-read every string

            Loc.SetLanguage("th-TH");                                    // only exactly "th" is Thai
            Assert.Equal("Good morning", loc["home.hi.morning"]);
            Assert.Equal("no.such.key", loc["no.such.key"]);
        }
        finally { Loc.SetLanguage("en"); }
    }
}
