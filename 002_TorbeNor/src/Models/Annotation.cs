using System.Windows;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Models;

/// <summary>
/// One comment or mark on a page, as the editor draws and edits it: its kind, place and shape in
/// Base units (1/96 inch, top-left origin), its look, its words and thread, and what stamps,
/// stamp fields and takeoff give it. Every change is announced, so the page redraws it.
/// </summary>
public sealed class Annotation : ObservableObject
{
    // ---- what and where / ชนิดและตำแหน่ง ----
    public Guid Id { get; set; } = Guid.NewGuid();
    AnnotationKind _kind;
    public AnnotationKind Kind { get => _kind; set { if (SetProperty(ref _kind, value)) OnPropertyChanged(nameof(EndCap)); } }
    double _x, _y, _width, _height, _x2, _y2, _rotation;
    public double X { get => _x; set => SetProperty(ref _x, value); }
    public double Y { get => _y; set => SetProperty(ref _y, value); }
    public double Width { get => _width; set { if (SetProperty(ref _width, value)) OnPropertyChanged(nameof(InkScaleX)); } }
    public double Height { get => _height; set { if (SetProperty(ref _height, value)) OnPropertyChanged(nameof(InkScaleY)); } }
    /// <summary>A line's second end (its first is X, Y).</summary>
    public double X2 { get => _x2; set => SetProperty(ref _x2, value); }
    public double Y2 { get => _y2; set => SetProperty(ref _y2, value); }
    /// <summary>Degrees, clockwise on the page, about the box's centre.</summary>
    public double Rotation { get => _rotation; set => SetProperty(ref _rotation, value); }

    /// <summary>Not a line: placed by its box.</summary>
    public bool IsBox => Kind is not (AnnotationKind.Line or AnnotationKind.Arrow);
    public bool IsTextMarkup => Kind is AnnotationKind.Highlight or AnnotationKind.Underline or AnnotationKind.Strikethrough;

    /// <summary>A line's bends, relative to its first end; <see cref="NotifyBends"/> after changing them in place.</summary>
    public List<Point> Bends { get; set; } = [];
    public bool HasBends => Bends.Count > 0;
    public void NotifyBends() { OnPropertyChanged(nameof(Bends)); OnPropertyChanged(nameof(HasBends)); }

    /// <summary>A line's ends and bends in order, on the page.</summary>
    public List<Point> PathPoints()
        => [new Point(X, Y), .. Bends.Select(b => new Point(X + b.X, Y + b.Y)), new Point(X2, Y2)];

    List<Point> _cloudPoints = [];
    /// <summary>A cloud's or polygon's corners, relative to the box; the box itself when fewer than three.</summary>
    public List<Point> CloudPoints { get => _cloudPoints; set => SetProperty(ref _cloudPoints, value); }
    public void InvalidateCloud() => OnPropertyChanged(nameof(CloudPoints));
    bool _straightPoly;
    /// <summary>A polygon with straight sides rather than a cloud.</summary>
    public bool StraightPoly { get => _straightPoly; set => SetProperty(ref _straightPoly, value); }
    double _cloudBump = 8, _cornerRadius;
    public double CloudBump { get => _cloudBump; set => SetProperty(ref _cloudBump, value); }
    public double CornerRadius { get => _cornerRadius; set => SetProperty(ref _cornerRadius, value); }

    /// <summary>A pen stroke, relative to the box, in base units (see <see cref="InkScaleX"/>);
    /// <see cref="NotifyInkChanged"/> after changing it in place.</summary>
    public List<Point> Ink { get; set; } = [];
    double _inkBaseWidth, _inkBaseHeight;
    /// <summary>The box size the stroke was drawn at; 0 while the box still has that size.</summary>
    public double InkBaseWidth { get => _inkBaseWidth; set { if (SetProperty(ref _inkBaseWidth, value)) OnPropertyChanged(nameof(InkScaleX)); } }
    public double InkBaseHeight { get => _inkBaseHeight; set { if (SetProperty(ref _inkBaseHeight, value)) OnPropertyChanged(nameof(InkScaleY)); } }
    public double InkScaleX => InkBaseWidth > 0 ? Width / InkBaseWidth : 1;
    public double InkScaleY => InkBaseHeight > 0 ? Height / InkBaseHeight : 1;
    public void NotifyInkChanged() => OnPropertyChanged(nameof(Ink));

