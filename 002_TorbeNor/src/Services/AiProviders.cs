using System;
using System.Linq;

namespace TorbeNor.Services;

/// <summary>
/// Known AI providers — both cloud ("Gemini", "Claude") and local ("Ollama", "LM Studio").
/// Used to populate the provider dropdown in Settings so novice users don't have to
/// know base URLs.
/// </summary>
public static class AiProviders
{
    /// <summary>
    /// All providers, ordered by relevance: cloud first, then local.
    /// The last entry is the "Custom / other" fallback.
    /// </summary>
    public static readonly AiProvider[] All =
    {
        // -------- Cloud (API-key, OpenAI-compatible) --------

        new AiProvider(
            Name: "OpenAI",
            BaseUrl: "https://api.openai.com/v1",
            CommonModels: new[] { "gpt-4o", "gpt-4o-mini", "gpt-4.1", "gpt-4.1-mini", "o4-mini", "o3" }),

        new AiProvider(
            Name: "Anthropic (Claude)",
            BaseUrl: "https://api.anthropic.com/v1",
            CommonModels: new[]
            {
                "claude-opus-4-20250514",
                "claude-sonnet-4-20250514",
                "claude-3-7-sonnet-latest",
                "claude-3-5-haiku-latest",
            }),

        new AiProvider(
            Name: "Google Gemini",
            BaseUrl: "https://generativelanguage.googleapis.com/v1beta/openai",
            CommonModels: new[]
            {
                "gemini-2.0-flash",
                "gemini-2.0-flash-lite",
                "gemini-1.5-pro",
                "gemini-1.5-flash",
            }),

        new AiProvider(
            Name: "OpenRouter",
            BaseUrl: "https://openrouter.ai/api/v1",
            CommonModels: new[]
            {
                "openai/gpt-4o",
                "anthropic/claude-3.7-sonnet",
                "google/gemini-2.0-flash-001",
                "meta-llama/llama-3.3-70b-instruct",
            }),

        new AiProvider(
            Name: "Groq",
            BaseUrl: "https://api.groq.com/openai/v1",
            CommonModels: new[]
            {
                "llama-3.3-70b-versatile",
                "llama-3.1-8b-instant",
                "mixtral-8x7b-32768",
            }),

        new AiProvider(
            Name: "xAI (Grok)",
            BaseUrl: "https://api.x.ai/v1",
            CommonModels: new[] { "grok-2-latest", "grok-2-vision-latest", "grok-beta" }),

        new AiProvider(
            Name: "Mistral",
            BaseUrl: "https://api.mistral.ai/v1",
            CommonModels: new[] { "mistral-large-latest", "mistral-small-latest", "pixtral-large-latest" }),

        // -------- Local (LAN, no key, good for privacy) --------

        new AiProvider(
            Name: "Ollama (local)",
            BaseUrl: "http://localhost:11434/v1",
            CommonModels: new[] { "llama3.2", "llama3.1", "qwen2.5", "mistral", "gemma2" }),

        new AiProvider(
            Name: "LM Studio (local)",
            BaseUrl: "http://localhost:1234/v1",
            CommonModels: Array.Empty<string>()),

        new AiProvider(
            Name: "Local (custom URL)",
            BaseUrl: "http://localhost:8000/v1",
            CommonModels: Array.Empty<string>()),

        new AiProvider(
            Name: "Custom / other",
            BaseUrl: "",
            CommonModels: Array.Empty<string>()),
    };

    /// <summary>
    /// Find a provider by URL prefix match. Useful when the user loads an existing
    /// config and we want to show "Ollama (local)" instead of a raw URL.
    /// </summary>
    public static AiProvider Match(string? baseUrl)
    {
        // The foreach only runs for non-blank input, so baseUrl is never null inside it.
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            // Normalise: ignore trailing slashes.
            foreach (var provider in All)
            {
                // Skips the empty-URL fallback so it is only ever returned as the default, never
                // as a match.
                if (string.IsNullOrEmpty(provider.BaseUrl)) continue;
                if (string.Equals(
                        provider.BaseUrl.TrimEnd('/'),
                        baseUrl.TrimEnd('/'),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // First match wins, so two presets sharing a base URL would always resolve to
                    // the earlier one.
                    return provider;
                }
            }
        }
        // Reached for null, blank or unmatched input; relies on the fallback staying last in All,
        // so new presets must be added before it.
        return All[^1]; // "Custom / other"
    }

    /// <summary>True if the supplied URL points at a LAN/local server.</summary>
    public static bool IsLocal(string? baseUrl)
    {
        // Null or blank counts as not local, matching the fallback in Match.
        if (string.IsNullOrWhiteSpace(baseUrl)) return false;
        var lower = baseUrl.ToLowerInvariant();
        // Plain substring checks on the whole lowercased string, so a host or path merely
        // containing "localhost" also counts as local, and a LAN address such as 192.168.x.x does
        // not.
        return lower.Contains("localhost")
            || lower.Contains("127.0.0.1")
            || lower.Contains("0.0.0.0")
            || lower.Contains("::1");
    }
}
