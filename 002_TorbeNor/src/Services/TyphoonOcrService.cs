using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// The online Typhoon reader: a vision model for Thai and English pages, reached through an
/// OpenAI-compatible API with the key the user got from its free tier (<see cref="AppSettings.TyphoonApiKey"/>).
/// Its address is not built in; TORBENOR_TYPHOON_URL gives its base URL, and TORBENOR_TYPHOON_MODEL
/// the model's name where it is not "typhoon-ocr".
/// </summary>
public static class TyphoonOcrService
{
    /// <summary>Asks for the words, in order, and nothing else: a line crop or a whole page.</summary>
    internal const string TextPrompt =
        "Read all the text in this picture, in reading order, exactly as printed: keep Thai vowels and tone marks, " +
        "numbers and punctuation as they are. Output only the text.";

    /// <summary>Asks for the page as Markdown; <see cref="TyphoonMarkdown"/> tidies what comes back.</summary>
    internal const string MarkdownPrompt =
        "Transcribe this document page into Markdown in reading order. Write tables as tables, keep headings, " +
        "lists and line breaks, and write nothing that is not on the page.";

    /// <summary>The server's base URL (…/v1); empty when it is not set.</summary>
    internal static string BaseUrl => Environment.GetEnvironmentVariable("TORBENOR_TYPHOON_URL")?.Trim() ?? "";

    /// <summary>The model the pages are sent to.</summary>
    public static string Model =>
        Environment.GetEnvironmentVariable("TORBENOR_TYPHOON_MODEL") is { Length: > 0 } m ? m.Trim() : "typhoon-ocr";

    /// <summary>True when the reader can be asked: an address, and a key unless it runs on this machine.</summary>
    public static bool IsConfigured =>
        Uri.TryCreate(BaseUrl, UriKind.Absolute, out _)
        && (AppSettings.Current.TyphoonApiKey.Trim().Length > 0 || IsLocalEndpoint);

    /// <summary>A reader on this machine has no per-minute limit, so the OCR run does not pace it.</summary>
    public static bool IsLocalEndpoint => AiProviders.IsLocal(BaseUrl);

    /// <summary>The text of a page or of one line.</summary>
    public static async Task<string> ReadPageAsync(byte[] png, CancellationToken ct) =>
        TyphoonMarkdown.NaturalText(await ReadAsync(png, TextPrompt, ct).ConfigureAwait(false));

    /// <summary>The page as the reader writes it, for <see cref="TyphoonMarkdown.Convert"/>.</summary>
    public static Task<string> ReadMarkdownAsync(byte[] png, CancellationToken ct) => ReadAsync(png, MarkdownPrompt, ct);

    private static async Task<string> ReadAsync(byte[] png, string prompt, CancellationToken ct)
    {
        // Without its own address the page would go to the chat AI instead.
        if (!IsConfigured) throw new InvalidOperationException(Loc.Instance["ocr.typhoon.needkey"]);
        var reader = new AiProfile
        {
            Name = "Typhoon", BaseUrl = BaseUrl, ApiKey = AppSettings.Current.TyphoonApiKey, Model = Model,
        };
        using (AiService.Use(reader))
            return await AiService.ReadImageAsync(png, prompt, ct).ConfigureAwait(false);
    }
}
