/*
 * Keeps a sticky-note popup in step with one Annotation: the header shows the author, title and
 * review status, the footer shows the mark, the lock and the replies, and a formatting bar drives
 * the rich text editor below them. The annotation comes from the DataContext. Attach subscribes to
 * its PropertyChanged so header and footer redraw when it changes. Formatting flows both ways: the
 * editor's FormatChanged and focus refresh the bar through SyncBar, and the _syncing flag stops
 * the bar's own change handlers from writing those values back; bar clicks apply formatting and
 * then refocus the editor. Lock, mark, menus and replies go through the MainWindow that holds the
 * popup, and dragging the header or the grip writes the offset and size onto the annotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace TorbeNor.Views
{
    /// <summary>sticky note popup — header, rich text area, footer</summary>
    public partial class NotePopup : UserControl
    {
        /// <summary>bar: size, bold italic underline strikethrough superscript subscript,
        /// colour, alignment, bullets, numbering, indents, paragraph</summary>
        static readonly double[] Sizes = { 8, 9, 10, 11, 12, 13, 14, 16, 18, 20, 24, 28, 32, 36, 48, 72 };
        /// <summary>
        /// line spacing factors offered as toggle buttons in the paragraph popup; FillParaFields
        /// checks the one within 0.01 of the paragraph's spacing
        /// </summary>
        static readonly double[] Spacings = { 1, 1.15, 1.5, 2 };
        /// <summary>
        /// font family names, built on the first editor focus and, being static, shared by every
        /// popup; SyncBar selects a family in the box only when it is in this list
        /// </summary>
        static List<string>? _families;

        /// <summary>
        /// the annotation shown now; only this one carries our PropertyChanged handler
        /// </summary>
        Annotation? _note;
        /// <summary>
        /// true while SyncBar writes into the bar, so the size and font handlers ignore those
        /// writes instead of applying them back to the text
        /// </summary>
        bool _syncing;

        /// <summary>
        /// Attach runs on DataContextChanged and Loaded with the annotation, and on Unloaded with
        /// null, so the handler comes off when the popup leaves the tree and goes back on when it
        /// returns
        /// </summary>
        public NotePopup()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => Attach(DataContext as Annotation);
            Unloaded += (_, _) => Attach(null);
            Loaded += (_, _) => Attach(DataContext as Annotation);
            // the bar follows every format change of the editor
            Editor.FormatChanged += (_, _) => SyncBar();
            // invariant strings, so ApplySize, which parses with the invariant culture, reads a
            // picked entry back exactly
            SizeBox.ItemsSource = Sizes.Select(s => s.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
            foreach (var c in MainWindow.Palette)
            {
                // each palette entry is parsed as a colour string; the Color rides in Tag for
                // Swatch_Click
                var colour = (Color)ColorConverter.ConvertFromString(c);
                // not focusable, so clicking a swatch leaves keyboard focus and the selection in
                // the editor; the spacing buttons below do the same
                var swatch = new Button
                {
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(2),
                    Focusable = false,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = colour,
                    Template = SwatchTemplate(colour),
                };
                swatch.Click += Swatch_Click;
                Swatches.Children.Add(swatch);
            }
            foreach (var s in Spacings)
            {
                // label from the factor, e.g. 1.15 gives "1.15×" and 2 gives "2×"; the factor
                // itself stays in Tag
                var spacing = new ToggleButton
                {
                    Content = s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "×",
                    Tag = s,
                    MinWidth = 44,
                    Height = 28,
                    Margin = new Thickness(2, 0, 0, 0),
                    Focusable = false,
                };
                spacing.Click += Spacing_Click;
                SpacingButtons.Children.Add(spacing);
            }
        }

        /// <summary>
        /// gives the swatch button a plain look: a rounded border filled with the colour and a
        /// faint translucent black outline, with no content or hover states
        /// </summary>
        static ControlTemplate SwatchTemplate(Color c)
        {
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(c));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)));
            t.VisualTree = border;
            return t;
        }

        /// <summary>
        /// moves the PropertyChanged subscription from the old annotation to the new; the same
        /// reference returns early, so repeated Loaded and DataContextChanged calls never subscribe
        /// twice
        /// </summary>
        void Attach(Annotation? a)
        {
            if (ReferenceEquals(a, _note)) return;
            if (_note != null) _note.PropertyChanged -= Note_PropertyChanged;
            _note = a;
            if (a != null) a.PropertyChanged += Note_PropertyChanged;
            // with null, ShowWhoAndFooter returns at once and the header keeps its last text
            ShowWhoAndFooter();
        }

        /// <summary>the properties that change the header or the footer:
        /// replies, states, review status, author, lock and subject</summary>
        void Note_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // other properties, such as size or offset, leave the header and footer alone
            if (e.PropertyName is nameof(Annotation.Replies) or nameof(Annotation.ReplyCount)
                or nameof(Annotation.States) or nameof(Annotation.ReviewStatus)
                or nameof(Annotation.ForeignAuthor) or nameof(Annotation.IsLocked)
                or nameof(Annotation.ForeignSubject)) ShowWhoAndFooter();
        }

        /// <summary>the header: author name, initials and badge colour, and the title;
        /// the footer: review status, mark, lock and replies. Without a foreign author
        /// the own name is shown.</summary>
        void ShowWhoAndFooter()
        {
            if (_note is not { } a) return;
            // a blank foreign author falls back to the own identity name, so a note made here
            // shows its local author
            var name = (string.IsNullOrWhiteSpace(a.ForeignAuthor) ? IdentityService.AuthorName : a.ForeignAuthor).Trim();
            AuthorName.Text = name;
            // while the title box is open for editing, the heading text underneath is not
            // overwritten
            if (TitleBox.Visibility != Visibility.Visible)
                TitleText.Text = string.IsNullOrWhiteSpace(a.ForeignSubject) ? Mvvm.Loc.Instance["lbl.stickynote"] : a.ForeignSubject;
            // an empty name shows "?" and hides the coloured dot
            AuthorInitials.Text = name.Length > 0 ? MainWindow.Initials(name) : "?";
            AuthorDot.Background = new SolidColorBrush(MainWindow.BadgeColour(name));
            AuthorDot.Visibility = name.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // review status: a set status shows its name on the status colour;
            // without one, the chip keeps its outline and the note's ink
            if (a.ReviewStatus is { } st)
            {
                // the label key comes from the lowercased status, e.g. "Accepted" reads
                // "rv.accepted"
                StatusText.Text = Mvvm.Loc.Instance["rv." + st.ToLowerInvariant()];
                StatusChip.Background = new SolidColorBrush(ReplyBadgeLayer.ColourOf(a));
                StatusChip.BorderThickness = new Thickness(0);
                StatusText.Foreground = Brushes.White;
                StatusArrow.Foreground = Brushes.White;
            }
            else
            {
                StatusText.Text = Mvvm.Loc.Instance["rv.status"];
                // clearing the local value lets the style's background come back
                StatusChip.ClearValue(Border.BackgroundProperty);
                StatusChip.BorderThickness = new Thickness(1);
                StatusText.Foreground = a.NoteInkBrush;
                StatusArrow.Foreground = a.NoteInkBrush;
            }
            // marked by the own author
            MarkedBox.IsChecked = a.IsMarkedBy(IdentityService.AuthorName);
            // comment protected: lock button with an open or closed lock
            LockBtn.IsChecked = a.IsLocked;
            LockIcon.Symbol = a.IsLocked ? SymbolRegular.LockClosed24 : SymbolRegular.LockOpen24;
            RepliesInfo.Visibility = a.ReplyCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// null when the popup is not inside a MainWindow; every handler that needs it returns
        /// early then
        /// </summary>
        MainWindow? Main => Window.GetWindow(this) as MainWindow;

        // ---------- editor ----------
        void Editor_Loaded(object sender, RoutedEventArgs e) => Main?.NoteEditorLoaded(Editor);

        /// <summary>
        /// focus puts the note in editing mode and fills the font list once; later focuses reuse
        /// _families
        /// </summary>
        void Editor_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_note != null) _note.IsNoteEditing = true;
            if (FontBox.ItemsSource == null)
                FontBox.ItemsSource = _families ??= System.Windows.Media.Fonts.SystemFontFamilies
                    .Select(f => f.Source).Distinct()
                    .OrderBy(n => n, System.StringComparer.CurrentCultureIgnoreCase).ToList();
            SyncBar();
        }

        /// <summary>wheel over the note: once the editor's text is scrolled to its end,
        /// the surrounding view scrolls on instead</summary>
        void Editor_Wheel(object sender, MouseWheelEventArgs e)
        {
            // wheel with Ctrl, Shift or Alt held is left to other handlers
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            // positive delta scrolls up, so the edge is the top; otherwise the bottom, with half a
            // unit of slack, e.g. extent 300, viewport 100, offset 199.6 gives 299.6 ≥ 299.5, an
            // edge
            bool edge = e.Delta > 0 ? Editor.VerticalOffset <= 0
                : Editor.VerticalOffset + Editor.ViewportHeight >= Editor.ExtentHeight - 0.5;
            if (!edge) return;
            // finds the nearest ScrollViewer above the popup, marks the editor's event handled and
            // raises a fresh wheel event with the same delta on that viewer
            DependencyObject? p = this;
            while (p != null && p is not ScrollViewer) p = VisualTreeHelper.GetParent(p);
            if (p is not ScrollViewer sv) return;
            e.Handled = true;
            sv.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            { RoutedEvent = MouseWheelEvent, Source = sv });
        }

        /// <summary>bar from the text: font, size, B I U S, sup sub, colour,
        /// alignment, bullets, numbering — all from what is there</summary>
        void SyncBar()
        {
            // a hidden bar is not refreshed; a later call while it is visible picks up the current
            // state
            if (Bar.Visibility != Visibility.Visible) return;
            _syncing = true;
            try
            {
                // a FontFamily source may list fallbacks, so only the first name is kept, e.g.
                // "Segoe UI, Arial" gives "Segoe UI"; a non-FontFamily value leaves fam null and
                // the box blank
                var fam = (Editor.Value(TextElement.FontFamilyProperty) as FontFamily)?.Source
                    .Split(',')[0].Trim();
                FontBox.SelectedItem = fam is not null && _families?.Contains(fam) == true ? fam : null;
                if (FontBox.SelectedItem == null) FontBox.Text = fam ?? "";
                // the 0.66 of a superscript character is no font point size: that would wander on every read
                SizeBox.Text =
                    Editor.Value(TextElement.FontSizeProperty) is double fs
                        ? NoteRichBox.Pt(fs / (IsScript() ? NoteRichBox.ScriptScale : 1.0)).ToString("0.##",
                            System.Globalization.CultureInfo.InvariantCulture) : "";
                // bold means OpenType weight 600 or more, so SemiBold and heavier all light the
                // button
                BoldBtn.IsChecked = Editor.Value(TextElement.FontWeightProperty) is FontWeight fw && fw.ToOpenTypeWeight() >= 600;
                ItalicBtn.IsChecked = Editor.Value(TextElement.FontStyleProperty) is FontStyle fst && fst != FontStyles.Normal;
                UnderBtn.IsChecked = Editor.HasDecoration(TextDecorationLocation.Underline);
                StrikeBtn.IsChecked = Editor.HasDecoration(TextDecorationLocation.Strikethrough);
                var bl = Editor.Value(Inline.BaselineAlignmentProperty);
                SupBtn.IsChecked = bl is BaselineAlignment.Superscript;
                SubBtn.IsChecked = bl is BaselineAlignment.Subscript;
                ColourBar.Background = Editor.Value(TextElement.ForegroundProperty) as Brush ?? Brushes.Black;
                // alignment comes from the paragraph at the selection start; without one the bar
                // shows Left
                var align = (Editor.Selection.Start.Paragraph as Block)?.TextAlignment ?? TextAlignment.Left;
                LeftBtn.IsChecked = align == TextAlignment.Left;
                CenterBtn.IsChecked = align == TextAlignment.Center;
                RightBtn.IsChecked = align == TextAlignment.Right;
                JustifyBtn.IsChecked = align == TextAlignment.Justify;
                var list = Editor.ListAtCaret();
                // in TextMarkerStyle the range LowerRoman..Decimal covers the roman, latin and
                // decimal markers, which count as numbering; any other list, such as Disc or Box,
                // counts as bullets
                NumberBtn.IsChecked = list != null && list.MarkerStyle is >= TextMarkerStyle.LowerRoman and <= TextMarkerStyle.Decimal;
                BulletBtn.IsChecked = list != null && NumberBtn.IsChecked != true;
                ParaBtn.IsChecked = ParaPopup.IsOpen;
            }
            finally { _syncing = false; }
        }

        /// <summary>after a click back into the editor, the selection goes untouched</summary>
        void Back() => Editor.Focus();

        /// <summary>superscript, or subscript: the size bar shows the nominal size, not the 0.66 character size</summary>
        bool IsScript() => Editor.Value(Inline.BaselineAlignmentProperty) is
            BaselineAlignment.Superscript or BaselineAlignment.Subscript;

        /// <summary>
        /// ignores the writes SyncBar makes and any item that is not a font name string
        /// </summary>
        void FontBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing || FontBox.SelectedItem is not string f) return;
            Editor.Apply(TextElement.FontFamilyProperty, new FontFamily(f));
            Editor.EditParagraphs(p => p); // refresh the text in the annotation AP
        }

        /// <summary>dropdown closed: back into the editor</summary>
        void Combo_Closed(object? sender, EventArgs e) => Back();

        void SizeBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            // a picked size is applied straight away; typed sizes wait for Return or focus loss
            if (_syncing || SizeBox.SelectedItem is not string s) return;
            ApplySize(s);
        }

        void SizeBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return applies the typed text; Escape drops it by rereading the size from the text
            if (e.Key == Key.Return)
            {
                ApplySize(SizeBox.Text);
                Back();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                SyncBar(); // put the read size back in
                Back();
                e.Handled = true;
            }
        }

        void SizeBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // applies only when focus has left the box and its parts altogether, and not during
            // SyncBar
            if (!_syncing && !SizeBox.IsKeyboardFocusWithin) ApplySize(SizeBox.Text);
        }

        void ApplySize(string text)
        {
            // accepts a decimal comma and a "pt" suffix, e.g. "10,5pt" becomes "10.5" and 10.5;
            // text that will not parse changes nothing
            if (!double.TryParse(text.Replace(',', '.').Replace("pt", "").Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double pt)) return;
            // sizes outside 4 to 200 points are pulled to the nearest bound, e.g. 500 becomes 200
            pt = System.Math.Clamp(pt, 4, 200);
            // the size in the bar is the nominal size: under superscript or subscript
            // the font size is 0.66 of that
            double scale = IsScript() ? NoteRichBox.ScriptScale : 1.0;
            // when the nominal size already matches within 0.01 nothing is applied, so a refocus
            // or a repeated Return makes no edit
            if (Editor.Value(TextElement.FontSizeProperty) is double dip &&
                System.Math.Abs(NoteRichBox.Pt(dip / scale) - pt) < 0.01) return;
            // points go to device units and are scaled down again under superscript or subscript
            Editor.Apply(TextElement.FontSizeProperty, NoteRichBox.Dip(pt) * scale);
            Editor.EditParagraphs(p => p); // refresh the text in the annotation AP
        }

        void Bold_Click(object sender, RoutedEventArgs e)
        {
            // an unreadable weight counts as not bold, so the click turns bold on; the same rule
            // holds for italic below
            bool on = Editor.Value(TextElement.FontWeightProperty) is not FontWeight w
                      || w.ToOpenTypeWeight() < 600;
            Editor.Apply(TextElement.FontWeightProperty, on ? FontWeights.Bold : FontWeights.Normal);
            Back();
        }

        void Italic_Click(object sender, RoutedEventArgs e)
        {
            bool on = Editor.Value(TextElement.FontStyleProperty) is not FontStyle s || s == FontStyles.Normal;
            Editor.Apply(TextElement.FontStyleProperty, on ? FontStyles.Italic : FontStyles.Normal);
            Back();
        }

        void Under_Click(object sender, RoutedEventArgs e)
        {
            Editor.ToggleDecoration(TextDecorationLocation.Underline);
            Back();
        }

        void Strike_Click(object sender, RoutedEventArgs e)
        {
            Editor.ToggleDecoration(TextDecorationLocation.Strikethrough);
            Back();
        }

        void Sup_Click(object sender, RoutedEventArgs e)
        {
            // +1 toggles superscript and -1 subscript, matching the two buttons
            Editor.ToggleScript(+1);
            Back();
        }

        void Sub_Click(object sender, RoutedEventArgs e)
        {
            Editor.ToggleScript(-1);
            Back();
        }

        // ---------- colour, alignment, bullets, numbering, indent ----------
        void Colour_Click(object sender, RoutedEventArgs e) => ColourPopup.IsOpen = true;

        void Swatch_Click(object sender, RoutedEventArgs e)
        {
            // the colour was put in Tag when the swatches were built
            if (sender is not Button { Tag: Color c }) return;
            ColourPopup.IsOpen = false;
            var brush = new SolidColorBrush(c);
            // frozen, so the one brush can be shared by every run it is applied to
            brush.Freeze();
            Editor.Apply(TextElement.ForegroundProperty, brush);
            Back();
        }

        void Align_Click(object sender, RoutedEventArgs e)
        {
            // the button's Tag holds an alignment name such as "Center"; a missing or unknown name
            // does nothing
            if (sender is not FrameworkElement { Tag: string tag } ||
                !Enum.TryParse(tag, out TextAlignment align)) return;
            // EditParagraphs takes a function over the paragraph record, here copying it with only
            // the alignment changed
            Editor.EditParagraphs(p => p with { Align = align });
            Back();
        }

        void Bullets_Click(object sender, RoutedEventArgs e)
        {
            Editor.ToggleList(numbered: false);
            Back();
        }

        void Numbers_Click(object sender, RoutedEventArgs e)
        {
            Editor.ToggleList(numbered: true);
            Back();
        }

        void Indent_Click(object sender, RoutedEventArgs e)
        {
            Editor.Indent(true);
            Back();
        }

        void Outdent_Click(object sender, RoutedEventArgs e)
        {
            Editor.Indent(false);
            Back();
        }

        // ---------- paragraph behaviour popup ----------
        void Para_Click(object sender, RoutedEventArgs e)
        {
            // the same button opens and closes the popup; fields are filled before opening so they
            // show the current paragraph
            if (ParaPopup.IsOpen)
            {
                ParaPopup.IsOpen = false;
                return;
            }
            FillParaFields();
            ParaPopup.IsOpen = true;
            ParaBtn.IsChecked = true;
        }

        /// <summary>
        /// closing by any route unchecks the button and sends focus back to the editor
        /// </summary>
        void ParaPopup_Closed(object? sender, EventArgs e) { ParaBtn.IsChecked = false; Back(); }

        void FillParaFields()
        {
            // the first selected paragraph supplies the values; with none the defaults are shown
            var para = Editor.SelectedParagraphs().FirstOrDefault();
            var p = para != null ? NoteRichBox.ParaOf(para) : NotePara.Default;
            BeforeField.Value = p.Before;
            AfterField.Value = p.After;
            LeftField.Value = p.Left;
            RightField.Value = p.Right;
            FirstField.Value = p.FirstIndent;
            TabField.Value = p.TabInterval;
            foreach (var b in SpacingButtons.Children.OfType<ToggleButton>())
                b.IsChecked = b.Tag is double d && System.Math.Abs(d - p.LineSpacing) < 0.01;
        }

        void ParaField_Committed(object sender, RoutedEventArgs e)
        {
            // one handler serves all six fields; the sender picks the member to change, and an
            // unknown field leaves the paragraph as it is
            if (sender is not NumberField f) return;
            double v = f.Value;
            Editor.EditParagraphs(p => f == BeforeField ? p with { Before = v }
                                     : f == AfterField ? p with { After = v }
                                     : f == LeftField ? p with { Left = v }
                                     : f == RightField ? p with { Right = v }
                                     : f == FirstField ? p with { FirstIndent = v }
                                     : f == TabField ? p with { TabInterval = v }
                                     : p);
        }

        void Spacing_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton { Tag: double v }) return;
            Editor.EditParagraphs(p => p with { LineSpacing = v });
            // refilling leaves only the clicked spacing checked; a toggle button would otherwise
            // just flip itself
            FillParaFields();
        }

        void ClearFormat_Click(object sender, RoutedEventArgs e)
        {
            // the popup is closed before formatting is cleared, and focus then returns to the
            // editor
            ParaPopup.IsOpen = false;
            Editor.ClearFormatting();
            Back();
        }

        void SetDefault_Click(object sender, RoutedEventArgs e)
        {
            // the character and paragraph formatting at the caret become the defaults kept by
            // NoteDefaults
            var (c, p) = Editor.LookAtCaret();
            NoteDefaults.Keep(c, p);
            ParaPopup.IsOpen = false;
            if (Main is { Doc: { } doc }) doc.Status = Mvvm.Loc.Instance["note.defaultkept"];
            Back();
        }

        // ---------- header: move, close, lock, menus, status ----------
        ItemsControl? _dragLayer;
        /// <summary>
        /// drag state: where the press began in the layer and the popup's offset from the
        /// annotation's X and Y
        /// </summary>
        System.Windows.Point _dragFrom; double _dragDx, _dragDy;

        void Header_Down(object sender, MouseButtonEventArgs e)
        {
            // the layer is the nearest ItemsControl above the popup; without one no drag starts
            if (_note is not { } a || sender is not FrameworkElement el) return;
            // the layer is the ItemsControl the popup is displayed in
            DependencyObject? c = this;
            while (c != null && c is not ItemsControl) c = VisualTreeHelper.GetParent(c);
            if (c is not ItemsControl layer) return;
            _dragLayer = layer;
            var origin = TranslatePoint(new System.Windows.Point(0, 0), layer);
            _dragFrom = e.GetPosition(layer);
            // the offset between the popup's top-left in the layer and the annotation's own point,
            // e.g. popup at (130, 80) for a note at (100, 50) gives 30, 30
            _dragDx = origin.X - a.X; _dragDy = origin.Y - a.Y;
            // capture keeps move events coming while the pointer leaves the header
            el.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>move: the popup keeps an offset from its spot on the page</summary>
        void Header_Move(object sender, MouseEventArgs e)
        {
            if (_note is not { } a || _dragLayer == null || sender is not FrameworkElement el ||
                !el.IsMouseCaptured) return;
            // only the offset from the note is written, so the popup stays with its note when the
            // note moves
            var (dx, dy) = MainWindow.NoteDragOffset(_dragDx, _dragDy, _dragFrom, e.GetPosition(_dragLayer));
            a.NotePopupDx = dx; a.NotePopupDy = dy;
        }

        void Header_Up(object sender, MouseButtonEventArgs e)
        {
            // releasing capture and clearing the layer ends the drag; Header_Move then does
            // nothing
            if (sender is FrameworkElement el && el.IsMouseCaptured) el.ReleaseMouseCapture();
            _dragLayer = null;
            e.Handled = true;
        }

        void Lock_Click(object sender, RoutedEventArgs e)
        {
            if (_note is not { } a || Main is not { } m) return;
            // the button's new checked state is the wanted lock state; the header redraws right
            // after
            m.LockComments(new[] { a }, LockBtn.IsChecked == true);
            ShowWhoAndFooter();
        }

        void More_Click(object sender, RoutedEventArgs e)
        {
            if (_note is not { } a || Main is not { } m) return;
            DependencyObject? p = this;
            while (p != null && p is not ItemsControl) p = VisualTreeHelper.GetParent(p);
            // the page view model is the DataContext of the ItemsControl the popup sits in
            if (p is not ItemsControl it || it.DataContext is not PageViewModel pg) return;
            var menu = m.NoteMenu(a, pg);
            menu.PlacementTarget = MoreBtn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            menu.IsOpen = true;
        }

        void Status_Click(object sender, RoutedEventArgs e)
        {
            if (_note is not { } a || Main is not { } m) return;
            // the review menu opens above the status chip for just this annotation
            var menu = m.ReviewMenu(new[] { a });
            menu.PlacementTarget = StatusBtn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            menu.IsOpen = true;
        }

        /// <summary>mark the comment, or clear the mark</summary>
        void Marked_Click(object sender, RoutedEventArgs e)
        {
            if (_note is not { } a || Main is not { } m) return;
            // the checkbox's new state is the wanted mark state for this annotation
            m.MarkComments(new[] { a }, MarkedBox.IsChecked == true);
            ShowWhoAndFooter();
        }

        // ---------- heading: author name and title right above the editor ----------
        /// <summary>a click on the heading turns it into a plain text box for the subject</summary>
        void Title_Down(object sender, MouseButtonEventArgs e)
        {
            // handled first, so even a refused click on a locked note goes no further
            e.Handled = true;
            if (_note is not { } a) return;
            if (a.IsLocked) // the comment is protected, editing is locked
            {
                if (Main is { Doc: { } d }) d.Status = Mvvm.Loc.Instance["ann.locked"];
                return;
            }
            TitleBox.Text = a.ForeignSubject;
            TitleText.Visibility = Visibility.Collapsed;
            TitleBox.Visibility = Visibility.Visible;
            // focus is posted at Input priority, so it runs once the box is visible and the
            // current click has finished
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            { TitleBox.Focus(); TitleBox.SelectAll(); });
        }

        void TitleBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return keeps the typed subject and Escape drops it
            if (e.Key == Key.Return) { EndTitle(true); e.Handled = true; }
            else if (e.Key == Key.Escape) { EndTitle(false); e.Handled = true; }
        }

        void TitleBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => EndTitle(true);

        /// <summary>save the subject and show the heading again; an empty subject
        /// shows the placeholder</summary>
        void EndTitle(bool keep)
        {
            // the guard makes a second call do nothing, e.g. the LostFocus that follows Return
            // when the box collapses
            if (TitleBox.Visibility != Visibility.Visible) return;
            TitleBox.Visibility = Visibility.Collapsed;
            TitleText.Visibility = Visibility.Visible;
            // the trimmed subject is written only when it differs, so no needless change notice is
            // raised
            if (keep && _note is { } a && TitleBox.Text.Trim() is var s && s != a.ForeignSubject)
                a.ForeignSubject = s; // empty falls back to the placeholder
            ShowWhoAndFooter();
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            // closing just deselects the annotation; nothing else is touched here
            if (_note is { } a) a.IsSelected = false;
        }

        /// <summary>reply: ask for the answer, then open the replies of the note</summary>
        void Reply_Click(object sender, RoutedEventArgs e)
        {
            if (_note is not { } a) return;
            DependencyObject? p = this;
            while (p != null && p is not ItemsControl) p = VisualTreeHelper.GetParent(p);
            if (p is not ItemsControl it || it.DataContext is not PageViewModel pg || Main is not { } m) return;
            // replies open only when AskReply returns true
            if (m.AskReply(a)) m.OpenReplies(a, pg);
        }

        void Grip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (_note == null) return;
            // the grip's drag deltas add straight onto the stored width and height; no limit is
            // applied here
            _note.NotePopupW = _note.NotePopupW + e.HorizontalChange;
            _note.NotePopupH = _note.NotePopupH + e.VerticalChange;
            e.Handled = true;
        }
    }
}
