using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// Talks to the AI the user has set up: any OpenAI-compatible server (<see cref="AiProviders"/>) at its
/// base URL, with its key. Chat, summaries and reading a picture go through POST /chat/completions, the
/// model list through GET /models.
/// </summary>
public static class AiService
{
    /// <summary>One turn of a conversation; the role is "system", "user" or "assistant".</summary>
    public sealed record ChatMsg(string Role, string Content);

    /// <summary>As much of a document as one request carries, the same cut the AI panel makes.</summary>
    internal const int DocumentChars = 24000;

    /// <summary>A page read by a vision model can take minutes; a timeout surfaces as a cancellation.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>The profile <see cref="Use"/> put in force for this flow of work, awaits and tasks it starts included.</summary>
    private static readonly AsyncLocal<AiProfile?> Picked = new();

    /// <summary>Base URL, key and model of the AI in force: the one <see cref="Use"/> picked, else the settings' active one.</summary>
    private static (string BaseUrl, string Key, string Model) Endpoint
    {
        get
        {
            if (Picked.Value is { } p) return (p.BaseUrl.Trim(), p.ApiKey.Trim(), p.Model.Trim());
            var s = AppSettings.Current;
            return (s.ActiveAiBaseUrl.Trim(), s.ActiveAiKey.Trim(), s.ActiveAiModel.Trim());
        }
    }

    /// <summary>True when there is a base URL, and a key unless the server is on this machine.</summary>
    public static bool IsConfigured
    {
        get
        {
            var (url, key, _) = Endpoint;
            return Uri.TryCreate(url, UriKind.Absolute, out _) && (key.Length > 0 || AiProviders.IsLocal(url));
        }
    }

    /// <summary>The model requests name: the one chosen, else the provider's first known model, else empty.</summary>
    public static string ResolveModel()
    {
        var (url, _, model) = Endpoint;
        return model.Length > 0 ? model : AiProviders.Match(url).CommonModels.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Puts <paramref name="profile"/> in force for the work that follows in this flow until the result is
    /// disposed. A null profile, or one without a URL, changes nothing and gives null.
    /// </summary>
    public static IDisposable? Use(AiProfile? profile)
    {
        if (profile is null || string.IsNullOrWhiteSpace(profile.BaseUrl)) return null;
        var before = Picked.Value;
        Picked.Value = profile;
        return new Restore(before);
    }

    private sealed class Restore(AiProfile? before) : IDisposable
    {
        public void Dispose() => Picked.Value = before;
    }

    /// <summary>The models the server offers, sorted by name.</summary>
    public static async Task<List<string>> ListModelsAsync(CancellationToken ct = default)
    {
        var reply = await SendAsync(HttpMethod.Get, "models", null, ct).ConfigureAwait(false);
        var models = (reply?["data"] as JsonArray ?? new JsonArray())
            .Select(m => m?["id"]?.GetValue<string>() ?? "")
            .Where(id => id.Length > 0)
            .ToList();
        models.Sort(StringComparer.OrdinalIgnoreCase);
        return models;
    }

    /// <summary>The model's reply to the conversation so far.</summary>
    public static Task<string> ChatAsync(IReadOnlyList<ChatMsg> history, CancellationToken ct = default)
    {
        var messages = new JsonArray();
        foreach (var m in history)
            messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content });
        return CompleteAsync(messages, ct);
    }

    /// <summary>A summary of <paramref name="text"/>: 0 short, 1 medium, 2 detailed.</summary>
    public static Task<string> SummarizeAsync(string text, int length, CancellationToken ct = default)
    {
        var size = length switch
        {
            0 => "in three to five short bullet points",
            2 => "in detail, section by section, keeping every name, date and amount that matters",
            _ => "in one or two paragraphs",
        };
        return ChatAsync(new[]
        {
            new ChatMsg("system", "You summarise documents faithfully. Reply in the document's own language and add nothing the document does not say."),
            new ChatMsg("user", $"Summarise this document {size}.\n\n--- DOCUMENT ---\n{Cut(text)}"),
        }, ct);
    }

    /// <summary>The model's answer to <paramref name="prompt"/> about a picture, sent inline as a PNG data URL.</summary>
    public static Task<string> ReadImageAsync(byte[] png, string prompt, CancellationToken ct = default)
    {
        var parts = new JsonArray
        {
            new JsonObject { ["type"] = "text", ["text"] = prompt },
            new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) },
            },
        };
        return CompleteAsync(new JsonArray { new JsonObject { ["role"] = "user", ["content"] = parts } }, ct);
    }

    /// <summary>
    /// A Thai page read by OCR, with the misread characters put right and nothing else changed, so that
    /// <see cref="ThaiOcrLayer"/> can line the answer up with the words it already placed.
    /// </summary>
    public static Task<string> ProofreadThaiPageAsync(string text, CancellationToken ct = default) =>
        ChatAsync(new[]
        {
            new ChatMsg("system",
                "The user's text was read off a scanned Thai page by OCR. Correct only characters the OCR misread: " +
                "a wrong consonant, a missing or misplaced vowel or tone mark, ํา written for ำ. Keep every line break, " +
                "space, number, name and the word order exactly as they are. Do not translate, rephrase, complete or " +
                "explain. Output only the corrected text."),
            new ChatMsg("user", text),
        }, ct);

    private static string Cut(string text) => text.Length <= DocumentChars ? text : text[..DocumentChars];

    /// <summary>POST /chat/completions with these messages; the first choice's text.</summary>
    private static async Task<string> CompleteAsync(JsonArray messages, CancellationToken ct)
    {
        var body = new JsonObject { ["model"] = ResolveModel(), ["messages"] = messages };
        var reply = await SendAsync(HttpMethod.Post, "chat/completions", body, ct).ConfigureAwait(false);
        return (reply?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? "").Trim();
    }

    /// <summary>
    /// One request to the AI in force. A refusal throws <see cref="HttpRequestException"/> carrying the status,
    /// which the OCR run's retry plan reads (429 waits, other 4xx give up).
    /// </summary>
    private static async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        if (!IsConfigured) throw new InvalidOperationException(Loc.Instance["ai.notconfigured"]);
        var (url, key, _) = Endpoint;
        using var request = new HttpRequestMessage(method, url.TrimEnd('/') + "/" + path);
        if (key.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {ErrorOf(text)}",
                null, response.StatusCode);
        return JsonNode.Parse(text);
    }

    /// <summary>The server's own error message where it sends the usual {"error":{"message"}}, else the start of its answer.</summary>
    private static string ErrorOf(string text)
    {
        try
        {
            if (JsonNode.Parse(text)?["error"]?["message"]?.GetValue<string>() is { Length: > 0 } message) return message;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return text.Length <= 300 ? text : text[..300];
    }
}
