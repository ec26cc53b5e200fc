/*
 * Builds and opens the right-click menu for a page's overlay canvas, checking cases in priority
 * order: form field, pending crop, real text under the Edit Text tool, digital signature,
 * redaction, any other annotation, then empty page space. The form-field, crop, text-edit,
 * signature and redaction branches fill the menu, open it and return at once. Otherwise sections
 * for the annotation or paste, text-selection mark-up, text copy, a new note and page-level
 * options are appended in turn, so the final menu is whichever of those apply. Window state set
 * elsewhere (_extraSel, _annClips, _copyText, _markPage, the text selection) decides which items
 * appear.
 */
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TorbeNor;

public partial class MainWindow
{
    private void Overlay_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // With no document, a sender that is not a Canvas, or a canvas not bound to a
        // PageViewModel, no menu opens and the event stays unhandled.
        if (Doc == null || sender is not Canvas cvs || cvs.DataContext is not PageViewModel page) return;
        // Canvas-relative point, used for every hit test below and as the anchor for paste and for
        // a new note.
        var pos = e.GetPosition(cvs);
        var menu = new ContextMenu();

        // A selected form field wins the right-click anywhere on its widget, so its menu replaces the generic one.
        if (FieldContextMenu(page, cvs, pos, menu))
        {
            // Every early exit repeats these three steps: place on the canvas, open, and mark the
            // event handled so the right-click goes no further.
            menu.PlacementTarget = cvs; menu.IsOpen = true; e.Handled = true; return;
        }
        // The result drives every later branch; null means no annotation lies under the point,
        // which opens the signature, text-selection, copy and page-level sections.
        var hit = HitAnnotation(page, pos, out _, false);

        // A pending annotation crop: right-click finalises it.
        if (hit is { Kind: AnnotationKind.CropPreview })
        {
            // A crop preview gets only these two choices, nothing from the generic annotation
            // menu.
            menu.Items.Add(Mi(SymbolRegular.Checkmark24, L("crop.docrop"), FinalizeCrop));
            menu.Items.Add(Mi(SymbolRegular.Dismiss24, L("crop.cancel"), CancelCrop));
            menu.PlacementTarget = cvs; menu.IsOpen = true; e.Handled = true; return;
        }

        // Direct text editing: offer it only while the Edit Text tool is active AND the point is over real text.
        if (Doc.ActiveTool == ToolMode.EditText && hit is null && PdfRenderService.SupportsTextEditing)
        {
            // ContentMenu gets the first chance at the point; when it returns true its menu is
            // shown instead of the text-run item.
            if (ContentMenu(page, cvs, pos, menu)) { menu.PlacementTarget = cvs; menu.IsOpen = true; e.Handled = true; return; }
            // Null when no text run lies under the point, in which case handling falls through to
            // the signature and generic checks.
            var run = page.TextRunAt(pos);
            // If FreeText changes are not allowed, no edit item is offered and the generic menu is
            // built instead.
            if (run is not null && Doc.IsChangeAllowed(AnnotationKind.FreeText))
            {
                menu.Items.Add(Mi(SymbolRegular.Edit24, L("ctx.textprops"), () =>
                {
                    Ribbon.SelectedItem = EditTab;   // switch the ribbon to the Edit Text panel
                    // The ribbon is switched first so the Edit Text panel is showing, and
                    // FlushEdit runs before the new edit starts.
                    FlushEdit();
                    StartRealTextEdit(page, cvs, run, false);
                }));
                menu.PlacementTarget = cvs; menu.IsOpen = true; e.Handled = true; return;
            }
        }

