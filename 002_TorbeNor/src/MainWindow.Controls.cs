/*
 * Builds the main window's controls in code: the fields keep the controls that other members
 * reach, and InitializeComponent creates each control and attaches its handlers. Most plain
 * buttons go through OnClick, which also records each button and handler pair in _clicks. Context
 * menus get their items from MenuCommand, in the order the items are added. Some controls are
 * wired with `+=` instead, so _clicks does not record them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Grid = System.Windows.Controls.Grid;
using GridSplitter = System.Windows.Controls.GridSplitter;
using ItemsControl = System.Windows.Controls.ItemsControl;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using RepeatButton = System.Windows.Controls.Primitives.RepeatButton;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using StackPanel = System.Windows.Controls.StackPanel;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;

namespace TorbeNor;

public partial class MainWindow : FluentWindow
{
    // Ribbon
    internal TabControl Ribbon;
    internal Button RecentBtn;
    internal ContextMenu RecentMenu;
    internal TabItem ToolsTab;
    /// <summary>
    /// PageBox and StatusPageBox both route keys to PageBox_KeyDown, so that handler serves either
    /// box.
    /// </summary>
    internal TextBox PageBox;
    internal ToggleButton LoupeBtn;
    internal ToggleButton PagesPanelBtn;
    internal ToggleButton PropsPanelBtn;
    internal TabItem CommentTab;
    internal ToggleButton HlDropToggle;
    internal UniformGrid SwatchGrid;
    internal TabItem EditTab;
    internal StackPanel PagesTabPanel;
    internal SymbolIcon RibbonPinIcon;
    /// <summary>
    /// RibbonPinListBtn and the status bar's PinListBtn both run Nav_PinList.
    /// </summary>
    internal Button RibbonPinListBtn;
    internal ToggleButton ResumeToggle;
    internal TabItem FormFillTab;
    internal TabItem FormDesignTab;
    internal TabItem ProtectTab;
    internal TabItem SignTab;
    internal Border WhatsNewBadge;

    // Document tab strip
    internal RepeatButton TabLeft;
    /// <summary>
    /// TabLeft and TabRight are RepeatButtons, so TabScroll_Left and TabScroll_Right fire
    /// repeatedly while a button is held down.
    /// </summary>
    internal RepeatButton TabRight;
    /// <summary>
    /// TabScroll is the child of a Border that takes drag-over and drop for the strip; the
    /// ScrollViewer itself handles wheel, scroll-change and size-change events.
    /// </summary>
    internal ScrollViewer TabScroll;
    /// <summary>
    /// TabStrip carries the document-tab context menu, whose Opened event runs TabMenu_Opened
    /// before the items show.
    /// </summary>
    internal ItemsControl TabStrip;

    // Search
    internal TextBox SearchBox;
    internal ToggleButton SearchListBtn;

    // Viewer and side panels
    internal Grid ViewerRoot;
    internal ColumnDefinition LeftCol;
    internal Border LeftPanel;
    internal TabControl LeftTabs;
    internal Border ThumbPickBar;
    internal TextBlock ThumbPickText;
    /// <summary>
    /// ScrollChanged is a routed event raised by the list's inner ScrollViewer, so it is attached
    /// with AddHandler rather than an event on the ListBox.
    /// </summary>
    internal ListBox ThumbList;
    /// <summary>
    /// Of the thumbnail menu's items, only this first one has no click handler, and only this one
    /// is kept in a field.
    /// </summary>
    internal MenuItem ThumbCtxHeader;
    internal Views.BookmarksPanel BookmarksPanelView;
    internal TabItem CommentsTab;
    internal Views.CommentsPanel CommentsPanelView;
    internal TabItem AttachmentsTab;
    internal TabItem LayersTab;
    /// <summary>
    /// A Border has no Click event, so the strip expands the panel on MouseLeftButtonUp.
    /// </summary>
    internal Border LeftCollapsedStrip;
    internal GridSplitter LeftSplitter;
    internal Views.PropertiesPanel PropsPanel;
    internal Views.AiPanel AiAssistant;
    /// <summary>
    /// The unit text sits inside a Border, and that Border's MouseLeftButtonUp runs
    /// RulerUnit_Click.
    /// </summary>
    internal TextBlock RulerUnitButton;
    internal Views.RulerBar TopRuler;
    /// <summary>
    /// Only LeftRuler sets Horizontal to false; TopRuler keeps the default.
    /// </summary>
    internal Views.RulerBar LeftRuler;
    /// <summary>
    /// PagesList wires press, move, release, lost-capture and leave in pairs, so drag handling can
    /// end when capture is lost as well as on mouse-up.
    /// </summary>
    internal ListBox PagesList;
    internal StackPanel TopBars;
    internal Canvas SelBarLayer;
    internal Border SelBar;
    internal TextBlock SelBarCount;
    internal Canvas LoupeLayer;
    internal Grid LoupeHost;
    internal Border LoupeHandle;
    internal Ellipse LoupeGlass;
    internal TextBlock LoupeMagText;

    // Start screen
    internal Grid StartScreen;
    internal Grid StartLayout;
    internal ColumnDefinition StartLeftCol;
    internal ColumnDefinition StartGapLeft;
    internal ColumnDefinition StartGapCol;
    internal ColumnDefinition StartSideCol;
    internal StackPanel StartLeft;
    internal StackPanel StartMain;
    internal Border RecentSearchFrame;
    internal TextBox RecentSearchBox;
    internal ToggleButton RvList;
    internal ToggleButton RvDetails;
    internal ToggleButton RvTiles;
    internal ToggleButton RvThumbs;
    internal Grid StartSide;
    internal Border SideAbout;
    internal Border SideNew;
    internal Border TipCard;
    internal StackPanel TipBody;
    internal Border TipTime;
    internal Border SideFolders;
    internal ComboBox DevTierBox;

    // Status bar
    internal TextBox StatusPageBox;
    internal Button PinPageBtn;
    internal SymbolIcon PinPageIcon;
    internal Button PinListBtn;
    /// <summary>
    /// ReaderBtn runs Reader_Open, the same handler as the ribbon's reader button.
    /// </summary>
    internal Button ReaderBtn;
    internal Path ReaderIcon;

    /// <summary>
    /// Takes ButtonBase, so Button, ToggleButton and Wpf.Ui buttons all pass through it; the same
    /// handler can be recorded for several buttons.
    /// </summary>
    private void OnClick(ButtonBase button, RoutedEventHandler handler) { button.Click += handler; _clicks.Add((button, handler)); }

    /// <summary>
    /// Only the Click handler is set here; no Header is assigned.
    /// </summary>
    private static MenuItem MenuCommand(RoutedEventHandler handler)
    {
        var item = new MenuItem();
        item.Click += handler;
        return item;
    }

    /// <summary>
    /// Builds every control in code and wires its events; many buttons are created and wired but
    /// kept in no field, so only the fields declared above can be reached from other members.
    /// Handlers wired more than once (MarkupToggle_Click, Redact_Toggle_Click, StampField_Click,
    /// RecentView_Click, FormDesign_AddField) serve several controls and must tell them apart by sender.
    /// </summary>
    public void InitializeComponent()
    {
        Drop += Window_Drop;
        DragOver += Window_DragOver;

        // Recent-file entry context menu
        var recentItemMenu = new ContextMenu();
        recentItemMenu.Items.Add(MenuCommand(RecentCtx_Open));
        recentItemMenu.Items.Add(MenuCommand(RecentCtx_Reveal));
        recentItemMenu.Items.Add(MenuCommand(RecentCtx_OpenFolder));
        recentItemMenu.Items.Add(MenuCommand(RecentCtx_CopyPath));
        recentItemMenu.Items.Add(MenuCommand(RecentCtx_CopyName));
        recentItemMenu.Items.Add(MenuCommand(RecentCtx_Pin));
        recentItemMenu.Items.Add(MenuCommand(RecentCtx_Remove));
        _recentItemMenu = recentItemMenu;

        // Document tab context menu
        var tabMenu = new ContextMenu();
        tabMenu.Opened += TabMenu_Opened;
        tabMenu.Items.Add(MenuCommand(TabCtx_CopyName));
        tabMenu.Items.Add(MenuCommand(TabCtx_CopyStem));
        tabMenu.Items.Add(MenuCommand(TabCtx_CopyPath));
        tabMenu.Items.Add(MenuCommand(TabCtx_Reveal));
        tabMenu.Items.Add(MenuCommand(TabCtx_OpenFolder));
        tabMenu.Items.Add(MenuCommand(TabCtx_Save));
        tabMenu.Items.Add(MenuCommand(TabCtx_SaveAs));
        tabMenu.Items.Add(MenuCommand(TabCtx_TearOff));
        tabMenu.Items.Add(MenuCommand(TabCtx_Close));
        tabMenu.Items.Add(MenuCommand(TabCtx_CloseOthers));
        tabMenu.Items.Add(MenuCommand(TabCtx_CloseAll));

        // Ribbon
        Ribbon = new TabControl();
        Ribbon.SelectionChanged += Ribbon_SelectionChanged;
        OnClick(new Button(), Menu_NewDocument);
        RecentBtn = new Button();
        RecentBtn.Click += Recent_Click;
        RecentMenu = new ContextMenu();
        OnClick(new Button(), Menu_Print);
        OnClick(new Button(), Menu_Email);
        OnClick(new Button(), Menu_CloseTab);
        OnClick(new Button(), Menu_CloseAll);
        OnClick(new Button(), Menu_Undo);
        OnClick(new Button(), Menu_Redo);

        ToolsTab = new TabItem();
        OnClick(new Button(), Menu_ImagesToPdf);
        OnClick(new Button(), Menu_OfficeToPdf);
        OnClick(new Button(), Menu_Scan);
        OnClick(new Button(), Menu_IdScan);
        OnClick(new Button(), Menu_Webcam);
        OnClick(new Button(), Menu_AttachFile);
        OnClick(new Button(), Menu_ExportImages);
        OnClick(new Button(), Menu_ExportText);
        OnClick(new Button(), Menu_ExportWord);
        OnClick(new Button(), Menu_ExportExcel);
        OnClick(new Button(), Menu_ExportPowerPoint);
        OnClick(new Button(), Menu_PdfA);
        OnClick(new Button(), Ai_ToMarkdown);
        OnClick(new ToggleButton(), Menu_MergePdfs);
        OnClick(new Button(), Menu_Compress);
        OnClick(new ToggleButton(), Menu_SplitPdf);
        OnClick(new Button(), Menu_Batch);
        OnClick(new ToggleButton(), Ocr_Run);
        OnClick(new Button(), Menu_BookScan);
        OnClick(new Button(), Menu_Compare);

        PageBox = new TextBox();
        PageBox.KeyDown += PageBox_KeyDown;
        LoupeBtn = new ToggleButton();
        LoupeBtn.Click += ToggleLoupe;
        OnClick(new Button(), Menu_DocInfo);
        OnClick(new Button(), Menu_Fonts);
        PagesPanelBtn = new ToggleButton();
        PagesPanelBtn.Click += ToggleLeftPanel;
        PropsPanelBtn = new ToggleButton();
        PropsPanelBtn.Click += ToggleProps;

        CommentTab = new TabItem();
        HlDropToggle = new ToggleButton();
        OnClick(new Button(), HlText_Click);
        OnClick(new Button(), HlArea_Click);
        OnClick(new Button(), HlFree_Click);
        OnClick(new ToggleButton { Tag = "Underline" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "Strikethrough" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "SelectComments" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "Ellipse" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "Cloud" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "Line" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "Polyline" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "Connector" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "FreeText" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "Callout" }, MarkupToggle_Click);
        OnClick(new ToggleButton { Tag = "Erase" }, MarkupToggle_Click);
        OnClick(new Button(), Comment_Picture);
        OnClick(new Button(), Comment_Stamp);
        OnClick(new Button(), Comment_SaveAsStamp);
        OnClick(new Button(), Comment_Align);
        OnClick(new Button(), Comment_Arrange);
        OnClick(new Button(), Comment_ExportXfdf);
        OnClick(new Button(), Comment_ImportXfdf);
        OnClick(new Button(), Comment_Summarize);
        SwatchGrid = new UniformGrid();
        OnClick(new Button(), MoreColours_Click);

        EditTab = new TabItem();
        OnClick(new Button(), AddContentImage_Click);
        OnClick(new Button(), AddContentShape_Click);
        PagesTabPanel = new StackPanel();
        OnClick(new Button(), Pages_Adjust);
        OnClick(new Button(), Pages_InsertBlank);
        OnClick(new ToggleButton(), Pages_Crop);
        OnClick(new ToggleButton(), Deco_Watermark);
        OnClick(new ToggleButton(), Deco_Stamps);
        OnClick(new ToggleButton(), Deco_Manage);
        OnClick(new Button(), ExtractTags_Click);
        OnClick(new Button(), IsaSymbols_Click);
        OnClick(new Button(), Calibrate_Click);
        OnClick(new Button(), Measure_Click);
        OnClick(new Button(), MeasurePerimeter_Click);
        OnClick(new Button(), MeasureArea_Click);
        OnClick(new Button(), MeasureLabel_Click);
        OnClick(new Button(), CheckTakeoff_Click);
        OnClick(new Button(), FindEmptyBalloons_Click);
        OnClick(new Button(), ExportTakeoff_Click);
        OnClick(new Button(), Reader_Open);
        OnClick(new Button(), Nav_TogglePin);
        RibbonPinIcon = new SymbolIcon();
        RibbonPinListBtn = new Button();
        RibbonPinListBtn.Click += Nav_PinList;
        ResumeToggle = new ToggleButton();
        ResumeToggle.Click += Read_ToggleResume;

        FormFillTab = new TabItem();
        OnClick(new Button(), Form_ImportData);
        OnClick(new Button(), Form_ExportData);
        OnClick(new Button(), Form_CombineData);

        FormDesignTab = new TabItem();
        OnClick(new Button(), Menu_NewDocument);
        foreach (var kind in Enum.GetValues<Services.NewFieldKind>()) OnClick(new ToggleButton { Tag = kind }, FormDesign_AddField);
        OnClick(new Button(), FormDesign_TabOrder);
        OnClick(new Button(), FormDesign_Arrange);
        OnClick(new Button(), LeaveFormDesign_Click);

        ProtectTab = new TabItem();
        OnClick(new Button(), Protect_Encrypt);
        OnClick(new Button(), Protect_Decrypt);
        OnClick(new Button(), Protect_Sanitize);
        OnClick(new ToggleButton(), Redact_Toggle_Click);
        OnClick(new ToggleButton(), Redact_Toggle_Click);
        OnClick(new ToggleButton(), Redact_Toggle_Click);
        OnClick(new Button(), Protect_FindRedact);

        SignTab = new TabItem();
        OnClick(new Button(), Sign_DateTimeStamp);
        OnClick(new Button(), Protect_Sign);
        OnClick(new Button(), Protect_ValidateSignatures);
        OnClick(new Button(), Protect_ManageIds);
        OnClick(new Button(), Route_Click);
        OnClick(new Button(), SendDoc_Click);

        OnClick(new Button(), Menu_AiSummary);
        OnClick(new Button(), Ai_Ask);
        OnClick(new Button(), Ai_TranslateTh);
        OnClick(new Button(), Ai_TranslateEn);
        OnClick(new Button(), Ai_TranslateInPlace);
        OnClick(new Button(), Ai_Extract);
        OnClick(new Button(), Ai_Keywords);

        OnClick(new Button(), Menu_Settings);
        OnClick(new Button(), Menu_Manual);
        OnClick(new Button(), Menu_Shortcuts);
        OnClick(new Button(), Menu_About);
        OnClick(new Button(), Menu_License);
        OnClick(new Button(), Menu_WhatsNew);
        WhatsNewBadge = new Border();
        OnClick(new Button(), Menu_CheckUpdates);
        OnClick(new Button(), Menu_BuyCoffee);

        // Document tab strip
        var tabStripHost = new Border();
        tabStripHost.DragOver += TabStrip_DragOver;
        tabStripHost.Drop += TabStrip_Drop;
        TabLeft = new RepeatButton();
        TabLeft.Click += TabScroll_Left;
        TabRight = new RepeatButton();
        TabRight.Click += TabScroll_Right;
        TabScroll = new ScrollViewer();
        TabScroll.PreviewMouseWheel += TabStrip_Wheel;
        TabScroll.ScrollChanged += TabScroll_Changed;
        TabScroll.SizeChanged += TabStrip_SizeChanged;
        tabStripHost.Child = TabScroll;
        TabStrip = new ItemsControl();
        TabStrip.ContextMenu = tabMenu;

        // Stamp designer
        OnClick(new Wpf.Ui.Controls.Button(), Comment_SaveAsStamp);
        OnClick(new Wpf.Ui.Controls.Button(), StampDesignClose_Click);
        OnClick(new Wpf.Ui.Controls.Button(), StampField_Click);
        OnClick(new Wpf.Ui.Controls.Button(), StampField_Click);
        OnClick(new Wpf.Ui.Controls.Button(), StampField_Click);
        OnClick(new Wpf.Ui.Controls.Button(), StampField_Click);
        OnClick(new Wpf.Ui.Controls.Button(), StampPaper_Click);

        // Search
        SearchBox = new TextBox();
        SearchBox.KeyDown += SearchBox_KeyDown;
        SearchListBtn = new ToggleButton();
        var searchHits = new ListBox();
        searchHits.SelectionChanged += SearchHit_Selected;
        _searchHits = searchHits;

        // Viewer and side panels
        ViewerRoot = new Grid();
        LeftCol = new ColumnDefinition();
        LeftPanel = new Border();
        LeftTabs = new TabControl();
        ThumbPickBar = new Border();
        OnClick(new Button(), ThumbPickClear_Click);
        ThumbPickText = new TextBlock();
        ThumbList = new ListBox();
        ThumbList.SelectionChanged += ThumbList_SelectionChanged;
        ThumbList.PreviewKeyDown += ThumbList_KeyDown;
        ThumbList.PreviewMouseLeftButtonDown += ThumbList_PreviewMouseLeftButtonDown;
        ThumbList.PreviewMouseMove += ThumbList_PreviewMouseMove;
        ThumbList.PreviewMouseWheel += ThumbList_PreviewMouseWheel;
        ThumbList.DragOver += ThumbList_DragOver;
        ThumbList.Drop += ThumbList_Drop;
        ThumbList.DragLeave += ThumbList_DragLeave;
        ThumbList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ThumbList_ScrollChanged));

        // Page thumbnail context menu
        var thumbMenu = new ContextMenu();
        thumbMenu.Opened += ThumbCtx_Opened;
        ThumbCtxHeader = new MenuItem();
        thumbMenu.Items.Add(ThumbCtxHeader);
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_RotateLeft));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_RotateRight));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_FlipH));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_FlipV));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_Duplicate));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_Resize));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_InsertFileBefore));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_InsertFileAfter));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_InsertBlankBefore));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_InsertBlankAfter));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_CopyImage));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_ExportImage));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_Extract));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_Print));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_Delete));
        thumbMenu.Items.Add(MenuCommand(ThumbCtx_PageInfo));

        BookmarksPanelView = new Views.BookmarksPanel();
        CommentsTab = new TabItem();
        CommentsPanelView = new Views.CommentsPanel();
        AttachmentsTab = new TabItem();
        LayersTab = new TabItem();
        LayersTab.DragEnter += LayersTab_DragEnter;
        OnClick(new Button(), HistoryTurnOn_Click);
        OnClick(new Button(), CollapseLeft_Click);
        LeftCollapsedStrip = new Border();
        LeftCollapsedStrip.MouseLeftButtonUp += ExpandLeft_Click;
        LeftSplitter = new GridSplitter();
        PropsPanel = new Views.PropertiesPanel();
        AiAssistant = new Views.AiPanel();

        // Missing-font notice
        OnClick(new Wpf.Ui.Controls.Button(), Menu_Fonts);
        OnClick(new Wpf.Ui.Controls.Button(), FontNotice_Hide);

        // Rulers and pages
        var rulerUnitHost = new Border();
        rulerUnitHost.MouseLeftButtonUp += RulerUnit_Click;
        RulerUnitButton = new TextBlock();
        rulerUnitHost.Child = RulerUnitButton;
        TopRuler = new Views.RulerBar();
        LeftRuler = new Views.RulerBar { Horizontal = false };
        PagesList = new ListBox();
        PagesList.PreviewMouseWheel += PagesList_PreviewMouseWheel;
        PagesList.PreviewMouseDown += PagesList_PreviewMouseDown;
        PagesList.PreviewMouseMove += PagesList_PreviewMouseMove;
        PagesList.PreviewMouseUp += PagesList_PreviewMouseUp;
        PagesList.LostMouseCapture += PagesList_LostMouseCapture;
        PagesList.MouseLeave += PagesList_MouseLeave;
        PagesList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(PagesList_ScrollChanged));

        // Banners above the pages
        TopBars = new StackPanel();
        TopBars.SizeChanged += TopBars_SizeChanged;
        var signatureBanner = new Border();
        signatureBanner.MouseLeftButtonUp += SignatureBanner_Click;
        _signatureBanner = signatureBanner;
        OnClick(new Wpf.Ui.Controls.Button(), RouteSign_Click);
        OnClick(new Wpf.Ui.Controls.Button(), RouteSend_Click);
        OnClick(new Wpf.Ui.Controls.Button(), RouteSendBack_Click);
        OnClick(new Wpf.Ui.Controls.Button(), RouteSend_Click);
        OnClick(new Wpf.Ui.Controls.Button(), AfterSign_Email);
        OnClick(new Wpf.Ui.Controls.Button(), AfterSign_Copy);
        OnClick(new Wpf.Ui.Controls.Button(), AfterSign_Folder);
        OnClick(new Wpf.Ui.Controls.Button(), AfterSign_Dismiss);

        // Selection bar
        SelBarLayer = new Canvas();
        SelBar = new Border();
        SelBarCount = new TextBlock();
        OnClick(new Wpf.Ui.Controls.Button(), Comment_SaveAsStamp);
        OnClick(new Wpf.Ui.Controls.Button(), Comment_Align);
        OnClick(new Wpf.Ui.Controls.Button(), SelBar_Hide);

        // Loupe
        LoupeLayer = new Canvas();
        LoupeHost = new Grid();
        LoupeHandle = new Border();
        LoupeGlass = new Ellipse();
        LoupeMagText = new TextBlock();

        // Start screen
        StartScreen = new Grid();
        StartScreen.IsVisibleChanged += StartScreen_IsVisibleChanged;
        StartLayout = new Grid();
        StartLayout.SizeChanged += StartLayout_SizeChanged;
        StartLeftCol = new ColumnDefinition();
        StartGapLeft = new ColumnDefinition();
        StartGapCol = new ColumnDefinition();
        StartSideCol = new ColumnDefinition();
        StartLeft = new StackPanel();
        OnClick(new Button(), Menu_Batch);
        OnClick(new Button(), Menu_IdScan);
        OnClick(new Button(), Protect_ManageIds);
        OnClick(new Button(), Menu_Manual);
        OnClick(new Button(), Menu_Shortcuts);
        StartMain = new StackPanel();
        OnClick(new Wpf.Ui.Controls.Button(), Menu_NewDocument);
        OnClick(new Button(), Menu_ImagesToPdf);
        OnClick(new Button(), Menu_Scan);
        OnClick(new Button(), Menu_Webcam);
        OnClick(new Button(), Menu_OfficeToPdf);
        OnClick(new Button(), Menu_MergePdfs);
        RecentSearchFrame = new Border();
        RecentSearchBox = new TextBox();
        RecentSearchBox.PreviewKeyDown += RecentSearch_KeyDown;
        OnClick(new Button(), RecentSearchClear_Click);
        RvList = new ToggleButton();
        RvList.Click += RecentView_Click;
        RvDetails = new ToggleButton();
        RvDetails.Click += RecentView_Click;
        RvTiles = new ToggleButton();
        RvTiles.Click += RecentView_Click;
        RvThumbs = new ToggleButton();
        RvThumbs.Click += RecentView_Click;
        OnClick(new Button(), Menu_About);
        OnClick(new Button(), Menu_Manual);
        OnClick(new Button(), Menu_Settings);
        OnClick(new Button(), Menu_BuyCoffee);
        StartSide = new Grid();
        SideAbout = new Border();
        OnClick(new Wpf.Ui.Controls.Button(), Menu_CheckUpdates);
        SideNew = new Border();
        OnClick(new Button(), Menu_WhatsNew);
        TipCard = new Border();
        TipCard.MouseEnter += TipCard_MouseEnter;
        TipCard.MouseLeave += TipCard_MouseLeave;
        OnClick(new Button(), TipNext_Click);
        TipBody = new StackPanel();
        TipTime = new Border();
        SideFolders = new Border();
        DevTierBox = new ComboBox();
        DevTierBox.SelectionChanged += DevTierBox_Changed;

        // Status bar
        OnClick(new Button(), Nav_First);
        StatusPageBox = new TextBox();
        StatusPageBox.KeyDown += PageBox_KeyDown;
        OnClick(new Button(), Nav_Last);
        PinPageBtn = new Button();
        PinPageBtn.Click += Nav_TogglePin;
        PinPageIcon = new SymbolIcon();
        PinListBtn = new Button();
        PinListBtn.Click += Nav_PinList;
        ReaderBtn = new Button();
        ReaderBtn.Click += Reader_Open;
        ReaderIcon = new Path();
    }
}
