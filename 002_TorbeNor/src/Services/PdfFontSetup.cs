using System.IO;
using PdfSharp.Fonts;

namespace TorbeNor.Services;

/// <summary>
/// Gives PDFsharp its fonts. PDFsharp finds no font by itself: every <c>XFont</c> the code makes
/// ("Tahoma", "Segoe UI", a stamp's chosen family, …) is resolved here to a TrueType face among the
/// fonts the system has installed, with the fonts shipped beside the program first. A family the
/// machine lacks falls to a face that can draw Thai, so Thai text never comes out as empty boxes.
/// </summary>
public static class PdfFontSetup
{
    /// <summary>
    /// Families tried, in order, when the one asked for is not installed: the Thai-capable faces
    /// of Windows, then of the program's own folder and of common Linux distributions.
    /// </summary>
    internal static readonly string[] ThaiFallbacks =
    [
        "Leelawadee UI", "Tahoma", "Sarabun", "TH Sarabun New", "Noto Sans Thai", "Noto Sans Thai UI",
        "Loma", "Garuda", "Waree", "Norasi", "Kinnari", "Sawasdee", "Umpush", "Laksaman",
    ];

    private static readonly object Gate = new();
    private static bool _done;
    private static Dictionary<string, List<Installed>>? _index;

    /// <summary>
    /// One face in a font file; <see cref="Index"/> counts faces within a collection, <see cref="Width"/>
    /// and <see cref="Weight"/> are its OS/2 width class (5 normal) and weight class (400 regular, 700 bold).
    /// </summary>
    private sealed record Installed(string Path, int Index, bool Bold, bool Italic, int Width, int Weight);

    /// <summary>Installs the resolver once per process; later calls return at once.</summary>
    public static void Ensure()
    {
        lock (Gate)
        {
            if (_done) return;
            GlobalFontSettings.FontResolver = new Resolver();
            _done = true;
        }
    }

    /// <summary>
    /// The bytes of an installed face of <paramref name="family"/>, nearest in weight and slant, as
    /// one TrueType font (a collection's face is cut out). Null when the family is not installed.
    /// </summary>
    internal static byte[]? FontFile(string family, bool bold, bool italic)
        => Pick(family, bold, italic) is { } face ? Load(face) : null;

    /// <summary>Whether a face of <paramref name="family"/> is installed.</summary>
    internal static bool Has(string family) => Pick(family, false, false) != null;

    /// <summary>
    /// The file of the face <see cref="FontFile"/> gives, a collection's face named by the URI's
    /// fragment (as <see cref="PrintedFonts.For"/> takes it). Null when the family is not installed.
    /// </summary>
    internal static Uri? FontUri(string family, bool bold, bool italic)
        => Pick(family, bold, italic) is { } face ? new UriBuilder(new Uri(face.Path)) { Fragment = face.Index.ToString() }.Uri : null;

    /// <summary>The first installed Thai-capable face of <see cref="ThaiFallbacks"/>; null when the machine has none.</summary>
    internal static byte[]? ThaiFace(bool bold)
    {
        foreach (var family in ThaiFallbacks)
            if (Pick(family, bold, false) is { } face && Load(face) is { } bytes
                && SubsetFont.Face.Read(bytes) is { } f && f.Map.ContainsKey('\u0E01'))
                return bytes;
        return null;
    }

    private static Installed? Pick(string family, bool bold, bool italic)
    {
        if (string.IsNullOrWhiteSpace(family) || !Index().TryGetValue(family.Trim().ToLowerInvariant(), out var faces))
            return null;
        // Style misses cost: slant 1, weight 2, so a bold face is preferred over an italic one for bold italic;
        // among faces alike in style, the normal width before a condensed or expanded one, then the nearest weight.
        return faces.OrderBy(f => (f.Bold == bold ? 0 : 2) + (f.Italic == italic ? 0 : 1))
            .ThenBy(f => Math.Abs(f.Width - 5)).ThenBy(f => Math.Abs(f.Weight - (bold ? 700 : 400))).First();
    }

    private static readonly Dictionary<Installed, byte[]?> Loaded = new();

