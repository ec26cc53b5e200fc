using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor.Tests;

/// <summary>
/// The WPF-free core of an open document: its undo and redo steps and whether it is unsaved
/// (<see cref="DocumentHistory{T}"/>, which DocumentViewModel pushes its state onto before each
/// change and marks saved when it writes its file), and what its owner permits.
/// </summary>
public sealed class DocumentTests
{
    [Fact]
    public void UndoRedoAndSavingTellWhetherTheDocumentIsUnsaved()
    {
        var history = new DocumentHistory<string>(limit: 2);
        string now = "opened";
        history.Push(now);
        now = "one box";
        Assert.True(history.IsDirty);

        now = history.Undo(now)!;
        Assert.Equal(("opened", false), (now, history.IsDirty));   // back where it was opened
        now = history.Redo(now)!;
        Assert.Equal(("one box", true), (now, history.IsDirty));
        Assert.Null(history.Redo(now));

        history.MarkSaved();
        Assert.False(history.IsDirty);
        history.Push(now);
        now = "two boxes";
        history.Push(now);
        now = "three boxes";                                        // past the limit: the oldest step goes
        Assert.Equal("two boxes", now = history.Undo(now)!);
        Assert.True(history.IsDirty);
        Assert.Equal("one box", now = history.Undo(now)!);
        Assert.False(history.IsDirty);                              // the state last saved
        Assert.Null(history.Undo(now));
    }

    [Fact]
    public void AnOwnerForbiddingCopiesKeepsTextFromBeingCopiedButNotFromComments()
    {
        var rights = DocumentFile.RightsOf(TestPdf.Pdf(doc =>
        {
            doc.SecuritySettings.OwnerPassword = "owner";
            doc.SecuritySettings.PermitExtractContent = false;
            doc.SecuritySettings.PermitAnnotations = true;
        }, [TestPdf.A4]));
        Assert.Equal((false, true), (rights.CopyText, rights.Annotate));
    }
}
