using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor.Tests;

/// <summary>
/// The WPF-free core of an open document: undo, redo and the unsaved state
/// (<see cref="DocumentHistory{T}"/>) over the page content and the comments, opened and saved
/// the way DocumentViewModel does through the annotation round trip.
/// </summary>
public sealed class DocumentTests
{
    /// <summary>A page's state as the document keeps it: its content, and its comments.</summary>
    sealed record State(byte[] Bytes, List<AnnotationData> Marks);

    static AnnotationData Box(double x, string colour) => new()
    {
        Id = Guid.NewGuid(), Kind = AnnotationKind.Rectangle, X = x, Y = 100, Width = 120, Height = 60, Color = colour, StrokeThickness = 2,
    };

    static List<IncrementalAnnotService.Page> Page0(IEnumerable<AnnotationData> marks) =>
        [new(0, marks.Select(d => new IncrementalAnnotService.Annot(d, d)).ToList())];

    [Fact]
    public void OpenEditUndoRedoSaveKeepsTheDocumentConsistent()
    {
        var folder = Directory.CreateTempSubdirectory("torbeNor-doc-").FullName;
        try
        {
            // A file with one comment of its own.
            using var blank = new PdfDocument();
            blank.AddPage();
            using var ms = new MemoryStream();
            blank.Save(ms);
            var path = Path.Combine(folder, "plan.pdf");
            var onDisk = IncrementalAnnotService.Save(ms.ToArray(), Page0([Box(50, "#FFFF0000")]));
            File.WriteAllBytes(path, onDisk);

            // Open: the comments read, the page content kept without them.
            var file = File.ReadAllBytes(path);
            var read = PdfAnnotationReader.Read(file)[0].Select(f => f.Data).ToList();
            var working = IncrementalAnnotService.Save(file, Page0([]));
            Assert.Empty(PdfAnnotationReader.Read(working)[0]);
            var history = new DocumentHistory<State>();
            var now = new State(working, read);

            // Edit: a second box, pushed as one step.
            history.Push(now);
            now = now with { Marks = [.. now.Marks, Box(300, "#FF0000FF")] };
            Assert.True(history.IsDirty);

            now = history.Undo(now)!;
            Assert.Single(now.Marks);
            Assert.False(history.IsDirty);        // back where it was opened
            now = history.Redo(now)!;
            Assert.Equal(2, now.Marks.Count);
            Assert.True(history.IsDirty);
            Assert.Null(history.Redo(now));

            // Save: written after the file as it was, then clean; the comments read back as saved.
            var saved = IncrementalAnnotService.Save(file, Page0(now.Marks));
            DocumentFile.Write(path, saved);
            history.MarkSaved();
            Assert.False(history.IsDirty);
            var back = File.ReadAllBytes(path);
            Assert.Equal(file, back[..file.Length]);
            Assert.Equal(now.Marks.Select(m => m.Color).Order(), PdfAnnotationReader.Read(back)[0].Select(f => f.Data.Color).Order());
            Assert.Empty(Directory.GetFiles(folder, "*.part"));

            // Undoing past the save makes it unsaved again.
            history.Undo(now);
            Assert.True(history.IsDirty);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void AnOwnerForbiddingCopiesKeepsTextFromBeingCopiedButNotFromComments()
    {
        using var doc = new PdfDocument();
        doc.AddPage();
        doc.SecuritySettings.OwnerPassword = "owner";
        doc.SecuritySettings.PermitExtractContent = false;
        doc.SecuritySettings.PermitAnnotations = true;
        using var ms = new MemoryStream();
        doc.Save(ms);
        var rights = DocumentFile.RightsOf(ms.ToArray());
        Assert.Equal((false, true), (rights.CopyText, rights.Annotate));
    }
}
