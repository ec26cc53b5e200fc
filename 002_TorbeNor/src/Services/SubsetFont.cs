using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Joins several subset copies of one embedded TrueType font into a single
/// font. Each glyph's outline and metrics come from the first copy that draws
/// it, the copies' character maps are merged, and the remaining tables come
/// from the copy that draws the most glyphs.
/// </summary>
internal static class SubsetFont
{
  /// <summary>
  /// Joins the copies that pass FontLicense.MayEmbed, are not Microsoft fonts
  /// and map at least one character. Only copies of the same face (same glyph
  /// count, units per em and PostScript name) are joined; the group that
  /// contains the requested style wins. Null when nothing usable remains.
  /// </summary>
  public static byte[]? Join(string family, bool bold, bool italic,
    IReadOnlyList<byte[]> copies, Func<byte[], Kerning>? kerningOf = null)
  {
    try
    {
      // Copies that fail to parse come back null and are dropped here.
      var faces = copies.Select(Face.Read)
        .OfType<Face>()
        .Where(f => FontLicense.MayEmbed(f.Data) && !f.Microsoft && f.Map.Count > 0)
        .ToList();
      if (faces.Count == 0)
        return null;
      // Copies of the same face share glyph count, design size and PostScript
      // name. Prefer the group that has the requested style, then the one that
      // draws the most; within it, the copy drawing the most glyphs comes first.
      var same = faces.GroupBy(f => (f.Glyphs, f.UnitsPerEm, f.PostScript))
        .OrderByDescending(g => g.Any(f => f.Bold == bold && f.Italic == italic))
        .ThenByDescending(g => g.Sum(f => f.Drawn))
        .First()
        .OrderByDescending(f => f.Drawn)
        .ToList();
      return Build(family, bold, italic, same, kerningOf);
    }
    catch when (true)
    {
      return null;
    }
  }

  /// <summary>One of the copies being joined: every gid it can draw or space.</summary>
  internal sealed class Face
  {
    public byte[] Data = [];
    /// <summary>Tag → [offset, length] of each top-level table.</summary>
    public Dictionary<string, (int Off, int Len)> Tables = new();
    public int Glyphs;
    public int UnitsPerEm;
    public int Drawn;           // glyph records with non-zero length
    public int HMetrics;
    public bool LongLoca;       // head.indexToLocFormat
    public bool Bold, Italic;   // head.macStyle, OS/2 weight or fsSelection
    public string PostScript = "";
    /// <summary>Copyright or manufacturer name mentions Microsoft.</summary>
    public bool Microsoft;
    /// <summary>Unicode character → glyph id, taken from the face's cmaps.</summary>
    public Dictionary<char, int> Map = new();

    /// <summary>A top-level table's bytes, or null when the tag is absent.</summary>
    public byte[]? Table(string tag) =>
      Tables.TryGetValue(tag, out var t) ? Data.AsSpan(t.Off, t.Len).ToArray() : null;

    /// <summary>Start and length of a glyph's outline record in the glyf table.</summary>
    public (int Off, int Len) Glyph(int g)
    {
      var (Off, _) = Tables["loca"];
      var (gOff, gLen) = Tables["glyf"];
      // Short loca stores offsets divided by two. Long loca stores byte offsets.
      var start = LongLoca ? U32(Data, Off + 4 * g) : U16(Data, Off + 2 * g) * 2L;
      var end = LongLoca ? U32(Data, Off + 4 * g + 4) : U16(Data, Off + 2 * g + 2) * 2L;
      // Empty glyphs, or records running past glyf, give (0, 0), and callers treat that as not
      // drawn.
      return end > start && end <= gLen ? (gOff + (int)start, (int)(end - start)) : (0, 0);
    }

    public int GlyphLength(int g) => Glyph(g).Len;

    /// <summary>Advance width and left side bearing from hmtx.</summary>
    public (int Advance, int Lsb) Metric(int g)
    {
      var (off, _) = Tables["hmtx"];
      // Glyphs past numberOfHMetrics reuse the last advance, and their lsb follows the long
      // metrics. With HMetrics 3 and g 5, the advance comes from entry 2 and the lsb from off + 12
      // + 4.
      var idx = Math.Min(g, HMetrics - 1);
      var advance = U16(Data, off + 4 * idx);
      var lsb = g < HMetrics
        ? U16(Data, off + 4 * g + 2)
        : U16(Data, off + 4 * HMetrics + 2 * (g - HMetrics));
      return (advance, lsb);
    }

