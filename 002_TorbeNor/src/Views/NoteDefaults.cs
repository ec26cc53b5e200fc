using System.Windows;
using System.Windows.Media;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// pens & papers: what "make this the default" has kept — the saved
/// settings where they hold a usable value, the built-ins otherwise.
public static class NoteDefaults
{
    /// <summary>
    /// Each part of the kept settings is checked on its own, so one bad or missing value falls back
    /// to its built-in while the rest still apply.
    /// </summary>
    public static NoteChar Char
    {
        get
        {
            var s = AppSettings.Current;
            var c = NoteChar.Default;
            if (!string.IsNullOrWhiteSpace(s.NoteFont)) c = c with { Family = s.NoteFont! };
            // The size is used only strictly between 4 and 200; a saved 4 or 200 keeps the
            // built-in size.
            if (s.NoteFontSize is > 4 and < 200) c = c with { Size = s.NoteFontSize.Value };
            c = c with { Bold = s.NoteBold, Italic = s.NoteItalic };
            // A colour string the converter cannot read is dropped silently and the built-in
            // colour stays.
            if (!string.IsNullOrEmpty(s.NoteColor))
                try { c = c with { Color = (Color)ColorConverter.ConvertFromString(s.NoteColor!) }; } catch { }
            return c;
        }
    }

    public static NotePara Para
    {
        get
        {
            var s = AppSettings.Current;
            var p = NotePara.Default;
            if (Enum.TryParse<TextAlignment>(s.NoteAlign, out var a)) p = p with { Align = a };
            // Spacing is used only strictly between 0.5 and 5, so a saved 0.5 or 5 keeps the
            // built-in.
            if (s.NoteLineSpacing is > 0.5 and < 5) p = p with { LineSpacing = s.NoteLineSpacing.Value };
            return p;
        }
    }

    /// "make this the default": into the settings a later note is born in.
    public static void Keep(NoteChar c, NotePara p)
    {
        var s = AppSettings.Current;
        s.NoteFont = c.Family;
        s.NoteFontSize = c.Size;
        s.NoteBold = c.Bold;
        s.NoteItalic = c.Italic;
        // Written as #RRGGBB, so alpha is not kept: a half-transparent red comes back opaque,
        // "#FF0000".
        s.NoteColor = $"#{c.Color.R:X2}{c.Color.G:X2}{c.Color.B:X2}";
        s.NoteAlign = p.Align.ToString();
        s.NoteLineSpacing = p.LineSpacing;
        s.Save();
    }
}
