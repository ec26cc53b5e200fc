/*
 * Turns an annotation's text into a filled vector outline written as PDF path operators, so the
 * glyph shapes travel as geometry rather than as font text. BuildTextContent lays the text out
 * with WPF FormattedText, or asks SpreadGeometry for a per-cluster layout when the horizontal
 * alignment is ThaiDistributed. It then flattens the geometry into straight segments and emits a
 * fill colour followed by one m/l/h subpath per figure. Each y is flipped against the box height,
 * and the whole set is filled once with even-odd. Both builders swallow any exception and return
 * null, as they also do when nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// แปลงข้อความของ annotation เป็นเส้นทางเวกเตอร์ใน PDF content stream
///
/// แนวคิด: ใช้ WPF สร้าง geometry ของตัวอักษร → ทำให้แบน (flatten) → เขียนทุก figure เป็น
/// ops ของเรา (m / l / h) แล้วเติมด้วย f* — พิกัด y กลับทิศจาก DIP (ลง) เป็น PDF user-space (ขึ้น)
/// </summary>
public static class AnnotationApVector
{
    /// <summary>สร้าง PDF content stream (อักขระ) ของ “ข้อความ” ในกล่อง w×h จุด (DIP)</summary>
    public static string? BuildTextContent(Annotation a, double wDip, double hDip)
    {
        // An underlined annotation gets no vector content: the method returns null before any
        // layout is done.
        if (a.FontUnderline) return null;
        try
        {
            var culture = CultureInfo.CurrentCulture;
            // A blank family name falls back to Segoe UI, and the bold/italic flags map to weight
            // and style. SpreadGeometry builds the same typeface, so a change here must be made
            // there too.
            var typeface = new Typeface(
                new FontFamily(string.IsNullOrWhiteSpace(a.FontFamilyName) ? "Segoe UI" : a.FontFamilyName),
                a.FontItalic ? FontStyles.Italic : FontStyles.Normal,
                a.FontBold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);

            var (insL, insT, insB) = a.TextInsets;
            // The text passes through ThaiWrap.Breakable before layout. The wrap width removes the
            // left inset from both sides, and Math.Max keeps it at least 1 when the insets are
            // wider than the box.
            var ft = new FormattedText(ThaiWrap.Breakable(a.Text), culture, FlowDirection.LeftToRight, typeface,
                a.FontSize, Brushes.Black, 1.0)
            {
                MaxTextWidth = Math.Max(1, wDip - (2 * insL)),
                Trimming = TextTrimming.None,
                TextAlignment = a.TextAlignH,
            };

            // Example with hDip 100, insets top/bottom 4 and text height 30: Middle gives 4 + (100
            // − 8 − 30)/2 = 35, and Bottom gives 100 − 4 − 30 = 66. Text taller than the box
            // clamps both cases to insT, so overflow runs off the bottom, not the top.
            double yTop = a.VAlignKind switch
            {
                TextVAlignKind.Middle => insT + Math.Max(0, (hDip - insT - insB - ft.Height) / 2),
                TextVAlignKind.Bottom => Math.Max(insT, hDip - insB - ft.Height),
                _ => insT
            };

            // The distributed path ignores ft's layout and builds its own geometry. Every other
            // alignment uses ft's geometry placed at the left inset and the computed top.
            var geom = a.HAlignKind == TextHAlignKind.ThaiDistributed
                ? SpreadGeometry(a, wDip, hDip)
                : ft.BuildGeometry(new Point(insL, yTop));
            if (geom == null) return null;

            // An absolute tolerance of 0.02 DIP turns glyph curves into many short straight
            // pieces. That is why the segment loop only needs to handle PolyLineSegment.
            var straight = geom.GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);
            var sb = new StringBuilder();

            // สีอักษร (nonstroking) — พิกัดเป็น [0..1]
            sb.Append(F(a.Color.R / 255.0)).Append(' ').Append(F(a.Color.G / 255.0)).Append(' ').Append(F(a.Color.B / 255.0)).Append(" rg\n");

            int figures = 0;
            foreach (var figure in straight.Figures)
            {
                // DIP y ลง → PDF user-space y ขึ้น = hDip − y_dip
                sb.Append(F(figure.StartPoint.X)).Append(' ').Append(F(hDip - figure.StartPoint.Y)).Append(" m\n");
                foreach (var seg in figure.Segments)
                {
                    if (seg is PolyLineSegment pl)
                        foreach (var p in pl.Points)
                            sb.Append(F(p.X)).Append(' ').Append(F(hDip - p.Y)).Append(" l\n");
                    // segment ชนิดอื่นข้ามไป
                }
                // h closes each subpath. Counting figures lets text that produced no outline
                // return null instead of a stream holding only the colour operator.
                sb.Append("h\n");
                figures++;
            }
            if (figures == 0) return null;
            sb.Append("f*\n");                               // even-odd เผื่อมีช่องในตัวอักษร (O o e a p)
            return sb.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// “กระจายตัวอักษร” เต็มความกว้างบรรทัด
    /// แต่ละ cluster (ฐาน+สระ/วรรณยุกต์) วัดตำแหน่งจาก FormattedText.BuildHighlightGeometry
    /// ของช่วงอักขระนั้น แล้ววาง: คำตาม wrap เดิมทุกประการ แค่เลื่อน x ของ cluster ที่ k เพิ่ม k × (ที่ว่างท้ายบรรทัด
    /// / ลำดับ cluster เนื้อหาตัวสุดท้าย) → ทุกบรรทัดมีขอบขวาเรียบ ยกเว้นบรรทัดสุดท้ายของย่อหน้า
    /// ทุก cluster รวมอยู่ใน GeometryGroup เดียว (even-odd)
    /// </summary>
    public static Geometry? SpreadGeometry(Annotation a, double wDip, double hDip)
    {
        try
        {
            string text = ThaiWrap.Breakable(a.Text);
            var typeface = new Typeface(
                new FontFamily(string.IsNullOrWhiteSpace(a.FontFamilyName) ? "Segoe UI" : a.FontFamilyName),
                a.FontItalic ? FontStyles.Italic : FontStyles.Normal,
                a.FontBold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
            var (insL, insT, insB) = a.TextInsets;
            double maxW = Math.Max(1, wDip - (2 * insL));
            // ใช้วัด wrap และตำแหน่งของแต่ละ cluster
            var sizing = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
                a.FontSize, Brushes.Black, 1.0) { MaxTextWidth = maxW, TextAlignment = TextAlignment.Left, Trimming = TextTrimming.None };
            double top = a.VAlignKind switch
            {
                TextVAlignKind.Middle => insT + Math.Max(0, (hDip - insT - insB - sizing.Height) / 2),
                TextVAlignKind.Bottom => Math.Max(insT, hDip - insB - sizing.Height),
                _ => insT
            };
            // Walks the text into clusters: a base character plus any following combining marks,
            // U+0E33 or low surrogates, so a Thai syllable or a surrogate pair is measured and
            // placed as one unit. Line-break characters become clusters with an empty rect, which
            // later act as paragraph separators.
            int b = 0;
            var clusters = new List<(int start, int count, Rect ink)>();
            while (b < text.Length)
            {
                if (text[b] == '\u200B') { b++; continue; }     // ข้าม U+200B ไม่สร้าง cluster
                int e = b + 1;
                while (e < text.Length && (ThaiText.IsCombining(text[e]) || text[e] == '\u0E33' || char.IsLowSurrogate(text[e]))) e++;
                if (text[b] is '\n' or '\r') { clusters.Add((b, e - b, Rect.Empty)); b = e; continue; }
                // The highlight is built at origin (0,0), so each rect is relative to the layout's
                // top-left corner. Drawing later adds insL and top to move it into the box.
                var hi = sizing.BuildHighlightGeometry(new Point(0, 0), b, e - b);
                clusters.Add((b, e - b, hi?.Bounds ?? Rect.Empty));
                b = e;
            }
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            for (int li = 0; li < clusters.Count; li++)
            {
                if (clusters[li].ink.IsEmpty) continue;
                // A line is the run of consecutive non-empty clusters whose tops lie within 0.5
                // DIP of the first one. A cluster with an empty rect ends the run.
                double lineTop = clusters[li].ink.Top; int ls = li;
                while (li + 1 < clusters.Count && !clusters[li + 1].ink.IsEmpty && Math.Abs(clusters[li + 1].ink.Top - lineTop) < 0.5) li++;
                var lineC = clusters.GetRange(ls, li - ls + 1);
                bool last = li >= clusters.Count - 1 || text[clusters[li + 1].start] is '\n' or '\r';   // สุดย่อหน้า = ไม่กระจาย (ชิดซ้ายเหมือนเดิม)
                int lastContent = lineC.FindLastIndex(c => !char.IsWhiteSpace(text[c.start])); // ช่องว่างท้ายบรรทัด = พื้นที่แบ่ง ไม่ใช่เนื้อหา
                if (lastContent < 0) continue;
                // Example: maxW 200, last content cluster ending at 180 and sitting at index 4
                // gives slack 20 and gap 5, so cluster k moves k × 5 and the last one ends at
                // exactly 200. Paragraph-final lines, single-cluster lines and lines with no slack
                // keep gap 0.
                double slack = maxW - lineC[lastContent].ink.Right;
                double gap = last || lastContent <= 0 || slack <= 0 ? 0.0 : slack / lastContent;
                for (int k = 0; k <= lastContent; k++)
                {
                    if (char.IsWhiteSpace(text[lineC[k].start])) continue;   // ช่องว่าง = แค่เจ้าของระยะ ไม่ต้องวาดรูป
                    var cft = new FormattedText(text.Substring(lineC[k].start, lineC[k].count), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        typeface, a.FontSize, Brushes.Black, 1.0);
                    // Each cluster is laid out alone and placed at its measured left plus k × gap.
                    // Skipped whitespace clusters still use up an index, so the space between
                    // words widens along with the glyph spacing.
                    group.Children.Add(cft.BuildGeometry(new Point(insL + lineC[k].ink.Left + k * gap, top + lineTop)));
                }
            }
            // An empty group (blank or whitespace-only text) returns null, which BuildTextContent
            // treats as nothing to draw.
            return group.Children.Count > 0 ? group : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes numbers with up to three decimals and invariant culture, so a comma-decimal locale
    /// still yields PDF-valid output. Example: colour byte 128 gives 128/255 → "0.502".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
