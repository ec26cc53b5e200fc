using System.Diagnostics;
using System.Net.Http;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// The Typhoon reader run on this machine: a local OpenAI-compatible server holding the Typhoon OCR
/// model, so no page leaves the computer and nothing is paced. TORBENOR_TYPHOON_LOCAL_URL gives its base
/// URL; TORBENOR_TYPHOON_LOCAL_START, where set, is the command line that starts it when nothing answers.
/// </summary>
public static class LocalTyphoonService
{
    /// <summary>How long a starting server may take to answer; loading a vision model is slow.</summary>
    private static readonly TimeSpan StartLimit = TimeSpan.FromMinutes(3);

    /// <summary>Asks for one line's text and nothing else.</summary>
    private const string LinePrompt =
        "This picture is one line of text from a document. Transcribe it exactly, in its own script, keeping " +
        "Thai vowels and tone marks, numbers and punctuation as printed. Output only the text of the line.";

    internal static string BaseUrl => Environment.GetEnvironmentVariable("TORBENOR_TYPHOON_LOCAL_URL")?.Trim() ?? "";

    private static string StartCommand => Environment.GetEnvironmentVariable("TORBENOR_TYPHOON_LOCAL_START")?.Trim() ?? "";

    public static bool IsConfigured => Uri.TryCreate(BaseUrl, UriKind.Absolute, out _);

    /// <summary>The server this program started, kept so a second run does not start another.</summary>
    private static Process? _server;

    /// <summary>Set once the server has answered; reading then skips the check.</summary>
    private static bool _ready;

    private static AiProfile Reader => new() { Name = "Typhoon (local)", BaseUrl = BaseUrl, Model = TyphoonOcrService.Model };

    /// <summary>
    /// Makes sure the local reader answers, starting it when it does not: <paramref name="starting"/> is told
    /// when the start begins and <paramref name="output"/> hears each line the server writes meanwhile. The model
    /// lives in the local server, so <paramref name="progress"/> (a download's) has nothing to report here.
    /// </summary>
    public static async Task PrepareAsync(Action<long, long>? progress, Action? starting, CancellationToken ct,
        Action<string>? output = null)
    {
        if (!IsConfigured) throw new InvalidOperationException(Loc.Instance["ocr.tlocal.unset"]);
        if (await AnswersAsync(ct).ConfigureAwait(false)) { _ready = true; return; }
        if (StartCommand.Length == 0)
            throw new InvalidOperationException(string.Format(Loc.Instance["ocr.tlocal.silent"], BaseUrl));

        starting?.Invoke();
        if (_server is null || _server.HasExited)
        {
            var shell = OperatingSystem.IsWindows()
                ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", StartCommand } }
                : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", StartCommand } };
            shell.UseShellExecute = false;
            shell.CreateNoWindow = true;
            shell.RedirectStandardOutput = shell.RedirectStandardError = true;
            _server = new Process { StartInfo = shell };
            _server.OutputDataReceived += (_, e) => { if (e.Data is { } line) output?.Invoke(line); };
            _server.ErrorDataReceived += (_, e) => { if (e.Data is { } line) output?.Invoke(line); };
            _server.Start();
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
        }

        var until = DateTime.UtcNow + StartLimit;
        while (!await AnswersAsync(ct).ConfigureAwait(false))
        {
            if (_server.HasExited || DateTime.UtcNow > until)
                throw new InvalidOperationException(string.Format(Loc.Instance["ocr.tlocal.silent"], BaseUrl));
            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
        _ready = true;
    }

    /// <summary>One line crop, read.</summary>
    public static async Task<string> ReadLineAsync(byte[] crop, CancellationToken ct) =>
        TyphoonMarkdown.NaturalText(await ReadAsync(crop, LinePrompt, ct).ConfigureAwait(false));

    /// <summary>A page as the reader writes it, for <see cref="TyphoonMarkdown.Convert"/>.</summary>
    public static Task<string> ReadMarkdownAsync(byte[] png, CancellationToken ct) =>
        ReadAsync(png, TyphoonOcrService.MarkdownPrompt, ct);

    private static async Task<string> ReadAsync(byte[] png, string prompt, CancellationToken ct)
    {
        if (!_ready) await PrepareAsync(null, null, ct).ConfigureAwait(false);
        using (AiService.Use(Reader))
            return await AiService.ReadImageAsync(png, prompt, ct).ConfigureAwait(false);
    }

    /// <summary>Whether the server lists its models; a refusal or no connection both mean not yet.</summary>
    private static async Task<bool> AnswersAsync(CancellationToken ct)
    {
        try
        {
            using (AiService.Use(Reader))
                await AiService.ListModelsAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException) { return false; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }
}
