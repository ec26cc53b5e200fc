namespace TorbeNor.Models;

/// <summary>The tool the pointer works with on the pages.</summary>
public enum ToolMode
{
    Hand, SelectComments, EditText,
    Highlight, HighlightFree, HighlightArea, Underline, Strikethrough,
    Rectangle, Ellipse, Cloud, Area, Line, Arrow, Polyline, Connector,
    Note, FreeText, Callout, Signature, Redact, Ink, Erase,
}

/// <summary>What a drag on a selected annotation is changing.</summary>
public enum EditMode
{
    None, Move, Resize, Rotate, LineStart, LineEnd, Bend, CalloutTip, CalloutKnee,
}

/// <summary>What the measure tool draws: a distance, a perimeter or an area.</summary>
public enum MeasureShape { Distance, Perimeter, Area }
