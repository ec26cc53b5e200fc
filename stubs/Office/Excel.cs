// Stands in for Microsoft Excel's automation objects: the application and a workbook of one sheet
// made from a text file (a line a row, tabs between cells), its sheet and the selected cell A1,
// with only the members the add-in calls by name.
using System.IO;
using System.Linq;

namespace Office;

public sealed class ExcelApplication
{
    public ExcelApplication(string? file) => ActiveWorkbook = file is null ? null : new Workbook(file);

    public string Name => "Microsoft Excel";

    public Workbook? ActiveWorkbook { get; }

    public Worksheet? ActiveSheet => ActiveWorkbook?.Sheet;

    public Range? Selection => ActiveWorkbook?.Sheet.A1;

    public int Hwnd => 0;
}

/// <summary>What Excel exports the same way: a workbook, a sheet or a range.</summary>
public abstract class Printable
{
    private protected abstract string Text { get; }

    public void ExportAsFixedFormat(int Type, string Filename, int Quality, bool IncludeDocProperties, bool IgnorePrintAreas, bool OpenAfterPublish)
        => Pdf.Write(Filename, Text);
}

public sealed class Workbook : Printable
{
    private readonly string _file;

    public Workbook(string file) { _file = System.IO.Path.GetFullPath(file); Sheet = new Worksheet(File.ReadAllText(_file)); }

    public string Path => System.IO.Path.GetDirectoryName(_file)!;

    public string Name => System.IO.Path.GetFileName(_file);

    internal Worksheet Sheet { get; }

    private protected override string Text => Sheet.Cells;
}

public sealed class Worksheet : Printable
{
    public Worksheet(string cells) => Cells = cells;

    internal string Cells { get; }

    internal Range A1 => new(Cells.Split('\n', '\t').First().TrimEnd('\r'));

    private protected override string Text => Cells;
}

public sealed class Range : Printable
{
    private readonly string _value;

    public Range(string value) => _value = value;

    private protected override string Text => _value;
}
