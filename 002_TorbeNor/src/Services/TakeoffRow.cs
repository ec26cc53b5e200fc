using System.Collections.Generic;

namespace TorbeNor.Services;

/// <summary>
/// One priced tag: quantity, unit price and total, with the pages it was
/// found on and its number of marks.
/// </summary>
public sealed record TakeoffRow(
    string Tag,
    string Category,
    string Source,
    decimal Quantity,
    string Unit,
    decimal UnitPrice,
    decimal Total,
    IReadOnlyList<int> Pages,
    int Marks);
