using System.Text;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>How the print watcher names a printed job's file (Common's PrintJobName, which the watcher and the editor share).</summary>
public sealed class PrintJobNameTests
{
    static byte[] Pdf(string text) => Encoding.Latin1.GetBytes(text);

    [Fact]
    public void TheTitleIsTheLastOneWithItsEscapesRead()
    {
        Assert.Equal("Budget (Q3)\nfinal", PrintJobName.TitleOf(Pdf("/Title (old) ... /Title (Budget \\(Q3\\)\\nfinal)")));
        Assert.Equal("abcdef", PrintJobName.TitleOf(Pdf("/Title (abc\\\r\ndef)")));   // a backslash before CR LF continues the line
        Assert.Equal("abcdef", PrintJobName.TitleOf(Pdf("/Title (abc\\\ndef)")));
        Assert.Equal("A\u0E01", PrintJobName.TitleOf(Pdf("/Title <FEFF00410E01>")));   // UTF-16 behind its byte order mark
        Assert.Null(PrintJobName.TitleOf(Pdf("%PDF-1.7 no title")));
    }

    [Fact]
    public void TheStemLosesTheProgramPathAndKnownExtension()
    {
        var at = new DateTime(2024, 1, 31, 14, 20, 5);
        Assert.Equal("Report", PrintJobName.FileStem("Microsoft Word - Report.docx", at, "Printed"));
        Assert.Equal("Report v1.2", PrintJobName.FileStem(@"C:\Work\Report v1.2", at, "Printed"));
        Assert.Equal("plan", PrintJobName.FileStem("https://example.org/files/plan.pdf?x=1", at, "Printed"));
        Assert.Equal("Printed 2024-01-31 142005", PrintJobName.FileStem("  ", at, "Printed"));
    }
}
