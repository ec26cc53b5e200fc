namespace TorbeNor.Services;

/// <summary>One tablet device as the pen check sees it: whether it is a stylus or touch digitiser, and whether it reports pressure.</summary>
public sealed record DigitizerProbe(bool IsPenOrTouch, bool ReportsPressure);