    Point? _calloutTip, _calloutKnee;
    /// <summary>Where a text box's callout points, on the page.</summary>
    public Point? CalloutTip { get => _calloutTip; set => SetProperty(ref _calloutTip, value); }
    public Point? CalloutKnee { get => _calloutKnee; set => SetProperty(ref _calloutKnee, value); }
    /// <summary>Moves the callout's points with the box (the box itself moves on its own).</summary>
    public void ShiftCallout(double dx, double dy)
    {
        if (CalloutTip is Point t) CalloutTip = new Point(t.X + dx, t.Y + dy);
        if (CalloutKnee is Point k) CalloutKnee = new Point(k.X + dx, k.Y + dy);
    }

    public List<ConnectionPoint> ConnectionPoints { get; set; } = [];
    /// <summary>For a shape turned into points before it is written: where its hatch starts and the turn.</summary>
    public (Point Origin, double Angle)? HatchFrame { get; set; }

    // ---- look / ลักษณะ ----
    Color _color = Colors.Red, _fillColor = Colors.White, _borderColor = Colors.Black;
    public Color Color { get => _color; set { if (SetProperty(ref _color, value)) OnPropertyChanged(nameof(NoteInkBrush)); } }
    public Color FillColor { get => _fillColor; set => SetProperty(ref _fillColor, value); }
    /// <summary>A text box's frame and callout colour (its letters take <see cref="Color"/>).</summary>
    public Color BorderColor { get => _borderColor; set => SetProperty(ref _borderColor, value); }
    double _opacity = 1, _strokeThickness = 2, _fillOpacity = 1, _hatchSpacing = 8;
    public double Opacity { get => _opacity; set => SetProperty(ref _opacity, value); }
    public double StrokeThickness { get => _strokeThickness; set { if (SetProperty(ref _strokeThickness, value)) OnPropertyChanged(nameof(TextInsets)); } }
    public double FillOpacity { get => _fillOpacity; set => SetProperty(ref _fillOpacity, value); }
    public double HatchSpacing { get => _hatchSpacing; set => SetProperty(ref _hatchSpacing, value); }
    StrokeStyleKind _strokeStyle;
    public StrokeStyleKind StrokeStyle { get => _strokeStyle; set => SetProperty(ref _strokeStyle, value); }
    bool _hasFill, _isHighlighter;
    public bool HasFill { get => _hasFill; set => SetProperty(ref _hasFill, value); }
    string? _fillPattern;
    /// <summary>"hatch" or "cross" lines in the fill colour instead of a plain fill; null for plain.</summary>
    public string? FillPattern { get => _fillPattern; set => SetProperty(ref _fillPattern, value); }
    /// <summary>Ink drawn with the highlighter: see-through, multiplied over the page.</summary>
    public bool IsHighlighter { get => _isHighlighter; set => SetProperty(ref _isHighlighter, value); }
    LineCapKind _startCap;
    LineCapKind? _endCap;
    public LineCapKind StartCap { get => _startCap; set => SetProperty(ref _startCap, value); }
    /// <summary>An arrow ends in a head until told otherwise; any other line in none.</summary>
    public LineCapKind EndCap
    {
        get => _endCap ?? (Kind == AnnotationKind.Arrow ? LineCapKind.Arrow : LineCapKind.None);
        set { _endCap = value; OnPropertyChanged(); }
    }
    double _markLineY, _markLineWidth;
    /// <summary>An underline's or strike's line, down from the band's top; 0 for the usual place.</summary>
    public double MarkLineY { get => _markLineY; set => SetProperty(ref _markLineY, value); }
    public double MarkLineWidth { get => _markLineWidth; set => SetProperty(ref _markLineWidth, value); }

