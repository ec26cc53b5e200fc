namespace TorbeNor.Services;

/// <summary>
/// One AI the user has set up: a name to pick it by, the provider's base URL, the key and the model.
/// The AI panel and the OCR dialog choose among these by name (<see cref="AppSettings.AiProfiles"/>).
/// </summary>
public sealed class AiProfile
{
    /// <summary>Shown in the pickers, and the key the settings remember a choice by.</summary>
    public string Name { get; set; } = "";

    /// <summary>The OpenAI-compatible base URL, ending in …/v1 as in <see cref="AiProviders"/>.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Sent as a bearer token; a server on this machine needs none.</summary>
    public string ApiKey { get; set; } = "";

    /// <summary>Blank means the provider's first known model (<see cref="AiService.ResolveModel"/>).</summary>
    public string Model { get; set; } = "";
}

/// <summary>A provider known by name: its base URL and the models it commonly serves.</summary>
public sealed record AiProvider(string Name, string BaseUrl, string[] CommonModels);
