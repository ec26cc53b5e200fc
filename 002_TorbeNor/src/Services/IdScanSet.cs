namespace TorbeNor.Services;

/// <summary>
/// A document set the user put together in the ID scan window ("my sets"): its name and its steps,
/// each stored as <see cref="IdScanCatalog.Write"/> gives it ("id:both", "house", …).
/// </summary>
public sealed class IdScanSet
{
    public string Name { get; set; } = "";
    public List<string> Items { get; set; } = new();
}