    RedactionService.RedactMode _redactMode;
    /// <summary>How a redaction box covers what it hides: solid fill (its <see cref="Color"/>), blur or mosaic.</summary>
    public RedactionService.RedactMode RedactMode { get => _redactMode; set => SetProperty(ref _redactMode, value); }
    ImageSource? _redactPreview;
    /// <summary>A blurred or pixelated redaction box's look on the page: what it will leave of the page under it; null until drawn.</summary>
    public ImageSource? RedactPreview { get => _redactPreview; set => SetProperty(ref _redactPreview, value); }

    // ---- words / ข้อความ ----
    string _text = "";
    string? _noteRc;
    public string Text { get => _text; set => SetProperty(ref _text, value ?? ""); }
    /// <summary>A note's rich text (XHTML, the /RC of the PDF).</summary>
    public string? NoteRc { get => _noteRc; set => SetProperty(ref _noteRc, value); }
    /// <summary>A note's words as typed: the plain text and the rich text together.</summary>
    public void SetNoteText(string plain, string? rc) { Text = plain; NoteRc = rc; }
    string _fontFamilyName = "";
    double _fontSize = 14;
    bool _fontBold, _fontItalic, _fontUnderline, _fixedHeight, _autoWidth = true;
    public string FontFamilyName { get => _fontFamilyName; set => SetProperty(ref _fontFamilyName, value ?? ""); }
    public double FontSize { get => _fontSize; set => SetProperty(ref _fontSize, value); }
    public bool FontBold { get => _fontBold; set => SetProperty(ref _fontBold, value); }
    public bool FontItalic { get => _fontItalic; set => SetProperty(ref _fontItalic, value); }
    public bool FontUnderline { get => _fontUnderline; set => SetProperty(ref _fontUnderline, value); }
    TextHAlignKind _hAlign;
    TextVAlignKind _vAlign;
    public TextHAlignKind HAlignKind { get => _hAlign; set { if (SetProperty(ref _hAlign, value)) OnPropertyChanged(nameof(TextAlignH)); } }
    public TextVAlignKind VAlignKind { get => _vAlign; set => SetProperty(ref _vAlign, value); }
    /// <summary>The horizontal alignment as WPF lays text out (Thai distribution justifies).</summary>
    public TextAlignment TextAlignH => HAlignKind switch
    {
        TextHAlignKind.Center => TextAlignment.Center,
        TextHAlignKind.Right => TextAlignment.Right,
        TextHAlignKind.ThaiDistributed => TextAlignment.Justify,
        _ => TextAlignment.Left,
    };
    /// <summary>The room between a text box's frame and its words: left (and right), top, bottom.</summary>
    public (double L, double T, double B) TextInsets { get { double p = Math.Max(0, StrokeThickness) + 3; return (p, p, p); } }
    /// <summary>The box keeps its height as the words change.</summary>
    public bool FixedHeight { get => _fixedHeight; set => SetProperty(ref _fixedHeight, value); }
    /// <summary>The box widens with its words.</summary>
    public bool AutoWidth { get => _autoWidth; set => SetProperty(ref _autoWidth, value); }

    // ---- who and when, and the thread / ผู้เขียน เวลา และคำตอบ ----
    /// <summary>The /NM it had in the file it was read from; null for a comment made here.</summary>
    public string? ForeignName { get; set; }
    /// <summary>The /NM of another program's annotation this one is a piece of.</summary>
    public string? ForeignNameOf { get; set; }
    /// <summary>How many of the page's annotations the editor leaves as they are lie below it in the file; null: above all of them.</summary>
    public int? KeptBelow { get; set; }
    string? _foreignAuthor, _foreignIntent;
    string _foreignSubject = "";
    /// <summary>Who wrote it, when not the user; null for the user's own.</summary>
    public string? ForeignAuthor { get => _foreignAuthor; set => SetProperty(ref _foreignAuthor, value); }
    /// <summary>Its subject line (/Subj); empty for none.</summary>
    public string ForeignSubject { get => _foreignSubject; set => SetProperty(ref _foreignSubject, value ?? ""); }
    /// <summary>Its intent (/IT), as another program set it.</summary>
    public string? ForeignIntent { get => _foreignIntent; set => SetProperty(ref _foreignIntent, value); }
    public DateTime Created { get; set; } = DateTime.Now;

