namespace TorbeNor.Services;

/// <summary>
/// The instrument symbols of ISA-5.1 that the Edit tab places as stamps on a drawing: a balloon
/// for a discrete instrument in the field, on the main panel or behind it, and the frames of a
/// shared display (DCS), a computer function and a programmable logic controller. The tag's
/// letters go above the balloon's middle, its number below.
/// </summary>
public static class IsaSymbols
{
    /// <summary>
    /// One symbol: its key (its name is the Loc text "isa.&lt;key&gt;"), its frame ("circle",
    /// "shared" a circle in a square, "computer" a hexagon, "plc" a diamond in a square) and the
    /// line across it ("none" in the field, "solid" on the main panel, "dashed" behind it).
    /// </summary>
    public sealed record Def(string Key, string Frame, string Line);

    /// <summary>Every symbol, in the order the menu lists them.</summary>
    public static readonly IReadOnlyList<Def> All =
    [
        new("field", "circle", "none"),
        new("panel", "circle", "solid"),
        new("behind", "circle", "dashed"),
        new("shared", "shared", "solid"),
        new("computer", "computer", "solid"),
        new("plc", "plc", "solid"),
    ];

    /// <summary>
    /// A typed tag as the balloon shows it: the leading letters, and the rest without the dash or
    /// space after them ("fic-101a" gives FIC and 101A). Empty for a blank tag.
    /// </summary>
    public static (string Letters, string Number) Split(string tag)
    {
        var t = tag.Trim().ToUpperInvariant();
        int n = 0;
        while (n < t.Length && char.IsAsciiLetter(t[n])) n++;
        return (t[..n], t[n..].TrimStart('-', '‐', '‑', ' ').Trim());
    }
}
