/*
 * Rewrites the invisible text layer of a searchable PDF so that the Thai text extracted from it
 * reads correctly. Each page's content streams are decoded, and those drawing text in render mode
 * 3 are parsed into positioned text items grouped into rows. The items then pass through several
 * steps: split character pairs are merged, adjacent pieces of one word are detected, an optional
 * proofreader corrects the page text, and joined pieces are stretched so no gap remains. Each step
 * only queues (offset, length, replacement) edits against the original stream string, and these
 * are applied together at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeNor.Services
{
    public static class ThaiOcrLayer
    {
        /// Called with (page 0-based, that page's text) before the page is re-emitted.
        public delegate string? Proofreader(int page, string text);
        /// <summary>
        /// Largest gap between two same-row items, in multiples of the first item's point size,
        /// that still counts as inside one word; at 10 pt this is 10 units.
        /// </summary>
        private const double Cutoff = 1.0;

        /// <summary>
        /// Upper bound on the stretched advance per character, in point sizes, that Widen accepts;
        /// a larger gap is left as real spacing.
        /// </summary>
        private const double WidestLetter = 3.0;

        /// <summary>
        /// Fraction of the original text length by which proofread text may differ, both in length
        /// and in edit cost, before LineUp gives up; at least 8 characters are always allowed.
        /// </summary>
        private const double DriftLimit = 0.2;

        /// <summary>
        /// Returns the input array itself when nothing changed, when saving yields no bytes, or
        /// when anything throws. After each page, onPage receives the number of pages finished so
        /// far and the total.
        /// </summary>
        public static byte[] Repair(byte[] searchable,
            Proofreader? proofread = null,
            Action<int, int>? onPage = null,
            bool sawThePage = false)
        {
            try
            {
                using var src = new MemoryStream(searchable, false);
                var doc = PdfSharp.Pdf.IO.PdfReader.Open(src);
                var changed = false;
                var page = 0;
                var pages = doc.Pages.Count;
                foreach (PdfSharp.Pdf.PdfPage p in doc.Pages)
                {
                    foreach (var c in p.Contents)
                    {
                        // Latin-1 maps each byte to one char and back, so string offsets equal
                        // byte offsets and the rewritten string converts back without loss.
                        var s = System.Text.Encoding.Latin1.GetString(c.Stream.UnfilteredValue);
                        if (!IsOcrLayer(s)) continue;
                        // Copying the counter gives the lambda this page's 0-based index.
                        var here = page;
                        var fixedStream = Rewrite(s, proofread is null ? null : t => proofread(here, t), sawThePage);
                        if (fixedStream == s) continue;
                        c.Stream.Value = System.Text.Encoding.Latin1.GetBytes(fixedStream);
                        // The new bytes are stored unencoded, so the old filter entry must go and
                        // the length must match the new byte count.
                        c.Elements.Remove("/Filter");
                        c.Elements.SetInteger("/Length", fixedStream.Length);
                        changed = true;
                    }
                    page++;
                    onPage?.Invoke(page, pages);
                }
                if (!changed) return searchable;
                using var m = new MemoryStream();
                doc.Save(m, false);
                var bytes = m.ToArray();
                return bytes.Length == 0 ? searchable : bytes;
            }
            catch
            {
                return searchable;
            }
        }

        /// <summary>
        /// Render mode 3 draws text invisibly, so only streams that set it are treated as an OCR
        /// layer.
        /// </summary>
        internal static bool IsOcrLayer(string stream) => stream.Contains("3 Tr", StringComparison.Ordinal);

        /// <summary>
        /// The steps run in this order because Compose removes emptied items before joins are
        /// decided, and because proofreading can add joins that Widen then acts on. Apply keeps the
        /// last edit queued for any span, so a later step's replacement of a hex string or Tz value
        /// overrides an earlier one.
        /// </summary>
        internal static string Rewrite(string stream, Func<string, string>? proofread = null, bool sawThePage = false)
        {
            var items = Read(stream);
            if (items.Count == 0) return stream;
            var edits = new List<(int At, int Len, string New)>();
            Compose(items, edits);
            var join = Decide(items);
            if (proofread is not null)
                Proofread(items, join, proofread, edits, sawThePage);
            Widen(items, join, edits);
            return Apply(stream, edits);
        }

        /// <summary>
        /// Walks the operators in stream order, tracking text position, point size and the latest
        /// horizontal scale. Each non-empty hex TJ becomes an Item that records where its hex
        /// digits and its governing Tz number sit in the stream. Tm takes the origin from its last
        /// two operands and resets the Td run, while Td adds its x offset to the run and its y
        /// offset to the line. Items with no Tz before them keep TzAt at -1.
        /// </summary>
        private static List<Item> Read(string stream)
        {
            var items = new List<Item>();
            double tlX = 0, tlY = 0, run = 0;
            double tz = 100, tpt = 11;
            int tzAt = -1, tzLen = 0;
            foreach (Match t in Token.Matches(stream))
            {
                if (t.Groups["tm"].Success)
                {
                    var n = Regex.Matches(t.Value, @"-?[\d.]+");
                    if (n.Count >= 6) { tlX = Num(n[4].Value); tlY = Num(n[5].Value); }
                    run = 0;
                }
                else if (t.Groups["td"].Success)
                {
                    run += Num(t.Groups["dx"].Value);
                    tlY += Num(t.Groups["dy"].Value);
                }
                else if (t.Groups["tf"].Success)
                {
                    tpt = Num(t.Groups["pt"].Value);
                }
                else if (t.Groups["tzop"].Success)
                {
                    var g = t.Groups["tz"];
                    tz = Num(g.Value);
                    tzAt = g.Index;
                    tzLen = g.Length;
                }
                else
                {
                    var h = t.Groups["hex"];
                    if (h.Value.Length == 0) continue;
                    items.Add(new Item
                    {
                        X = tlX + run,
                        Y = tlY,
                        Tz = tz,
                        Pt = tpt,
                        Hex = h.Value.ToUpperInvariant(),
                        HexAt = h.Index,
                        HexLen = h.Length,
                        TzAt = tzAt,
                        TzLen = tzLen,
                    });
                }
            }
            return InRows(items);
        }

        /// <summary>
        /// Numbers rows from top to bottom without reordering the list. A new row starts when an
        /// item sits more than max(3, 0.6 × point size) below the first item of the current row; at
        /// 11 pt the tolerance is 6.6, so Y 700 and 696 share a row while 690 starts the next.
        /// </summary>
        private static List<Item> InRows(List<Item> items)
        {
            if (items.Count == 0) return items;
            var rows = items.OrderByDescending(i => i.Y).ToList();
            var line = 0;
            var top = rows[0].Y;
            foreach (var it in rows)
            {
                var tol = Math.Max(3.0, it.Pt * 0.6);
                if (top - it.Y > tol) { line++; top = it.Y; }
                it.Line = line;
            }
            return items;
        }

        /// <summary>
        /// Replaces the code point pair 0E4D 0E32 with the single code point 0E33. When the pair
        /// lies inside one item, it is replaced in place. When the pair is split across
        /// neighbouring items on one row, the first item gets 0E33 and a Tz that stretches it over
        /// both items, and the second item loses its leading code point.
        /// </summary>
        private static void Compose(List<Item> items, List<(int At, int Len, string New)> edits)
        {
            for (var i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var body = it.Body;
                if (body.Contains("0E4D0E32", StringComparison.Ordinal))
                {
                    var fixedBody = body.Replace("0E4D0E32", "0E33", StringComparison.Ordinal);
                    edits.Add((it.HexAt, it.HexLen, fixedBody + Tail(it.Hex)));
                    it.Hex = fixedBody + Tail(it.Hex);
                    continue;
                }

                if (i + 1 >= items.Count) continue;
                var next = items[i + 1];
                if (it.Line != next.Line) continue;
                if (!body.EndsWith("0E4D", StringComparison.Ordinal)) continue;
                if (!next.Body.StartsWith("0E32", StringComparison.Ordinal)) continue;

                var glyphsWidth = next.X + next.Width - it.X;
                string wide;
                var bodyFixed = body[..^4] + "0E33";
                edits.Add((it.HexAt, it.HexLen, bodyFixed));
                it.Hex = bodyFixed;
                if (it.TzAt >= 0 && it.Chars > 0 && glyphsWidth > 0)
                {
                    // Width is Chars × 0.5 × Pt × Tz / 100, solved here for Tz; 3 characters at 10
                    // pt spanning 18 units give Tz = 100 × 18 / 15 = 120.
                    it.Tz = 100.0 * glyphsWidth / (it.Chars * 0.5 * it.Pt);
                    edits.Add((it.TzAt, it.TzLen, Fmt(it.Tz)));
                }
                // If the second item held only that one code point, it becomes empty and is
                // dropped by the RemoveAll below.
                wide = next.Body.Length > 4 ? next.Body[4..] + Tail(next.Hex) : "";
                edits.Add((next.HexAt, next.HexLen, wide));
                next.Hex = wide;
            }
            items.RemoveAll(it => it.Body.Length == 0);
        }

        /// <summary>
        /// Marks item i as joined to item i+1 when both sit on one row, a Thai character meets a
        /// Thai character, and the gap after item i's drawn width is small. For example, 4
        /// characters at 10 pt and Tz 100 are 20 units wide; if the next item starts 25 units on,
        /// the drift is 5 ≤ 10, so the pair joins.
        /// </summary>
        private static bool[] Decide(List<Item> items)
        {
            var join = new bool[items.Count];
            for (var i = 0; i < items.Count - 1; i++)
            {
                var a = items[i];
                var b = items[i + 1];
                if (a.Line != b.Line) continue;
                if (a.TzAt < 0) continue;
                if (!EndsThai(a.Hex) || !StartsThai(b.Hex)) continue;
                if (a.Chars == 0) continue;

                var origin = b.X - a.X;
                if (origin <= 0) continue;

                var drift = origin - a.Width;
                // Items that touch or overlap already read as one run.
                if (drift <= 0.01) continue;
                // A wider gap still joins when b starts with a character that CannotStartAWord.
                if (drift > Cutoff * a.Pt && !CannotStartAWord(b.Hex)) continue;

                join[i] = true;
            }
            return join;
        }

        /// <summary>
        /// For each joined pair, rewrites the first item's Tz so that its width reaches the next
        /// item's origin. With 4 characters at 10 pt and an origin gap of 25, the new Tz is 100 ×
        /// 25 / 20 = 125; gaps over 3 × 10 × 4 = 120 are skipped.
        /// </summary>
        private static void Widen(List<Item> items, bool[] join, List<(int At, int Len, string New)> edits)
        {
            for (var i = 0; i < items.Count - 1; i++)
            {
                if (!join[i]) continue;
                var a = items[i];
                var next = items[i + 1];
                if (a.Chars == 0) continue;
                var origin = next.X - a.X;

                if (origin > WidestLetter * a.Pt * a.Chars) continue;
                edits.Add((a.TzAt, a.TzLen, Fmt(100.0 * origin / (a.Chars * 0.5 * a.Pt))));
                // Dropping the trailing space stops text extraction from inserting a break between
                // the joined pieces.
                if (a.Hex.Length != a.Body.Length)
                    edits.Add((a.HexAt, a.HexLen, a.Body));
            }
        }

        /// <summary>
        /// Builds the page text from the item bodies, using a newline between rows, a space between
        /// unjoined items and nothing between joined ones, and records where each item starts. The
        /// proofreader's result is aligned back to that text, and each item receives the corrected
        /// slice aligned to its own span.
        /// </summary>
        private static void Proofread(List<Item> items, bool[] join, Func<string, string> proofread, List<(int At, int Len, string New)> edits, bool sawThePage)
        {
            var sb = new System.Text.StringBuilder();
            var start = new int[items.Count + 1];
            for (var i = 0; i < items.Count; i++)
            {
                start[i] = sb.Length;
                sb.Append(Decode(items[i].Body));
                if (i + 1 >= items.Count) break;
                if (items[i].Line != items[i + 1].Line) sb.Append('\n');
                else if (!join[i]) sb.Append(' ');
            }
            start[items.Count] = sb.Length;
            var before = sb.ToString();
            // Whitespace-only pages are not sent to the proofreader.
            if (before.Trim().Length == 0) return;
            string after;
            // A null result, an exception, an empty result or unchanged text all leave the items
            // as they are.
            try { after = proofread(before) ?? ""; }
            catch { return; }
            if (after.Length == 0 || after == before) return;
            var atAfter = LineUp(before, after);
            if (atAfter is null) return; //too unlike to be the same text
            for (var i = 0; i < items.Count; i++)
            {
                // Each slice runs up to the next item's start, so it includes the separator that
                // follows this item; that separator shows whether the corrected text still splits
                // the two items here.
                var at = atAfter[start[i]];
                var to = atAfter[start[i + 1]];
                if (to < at || at < 0) continue;
                if (Decode(items[i].Body).Trim().Length == 0) continue;
                var piece = after[at..to];
                var word = piece.Trim('\n', ' ');
                // With sawThePage set, a missing separator in the corrected text between Thai
                // items on one row turns the pair into a join, which Widen then closes.
                if (sawThePage && i + 1 < items.Count
                    && !join[i] && items[i].Line == items[i + 1].Line
                    && !piece.EndsWith(' ') && !piece.EndsWith('\n')
                    && EndsThai(items[i].Hex) && StartsThai(items[i + 1].Hex))
                    join[i] = true;
                // A joined item drops its trailing space so that no break is extracted inside the
                // word.
                var newHex = Encode(word) + (join[i] ? "" : Tail(items[i].Hex));
                if (newHex == items[i].Hex) continue;
                edits.Add((items[i].HexAt, items[i].HexLen, newHex));
                items[i].Hex = newHex;
            }
        }

        /// <summary>
        /// Maps each character boundary of before to a boundary in after using a banded
        /// edit-distance alignment. It returns null for empty or over-long input, for a length
        /// difference above the ceiling, or for an alignment cost above it. For n = 100 the ceiling
        /// is 20, and m = 110 gives a band of max(48, 34) = 48.
        /// </summary>
        internal static int[]? LineUp(string before, string after)
        {
            var n = before.Length;
            var m = after.Length;
            if (n == 0 || m == 0 || n > 20000 || m > 20000) return null;

            var ceiling = Math.Max(8, (int)(DriftLimit * n));
            if (Math.Abs(n - m) > ceiling) return null;

            var band = Math.Max(48, Math.Abs(n - m) + 24);
            var width = 2 * band + 1;
            // Only the diagonal band is stored: row r holds columns r − band to r + band, shifted
            // so that column r − band is at index 0.
            int At(int r, int s) => r * width + (s - r + band);
            bool In(int r, int s) => s >= r - band && s <= r + band && s >= 0 && s <= m;

            var cost = new int[(n + 1) * width];
            var from = new byte[(n + 1) * width];
            // The sentinel is a quarter of int.MaxValue, so adding 1 to it cannot overflow.
            Array.Fill(cost, int.MaxValue / 4);
            cost[At(0, 0)] = 0;
            for (var r = 0; r <= n; r++)
            {
                for (var s = Math.Max(0, r - band); s <= Math.Min(m, r + band); s++)
                {
                    if (r == 0 && s == 0) continue;
                    var best = int.MaxValue / 4;
                    var how = (byte)0;
                    // Step codes: 1 matches or substitutes a character, 2 drops a character of
                    // before, and 3 inserts a character of after.
                    if (r > 0 && s > 0 && In(r - 1, s - 1))
                    {
                        var c = cost[At(r - 1, s - 1)] + (before[r - 1] == after[s - 1] ? 0 : 1);
                        if (c < best) { best = c; how = 1; }
                    }
                    if (r > 0 && In(r - 1, s))
                    {
                        var c = cost[At(r - 1, s)] + 1;
                        if (c < best) { best = c; how = 2; }
                    }
                    if (s > 0 && In(r, s - 1))
                    {
                        var c = cost[At(r, s - 1)] + 1;
                        if (c < best) { best = c; how = 3; }
                    }
                    cost[At(r, s)] = best;
                    from[At(r, s)] = how;
                }
            }
            if (!In(n, m) || cost[At(n, m)] >= int.MaxValue / 4) return null;

            if (cost[At(n, m)] > ceiling) return null;

            var map = new int[n + 1];
            Array.Fill(map, -1);
            var r2 = n;
            var s2 = m;
            // Walking back from the end, the first column recorded for a row is its rightmost one,
            // so text inserted at a boundary goes to the piece on its left.
            while (r2 > 0 || s2 > 0)
            {
                if (map[r2] < 0) map[r2] = s2;
                var d = from[At(r2, s2)];
                if (d == 1) { r2--; s2--; }
                else if (d == 2) r2--;
                else if (d == 3) s2--;
                else return null;
            }
            // Text inserted before the first character is assigned to the first piece.
            map[0] = 0;
            for (var r3 = 1; r3 <= n; r3++)
                if (map[r3] < 0) map[r3] = map[r3 - 1];
            return map;
        }

        /// <summary>
        /// Every four hex digits become one UTF-16 char; a trailing partial group is ignored, and
        /// unparsable digits become char 0.
        /// </summary>
        internal static string Decode(string hex)
        {
            var sb = new StringBuilder(hex.Length / 4);
            for (var k = 0; k + 4 <= hex.Length; k += 4) sb.Append((char)Hex(hex.Substring(k, 4)));
            return sb.ToString();
        }

        internal static string Encode(string text)
        {
            var sb = new StringBuilder(text.Length * 4);
            foreach (var c in text) sb.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only the last edit for each (offset, length) pair, then applies the edits from the
        /// highest offset down so that offsets still to be applied remain valid.
        /// </summary>
        private static string Apply(string stream, List<(int At, int Len, string New)> edits)
        {
            if (edits.Count == 0) return stream;
            var byAt = new Dictionary<(int, int), (int, int, string)>();
            foreach (var e in edits) byAt[(e.At, e.Len)] = e;
            var sb = new StringBuilder(stream);
            foreach (var (at, len, rep) in byAt.Values.OrderByDescending(e => e.Item1).ThenByDescending(e => e.Item2))
                sb.Remove(at, len).Insert(at, rep);
            return sb.ToString();
        }

        private static double Num(string v) =>
            double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0;

        /// <summary>
        /// Uses up to three decimals, so 123.4567 becomes "123.457" and 120 becomes "120".
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Removes one trailing 0020 only if something precedes it; a lone 0020 stays as the body.
        /// </summary>
        private static string Strip(string hex) => hex.Length > 4 && hex.EndsWith("0020", StringComparison.Ordinal) ? hex[..^4] : hex;

        private static string Tail(string hex) => hex[Strip(hex).Length..];

        /// <summary>
        /// Covers the assigned characters of the Unicode Thai block.
        /// </summary>
        private static bool IsThai(int cp) => cp >= 0x0E01 && cp <= 0x0E5B;

        private static bool EndsThai(string hex)
        {
            var s = Strip(hex);
            return s.Length >= 4 && IsThai(Hex(s[^4..]));
        }

        /// <summary>
        /// Unlike EndsThai, this checks the raw hex, with nothing stripped.
        /// </summary>
        private static bool StartsThai(string hex) => hex.Length >= 4 && IsThai(Hex(hex[..4]));

        private static bool CannotStartAWord(string hex)
        {
            if (hex.Length < 4) return false;
            var cp = Hex(hex[..4]);
            return cp is >= 0x0E30 and <= 0x0E3A || cp is >= 0x0E45 and <= 0x0E4E;
        }

        /// <summary>
        /// Unparsable digits yield 0, which no Thai range includes.
        /// </summary>
        private static int Hex(string four) => int.TryParse(four, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n) ? n : 0;

        /// <summary>
        /// X and Y are the text origin, Pt is the point size and Tz is the horizontal scale percent
        /// in force. The At/Len pairs locate the digits to replace in the stream, and Width assumes
        /// each character advances half the point size.
        /// </summary>
        private sealed class Item
        {
            public double X, Y, Tz, Pt;
            public string Hex = "";
            public int TzAt, TzLen, HexAt, HexLen, Line;
            public string Body => Strip(Hex);
            public int Chars => Body.Length / 4;
            public double Width => Chars * 0.5 * Pt * Tz / 100.0;
        }

        /// <summary>
        /// Only these operator shapes are recognised: Tm, Td, Tf with a font named
        /// /f-number-number, Tz, and TJ arrays holding a single hex string; all other content is
        /// passed over.
        /// </summary>
        private static readonly Regex Token = new(
            @"(?<tm>[-\d.]+\s+[-\d.]+\s+[-\d.]+\s+[-\d.]+\s+[-\d.]+\s+[-\d.]+\s+Tm)" +
            @"|(?<td>(?<dx>-?[\d.]+)\s+(?<dy>-?[\d.]+)\s+Td)" +
            @"|(?<tf>/f-\d+-\d+\s+(?<pt>[\d.]+)\s+Tf)" +
            @"|(?<tzop>(?<tz>[\d.]+)\s+Tz)" +
            @"|(?<tj>\[\s*<(?<hex>[0-9A-Fa-f]*)>\s*\]\s*TJ)",
            RegexOptions.Compiled);
    }
}
