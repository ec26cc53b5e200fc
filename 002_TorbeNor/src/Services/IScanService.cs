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
