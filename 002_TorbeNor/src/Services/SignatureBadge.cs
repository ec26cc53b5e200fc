using System.Windows;
using System.Windows.Media;

namespace TorbeNor.Services;

/// <summary>
/// The status badge's colours and standing→appearance mapping — a pure function of a
/// <see cref="SignatureInfo.Standing"/>, separate from the drawing control.
/// </summary>
public static class SignatureBadge
{
    /// <summary>
    /// All badge colours are opaque; their brushes below are frozen so they can be shared across
    /// threads.
    /// </summary>
    public static readonly Color BrandAccent = Color.FromRgb(0xE5, 0x39, 0x35);
    public static readonly Color Good = Color.FromRgb(0x12, 0x79, 0x4A);
    public static readonly Color Unknown = Color.FromRgb(0x9A, 0x64, 0x10);
    public static readonly Color Problem = Color.FromRgb(0xB9, 0x2F, 0x26);
    public static readonly Color GoodWash = Color.FromRgb(0xDF, 0xF6, 0xDD);
    public static readonly Color UnknownWash = Color.FromRgb(0xFF, 0xF4, 0xCE);
    public static readonly Color ProblemWash = Color.FromRgb(0xFD, 0xE7, 0xE9);
    // Text ink for use on the wash colours above.
    public static readonly Color GoodInk = Color.FromRgb(0x0F, 0x51, 0x32);
    public static readonly Color UnknownInk = Color.FromRgb(0x6B, 0x4A, 0x05);
    public static readonly Color ProblemInk = Color.FromRgb(0x84, 0x20, 0x29);

    /// <summary>Adds a frozen brush for each badge colour to <paramref name="into"/>.</summary>
    public static void Register(ResourceDictionary into)
    {
        // Assigning by key replaces an existing entry, so calling Register twice is harmless.
        void Add(string key, Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            into[key] = brush;
        }
        // These resource keys are looked up by name elsewhere, so renaming one needs a matching
        // change where it is used.
        Add("SigGoodBrush", Good);
        Add("SigGoodWashBrush", GoodWash);
        Add("SigGoodInkBrush", GoodInk);
        Add("SigUnknownBrush", Unknown);
        Add("SigUnknownWashBrush", UnknownWash);
        Add("SigUnknownInkBrush", UnknownInk);
        Add("SigProblemBrush", Problem);
        Add("SigProblemWashBrush", ProblemWash);
        Add("SigProblemInkBrush", ProblemInk);
    }

    /// <summary>A count chip is shown for two or more signatures.</summary>
    public static bool ShowsCounter(int total) => total >= 2;

    /// <summary>
    /// Whether a <see cref="SignatureInfo.Standing.ChangedAllowed"/> signature may still be followed
    /// by another — only the newest one (or any index past it) can be.
    /// </summary>
    public static bool NeedsMoreFollows(SignatureInfo.Standing standing, int index, int total) =>
        standing == SignatureInfo.Standing.ChangedAllowed && index >= total - 1;

    /// <summary>True when <paramref name="index"/> is the newest of <paramref name="total"/>
    /// signatures.</summary>
    public static bool IsLast(int index, int total) => total > 0 && index == total - 1;

    /// <summary>Whether the word is shown with the chip: true while the chip's diameter
    /// <paramref name="chipDip"/> is at most two thirds of the widget's rendered width
    /// (<paramref name="widgetWidthDip"/> × <paramref name="zoom"/>).</summary>
    public static bool ShowsWord(double chipDip, double widgetWidthDip, double zoom) =>
        chipDip <= widgetWidthDip * zoom * 0.66;

    /// <summary>Colour, glyph and the key of its word for each standing;
    /// <see cref="SignatureInfo.Standing.ChangedAllowed"/> shares Sealed's "good" entry.</summary>
    public static (Color Color, string Glyph, string WordKey) For(SignatureInfo.Standing s) => s switch
    {
        SignatureInfo.Standing.Sealed => (Good, "✓", "sig.badge.ok"),
        SignatureInfo.Standing.ChangedAllowed => (Good, "✓", "sig.badge.ok"),
        SignatureInfo.Standing.Unverified => (Unknown, "?", "sig.badge.unknown"),
        SignatureInfo.Standing.Problem => (Problem, "✕", "sig.badge.problem"),
        _ => (Unknown, "?", "sig.badge.unknown"),
    };

    /// <summary>Wash + text ink for each standing — the same colours <see cref="Register"/> exposes
    /// as brushes. ChangedAllowed shares Sealed's "good" tone.</summary>
    public static (Color Wash, Color Ink) WashFor(SignatureInfo.Standing s) => s switch
    {
        SignatureInfo.Standing.Sealed => (GoodWash, GoodInk),
        SignatureInfo.Standing.ChangedAllowed => (GoodWash, GoodInk),
        SignatureInfo.Standing.Unverified => (UnknownWash, UnknownInk),
        SignatureInfo.Standing.Problem => (ProblemWash, ProblemInk),
        _ => (UnknownWash, UnknownInk),
    };
}
