/*
 * Mutable settings for one stamp designer session. Mode starts as "fit", the strings start empty,
 * and the nullable members stay null until set.
 */
using System.Windows;

namespace TorbeNor.ViewModels;

/// <summary>Damga tasarımcısı oturum durumu.</summary>
public sealed class StampDesignSession
{
    public string Title { get; set; } = "";
    public string Group { get; set; } = "";
    public string Mode { get; set; } = "fit";
    public string? CollectionPath { get; set; }
    public string? Id { get; set; }
    public double MarginMm { get; set; }
    public Rect? Crop { get; set; }
}
