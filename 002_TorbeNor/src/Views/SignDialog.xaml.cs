/*
 * Collects the options for a digital signature and shows a live 520x177 preview of its visible
 * stamp. The constructor loads saved preferences and Digital IDs and fills the controls, then sets
 * _ready so that later control events redraw through UpdatePreview. UpdatePreview builds a
 * SignAppearanceSpec from the controls, renders the bitmap, rebuilds the box and handle overlay,
 * and refreshes the title-bar modified marker. Mouse handlers on the canvas move, resize or rotate
 * element boxes stored as fractions of the canvas size, and each finished drag adds one undo step.
 * Templates are applied to the controls, serialized to JSON to detect unsaved edits, and saved
 * through SignPrefs. Sign_Click copies the control values into the public properties before
 * closing with DialogResult true.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>Visual signature dialog: Digital IDs, signature + logo images
/// (with background removal), an editable on-stamp text area, and opacity sliders.</summary>
public partial class SignDialog
{
    /// <summary>
    /// These results are filled in by Sign_Click (CertifyLevel also by ForbidCertifying) and keep
    /// their defaults until then, so callers read them only after ShowDialog returns true.
    /// </summary>
    public DigitalId? SelectedId { get; private set; }
    public string? Reason { get; private set; }
    public string? Location { get; private set; }
    public string? Contact { get; private set; }
    public string? TsaUrl { get; private set; }
    public bool Visible { get; private set; }
    public string? SignatureImagePath { get; private set; }
    public string? LogoImagePath { get; private set; }
    public double BackgroundOpacityValue { get; private set; }
    public int SigBgRemovalValue { get; private set; }
    public int LogoBgRemovalValue { get; private set; }
    public int CertifyLevel { get; private set; } // 0 approval, 1 no changes, 2 forms, 3 forms+comments
    public SignTextSpec TextSpec { get => _textSpec; }
    /// <summary>
    /// Holds the text look from the last template or text editor dialog; TextNow lays the inline
    /// size and alignment over a clone of it, and Sign_Click stores that combined result back here.
    /// </summary>
    SignTextSpec _textSpec = new();
    /// <summary>
    /// Drag/resize/rotate history of the stamp layout, with
    /// Photoshop/Word keys: Ctrl+Z undo, Ctrl+Y / Ctrl+Shift+Z redo. Restoring
    /// repaints the canvas.
    /// </summary>
    readonly SnapshotHistory<(ElemBox? Sig, ElemBox? Logo, ElemBox? Text)> _layout = new(50);
    /// <summary>
    /// While true, PushLayout records nothing.
    /// </summary>
    bool _restoringLayout;
    /// <summary>
    /// Stays false until the constructor finishes. UpdatePreview and MarkTemplateDirty return early
    /// while it is false, so all the control changes made during setup, the template selection
    /// included, render once at the end instead of on each change.
    /// </summary>
    bool _ready;
    /// <summary>
    /// JSON of the template as last loaded or saved, and empty before any load; MarkTemplateDirty
    /// compares Snapshot() against it.
    /// </summary>
    string _loadedSnapshot = "";

    /// <summary>
    /// Canvas size in WPF units. ElemBox coordinates are fractions of these, so X = 0.5 means 260
    /// units from the left.
    /// </summary>
    const double PW = 520, PH = 177;

    /// <summary>
    /// Records all three boxes, nulls included, as one history entry.
    /// </summary>
    void PushLayout()
    {
        if (!_restoringLayout) _layout.Push((_sigBox, _logoBox, _textBox));
    }

    /// <summary>
    /// CanUndo and CanRedo are checked first, so an empty history makes Ctrl+Z or Ctrl+Y do
    /// nothing.
    /// </summary>
    void UndoLayout() { if (_layout.CanUndo) Restore(_layout.Undo()); }
    void RedoLayout() { if (_layout.CanRedo) Restore(_layout.Redo()); }

    /// <summary>
    /// Assigns all three boxes from the entry and repaints; the selected element id in _sel is
    /// kept.
    /// </summary>
    void Restore((ElemBox? Sig, ElemBox? Logo, ElemBox? Text) at)
    {
        _restoringLayout = true;
        _sigBox = at.Sig;
        _logoBox = at.Logo;
        _textBox = at.Text;
        _restoringLayout = false;
        UpdatePreview();
    }

    /// <summary>
    /// Ctrl+Z (undo), Ctrl+Y / Ctrl+Shift+Z (redo) on the preview. Ignored while
    /// a text box has focus so normal text editing keeps its own undo.
    /// </summary>
    void Layout_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl combinations are handled; other keys pass through untouched.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return;
        // Shift separates Ctrl+Z (undo) from Ctrl+Shift+Z (redo). Setting Handled stops further
        // routing of the key.
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (e.Key == Key.Z && !shift) { UndoLayout(); e.Handled = true; }
        else if (e.Key == Key.Y || (e.Key == Key.Z && shift)) { RedoLayout(); e.Handled = true; }
    }

    /// <summary>Hierarchy actions may forbid further certification for a
    /// certified signature — lock the MDP combo to Approval.</summary>
    public void ForbidCertifying(string why)
    {
        // Index 0 is Approval. Disabling the combo keeps the user from choosing a certification
        // level, and Template_Changed then keeps Approval.
        PermCombo.SelectedIndex = 0;
        PermCombo.IsEnabled = false;
        PermCombo.ToolTip = why;
        // Reset at once so the property reads Approval even before Sign_Click recomputes it from
        // the combo's index.
        CertifyLevel = 0;
    }
    public bool Ltv { get; private set; } = true;
    public double LogoOpacityValue { get; private set; } = 0.2;
    /// <summary>
    /// The tolerance defaults match the 40 that Template_Changed falls back to when a template
    /// stores no tolerance.
    /// </summary>
    public int SigBgToleranceValue { get; private set; } = 40;
    public int LogoBgToleranceValue { get; private set; } = 40;
    public string PreviewLines { get; private set; } = "";
    public ElemBox? SigBoxOut => _sigBox;   // user-placed element rects (null = default)
    public ElemBox? LogoBoxOut => _logoBox;
    public ElemBox? TextBoxOut => _textBox;

    public SignDialog()
    {
        // Control events can fire during InitializeComponent, before _ready is set.
        InitializeComponent();
        ReloadCerts();
        var prefs = SignPrefs.Load();
        ReasonBox.ItemsSource = prefs.Reasons;
        // Falls back to a fixed reason when no reasons are saved.
        ReasonBox.Text = prefs.Reasons.FirstOrDefault() ?? "I approve this document";
        // Re-renders when the reason field loses focus, so a typed reason reaches the stamp text.
        ReasonBox.LostFocus += Field_Changed;
        TemplateCombo.ItemsSource = prefs.Templates;
        // Picks the last-used template by case-insensitive name, otherwise the first template; it
        // is null when none are saved.
        var tpl = prefs.Templates.FirstOrDefault(t =>
                      string.Equals(t.Name, prefs.LastTemplate, StringComparison.OrdinalIgnoreCase))
                  ?? prefs.Templates.FirstOrDefault();
        // The first entry is the auto label. TextNow cannot parse it as a number and maps it to
        // size 0, and SizeLabel maps 0 back to it.
        SizeCombo.Items.Add(Loc.Instance["st.size.auto"]);   // font size presets
        foreach (double p in new[] { 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24 })
            SizeCombo.Items.Add(p.ToString());
        SizeCombo.Text = Loc.Instance["st.size.auto"];
        // Raises Template_Changed, which fills the controls and sets _loadedSnapshot; its
        // UpdatePreview returns early because _ready is still false.
        if (tpl != null) TemplateCombo.SelectedItem = tpl;  // applies layout + text
        _ready = true;
        UpdatePreview();
    }

    /// <summary>
    /// Truncates rather than rounds: 10.5 shows as "10", and 0 or less shows the auto label.
    /// </summary>
    static string SizeLabel(double pt) => pt > 0 ? ((int)pt).ToString() : Loc.Instance["st.size.auto"];

    void Dialog_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Keep the dialog within the work area, with a small margin, when its
        // content is taller than the screen.
        var wa = SystemParameters.WorkArea;
        // Leaves a 20-unit margin at both the top and the bottom. For example, a 1040-high work
        // area allows at most 1000, placed 20 below the work-area top.
        double max = wa.Height - 40;
        if (ActualHeight > max)
        {
            // Switches to manual sizing so that the explicit Height is kept.
            SizeToContent = System.Windows.SizeToContent.Manual;
            Height = max;
            Top = wa.Top + 20;
        }
    }

    void ReloadCerts()
    {
        // Selects the first ID only when nothing is selected. Callers that want a particular ID
        // search CertCombo.Items afterwards.
        var ids = DigitalIdService.List();
        CertCombo.ItemsSource = ids;
        if (ids.Count > 0 && CertCombo.SelectedIndex < 0) CertCombo.SelectedIndex = 0;
    }

    void Field_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // The tolerance rows are enabled only for a removal mode above index 0. The null checks
        // cover events raised while InitializeComponent has not yet created these controls.
        if (SigBgTolRow != null) SigBgTolRow.IsEnabled = SigBgCombo.SelectedIndex > 0;
        if (LogoBgTolRow != null) LogoBgTolRow.IsEnabled = LogoBgCombo.SelectedIndex > 0;
        UpdatePreview();
    }

    /// <summary>
    /// Every slider move redraws the preview.
    /// </summary>
    void Slider_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) => UpdatePreview();

    /// <summary>Current text look (family, size, color) from the inline controls.</summary>
    SignTextSpec TextNow()
    {
        // Works on a clone, so the inline values never change _textSpec itself.
        var t = _textSpec.Clone();
        // A positive number such as "12" gives 12. The auto label, other non-numeric text or a
        // value of 0 or less gives 0, which means auto.
        t.FontSize = double.TryParse(SizeCombo?.Text, out double s) && s > 0 ? s : 0;
        // A missing control, or a combo with no selection (-1), gives 0.
        t.Align = Math.Max(0, AlignCombo?.SelectedIndex ?? 0);
        return t;
    }

    SignAppearanceSpec SpecNow()
    {
        // TextNow is computed once, so the built markup text and the font arguments passed
        // separately always agree.
        var ts = TextNow();
        // Blank image paths become null through Nn, and an unselected combo (-1) becomes 0.
        return new SignAppearanceSpec(
            Nn(SigImgBox.Text), Nn(LogoBox.Text), LogoOpacity.Value, BgOpacity.Value,
            SignText.Build(ts, FactsNow()), // full markup text
            Math.Max(0, SigBgCombo.SelectedIndex), Math.Max(0, LogoBgCombo.SelectedIndex),
            (int)SigBgTol.Value, (int)LogoBgTol.Value,
            _sigBox, _logoBox, _textBox, ts.FontFamily, ts.FontSize, ts.ColorHex, ts.Align);
    }

    void UpdatePreview()
    {
        if (!_ready) return;
        var spec = SpecNow();
        // Canvas is 520x177 (drawing). On the WPF canvas logical units == drawing
        // coordinates, which the box overlays reuse directly.
        PreviewImage.Source = SignAppearance.RenderBitmap((int)PW, (int)PH, spec, true);
        // The overlay and the title marker follow every render, so both reflect the values just
        // rendered.
        RebuildOverlay(spec);
        MarkTemplateDirty();
    }

    // --- Element layout boxes (element selection & move/resize) ---
    ElemBox? _sigBox, _logoBox, _textBox;   // null = default layout
    string _sel = "";                       // selected element id

    /// <summary>
    /// Any id other than "logo" or "sig", "text" included, maps to the text element; SetBox uses
    /// the same fallback.
    /// </summary>
    static ElemBox EffBox(SignAppearanceSpec s, string id) => id switch
    {
        "logo" => s.EffLogo,
        "sig" => s.EffSig,
        _ => s.EffText,
    };

    void SetBox(string id, ElemBox b)
    {
        switch (id) { case "logo": _logoBox = b; break; case "sig": _sigBox = b; break; default: _textBox = b; break; }
    }

    /// <summary>
    /// Lists only the elements that draw something. Text counts when the built text is not blank.
    /// </summary>
    IEnumerable<string> PresentElems(SignAppearanceSpec s)
    {
        if (s.HasLogo) yield return "logo";
        if (s.HasSig) yield return "sig";
        if (!string.IsNullOrWhiteSpace(s.Text)) yield return "text";
    }

    void RebuildOverlay(SignAppearanceSpec spec)
    {
        // Rebuilt from scratch on every render, so handle positions always follow the current
        // boxes.
        LayoutCanvas.Children.Clear();
        foreach (var id in PresentElems(spec))
        {
            var b = EffBox(spec, id);
            // Scales fractions to canvas units, with at least 8 units per side so that a tiny box
            // stays clickable. For example, W = 0.01 gives 5.2, which is raised to 8.
            var r = new Rect(b.X * PW, b.Y * PH, Math.Max(8, b.W * PW), Math.Max(8, b.H * PH));
            // The selected element gets a thicker, denser dash and full opacity; the others are
            // drawn fainter.
            bool sel = id == _sel;
            var rect = new System.Windows.Shapes.Rectangle
            {
                Width = r.Width, Height = r.Height, Tag = id,
                Fill = System.Windows.Media.Brushes.Transparent,
                Stroke = SelBlue, StrokeThickness = sel ? 1.5 : 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection(sel ? new double[] { 3, 2 } : new double[] { 2, 3 }),
                Opacity = sel ? 1 : 0.7,
                RenderTransformOrigin = new System.Windows.Point(.5, .5),
                RenderTransform = new System.Windows.Media.RotateTransform(b.Rotation),
            };
            System.Windows.Controls.Canvas.SetLeft(rect, r.X);
            System.Windows.Controls.Canvas.SetTop(rect, r.Y);
            LayoutCanvas.Children.Add(rect);
            if (sel)
            {
                // The centre of the unrotated rectangle is also the pivot of its RotateTransform.
                double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                // handles ride the rotated box with the same rotation math
                foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                {
                    // Each corner is its half-size offset, such as (+w/2, +h/2) for bottom-right,
                    // rotated with the box. The tag carries the id and the signs for
                    // Layout_MouseDown, and sx*sy > 0 picks the NW-SE cursor.
                    var
                     off = Rot(sx * r.Width / 2, sy * r.Height / 2, b.Rotation);
                    AddHandle(cx + off.X, cy + off.Y, $"corner:{id}:{sx}:{sy}",
                        sx * sy > 0 ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW);
                }
                // Places the round rotate handle 20 units beyond the top edge, turned with the
                // box.
                var top = Rot(0, -r.Height / 2 - 20, b.Rotation);
                AddHandle(cx + top.X, cy + top.Y, "rotate:" + id, System.Windows.Input.Cursors.Hand, round: true);
            }
        }
    }

    // 2D rotation helper (degrees, clockwise in screen space)
    static System.Windows.Point Rot(double vx, double vy, double deg)
    {
        // Standard rotation matrix; because screen y grows downward, positive angles turn
        // clockwise. For example, Rot(1, 0, 90) gives (0, 1), pointing down.
        double r = deg * Math.PI / 180, cs = Math.Cos(r), sn = Math.Sin(r);
        return new System.Windows.Point(vx * cs - vy * sn, vx * sn + vy * cs);
    }

    void AddHandle(double cx, double cy, string tag, System.Windows.Input.Cursor cursor, bool round = false)
    {
        // A 10x10 handle is centred on the point by the -5 offsets below.
        var h = new System.Windows.Controls.Border
        {
            Width = 10, Height = 10, Tag = tag, Cursor = cursor,
            CornerRadius = new System.Windows.CornerRadius(round ? 5 : 1),
            Background = round ? SelBlue : System.Windows.Media.Brushes.White,
            BorderBrush = SelBlue, BorderThickness = new System.Windows.Thickness(1.5),
        };
        System.Windows.Controls.Canvas.SetLeft(h, cx - 5);
        System.Windows.Controls.Canvas.SetTop(h, cy - 5);
        LayoutCanvas.Children.Add(h);
    }

    // drag state
    string _dragMode = ""; // "" | "move" | "resize" | "rotate"
    /// <summary>
    /// The id of the element being dragged.
    /// </summary>
    string _dragId = "";
    /// <summary>
    /// Corner signs of ±1 parsed from the handle tag; they pick which edges move in a resize.
    /// </summary>
    int _cornerX, _cornerY;
    System.Windows.Point _dragStart;
    /// <summary>
    /// The box as it was at mouse-down; each move is computed from it and the start point, so
    /// deltas never accumulate.
    /// </summary>
    ElemBox _dragStartBox = new(0, 0, 1, 1);

    void Layout_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Rectangles carry a plain id such as "sig", and handles carry "corner:id:sx:sy" or
        // "rotate:id". A hit with no string tag deselects.
        var tag = (e.OriginalSource as System.Windows.FrameworkElement)?.Tag as string;
        var spec = SpecNow();
        _dragStart = e.GetPosition(LayoutCanvas);
        // Redraws only when something was selected, to remove its handles.
        if (tag == null) { if (_sel != "") { _sel = ""; UpdatePreview(); } return; }
        var parts = tag.Split(':');
        // Handle tags hold the id in parts[1]; a plain rectangle tag is the id itself.
        _dragId = parts.Length >= 2 ? parts[1] : parts[0];
        _dragStartBox = EffBox(spec, _dragId);
        if (parts[0] == "corner") { _dragMode = "resize"; _cornerX = int.Parse(parts[2]); _cornerY = int.Parse(parts[3]); }
        else if (parts[0] == "rotate") _dragMode = "rotate";
        else _dragMode = "move";
        // Selecting redraws so the handles appear; a click on the already selected box skips the
        // redraw.
        if (_sel != _dragId) { _sel = _dragId; UpdatePreview(); }
        // Capture keeps MouseMove and MouseUp coming to the canvas when the pointer leaves it
        // mid-drag.
        LayoutCanvas.CaptureMouse();
        e.Handled = true;
    }

    void Layout_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_dragMode == "") return;
        var p = e.GetPosition(LayoutCanvas);
        // The delta as a fraction of the canvas: 52 units to the right gives dx = 0.1.
        double dx = (p.X - _dragStart.X) / PW, dy = (p.Y - _dragStart.Y) / PH;
        var b0 = _dragStartBox;
        ElemBox nb = b0;
        if (_dragMode == "move")
        {
            // Clamp01 keeps the box on the canvas: with W = 0.3, X + dx = 0.9 is held to 0.7.
            nb = b0 with { X = Clamp01(b0.X + dx, b0.W), Y = Clamp01(b0.Y + dy, b0.H) };
        }
        else if (_dragMode == "resize")
        {
            // Resize in the box's own rotated frame: work in unrotated space and
            // keep the OPPOSITE corner fixed.
            double rot = b0.Rotation;
            // Works in canvas units, because rotation is only correct with equal x and y scales.
            double w0s = b0.W * PW, h0s = b0.H * PH;
            double cxo = (b0.X + b0.W / 2) * PW, cyo = (b0.Y + b0.H / 2) * PH;

            // drag delta in the pre-rotation frame
            var d = Rot(p.X - _dragStart.X, p.Y - _dragStart.Y, -rot);
            // The corner sign sets the direction: for a right corner (+1), moving right widens,
            // and for a left corner (-1), moving left widens. Each side is at least 10 units.
            double wn = Math.Max(10, w0s + _cornerX * d.X);
            double hn = Math.Max(10, h0s + _cornerY * d.Y);

            // The opposite corner's fixed world position; the new centre keeps it.
            var off0 = Rot(-_cornerX * w0s / 2, -_cornerY * h0s / 2, rot);
            double cxw = cxo + off0.X, cyw = cyo + off0.Y;
            var offN = Rot(-_cornerX * wn / 2, -_cornerY * hn / 2, rot);
            double cxn = cxw - offN.X, cyn = cyw - offN.Y;

            // Converted back to fractions; the rotation is unchanged.
            nb = new ElemBox((cxn - wn / 2) / PW, (cyn - hn / 2) / PH, wn / PW, hn / PH, rot);
        }
        else if (_dragMode == "rotate")
        {
            // The box centre in canvas units is the pivot.
            double cxs = (b0.X + b0.W / 2) * PW, cys = (b0.Y + b0.H / 2) * PH;
            // Atan2 measures from the +x axis, and adding 90 makes a pointer straight above the
            // centre read 0°. A pointer straight to the right reads 90°.
            double deg = Math.Atan2(p.Y - cys, p.X - cxs) * 180 / Math.PI + 90;
            // For example, 47° becomes 45° and 48° becomes 50°.
            deg = Math.Round(deg / 5) * 5; // snap 5°
            nb = b0 with { Rotation = deg };
        }
        // Updates live on every move; the history entry waits for mouse-up.
        SetBox(_dragId, nb);
        UpdatePreview();
    }

    void Layout_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Read before the reset, so a plain click without a drag mode adds no history.
        bool dragged = _dragMode != "";
        _dragMode = "";
        LayoutCanvas.ReleaseMouseCapture();
        if (dragged) PushLayout(); // one history step per finished drag/resize/rotate
    }

    /// <summary>
    /// The Math.Max keeps the upper bound at 0 or more when size exceeds 1, since Math.Clamp throws
    /// when min is greater than max.
    /// </summary>
    static double Clamp01(double v, double size) => Math.Clamp(v, 0, Math.Max(0, 1 - size));
    void ResetLayout_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Null boxes bring back the default layout, and the reset is pushed as an undoable step.
        _sigBox = _logoBox = _textBox = null; _sel = "";
        UpdatePreview();
        PushLayout();
    }

    /// <summary>
    /// Produces the same text the preview renders; Sign_Click stores it in PreviewLines.
    /// </summary>
    string BuildLines() => SignText.Build(TextNow(), FactsNow());

    SignFacts FactsNow()
    {
        var i = CertCombo.SelectedItem as DigitalId;
        var cert = i?.Certificate;
        // Prefers the certificate's simple name, then the ID's display name, then a placeholder;
        // the subject line uses the same order.
        string name = cert != null
            ? cert.GetNameInfo(X509NameType.SimpleName, false)
            : i?.DisplayName ?? "(certificate)";
        string dn = cert?.Subject ?? i?.Subject ?? "(from your certificate)";
        // Uses the current local time and the entry assembly's three-part version, or "" when
        // unavailable.
        return new SignFacts(name, dn, Nn(ReasonBox.Text), Nn(LocationBox.Text), Nn(ContactBox.Text),
            DateTime.Now,
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "");
    }

    void EditText_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The editor starts from the current inline values; cancelling changes nothing.
        var dlg = new SignTextDialog(TextNow(), FactsNow()) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        _textSpec = dlg.Result;
        // Syncs the inline controls to the edited spec so that TextNow reproduces it; alignment is
        // clamped to 0–2.
        SizeCombo.Text = SizeLabel(_textSpec.FontSize);
        AlignCombo.SelectedIndex = Math.Clamp(_textSpec.Align, 0, 2);
        UpdatePreview();
    }

    void Template_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores a cleared selection (null) and any item that is not a template.
        if (TemplateCombo.SelectedItem is not SignTemplate t) return;
        _sigBox = t.SigBox; _logoBox = t.LogoBox; _textBox = t.TextBox; _sel = "";
        _layout.Clear(); PushLayout(); // a template replaces the layout — new history
        // A template with no text spec starts from a default one.
        _textSpec = t.Text ?? new SignTextSpec();
        SizeCombo.Text = SizeLabel(_textSpec.FontSize);
        AlignCombo.SelectedIndex = Math.Clamp(_textSpec.Align, 0, 2);
        SigImgBox.Text = t.SignatureImagePath ?? "";
        LogoBox.Text = t.LogoImagePath ?? "";
        LogoOpacity.Value = t.LogoOpacity;
        BgOpacity.Value = t.BackgroundOpacity;
        // Stored indexes are clamped into the combos' ranges.
        SigBgCombo.SelectedIndex = Math.Clamp(t.SigBgRemoval, 0, 2);
        LogoBgCombo.SelectedIndex = Math.Clamp(t.LogoBgRemoval, 0, 2);
        // A tolerance of 0 or less falls back to 40.
        SigBgTol.Value = t.SigBgTolerance > 0 ? t.SigBgTolerance : 40;
        LogoBgTol.Value = t.LogoBgTolerance > 0 ? t.LogoBgTolerance : 40;
        VisibleChk.IsChecked = t.Visible;
        // Reason and TSA URL are replaced only by non-blank template values, while location and
        // contact are always overwritten.
        if (!string.IsNullOrWhiteSpace(t.Reason)) ReasonBox.Text = t.Reason;
        LocationBox.Text = t.Location ?? "";
        ContactBox.Text = t.Contact ?? "";
        if (!string.IsNullOrWhiteSpace(t.TsaUrl)) TsUrl.Text = t.TsaUrl;
        // A template without these flags turns timestamping and LTV on.
        TsChk.IsChecked = t.Timestamp ?? true;
        LtvChk.IsChecked = t.Ltv ?? true;
        // Once ForbidCertifying has disabled the combo, the template's level is ignored and
        // Approval stays.
        PermCombo.SelectedIndex = PermCombo.IsEnabled ? Math.Clamp(t.CertifyLevel, 0, 3) : 0;
        // If no listed ID has the stored key, the current certificate selection is kept.
        if (!string.IsNullOrEmpty(t.CertKey))
        {
            foreach (var it in CertCombo.Items)
                if (it is DigitalId dg && dg.Key == t.CertKey) { CertCombo.SelectedItem = it; break; }
        }
        // Remember as the last used template and refresh the preview.
        SignPrefs.SetLastTemplate(t.Name);
        UpdatePreview();
        // Taken after every control is set, so it becomes the clean baseline and the marker clears
        // on the next line.
        _loadedSnapshot = Snapshot();
        MarkTemplateDirty();
    }

    void SaveTemplate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Save overwrites the selected template under its own name and prompts only when none is
        // selected.
        if (TemplateCombo.SelectedItem is SignTemplate cur) { PersistTemplate(cur.Name); return; }
        var name = SoldadexDialog.Prompt("Save template", "Template name:", "My signature", false);
        if (!string.IsNullOrWhiteSpace(name)) PersistTemplate(name.Trim());
    }

    void SaveAsTemplate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var current = TemplateCombo.SelectedItem as SignTemplate;
        // Save As always prompts, offering the current template's name as the default.
        var name = SoldadexDialog.Prompt("Save as new template", "Template name:", current != null ? current.Name : "My signature", false);
        if (!string.IsNullOrWhiteSpace(name)) PersistTemplate(name.Trim());
    }

    void PersistTemplate(string name)
    {
        SignPrefs.SaveTemplate(BuildTemplate(name));
        // Reloads the saved list and reselects the template by case-insensitive name, then resets
        // the baseline so that the modified marker clears.
        var tpls = SignPrefs.Load().Templates;
        TemplateCombo.ItemsSource = tpls;
        TemplateCombo.SelectedItem = tpls.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        _loadedSnapshot = Snapshot();
        MarkTemplateDirty();
        SoldadexDialog.Info(Loc.Instance["dlg.templates"], $"Saved template '{name}'.");
    }

    SignTemplate BuildTemplate(string name)
    {
        // Reads every control. Snapshot calls it too, so any field here counts toward the
        // unsaved-changes check.
        var cert = CertCombo.SelectedItem as DigitalId;
        return new SignTemplate
        {
            Name = name,
            CertKey = cert?.Key,
            CertDisplay = cert?.DisplayName,
            Visible = VisibleChk.IsChecked == true,
            SignatureImagePath = Nn(SigImgBox.Text),
            LogoImagePath = Nn(LogoBox.Text),
            LogoOpacity = LogoOpacity.Value,
            BackgroundOpacity = BgOpacity.Value,
            SigBgRemoval = Math.Max(0, SigBgCombo.SelectedIndex),
            LogoBgRemoval = Math.Max(0, LogoBgCombo.SelectedIndex),
            SigBgTolerance = (int)SigBgTol.Value,
            LogoBgTolerance = (int)LogoBgTol.Value,
            SigBox = _sigBox, LogoBox = _logoBox, TextBox = _textBox,
            Text = TextNow(), // font / size / colors / alignment from the inline controls
            Reason = Nn(ReasonBox.Text),
            Location = Nn(LocationBox.Text),
            Contact = Nn(ContactBox.Text),
            TsaUrl = TsChk.IsChecked == true ? Nn(TsUrl.Text) : null,
            Timestamp = TsChk.IsChecked == true,
            Ltv = LtvChk.IsChecked == true,
            CertifyLevel = Math.Clamp(PermCombo.SelectedIndex, 0, 3),
        };
    }

    void SaveReason_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Blank reasons are not saved. The typed text is put back after ItemsSource is replaced,
        // because replacing the source can change an editable combo's text.
        if (!string.IsNullOrWhiteSpace(ReasonBox.Text))
        {
            SignPrefs.AddReason(ReasonBox.Text.Trim());
            var keep = ReasonBox.Text;
            ReasonBox.ItemsSource = SignPrefs.Load().Reasons;
            ReasonBox.Text = keep;
        }
    }

    void DeleteReason_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // After confirmation, the field shows the first remaining reason, or nothing.
        var cur = ReasonBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(cur)) return;
        if (!SoldadexDialog.Confirm(Loc.Instance["dlg.removereason"], string.Format(Loc.Instance["msg.removereason"], cur))) return;
        SignPrefs.RemoveReason(cur);
        var rem = SignPrefs.Load().Reasons;
        ReasonBox.ItemsSource = rem;
        ReasonBox.Text = rem.FirstOrDefault() ?? "";
        UpdatePreview();
    }

    void AddPfx_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Certificate (*.pfx;*.p12)|*.pfx;*.p12|All files (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        // The callback asks for the password only when the service calls it; afterwards the new
        // entry is found by its file path.
        DigitalIdService.AddFileAsking(dlg.FileName, () =>
            SoldadexDialog.Prompt("Digital ID", $"Password for {Path.GetFileName(dlg.FileName)} (leave blank to skip):", "", mask: true));
        ReloadCerts();
        foreach (var it in CertCombo.Items)
            if (it is DigitalId d && d.PfxPath == dlg.FileName) { CertCombo.SelectedItem = it; break; }
    }

    /// <summary>
    /// Removes the selected Digital ID after an explicit confirmation:
    /// a file reference is only unlinked from torbeNor (the .pfx stays on disk);
    /// a Windows certificate is genuinely deleted from its store.
    /// </summary>
    void RemoveId_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (CertCombo.SelectedItem is not DigitalId id)
        {
            SoldadexDialog.Info(Loc.Instance["dlg.digitalid"], "Select a Digital ID to remove first.");
            return;
        }

        // The wording depends on IsFile, because removing a file entry and removing a store
        // certificate differ.
        string what = id.IsFile
            ? $"Remove '{id.DisplayName}' from the list?\n\nThe .pfx file stays on disk — this only unlinks it from torbeNor."
            : $"Permanently delete the Digital ID '{id.DisplayName}' from your Windows certificate store?\n\nThis cannot be undone.";
        if (!SoldadexDialog.Confirm(Loc.Instance["dlg.digitalid"], what)) return;

        if (DigitalIdService.Remove(id))
        {
            // Clearing the selection lets ReloadCerts pick the first remaining ID.
            CertCombo.SelectedIndex = -1; // detach the row being removed
            ReloadCerts();
        }
        else SoldadexDialog.Error(Loc.Instance["dlg.digitalid"],
            "Could not remove this Digital ID.", null);
    }

    void Trust_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var loc = Loc.Instance;
        var id = CertCombo.SelectedItem as DigitalId;
        if (id == null) { SoldadexDialog.Info(loc["trust.title"], loc["sign.err.noid"]); return; }
        // Loading may ask for the password; a null result ends quietly.
        var cert = DigitalIdService.Load(id, () =>
            SoldadexDialog.Prompt("Digital ID", $"Password for {id.DisplayName}:", "", mask: true));
        if (cert == null) return;
        new TrustIdDialog(cert) { Owner = this }.ShowDialog();
    }

    void CreateId_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new CreateIdDialog { Owner = this };
        // A cancelled dialog or no created ID leaves the list as it is.
        if (dlg.ShowDialog() != true || dlg.Created == null) return;
        ReloadCerts();
        // Select the newly created identity
        foreach (var it in CertCombo.Items)
            if (it is DigitalId d && d.Key == dlg.Created.Key) { CertCombo.SelectedItem = it; break; }
        SoldadexDialog.Info(Loc.Instance["dlg.digitalid"],
            $"Created Digital ID '{dlg.Created.DisplayName}'.\nStored in: {dlg.Created.Store}.");
    }

    void BrowseSig_Click(object sender, System.Windows.RoutedEventArgs e) => Pick(SigImgBox);
    void BrowseLogo_Click(object sender, System.Windows.RoutedEventArgs e) => Pick(LogoBox);
    static void Pick(Wpf.Ui.Controls.TextBox box)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        // Only the path text is set; the image itself is read when the appearance is rendered.
        if (d.ShowDialog() == true) box.Text = d.FileName;
    }

    void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }

    void Sign_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var id = CertCombo.SelectedItem as DigitalId;
        // A Digital ID is the only required choice; every other field may be empty.
        if (id == null) { SoldadexDialog.Error(Loc.Instance["sign.title"], Loc.Instance["sign.err.noid"], null); return; }
        SelectedId = id;
        Reason = Nn(ReasonBox.Text);
        Location = Nn(LocationBox.Text);
        Contact = Nn(ContactBox.Text);
        TsaUrl = TsChk.IsChecked == true ? Nn(TsUrl.Text) : null;
        Ltv = LtvChk.IsChecked == true;
        Visible = VisibleChk.IsChecked == true;
        SignatureImagePath = Nn(SigImgBox.Text);
        LogoImagePath = Nn(LogoBox.Text);
        LogoOpacityValue = LogoOpacity.Value;
        BackgroundOpacityValue = BgOpacity.Value;
        // Unselected combos (-1) clamp to 0, the same as in SpecNow.
        SigBgRemovalValue = Math.Clamp(SigBgCombo.SelectedIndex, 0, 2);
        LogoBgRemovalValue = Math.Clamp(LogoBgCombo.SelectedIndex, 0, 2);
        SigBgToleranceValue = (int)SigBgTol.Value;
        LogoBgToleranceValue = (int)LogoBgTol.Value;
        CertifyLevel = Math.Clamp(PermCombo.SelectedIndex, 0, 3);
        // Stores the look with the inline size and alignment, so TextSpec matches what was
        // previewed.
        _textSpec = TextNow();
        PreviewLines = BuildLines();
        // Each signing adds the reason used to the saved reasons.
        if (Reason != null) SignPrefs.AddReason(Reason);
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e) => base.OnClosed(e);

    /// <summary>
    /// Blank or whitespace-only text becomes null, and other text is trimmed: "  Paris " gives
    /// "Paris".
    /// </summary>
    static string? Nn(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// One brush parsed once and shared by the overlay rectangles and handles.
    /// </summary>
    static readonly System.Windows.Media.SolidColorBrush SelBlue =
        (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#3B82F6")!;

    /// <summary>
    /// The title bar shows a "modified" marker whenever the dialog's content
    /// no longer matches the loaded template ("unsaved changes"); the marker clears
    /// again when the user's edits match the template (or save it).
    /// </summary>
    void MarkTemplateDirty()
    {
        // Without a selected template there is no baseline, so the title stays plain.
        if (!_ready || TitleBarCtl == null) return;
        bool dirty = TemplateCombo.SelectedItem is SignTemplate && Snapshot() != _loadedSnapshot;
        string baseTitle = TorbeNor.Mvvm.Loc.Instance["sign.title"];
        TitleBarCtl.Title = dirty ? baseTitle + "    " + TorbeNor.Mvvm.Loc.Instance["sign.tmplmodified"] : baseTitle;
    }

    string Snapshot()
    {
        // Serializes the same data BuildTemplate saves, with an empty name so the name never
        // counts as a change; on a serializer exception it returns "".
        try { return System.Text.Json.JsonSerializer.Serialize(BuildTemplate("")); }
        catch { return ""; }
    }
}
