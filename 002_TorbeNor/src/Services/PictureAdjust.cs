namespace TorbeNor.Services;

/// <summary>
/// The picture adjustments of one scanned shot, as <see cref="ScanCleaner.Adjust"/> applies them:
/// brightness, contrast and saturation from −50 to +50 (0 is neutral), sharpness from 0 to 100, and
/// for <see cref="PictureMode.BlackAndWhite"/> the grey level (1–254) that splits black from white.
/// </summary>
public sealed record PictureAdjust
{
    /// <summary>No change at all.</summary>
    public static readonly PictureAdjust None = new();

    public PictureMode Mode { get; init; }
    public double Brightness { get; init; }
    public double Contrast { get; init; }
    public double Saturation { get; init; }
    public double Sharpness { get; init; }
    public double Threshold { get; init; } = 128;

    /// <summary>True when applying this would leave the picture as it is.</summary>
    public bool IsNone => this with { Threshold = 128 } == None;
}
