using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace TorbeNor.Services;

/// <summary>
/// Fetches a large file (a reading model) to disk, checked against its known sha256. The file only
/// appears under its own name once it is whole and checked, so a broken download never passes for one.
/// </summary>
public static class Downloads
{
    /// <summary>No timeout of its own: a model takes as long as the line allows, and the caller's token stops it.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <param name="url">Where the file is served.</param>
    /// <param name="path">Where it goes.</param>
    /// <param name="sha256">Its hex digest; blank skips the check.</param>
    /// <param name="received">Told the size of each piece as it arrives (a retried attempt reports its pieces again).</param>
    /// <param name="attempts">How many times the fetch is tried before its failure is passed on.</param>
    public static async Task FetchAsync(string url, string path, string? sha256, Action<long>? received = null,
        CancellationToken ct = default, int attempts = 1)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await FetchOnceAsync(url, path, sha256, received, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < attempts && !ct.IsCancellationRequested
                                       && ex is HttpRequestException or IOException) { }
        }
    }

    private static async Task FetchOnceAsync(string url, string path, string? sha256, Action<long>? received,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string part = path + ".part";
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var from = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var to = File.Create(part);
                var buffer = new byte[81920];
                int n;
                while ((n = await from.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, n);
                    received?.Invoke(n);
                }
            }
            var got = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.IsNullOrWhiteSpace(sha256) && !got.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{Path.GetFileName(path)}: the download does not match its checksum.");
            File.Move(part, path, overwrite: true);
        }
        finally
        {
            // Whatever went wrong, no half file is left to be mistaken for a whole one.
            try { File.Delete(part); } catch { }
        }
    }
}
