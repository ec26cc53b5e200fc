using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfColor = System.Windows.Media.Color;


namespace TorbeNor
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>The hover card over a comment — its author on a circle coloured by AUTHOR
        /// (not by type), and the comment's kind and date beside it. Built whole in code
        /// so the circle need not be retemplated into a rounded rectangle.</summary>
        internal static FrameworkElement CommentCard(Annotation a)
        {
            var loc = Loc.Instance;
            // The current author stands in when the comment has no foreign author; if both are
            // blank the card shows the no-author text with a "?" badge.
            string who = (string.IsNullOrWhiteSpace(a.ForeignAuthor) ? IdentityService.AuthorName : a.ForeignAuthor).Trim();
            bool known = who.Length > 0;
            // The colour is still hashed from the substituted no-author text, so every authorless
            // comment shares one colour.
            if (!known) who = loc["hover.noauthor"];

            var badge = new Border
            {
                Width = EdgeBand, Height = EdgeBand, CornerRadius = new CornerRadius(EdgeBand / 2),
                Background = new SolidColorBrush(BadgeColour(who)),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 10, 0),
                Child = new TextBlock
                {
                    Text = known ? Initials(who) : "?", Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold, FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };

            var name = new TextBlock { Text = who, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            // A note's own subject line stands in for its kind.
            var kind = new TextBlock
            {
                Text = (a.Kind == AnnotationKind.Note && !string.IsNullOrWhiteSpace(a.ForeignSubject)
                       ? a.ForeignSubject.Trim() : AnnotationNames.Of(a)) + "  ·  " + When(a.Created),
                Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            };
            kind.SetResourceReference(TextBlock.FontSizeProperty, "UiFontSizeSmall");
            kind.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

            var head = new DockPanel();
            DockPanel.SetDock(badge, Dock.Left);
            head.Children.Add(badge);
            head.Children.Add(new StackPanel { Children = { name, kind } });

            var panel = new StackPanel { MaxWidth = 320, MinWidth = 180, Margin = new Thickness(2, 3, 2, 3) };
            panel.Children.Add(head);

            // Default caps of three lines and 160 characters apply to the comment's own text.
            string body = Snippet(a.Text);
            if (body is { Length: > 0 })
            {
                var text = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(EdgeBand + 10, 7, 0, 0) };
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                panel.Children.Add(text);
            }

            // The replies strip comes before the hover help, so the hint always closes the card.
            if (a.Replies.Count > 0) panel.Children.Add(RepliesPart(a));

            string help = a.HoverHelp;
            // The hint and its rule are added only when there is help text; an empty string adds
            // nothing.
            if (help is { Length: > 0 })
            {
                var rule = new Border { Height = 1, Margin = new Thickness(0, 9, 0, 7) };
                rule.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
                var hint = new TextBlock { Text = help, TextWrapping = TextWrapping.Wrap };
                hint.SetResourceReference(TextBlock.FontSizeProperty, "UiFontSizeSmall");
                hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
                panel.Children.Add(rule);
                panel.Children.Add(hint);
            }

            return panel;
        }

        /// <summary>A thread's tail under the hover card: a strip of who replied and when.
        /// Badges are twenty, not the card's thirty: a reply is a smaller thing than the
        /// comment it answers.</summary>
        private static FrameworkElement RepliesPart(Annotation a)
        {
            var loc = Loc.Instance;
            var panel = new StackPanel();
            var rule = new Border { Height = 1, Margin = new Thickness(0, 9, 0, 7) };
            rule.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
            panel.Children.Add(rule);

            int n = a.Replies.Count;
            const double badge = 20;
            var head = new TextBlock
            {
                // Reads "1 reply" not "replies", as a one count should.
                Text = n == 1 ? loc["hover.reply1"] : string.Format(loc["hover.replies"], n),
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4),
            };
            head.SetResourceReference(TextBlock.FontSizeProperty, "UiFontSizeSmall");
            head.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            panel.Children.Add(head);

            // The last three, oldest first within them (the thread reads as it was said).
            foreach (var r in a.Replies.OrderBy(r => r.When).TakeLast(3))
            {
                bool known = !string.IsNullOrWhiteSpace(r.Author);
                string who = known ? r.Author.Trim() : loc["hover.noauthor"];

                var bdg = new Border
                {
                    Width = badge, Height = badge, CornerRadius = new CornerRadius(badge / 2),
                    Margin = new Thickness(5, 1, EdgeBand - badge + 5, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = new SolidColorBrush(BadgeColour(who)),
                    Child = new TextBlock
                    {
                        Text = known ? Initials(who) : "?", Foreground = Brushes.White,
                        FontSize = 9, FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };

                var byline = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                byline.Inlines.Add(new Run(who) { FontWeight = FontWeights.SemiBold });
                byline.Inlines.Add(new Run("  ·  " + When(r.When)));
                byline.SetResourceReference(TextBlock.FontSizeProperty, "UiFontSizeSmall");
                byline.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

                // Two lines at most, cut at the flat stack's character figure.
                var body = new TextBlock
                {
                    Text = Snippet(r.Text, 2, FlatStackLimit),
                    TextWrapping = TextWrapping.Wrap,
                };
                body.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

                var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                DockPanel.SetDock(bdg, Dock.Left);
                line.Children.Add(bdg);
                line.Children.Add(new StackPanel { Children = { byline, body } });
                panel.Children.Add(line);
            }

            // The "more" line counts only what was left out: seven replies shows three and says
            // four more.
            if (n > 3)
            {
                var more = new TextBlock
                {
                    Text = string.Format(loc["hover.morereplies"], n - 3),
                    Margin = new Thickness(EdgeBand + 10, 2, 0, 0),
                };
                more.SetResourceReference(TextBlock.FontSizeProperty, "UiFontSizeSmall");
                more.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
                panel.Children.Add(more);
            }

            return panel;
        }

        /// <summary>The author's initials — first letter of each of the author's first two
        /// words, whitespace and punctuation aside.</summary>
        internal static string Initials(string name)
        {
            // Words whose first character is punctuation or a symbol are dropped, so "(Ann) Lee"
            // gives "L", not "(L".
            string[] words = name
                .Split([' ', '.', '_', '-', '@'], StringSplitOptions.RemoveEmptyEntries)
                .Where(w => char.IsLetterOrDigit(w[0])).ToArray();

            // A Thai leading vowel is written before the consonant it follows in sound, so a word
            // opening with one takes its second letter as the initial.
            // A name with no word at all falls back to its own first character, or "?" when empty.
            static string First(string w) => ((w.Length > 1 && w[0] is >= '\u0E40' and <= '\u0E44' ? w[1] : w[0])).ToString();

            // Only the first two words count: "Mary Ann Lee" gives "MA"; a name of separators
            // alone, such as "--", falls back to its first character "-".
            return words.Length == 0 ? (name.Length > 0 ? name[..1].ToUpperInvariant() : "?")
                 : words.Length == 1 ? First(words[0]).ToUpperInvariant()
                 : (First(words[0]) + First(words[1])).ToUpperInvariant();
        }

        /// <summary>One stable colour per author — FNV-1a over the name, not String.GetHashCode,
        /// which in .NET is randomised per process (the same author would change colour on
        /// every open). Muted tones so the badge reads under white initials.</summary>
        internal static WpfColor BadgeColour(string author)
        {
            // Eight tones, all dark enough for white initials on.
            WpfColor[] palette =
            [
                WpfColor.FromRgb(0xC2, 0x3B, 0x3B), WpfColor.FromRgb(0x2F, 0x6F, 0xB5),
                WpfColor.FromRgb(0x2E, 0x8B, 0x57), WpfColor.FromRgb(0x8E, 0x5C, 0xB8),
                WpfColor.FromRgb(0xC2, 0x7A, 0x1E), WpfColor.FromRgb(0x1F, 0x8A, 0x8A),
                WpfColor.FromRgb(0x6B, 0x6F, 0x7A), WpfColor.FromRgb(0xB8, 0x4A, 0x86),
            ];
            // FNV-1a 32-bit: offset basis 2166136261, prime 16777619; uint arithmetic wraps
            // silently, so the multiply never throws in a checked-free build and the same name
            // always lands on the same slot.
            uint h = 2166136261;
            // Trimmed and lower-cased first, so "Ann Lee" and " ann lee" share one colour; the
            // hash runs over UTF-16 chars, not code points.
            foreach (char ch in author.Trim().ToLowerInvariant()) h = (h ^ ch) * 16777619;
            // The modulo keeps the index in 0..7; adding or reordering palette entries reshuffles
            // every author's colour.
            return palette[h % (uint)palette.Length];
        }

        /// <summary>The full date AND time, in the app's language, with an explicit
        /// day-month-year pattern.</summary>
        private static string When(DateTime at)
        {
            // th-TH defaults to the Buddhist calendar; the Gregorian one keeps the year as elsewhere.
            CultureInfo ci = (CultureInfo)CultureInfo.GetCultureInfo(Loc.Instance.IsThai ? "th-TH" : "en-GB").Clone();
            // Cloned before the calendar is set because GetCultureInfo returns a read-only shared
            // instance; without Clone this assignment throws.
            ci.DateTimeFormat.Calendar = new System.Globalization.GregorianCalendar();
            // With the Gregorian calendar a date in 2024 shows as 2024 under th-TH, not the
            // Buddhist-era 2567.
            return at.ToString("d MMM yyyy  HH:mm", ci);
        }

        /// <summary>A comment's text for a card: its first non-empty lines, capped in lines and
        /// characters, with an ellipsis where it was cut.</summary>
        private static string Snippet(string text, int maxLines = 3, int maxChars = 160)
        {
            // Null, empty or whitespace-only text gives an empty string, which the card takes as
            // no body.
            if (string.IsNullOrWhiteSpace(text)) return "";
            // Line endings are normalised first so "\r\n" does not leave empty lines between each
            // real one.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
                            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(maxLines).ToList();
            string body = string.Join("\n", lines);
            // Comparing against the trimmed original marks a cut when lines were dropped, even if
            // the kept text is short; blank lines removed inside the kept part also count as a
            // cut.
            bool cut = text.Trim().Length > body.Length;
            // Cutting to maxChars - 3 leaves room for the ellipsis: with 160, the body keeps at
            // most 157 characters before "…".
            if (body.Length > maxChars) { body = body[..(maxChars - 3)].TrimEnd(); cut = true; }
            return cut ? body + "…" : body;
        }

        /// <summary>Brings the next page carrying a comment on the selected layer into view
        /// and selects all of that layer's comments there — repeated clicks move down the
        /// document. A LOCKED layer's comments are located the same but not selected.</summary>
        internal void LocateCommentLayer(CommentLayerRow row)
        {
            var doc = Doc;
            if (doc is null) return;
            // Transient comments are never counted, either for finding pages or for selecting.
            var pages = doc.Pages.Where(p => p.Annotations.Any(a => a.Layer == row.Name && !a.IsTransient)).ToList();
            if (pages.Count == 0) { doc.Status = string.Format(L("cl.loc.none"), row.Name); return; }
            // A hidden layer reports itself and moves nothing, but only after an empty layer has
            // been reported as empty.
            if (!row.IsVisible) { doc.Status = string.Format(L("cl.loc.hidden"), row.Name); return; }

            // Locating again continues from the page already shown.
            int from = row.Name == _clLocateName ? _clLocatePage : -1;
            // Past the last matching page it wraps to the first, so repeated clicks cycle through
            // the document.
            var page = pages.FirstOrDefault(p => p.Index > from) ?? pages[0];
            _clLocateName = row.Name;
            _clLocatePage = page.Index;

            // The whole layer on that page, not one comment, is brought into view.
            var onLayer = page.Annotations.Where(a => a.Layer == row.Name && !a.IsTransient).ToList();
            const double margin = 6; // pt, per side
            var union = WpfRect.Empty;
            // Union of an empty Rect with a box yields that box, so the first comment seeds the
            // bounds.
            foreach (var a in onLayer) union.Union(BoundsOf(a));
            if (!row.IsLocked) // a locked layer's comments cannot be selected
            {
                // The first comment replaces any selection; the rest are toggled in, so earlier
                // selections elsewhere are dropped.
                SelectAnnotation(onLayer[0], page);
                foreach (var a in onLayer.Skip(1)) ToggleInSelection(a, page);
            }
            if (!union.IsEmpty)
                ScrollToBox(page.Index, union.X, union.Y, union.Width, union.Height, margin, scrollOnly: true);
            doc.Status = string.Format(L("cl.loc.found"), onLayer.Count, row.Name, page.PageNumber,
                pages.Count > 1 ? string.Format(L("cl.loc.more"), pages.Count) : "");
        }

        /// <summary>Brings the next page drawing content in a page layer into view and outlines
        /// that content there a moment; repeated clicks move down the document and round again.
        /// A page that names the layer but draws nothing in it is passed over.</summary>
        internal void LocatePageLayer(LayerRow row)
        {
            if (Doc is not { } doc) return;
            string key = string.Join(" ", row.Indices);
            int from = key == _locateKey ? _locateAt : -1;
            bool InLayer(IntPtr o) => PdfiumNative.LayerNamesOf(o).Any(n => n.Trim() == row.Name);
            foreach (int i in row.Pages.Where(i => i > from).Concat(row.Pages.Where(i => i <= from)))
            {
                if (i >= doc.Pages.Count) continue;
                _locateGroups = doc.Renderer.ObjectBoxesWhere(i, InLayer);
                if (_locateGroups.Count == 0) continue;
                _flashTimer?.Stop(); // the outline shown now stays until the next one is drawn
                (_locateKey, _locateAt, _flashPage) = (key, i, doc.Pages[i]);
                _locateShapes = doc.Renderer.LayerShapesWhere(i, InLayer);
                var union = WpfRect.Empty;
                foreach (var box in _locateGroups) union.Union(box);
                ScrollToBox(i, union.X, union.Y, union.Width, union.Height, 6, scrollOnly: true);
                // Drawn once the page is laid out where it was scrolled to.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, FlashLocated);
                return;
            }
        }

        /// <summary>Outlines the located layer content (<see cref="_locateShapes"/>) on its page
        /// (<see cref="_flashPage"/>) for a moment and a half, taking away the outline before.</summary>
        private void FlashLocated()
        {
            if (_flashTimer?.Tag is System.Windows.Shapes.Path { Parent: Canvas shownOn } shown) shownOn.Children.Remove(shown);
            if (_flashPage is not { } page || _locateShapes is not { } shapes || OverlayOf(page) is not { } cvs) return;
            var outline = new GeometryGroup();
            foreach (var box in shapes.Regions.Concat(shapes.Points)) outline.Children.Add(new RectangleGeometry(box));
            if (shapes.Stems != null) outline.Children.Add(shapes.Stems);
            var mark = new System.Windows.Shapes.Path
            {
                Data = outline, Stroke = new SolidColorBrush(WpfColor.FromRgb(0x1E, 0x6F, 0xD9)),
                StrokeThickness = 2 / ViewZoom, IsHitTestVisible = false,
            };
            cvs.Children.Add(mark);
            if (_flashTimer == null)
            {
                _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                _flashTimer.Tick += (_, _) =>
                {
                    _flashTimer.Stop();
                    (_flashPage, _locateShapes) = (null, null);
                    FlashLocated();
                };
            }
            _flashTimer.Tag = mark;
            _flashTimer.Stop();
            _flashTimer.Start();
        }

        private static WpfRect BoundsOf(Annotation a) => a.IsBox
            // Floored at one point, so a zero-width box still has bounds.
            ? new WpfRect(a.X, a.Y, Math.Max(1, a.Width), Math.Max(1, a.Height))
            // A line's two ends.
            : new WpfRect(new WpfPoint(a.X, a.Y), new WpfPoint(a.X2, a.Y2));

        /// <summary>Dragging comments over the Layers tab opens it; the tab itself takes no drop.</summary>
        private void LayersTab_DragEnter(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("torbeNor.Comments")) return;
            LayersTab.IsSelected = true;
            // Effects None with Handled keeps the tab from showing a drop cursor while it still
            // switches tabs.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>A move of the selected comments that leaves the pages sideways goes on as a
        /// "torbeNor.Comments" drag, for a comment layer's row to take (past their top or bottom
        /// they scroll); true when it did.</summary>
        private bool DragSelectionOut(System.Windows.Input.MouseEventArgs e)
        {
            double across = e.GetPosition(PagesList).X;
            if (across >= 0 && across <= PagesList.ActualWidth) return false;
            EndEdit(null); // the move is let go: the comments stay where they were
            DragDrop.DoDragDrop(PagesList, new DataObject("torbeNor.Comments", SelectedGroup().Select(x => x.A).ToList()), DragDropEffects.Move);
            return true;
        }

        /// <summary>There is a selected comment to move.</summary>
        internal bool HasCommentSelection => _selectedAnn != null;

        /// <summary>Moves the selected comments to the named layer.</summary>
        internal void MoveSelectionToLayer(string name)
        {
            if (Doc is null || _selectedAnn is null) return;
            // The whole selected group is gathered before FlushEdit, so a pending edit is
            // committed before the move.
            var whole = SelectedGroup().Select(x => x.Item1).ToList();
            FlushEdit();
            Doc.MoveToCommentLayer(whole, name);
        }

        private void UpdateListSelection()
        {
            if (Doc != null) Doc.CommentSelectionCount = SelectedGroup().Count;
        }

        /// <summary>Picking rows replaces what was selected by default. With the modifier
        /// the picked rows join the selection.</summary>
        internal void PickFromList(System.Collections.Generic.IReadOnlyList<CommentListItem> items, bool add)
        {
            if (Doc is null || items.Count == 0) return;
            var first = items[0];
            // Only the first row's hidden state stops the pick; later hidden rows are filtered out
            // instead.
            if (first.IsHidden) { Doc.Status = string.Format(L("cm.hidden"), first.Layer ?? ""); return; } // a hidden comment takes no selection — the status says why
            var picked = items.Where(i => !i.IsHidden && !i.Ann.Unpickable).ToList(); // a LOCKED layer's rows stay listed but a click on one selects nothing
            // Without the modifier the old selection is cleared first, so a pick of all-locked
            // rows leaves nothing selected.
            if (!add) SelectAnnotation(null, null);
            foreach (var item in picked)
                if (!IsInSelection(item.Ann)) { if (_selectedAnn is null) SelectAnnotation(item.Ann, item.Page); else ToggleInSelection(item.Ann, item.Page); }
            Reveal(first);
        }
        internal void ToggleFromList(CommentListItem item)
        {
            if (item.IsHidden || item.Ann.Unpickable) { Reveal(item); return; } // a hidden or locked comment takes no selection, but is still shown
            ToggleInSelection(item.Ann, item.Page);
            // A row toggled out of the selection is not scrolled to.
            if (IsInSelection(item.Ann)) Reveal(item);
        }
        private void Reveal(CommentListItem item)
        {
            var r = BoundsOf(item.Ann);
            ScrollToBox(item.Page.Index, r.X, r.Y, r.Width, r.Height, 6, scrollOnly: true);
        }
        internal void DeleteSelectionFromList() { if (_selectedAnn is not null) DeleteSelection(); }

        internal void MoveSelectionToLayerOrNone(string name)
        {
            if (Doc is null || _selectedAnn is null) return;
            var whole = SelectedGroup().Select(x => x.Item1).ToList();
            FlushEdit();
            Doc.MoveToCommentLayer(whole, name);
        }

        /// <summary>The review-status submenu for the comments the menu acts on.</summary>
        private System.Windows.Controls.MenuItem StatusMenu(PageViewModel page, Annotation hit)
        {
            var which = SelectionOnPage(page, hit);
            var item = new MenuItem { Header = L("rv.status") };
            var menu = MenuIcon.With(item, SymbolRegular.FlagOff16);
            foreach (var c in ReviewItems(which))
                menu.Items.Add(c);
            return menu;
        }

        /// <summary>Review-status checks, one per state the document carries, then a separator
        /// and the "Marked" toggle for the current author.</summary>
        internal System.Collections.Generic.List<System.Windows.Controls.Control> ReviewItems(
            System.Collections.Generic.IReadOnlyCollection<Annotation> which)
        {
            var items = new System.Collections.Generic.List<System.Windows.Controls.Control>();
            foreach (var st in DocumentViewModel.ReviewStates)
            {
                var item = new MenuItem
                {
                    Header = L("rv." + st.ToLowerInvariant()),
                    IsCheckable = true,
                    IsChecked = which.All(a => (a.ReviewStatus ?? "None") == st),
                };
                // Copied to a local so each click handler holds its own state.
                var state = st;
                item.Click += (_, _) => { FlushEdit(); Doc?.SetReviewState(which, state); };
                items.Add(item);
            }
            items.Add(new System.Windows.Controls.Separator());
            var me = IdentityService.AuthorName;
            // With no comments, "Marked" is unchecked and a click marks nothing.
            bool allMarked = which.Count > 0 && which.All(a => a.IsMarkedBy(me));
            var mark = new MenuItem
            {
                Header = L("rv.marked"),
                IsCheckable = true,
                IsChecked = allMarked,
                ToolTip = L("rv.markedtip"),
            };
            // The click inverts the state read when the menu was built: a mixed selection gets
            // marked by all.
            mark.Click += (_, _) => { FlushEdit(); Doc?.SetMarked(which, !allMarked); };
            items.Add(mark);
            return items;
        }

        /// <summary>Lock and may-print checks for the given comments. An item is checked when
        /// every comment has the flag set; a click sets or clears it for all of them.</summary>
        internal System.Collections.Generic.List<System.Windows.Controls.Control> FlagItems(
            System.Collections.Generic.IReadOnlyCollection<Annotation> which)
        {
            bool allLocked = which.Count > 0 && which.All(a => a.IsLocked);
            bool allPrint = which.Count > 0 && which.All(a => a.IsPrintable);
            var l = new MenuItem { Header = L("ann.lockeditem"), IsCheckable = true, IsChecked = allLocked,
                ToolTip = L("ann.lockedtip") };
            // The value is captured at menu build time, so a mixed group is locked by all, not
            // toggled one by one.
            l.Click += (_, _) => SetFlag(which, c => c.IsLocked = !allLocked);
            var p = new MenuItem { Header = L("ann.printable"), IsCheckable = true, IsChecked = allPrint,
                ToolTip = L("ann.printabletip") };
            p.Click += (_, _) => SetFlag(which, c => c.IsPrintable = !allPrint);
            return [l, p];
        }

        /// <summary>Locks or unlocks the given comments — the same command the menu runs.</summary>
        internal void LockComments(System.Collections.Generic.IReadOnlyCollection<Annotation> which, bool locked)
            => SetFlag(which, a => a.IsLocked = locked);

        /// <summary>One undo point per group change: every flag write, then the document
        /// marked once.</summary>
        private void SetFlag(System.Collections.Generic.IReadOnlyCollection<Annotation> which, System.Action<Annotation> set)
        {
            // An empty set pushes no undo point and leaves the document clean.
            if (Doc is null || which.Count == 0) return;
            FlushEdit();
            // The undo point is pushed before any flag changes, so one undo restores every comment
            // in the group.
            Doc.PushUndo();
            foreach (var c in which) set(c);
            Doc.MarkDirty();
        }
    }
}