        // A digital signature gets its own menu instead of the generic annotation one, because the things
        // you actually want here are specific: the signer, what the signature covers and has been altered
        // since. Work annotations keep their own menu.
        if (hit is null && SignatureAt(page.Index, pos) is { } sigCtx)
        {
            // Signer name and status are disabled rows, shown as a heading rather than as
            // commands.
            var head = new System.Windows.Controls.MenuItem { Header = sigCtx.SignerName, IsEnabled = false, FontWeight = FontWeights.SemiBold };
            menu.Items.Add(head);
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = sigCtx.StatusText, IsEnabled = false });
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi(SymbolRegular.Info24, L("ctx.sig.details"), () => ShowSignatureInfo(sigCtx)));
            // Offered only while badges are shown; the click saves the setting at once and
            // refreshes the marks so the badge disappears.
            if (AppSettings.Current.ShowSignatureBadge)
                menu.Items.Add(Mi(SymbolRegular.TabDesktopImage24, L("ctx.sig.hidebadge"), () =>
                {
                    AppSettings.Current.ShowSignatureBadge = false;
                    AppSettings.Current.Save();
                    RefreshSignatureMarks();
                }));
            // Offered only when a certificate is attached; the window handle is passed to the
            // viewer.
            if (sigCtx.Certificate is { } cert)
                menu.Items.Add(Mi(SymbolRegular.Certificate24, L("sig.viewcert"),
                    () => CertViewer.Show(cert, new WindowInteropHelper(this).Handle)));
            menu.Items.Add(Mi(SymbolRegular.Copy24, L("sig.copy"), () =>
            {
                // Builds a plain-text summary for the clipboard, skipping optional fields; for
                // example, with no date, reason, location or certificate only the name and status
                // lines are copied.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(sigCtx.SignerName);
                sb.AppendLine(sigCtx.StatusText);
                // The G format gives the general date and long time in the current culture.
                if (sigCtx.SignedAt is { } at) sb.AppendLine($"Signed: {at:G}");
                if (!string.IsNullOrWhiteSpace(sigCtx.Reason)) sb.AppendLine($"Reason: {sigCtx.Reason}");
                if (!string.IsNullOrWhiteSpace(sigCtx.Location)) sb.AppendLine($"Location: {sigCtx.Location}");
                if (sigCtx.Certificate is { } c)
                {
                    sb.AppendLine($"Certificate: {c.Subject}");
                    sb.AppendLine($"Issuer: {c.Issuer}");
                    // Validity dates use the short date format, without times.
                    sb.AppendLine($"Valid: {c.NotBefore:d} - {c.NotAfter:d}");
                    sb.AppendLine($"Thumbprint: {c.Thumbprint}");
                }
                CopyToClipboard(sb.ToString());
            }));
            menu.PlacementTarget = cvs; menu.IsOpen = true; e.Handled = true; return;
        }

        // Redactions get a reduced menu: properties, redaction mode, fill colour, delete, arrange
        // and layer, but no copy, cut, shape, status or reply items.
        if (hit is not null && hit.Kind == AnnotationKind.Redact)
        {
            // The hit is selected before items are built, so the delete label below counts the
            // current selection.
            SelectKeepingGroup(hit, page);
            var propsR = Mi(SymbolRegular.Settings24, L("ctx.properties"), () => OpenAnnotationProperties(page, hit));
            // Added before the properties item so picture items sit above it.
            AddPictureItems(menu, hit);          // image-level item(s) ride at the very top
            propsR.FontWeight = FontWeights.SemiBold;
            menu.Items.Add(propsR);
            menu.Items.Add(new Separator());
            var modeMenuR = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.redactmode") }, SymbolRegular.RectangleLandscape24);
            // Each mode item writes the mode straight onto the annotation.
            modeMenuR.Items.Add(Mi(SymbolRegular.DrawShape24, L("rb.rfill"), () => hit.RedactMode = RedactionService.RedactMode.Solid));
            modeMenuR.Items.Add(Mi(SymbolRegular.RectangleLandscape24, L("rb.rblur"), () => hit.RedactMode = RedactionService.RedactMode.Blur));
            modeMenuR.Items.Add(Mi(SymbolRegular.TextGrammarSettings24, L("rb.rmosaic"), () => hit.RedactMode = RedactionService.RedactMode.Mosaic));
            menu.Items.Add(modeMenuR);
            // Checked when the menu is built, so after switching to Blur or Mosaic the colour
            // submenu disappears only the next time the menu opens.
            if (hit.RedactMode == RedactionService.RedactMode.Solid)
            {
                var fillMenuR = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.changecolour") }, SymbolRegular.Fill24);
                foreach (var hex in Palette) { fillMenuR.Items.Add(ColourItem(hex, v => hit.Color = v)); }
                menu.Items.Add(fillMenuR);
            }
            menu.Items.Add(new Separator());
            // The count includes the hit itself: with two extra objects selected the label is
            // formatted with 3.
            menu.Items.Add(Mi(SymbolRegular.Delete24, _extraSel.Count > 0 ? string.Format(L("ctx.deletesel"), _extraSel.Count + 1) : L("ctx.delete"), DeleteSelection, "Del"));
            menu.Items.Add(ArrangeMenu(page, hit));
            menu.Items.Add(LayerMenu(page, hit));
            menu.PlacementTarget = cvs; menu.IsOpen = true; e.Handled = true;
            return;
        }
        // Any other annotation gets the full menu; nothing returns here, so the shared sections
        // below are appended after it.
        if (hit is not null)
        {
            SelectKeepingGroup(hit, page);
            // Open the properties dialog first.
            var props = Mi(SymbolRegular.Settings24, L("ctx.properties"), () => OpenAnnotationProperties(page, hit));
            AddPictureItems(menu, hit);          // image-level item(s) ride at the very top
            props.FontWeight = FontWeights.SemiBold;
            menu.Items.Add(props);
            menu.Items.Add(new Separator());
            if (hit.Kind == AnnotationKind.Note)
                menu.Items.Add(Mi(SymbolRegular.TextEditStyle24, L("ctx.edittext"), () => TypeIntoNote(hit, page)));
            if (hit.Kind == AnnotationKind.FreeText)
                menu.Items.Add(Mi(SymbolRegular.TextEditStyle24, L("ctx.edittext"), () => TypeIntoBox(hit, page)));
            if (hit.IsTextMarkup)
                menu.Items.Add(Mi(SymbolRegular.NoteEdit24, L("ctx.marknote"), () =>
                {
                    // Prompt returning null means nothing changes; any returned string, including
                    // an empty one, replaces the text.
                    var n = SoldadexDialog.Prompt(L("ctx.marknote"), L("lbl.notetext"), hit.Text);
                    if (n is not null)
                    {
                        FlushEdit();
                        // Undo is pushed before the text changes so undo restores the old text,
                        // and the document is then marked dirty.
                        Doc?.PushUndo();
                        hit.Text = n;
                        Doc?.MarkDirty();
                    }
                }));
            // Colour submenu with the project presets.
            var fillMenu = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.changecolour") }, SymbolRegular.Fill24);
            // Each palette entry becomes one colour item that sets the annotation's colour.
            foreach (var hex in Palette)
            {
                fillMenu.Items.Add(ColourItem(hex, v => hit.Color = v));
            }
            // A signature is cryptographic - recolouring it would invalidate the signature.
            if (hit.Kind != AnnotationKind.Signature)
                menu.Items.Add(fillMenu);

            // Shape conversion: let the user switch the kind on the fly. Only offered for
            // annotations whose geometry is interchangeable (the two-point shapes plus the
            // closed cloud/polygon), so converting never mangles a freehand or text object.
            if (hit.Kind is AnnotationKind.Rectangle or AnnotationKind.Ellipse
                or AnnotationKind.Line or AnnotationKind.Arrow or AnnotationKind.Cloud)
            {
                var shapeMenu = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.changeshape") }, SymbolRegular.Shapes24);
                shapeMenu.Items.Add(Mi(SymbolRegular.Rectangle24, L("ctx.shape.rect"), () => ConvertShape(page, hit, AnnotationKind.Rectangle, false)));
                shapeMenu.Items.Add(Mi(SymbolRegular.CircleSmall24, L("ctx.shape.ellipse"), () => ConvertShape(page, hit, AnnotationKind.Ellipse, false)));
                shapeMenu.Items.Add(Mi(SymbolRegular.Cloud24, L("ctx.shape.cloud"), () => ConvertShape(page, hit, AnnotationKind.Cloud, false)));
                // Polygon reuses the Cloud kind, told apart only by the true flag passed to
                // ConvertShape.
                shapeMenu.Items.Add(Mi(SymbolRegular.Shapes24, L("ctx.shape.polygon"), () => ConvertShape(page, hit, AnnotationKind.Cloud, true)));
                shapeMenu.Items.Add(Mi(SymbolRegular.LineHorizontal3Arrow24, L("ctx.shape.line"), () => ConvertShape(page, hit, AnnotationKind.Line, false)));
                shapeMenu.Items.Add(Mi(SymbolRegular.AlignHorizontalCenter16, L("ctx.shape.arrow"), () => ConvertShape(page, hit, AnnotationKind.Arrow, false)));
                menu.Items.Add(shapeMenu);
            }

            // Line / arrow arrowheads: None / End / Start / Both.
            if (hit.Kind is AnnotationKind.Line or AnnotationKind.Arrow)
            {
                var capMenu = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.lineends") }, SymbolRegular.ArrowRight24);
                // Each choice sets both ends together, so no earlier cap survives a switch.
                capMenu.Items.Add(Mi(L("ctx.noheads"), () => { hit.StartCap = LineCapKind.None; hit.EndCap = LineCapKind.None; }));
                capMenu.Items.Add(Mi(L("ctx.arrowend"), () => { hit.StartCap = LineCapKind.None; hit.EndCap = LineCapKind.Arrow; }));
                capMenu.Items.Add(Mi(L("ctx.arrowstart"), () => { hit.StartCap = LineCapKind.Arrow; hit.EndCap = LineCapKind.None; }));
                capMenu.Items.Add(Mi(L("ctx.arrowboth"), () => { hit.StartCap = LineCapKind.Arrow; hit.EndCap = LineCapKind.Arrow; }));
                menu.Items.Add(capMenu);
                // An arrow with no heads IS a line - offer the conversion back.
                if (hit.Kind == AnnotationKind.Arrow)
                    menu.Items.Add(Mi(SymbolRegular.LineHorizontal3Arrow24, L("ctx.arrowtoline"),
                        () => { hit.StartCap = LineCapKind.None; hit.EndCap = LineCapKind.None; ConvertShape(page, hit, AnnotationKind.Line, false); }));
            }

            // Line style for stroked shapes and ink: solid / dashed / dotted / dash-dot.
            if (hit.Kind is AnnotationKind.Rectangle or AnnotationKind.Ellipse
                or AnnotationKind.Cloud
                or AnnotationKind.Line or AnnotationKind.Arrow or AnnotationKind.Ink)
            {
                var styleMenu = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.linestyle") }, SymbolRegular.LineStyle24);
                styleMenu.Items.Add(Mi(L("ctx.solid"),    () => hit.StrokeStyle = StrokeStyleKind.Solid));
                styleMenu.Items.Add(Mi(L("ctx.dashed"),   () => hit.StrokeStyle = StrokeStyleKind.Dashed));
                styleMenu.Items.Add(Mi(L("ctx.dotted"),   () => hit.StrokeStyle = StrokeStyleKind.Dotted));
                styleMenu.Items.Add(Mi(L("ctx.dashdot"),  () => hit.StrokeStyle = StrokeStyleKind.DashDot));
                menu.Items.Add(styleMenu);
            }

            // Corner radius (rectangles only).
            if (hit.Kind == AnnotationKind.Rectangle)
            {
                var radMenu = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.cornerradius") }, SymbolRegular.PanelTop24);
                // Radius presets are 0, 6, 14 and 26; the menu offers no other value.
                radMenu.Items.Add(Mi(L("ctx.cr.square"),  () => hit.CornerRadius = 0));
                radMenu.Items.Add(Mi(L("ctx.cr.small"),   () => hit.CornerRadius = 6));
                radMenu.Items.Add(Mi(L("ctx.cr.medium"),  () => hit.CornerRadius = 14));
                radMenu.Items.Add(Mi(L("ctx.cr.large"),   () => hit.CornerRadius = 26));
                menu.Items.Add(radMenu);
            }

            menu.Items.Add(new Separator());
            menu.Items.Add(Mi(SymbolRegular.Copy24, L("ctx.copy"), () => CopyAnnotation(page, hit), "Ctrl+C"));
            menu.Items.Add(Mi(SymbolRegular.Cut24, L("ctx.cut"), () => CutAnnotation(page, hit), "Ctrl+X"));
            // Paste appears only when an annotation clip is held, and pastes at the click point
            // rather than at the hit object.
            if (_annClips is not null) menu.Items.Add(Mi(SymbolRegular.ClipboardPaste24, L("ctx.paste"), () => PasteAnnotation(page, pos), "Ctrl+V"));
            menu.Items.Add(Mi(SymbolRegular.Delete24, _extraSel.Count > 0 ? string.Format(L("ctx.deletesel"), _extraSel.Count + 1) : L("ctx.delete"), DeleteSelection, "Del"));
            menu.Items.Add(ArrangeMenu(page, hit));
            menu.Items.Add(LayerMenu(page, hit));
            // AlignMenu can return null, and then no align entry is added.
            var align = AlignMenu(page);
            if (align is not null) menu.Items.Add(align);
            menu.Items.Add(Mi(SymbolRegular.PinMap24, L("ctx.saveasstamp"), () => SaveAsStampAsync()));
            menu.Items.Add(new Separator());
            menu.Items.Add(StatusMenu(page, hit));
            // Flag items act on the selection on this page together with the hit, not on the hit
            // alone.
            foreach (var f in FlagItems(SelectionOnPage(page, hit))) menu.Items.Add(f);
            menu.Items.Add(ReplyItem(hit));
            menu.Items.Add(new Separator());
        }
        else if (_annClips is not null)
        {
            // Not over any object: offer plain "Paste" anchored at the click.
            menu.Items.Add(Mi(SymbolRegular.ClipboardPaste24, L("ctx.paste"), () => PasteAnnotation(page, pos), "Ctrl+V"));
            // With no hit and a held clip, paste leads the menu at the click point.
            menu.Items.Add(new Separator());
        }

        // Mark-up on a text-selection (no annotation under the pointer): the mark-up tools
        // and an export submenu.
        if (hit is null && HasTextSelection && _markPage == page)
        {
            // Shown only when the text selection belongs to this page, so the mark-up commands
            // cannot act on a selection made on another page.
            var hl = Mi(SymbolRegular.TextAddT24, L("ctx.marksel.hl"), () => MarkupCommand(ToolMode.Highlight));
            hl.FontWeight = FontWeights.SemiBold;   // same emphasis as the other context menus
            menu.Items.Add(hl);
            menu.Items.Add(Mi(SymbolRegular.TextUnderlineDouble24, L("ctx.marksel.ul"), () => MarkupCommand(ToolMode.Underline)));
            menu.Items.Add(Mi(SymbolRegular.TextStrikethrough24, L("ctx.marksel.st"), () => MarkupCommand(ToolMode.Strikethrough)));

            // Export sits behind the same copy permission as text copying.
            if (Doc.CanCopyText)
            {
                // Export only when the user may copy/extract - a restricted PDF can't be re-purposed.
                var expMenu = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.expsel") }, SymbolRegular.ArrowExportLtr24);
                expMenu.Items.Add(Mi(SymbolRegular.DocumentText24, L("ctx.expsel.word"), () => ExportSelection(false)));
                expMenu.Items.Add(Mi(SymbolRegular.DocumentTable24, L("ctx.expsel.excel"), () => ExportSelection(true)));
                menu.Items.Add(expMenu);
            }
            menu.Items.Add(new Separator());
        }

        // Direct text copy affordance when text is actively selected on the layer and nothing else was hit.
        if (hit is null && _copyText.Length > 0)
        {
            // Copy is shown but disabled when the document forbids text copying, so the user sees
            // why it does nothing.
            var copy = Mi(SymbolRegular.Copy24, L("ctx.copy"), CopySelectedText, "Ctrl+C");
            copy.IsEnabled = Doc == null || Doc.CanCopyText;
            menu.Items.Add(copy);
        }
        // Reached by every path that did not return early, over an annotation or not; the new note
        // is 22 by 22 with its top-left corner at the click.
        menu.Items.Add(Mi(SymbolRegular.NoteAdd24, L("ctx.addnote"), () =>
            FinishCreate(page, new Annotation { Kind = AnnotationKind.Note, X = pos.X, Y = pos.Y, Width = 22, Height = 22 })));

        // Page-level options when nothing is under the pointer.
        if (hit is null)
        {
            menu.Items.Add(new Separator());
            // Page commands get the page index, not the view model.
            menu.Items.Add(PageMenu(page.Index));
            if (Doc.CanCopyText)
                menu.Items.Add(Mi(SymbolRegular.PhoneLink24, L("ctx.snapshot"), () => Doc.IsSnapshot = true));
            menu.Items.Add(new Separator());
            // Tool shortcuts.
            var toolMenu = TorbeNor.Views.MenuIcon.With(new MenuItem { Header = L("ctx.tool") }, SymbolRegular.ShapeOrganic24);
            // Each tool item only changes the document's active tool; nothing else happens until
            // the user next draws or clicks.
            toolMenu.Items.Add(Mi(SymbolRegular.CursorClick24, L("ctx.selecthand"), () => { Doc!.ActiveTool = ToolMode.Hand; }));
            toolMenu.Items.Add(Mi(SymbolRegular.TextAddT24, L("rb.highlight"), () => { Doc!.ActiveTool = ToolMode.Highlight; }));
            toolMenu.Items.Add(Mi(SymbolRegular.Marker24, L("ctx.hlfree"), () => { Doc!.ActiveTool = ToolMode.HighlightFree; }));
            toolMenu.Items.Add(Mi(SymbolRegular.TextUnderlineDouble24, L("rb.underline"), () => { Doc!.ActiveTool = ToolMode.Underline; }));
            toolMenu.Items.Add(Mi(SymbolRegular.Pen24, L("rb.draw"), () => { Doc!.ActiveTool = ToolMode.Ink; }));
            toolMenu.Items.Add(Mi(SymbolRegular.Rectangle24, L("rb.box"), () => { Doc!.ActiveTool = ToolMode.Rectangle; }));
            toolMenu.Items.Add(Mi(SymbolRegular.AlignHorizontalCenter16, L("rb.arrow"), () => { Doc!.ActiveTool = ToolMode.Arrow; }));
            menu.Items.Add(toolMenu);
            menu.Items.Add(new Separator());
            // Zoom steps by a factor of 1.2: from 100% in goes to 120%, and out from 120% returns
            // to 100%.
            menu.Items.Add(Mi(SymbolRegular.ZoomIn24, L("ctx.zoomin"), () => Doc!.SetZoom(Doc.Zoom * 1.2), "Ctrl++"));
            menu.Items.Add(Mi(SymbolRegular.ZoomOut24, L("ctx.zoomout"), () => Doc!.SetZoom(Doc.Zoom / 1.2), "Ctrl+-"));
            menu.Items.Add(Mi(SymbolRegular.ColumnTriple24, L("ctx.fitwidth"), () => Doc!.FitWidthCommand.Execute(null), "Ctrl+2"));
            menu.Items.Add(Mi(SymbolRegular.ZoomFit24, L("ctx.fitpage"), () => Doc!.FitPageCommand.Execute(null), "Ctrl+0"));
        }

        // Shared ending for every path that did not return early.
        menu.PlacementTarget = cvs;
        menu.IsOpen = true;
        e.Handled = true;
    }
}
