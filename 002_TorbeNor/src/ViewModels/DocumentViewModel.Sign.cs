using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>The signing route the file carries and the file just signed.</summary>
public sealed partial class DocumentViewModel
{
    private SigningRoute? _route;
    private string? _afterSignPath;

    /// <summary>The route stored in the file (<see cref="SigningRouteStore.Read"/>); the route bar shows while it is set.</summary>
    public SigningRoute? Route { get => _route; set => SetProperty(ref _route, value); }

    /// <summary>Where the signature just made was saved; the after-sign bar shows until it is dismissed.</summary>
    public string? AfterSignPath { get => _afterSignPath; set => SetProperty(ref _afterSignPath, value); }
}
