// Stands in for a scanner (a device, which this machine does not have): the picture files of the
// folder that TORBENOR_SCANNER_DIR names are the pages it "scans". Built into torbeNor.Core
// (002_TorbeNor/Sources.props); IScanService.Open chooses it when the variable is set.
using System.IO;
using System.Threading;

namespace TorbeNor.Services;

/// <summary>
/// A scanner made of a folder: the glass gives the folder's pictures one at a time, in name order
/// and round again; the feeder gives all of them at once.
/// </summary>
public sealed class FolderScanService : IScanService
{
    /// <summary>The environment variable naming the folder.</summary>
    public const string Variable = "TORBENOR_SCANNER_DIR";

    static readonly string[] Pictures = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };
    readonly string _folder;
    int _next;

    public FolderScanService(string folder) => _folder = folder;

    public Task<IReadOnlyList<ScannerInfo>> ListAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ScannerInfo>>(Directory.Exists(_folder)
            ? new[] { new ScannerInfo(_folder, "Folder scanner (" + Path.GetFileName(Path.TrimEndingDirectorySeparator(_folder)) + ")") }
            : Array.Empty<ScannerInfo>());

    public Task<IReadOnlyList<byte[]>> ScanAsync(ScanRequest request, CancellationToken ct = default)
    {
        if (!Directory.Exists(request.DeviceId)) throw new ScannerException("scan.err.nodevice");
        var files = Directory.GetFiles(request.DeviceId)
            .Where(f => Pictures.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        if (files.Count == 0) throw new ScannerException("scan.err.nopaper");
        var pages = request.Feeder ? files : new List<string> { files[_next++ % files.Count] };
        return Task.FromResult<IReadOnlyList<byte[]>>(pages.Select(File.ReadAllBytes).ToList());
    }
}
