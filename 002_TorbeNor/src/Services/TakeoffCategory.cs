using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// The categories a takeoff quantity is priced under: the tag kinds <see cref="TagPattern"/>
/// finds on drawings, and the lengths and areas measured on them.
/// </summary>
public static class TakeoffCategory
{
    /// <summary>Every category, in the order the editor lists them.</summary>
    public static readonly string[] All = ["instrument", "valve", "cable", "area"];

    /// <summary>The category's name in the user's language.</summary>
    public static string Label(string category) => Loc.Instance["to.cat." + category];
}
