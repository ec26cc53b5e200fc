/*
 * Keeps named watermark presets in a JSON list file and turns a preset into a WatermarkSpec record
 * for rendering. WatermarkPrefs reads the whole list, edits it in memory and rewrites the whole
 * file, so each Save or Remove is a load-modify-write cycle. Errors are swallowed: a missing,
 * unreadable or malformed file gives an empty list, and a failed write is dropped silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>
/// Préréglage de filigrane, persisté en JSON via <see cref="WatermarkPrefs"/>.
/// </summary>
public sealed class WatermarkPreset
{
    /// <summary>
    /// Name is the preset's key: WatermarkPrefs treats names that differ only in case as the same
    /// preset.
    /// </summary>
    public string Name { get; set; } = "";
    public bool IsImage { get; set; }
    public string? Text { get; set; }
    public string? ImagePath { get; set; }
    public double Opacity { get; set; } = 0.20;
    public double FontSize { get; set; } = 48;
    public string ColorHex { get; set; } = "#E53935";
    public double AngleDeg { get; set; } = 45;
    public double ScalePercent { get; set; } = 60;
    public string FontFamily { get; set; } = "Tahoma";
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public bool Tile { get; set; }
    public double TileSpacing { get; set; } = 40;

    public override string ToString() => Name;

    /// <summary>Prereglage -> WatermarkSpec.</summary>
    public WatermarkSpec ToSpec() => new WatermarkSpec(
        IsImage, Text, ImagePath, Opacity, FontSize, ColorHex, AngleDeg,
        ScalePercent, FontFamily, OffsetX, OffsetY, Tile, TileSpacing);
}

/// <summary>
/// Parametres du filigrane (texte ou image).
/// </summary>
public sealed record WatermarkSpec(
    bool IsImage, string? Text, string? ImagePath,
    double Opacity = 0.20, double FontSize = 48, string ColorHex = "#E53935",
    double AngleDeg = 45, double ScalePercent = 60, string FontFamily = "Tahoma",
    double OffsetX = 0, double OffsetY = 0, bool Tile = false, double TileSpacing = 40);

public static class WatermarkPrefs
{
    private static readonly string Path_ = System.IO.Path.Combine(DataFolders.Roaming, "watermarks.json");

    public static List<WatermarkPreset> Load()
    {
        try
        {
            if (File.Exists(Path_))
                return JsonSerializer.Deserialize<List<WatermarkPreset>>(File.ReadAllText(Path_)) ?? new List<WatermarkPreset>();
        }
        catch { }
        return new List<WatermarkPreset>();
    }

    private static void Save(List<WatermarkPreset> list)
    {
        try
        {
            // Creates the folder before writing so the first save does not fail.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path_)!);
            File.WriteAllText(Path_, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static void Save(WatermarkPreset p)
    {
        var list = Load();
        // Drops any entry with the same name ignoring case, then inserts at index 0 so the list
        // stays newest-first; saving "draft" over "Draft" leaves one entry, at the front.
        list.RemoveAll(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, p);
        Save(list);
    }

    public static void Remove(string name)
    {
        var list = Load();
        // Rewrites the file only when at least one entry matched.
        if (list.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) > 0) Save(list);
    }

    /// <summary>
    /// Writes an empty JSON array instead of deleting the file.
    /// </summary>
    public static void Clear() => Save(new List<WatermarkPreset>());
}
