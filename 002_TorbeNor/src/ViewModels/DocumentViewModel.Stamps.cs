namespace TorbeNor.ViewModels;

/// <summary>A stamp design kept in the stamp library.</summary>
public sealed partial class DocumentViewModel
{
    /// <summary>The design as it stands is kept as a stamp: closing its tab loses nothing until it changes again.</summary>
    public void StampSaved()
    {
        _history.MarkSaved();
        StateChanged();
    }
}
