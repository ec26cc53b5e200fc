// Stands in for Office's own PDF export: a minimal PDF writer that puts a document's text on
// A4 pages in Helvetica, 50 lines a page. Characters outside Latin-1 become '?'.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Office;

internal static class Pdf
{
    private const int LinesPerPage = 50;

    public static void Write(string path, string text)
    {
        var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "",  // the page tree, filled in once the pages are known
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        var kids = new List<string>();
        for (int first = 0; first < lines.Length; first += LinesPerPage)
        {
            var content = new StringBuilder("BT /F1 11 Tf 14 TL 56 800 Td\n");
            foreach (var line in lines.Skip(first).Take(LinesPerPage))
                content.Append('(').Append(Escape(line)).Append(") '\n");
            content.Append("ET");
            kids.Add($"{objects.Count + 1} 0 R");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // One byte a character, so the offsets above are byte offsets.
        File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(pdf.ToString()));
    }

    private static string Escape(string line) => new string(line.Select(c => c > 255 || c < 32 ? (c == '\t' ? ' ' : '?') : c).ToArray())
        .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
