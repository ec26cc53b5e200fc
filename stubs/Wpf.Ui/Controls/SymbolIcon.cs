// Stands in for WPF-UI's Wpf.Ui.Controls.SymbolIcon.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// Shows one <see cref="SymbolRegular"/> as a glyph of the Segoe Fluent Icons font (Segoe MDL2
/// Assets where that is missing), in the inherited text colour and size.
/// </summary>
public sealed class SymbolIcon : TextBlock
{
    /// <summary>Identifies <see cref="Symbol"/>.</summary>
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>An icon that shows nothing until its symbol is set.</summary>
    public SymbolIcon() => FontFamily = IconFont;

    /// <summary>The symbol shown.</summary>
    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    /// <summary>
    /// The glyph for a symbol: each named member's nearest Segoe glyph; a value cast from a
    /// private-use code point is that code point of the font; anything else shows nothing.
    /// </summary>
    private static string Glyph(SymbolRegular symbol) => char.ConvertFromUtf32(symbol switch
    {
        SymbolRegular.AlignHorizontalCenter16 or SymbolRegular.TextAlignCenter24 => 0xE8E3, // AlignCenter
        SymbolRegular.ArrowClockwise24 => 0xE72C, // Refresh
        SymbolRegular.ArrowCounterclockwise24 => 0xE7A7, // Undo
        SymbolRegular.ArrowExportLtr24 => 0xE72D, // Share
        SymbolRegular.ArrowReply24 => 0xE97A, // Reply
        SymbolRegular.ArrowRight12 or SymbolRegular.ArrowRight24 => 0xE72A, // Forward
        SymbolRegular.ArrowSwap24 => 0xE8AB, // Switch
        SymbolRegular.ArrowSync24 => 0xE895, // Sync
        SymbolRegular.Briefcase24 => 0xE821, // Work
        SymbolRegular.Building20 or SymbolRegular.Building24 => 0xEC06, // CityNext
        SymbolRegular.BuildingBank24 => 0xE825, // Bank
        SymbolRegular.Certificate24 or SymbolRegular.CertificateBlockRibbon24 => 0xEB95, // Certificate
        SymbolRegular.Checkmark16 or SymbolRegular.Checkmark24 => 0xE73E, // CheckMark
        SymbolRegular.CheckmarkCircle20 or SymbolRegular.CheckmarkCircle24 => 0xE930, // Completed
        SymbolRegular.ChevronDown24 => 0xE70D, // ChevronDown
        SymbolRegular.ChevronLeft24 => 0xE76B, // ChevronLeft
        SymbolRegular.ChevronRight24 => 0xE76C, // ChevronRight
        SymbolRegular.CircleSmall24 or SymbolRegular.ShapeOrganic24 => 0xEA3A, // CircleRing
        SymbolRegular.ClipboardPaste24 => 0xE77F, // Paste
        SymbolRegular.Clock24 => 0xE917, // Clock
        SymbolRegular.Cloud24 => 0xE753, // Cloud
        SymbolRegular.Color24 or SymbolRegular.Fill24 => 0xE790, // Color
        SymbolRegular.ColumnTriple24 => 0xE8A9, // ViewAll
        SymbolRegular.Comment24 => 0xE90A, // Comment
        SymbolRegular.ContactCard24 => 0xE779, // ContactInfo
        SymbolRegular.ContactCardGroup24 => 0xE716, // People
        SymbolRegular.Copy24 => 0xE8C8, // Copy
        SymbolRegular.CropRotate24 => 0xE7A8, // Crop
        SymbolRegular.CursorClick24 => 0xE7C9, // TouchPointer
        SymbolRegular.Cut24 => 0xE8C6, // Cut
        SymbolRegular.Delete24 => 0xE74D, // Delete
        SymbolRegular.DesktopPulse20 => 0xE7F4, // TVMonitor
        SymbolRegular.Dismiss24 => 0xE711, // Cancel
        SymbolRegular.DocumentHeart24 => 0xEB51, // Heart
        SymbolRegular.DocumentMultiple24 => 0xE8F1, // Library
        SymbolRegular.DocumentTable24 or SymbolRegular.DocumentText24 => 0xE8A5, // Document
        SymbolRegular.DrawShape24 or SymbolRegular.Pen24 => 0xE76D, // InkingTool
        SymbolRegular.Edit24 => 0xE70F, // Edit
        SymbolRegular.Eraser24 => 0xE75C, // EraseTool
        SymbolRegular.ErrorCircle20 or SymbolRegular.ErrorCircle24 => 0xE783, // Error
        SymbolRegular.Eye24 => 0xE890, // View
        SymbolRegular.FlagOff16 => 0xE7C1, // Flag
        SymbolRegular.Globe24 => 0xE774, // Globe
        SymbolRegular.HatGraduation24 => 0xE7BE, // Education
        SymbolRegular.Home24 => 0xE80F, // Home
        SymbolRegular.Info24 => 0xE946, // Info
        SymbolRegular.Key20 => 0xE8D7, // Permissions
        SymbolRegular.LineHorizontal3Arrow24 => 0xE700, // GlobalNavigationButton
        SymbolRegular.LineStyle24 => 0xE738, // Remove
        SymbolRegular.LockClosed24 => 0xE72E, // Lock
        SymbolRegular.LockOpen24 => 0xE785, // Unlock
        SymbolRegular.Map24 or SymbolRegular.PinMap24 => 0xE707, // MapPin
        SymbolRegular.Marker24 => 0xE7E6, // Highlight
        SymbolRegular.MoreHorizontal24 => 0xE712, // More
        SymbolRegular.NoteAdd24 or SymbolRegular.NoteEdit24 => 0xE70B, // QuickNote
        SymbolRegular.Open24 => 0xE8A7, // OpenInNewWindow
        SymbolRegular.PanelRight24 => 0xE90D, // DockRight
        SymbolRegular.PanelTop24 => 0xE90E, // DockBottom
        SymbolRegular.PersonAccounts24 => 0xE77B, // Contact
        SymbolRegular.PhoneLink24 => 0xE8EA, // CellPhone
        SymbolRegular.Question24 => 0xE897, // Help
        SymbolRegular.Rectangle24 => 0xE739, // Checkbox
        SymbolRegular.RectangleLandscape24 or SymbolRegular.Shapes24 => 0xE799, // AspectRatio
        SymbolRegular.Rename24 => 0xE8AC, // Rename
        SymbolRegular.Save24 => 0xE74E, // Save
        SymbolRegular.SelectObject24 => 0xE8B3, // SelectAll
        SymbolRegular.Send24 => 0xE724, // Send
        SymbolRegular.Settings24 => 0xE713, // Settings
        SymbolRegular.ShieldQuestion24 => 0xEA18, // Shield
        SymbolRegular.TabDesktopImage24 => 0xE91B, // Photo
        SymbolRegular.TextAddT24 or SymbolRegular.TextEditStyle24 or SymbolRegular.TextGrammarSettings24 or SymbolRegular.TextStrikethrough24 or SymbolRegular.TextSubscript24 or SymbolRegular.TextSuperscript24 => 0xE8D2, // Font
        SymbolRegular.TextAlignJustify24 or SymbolRegular.TextNumberListLtr24 => 0xEA37, // List
        SymbolRegular.TextAlignLeft24 => 0xE8E4, // AlignLeft
        SymbolRegular.TextAlignRight24 => 0xE8E2, // AlignRight
        SymbolRegular.TextBold24 => 0xE8DD, // Bold
        SymbolRegular.TextBulletListLtr24 => 0xE8FD, // BulletedList
        SymbolRegular.TextColor24 => 0xE8D3, // FontColor
        SymbolRegular.TextIndentDecreaseLtr24 => 0xE290, // DecreaseIndentLegacy
        SymbolRegular.TextIndentIncreaseLtr24 => 0xE291, // IncreaseIndentLegacy
        SymbolRegular.TextItalic24 => 0xE8DB, // Italic
        SymbolRegular.TextUnderline24 or SymbolRegular.TextUnderlineDouble24 => 0xE8DC, // Underline
        SymbolRegular.VehicleCar24 => 0xE804, // Car
        SymbolRegular.Warning24 => 0xE7BA, // Warning
        SymbolRegular.ZoomFit24 => 0xE9A6, // FitPage
        SymbolRegular.ZoomIn24 => 0xE8A3, // ZoomIn
        SymbolRegular.ZoomOut24 => 0xE71F, // ZoomOut
        _ when (int)symbol is >= 0xE000 and <= 0xF8FF => (int)symbol,
        _ => 0x20,
    });
}