    /// <summary>
    /// Parses the table directory, glyph counts, style, names and the Unicode
    /// cmap. Null when a required table is missing or inconsistent.
    /// </summary>
    public static Face? Read(byte[] d)
    {
      try
      {
        // Only the two TrueType sfnt version tags are accepted.
        if (d.Length < 12 || U32(d, 0) is not (0x00010000 or 0x74727565))
          return null;
        var f = new Face { Data = d };
        var tables = U16(d, 4);
        for (var t = 0; t < tables; t++)
        {
          var rec = 12 + 16 * t;
          var off = (int)U32(d, rec + 8);
          var len = (int)U32(d, rec + 12);
          // The sum is taken as long so a huge offset plus length cannot wrap past the check.
          if (off < 0 || len < 0 || off + (long)len > d.Length)
            return null;
          f.Tables[System.Text.Encoding.ASCII.GetString(d, rec, 4)] = (off, len);
        }
        foreach (var tag in new[] { "head", "hhea", "hmtx", "maxp", "loca", "glyf" })
          if (!f.Tables.ContainsKey(tag))
            return null;
        var head = f.Tables["head"].Off;
        var hhea = f.Tables["hhea"].Off;
        f.Glyphs = U16(d, f.Tables["maxp"].Off + 4);
        f.UnitsPerEm = U16(d, head + 18);
        f.LongLoca = U16(d, head + 50) == 1;
        f.HMetrics = U16(d, hhea + 34);
        // These bounds make every later loca and hmtx read for gids below Glyphs stay inside the
        // tables.
        if (f.Glyphs == 0 || f.HMetrics == 0 || f.HMetrics > f.Glyphs ||
            f.Tables["loca"].Len < (f.Glyphs + 1) * (f.LongLoca ? 4 : 2) ||
            f.Tables["hmtx"].Len < f.HMetrics * 4 + (f.Glyphs - f.HMetrics) * 2)
          return null;
        for (var g = 0; g < f.Glyphs; g++)
          if (f.GlyphLength(g) > 0)
            f.Drawn++;
        var mac = U16(d, head + 44);
        f.Bold = (mac & 1) != 0;
        f.Italic = (mac & 2) != 0;
        // The OS/2 weight class and italic bit can also mark the style.
        if (f.Tables.TryGetValue("OS/2", out var os2) && os2.Len >= 64)
        {
          f.Bold |= U16(d, os2.Off + 4) >= 600;
          f.Italic |= (U16(d, os2.Off + 62) & 1) != 0;
        }
        f.PostScript = Eot.Name(d, 6) ?? Eot.Name(d, 4) ?? "";
        f.Microsoft = ((Eot.Name(d, 0) ?? "") + " " + (Eot.Name(d, 8) ?? ""))
          .Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
        if (f.Tables.TryGetValue("cmap", out var cmap))
          ReadMap(d, cmap.Off, f.Map);
        return f;
      }
      catch when (true)
      {
        return null;
      }
    }

