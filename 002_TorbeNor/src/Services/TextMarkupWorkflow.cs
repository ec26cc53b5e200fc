using System.Collections.Generic;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// The markup behaviours as pure decisions. <c>MainWindow</c> carries the decision out (commit a mark,
/// arm a tool, disarm one); nothing here touches WPF state or menus, so every branch is testable
/// without a window or a PDF.
///
/// SELECT text, then APPLY a tool to that selection (<see cref="Decide"/> → <see cref="Action.ApplyToSelection"/>);
/// or pick the tool FIRST with nothing selected and drag over text (<see cref="Decide"/> → <see cref="Action.Arm"/>).
/// A marking tool STAYS armed after a mark (<see cref="StaysArmed"/>).
/// </summary>
public static class TextMarkupWorkflow
{
    /// <summary>The modes that are the text-markup family: Highlight / Underline / Strikethrough.</summary>
    public static bool IsTextMarkupTool(ToolMode tool) =>
        tool is ToolMode.Highlight or ToolMode.Underline or ToolMode.Strikethrough;

    /// <summary>A MARKING tool keeps its tool-state after producing a mark, so the next drag is another
    /// mark with the tool already chosen.</summary>
    public static bool StaysArmed(ToolMode tool) => IsTextMarkupTool(tool);

    /// <summary>
    /// What a tool-pick does. With text selected the pick applies to the selection. With nothing
    /// selected, picking the SAME tool twice returns <see cref="Action.Disarm"/>; a different tool
    /// returns <see cref="Action.Arm"/>.
    /// </summary>
    public static Action Decide(bool hasSelection, ToolMode current, ToolMode requested)
    {
        // The selection check comes first, so with text selected the pick always applies, even
        // when the requested tool is already the current one; only an empty selection can disarm.
        if (!hasSelection)
            return current == requested ? Action.Disarm : Action.Arm;
        // Any requested tool reaches this line, not only the markup family; callers filter with
        // IsTextMarkupTool if needed.
        return Action.ApplyToSelection;
    }

    public enum Action
    {
        /// <summary>Text is selected and a tool is picked: commit a mark per line of the selection.</summary>
        ApplyToSelection,
        /// <summary>Nothing selected: arm the tool.</summary>
        Arm,
        /// <summary>The same tool was picked again with nothing selected: put the tool back.</summary>
        Disarm,
    }

    /// <summary>
    /// The concrete marks one commit produces: one mark per line band, in band order. Bands with no
    /// width or height are skipped.
    /// </summary>
    public static List<Annotation> MarksFor(ToolMode tool, IReadOnlyList<TextSelection.LineRect> bands, System.Windows.Media.Color color)
    {
        // Capacity is the band count, the most marks possible; skipped bands leave it short, and
        // empty input returns an empty list, never null.
        var marks = new List<Annotation>(bands.Count);
        foreach (var b in bands)
        {
            // A band with zero or negative width or height is dropped, so the result can hold
            // fewer marks than bands; the surviving marks keep the bands' order.
            if (b.Width <= 0 || b.Height <= 0) continue;   // a degenerate band draws nothing — and a zero-size annotation is unpickable
            marks.Add(Annotation.FromTextBand(tool, b, color));
        }
        return marks;
    }
}
