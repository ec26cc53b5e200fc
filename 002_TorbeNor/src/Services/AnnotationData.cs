using System.Text.Json;
using System.Text.Json.Serialization;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// One annotation as the editor saves it, free of WPF types: the JSON kept in each of our
/// annotation dictionaries as /SoldadexData (whose "k", "rot", "txt" and "sp" fields
/// <see cref="RevisionHistory"/> reads), and the line a copied or designed piece is stored as.
/// Lengths are page units of 1/96 inch with a top-left origin (Base units, 0.75 pt each);
/// point lists are flat x, y pairs; colours are "#AARRGGBB".
/// </summary>
public sealed class AnnotationData
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("k")] public AnnotationKind Kind { get; set; }
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("w")] public double Width { get; set; }
    [JsonPropertyName("h")] public double Height { get; set; }
    [JsonPropertyName("x2")] public double X2 { get; set; }
    [JsonPropertyName("y2")] public double Y2 { get; set; }
    [JsonPropertyName("rot")] public double Rotation { get; set; }
    /// <summary>A line's bends, relative to its first end.</summary>
    [JsonPropertyName("bd")] public double[]? Bends { get; set; }
    /// <summary>A cloud's or polygon's corners, relative to the box.</summary>
    [JsonPropertyName("cp")] public double[]? CloudPoints { get; set; }
    [JsonPropertyName("sp")] public bool StraightPoly { get; set; }
    [JsonPropertyName("cb")] public double CloudBump { get; set; } = 8;
    [JsonPropertyName("cr")] public double CornerRadius { get; set; }
    /// <summary>A pen stroke, relative to the box and drawn scaled by Width / InkBaseWidth.</summary>
    [JsonPropertyName("ik")] public double[]? Ink { get; set; }
    [JsonPropertyName("ibw")] public double InkBaseWidth { get; set; }
    [JsonPropertyName("ibh")] public double InkBaseHeight { get; set; }
    [JsonPropertyName("ct")] public double[]? CalloutTip { get; set; }
    [JsonPropertyName("ck")] public double[]? CalloutKnee { get; set; }
    /// <summary>Connection points as U, V pairs.</summary>
    [JsonPropertyName("cn")] public double[]? ConnectionPoints { get; set; }

    [JsonPropertyName("col")] public string Color { get; set; } = "#FFFF0000";
    [JsonPropertyName("op")] public double Opacity { get; set; } = 1;
    [JsonPropertyName("sw")] public double StrokeThickness { get; set; }
    [JsonPropertyName("ss")] public StrokeStyleKind StrokeStyle { get; set; }
    [JsonPropertyName("hf")] public bool HasFill { get; set; }
    [JsonPropertyName("fc")] public string FillColor { get; set; } = "#FFFFFFFF";
    [JsonPropertyName("fo")] public double FillOpacity { get; set; } = 1;
    /// <summary>"hatch" or "cross" lines over the fill; null for a plain fill.</summary>
    [JsonPropertyName("fp")] public string? FillPattern { get; set; }
    [JsonPropertyName("hs")] public double HatchSpacing { get; set; } = 8;
    [JsonPropertyName("bc")] public string BorderColor { get; set; } = "#FF000000";
    [JsonPropertyName("hl")] public bool IsHighlighter { get; set; }
    [JsonPropertyName("sc")] public LineCapKind StartCap { get; set; }
    [JsonPropertyName("ec")] public LineCapKind EndCap { get; set; }
    [JsonPropertyName("mly")] public double MarkLineY { get; set; }
    [JsonPropertyName("mlw")] public double MarkLineWidth { get; set; }
    /// <summary>A redaction box's cover by name ("Blur", "Mosaic"); null for a solid fill.</summary>
    [JsonPropertyName("rm")] public string? RedactMode { get; set; }

    [JsonPropertyName("txt")] public string Text { get; set; } = "";
    /// <summary>The rich text (/RC) of a note.</summary>
    [JsonPropertyName("rc")] public string? NoteRc { get; set; }
    [JsonPropertyName("ff")] public string FontFamilyName { get; set; } = "";
    [JsonPropertyName("fs")] public double FontSize { get; set; } = 14;
    [JsonPropertyName("fb")] public bool FontBold { get; set; }
    [JsonPropertyName("fi")] public bool FontItalic { get; set; }
    [JsonPropertyName("fu")] public bool FontUnderline { get; set; }
    [JsonPropertyName("ha")] public TextHAlignKind HAlign { get; set; }
    [JsonPropertyName("va")] public TextVAlignKind VAlign { get; set; }
    [JsonPropertyName("fh")] public bool FixedHeight { get; set; }
    [JsonPropertyName("aw")] public bool AutoWidth { get; set; } = true;

    [JsonPropertyName("au")] public string? Author { get; set; }
    [JsonPropertyName("subj")] public string Subject { get; set; } = "";
    [JsonPropertyName("it")] public string? Intent { get; set; }
    /// <summary>The /NM of the annotation of another program this one was cut from (one of its
    /// strokes or bands).</summary>
    [JsonPropertyName("of")] public string? NameOf { get; set; }
    [JsonPropertyName("made")] public DateTime Created { get; set; }
    [JsonPropertyName("ly")] public string? Layer { get; set; }
    [JsonPropertyName("lk")] public bool IsLocked { get; set; }
    [JsonPropertyName("pr")] public bool IsPrintable { get; set; } = true;

    [JsonPropertyName("sn")] public string? StampName { get; set; }
    [JsonPropertyName("st")] public string? StampTemplatePath { get; set; }
    [JsonPropertyName("sv")] public Dictionary<string, string>? StampValues { get; set; }
    [JsonPropertyName("sig")] public bool IsSignatureMark { get; set; }
    [JsonPropertyName("sf")] public string? StampField { get; set; }
    [JsonPropertyName("sfm")] public string StampFieldMode { get; set; } = "ask";
    [JsonPropertyName("sff")] public string StampFieldFormat { get; set; } = "";
    [JsonPropertyName("sfp")] public string StampFieldPrompt { get; set; } = "";
    [JsonPropertyName("sfg")] public string? StampFieldGroup { get; set; }
    [JsonPropertyName("sfs")] public bool StampFieldSingle { get; set; } = true;
    [JsonPropertyName("sfk")] public string StampFieldMark { get; set; } = "✓";

    [JsonPropertyName("tq")] public double? TakeoffQuantity { get; set; }
    [JsonPropertyName("tu")] public string? TakeoffUnit { get; set; }
    [JsonPropertyName("tc")] public string? TakeoffCategory { get; set; }
    [JsonPropertyName("tt")] public string? TakeoffTag { get; set; }
    [JsonPropertyName("ts")] public string? TakeoffSource { get; set; }

    [JsonPropertyName("pw")] public double NotePopupW { get; set; } = 260;
    [JsonPropertyName("ph")] public double NotePopupH { get; set; } = 180;
    [JsonPropertyName("pdx")] public double NotePopupDx { get; set; }
    [JsonPropertyName("pdy")] public double NotePopupDy { get; set; }

    // ---- read from the file, not part of the payload / อ่านจากไฟล์ ไม่อยู่ใน payload ----

    /// <summary>The /NM the annotation carries in the file.</summary>
    [JsonIgnore] public string? Name { get; set; }
    [JsonIgnore] public List<CommentReply> Replies { get; set; } = [];
    [JsonIgnore] public List<ReviewState> States { get; set; } = [];
    /// <summary>Its comment layer is off in the document's default view.</summary>
    [JsonIgnore] public bool LayerHidden { get; set; }
    /// <summary>Its comment layer is locked in the document's default view.</summary>
    [JsonIgnore] public bool LayerLocked { get; set; }
    /// <summary>How many of the page's annotations the editor leaves as they are (links, form
    /// fields, other kinds) lie below it; null: above all of them.</summary>
    [JsonIgnore] public int? KeptBelow { get; set; }
    /// <summary>Where the hatch lines of a turned shape start and at what angle (x, y, degrees),
    /// set on the shape the editor writes.</summary>
    [JsonIgnore] public double[]? HatchFrame { get; set; }

    static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The payload as one line of JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>The payload read back; null for text that is not one.</summary>
    public static AnnotationData? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<AnnotationData>(json, Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>The replies and states as text, to tell whether a thread changed.</summary>
    internal string ThreadJson() => JsonSerializer.Serialize(new { Replies, States }, Options);
}
