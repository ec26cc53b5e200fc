/*
 * Immutable record for a document type, holding flags, set items and lookup keys built from its
 * Id.
 */
using TorbeNor.Models;

namespace TorbeNor.Services;

public sealed record DocType(string Id, DocKind Kind, string Icon)
{
    public bool Laser { get; init; }
    public bool Balance { get; init; }
    public bool Firm { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<SetItem> Items { get; init; } = Array.Empty<SetItem>();
    public string NameKey  => "ids.t." + Id;
    /// <summary>
    /// For Id "x", this gives "ids.t.x.sub".
    /// </summary>
    public string SubKey   => "ids.t." + Id + ".sub";
}
