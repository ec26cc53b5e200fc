/*
 * Gives the palette of stamp ink colours, each named by a localisation key, with the first,
 * near-black entry as the default. Any other colour is wrapped under CustomKey. WCAG relative
 * luminance and contrast ratio are used to measure an ink against the white form and to choose a
 * white or dark selection tick.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace TorbeNor.Services;

/// <summary>
/// Цвета чернил штампов.
/// </summary>
public static class SignatureInks
{
    /// <summary>
    /// Ключи локализации, не готовые строки.
    /// </summary>
    public static readonly IReadOnlyList<InkColour> All = new InkColour[]
    {
        new("sigstamp.ink.black",    System.Windows.Media.Color.FromRgb(17, 17, 17)),
        new("sigstamp.ink.graphite", System.Windows.Media.Color.FromRgb(68, 75, 84)),
        new("sigstamp.ink.blue",     System.Windows.Media.Color.FromRgb(29, 78, 216)),
        new("sigstamp.ink.navy",     System.Windows.Media.Color.FromRgb(30, 47, 92)),
        new("sigstamp.ink.red",      System.Windows.Media.Color.FromRgb(220, 38, 38)),
        new("sigstamp.ink.burgundy", System.Windows.Media.Color.FromRgb(127, 29, 29)),
        new("sigstamp.ink.green",    System.Windows.Media.Color.FromRgb(20, 83, 45)),
        new("sigstamp.ink.brown",    System.Windows.Media.Color.FromRgb(92, 51, 23)),
    };

    /// <summary>
    /// Same RGB as the black ink entry.
    /// </summary>
    private static readonly System.Windows.Media.Color TickDark = System.Windows.Media.Color.FromRgb(17, 17, 17);

    /// <summary>
    /// Depends on black staying first in All.
    /// </summary>
    public static InkColour Default => All[0];

    public static InkColour Custom(System.Windows.Media.Color c)
        => new InkColour(CustomKey, c);

    public const string CustomKey = "sigstamp.ink.custom";

    /// <summary>Относительная яркость WCAG — 0 чёрное, 1 белое.</summary>
    public static double Luminance(System.Windows.Media.Color c)
    {
        // sRGB channel linearisation. 0 maps to 0 and 255 maps to 1. Values at or below 0.03928
        // use the linear segment.
        static double Ch(byte v) { var x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        // The weights sum to 1, so white gives 1 and black gives 0.
        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }

    /// <summary>Контрастность по WCAG: 1 — неразличимо, 21 — чёрное на белом.</summary>
    public static double Contrast(System.Windows.Media.Color a, System.Windows.Media.Color b)
    {
        var la = Luminance(a) + 0.05;
        var lb = Luminance(b) + 0.05;
        // The larger value is divided by the smaller, so the result is at least 1 whatever the
        // argument order. White on black gives 1.05 / 0.05 = 21.
        return la > lb ? la / lb : lb / la;
    }

    /// <summary>Контрастность пера к белому бланку.</summary>
    public static double ContrastOnWhite(System.Windows.Media.Color c)
        => Contrast(c, System.Windows.Media.Colors.White);

    /// <summary>
    /// Цвет галочки выбора на кружке с чернилом: белая или тёмная —
    /// какая контрастнее к этому чернилу.
    /// </summary>
    public static System.Windows.Media.Color TickOn(System.Windows.Media.Color ink)
    {
        // A tie picks white. Example: the blue ink (29, 78, 216) has luminance about 0.107. Its
        // contrast is about 6.7 against white and about 2.8 against TickDark, so the tick is
        // white.
        return Contrast(ink, System.Windows.Media.Colors.White)
                >= Contrast(ink, TickDark) ? System.Windows.Media.Colors.White : TickDark;
    }
}