    private static byte[]? Load(Installed face)
    {
        lock (Loaded)
        {
            if (Loaded.TryGetValue(face, out var hit)) return hit;
            byte[]? bytes = null;
            try
            {
                var raw = File.ReadAllBytes(face.Path);
                bytes = IsCollection(raw) ? CidFontEmbedder.ExtractFromCollection(raw, face.Index) : raw;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return Loaded[face] = bytes;
        }
    }

    /// <summary>Folders searched for fonts: the program's own fonts folder, then the system's and the user's.</summary>
    private static IEnumerable<string> Folders()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "fonts");
        if (OperatingSystem.IsWindows())
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            yield break;
        }
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var d in new[] { "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts",
                                  Path.Combine(home, ".fonts"), Path.Combine(home, ".local", "share", "fonts"), Path.Combine(home, "Library", "Fonts") })
            yield return d;
    }

    /// <summary>A font was added to a folder searched: the next look-up indexes the folders again.</summary>
    internal static void Reindex()
    {
        lock (Gate) _index = null;
    }

    /// <summary>Every TrueType face found, by lower-cased family name (both its family and typographic family).</summary>
    private static Dictionary<string, List<Installed>> Index()
    {
        lock (Gate)
        {
            if (_index != null) return _index;
            var index = new Dictionary<string, List<Installed>>();
            foreach (var dir in Folders().Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories).ToList(); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (var file in files)
                {
                    var ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext is not (".ttf" or ".ttc" or ".otf")) continue;
                    try { Describe(file, index); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or IndexOutOfRangeException) { }
                }
            }
            return _index = index;
        }
    }

    /// <summary>
    /// Reads only the table directory and the name, head and OS/2 tables of each face in a file, so
    /// a large system font folder is indexed without loading whole fonts. CFF-outline faces are
    /// passed over: PDFsharp and the subsetter take TrueType outlines only.
    /// </summary>
    private static void Describe(string file, Dictionary<string, List<Installed>> index)
    {
        using var fs = File.OpenRead(file);
        var head = Read(fs, 0, 12);
        var dirs = new List<long> { 0 };
        if (head[0] == 't' && head[1] == 't' && head[2] == 'c' && head[3] == 'f')
        {
            int n = (int)U32(head, 8);
            var offs = Read(fs, 12, 4 * Math.Min(n, 256));
            dirs = Enumerable.Range(0, offs.Length / 4).Select(i => (long)U32(offs, 4 * i)).ToList();
        }
        for (int i = 0; i < dirs.Count; i++)
        {
            var dir = Read(fs, dirs[i], 12);
            if (U32(dir, 0) is not (0x00010000 or 0x74727565)) continue;     // TrueType outlines only
            int tables = dir[4] << 8 | dir[5];
            var recs = Read(fs, dirs[i] + 12, 16 * tables);
            byte[]? name = null, headT = null, os2 = null;
            for (int t = 0; t < tables; t++)
            {
                string tag = System.Text.Encoding.ASCII.GetString(recs, 16 * t, 4);
                long off = U32(recs, 16 * t + 8);
                int len = (int)Math.Min(U32(recs, 16 * t + 12), 1 << 20);
                if (tag == "name") name = Read(fs, off, len);
                else if (tag == "head") headT = Read(fs, off, Math.Min(len, 54));
                else if (tag == "OS/2") os2 = Read(fs, off, Math.Min(len, 64));
            }
            if (name == null || headT == null || headT.Length < 46) continue;
            bool bold = (headT[45] & 1) != 0, italic = (headT[45] & 2) != 0;
            int width = 5, weight = bold ? 700 : 400;
            if (os2 is { Length: >= 64 })
            {
                (weight, width) = (os2[4] << 8 | os2[5], os2[6] << 8 | os2[7]);
                bold |= weight >= 600;
                italic |= (os2[63] & 1) != 0;
            }
            var face = new Installed(file, i, bold, italic, width, weight);
            foreach (var id in new[] { 1, 16, 4 })
                if (Eot.NameIn(name, 0, id) is { } family)
                {
                    var key = family.ToLowerInvariant();
                    if (!index.TryGetValue(key, out var list)) index[key] = list = [];
                    if (!list.Contains(face)) list.Add(face);
                }
        }
    }

    private static byte[] Read(FileStream fs, long at, int count)
    {
        var b = new byte[Math.Max(0, count)];
        fs.Position = at;
        fs.ReadExactly(b);
        return b;
    }

    private static bool IsCollection(byte[] b) => b.Length > 12 && b[0] == 't' && b[1] == 't' && b[2] == 'c' && b[3] == 'f';

    private static uint U32(byte[] d, int o) =>
        (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3];

    /// <summary>
    /// PDFsharp's resolver: a face is named by its file and its index in the file. Bold or italic
    /// that the chosen face lacks is simulated.
    /// </summary>
    private sealed class Resolver : IFontResolver
    {
        private readonly Dictionary<string, Installed> _byName = new();

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var face = Pick(familyName, bold, italic);
            // A family the machine lacks takes the first Thai-capable face, then any face at all.
            foreach (var fallback in ThaiFallbacks)
            {
                if (face != null) break;
                face = Pick(fallback, bold, italic);
            }
            face ??= Index().Values.SelectMany(v => v).OrderBy(f => f.Path, StringComparer.Ordinal).FirstOrDefault();
            if (face == null) return null;
            string key = face.Path + "#" + face.Index;
            lock (_byName) _byName[key] = face;
            return new FontResolverInfo(key, bold && !face.Bold, italic && !face.Italic);
        }

        public byte[]? GetFont(string faceName)
        {
            Installed? face;
            lock (_byName) _byName.TryGetValue(faceName, out face);
            return face != null ? Load(face) : null;
        }
    }
}
