// Stands in for Microsoft Word's automation objects: the application, its window and the active
// document (a text file), with only the members the add-in calls by name.
using System;
using System.IO;

namespace Office;

public sealed class WordApplication
{
    public WordApplication(string? file) => ActiveDocument = file is null ? null : new Document(file);

    public string Name => "Microsoft Word";

    public Document? ActiveDocument { get; }

    public Window ActiveWindow { get; } = new();

    /// <summary>Word shows this at the foot of its window; the stand-in prints it.</summary>
    public string StatusBar { set => Console.WriteLine("status bar: " + value); }
}

public sealed class Window
{
    /// <summary>No native window here, so dialogs get no owner.</summary>
    public int Hwnd => 0;
}

public sealed class Document
{
    private readonly string _file;

    public Document(string file) => _file = System.IO.Path.GetFullPath(file);

    public string Path => System.IO.Path.GetDirectoryName(_file)!;

    public string Name => System.IO.Path.GetFileName(_file);

    /// <summary>Word's named arguments; the stand-in writes the whole text whatever the range.</summary>
    public void ExportAsFixedFormat(string OutputFileName, int ExportFormat, bool OpenAfterExport, int OptimizeFor, int Range,
        int Item, bool IncludeDocProps, bool KeepIRM, int CreateBookmarks, bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1)
        => Pdf.Write(OutputFileName, File.ReadAllText(_file));
}
