using System.Windows.Media;

namespace TorbeNor.Services;

/// <summary>
/// A signature ink: its localisation key (<see cref="SignatureInks"/>) and colour, with the brushes
/// the ink list draws - the swatch, and the tick that shows on it when chosen.
/// </summary>
public sealed record InkColour(string Key, Color Colour)
{
    /// <summary>The swatch.</summary>
    public Brush Brush => Frozen(Colour);

    /// <summary>The choice tick: white or dark, whichever stands out more on the ink.</summary>
    public Brush Tick => Frozen(SignatureInks.TickOn(Colour));

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
