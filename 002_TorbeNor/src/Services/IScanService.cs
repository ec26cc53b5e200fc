namespace TorbeNor.Services;

/// <summary>
/// Minimal, device-agnostic scanner info.
/// </summary>
public sealed record ScannerInfo(string Id, string Name);

/// <summary>
/// One requested scan config.
/// </summary>
/// <param name="AreaMm">Optional scan area in millimetres.</param>
public sealed record ScanRequest(
    string DeviceId,
    ScanColour Colour,
    int Dpi,
    bool Feeder = false,
    bool Duplex = false,
    (double X, double Y, double W, double H)? AreaMm = null);

/// <summary>
/// A scanner the program can ask for pages: the ID scan window and the scan command list the devices,
/// then scan with the user's choices. Each page comes back as an encoded picture (PNG or BMP) that
/// <c>Cv2.ImDecode</c> and <see cref="ImagePdfBuilder"/> read. A failure the user should see is a
/// <see cref="ScannerException"/> whose key names the message.
/// เครื่องสแกน: รายการอุปกรณ์ และการสแกนตามตัวเลือกของผู้ใช้
/// </summary>
public interface IScanService
{
    /// <summary>The scanners that can be used now; empty when there are none.</summary>
    Task<IReadOnlyList<ScannerInfo>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Scans with <paramref name="request"/>: one page from the glass, or every sheet in the feeder
    /// (both sides with <see cref="ScanRequest.Duplex"/>).
    /// </summary>
    Task<IReadOnlyList<byte[]>> ScanAsync(ScanRequest request, CancellationToken ct = default);

    /// <summary>
    /// The scanner service of this run: the folder stand-in when <c>TORBENOR_SCANNER_DIR</c> is set,
    /// else Windows' scanners (WIA).
    /// </summary>
    static IScanService Open() =>
        Environment.GetEnvironmentVariable(FolderScanService.Variable) is { Length: > 0 } dir
            ? new FolderScanService(dir)
            : new WiaScanService();
}