    private static void ReadMap(byte[] d, int t, Dictionary<char, int> map)
    {
      var n = U16(d, t + 2);
      for (var i = 0; i < n; i++)
      {
        var platform = U16(d, t + 4 + 8 * i);
        var enc = U16(d, t + 6 + 8 * i);
        // Only Unicode-platform subtables and Windows BMP or full-repertoire subtables are read.
        if (platform is not (0 or 3) || (platform == 3 && enc is not (1 or 10)))
          continue;
        var sub = t + (int)U32(d, t + 8 + 8 * i);
        switch (U16(d, sub))
        {
          case 4:
          {
            var segs = U16(d, sub + 6) / 2;
            var end = sub + 14;
            var start = end + 2 * segs + 2;
            var delta = start + 2 * segs;
            var range = delta + 2 * segs;
            for (var s = 0; s < segs; s++)
            {
              var e = U16(d, end + 2 * s);
              var sc = U16(d, start + 2 * s);
              var dl = U16(d, delta + 2 * s);
              var off = U16(d, range + 2 * s);
              // The loop stops before 0xFFFF, which skips the terminating segment and keeps each
              // code in char range.
              for (var c = sc; c <= e && c < 0xFFFF; c++)
              {
                int gid;
                if (off == 0)
                  gid = (c + dl) & 0xFFFF;
                else
                {
                  // idRangeOffset counts from its own slot, so the glyph index array entry is
                  // found relative to this position.
                  var at = range + 2 * s + off + 2 * (c - sc);
                  if (at + 1 >= d.Length)
                    continue;
                  gid = U16(d, at);
                  // The delta applies only to a non-zero value from the glyph index array, and gid
                  // 0 stays unmapped.
                  if (gid != 0)
                    gid = (gid + dl) & 0xFFFF;
                }
                if (gid != 0)
                  map.TryAdd((char)c, gid);
              }
            }
            break;
          }
          case 12:
          {
            for (long groups = U32(d, sub + 12), g = 0; g < groups; g++)
            {
              var p = sub + 16 + (int)(12 * g);
              long lo = U32(d, p), hi = U32(d, p + 4), gid = U32(d, p + 8);
              // Codes above the BMP are never stored, because Map is keyed by char.
              for (long c = lo; c <= hi && c < 0xFFFF; c++)
                map.TryAdd((char)c, (int)(gid + c - lo));
            }
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Thai marks and letters with the private-use codepoints that legacy Thai
  /// fonts draw their alternate forms on. A character the joined cmap lacks is
  /// mapped to the first of these that a copy maps to a drawn glyph.
  /// </summary>
  internal static readonly (char To, char[] From)[] ThaiForms =
  [
    ('\u0E48', ['\uF70A', '\uF713', '\uF705']),
    ('\u0E49', ['\uF70B', '\uF714', '\uF706']),
    ('\u0E4A', ['\uF70C', '\uF715', '\uF707']),
    ('\u0E4B', ['\uF70D', '\uF716', '\uF708']),
    ('\u0E4C', ['\uF70E', '\uF717', '\uF709']),
    ('\u0E31', ['\uF710']),
    ('\u0E34', ['\uF701']),
    ('\u0E35', ['\uF702']),
    ('\u0E36', ['\uF703']),
    ('\u0E37', ['\uF704']),
    ('\u0E47', ['\uF712']),
    ('\u0E4D', ['\uF711']),
    ('\u0E38', ['\uF718']),
    ('\u0E39', ['\uF719']),
    ('\u0E3A', ['\uF71A']),
    ('\u0E10', ['\uF700']),
    ('\u0E0D', ['\uF70F'])
  ];

  private static byte[] Build(string family, bool bold, bool italic, List<Face> copies, Func<byte[], Kerning>? kerningOf)
  {
    var first = copies[0];
    var glyphs = first.Glyphs;
    var glyf = new MemoryStream();
    // loca is always written in the long format, and head is switched to match further down.
    var loca = new byte[(glyphs + 1) * 4];
    var hmtx = new byte[glyphs * 4];

    var drawn = new bool[glyphs];
    for (var g = 0; g < glyphs; g++)
    {
      // Copies are sorted by drawn count, so the fullest copy that draws g supplies it. An undrawn
      // gid takes its metrics from copy zero.
      var owner = copies.FirstOrDefault(f => f.GlyphLength(g) > 0) ?? first;
      W32(loca, g * 4, (uint)glyf.Length);
      var (goff, glen) = owner.Glyph(g);
      if (glen > 0)
      {
        glyf.Write(owner.Data, goff, glen);
        // Each outline is padded to 4 bytes, so every loca offset stays aligned.
        while (glyf.Length % 4 != 0)
          glyf.WriteByte(0);
        drawn[g] = true;
      }
      var (adv, lsb) = owner.Metric(g);
      W16(hmtx, g * 4, adv);
      W16(hmtx, g * 4 + 2, lsb);
    }
    W32(loca, glyphs * 4, (uint)glyf.Length);

    // The union of the copies' cmaps. Only characters whose glyph is drawn
    // stay, except whitespace and the zero-width format characters, which
    // stay mapped without an outline.
    var seen = new Dictionary<char, int>();
    foreach (var face in copies)
      foreach (var (uc, g) in face.Map)
        if (g > 0 && g < glyphs)
          seen.TryAdd(uc, g);
    var map = seen.Where(p => drawn[p.Value] || char.IsWhiteSpace(p.Key)
      || p.Key is '\u200B' or '\u200C' or '\u200D' or '\uFEFF').ToDictionary(p => p.Key, p => p.Value);
    // Thai characters the copies only map under their private-use forms.
    foreach (var (uc, code) in ThaiForms)
    {
      if (map.ContainsKey(uc))
        continue;
      foreach (var c in code)
        if (seen.TryGetValue(c, out var g) && drawn[g])
        {
          map[uc] = g;
          break;
        }
    }

    var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
    foreach (var tag in new[] { "cvt ", "fpgm", "prep", "gasp", "kern", "GDEF", "GSUB", "GPOS" })
      if (first.Table(tag) is { } bytes)
        tables[tag] = bytes;

    // Without kern or GPOS in copy zero, a classic kern table is built from
    // the pair adjustments reported for the copies.
    if (!tables.ContainsKey("kern") && !tables.ContainsKey("GPOS") && kerningOf != null)
    {
      var shared = Kern(copies.Select(f => kerningOf(f.Data)).OfType<Kerning>(), map,
        drawn, first.UnitsPerEm);
      if (shared != null)
        tables["kern"] = shared;
    }

    tables["glyf"] = glyf.ToArray();
    tables["loca"] = loca;
    tables["hmtx"] = hmtx;
    tables["cmap"] = EmbeddedCmap.Format4(map);

    // head comes from copy zero with the long loca format, macStyle set to the
    // requested style and checkSumAdjustment cleared for Write to fill in.
    var head = first.Table("head")!;
    W16(head, 50, 1);
    // Only the bold and italic bits of macStyle are replaced, and the other bits are kept.
    W16(head, 44, (U16(head, 44) & ~0b11) | (bold ? 1 : 0) | (italic ? 2 : 0));
    W32(head, 8, 0);
    tables["head"] = head;

    // hmtx is written in full, so every glyph has its own metric.
    var hhea = first.Table("hhea")!;
    // numberOfHMetrics equals the glyph count because hmtx was written with one full metric per
    // glyph.
    W16(hhea, 34, glyphs);
    tables["hhea"] = hhea;

    // maxp takes the largest value of each field across the copies.
    var maxp = first.Table("maxp")!;
    // The fields from offset 6 to 30 are each raised to the largest value among the copies.
    // numGlyphs at 4 is left as is.
    if (maxp.Length >= 32)
      foreach (var face in copies.Skip(1))
        if (face.Table("maxp") is { Length: >= 32 } found)
          for (var o = 6; o < 32; o += 2)
            if (U16(maxp, o) < U16(found, o))
              W16(maxp, o, U16(found, o));
    tables["maxp"] = maxp;

    tables["OS/2"] = Os2(first, bold, italic, map, hmtx, drawn);
    tables["post"] = first.Table("post") ?? Post(first);
    tables["name"] = Names(family, bold, italic, first);
    return Write(tables);
  }

  /// <summary>
  /// Copy zero's OS/2 when it has one of at least 78 bytes, with its weight
  /// class and style bits set to the requested style. Otherwise a version 1
  /// table is built from the subset: average advance of the drawn glyphs,
  /// heights from hhea and head, and Unicode and code page ranges for the
  /// Latin and Thai characters the joined cmap maps.
  /// </summary>
  private static byte[] Os2(Face f, bool bold, bool italic, Dictionary<char, int> map,
    byte[] hmtx, bool[] drawn)
  {
    // These are fsSelection bits: italic is 0, bold is 5 and regular is 6. Regular is set only
    // when neither style is requested.
    var know = (italic ? 1 : 0) | (bold ? 0b100000 : 0) | (!bold && !italic ? 0b1000000 : 0);
    var existing = f.Table("OS/2");
    if (existing is { Length: >= 78 })
    {
      // A weight class on the wrong side of bold moves to 700 or 400.
      if (bold && U16(existing, 4) < 600)
        W16(existing, 4, 700);
      if (!bold && U16(existing, 4) >= 600)
        W16(existing, 4, 400);
      // The three style bits are cleared, and then exactly the requested ones are set.
      W16(existing, 62, (U16(existing, 62) & ~0b1100001) | know);
      return existing;
    }
    var head = f.Table("head")!;
    var units = U16(head, 18);
    var hhea = f.Table("hhea")!;
    var ascent = S16(hhea, 4);
    var descent = S16(hhea, 6);
    var lineGap = S16(hhea, 8);
    var yMin = S16(head, 38);
    var yMax = S16(head, 42);

    // The average advance is measured over drawn glyphs with a non-zero width.
    var advances = drawn.Select((_, g) => g).Where(g => drawn[g])
      .Select(g => U16(hmtx, g * 4)).Where(w => w > 0).ToList();
    var hasLatin = map.Keys.Any(c => c < 0x80);
    var hasLatin1 = map.Keys.Any(c => c is >= (char)128 and <= (char)255);
    var hasThai = map.Keys.Any(c => c is >= (char)0x0E00 and <= (char)0x0E7F);

    var t = new byte[86];
    W16(t, 0, 1);                                                          // version
    W16(t, 2, advances.Count > 0 ? (int)advances.Average() : units / 2);   // xAvgCharWidth
    W16(t, 4, bold ? 700 : 400);                                           // usWeightClass
    W16(t, 6, 5);                                                          // usWidthClass: Medium
    W16(t, 8, 0);                                                          // fsType: installable
    // Subscript, superscript and strikeout sizes and offsets, as fractions of the em.
    int[] vertical = [units * 65 / 100, units * 60 / 100, 0, units * 14 / 100,
      units * 65 / 100, units * 60 / 100, 0, units * 48 / 100, units * 5 / 100,
      units * 26 / 100];
    for (var i = 0; i < vertical.Length; i++)
      W16(t, 10 + 2 * i, vertical[i]);
    // ulUnicodeRange1: Basic Latin, Latin-1 Supplement, Thai.
    W32(t, 42, (uint)((hasLatin ? 1 : 0) | (hasLatin1 ? 2 : 0) | (hasThai ? 1 << 24 : 0)));
    Encoding.ASCII.GetBytes("NONE", 0, 4, t, 58);                          // achVendID
    W16(t, 62, know);                                                       // fsSelection
    var cover = map.Keys.Select(c => (int)c).ToList();
    W16(t, 64, cover.Count > 0 ? cover.Min() : 0x20);                       // usFirstCharIndex
    W16(t, 66, cover.Count > 0 ? cover.Max() : 0x20);                       // usLastCharIndex
    W16(t, 68, ascent);                                                     // sTypoAscender
    W16(t, 70, descent);                                                    // sTypoDescender
    W16(t, 72, lineGap);                                                    // sTypoLineGap
    W16(t, 74, Math.Max(ascent, yMax));                                     // usWinAscent
    // The descender values are negative in hhea and head, while usWinDescent is positive, so they
    // are negated.
    W16(t, 76, Math.Max(-descent, -yMin));                                  // usWinDescent
    // ulCodePageRange1: Latin 1, Thai.
    W32(t, 78, (uint)((hasLatin || hasLatin1 ? 1 : 0) | (hasThai ? 1 << 16 : 0)));
    return t;
  }

  /// <summary>
  /// A format 3.0 post table without glyph names, with underline position and
  /// thickness derived from unitsPerEm; used only when copy zero has no post.
  /// </summary>
  private static byte[] Post(Face f)
  {
    var head = f.Table("head")!;
    var units = U16(head, 18);
    var t = new byte[32];
    W32(t, 0, 0x00030000);                              // format 3.0
    W16(t, 8, -units / 10);                             // underlinePosition
    W16(t, 10, Math.Max(1, units / 20));                // underlineThickness
    return t;
  }

  /// <summary>
  /// A fresh name table in Windows Unicode records: the requested family and
  /// style, a PostScript name built from the family, and copy zero's
  /// copyright, trademark, manufacturer, designer and licence records.
  /// </summary>
  private static byte[] Names(string family, bool bold, bool italic, Face f)
  {
    var style = bold ? (italic ? "Bold Italic" : "Bold") : (italic ? "Italic" : "Regular");
    // Spaces, control and non-ASCII characters and the listed delimiters are removed. "My Font
    // (A)" in bold italic becomes "MyFontA-BoldItalic".
    var postScript = new string(family
      .Where(c => c > ' ' && c < 127 && "[](){}<>/%".IndexOf(c) < 0).ToArray());
    // A family made up only of removed characters would leave an empty name, so a fixed one is
    // used instead.
    if (postScript.Length == 0)
      postScript = "Embedded";
    if (style != "Regular")
      postScript += "-" + style.Replace(" ", "");

    var records = new List<(int Id, string Text)>();
    foreach (var id in new[] { 0, 7, 8, 9, 11, 12, 13, 14 })
      if (Eot.Name(f.Data, id) is { Length: > 0 } text)
        records.Add((id, text));
    records.Add((1, family));
    records.Add((2, style));
    records.Add((3, "torbeNor: " + family + " " + style));
    records.Add((4, style == "Regular" ? family : family + " " + style));
    records.Add((5, Eot.Name(f.Data, 5) is { Length: > 0 } version ? version : "Version 1.0"));
    records.Add((6, postScript));
    // All records share platform, encoding and language, so sorting by name id gives the required
    // record order.
    records.Sort((a, b) => a.Id.CompareTo(b.Id));

    var strings = records.Select(r => Encoding.BigEndianUnicode.GetBytes(r.Text)).ToArray();
    // String storage begins after the 6-byte header and the 12-byte records.
    var storage = 6 + records.Count * 12;
    var t = new byte[storage + strings.Sum(s => s.Length)];
    W16(t, 2, records.Count);
    W16(t, 4, storage);
    var at = 0;
    for (var i = 0; i < records.Count; i++)
    {
      var o = 6 + i * 12;
      W16(t, o, 3);                                     // platform: Windows
      W16(t, o + 2, 1);                                 // encoding: Unicode BMP
      W16(t, o + 4, 1033);                              // language: English (US)
      W16(t, o + 6, records[i].Id);
      W16(t, o + 8, strings[i].Length);
      W16(t, o + 10, at);
      Buffer.BlockCopy(strings[i], 0, t, storage + at, strings[i].Length);
      at += strings[i].Length;
    }
    return t;
  }

  /// <summary>
  /// A classic format 0 kern table from the copies' pair adjustments (in em),
  /// kept for pairs whose glyphs are both mapped and drawn. Null when no pair
  /// remains.
  /// </summary>
  private static byte[]? Kern(IEnumerable<Kerning> seen, Dictionary<char, int> map, bool[] drawn, int unitsPerEm)
  {
    var pairs = new SortedDictionary<uint, short>();
    foreach (var kerning in seen)
      foreach (var ((left, right), value) in kerning.Pairs)
        if (map.TryGetValue(left, out var l) && map.TryGetValue(right, out var r) && drawn[l] && drawn[r])
        {
          // Values arrive in em. For example, -0.05 at 2048 units per em rounds to -102. Pairs
          // that round to zero are dropped.
          var units = (int)Math.Round(value * unitsPerEm);
          if (units != 0)
            pairs.TryAdd((uint)(l << 16 | r), (short)Math.Clamp(units, short.MinValue, short.MaxValue));
        }
    if (pairs.Count == 0)
      return null;

    // At most 10000 pairs are kept, so the subtable length 14 + 6 × 10000 = 60014 still fits in 16
    // bits.
    var list = pairs.Take(10000).ToList();
    var poweredDown = 1;
    while (poweredDown * 2 <= list.Count)
      poweredDown *= 2;
    var t = new byte[18 + list.Count * 6];
    W16(t, 0, 0);                                       // version
    W16(t, 2, 1);                                       // nTables
    W16(t, 4, 0);                                       // subtable version
    W16(t, 6, 14 + list.Count * 6);                     // subtable length
    W16(t, 8, 1);                                       // coverage: horizontal
    W16(t, 10, list.Count);                             // nPairs
    // The same search scheme with 6-byte entries. For 10 pairs: searchRange 48, entrySelector 3,
    // rangeShift 12.
    W16(t, 12, poweredDown * 6);                        // searchRange
    W16(t, 14, (int)Math.Log2(poweredDown));            // entrySelector
    W16(t, 16, (list.Count - poweredDown) * 6);         // rangeShift
    for (var i = 0; i < list.Count; i++)
    {
      var o = 18 + i * 6;
      W16(t, o, (int)(list[i].Key >> 16));
      W16(t, o + 2, (int)(list[i].Key & 0xFFFF));
      W16(t, o + 4, list[i].Value);
    }
    return t;
  }

  /// <summary>
  /// A key shared by copies of one face: glyph count, units per em and
  /// PostScript name, or a SHA-1 of the bytes when the font does not parse.
  /// </summary>
  internal static string Identity(byte[] ttf) =>
    SubsetFont.Face.Read(ttf) is { } f
      ? $"{f.Glyphs}|{f.UnitsPerEm}|{f.PostScript}"
      : Convert.ToHexString(SHA1.HashData(ttf));

  /// <summary>Advances per array instance, computed once.</summary>
  static readonly ConditionalWeakTable<byte[], Dictionary<char, double>> AdvanceCache = new();

  /// <summary>
  /// The advance of every mapped character, in em (advance width divided by
  /// unitsPerEm). Empty when the font does not parse.
  /// </summary>
  internal static Dictionary<char, double> Advances(byte[] ttf) =>
    AdvanceCache.GetValue(ttf, static d =>
    {
      var advances = new Dictionary<char, double>();
      var f = SubsetFont.Face.Read(d);
      if (f == null || f.UnitsPerEm <= 0)
        return advances;
      foreach (var (ch, gid) in f.Map)
        if (gid < f.Glyphs)
          advances[ch] = (double)f.Metric(gid).Advance / f.UnitsPerEm;
      return advances;
    });

  /// <summary>
  /// OS/2 usWinDescent as a fraction of unitsPerEm. Null when the OS/2 or
  /// head table is missing or the font does not parse.
  /// </summary>
  internal static double? WinDescent(byte[] ttf)
  {
    try
    {
      var tables = U16(ttf, 4);
      int os2 = -1, head = -1;
      for (var i = 0; i < tables; i++)
      {
        var rec = 12 + 16 * i;
        var tag = System.Text.Encoding.ASCII.GetString(ttf, rec, 4);
        var off = (int)U32(ttf, rec + 8);
        if (tag == "OS/2") os2 = off;
        else if (tag == "head") head = off;
      }
      // Reading usWinDescent at offset 76 needs 78 bytes of OS/2 in the file.
      if (os2 < 0 || head < 0 || os2 + 78 > ttf.Length)
        return null;
      var units = U16(ttf, head + 18);
      // A zero unitsPerEm gives null rather than a division by zero.
      return units > 0 ? (double)U16(ttf, os2 + 76) / units : null;
    }
    catch when (true)
    {
      return null;
    }
  }

  /// <summary>Tables in tag order, byte-composed with recalculated checksums.</summary>
  internal static byte[] Write(SortedDictionary<string, byte[]> tables)
  {
    var count = tables.Count;
    var poweredDown = 1;
    while (poweredDown * 2 <= count)
      poweredDown *= 2;
    var header = new byte[12 + 16 * count];
    W32(header, 0, 0x00010000);
    W16(header, 4, count);
    // Binary search fields for the table directory, with 16-byte records. For 13 tables:
    // poweredDown 8, searchRange 128, entrySelector 3, rangeShift 80.
    W16(header, 6, poweredDown * 16);
    W16(header, 8, (int)Math.Log2(poweredDown));
    W16(header, 10, count * 16 - poweredDown * 16);

    var body = new MemoryStream();
    body.Write(header);
    var at = header.Length;
    var index = 0;
    var headAt = -1;
    foreach (var (tag, bytes) in tables)
    {
      if (tag == "head")
        headAt = at;
      var o = 12 + index++ * 16;
      Encoding.ASCII.GetBytes(tag, 0, 4, header, o);
      W32(header, o + 4, Checksum(bytes));
      W32(header, o + 8, (uint)at);
      W32(header, o + 12, (uint)bytes.Length);
      body.Write(bytes);
      // Each table starts on a 4-byte boundary. Padding is not counted in the recorded length.
      var pad = (4 - bytes.Length % 4) % 4;
      body.Write(new byte[pad]);
      at += bytes.Length + pad;
    }
    var file = body.ToArray();
    // The header went into the stream before its directory was filled, so the finished header is
    // copied over the first bytes.
    Buffer.BlockCopy(header, 0, file, 0, header.Length);
    if (headAt >= 0)
      W32(file, headAt + 8, 0xB1B0AFBA - Checksum(file));
    return file;
  }

  /// <summary>The font with only the used glyphs' outlines kept - and the components they pull in -
  /// in the font's own glyph numbering.</summary>
  internal static byte[] KeepGlyphs(Face f, System.Collections.Generic.ISet<int> used)
  {
    // Ids outside the font are dropped, and glyph 0 is always added.
    var want = new HashSet<int>(used.Where(g => g >= 0 && g < f.Glyphs)) { 0 };   // .notdef in every subset
    var stack = new Stack<int>(want);
    var glyf = f.Data;
    // Components are pushed only when first added to want, so a component shared by many
    // glyphs, or a cycle, is visited once.
    while (stack.Count > 0) {
      var (off, len) = f.Glyph(stack.Pop());
      // A glyf entry with a negative contour count is a composite, and its component records
      // start after the 10-byte glyph header; simple glyphs and empty ones pull in nothing
      // more.
      if (len < 10 || S16(glyf, off) >= 0) continue;          // only a composite names components, after its header
      for (int p = off + 10; p + 4 <= off + len; ) {
        int flags = U16(glyf, p), ci = U16(glyf, p + 2);
        if (ci < f.Glyphs && want.Add(ci)) stack.Push(ci);
        // Each component record is flags and glyph index (4 bytes), then two arguments as
        // words when flag 1 is set (4) or as bytes (2), then a single scale (flag 8, 2
        // bytes), an x/y scale (flag 64, 4) or a 2x2 matrix (flag 128, 8).
        p += 4 + ((flags & 1) != 0 ? 4 : 2) + ((flags & 8) != 0 ? 2 : (flags & 64) != 0 ? 4 : (flags & 128) != 0 ? 8 : 0);
        // Flag 32 says another component follows, so without it the walk stops even if
        // bytes remain.
        if ((flags & 32) == 0) break;                       // no more components
      }
    }
    var glyfOut = new MemoryStream();
    var locaOut = new byte[(f.Glyphs + 1) * 4];
    // Every glyph keeps its own loca slot so the font's numbering survives; a glyph left out
    // gets the same offset as the next one, which makes it empty.
    for (int g = 0; g < f.Glyphs; g++) {
      W32(locaOut, g * 4, (uint)glyfOut.Length);
      if (!want.Contains(g)) continue;
      var (off, len) = f.Glyph(g);
      // Each kept outline is padded to a 4-byte boundary, so every loca offset stays a
      // multiple of 4.
      if (len > 0) { glyfOut.Write(glyf, off, len); while (glyfOut.Length % 4 != 0) glyfOut.WriteByte(0); }
    }
    // loca holds Glyphs + 1 offsets; the last one closes the final glyph.
    W32(locaOut, f.Glyphs * 4, (uint)glyfOut.Length);
    var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
    foreach (var tag in new[] { "cvt ", "fpgm", "prep", "hhea", "hmtx", "maxp" }) {
      var b = f.Table(tag);
      if (b != null) tables[tag] = b;
    }
    var head = f.Table("head");
    // indexToLocFormat = 1 must match the 32-bit offsets written into locaOut above.
    W16(head, 50, 1);                                           // long loca
    // checkSumAdjustment is cleared, since the old value was computed over the whole font.
    W32(head, 8, 0);                                            // checkSumAdjustment
    tables["head"] = head;
    tables["glyf"] = glyfOut.ToArray();
    tables["loca"] = locaOut;
    return SubsetFont.Write(tables);
  }

  /// <summary>A six-letter subset tag, hashed from the glyphs the subset keeps.</summary>
  internal static string Tag(IEnumerable<int> glyphs)
  {
    // The hash depends only on the glyph set, so the same subset of a font always gets the
    // same tag.
    uint h = 2166136261u;
    foreach (int g in glyphs) h = (h ^ (uint)g) * 16777619u;
    var tag = new char[6];
    for (int i = 0; i < 6; i++) {
      // Six base-26 digits of the hash, each an uppercase letter.
      tag[i] = (char)('A' + h % 26);
      h /= 26;
    }
    return new string(tag);
  }

  private static uint Checksum(byte[] d)
  {
    uint sum = 0;
    for (var i = 0; i < d.Length; i += 4)
    {
      uint v = 0;
      for (var b = 0; b < 4; b++)
        v = (v << 8) | (uint)(i + b < d.Length ? d[i + b] : 0);
      sum += v;
    }
    return sum;
  }

  private static int U16(byte[] d, int o) => d[o] << 8 | d[o + 1];
  private static short S16(byte[] d, int o) => (short)U16(d, o);
  private static uint U32(byte[] d, int o) =>
    (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3];
  private static void W16(byte[] b, int o, int v)
  {
    b[o] = (byte)(v >> 8);
    b[o + 1] = (byte)v;
  }
  private static void W32(byte[] b, int o, uint v)
  {
    b[o] = (byte)(v >> 24);
    b[o + 1] = (byte)(v >> 16);
    b[o + 2] = (byte)(v >> 8);
    b[o + 3] = (byte)v;
  }
}
