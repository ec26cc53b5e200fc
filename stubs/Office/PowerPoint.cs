// Stands in for Microsoft PowerPoint's automation objects: the application and the active
// presentation (a text file), with only the members the add-in calls by name.
using System;
using System.IO;

namespace Office;

public sealed class PowerPointApplication
{
    public PowerPointApplication(string? file) => ActivePresentation = file is null ? null : new Presentation(file);

    public string Name => "Microsoft PowerPoint";

    public Presentation? ActivePresentation { get; }

    public int HWND => 0;
}

/// <summary>
/// A managed object has no COM type information, so the add-in's direct ExportAsFixedFormat
/// call finds no slot and saves through SaveCopyAs instead.
/// </summary>
public sealed class Presentation
{
    private const int SaveAsPdf = 32; // ppSaveAsPDF
    private readonly string _file;

    public Presentation(string file) => _file = System.IO.Path.GetFullPath(file);

    public string Path => System.IO.Path.GetDirectoryName(_file)!;

    public string Name => System.IO.Path.GetFileName(_file);

    public void SaveCopyAs(string FileName, int FileFormat)
    {
        if (FileFormat != SaveAsPdf) throw new ArgumentException("Only ppSaveAsPDF is stood in for.", nameof(FileFormat));
        Pdf.Write(FileName, File.ReadAllText(_file));
    }
}
