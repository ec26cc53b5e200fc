/*
 * Converts between an XHTML rich-text body string and a NoteDoc made of paragraphs of styled runs,
 * in both directions. Read parses the markup with XDocument and walks the body's children,
 * layering inline CSS and formatting tags over inherited character and paragraph styles. If the
 * input is blank or does not parse, Read falls back to plain text split on line breaks.
 * ReplaceText puts new plain text in place while reusing the existing styles by position. Write
 * emits a body that carries the base styles, plus one p per paragraph holding only the CSS that
 * differs from those base styles; a line or paragraph break is carried as '\r' throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace TorbeNor.Services;

/// <summary>NoteRichText.cs — XHTML(XFA) body ⇄ NoteDoc</summary>
public static class NoteRichText
{
    /// <summary>
    /// Only Write uses this namespace; the reader matches elements by local name, so it accepts
    /// bodies with or without a namespace.
    /// </summary>
    private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";

    /// <summary>
    /// The invariant culture makes numbers such as "1.5" and "12.25" parse and format with a dot
    /// whatever the machine locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    //───────────────────────────── reader ─────────────────────────────

    public static NoteDoc Read(string rc, string plain,
        NoteChar? fallback = null, NotePara? fallbackPara = null)
    {
        // The fallbacks are the bottom layer; the body's own CSS is applied on top of them inside
        // Parse.
        var baseChar = fallback ?? NoteChar.Default;
        var basePara = fallbackPara ?? NotePara.Default;

        // Parse returns null for malformed XML, so broken markup reaches the plain-text path just
        // as missing markup does.
        if (!string.IsNullOrWhiteSpace(rc))
        {
            var parsed = Parse(rc, baseChar, basePara);
            if (parsed is not null) return parsed;
        }

        // 스타일 정보가 없는 주석 / RichText가 깨진 주석 — 평문으로
        return FromPlain(plain ?? "", baseChar, basePara);
    }

    /// <summary>평문(/RichText 없는 주석)을 단일 서식의 문단들로.</summary>
    public static NoteDoc FromPlain(string plain, NoteChar style, NotePara para) =>
        new(style, para, SplitLines(plain)
            .Select(l => new NoteParagraph(para, new NoteRun[] { new(l, style) }))
            .ToList());

    /// <summary>
    /// CRLF and lone LF both become CR before the split, so "a\r\nb\n" gives ["a", "b", ""]; an
    /// empty string gives one empty line, never zero.
    /// </summary>
    private static List<string> SplitLines(string s) =>
        s.Replace("\r\n", "\r").Replace('\n', '\r').Split('\r').ToList();

    private static NoteDoc? Parse(string rc, NoteChar fallback, NotePara fallbackPara)
    {
        XElement body;
        try
        {
            // Leading U+FEFF characters are stripped before parsing, and whitespace is preserved
            // so spaces between inline elements stay in the run text.
            body = XDocument.Parse(rc.TrimStart('\uFEFF'), LoadOptions.PreserveWhitespace)
                .Root!;
            // When the root is a wrapper, the first descendant named body is used; if there is
            // none, the root itself serves as the body.
            if (body.Name.LocalName != "body")
                body = body.Descendants().FirstOrDefault(
                    e => e.Name.LocalName == "body") ?? body;
        }
        catch { return null; }

        // The body's style attribute is applied to both the character and paragraph fallbacks,
        // giving the base styles that every p inherits and that the returned NoteDoc keeps.
        var baseChar = ApplyChar(fallback, Css(body));
        var basePara = ApplyPara(fallbackPara, Css(body));

        var paras = new List<NoteParagraph>();
        // Runs from top-level nodes that are not p or div build up here until a block or the end
        // of the body flushes them.
        var loose = new List<NoteRun>();

        // Flush gives the pending loose runs the base paragraph style and then empties the list,
        // so the same runs are never emitted twice.
        void Flush()
        {
            if (loose.Count == 0) return;
            AddParagraphs(basePara, loose.ToList());
            loose.Clear();
        }

        // 런 목록을 \r에서 끊어 문단을 낸다.
        // 마지막 런 끝의 빈 조각은 새 문단을 만들지 않는다.
        void AddParagraphs(NotePara style, List<NoteRun> runs)
        {
            var piece = new List<NoteRun>();
            // lastStyle follows the run currently being split, so a paragraph left empty by a
            // break takes the style of the run that held the break instead of the base style.
            var lastStyle = runs.Count > 0 ? runs[0].Style : baseChar;
            for (var r = 0; r < runs.Count; r++)
            {
                var run = runs[r];
                lastStyle = run.Style;
                var at = run.Text.Split('\r');
                for (var i = 0; i < at.Length; i++)
                {
                    if (i > 0)
                    {
                        // A '\r' at the very end of the last run adds no empty paragraph: runs
                        // ["a\r"] give one paragraph "a", while ["a\r\r"] give "a" and then one
                        // empty paragraph.
                        if (r == runs.Count - 1 && i == at.Length - 1 && at[i].Length == 0)
                            break;
                        paras.Add(new(style, Merge(piece, lastStyle)));
                        piece = [];
                    }
                    if (at[i].Length > 0) piece.Add(new(at[i], run.Style));
                }
            }
            // The final piece is always added, so a p with no text still yields one paragraph,
            // which Merge fills with a single empty run.
            paras.Add(new(style, Merge(piece, lastStyle)));
        }

        foreach (var node in body.Nodes())
        {
            // Only direct children of body that are p or div start paragraphs; any other top-level
            // node, except whitespace-only text at the start, end or next to a block, collects into
            // loose runs, which are flushed as paragraphs before the next block and at the end.
            if (node is XText ws && string.IsNullOrWhiteSpace(ws.Value)
                && (loose.Count == 0 || node.NextNode is null
                    || node.NextNode is XElement { Name.LocalName: "p" or "div" }))
                continue;
            // Loose runs are flushed before the block to keep document order; the block's CSS then
            // sets both its paragraph style and the starting character style of its content.
            if (node is XElement el && el.Name.LocalName is "p" or "div")
            {
                Flush();
                var pCss = Css(el);
                var pStyle = ApplyPara(basePara, pCss);
                var start = new List<NoteRun>();
                Walk(el, ApplyChar(baseChar, pCss), start);
                AddParagraphs(pStyle, start);
            }
            else Walk(node, baseChar, loose);
        }
        // The trailing flush catches loose runs after the last block, or the whole body when it
        // has no p or div.
        Flush();
        // An empty body still gives one paragraph with a single empty run, so the returned
        // document always has at least one paragraph.
        if (paras.Count == 0)
            paras.Add(new(basePara, new NoteRun[] { new("", baseChar) }));
        return new(baseChar, basePara, paras);
    }

    /// <summary>이웃한 같은 서식 런을 합친다. 런이 없으면 emptyStyle의 빈 런 하나를 둔다.</summary>
    private static IReadOnlyList<NoteRun> Merge(List<NoteRun> runs, NoteChar emptyStyle)
    {
        // An empty list becomes a single empty run, which keeps the paragraph's character style
        // visible even when it has no text.
        if (runs.Count == 0) return new NoteRun[] { new("", emptyStyle) };
        var m = new List<NoteRun>();
        foreach (var r in runs)
        {
            // Style is compared by value, and only runs that are next to each other merge: A,A,B,A
            // becomes AA,B,A.
            if (m.Count > 0 && m[^1].Style == r.Style)
                m[^1] = m[^1] with { Text = m[^1].Text + r.Text };
            else m.Add(r);
        }
        return m;
    }

    /// <summary>인라인 태그 하나 — 자식을 이어 붙인 런으로. 줄바꿈은 \r.</summary>
    private static void Walk(XNode node, NoteChar style, List<NoteRun> runs)
    {
        // XML parsing already turns literal line ends into LF, so only CR from a character
        // reference such as &#13; survives as a break; a remaining LF is treated as a space.
        if (node is XText t)
        {
            if (t.Value.Length > 0)
                runs.Add(new(t.Value.Replace("\r\n", "\r").Replace('\n', ' '), style));
            return;
        }
        // Comments and other non-text, non-element nodes are skipped.
        if (node is not XElement el) return;

        // The element's CSS is applied first and the tag then forces its flag, so <b
        // style="font-weight:normal"> still comes out bold.
        var s = ApplyChar(style, Css(el));
        switch (el.Name.LocalName)
        {
            case "strong" or "b": s = s with { Bold = true }; break;
            case "em" or "i": s = s with { Italic = true }; break;
            case "u": s = s with { Underline = true }; break;
            case "strike" or "del" or "s": s = s with { Strike = true }; break;
            case "sup": s = s with { Script = 1 }; break;
            case "sub": s = s with { Script = -1 }; break;
            // br uses the parent style and returns without visiting children, so it adds just one
            // '\r' run.
            case "br": runs.Add(new("\r", style)); return;
        }
        foreach (var child in el.Nodes()) Walk(child, s, runs);
    }

    //───────────────────────────── CSS ─────────────────────────────

    private static Dictionary<string, string> Css(XElement e)
    {
        // Keys ignore case, and when a property repeats, the later value wins.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var css = e.Attribute("style")?.Value;
        if (css is null) return d;
        foreach (var kv in css.Split(';'))
        {
            // Only the first colon splits name from value, so values that contain colons stay
            // whole; entries with no name or no colon are skipped.
            var i = kv.IndexOf(':');
            if (i > 0) d[kv[..i].Trim()] = kv[(i + 1)..].Trim();
        }
        return d;
    }

    private static NoteChar ApplyChar(NoteChar s, Dictionary<string, string> css)
    {
        // FirstFamily returns "" for the generic serif and sans-serif keywords, and the length
        // check then keeps the inherited family.
        if (css.TryGetValue("font-family", out var ff))
        {
            var f = FirstFamily(ff);
            if (f?.Length > 0) s = s with { Family = f };
        }
        // Sizes that are missing, fail to parse, or are zero or negative leave the inherited size
        // unchanged.
        if (css.TryGetValue("font-size", out var fs) && Length(fs) is { } px && px > 0)
            s = s with { Size = px };
        // Any font-weight value sets Bold outright: "bold", "bolder" or a number of 600 or more
        // turn it on, and values such as "normal" or "400" turn it off.
        if (css.TryGetValue("font-weight", out var fw))
            s = s with
            {
                Bold = fw.Equals("bold", StringComparison.OrdinalIgnoreCase)
                    || fw.Equals("bolder", StringComparison.OrdinalIgnoreCase)
                    || (int.TryParse(fw, NumberStyles.Integer, Inv, out var n) && n >= 600),
            };
        if (css.TryGetValue("font-style", out var fst))
            s = s with { Italic = fst.Contains("italic", StringComparison.OrdinalIgnoreCase)
                || fst.Contains("oblique", StringComparison.OrdinalIgnoreCase) };
        // "none" anywhere in the value clears both underline and strike, even when other keywords
        // appear next to it.
        if (css.TryGetValue("text-decoration", out var td))
        {
            var none = td.Contains("none", StringComparison.OrdinalIgnoreCase);
            s = s with
            {
                Underline = !none && td.Contains("underline", StringComparison.OrdinalIgnoreCase),
                Strike = !none && td.Contains("line-through", StringComparison.OrdinalIgnoreCase),
            };
        }
        // A colour that ParseColor cannot read, such as a named colour, leaves the inherited
        // colour.
        if (css.TryGetValue("color", out var color) && ParseColor(color) is { } c)
            s = s with { Color = c };
        // A zero length such as "0.0pt" keeps the inherited Script, which is how a span written by
        // Write leaves the choice to the sup or sub tag inside it.
        if (css.TryGetValue("vertical-align", out var va))
        {
            if (va.StartsWith("super", StringComparison.OrdinalIgnoreCase)) s = s with { Script = 1 };
            else if (va.StartsWith("sub", StringComparison.OrdinalIgnoreCase)) s = s with { Script = -1 };
            else if (Length(va) is { } shift && shift != 0) s = s with { Script = shift > 0 ? 1 : -1 };
        }
        return s;
    }

    private static NotePara ApplyPara(NotePara p, Dictionary<string, string> css)
    {
        // Any value other than center, right or justify, including "left" and unknown words,
        // becomes Left.
        if (css.TryGetValue("text-align", out var al)) p = p with
        {
            Align = al.ToLowerInvariant() switch
            {
                "center" => TextAlignment.Center,
                "right" => TextAlignment.Right,
                "justify" => TextAlignment.Justify,
                _ => TextAlignment.Left,
            },
        };
        // Indents and margins accept zero and negative lengths; a value that Length cannot parse
        // leaves the field as it was.
        if (css.TryGetValue("text-indent", out var ind) && Length(ind) is { } i) p = p with { FirstIndent = i };
        if (css.TryGetValue("margin-left", out var l) && Length(l) is { } ml) p = p with { Left = ml };
        if (css.TryGetValue("margin-right", out var r) && Length(r) is { } mr) p = p with { Right = mr };
        if (css.TryGetValue("margin-top", out var t) && Length(t) is { } mt) p = p with { Before = mt };
        if (css.TryGetValue("margin-bottom", out var b) && Length(b) is { } mb) p = p with { After = mb };
        // line-spacing이 있으면 line-height보다 먼저 쓴다
        if (css.TryGetValue("line-spacing", out var ls) && Percent(ls) is { } v) p = p with { LineSpacing = v };
        else if (css.TryGetValue("line-height", out var lh) && Percent(lh) is { } v2) p = p with { LineSpacing = v2 };
        // Only a positive tab interval is taken.
        if (css.TryGetValue("tab-interval", out var ti) && Length(ti) is { } tv and > 0) p = p with { TabInterval = tv };
        return p;
    }

    /// <summary>font-family 첫 후보 — 일반 계열 키워드(serif/sans-serif)는 버린다.</summary>
    private static string? FirstFamily(string v)
    {
        // Only the first comma-separated name counts, with its quotes removed: "'Arial',
        // sans-serif" gives "Arial", but "serif, Times" gives "".
        var first = v.Split(',')[0].Trim().Trim('\'', '"').Trim();
        return first.Equals("serif", StringComparison.OrdinalIgnoreCase)
            || first.Equals("sans-serif", StringComparison.OrdinalIgnoreCase)
            ? "" : first;
    }

    /// <summary>CSS 길이 → pt (숫자만 있으면 pt).</summary>
    private static double? Length(string v)
    {
        // The first matching suffix sets the factor, and a bare number counts as points: "12px" is
        // 9, "1in" is 72, "10" is 10; units such as em or % fail to parse and give null.
        v = v.Trim().ToLowerInvariant();
        double unit = 1;
        foreach (var (k, f) in new[] { ("pt", 1d), ("px", 0.75), ("in", 72d),
                     ("cm", 72 / 2.54), ("mm", 72 / 25.4) })
            if (v.EndsWith(k, StringComparison.Ordinal))
            {
                v = v[..^k.Length]; unit = f; break;
            }
        return double.TryParse(v, NumberStyles.Float, Inv, out var n) ? n * unit : null;
    }

    /// <summary>줄 간격 — 배수("1.5"/"150%")만 받는다.</summary>
    private static double? Percent(string v)
    {
        v = v.Trim();
        // "150%" gives 1.5. A bare number is taken as a multiple only if it is above 0 and below
        // 10, so "1.2" is accepted but "12" and "18pt" give null.
        if (v.EndsWith('%') && double.TryParse(v[..^1], NumberStyles.Float, Inv, out var p) && p > 0)
            return p / 100;
        return double.TryParse(v, NumberStyles.Float, Inv, out var n) && n > 0 && n < 10
            ? n : null;
    }

    private static Color? ParseColor(string v)
    {
        v = v.Trim();
        try
        {
            // The text between the parentheses must hold at least three comma-separated integers
            // from 0 to 255; percentages, values out of range or missing parentheses throw, which
            // ends in null. Extra components such as an alpha are ignored.
            if (v.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                var p = v[(v.IndexOf('(') + 1)..v.IndexOf(')')]
                    .Split(',').Select(n => byte.Parse(n.Trim(), Inv)).ToArray();
                return Color.FromRgb(p[0], p[1], p[2]);
            }
            // Short hex is doubled per digit, so "#abc" becomes "#aabbcc" and then follows the
            // six-digit path.
            if (v.StartsWith('#') && v.Length == 4)
                v = "#" + v[1] + v[1] + v[2] + v[2] + v[3] + v[3];
            if (v.StartsWith('#') && v.Length == 7)
                return Color.FromRgb(Convert.ToByte(v[1..3], 16),
                    Convert.ToByte(v[3..5], 16), Convert.ToByte(v[5..7], 16));
        }
        catch { }
        return null;
    }

    //───────────────────────────── 평문 교체 ─────────────────────────────

    /// <summary>서식을 보존한 채 평문을 교체한다(입력 상자 왕복).
    /// 각 줄은 같은 자리 문단(없으면 마지막 문단)의 문단 서식과 첫 런 서식을 받는다.</summary>
    public static NoteDoc ReplaceText(NoteDoc doc, string plain)
    {
        // Line i takes its styles from paragraph i, and extra lines reuse the last paragraph. Each
        // new paragraph holds one run with the first non-empty run's style, so styling inside a
        // paragraph is not carried over.
        var lines = SplitLines(plain);
        var paras = new List<NoteParagraph>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var src = doc.Paragraphs.Count == 0 ? null
                : doc.Paragraphs[Math.Min(i, doc.Paragraphs.Count - 1)];
            var style = src?.Style ?? doc.BasePara;
            var chr = src?.Runs.FirstOrDefault(r => r.Text.Length > 0)?.Style
                ?? src?.Runs.FirstOrDefault()?.Style ?? doc.Base;
            paras.Add(new(style, new NoteRun[] { new(lines[i], chr) }));
        }
        // The with expression keeps the document's Base and BasePara and replaces only the
        // paragraphs.
        return doc with { Paragraphs = paras };
    }

    //───────────────────────────── 쓰기 ─────────────────────────────

    public static string Write(NoteDoc doc)
    {
        var sb = new StringBuilder();
        // The body's style holds the full base character CSS but only the alignment of BasePara;
        // every other paragraph property appears on a p element only where it differs from
        // BasePara.
        sb.Append("<?xml version=\"1.0\"?><body xmlns=\"").Append(Xhtml.NamespaceName)
          .Append("\" xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\" ")
          .Append("xfa:APIVersion=\"Acrobat:10.1.5\" xfa:spec=\"2.1\" style=\"")
          .Append(ParaCss(doc.BasePara, null, true)).Append(CharCss(doc.Base, null, true))
          .Append("\">");

        for (var p = 0; p < doc.Paragraphs.Count; p++)
        {
            var para = doc.Paragraphs[p];
            var last = p == doc.Paragraphs.Count - 1;
            // Empty runs are dropped here; a paragraph left with none gets one empty span further
            // down.
            var runs = para.Runs.Where(r => r.Text.Length > 0).ToList();
            // 런들이 Script만 다르면 그 서식(Script 0)을 문단 기본으로 둔다.
            var style = runs.Count > 0 && runs.All(r => r.Style with { Script = 0 }
                == runs[0].Style with { Script = 0 })
                ? runs[0].Style with { Script = 0 } : doc.Base;
            // When all non-empty runs share a style apart from Script, that style is written once
            // on the p and the spans carry nothing extra; otherwise the p falls back to doc.Base
            // and each span lists its own differences.
            var extra = ParaCss(para.Style, doc.BasePara, false)
                + CharCss(style, doc.Base, false);
            // A p with no differing properties is written as a bare <p>.
            sb.Append(extra.Length > 0 ? "<p style=\"" + extra + "\">" : "<p>");
            if (runs.Count == 0) runs.Add(new("", style));
            for (var i = 0; i < runs.Count; i++)
            {
                var run = runs[i];
                // 마지막 문단이 아니면 문단 끝 런에 &#13;을 붙인다.
                var text = Escape(run.Text)
                    + (!last && i == runs.Count - 1 ? "&#13;" : "");
                // 첨자 런은 span에 vertical-align:0.0pt를 두고 <sup>/<sub>로 올린다.
                var spanStyle = CharCss(run.Style with { Script = 0 }, style, false);
                // On reading, a 0.0pt shift leaves Script to the sup or sub tag inside the span,
                // so the run reads back with Script ±1.
                if (run.Style.Script != 0) spanStyle += "vertical-align:0.0pt;";
                sb.Append(spanStyle.Length > 0 ? "<span style=\"" + spanStyle + "\">" : "<span>");
                if (run.Style.Script > 0) sb.Append("<sup>").Append(text).Append("</sup>");
                else if (run.Style.Script < 0) sb.Append("<sub>").Append(text).Append("</sub>");
                else sb.Append(text);
                // The &#13; added to a non-final paragraph reads back as a trailing '\r' that
                // AddParagraphs drops, so each p reads back as exactly one paragraph.
                sb.Append("</span>");
            }
            sb.Append("</p>");
        }
        sb.Append("</body>");
        return sb.ToString();
    }

    /// <summary>against와 다른 문자 속성만 — whole이면 전부.</summary>
    private static string CharCss(NoteChar s, NoteChar against, bool whole)
    {
        var sb = new StringBuilder();
        // FamilyCss writes "Times New Roman" as "Times New Roman,serif", and FirstFamily reads the
        // first name back unchanged. Script is never written here; Write handles it with sup and
        // sub.
        if (whole || s.Family != against.Family)
            sb.Append("font-family:").Append(FamilyCss(s.Family)).Append(';');
        if (whole || s.Size != against.Size) sb.Append("font-size:").Append(Num(s.Size)).Append("pt;");
        if (whole || s.Bold != against.Bold) sb.Append("font-weight:").Append(s.Bold ? "bold" : "normal").Append(';');
        if (whole || s.Italic != against.Italic) sb.Append("font-style:").Append(s.Italic ? "italic" : "normal").Append(';');
        if (whole || s.Underline != against.Underline || s.Strike != against.Strike)
            sb.Append("text-decoration:").Append(s.Underline && s.Strike ? "underline line-through"
                : s.Underline ? "underline" : s.Strike ? "line-through" : "none").Append(';');
        if (whole || s.Color != against.Color)
            sb.Append("color:#").Append(s.Color.R.ToString("X2")).Append(s.Color.G.ToString("X2")).Append(s.Color.B.ToString("X2")).Append(';');
        return sb.ToString();
    }

    /// <summary>문단 속성 — whole이면 정렬만, 아니면 against와 다른 것만.</summary>
    private static string ParaCss(NotePara p, NotePara? against, bool whole)
    {
        var sb = new StringBuilder();
        // When whole is false, against must not be null; Write always passes doc.BasePara.
        if (whole || p.Align != against!.Align)
            sb.Append("text-align:").Append(p.Align switch
            {
                TextAlignment.Center => "center",
                TextAlignment.Right => "right",
                TextAlignment.Justify => "justify",
                _ => "left",
            }).Append(';');
        if (whole) return sb.ToString();   // 문서 기본에는 정렬만 둔다
        if (p.FirstIndent != against!.FirstIndent) sb.Append("text-indent:").Append(Num(p.FirstIndent)).Append("pt;");
        // LineSpacing is written as a percentage, so 1.5 becomes "150%", which Percent reads back
        // as 1.5; on reading, line-spacing takes precedence over line-height.
        if (p.LineSpacing != against.LineSpacing) sb.Append("line-spacing:").Append(Num(p.LineSpacing * 100)).Append("%;");
        if (p.Before != against.Before) sb.Append("margin-top:").Append(Num(p.Before)).Append("pt;");
        if (p.After != against.After) sb.Append("margin-bottom:").Append(Num(p.After)).Append("pt;");
        if (p.Left != against.Left) sb.Append("margin-left:").Append(Num(p.Left)).Append("pt;");
        if (p.Right != against.Right) sb.Append("margin-right:").Append(Num(p.Right)).Append("pt;");
        if (p.TabInterval != against.TabInterval) sb.Append("tab-interval:").Append(Num(p.TabInterval)).Append("pt;");
        return sb.ToString();
    }

    /// <summary>PDF 글꼴명 → CSS font-family. 일반 계열로 번역하지 않고 이름 그대로를
    /// 첫 후보로 두고, 세리프 글꼴이면 serif를 덧붙인다.</summary>
    private static string FamilyCss(string family) =>
        family + (IsSerif(family) ? ",serif" : "");

    /// <summary>글꼴 이름으로 세리프 여부를 판정한다.</summary>
    private static bool IsSerif(string family) =>
        family.Contains("Times", StringComparison.OrdinalIgnoreCase)
        || family.Contains("Georgia", StringComparison.OrdinalIgnoreCase)
        || family.Contains("Cambria", StringComparison.OrdinalIgnoreCase)
        || family.Contains("Garamond", StringComparison.OrdinalIgnoreCase)
        || (family.Contains("Serif", StringComparison.OrdinalIgnoreCase)
            && !family.Contains("Sans", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros with a dot separator: 12.0 becomes "12" and
    /// 10.456 becomes "10.46".
    /// </summary>
    private static string Num(double v) => Math.Round(v, 2).ToString("0.##", Inv);

    /// <summary>
    /// The ampersand is replaced first so that the entities made by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
