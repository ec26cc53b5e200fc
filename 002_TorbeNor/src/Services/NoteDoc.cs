using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TorbeNor.Services;

/// <summary>
/// Character-level formatting of a run of text: font family and size,
/// bold, italic, underline, strike-through, colour and script position.
/// </summary>
public sealed record NoteChar(
    string Family,
    double Size,
    bool Bold,
    bool Italic,
    bool Underline,
    bool Strike,
    Color Color,
    int Script)
{
    /// <summary>
    /// Default character style.
    /// </summary>
    public static readonly NoteChar Default =
        new("Segoe UI", 13, false, false, false, false,
            Colors.Black, 0);
}

/// <summary>
/// Paragraph-level attributes: horizontal alignment, the
/// first-line indent, split left/right indents, paragraph
/// space before/after, line spacing, and the default tab interval.
/// </summary>
public sealed record NotePara(
    TextAlignment Align,
    double FirstIndent,
    double Left,
    double Right,
    double Before,
    double After,
    double LineSpacing,
    double TabInterval)
{
    /// <summary>
    /// Default paragraph style - left aligned, no indentation,
    /// single line spacing and a 36 pt tab interval.
    /// </summary>
    public static readonly NotePara Default =
        new(TextAlignment.Left, 0, 0, 0, 0, 0, 1, 36);
}

/// <summary>
/// A maximal span of text that shares one character style. A
/// paragraph is a list of these plus the paragraph-level
/// attributes.
/// </summary>
public sealed record NoteRun(
    string Text,
    NoteChar Style);

/// <summary>
/// A document paragraph - its paragraph style and the styled runs
/// that make up its text.
/// </summary>
public sealed record NoteParagraph(
    NotePara Style,
    IReadOnlyList<NoteRun> Runs)
{
    /// <summary>The concatenated plain text of every run, in order.</summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));
}

/// <summary>
/// A fully-read note body - its default character and paragraph
/// style plus its paragraphs.
/// </summary>
public sealed record NoteDoc(
    NoteChar Base,
    NotePara BasePara, IReadOnlyList<NoteParagraph> Paragraphs)
{
    /// <summary>
    /// The body's whole text - every paragraph's text joined by CR.
    /// </summary>
    public string PlainText =>
        string.Join("\r", Paragraphs.Select(p => p.Text));
}
