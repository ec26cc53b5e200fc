// Stands in for an OpenAI-compatible AI provider (one of those AiProviders names, or a custom URL):
// GET /v1/models and POST /v1/chat/completions, with text and image parts, on 127.0.0.1. It holds
// no model: its answer is made from the request, the last user turn's text parts as they came and
// each picture described by its type, pixel size and length. Started with a key, it refuses any
// other bearer token with 401, as the providers do.
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using StandIns;

namespace OpenAiStandIn;

/// <summary>The stand-in server; <see cref="BaseUrl"/> is what an AI profile points at.</summary>
public sealed class StandIn : IDisposable
{
    private readonly StandInListener _listener;
    private readonly string? _key;
    private readonly string[] _models;

    /// <param name="port">0 takes a free one.</param>
    /// <param name="key">The one bearer token accepted; null accepts any request.</param>
    /// <param name="models">What GET /models lists.</param>
    public StandIn(int port = 0, string? key = null, params string[] models)
    {
        _key = key;
        _models = models.Length > 0 ? models : ["stand-in"];
        _listener = new StandInListener(port, Answer);
        BaseUrl = $"http://127.0.0.1:{_listener.Port}/v1";
    }

    public string BaseUrl { get; }

    public void Dispose() => _listener.Dispose();

    private void Answer(HttpListenerContext context)
    {
        var (status, body) = Reply(context.Request);
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, JsonNode) Reply(HttpListenerRequest request)
    {
        if (_key is not null && request.Headers["Authorization"] != "Bearer " + _key)
            return (401, Error("Incorrect API key provided."));
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "GET" && path.EndsWith("/models"))
            return (200, new JsonObject
            {
                ["object"] = "list",
                ["data"] = new JsonArray(_models.Select(m => (JsonNode)new JsonObject { ["id"] = m, ["object"] = "model" }).ToArray()),
            });
        if (request.HttpMethod != "POST" || !path.EndsWith("/chat/completions"))
            return (404, Error($"No route for {request.HttpMethod} {path}."));

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var ask = JsonNode.Parse(reader.ReadToEnd());
        var user = ask?["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user");
        if (user is null) return (400, Error("The messages hold no user turn."));
        return (200, new JsonObject
        {
            ["object"] = "chat.completion",
            ["model"] = (string?)ask?["model"] ?? "",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Content(user["content"]) },
                ["finish_reason"] = "stop",
            }),
        });
    }

    /// <summary>A turn's text parts as they came, a line each, and each picture as "[image/png 400x120, 5321 bytes]".</summary>
    private static string Content(JsonNode? content)
    {
        if (content is JsonValue text) return (string?)text ?? "";
        var parts = new List<string>();
        foreach (var part in content?.AsArray() ?? [])
            parts.Add((string?)part?["type"] == "image_url"
                ? Picture((string?)part?["image_url"]?["url"] ?? "")
                : (string?)part?["text"] ?? "");
        return string.Join("\n", parts);
    }

    /// <summary>A data URL's picture described; a PNG's size is in its IHDR chunk, width and height big-endian at bytes 16 and 20.</summary>
    private static string Picture(string dataUrl)
    {
        int comma = dataUrl.IndexOf(',');
        if (!dataUrl.StartsWith("data:") || comma < 0) return "[picture by link, not fetched]";
        var type = dataUrl[5..comma].Split(';')[0];
        var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
        var size = bytes.Length >= 24 && Encoding.ASCII.GetString(bytes, 1, 3) == "PNG"
            ? $" {BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16))}x{BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20))}"
            : "";
        return $"[{type}{size}, {bytes.Length} bytes]";
    }

    private static JsonObject Error(string message) => new() { ["error"] = new JsonObject { ["message"] = message } };
}
