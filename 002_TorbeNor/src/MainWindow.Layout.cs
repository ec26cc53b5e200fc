/*
 * Builds the main window's whole visual tree in code: BuildLayout configures controls that already
 * exist as fields, nests them section by section, and returns a four-row root grid holding the
 * ribbon, the document tabs, a middle cell and the status bar. The middle cell stacks the
 * five-column viewer and the start screen, whose visibilities are bound to HasDocuments and
 * ShowsStart on the window's data context. Page, tab, thumbnail and recent-file item templates are
 * parsed from XAML strings at run time, so their bindings resolve against each DocumentViewModel,
 * PageViewModel or annotation item. WirePanels attaches the panels' events and the window's key
 * handlers. The two routed handlers send clicks from templated items back to the shell or to a
 * page's input overlay. PopAiOut moves the AI panel between its docked column and a window of its
 * own.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace TorbeNor;

/// <summary>
/// The window's plain layout: the controls <c>InitializeComponent</c> makes, placed in a grid —
/// the ribbon, the document tabs, the banners, the left panel (thumbnails, bookmarks, comments,
/// attachments, layers), the pages with rulers and their layers, the properties and AI panels, the
/// start screen and the status bar — and the templates that show the documents and pages.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// With no source the binding resolves against the target's DataContext; with a source it reads
    /// that object instead. For example, Bind("ActiveDocument.Status") follows the window's data
    /// context, while Bind("Greeting", start) reads the StartInfo directly.
    /// </summary>
    private static Binding Bind(string path, object? source = null, BindingMode mode = BindingMode.OneWay)
        => source == null ? new Binding(path) { Mode = mode } : new Binding(path) { Source = source, Mode = mode };

    /// <summary>A template written as XAML (the editor's and the Loc assembly named as v: and m:).</summary>
    private static DataTemplate Template(string body) => (DataTemplate)XamlReader.Parse(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
        "xmlns:v='clr-namespace:TorbeNor.Views;assembly=torbeNor'>" + body + "</DataTemplate>");

    /// <summary>
    /// Sets the attached DockPanel.Dock value and returns the same element, so it can be added
    /// inline; the side only takes effect when the parent is a DockPanel.
    /// </summary>
    private static T Docked<T>(T element, System.Windows.Controls.Dock side) where T : UIElement
    {
        DockPanel.SetDock(element, side);
        return element;
    }

    /// <summary>
    /// Sets the attached Grid.Row and Grid.Column values and returns the element for inline adding;
    /// column defaults to 0. ViewerRoot and StartLayout use only row 0, so calls there read as
    /// Cell(x, 0, column).
    /// </summary>
    private static T Cell<T>(T element, int row, int column = 0) where T : UIElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// Wraps the children in a WrapPanel, so a ribbon tab's controls flow onto a further line when
    /// the window is narrow; children keep their argument order.
    /// </summary>
    private static WrapPanel Strip(params UIElement[] children)
    {
        var panel = new WrapPanel { Margin = new Thickness(4) };
        // WPF refuses to add an element that already has a logical parent, so every control passed
        // here must still be free.
        foreach (var c in children) panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// Works top to bottom, building each section into a local panel, and only at the end places
    /// the four sections into the rows of the root grid it returns.
    /// </summary>
    private UIElement BuildLayout()
    {
        // ---- ribbon ----
        RecentBtn.Content = L("mw.recent");
        RecentBtn.ContextMenu = RecentMenu;
        RecentBtn.Margin = new Thickness(4);
        LoupeBtn.Content = L("mw.loupe");
        PagesPanelBtn.Content = L("mw.pages");
        // Starts checked while LeftCollapsedStrip below starts collapsed, so the toggle and the
        // visible left panel agree at start.
        PagesPanelBtn.IsChecked = true;
        PropsPanelBtn.Content = L("mw.props");
        HlDropToggle.Content = "▾";
        RibbonPinListBtn.Content = L("mw.pins");
        ResumeToggle.Content = L("mw.resume");
        PageBox.Width = 48;
        (ToolsTab.Header, CommentTab.Header, EditTab.Header, FormFillTab.Header, FormDesignTab.Header, ProtectTab.Header, SignTab.Header)
            = (L("mw.tab.tools"), L("mw.tab.comment"), L("mw.tab.edit"), L("mw.tab.formfill"), L("mw.tab.formdesign"), L("mw.tab.protect"), L("mw.tab.sign"));
        ToolsTab.Content = Strip(PageBox, LoupeBtn, PagesPanelBtn, PropsPanelBtn);
        CommentTab.Content = Strip(HlDropToggle, SwatchGrid);
        FillCommentTab();
        EditTab.Content = Strip(PagesTabPanel, RibbonPinListBtn, ResumeToggle);
        // The tabs go into the ribbon in this fixed order, so SelectedIndex 0 below picks
        // ToolsTab.
        foreach (var tab in new[] { ToolsTab, CommentTab, EditTab, FormFillTab, FormDesignTab, ProtectTab, SignTab }) Ribbon.Items.Add(tab);
        // Runs only after all seven tabs are in Ribbon.Items.
        FillRibbon();
        Ribbon.SelectedIndex = 0;
        var ribbonRow = new DockPanel();
        ribbonRow.Children.Add(Docked(RecentBtn, System.Windows.Controls.Dock.Left));
        ribbonRow.Children.Add(Docked(WhatsNewBadge, System.Windows.Controls.Dock.Right));
        // Added last and undocked, the ribbon is the DockPanel's fill child and takes the width
        // between RecentBtn and WhatsNewBadge.
        ribbonRow.Children.Add(Ribbon);

        // ---- document tabs and search ----
        TabLeft.Content = "‹";
        TabRight.Content = "›";
        TabScroll.Content = TabStrip;
        // Hidden, unlike Disabled, still lets the tab strip grow wider than the viewport and be
        // scrolled from code, so tabs can overflow without showing a bar. Disabling the vertical
        // bar keeps the strip's height fitted to the row.
        TabScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        TabScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Each tab's item is a DocumentViewModel, which the template below binds through Title and
        // HasUnsavedChanges.
        TabStrip.ItemsSource = _shell.Documents;
        // Replaces the default vertical items panel with a horizontal StackPanel so the tabs sit
        // in one row.
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        TabStrip.ItemsPanel = new ItemsPanelTemplate(row);
        // Each tab has two buttons that differ only by Tag, 'show' and 'close', which
        // TabStrip_ButtonClick reads. The bullet after the title is collapsed by default, and its
        // trigger shows it only while HasUnsavedChanges is true.
        TabStrip.ItemTemplate = Template(
            "<Border Margin='0,0,2,0' Padding='8,3' BorderThickness='1,1,1,0' BorderBrush='{DynamicResource ControlStrokeColorDefaultBrush}'>" +
            "<StackPanel Orientation='Horizontal'>" +
            "<Button Tag='show' Content='{Binding Title}' BorderThickness='0' Background='Transparent' MaxWidth='220' />" +
            "<TextBlock Text=' •' VerticalAlignment='Center'><TextBlock.Style><Style TargetType='TextBlock'>" +
            "<Setter Property='Visibility' Value='Collapsed' /><Style.Triggers><DataTrigger Binding='{Binding HasUnsavedChanges}' Value='True'>" +
            "<Setter Property='Visibility' Value='Visible' /></DataTrigger></Style.Triggers></Style></TextBlock.Style></TextBlock>" +
            "<Button Tag='close' Content='×' BorderThickness='0' Background='Transparent' Margin='4,0,0,0' />" +
            "</StackPanel></Border>");
        // One handler on the ItemsControl catches the Click events that bubble up from every tab's
        // templated buttons, so no button needs wiring of its own.
        TabStrip.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(TabStrip_ButtonClick));
        SearchBox.Width = 200;
        SearchListBtn.Content = "≡";
        var tabRow = new DockPanel { Margin = new Thickness(4, 0, 4, 0) };
        // In a DockPanel the first child docked to a side sits outermost. SearchListBtn therefore
        // ends up at the far right with SearchBox inside it, and TabLeft sits at the far left with
        // TabRight next to it.
        tabRow.Children.Add(Docked(SearchListBtn, System.Windows.Controls.Dock.Right));
        tabRow.Children.Add(Docked(SearchBox, System.Windows.Controls.Dock.Right));
        tabRow.Children.Add(Docked(TabLeft, System.Windows.Controls.Dock.Left));
        tabRow.Children.Add(Docked(TabRight, System.Windows.Controls.Dock.Left));
        // The scroll viewer's existing parent, not the viewer itself, becomes the fill child. This
        // needs TabScroll to already sit inside a UIElement, because the cast throws on null or on
        // any other parent.
        tabRow.Children.Add((UIElement)TabScroll.Parent);

        // ---- left panel ----
        var pagesPart = new DockPanel();
        // The pick bar starts collapsed and is docked above the thumbnails; the list, added last,
        // fills the rest.
        ThumbPickBar.Child = ThumbPickText;
        ThumbPickBar.Visibility = Visibility.Collapsed;
        pagesPart.Children.Add(Docked(ThumbPickBar, System.Windows.Controls.Dock.Top));
        pagesPart.Children.Add(ThumbList);
        // Extended selection lets Shift and Ctrl pick several thumbnails at once.
        ThumbList.SelectionMode = SelectionMode.Extended;
        // Uses the menu that holds ThumbCtxHeader. The `as` cast gives null, leaving the list
        // without a menu, if that header's parent is not a ContextMenu.
        ThumbList.ContextMenu = ThumbCtxHeader.Parent as ContextMenu;
        // Under each thumbnail its number and badges: text, picture or scan with text; form, signature, comments.
        var badges = new[] { ("Aa", "tb.text", "IsText"), ("▨", "tb.picture", "IsPicture"), ("▨Aa", "tb.scantext", "IsScannedText"),
            ("☑", "di.form", "Form"), ("✍", "di.signatures", "Signature"), ("✎", "mw.tab.comments", "Comment") };
        // Each badge tuple is a glyph, a localisation key for its tooltip, and a property under
        // Badges that drives its visibility. string.Concat emits one TextBlock per tuple, and the
        // doubled braces in the interpolated string come out single. ("Aa", "tb.text", "IsText")
        // becomes Visibility='{Binding Badges.IsText, Converter={StaticResource shown}}'. Tooltip
        // text is escaped so quotes, ampersands or angle brackets in a translation cannot break
        // the XAML parse.
        ThumbList.ItemTemplate = Template(
            "<StackPanel Margin='4'><StackPanel.Resources><BooleanToVisibilityConverter x:Key='shown' /></StackPanel.Resources>" +
            "<Border BorderThickness='1' BorderBrush='{DynamicResource Brush.PageEdge}' Background='White' HorizontalAlignment='Center'>" +
            "<Image Source='{Binding Thumbnail}' Width='120' /></Border>" +
            "<StackPanel Orientation='Horizontal' HorizontalAlignment='Center'><TextBlock Text='{Binding PageNumber}' />" +
            string.Concat(badges.Select(b => $"<TextBlock Text='{b.Item1}' Margin='4,0,0,0' Opacity='0.7' ToolTip='{System.Security.SecurityElement.Escape(L(b.Item2))}' " +
                $"Visibility='{{Binding Badges.{b.Item3}, Converter={{StaticResource shown}}}}' />")) + "</StackPanel></StackPanel>");
        // Virtualizing makes containers only for the thumbnails in view, not for every page.
        VirtualizingPanel.SetIsVirtualizing(ThumbList, true);
        // Pages and Bookmarks go in first, then Comments, Attachments and Layers, so index 0 of
        // LeftTabs is the pages tab.
        LeftTabs.Items.Add(new TabItem { Header = L("mw.tab.pages"), Content = pagesPart });
        LeftTabs.Items.Add(new TabItem { Header = L("mw.tab.bookmarks"), Content = BookmarksPanelView });
        CommentsTab.Header = L("mw.tab.comments");
        CommentsTab.Content = CommentsPanelView;
        AttachmentsTab.Header = L("mw.tab.attachments");
        LayersTab.Header = L("mw.tab.layers");
        LayersTab.Content = _layersPanel;
        // Lets the Layers tab accept drag-and-drop; the drop of comments onto a row is handled
        // through _layersPanel.CommentsDropped in WirePanels.
        LayersTab.AllowDrop = true;
        foreach (var tab in new[] { CommentsTab, AttachmentsTab, LayersTab }) LeftTabs.Items.Add(tab);
        LeftPanel.Child = LeftTabs;
        // The Transparent background, unlike null, makes the whole 12-unit strip take mouse hits,
        // so it can be clicked anywhere once shown.
        LeftCollapsedStrip.Width = 12;
        LeftCollapsedStrip.Background = Brushes.Transparent;
        LeftCollapsedStrip.Cursor = Cursors.Hand;
        LeftCollapsedStrip.Visibility = Visibility.Collapsed;
        // A GridSplitter with Stretch horizontal alignment resizes the columns on either side of
        // it, here LeftCol against the pages.
        LeftSplitter.Width = 4;
        LeftSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        LeftCol.Width = new GridLength(260);

        // ---- pages, rulers and what lies over them ----
        PagesList.HorizontalContentAlignment = HorizontalAlignment.Center;
        // A resource reference behaves like DynamicResource, so the canvas colour follows a theme
        // change.
        PagesList.SetResourceReference(BackgroundProperty, "Brush.CanvasAdaptive");
        PagesList.BorderThickness = new Thickness(0);
        VirtualizingPanel.SetIsVirtualizing(PagesList, true);
        // Pixel scrolling moves by distance rather than by whole items. With tall pages, item
        // scrolling would jump a full page per step.
        VirtualizingPanel.SetScrollUnit(PagesList, ScrollUnit.Pixel);
        ScrollViewer.SetHorizontalScrollBarVisibility(PagesList, ScrollBarVisibility.Auto);
        // In a Grid, later children draw on top. The order here is: white page, rendered image,
        // redaction and dashed previews, reply and signature badges, stamp box, InputOverlay, note
        // popups. LayoutTransform, unlike RenderTransform, changes the measured size, so the
        // scroll extent follows Zoom; a BaseWidth of 600 at Zoom 1.5 lays out 900 wide. The stamp
        // path is not hit-testable, so clicks reach the transparent overlay. A note popup gets its
        // NotePopup template only while Kind is Note, IsSelected is true and IsNoteEditing is
        // true.
        PagesList.ItemTemplate = Template(
            "<Grid Width='{Binding BaseWidth}' Height='{Binding BaseHeight}' Margin='0,8'>" +
            "<Grid.LayoutTransform><ScaleTransform ScaleX='{Binding Zoom}' ScaleY='{Binding Zoom}' /></Grid.LayoutTransform>" +
            "<Border Background='White' BorderThickness='0.5' BorderBrush='{DynamicResource Brush.PageEdge}' />" +
            // The picture carries the comments: the page is drawn with the visible ones written in as they are
            // saved (DocumentViewModel.RebuildDisplay).
            "<Image Source='{Binding Image}' Stretch='Fill' />" +
            // Under the overlay: what a blurring or pixelating redaction box will leave of the page under it, and
            // what is never written: the dashed box of a signature being placed or of an area being cropped.
            "<ItemsControl ItemsSource='{Binding Annotations}'>" +
            "<ItemsControl.ItemsPanel><ItemsPanelTemplate><Canvas /></ItemsPanelTemplate></ItemsControl.ItemsPanel>" +
            "<ItemsControl.ItemContainerStyle><Style TargetType='ContentPresenter'>" +
            "<Setter Property='Canvas.Left' Value='{Binding X}' /><Setter Property='Canvas.Top' Value='{Binding Y}' /></Style></ItemsControl.ItemContainerStyle>" +
            "<ItemsControl.ItemTemplate><DataTemplate><Grid><Image Source='{Binding RedactPreview}' Width='{Binding Width}' Height='{Binding Height}' Stretch='Fill' />" +
            "<Rectangle x:Name='Preview' Width='{Binding Width}' Height='{Binding Height}' StrokeThickness='{Binding StrokeThickness}' " +
            "StrokeDashArray='4 3' Visibility='Collapsed'><Rectangle.Stroke><SolidColorBrush Color='{Binding Color}' /></Rectangle.Stroke></Rectangle></Grid>" +
            "<DataTemplate.Triggers><DataTrigger Binding='{Binding Kind}' Value='SignaturePreview'><Setter TargetName='Preview' Property='Visibility' Value='Visible' /></DataTrigger>" +
            "<DataTrigger Binding='{Binding Kind}' Value='CropPreview'><Setter TargetName='Preview' Property='Visibility' Value='Visible' /></DataTrigger>" +
            "</DataTemplate.Triggers></DataTemplate></ItemsControl.ItemTemplate></ItemsControl>" +
            "<v:ReplyBadgeLayer /><v:SignatureBadgeLayer />" +
            // On a page designing a stamp: the box the stamp will take, which the crop gestures draw, resize and move.
            "<Path Stroke='DodgerBlue' StrokeThickness='1' StrokeDashArray='4 3' IsHitTestVisible='False'><Path.Data><RectangleGeometry Rect='{Binding StampEdge}' /></Path.Data></Path>" +
            "<Canvas x:Name='InputOverlay' Background='Transparent' ClipToBounds='True' />" +
            // Over the overlay, so it takes its own clicks: a note's popup while the note is selected and open.
            "<ItemsControl ItemsSource='{Binding Annotations}'>" +
            "<ItemsControl.ItemsPanel><ItemsPanelTemplate><Canvas /></ItemsPanelTemplate></ItemsControl.ItemsPanel>" +
            "<ItemsControl.ItemContainerStyle><Style TargetType='ContentPresenter'>" +
            "<Setter Property='Canvas.Left' Value='{Binding X}' /><Setter Property='Canvas.Top' Value='{Binding Y}' /></Style></ItemsControl.ItemContainerStyle>" +
            "<ItemsControl.ItemTemplate><DataTemplate><ContentControl x:Name='Note' Content='{Binding}' Focusable='False' Visibility='Collapsed'>" +
            "<ContentControl.RenderTransform><TranslateTransform X='{Binding NotePopupDx}' Y='{Binding NotePopupDy}' /></ContentControl.RenderTransform></ContentControl>" +
            "<DataTemplate.Triggers><MultiDataTrigger><MultiDataTrigger.Conditions><Condition Binding='{Binding Kind}' Value='Note' />" +
            "<Condition Binding='{Binding IsSelected}' Value='True' /><Condition Binding='{Binding IsNoteEditing}' Value='True' /></MultiDataTrigger.Conditions>" +
            "<Setter TargetName='Note' Property='Visibility' Value='Visible' />" +
            "<Setter TargetName='Note' Property='ContentTemplate'><Setter.Value><DataTemplate><v:NotePopup /></DataTemplate></Setter.Value></Setter>" +
            "</MultiDataTrigger></DataTemplate.Triggers></DataTemplate></ItemsControl.ItemTemplate></ItemsControl></Grid>");
        // Catches right-button releases bubbling up from any page, including ones already marked
        // handled by nothing, and routes them through the overlay lookup below.
        PagesList.AddHandler(MouseRightButtonUpEvent, new MouseButtonEventHandler(PagesList_OverlayRightButtonUp));
        // Keeps the active document's Viewport equal to the list's actual size each time the list
        // is resized; with no document, nothing is stored.
        PagesList.SizeChanged += (_, _) => { if (Doc != null) Doc.Viewport = new Size(PagesList.ActualWidth, PagesList.ActualHeight); };
        RulerUnitButton.Text = "mm";
        TopRuler.Height = 20;
        LeftRuler.Width = 20;
        // A 2×2 grid with auto-sized first row and column: the 20-unit rulers take those, the
        // corner holds the unit button's parent, and the pages fill the star cell.
        var viewer = new Grid();
        viewer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        viewer.RowDefinitions.Add(new RowDefinition());
        viewer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        viewer.ColumnDefinitions.Add(new ColumnDefinition());
        viewer.Children.Add(Cell((UIElement)RulerUnitButton.Parent, 0, 0));
        viewer.Children.Add(Cell(TopRuler, 0, 1));
        viewer.Children.Add(Cell(LeftRuler, 1, 0));
        viewer.Children.Add(Cell(PagesList, 1, 1));
        SelBar.Child = SelBarCount;
        SelBar.Visibility = Visibility.Collapsed;
        SelBarLayer.Children.Add(SelBar);
        // SelBarLayer and later LoupeLayer share the pages' cell and, being added later, draw
        // above the pages.
        viewer.Children.Add(Cell(SelBarLayer, 1, 1));
        LoupeHost.Children.Add(LoupeGlass);
        LoupeHost.Children.Add(LoupeMagText);
        LoupeHost.Children.Add(LoupeHandle);
        LoupeHost.Visibility = Visibility.Collapsed;
        LoupeLayer.Children.Add(LoupeHost);
        viewer.Children.Add(Cell(LoupeLayer, 1, 1));
        // Hit-testable panels with a null background take no hits on their empty areas. Clicks
        // therefore fall through to the pages everywhere except on the selection bar or the loupe
        // parts themselves.
        SelBarLayer.IsHitTestVisible = LoupeLayer.IsHitTestVisible = true;
        SelBarLayer.Background = LoupeLayer.Background = null;
        // TopBars is docked above the viewer, which fills the remaining space.
        var centre = new DockPanel();
        centre.Children.Add(Docked(TopBars, System.Windows.Controls.Dock.Top));
        centre.Children.Add(viewer);

        // ---- the viewer's columns: left panel, pages, properties, AI ----
        ViewerRoot.ColumnDefinitions.Add(LeftCol);
        ViewerRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ViewerRoot.ColumnDefinitions.Add(new ColumnDefinition());
        ViewerRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ViewerRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // LeftPanel and LeftCollapsedStrip share one cell, so the strip takes the panel's place
        // when shown.
        var left = new Grid();
        left.Children.Add(LeftPanel);
        left.Children.Add(LeftCollapsedStrip);
        ViewerRoot.Children.Add(Cell(left, 0, 0));
        ViewerRoot.Children.Add(Cell(LeftSplitter, 0, 1));
        ViewerRoot.Children.Add(Cell(centre, 0, 2));
        PropsPanel.Visibility = Visibility.Collapsed;
        ViewerRoot.Children.Add(Cell(PropsPanel, 0, 3));
        AiAssistant.Visibility = Visibility.Collapsed;
        ViewerRoot.Children.Add(Cell(AiAssistant, 0, 4));
        // No source is set, so this reads HasDocuments from the window's DataContext; false maps
        // to Collapsed.
        ViewerRoot.SetBinding(VisibilityProperty, new Binding(nameof(MainViewModel.HasDocuments)) { Converter = new BooleanToVisibilityConverter() });

        // ---- start screen ----
        BuildStartScreen();
        // ViewerRoot and StartScreen share the middle cell. StartScreen is added later and draws
        // above whenever both are visible.
        StartScreen.SetBinding(VisibilityProperty, new Binding(nameof(MainViewModel.ShowsStart)) { Converter = new BooleanToVisibilityConverter() });
        StartScreen.SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        var middle = new Grid();
        middle.Children.Add(ViewerRoot);
        middle.Children.Add(StartScreen);

        // ---- status bar ----
        PinPageBtn.Content = PinPageIcon;
        PinListBtn.Content = L("mw.pins");
        ReaderBtn.Content = ReaderIcon;
        ReaderIcon.Data = Geometry.Parse("M0,2 L6,0 L12,2 L12,12 L6,10 L0,12 Z");
        ReaderIcon.Stroke = Brushes.Gray;
        StatusPageBox.Width = 48;
        // The path starts at the window's DataContext and walks through ActiveDocument to its
        // Status.
        _statusText.SetBinding(TextBlock.TextProperty, Bind("ActiveDocument.Status"));
        var status = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
        // The four controls dock left in this order, the theme button docks right, and
        // _statusText, added last, fills the width between them.
        foreach (var c in new UIElement[] { StatusPageBox, PinPageBtn, PinListBtn, ReaderBtn }) status.Children.Add(Docked(c, System.Windows.Controls.Dock.Left));
        var theme = new Button { Content = "◐", ToolTip = L("set.theme") };
        theme.Click += Theme_Toggle;
        status.Children.Add(Docked(theme, System.Windows.Controls.Dock.Right));
        status.Children.Add(_statusText);

        var root = new Grid();
        // Three auto rows for ribbon, tabs and status, plus one star row that gives the middle
        // section all remaining height.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        root.Children.Add(Cell(ribbonRow, 0));
        root.Children.Add(Cell(tabRow, 1));
        root.Children.Add(Cell(middle, 2));
        root.Children.Add(Cell(status, 3));
        // Runs only after the root grid holds all four sections.
        FillBars();
        return root;
    }

    /// <summary>The start screen's three columns: shortcuts on the left, the greeting and recent files in the middle, cards on the side.</summary>
    private void BuildStartScreen()
    {
        // Most start-screen bindings name this StartInfo as their explicit source, so they do not
        // depend on StartScreen's DataContext.
        var start = _shell.Start;
        // Gives column indexes 0 (left), 1 (gap), 2 (star main), 3 (gap) and 4 (side); content
        // goes into 0, 2 and 4.
        foreach (var column in new[] { StartLeftCol, StartGapLeft })
            StartLayout.ColumnDefinitions.Add(column);
        StartLayout.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var column in new[] { StartGapCol, StartSideCol })
            StartLayout.ColumnDefinitions.Add(column);
        StartLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StartLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StartLayout.Margin = new Thickness(32, 24, 32, 24);

        var greeting = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold };
        greeting.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.Greeting), start));
        var today = new TextBlock { Opacity = 0.7, Margin = new Thickness(0, 0, 0, 16) };
        today.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.Today), start));
        RecentSearchFrame.Child = RecentSearchBox;
        RecentSearchFrame.Margin = new Thickness(0, 0, 0, 8);
        (RvList.Content, RvDetails.Content, RvTiles.Content, RvThumbs.Content) = ("☰", "▤", "▦", "▣");
        var views = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var t in new[] { RvList, RvDetails, RvTiles, RvThumbs }) views.Children.Add(t);
        var recent = new ListBox { BorderThickness = new Thickness(0), MaxHeight = 520 };
        // Bound explicitly to the shell's Recent list; each item is shown with its FileName over
        // its Directory.
        recent.SetBinding(ItemsControl.ItemsSourceProperty, Bind(nameof(MainViewModel.Recent), _shell));
        recent.ItemTemplate = Template(
            "<StackPanel Margin='2,4'><TextBlock Text='{Binding FileName}' FontWeight='SemiBold' />" +
            "<TextBlock Text='{Binding Directory}' Opacity='0.6' FontSize='11' TextTrimming='CharacterEllipsis' /></StackPanel>");
        // Opens the selected entry's Path. A double click with no RecentFile selected does
        // nothing.
        recent.MouseDoubleClick += async (_, _) => { if (recent.SelectedItem is Services.RecentFile f) await _shell.Open(f.Path); };
        _recentList = recent;
        // These go into StartMain in this order: greeting, date, resume card, search, view
        // buttons, list.
        foreach (var c in new UIElement[] { greeting, today, ResumeCard(start), RecentSearchFrame, views, recent }) StartMain.Children.Add(c);

        var version = new TextBlock();
        version.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.Version), start));
        var released = new TextBlock { Opacity = 0.7 };
        released.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.ReleaseDate), start));
        var update = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };
        update.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.UpdateText), start));
        var licence = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };
        licence.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.LicenseText), start));
        SideAbout.Child = new StackPanel { Children = { version, released, update, licence, DevTierBox } };
        var news = new TextBlock { FontWeight = FontWeights.SemiBold };
        news.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.WhatsNewTitle), start));
        SideNew.Child = news;
        // The What's New card stays collapsed while HasWhatsNew is false.
        SideNew.SetBinding(VisibilityProperty, new Binding(nameof(StartInfo.HasWhatsNew)) { Source = start, Converter = new BooleanToVisibilityConverter() });
        var tip = new TextBlock { TextWrapping = TextWrapping.Wrap };
        tip.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.Tip), start));
        var where = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };
        where.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.TipWhere), start));
        TipBody.Children.Add(tip);
        TipBody.Children.Add(where);
        var counter = new TextBlock { Opacity = 0.6, FontSize = 11 };
        counter.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.TipCounter), start));
        TipTime.Child = counter;
        TipCard.Child = new StackPanel { Children = { TipBody, TipTime } };
        SideFolders.Child = new TextBlock { Text = L("mw.folders"), FontWeight = FontWeights.SemiBold };
        StartSide.ColumnDefinitions.Add(new ColumnDefinition());
        StartSide.ColumnDefinitions.Add(new ColumnDefinition());
        // Every side card gets the same padding, and a theme card background that updates through
        // a resource reference.
        foreach (var card in new[] { SideAbout, SideNew, TipCard, SideFolders })
        {
            card.Padding = new Thickness(12);
            card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            StartSide.Children.Add(card);
        }
        StartLayout.Children.Add(Cell(StartLeft, 0, 0));
        StartLayout.Children.Add(Cell(StartMain, 0, 2));
        StartLayout.Children.Add(Cell(StartSide, 0, 4));
        // The scroll viewer lets the whole start screen scroll vertically when the window is too
        // short for it.
        StartScreen.Children.Add(new ScrollViewer { Content = StartLayout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// The card of the file read last, while it is there: where it was left and how much is read,
    /// and a button that opens it at that page.
    /// </summary>
    private Border ResumeCard(StartInfo start)
    {
        var name = new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        // The path runs through Resume to FileName; while Resume is null the binding has no value
        // and the name stays empty.
        name.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.Resume) + "." + nameof(Services.RecentFile.FileName), start));
        var line = new TextBlock { Opacity = 0.7 };
        line.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.ResumeLine), start));
        var shown = new BooleanToVisibilityConverter();
        // With a Maximum of 1 and the default Minimum of 0, ResumeProgress is a fraction; 0.25
        // fills a quarter of the bar.
        var progress = new ProgressBar { Maximum = 1, Height = 4, Margin = new Thickness(0, 6, 0, 2) };
        progress.SetBinding(RangeBase.ValueProperty, Bind(nameof(StartInfo.ResumeProgress), start));
        progress.SetBinding(VisibilityProperty, new Binding(nameof(StartInfo.HasResumeProgress)) { Source = start, Converter = shown });
        var read = new TextBlock { Opacity = 0.6, FontSize = 11 };
        read.SetBinding(TextBlock.TextProperty, Bind(nameof(StartInfo.ResumeProgressText), start));
        var open = new Button { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        open.SetBinding(ContentControl.ContentProperty, Bind(nameof(StartInfo.ResumeButton), start));
        // Opening takes the document to where its reading was left (ReadingMarks).
        open.Click += async (_, _) => { if (start.Resume is { } file) await OpenRecent(file); };
        // The button docks right, and the text stack fills the rest of the card's width.
        var card = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 16),
            Child = new DockPanel { Children = { Docked(open, System.Windows.Controls.Dock.Right), new StackPanel { Children = { name, line, progress, read } } } },
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        // The whole card collapses while HasResume is false.
        card.SetBinding(VisibilityProperty, new Binding(nameof(StartInfo.HasResume)) { Source = start, Converter = shown });
        // How much is read needs the file's page count (its Facts), which the plain list view does not read.
        start.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(StartInfo.Resume) && start.Resume is { } file) RequestRecentFacts([file]); };
        return card;
    }

    /// <summary>Wires what the layout adds: the panels' requests, the tabs' buttons, the AI panel's popping out, the window's keys.</summary>
    private void WirePanels()
    {
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewKeyUp += Window_PreviewKeyUp;
        // When the window loses focus, the space key's release can go elsewhere, so the held-space
        // state is ended here.
        Deactivated += (_, _) => HoldSpace(false);
        BookmarksPanelView.GoTo += ScrollToPageTop;
        // These two are plain assignments, not event subscriptions, so each holds exactly one
        // callback.
        BookmarksPanelView.ViewTop = ViewTopForBookmark;
        BookmarksPanelView.TitleFromSelection = BookmarkTitleFromSelection;
        CommentsPanelView.Picked += PickFromList;
        CommentsPanelView.DeleteRequested += DeleteSelectionFromList;
        _layersPanel.Locate += LocateCommentLayer;
        _layersPanel.LocateContent += LocatePageLayer;
        // A delegate, so HasCommentSelection is read fresh each time the layers panel asks.
        _layersPanel.HasComments = () => HasCommentSelection;
        // The dropped row's Name is the layer the current comment selection moves to.
        _layersPanel.CommentsDropped += row => MoveSelectionToLayer(row.Name);
        CommentsPanelView.Toggled += ToggleFromList;
        AiAssistant.PopOutRequested += (_, _) => PopAiOut();
        _aiWired = true;
        // WireView runs before WireFilesAndTabs.
        WireView();
        WireFilesAndTabs();
    }

    /// <summary>A click on a tab's name brings it to the front; on its cross, closes it.</summary>
    private void TabStrip_ButtonClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose inherited DataContext is a DocumentViewModel, as in the tab template,
        // are handled; any other click is left unhandled.
        if (e.OriginalSource is not Button { DataContext: DocumentViewModel doc } button) return;
        // Tag 'close' closes that document's tab; any other tag, such as 'show', makes it the
        // active document.
        if (button.Tag as string == "close") _shell.CloseTab(doc);
        else _shell.ActiveDocument = doc;
        // Marking it handled stops the click from bubbling past the tab strip.
        e.Handled = true;
    }

    /// <summary>A right click on a page goes to the page's overlay menu.</summary>
    private void PagesList_OverlayRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (PageCanvasUnder(e.OriginalSource as DependencyObject) == null) return;   // a note's popup keeps its own clicks
        // Walks up the visual tree from the clicked element, stopping at PagesList, until it finds
        // a page Grid whose DataContext is a PageViewModel. The first such grid with an input
        // overlay gets the event forwarded as if from that overlay. The inner annotation grids
        // carry an annotation as their DataContext, so they are passed over.
        for (var d = e.OriginalSource as DependencyObject; d != null && !ReferenceEquals(d, PagesList); d = VisualTreeHelper.GetParent(d))
            if (d is Grid { DataContext: PageViewModel } grid && FindInputOverlay(grid) is { } overlay)
            {
                Overlay_MouseRightButtonUp(overlay, e);
                return;
            }
    }

    /// <summary>The AI panel in a window of its own; closing that window docks it again.</summary>
    private void PopAiOut()
    {
        // A second request while already popped out only brings the existing window to the front.
        if (_aiPopWindow != null) { _aiPopWindow.Activate(); return; }
        // An element can have only one visual parent, so the panel leaves ViewerRoot before it
        // becomes the new window's content.
        ViewerRoot.Children.Remove(AiAssistant);
        AiAssistant.SetDocked(false);
        // Made visible because the docked panel may have been collapsed, and it would otherwise
        // show an empty window.
        AiAssistant.Visibility = Visibility.Visible;
        // Owner keeps the pop-out above the main window and closes it together with the main
        // window.
        _aiPopWindow = new Window { Title = L("tab.ai"), Owner = this, Width = 420, Height = 640, Content = AiAssistant };
        _aiPopWindow.Closed += (_, _) =>
        {
            // Clearing Content frees the panel from the closed window before it can be re-added to
            // ViewerRoot.
            _aiPopWindow.Content = null;
            _aiPopWindow = null;
            AiAssistant.SetDocked(true);
            // If the main window is no longer loaded, as while it is closing, the panel is not put
            // back.
            if (!IsLoaded) return;
            // Docks back into its original column 4.
            ViewerRoot.Children.Add(Cell(AiAssistant, 0, 4));
        };
        _aiPopWindow.Show();
    }
}
