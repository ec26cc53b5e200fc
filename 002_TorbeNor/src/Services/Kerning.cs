namespace TorbeNor.Services;

/// <summary>
/// The pair adjustments seen for one font: how much closer (negative) or further apart two
/// characters stand, in em. SubsetFont builds a kern table from these when a font lost its own.
/// </summary>
public sealed record Kerning(IReadOnlyDictionary<(char Left, char Right), double> Pairs);