    IReadOnlyList<CommentReply> _replies = [];
    public IReadOnlyList<CommentReply> Replies
    {
        get => _replies;
        set { if (SetProperty(ref _replies, value ?? [])) OnPropertyChanged(nameof(ReplyCount)); }
    }
    public int ReplyCount => Replies.Count;

    IReadOnlyList<ReviewState> _states = [];
    /// <summary>The review states and check marks set on it, by whom and when.</summary>
    public IReadOnlyList<ReviewState> States
    {
        get => _states;
        set { if (SetProperty(ref _states, value ?? [])) OnPropertyChanged(nameof(ReviewStatus)); }
    }
    /// <summary>The latest review state ("Accepted", "Rejected", "Cancelled", "Completed"); null when none is set.</summary>
    public string? ReviewStatus => States.Where(s => s.State is not ("Marked" or "Unmarked"))
        .OrderBy(s => s.When).LastOrDefault()?.State is { } st && st != "None" ? st : null;
    /// <summary>Whether <paramref name="author"/>'s own check mark is on it.</summary>
    public bool IsMarkedBy(string author) => States.Where(s => s.Author == author && s.State is "Marked" or "Unmarked")
        .OrderBy(s => s.When).LastOrDefault()?.State == "Marked";

    // ---- state in the editor / สถานะในโปรแกรม ----
    string? _layer;
    bool _layerHidden, _unpickable, _isLocked, _isPrintable = true, _isSelected, _isEditing, _isNoteEditing, _isTransient;
    /// <summary>The comment layer it sits on; null for none.</summary>
    public string? Layer { get => _layer; set => SetProperty(ref _layer, value); }
    public bool LayerHidden { get => _layerHidden; set => SetProperty(ref _layerHidden, value); }
    /// <summary>Its layer is locked: listed and shown, but a click does not select it.</summary>
    public bool Unpickable { get => _unpickable; set => SetProperty(ref _unpickable, value); }
    public bool IsLocked { get => _isLocked; set { if (SetProperty(ref _isLocked, value)) OnPropertyChanged(nameof(HoverHelp)); } }
    public bool IsPrintable { get => _isPrintable; set => SetProperty(ref _isPrintable, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    /// <summary>Its words are being typed into on the page.</summary>
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }
    /// <summary>Its note's editor has the keyboard.</summary>
    public bool IsNoteEditing { get => _isNoteEditing; set => SetProperty(ref _isNoteEditing, value); }
    /// <summary>Drawn for a moment (a ghost or a preview): never counted, listed or saved.</summary>
    public bool IsTransient { get => _isTransient; set => SetProperty(ref _isTransient, value); }
    /// <summary>The hint under its hover card; empty when there is none.</summary>
    public string HoverHelp => IsLocked ? Loc.Instance["ann.locked"] : "";

    double _notePopupW = 260, _notePopupH = 180, _notePopupDx, _notePopupDy;
    public double NotePopupW { get => _notePopupW; set => SetProperty(ref _notePopupW, value); }
    public double NotePopupH { get => _notePopupH; set => SetProperty(ref _notePopupH, value); }
    /// <summary>Where the note's popup sits, from the note.</summary>
    public double NotePopupDx { get => _notePopupDx; set => SetProperty(ref _notePopupDx, value); }
    public double NotePopupDy { get => _notePopupDy; set => SetProperty(ref _notePopupDy, value); }
    /// <summary>A readable ink in the note's colour, for text on white.</summary>
    public Brush NoteInkBrush
    {
        get
        {
            // Light colours are darkened until they read on white.
            double l = (0.299 * Color.R + 0.587 * Color.G + 0.114 * Color.B) / 255, k = l > 0.5 ? 0.5 / l : 1;
            var b = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(Color.R * k), (byte)(Color.G * k), (byte)(Color.B * k)));
            b.Freeze();
            return b;
        }
    }

    // ---- stamps and stamp fields / ตรายางและช่องกรอก ----
    string? _stampName, _stampTemplatePath, _imagePath, _stampField, _stampFieldGroup;
    public string? StampName { get => _stampName; set => SetProperty(ref _stampName, value); }
    /// <summary>The fillable stamp it was filled from, to fill it again.</summary>
    public string? StampTemplatePath { get => _stampTemplatePath; set => SetProperty(ref _stampTemplatePath, value); }
    Dictionary<string, string>? _stampValues;
    /// <summary>What the stamp was last filled with.</summary>
    public Dictionary<string, string>? StampValues { get => _stampValues; set => SetProperty(ref _stampValues, value); }
    /// <summary>The picture (PNG, or a PDF stamp) a picture, signature or stamp shows.</summary>
    public string? ImagePath { get => _imagePath; set => SetProperty(ref _imagePath, value); }
    bool _isSignatureMark;
    /// <summary>A signature that marks where it was signed, not a picture of one.</summary>
    public bool IsSignatureMark { get => _isSignatureMark; set => SetProperty(ref _isSignatureMark, value); }
    /// <summary>A designed stamp's field: "date", "name", "text" or "tick"; null for none.</summary>
    public string? StampField { get => _stampField; set => SetProperty(ref _stampField, value); }
    public bool IsStampField => StampField != null;
    string _stampFieldMode = "ask", _stampFieldFormat = "", _stampFieldPrompt = "", _stampFieldMark = "✓";
    /// <summary>"auto", "autoedit" or "ask".</summary>
    public string StampFieldMode { get => _stampFieldMode; set => SetProperty(ref _stampFieldMode, value ?? "ask"); }
    public string StampFieldFormat { get => _stampFieldFormat; set => SetProperty(ref _stampFieldFormat, value ?? ""); }
    public string StampFieldPrompt { get => _stampFieldPrompt; set => SetProperty(ref _stampFieldPrompt, value ?? ""); }
    /// <summary>The question a tick belongs to; ticks of one group answer it together.</summary>
    public string? StampFieldGroup { get => _stampFieldGroup; set => SetProperty(ref _stampFieldGroup, value); }
    bool _stampFieldSingle = true;
    /// <summary>Only one tick of the group may be chosen.</summary>
    public bool StampFieldSingle { get => _stampFieldSingle; set => SetProperty(ref _stampFieldSingle, value); }
    public string StampFieldMark { get => _stampFieldMark; set => SetProperty(ref _stampFieldMark, value ?? "✓"); }

    // ---- takeoff / ถอดปริมาณ ----
    double? _takeoffQuantity;
    string? _takeoffUnit, _takeoffCategory, _takeoffTag, _takeoffSource;
    public double? TakeoffQuantity { get => _takeoffQuantity; set { if (SetProperty(ref _takeoffQuantity, value)) OnPropertyChanged(nameof(IsTakeoff)); } }
    public string? TakeoffUnit { get => _takeoffUnit; set => SetProperty(ref _takeoffUnit, value); }
    /// <summary>One of <see cref="Services.TakeoffCategory.All"/>.</summary>
    public string? TakeoffCategory { get => _takeoffCategory; set => SetProperty(ref _takeoffCategory, value); }
    public string? TakeoffTag { get => _takeoffTag; set => SetProperty(ref _takeoffTag, value); }
    /// <summary>Where the quantity came from: "measure" for one measured on the page.</summary>
    public string? TakeoffSource { get => _takeoffSource; set => SetProperty(ref _takeoffSource, value); }
    /// <summary>It carries a takeoff quantity.</summary>
    public bool IsTakeoff => TakeoffQuantity is not null;

    /// <summary>A text mark on one line band of a selection: highlight, underline or strike.</summary>
    public static Annotation FromTextBand(ToolMode tool, TextSelection.LineRect band, Color color) => new()
    {
        Kind = tool switch
        {
            ToolMode.Underline => AnnotationKind.Underline,
            ToolMode.Strikethrough => AnnotationKind.Strikethrough,
            _ => AnnotationKind.Highlight,
        },
        X = band.X, Y = band.Y, Width = band.Width, Height = band.Height,
        Color = color, StrokeThickness = 0,
    };
}

/// <summary>A connector's end caught on a shape's connection point while drawing.</summary>
public sealed record SnapHit(Annotation Target, ConnectionPoint Point);
