using TorbeNor.Models;
using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>Saving, and the document with its comments painted in.</summary>
public sealed partial class DocumentViewModel
{
    /// <summary>Closing it would lose something: a change not saved, or the whole of a document never saved.</summary>
    public bool NeedsSaving => HasUnsavedChanges || (FilePath == null && StampDesign == null);

    /// <summary>Where a document never saved is first offered to be saved (a printed job's own folder); null for the usual place.</summary>
    public string? SuggestedFolder { get; set; }

    private PrintedChoices? _printed;
    /// <summary>For a printed job opened to be saved: the printer's choices (printer.json), offered over its pages.</summary>
    public PrintedChoices? Printed { get => _printed; set => SetProperty(ref _printed, value); }

    /// <summary>
    /// The file as it is to be saved: the comments written as PDF annotations in an update appended
    /// to the file as last saved, or - once the pages' content changed - to the changed content.
    /// Redaction marks are not kept as comments: what lies under them is taken out of the pages for good
    /// (<see cref="RedactionService.RedactContentAware"/>).
    /// </summary>
    public byte[] BytesToSave()
    {
        bool sameContent = ReferenceEquals(_working, _cleanWorking);
        var source = sameContent ? _fileBytes : _working;
        var redactions = Pages
            .Select(p => (p.Index, Boxes: p.Annotations.Where(a => a.Kind == AnnotationKind.Redact)
                .Select(a => new RedactionService.Box(a.X, a.Y, a.Width, a.Height, a.Color.R, a.Color.G, a.Color.B, a.RedactMode)).ToList()))
            .Where(r => r.Boxes.Count > 0)
            .ToDictionary(r => r.Index, r => r.Boxes);
        source = RedactionService.RedactContentAware(source, redactions);
        // Pages whose comments the source carries, and pages that carry comments now.
        var pages = Pages.Where(p => (sameContent && _markedInFile.Contains(p.Index)) || p.Annotations.Any(a => !a.IsTransient))
            .Select(p => new PdfMarkupWriter.PageAnnotations(p.Index, p.Annotations.Where(a => a.Kind != AnnotationKind.Redact).ToList()))
            .ToList();
        return pages.Count == 0 ? source : PdfMarkupWriter.Write(source, pages);
    }

    /// <summary>
    /// Writes the document to <paramref name="path"/> (its own file when null) and takes that file
    /// as its own: it is then unchanged, and further saves append to it.
    /// </summary>
    public void Save(string? path = null)
    {
        path ??= FilePath ?? throw new InvalidOperationException("The document has no file yet.");
        var bytes = BytesToSave();
        DocumentFile.Write(path, bytes);
        TakeSavedFile(path, bytes);
    }

    /// <summary>
    /// Takes <paramref name="bytes"/>, just written to <paramref name="path"/>, as its own file:
    /// it is then unchanged, and further saves append to it; its pages are those written (redactions
    /// taken out, a signature's field added), their comments taken out as on opening. Saved under a
    /// new name, the file keeps where it was read to and its pinned pages.
    /// </summary>
    public void TakeSavedFile(string path, byte[] bytes)
    {
        if (FilePath != null && ReadingMarks.CopyTo(FilePath, path)) ReadingMarks.Save();
        _fileBytes = bytes;
        _markedInFile.Clear();
        foreach (var p in Pages.Where(p => p.Annotations.Any(a => !a.IsTransient))) _markedInFile.Add(p.Index);
        SetWorking(_markedInFile.Count == 0 ? bytes
            : IncrementalAnnotService.Save(bytes, _markedInFile.Select(i => new IncrementalAnnotService.Page(i, [])).ToList()));
        _cleanWorking = _working;
        FilePath = path;
        _history.MarkSaved();
        RecentFilesService.Visit(path);
        StateChanged();
    }

    /// <summary>
    /// The content with the comments painted into the pages, so they are part of them and no longer
    /// comments; with <paramref name="printing"/>, those not marked to print are left out, as on paper.
    /// </summary>
    public byte[] Flattened(bool printing)
    {
        var pages = Pages.Where(p => p.Annotations.Count > 0)
            .Select(p => new PdfAnnotationWriter.PageAnnotations(p.Index, p.Annotations.Where(a => !a.LayerHidden).ToList()))
            .ToList();
        return pages.Count == 0 ? _working : PdfAnnotationWriter.Burn(_working, pages, printing);
    }
}
