/*
 * Tests AiService against a local OpenAI-compatible server (StandIn) that is set up as custom-URL
 * profiles in the shared AppSettings.Current. The settings are global, so the constructor saves
 * the profile list and both profile choices. Dispose puts them back and calls SyncActiveAi, so
 * later tests see the earlier active AI again. The Environment collection keeps these tests from
 * running in parallel with other tests in that collection.
 */
using System.Net;
using System.Net.Http;
using OpenAiStandIn;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>The AI calls, against the OpenAI-compatible stand-in (stubs/OpenAi) as a custom-URL profile.</summary>
[Collection("Environment")]
public sealed class AiTests : IDisposable
{
    private readonly AppSettings _s = AppSettings.Current;
    private readonly (List<AiProfile>, string, string) _kept;

    public AiTests() => _kept = (_s.AiProfiles, _s.AiProfileForChat, _s.AiProfileForOcr);

    public void Dispose()
    {
        (_s.AiProfiles, _s.AiProfileForChat, _s.AiProfileForOcr) = _kept;
        _s.SyncActiveAi();
    }

    /// <summary>Profiles as the settings hold them, with the panel's choice made the active AI.</summary>
    private void SetUp(params AiProfile[] profiles)
    {
        _s.AiProfiles = profiles.ToList();
        // The first profile given becomes the chat choice.
        _s.AiProfileForChat = profiles[0].Name;
        _s.SyncActiveAi();
    }

    [Fact]
    public async Task TheSummaryOfADocumentGoesToTheChosenAiAndComesBack()
    {
        using var server = new StandIn();
        SetUp(new AiProfile { Name = "Custom", BaseUrl = server.BaseUrl, Model = "echo" });
        Assert.True(AiService.IsConfigured);   // a server on this machine needs no key

        // The echo model sends back what it received, so the summary holds both the document text
        // and the instruction sent with it. The Thai text also shows that non-ASCII text survives
        // the round trip.
        var summary = await AiService.SummarizeAsync("ใบแจ้งหนี้เลขที่ INV-2024-117 ยอดรวม 1,500 บาท", 0);

        Assert.Contains("ใบแจ้งหนี้เลขที่ INV-2024-117", summary);
        Assert.Contains("short bullet points", summary);
    }

    [Fact]
    public async Task TheOcrProfileReadsAPictureAndTheChatProfileComesBackAfter()
    {
        using var chat = new StandIn();
        // The OCR server needs the key k-ocr and lists its models out of order. ListModelsAsync
        // returns them sorted.
        using var reader = new StandIn(key: "k-ocr", models: ["reader-2", "reader-1"]);
        SetUp(new AiProfile { Name = "Chat", BaseUrl = chat.BaseUrl, Model = "echo" },
              new AiProfile { Name = "Ocr", BaseUrl = reader.BaseUrl, ApiKey = "k-ocr" });
        _s.AiProfileForOcr = "Ocr";
        // A PNG's signature and IHDR: 3 × 2 pixels.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 3, 0, 0, 0, 2, 8, 2, 0, 0, 0];

        // Use makes the OCR profile the active AI inside the block. Disposing it brings the chat
        // profile back, as the echo check after the block shows.
        using (AiService.Use(_s.AiFor(_s.AiProfileForOcr)))
        {
            Assert.Equal(["reader-1", "reader-2"], await AiService.ListModelsAsync());
            Assert.Equal("", AiService.ResolveModel());   // a custom URL knows no models of its own
            // The echo reply is the prompt followed by a note of the image's type, its pixel size
            // from the IHDR and its byte count.
            Assert.Equal($"Read this line.\n[image/png 3x2, {png.Length} bytes]",
                await AiService.ReadImageAsync(png, "Read this line."));
        }
        Assert.Equal("echo", AiService.ResolveModel());
        // For a profile name that does not exist, Use returns null.
        Assert.Null(AiService.Use(_s.AiFor("no such profile")));
    }

    [Fact]
    public async Task ARefusedKeyComesBackAsItsStatusForTheRetryPlan()
    {
        using var server = new StandIn(key: "right");
        SetUp(new AiProfile { Name = "Custom", BaseUrl = server.BaseUrl, ApiKey = "wrong", Model = "echo" });

        // A wrong key makes the server answer 401. ChatAsync surfaces that as an
        // HttpRequestException carrying the status and the server's message.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(
            () => AiService.ChatAsync([new AiService.ChatMsg("user", "hello")]));

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Contains("Incorrect API key", refused.Message);
    }
}
