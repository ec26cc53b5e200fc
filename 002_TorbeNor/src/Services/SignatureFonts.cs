using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TorbeNor.Services;

public sealed record SignatureFace(string Name, FontFamily Family, bool Thai)
{
    public override string ToString() => Name;
}

public static class SignatureFonts
{
    /// <summary>
    /// Шрифты, которые ищем. Две группы: свои из папки fonts\ и системные.
    /// </summary>
    private static readonly (string Name, bool Own)[] Wanted =
    {
        // Тайские: свои файлы.
        ("Charmonman", true), ("Charm", true), ("Mali", true),
        // Латинские почерковые: системные.
        ("Segoe Script", false), ("Segoe Print", false), ("Ink Free", false),
        ("Lucida Handwriting", false), ("Gabriola", false), ("Bradley Hand ITC", false),
        ("Brush Script MT", false), ("Freestyle Script", false), ("Mistral", false),
        ("Edwardian Script ITC", false), ("Kunstler Script", false), ("Palace Script MT", false),
        ("Pristina", false), ("Rage", false), ("Viner Hand ITC", false),
        ("Sarabun", true),
        ("Tahoma", false), ("Segoe UI", false),
    };

    private static IReadOnlyList<SignatureFace>? _all;

    /// <summary>
    /// Built once on first use and cached; fonts installed later are not picked up until restart.
    /// Not guarded for concurrent first calls.
    /// </summary>
    public static IReadOnlyList<SignatureFace> Available => _all ??= Build();

    private static IReadOnlyList<SignatureFace> Build()
    {
        // Установленные семейства — по исходному имени и по всем именам семейства.
        var installed = Installed();
        var list = new List<SignatureFace>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Order of Wanted is the order offered to the user: Thai faces first, then Latin
        // handwriting, then plain fallbacks.
        foreach (var (name, own) in Wanted)
        {
            // Нет своего файла — берём установленное; годность решает Probe.
            var family   = own ? ShippedFamily(name) : null;
            // A shipped folder that yields no family falls back to an installed one of the same
            // name, so Sarabun still appears when only the system copy exists.
            family ??= InstalledFamily(installed, name);
            // The seen set keeps a name listed once; it is checked before Probe, so a name is
            // consumed even if Probe then rejects the family.
            if (family != null && seen.Add(name) && Probe(family, out var thai))
                list.Add(new SignatureFace(name, family, thai));
        }
        return list;
    }

    /// <summary>
    /// Шрифт, лежащий рядом с программой: fonts\&lt;имя&gt;\.
    /// </summary>
    private static FontFamily? ShippedFamily(string name)
    {
        // Any I/O or URI failure means the face is treated as not shipped rather than breaking the
        // list.
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "fonts", name);
            if (!Directory.Exists(folder)) return null;
            // Завершающий разделитель обязателен: без него WPF принимает
            // последний сегмент пути за имя файла.
            return Fonts.GetFontFamilies(new Uri(
                folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Перечень установленных в системе семейств по всем их именам.
    /// </summary>
    private static Dictionary<string, FontFamily> Installed()
    {
        var all = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var f in Fonts.SystemFontFamilies)
            {
                // Keyed by Source and by every localized family name, so a lookup by English name
                // finds a family whose Source is localized.
                all.TryAdd(f.Source, f);
                foreach (var n in f.FamilyNames.Values)
                    if (!string.IsNullOrWhiteSpace(n)) all.TryAdd(n, f);
            }
        }
        catch { }
        return all;
    }

    private static FontFamily? InstalledFamily(Dictionary<string, FontFamily> installed, string name)
    {
        return installed.TryGetValue(name, out var family) ? family : null;
    }

    /// <summary>Тайские буквы, по которым шрифт признаётся тайским.</summary>
    public static readonly int[] ThaiProbe = { 0x0E01, 0x0E2A, 0x0E31, 0x0E34, 0x0E39, 0x0E48, 0x0E4C };

    /// <summary>
    /// Шрифт годен, если у него есть глифовое описание; тайским он считается,
    /// когда в cmap есть все буквы <see cref="ThaiProbe"/>.
    /// </summary>
    private static bool Probe(FontFamily family, out bool thai)
    {
        thai = false;
        try
        {
            var typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal,
                                        FontStretches.Normal);
            // A family with no single glyph typeface (composite or missing file) is not offered at
            // all.
            if (!typeface.TryGetGlyphTypeface(out var gt)) return false;
            var map = gt.CharacterToGlyphMap;
            // Thai only if every probe letter is mapped; one missing letter makes the face
            // Latin-only.
            thai = ThaiProbe.All(map.ContainsKey);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Буквы текста, которых у семейства нет в cmap. Пробелы и управляющие
    /// символы не проверяются.
    /// </summary>
    public static IReadOnlyList<char> Missing(FontFamily? family, string? text)
    {
        // Null family or empty text reports nothing missing; so does any failure below, meaning
        // "unknown" reads as "complete".
        if (family == null || string.IsNullOrEmpty(text)) return Array.Empty<char>();
        try
        {
            var typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal,
                                        FontStretches.Normal);
            if (!typeface.TryGetGlyphTypeface(out var gt)) return Array.Empty<char>();
            var map = gt.CharacterToGlyphMap;
            var missing = new List<char>();
            foreach (var ch in text)
            {
                // Whitespace and controls are skipped because handwriting fonts often lack them
                // and they draw nothing.
                if (char.IsWhiteSpace(ch) || char.IsControl(ch)) continue;
                // Проверяется UTF-16-единица, а не скаляр.
                if (!map.ContainsKey(ch) && !missing.Contains(ch)) missing.Add(ch);
            }
            return missing;
        }
        catch { return Array.Empty<char>(); }
    }
}
