/*
 * Builds the whole Scan ID window in code rather than markup: a four-row root grid holds the title
 * bar, a three-step header, three page grids that share the one star-sized row, and a footer of
 * buttons. Each Build method creates its controls, stores the ones other members need in the
 * internal fields, wires their event handlers, and returns the page root, which
 * InitializeComponent positions with At. View1 starts visible while View2 and View3 are created
 * collapsed, so the first page is what shows after construction. Small static helpers such as
 * Stack, Choice, Act and Pop give every control of a kind the same margins and wiring. The Ctl
 * alias keeps the WPF control types apart from the same-named types in Wpf.Ui.Controls.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using Ctl = System.Windows.Controls;
using Run = System.Windows.Documents.Run;

namespace TorbeNor.Views;

public partial class IdScanWindow : FluentWindow
{
    // ---- sets -----------------------------------------------------
    static readonly DocType MySetType = IdScanCatalog.Get("set-mine");
    /// <summary>
    /// Six opaque colours (FromRgb always sets alpha to 255), built once at type initialization and
    /// shared by every instance of the window.
    /// </summary>
    static readonly Color[] Swatches =
    {
        Color.FromRgb(0xC4, 0x2B, 0x1C), Color.FromRgb(0x1F, 0x3A, 0x93), Color.FromRgb(0x22, 0x22, 0x22),
        Color.FromRgb(0x1E, 0x7B, 0x34), Color.FromRgb(0x6A, 0x1B, 0x9A), Color.FromRgb(0x66, 0x66, 0x66)
    };

    // ---- one-screen guide (help panel) ------------------------------
    static readonly (SymbolRegular icon, string what)[] Guide =
    {
        (SymbolRegular.CursorClick24, "place"),
        (SymbolRegular.CropRotate24, "nudge"),
        (SymbolRegular.SelectObject24, "edge"),
        (SymbolRegular.ZoomIn24, "zoom"),
        (SymbolRegular.ArrowSwap24, "turn"),
        (SymbolRegular.Eraser24, "mask"),
        (SymbolRegular.ArrowRight12, "switch"),
        (SymbolRegular.PanelRight24, "page"),
        (SymbolRegular.Color24, "style"),
        (SymbolRegular.CertificateBlockRibbon24, "esign"),
        (SymbolRegular.Save24, "save"),
    };

    // ---- layout -----------------------------------------------------
    internal TitleBar Bar;
    /// <summary>
    /// These fields are assigned while InitializeComponent runs the Build methods; before that each
    /// holds null, so code that reads them has to run after InitializeComponent.
    /// </summary>
    internal Ctl.StackPanel Step1Head, GroupBar, TypeList, CardOpts, LayoutSection, BookOpts, BalanceSection, SheetOpts,
        SetOpts, SetList, EnhanceSection, ShotList, HelpRows, ShotStrip, TurnPanel, EdgePanel, SoftPanel, HideStylePanel,
        SealRow, DoneList;
    internal Ctl.Border Dot1, Line1, Dot2, Line2, Dot3, GlassFrame, HintThing, Busy, EditFrame, EditBusy;
    internal Ctl.TextBlock Num1, Txt1, Num2, Txt2, Num3, Txt3, GroupHead, TypeName, TypeSub, MainPageText, SetEmpty,
        SetSaved, EnhHint, SampleNote, DeviceNote, BusyText, SayHead, SaySub, ScanError, CountPill, ZoomText, EditHint,
        AdjSatLabel, AdjThreshLabel, PageNo, CertifySummary, SealLabel;
    internal SymbolIcon Tick1, Tick2, Tick3;
    internal Ctl.Grid View1, View2, View3, GlassGrid, AdjustGrid, EditGrid, CertifyFields;
    internal Wpf.Ui.Controls.TextBox SetNameBox, TurnBox, LabelBox, NameBox, DateBox, PurposeText;
    /// <summary>
    /// Mutual exclusion comes from the GroupName passed to Choice, not from how these fields are
    /// listed: SideFront, SideBack and SideBoth share "side", while SameSheet and TrueSize sit in
    /// different groups ("sheet" and "size") even though both live in LayoutSection.
    /// </summary>
    internal Ctl.RadioButton SideFront, SideBack, SideBoth, SameSheet, SeparateSheets, TrueSize, Enlarge, MainPage,
        WholeBook, Pack, OnePer, FromGlass, FromFeeder, EnhAuto, EnhOff, DestNew, DestAppend, ViewScan, ViewAfter,
        EdgeSharp, EdgeSoft, HideBlack, HideBlur, HideMosaic, AdjColour, AdjGrey, AdjBw;
    internal Ctl.CheckBox LaserBox, ManyCards, BalanceBox, Duplex, DirectBox, CertifyBox, EsignBox, PurposeBox;
    internal Wpf.Ui.Controls.Button AddItemBtn, SaveSetBtn, SaveAsSetBtn, DeleteSetBtn, MaskBtn, HelpBtn, AdjustBtn,
        PrevPage, NextPage, CertifyMore, PurposeMore, BackBtn, FileBtn, CancelBtn, SkipBtn, AgainBtn, DoneBtn, PrimaryBtn;
    internal Ctl.Canvas SamplePage, GlassMarks, EditMarks, ResultPage;
    internal Ctl.ComboBox DeviceCombo, ColourCombo, DpiCombo, SigCombo;
    internal Ctl.Viewbox GlassView, GlassHint, EditView;
    internal Ctl.Image GlassImage, EditImage, SealImage;
    /// <summary>
    /// Shared with HintThing.RenderTransform, so changing this object's Angle turns the hint
    /// without touching the border itself.
    /// </summary>
    internal RotateTransform HintTurn;
    /// <summary>
    /// Set as EditView's RenderTransform; changing its Matrix moves and scales the edit view after
    /// layout, without changing the size the layout gives it.
    /// </summary>
    internal MatrixTransform EditZoomTx;
    internal Popup HelpPop, AdjustPop, CertifyPop, PurposePop;
    internal Ctl.Slider FeatherSlider, AdjBright, AdjContrast, AdjSharp, AdjSat, AdjThresh;
    internal NumberField FeatherText, AdjSatValue, AdjThreshValue;
    /// <summary>
    /// Inline placed after the literal "Adjust " in the adjust popup heading; changing its Text
    /// changes only the end of that heading.
    /// </summary>
    internal Run AdjustFor;
    internal Ctl.WrapPanel InkStyle3, PurposeStyle3;

    /// <summary>
    /// One share of the leftover space. GridLength is a struct, so each row or column given Star
    /// gets its own copy.
    /// </summary>
    static readonly GridLength Star = new(1, GridUnitType.Star);

    /// <summary>
    /// Rows 0, 1 and 3 size to their content and row 2 takes the rest. All three pages go into row
    /// 2: later children draw over earlier ones and collapsed ones take no space, so which page
    /// shows depends on their Visibility. Each Build call fills its own fields before Content is
    /// set.
    /// </summary>
    void InitializeComponent()
    {
        Bar = new TitleBar { Title = "Scan ID" };

        var root = new Ctl.Grid();
        root.RowDefinitions.Add(new Ctl.RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new Ctl.RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new Ctl.RowDefinition { Height = Star });
        root.RowDefinitions.Add(new Ctl.RowDefinition { Height = GridLength.Auto });

        root.Children.Add(At(Bar, 0));
        root.Children.Add(At(BuildSteps(), 1));
        root.Children.Add(At(BuildPage1(), 2));
        root.Children.Add(At(BuildPage2(), 2));
        root.Children.Add(At(BuildPage3(), 2));
        root.Children.Add(At(BuildFooter(), 3));
        Content = root;
    }

    // ---- step header ------------------------------------------------
    Ctl.StackPanel BuildSteps()
    {
        // Arguments are evaluated left to right, so each StepDot call fills its out fields (Num1,
        // Tick1 and so on) and each assignment stores the returned element before Stack adds them
        // in order: dot, label, connector, three times, with no connector after the third step.
        Step1Head = Stack(Ctl.Orientation.Horizontal,
            Dot1 = StepDot("1", out Num1, out Tick1), Txt1 = StepText("Choose"), Line1 = StepLine(),
            Dot2 = StepDot("2", out Num2, out Tick2), Txt2 = StepText("Scan"), Line2 = StepLine(),
            Dot3 = StepDot("3", out Num3, out Tick3), Txt3 = StepText("Finish"));
        // Centres the step row across the window instead of stretching it.
        Step1Head.HorizontalAlignment = HorizontalAlignment.Center;
        Step1Head.Margin = new Thickness(0, 8, 0, 8);
        return Step1Head;
    }

    /// <summary>
    /// Number and checkmark share one Grid cell; the tick starts collapsed, so only the digit
    /// shows. A 24 by 24 border with corner radius 12, half its side, draws as a circle.
    /// </summary>
    static Ctl.Border StepDot(string number, out Ctl.TextBlock num, out SymbolIcon tick)
    {
        num = new Ctl.TextBlock
        {
            Text = number,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        tick = new SymbolIcon
        {
            Symbol = SymbolRegular.Checkmark16,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return new Ctl.Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Child = new Ctl.Grid { Children = { num, tick } }
        };
    }

    /// <summary>
    /// Side margins of 6 keep the label off the dot before it and the connector after it.
    /// </summary>
    static Ctl.TextBlock StepText(string text) =>
        new Ctl.TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };

    /// <summary>
    /// A 40 by 1 grey bar, centred vertically, that joins two step dots.
    /// </summary>
    static Ctl.Border StepLine() =>
        new Ctl.Border { Width = 40, Height = 1, Background = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };

    // ---- page 1: what to scan ---------------------------------------
    Ctl.Grid BuildPage1()
    {
        // GroupHead sits above TypeList; TypeList starts with no children.
        GroupHead = Head("Document");
        TypeList = Stack(Ctl.Orientation.Vertical);
        GroupBar = Stack(Ctl.Orientation.Vertical, GroupHead, TypeList);
        // PreviewKeyDown tunnels, so GroupBar_KeyDown sees a key press aimed at any element inside
        // GroupBar, including children of TypeList, before that element handles it.
        GroupBar.PreviewKeyDown += GroupBar_KeyDown;

        TypeName = Head("");
        // Starts collapsed; TypeName and TypeSub start with empty text.
        SetNameBox = new Wpf.Ui.Controls.TextBox { PlaceholderText = "Set name", Visibility = Visibility.Collapsed };
        SetNameBox.TextChanged += SetName_Changed;
        TypeSub = Note("");

        // Choice wires only Checked. Picking another button in a group checks that button, which
        // raises Checked on it, so one handler per button reports every change in the group.
        SideFront = Choice("Front", "side", Option_Changed);
        SideBack = Choice("Back", "side", Option_Changed);
        SideBoth = Choice("Both sides", "side", Option_Changed);
        // Holds two independent groups: "sheet" decides how sides are laid out on paper and "size"
        // decides scale, so one button from each can be checked at once.
        LayoutSection = Stack(Ctl.Orientation.Vertical,
            Head("Layout"),
            SameSheet = Choice("Both sides on one sheet", "sheet", Option_Changed),
            SeparateSheets = Choice("Each side on its own sheet", "sheet", Option_Changed),
            TrueSize = Choice("True size", "size", Option_Changed),
            Enlarge = Choice("Enlarge", "size", Option_Changed));
        // A CheckBox raises Checked when ticked and Unchecked when cleared, so both are sent to
        // Option_Changed to report either change. ManyCards gets no handler here.
        LaserBox = Option("Laser marks");
        LaserBox.Checked += Option_Changed;
        LaserBox.Unchecked += Option_Changed;
        ManyCards = Option("Several cards");
        CardOpts = Stack(Ctl.Orientation.Vertical, Head("Sides"), SideFront, SideBack, SideBoth, LayoutSection, LaserBox, ManyCards);

        // The photo-page option takes a wrapping TextBlock as its content instead of a string;
        // MainPageText keeps a reference to that label so its text can be reached.
        MainPageText = new Ctl.TextBlock { Text = "Photo page", TextWrapping = TextWrapping.Wrap };
        MainPage = Choice(MainPageText, "pages", Option_Changed);
        WholeBook = Choice("Whole booklet", "pages", Option_Changed);
        // "pack" is a separate group from "pages", so the per-sheet packing choice is made
        // independently of which pages are scanned.
        Pack = Choice("Several pages per sheet", "pack", Option_Changed);
        OnePer = Choice("One page per sheet", "pack", Option_Changed);
        BalanceBox = Option("Even out lighting");
        BalanceSection = Stack(Ctl.Orientation.Vertical, BalanceBox);
        BookOpts = Stack(Ctl.Orientation.Vertical, Head("Pages"), MainPage, WholeBook, Pack, OnePer, BalanceSection);

        FromGlass = Choice("Flatbed", "source", Option_Changed);
        FromFeeder = Choice("Feeder", "source", Option_Changed);
        Duplex = Option("Both sides");
        SheetOpts = Stack(Ctl.Orientation.Vertical, Head("Source"), FromGlass, FromFeeder, Duplex);

        SetList = Stack(Ctl.Orientation.Vertical);
        SetEmpty = Note("No items yet");
        AddItemBtn = Act("Add item", AddItem_Click);
        SaveSetBtn = Act("Save", SaveSet_Click);
        SaveAsSetBtn = Act("Save as", SaveAsSet_Click);
        DeleteSetBtn = Act("Delete", DeleteSet_Click);
        SetSaved = Note("Saved");
        // Set items come first, then the empty-state note, then a row of four action buttons, then
        // the "Saved" note.
        SetOpts = Stack(Ctl.Orientation.Vertical, SetList, SetEmpty,
            Stack(Ctl.Orientation.Horizontal, AddItemBtn, SaveSetBtn, SaveAsSetBtn, DeleteSetBtn), SetSaved);

        EnhAuto = Choice("Automatic", "enhance", Option_Changed);
        EnhOff = Choice("Off", "enhance", Option_Changed);
        EnhHint = Note("");
        EnhanceSection = Stack(Ctl.Orientation.Vertical, Head("Enhance"), EnhAuto, EnhOff, EnhHint);

        // With Auto, the vertical bar appears only when the stacked sections are taller than the
        // space the middle column gives them.
        var options = new Ctl.ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(12, 0, 12, 0),
            Content = Stack(Ctl.Orientation.Vertical, TypeName, SetNameBox, TypeSub, CardOpts, BookOpts, SheetOpts, SetOpts, EnhanceSection)
        };

        // Fixed 170 by 240 white canvas; anything drawn on it uses these dimensions as its
        // coordinate space.
        SamplePage = new Ctl.Canvas { Width = 170, Height = 240, Background = Brushes.White };
        SampleNote = Note("");
        DeviceCombo = new Ctl.ComboBox();
        DeviceNote = Note("");
        ColourCombo = new Ctl.ComboBox();
        DpiCombo = new Ctl.ComboBox();
        DirectBox = Option("Scan straight away");
        // Passing null makes Choice skip wiring, so these two buttons raise no handler from this
        // method.
        DestNew = Choice("New document", "dest", null);
        DestAppend = Choice("Add to open document", "dest", null);
        var device = Stack(Ctl.Orientation.Vertical,
            SamplePage, SampleNote,
            Head("Scanner"), DeviceCombo, DeviceNote,
            Head("Colour"), ColourCombo,
            Head("Resolution"), DpiCombo,
            DirectBox,
            Head("Save to"), DestNew, DestAppend);
        // The device panel's fixed width makes View1's third, Auto-sized, column 220 wide.
        device.Width = 220;

        // Columns: 200 for the document list, the remaining width for the options, and the device
        // panel's own width on the right.
        View1 = new Ctl.Grid { Margin = new Thickness(12) };
        View1.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = new GridLength(200) });
        View1.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = Star });
        View1.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = GridLength.Auto });
        View1.Children.Add(At(GroupBar, 0, 0));
        View1.Children.Add(At(options, 0, 1));
        View1.Children.Add(At(device, 0, 2));
        return View1;
    }

    // ---- page 2: scanning -------------------------------------------
    Ctl.Grid BuildPage2()
    {
        GlassImage = new Ctl.Image { Stretch = Stretch.Uniform };
        GlassMarks = new Ctl.Canvas();
        HintTurn = new RotateTransform();
        // RenderTransformOrigin of (0.5, 0.5) makes HintTurn rotate the 86 by 54 outline about its
        // centre instead of its top-left corner.
        HintThing = new Ctl.Border
        {
            Width = 86,
            Height = 54,
            CornerRadius = new CornerRadius(4),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(2),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = HintTurn
        };
        GlassHint = new Ctl.Viewbox { Child = HintThing };
        // Image, marks canvas and hint share one Grid cell and draw in that order, so marks sit
        // over the scan and the hint over both; GlassView then scales the whole stack as one unit.
        GlassGrid = new Ctl.Grid { Children = { GlassImage, GlassMarks, GlassHint } };
        GlassView = new Ctl.Viewbox { Child = GlassGrid };
        GlassFrame = new Ctl.Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Child = GlassView
        };

        BusyText = new Ctl.TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Alpha 0x99 is 153 of 255, about 60% black over the scan area. It starts collapsed and,
        // being added after GlassFrame, draws on top of it when shown.
        Busy = new Ctl.Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            Child = BusyText
        };

        SayHead = Head("");
        SaySub = Note("");
        // Errors start hidden and wrap within the 240-wide side panel.
        ScanError = new Ctl.TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        CountPill = new Ctl.TextBlock();
        ShotList = Stack(Ctl.Orientation.Vertical);
        // Only ShotList scrolls; the heading, subtitle, error and count above it stay in place.
        var side = Stack(Ctl.Orientation.Vertical, SayHead, SaySub, ScanError, CountPill,
            new Ctl.ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = ShotList });
        side.Width = 240;
        side.Margin = new Thickness(12, 0, 0, 0);

        View2 = new Ctl.Grid { Margin = new Thickness(12), Visibility = Visibility.Collapsed };
        View2.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = Star });
        View2.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = GridLength.Auto });
        // GlassFrame and Busy share one cell of an inner grid, so the overlay covers the scan area
        // only, never the side panel in column 1.
        View2.Children.Add(At(new Ctl.Grid { Children = { GlassFrame, Busy } }, 0, 0));
        View2.Children.Add(At(side, 0, 1));
        return View2;
    }

    // ---- page 3: edit and finish ------------------------------------
    Ctl.Grid BuildPage3()
    {
        // "view" group: exactly one of the Scan and Result buttons can be checked.
        ViewScan = Choice("Scan", "view", View_Changed);
        ViewAfter = Choice("Result", "view", View_Changed);
        MaskBtn = IconAct(SymbolRegular.Eraser24, AddMask_Click);
        ZoomText = new Ctl.TextBlock { Text = "100%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        HelpBtn = IconAct(SymbolRegular.Question24, Help_Click);
        HelpRows = Stack(Ctl.Orientation.Vertical);
        // Popup placed below HelpBtn; its close icon goes to HelpClose_Click, while the other
        // three popups close through PopClose_Click.
        HelpPop = Pop(HelpBtn, Stack(Ctl.Orientation.Vertical,
            Stack(Ctl.Orientation.Horizontal, Head("Help"), IconAct(SymbolRegular.Dismiss24, HelpClose_Click)),
            HelpRows));
        // HelpPop is a child of this row but a Popup takes no layout space; its content appears in
        // its own window next to HelpBtn.
        var tools = Stack(Ctl.Orientation.Horizontal,
            ViewScan, ViewAfter,
            IconAct(SymbolRegular.ArrowClockwise24, Rotate_Click),
            MaskBtn,
            IconAct(SymbolRegular.ZoomOut24, ZoomOut_Click),
            ZoomText,
            IconAct(SymbolRegular.ZoomIn24, ZoomIn_Click),
            IconAct(SymbolRegular.ZoomFit24, ZoomFit_Click),
            IconAct(SymbolRegular.ArrowSync24, Rescan_Click),
            IconAct(SymbolRegular.Save24, SaveScan_Click),
            HelpBtn, HelpPop);
        tools.Margin = new Thickness(0, 0, 0, 8);

        ShotStrip = Stack(Ctl.Orientation.Vertical);
        var strip = new Ctl.ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Width = 120, Content = ShotStrip };

        EditHint = Note("");
        TurnBox = new Wpf.Ui.Controls.TextBox { Width = 64 };
        // Both pressing a key in the box and moving focus out of it reach handlers, so leaving the
        // box without a key press is also seen.
        TurnBox.KeyDown += TurnBox_KeyDown;
        TurnBox.LostKeyboardFocus += TurnBox_LostFocus;
        TurnPanel = Stack(Ctl.Orientation.Horizontal,
            IconAct(SymbolRegular.ArrowCounterclockwise24, TurnLeft_Click),
            TurnBox,
            IconAct(SymbolRegular.ArrowClockwise24, TurnRight_Click));

        EdgeSharp = Choice("Sharp", "edge", Edge_Changed);
        EdgeSoft = Choice("Soft", "edge", Edge_Changed);
        // Made directly, not through Slid, so it raises Feather_Changed and never Adjust_Slid.
        FeatherSlider = new Ctl.Slider { Width = 140 };
        FeatherSlider.ValueChanged += Feather_Changed;
        FeatherText = new NumberField();
        SoftPanel = Stack(Ctl.Orientation.Horizontal, FeatherSlider, FeatherText);
        EdgePanel = Stack(Ctl.Orientation.Vertical, Head("Edge"), EdgeSharp, EdgeSoft, SoftPanel);

        HideBlack = Choice("Black", "hide", HideStyle_Changed);
        HideBlur = Choice("Blur", "hide", HideStyle_Changed);
        HideMosaic = Choice("Mosaic", "hide", HideStyle_Changed);
        HideStylePanel = Stack(Ctl.Orientation.Vertical, Head("Mask"), HideBlack, HideBlur, HideMosaic);

        AdjustBtn = Act("Adjust", AdjustBtn_Click);
        AdjustFor = new Run();
        var adjustHead = new Ctl.TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // Literal "Adjust " followed by the AdjustFor run, in semibold.
        adjustHead.Inlines.Add("Adjust ");
        adjustHead.Inlines.Add(AdjustFor);
        AdjColour = Choice("Colour", "adjmode", Adjust_Changed);
        AdjGrey = Choice("Grey", "adjmode", Adjust_Changed);
        AdjBw = Choice("Black and white", "adjmode", Adjust_Changed);
        // Every slider made by Slid raises the same Adjust_Slid handler, so the five adjustment
        // sliders share one handler.
        AdjBright = Slid();
        AdjContrast = Slid();
        AdjSharp = Slid();
        AdjSatLabel = new Ctl.TextBlock { Text = "Saturation" };
        AdjSat = Slid();
        AdjSatValue = new NumberField();
        AdjThreshLabel = new Ctl.TextBlock { Text = "Threshold" };
        AdjThresh = Slid();
        AdjThreshValue = new NumberField();
        // Five Auto rows and three columns (label, stretching slider, value). Rows 0 to 2 pass two
        // cells, leaving their third column empty; only saturation and threshold get a
        // NumberField.
        AdjustGrid = Table(5, GridLength.Auto, Star, GridLength.Auto);
        Place(AdjustGrid, 0, new Ctl.TextBlock { Text = "Brightness" }, AdjBright);
        Place(AdjustGrid, 1, new Ctl.TextBlock { Text = "Contrast" }, AdjContrast);
        Place(AdjustGrid, 2, new Ctl.TextBlock { Text = "Sharpness" }, AdjSharp);
        Place(AdjustGrid, 3, AdjSatLabel, AdjSat, AdjSatValue);
        Place(AdjustGrid, 4, AdjThreshLabel, AdjThresh, AdjThreshValue);
        // The close icon and the Close button both go to PopClose_Click; StaysOpen is false, so a
        // click outside also closes it.
        AdjustPop = Pop(AdjustBtn, Stack(Ctl.Orientation.Vertical,
            Stack(Ctl.Orientation.Horizontal, adjustHead, IconAct(SymbolRegular.Dismiss24, PopClose_Click)),
            Stack(Ctl.Orientation.Horizontal, AdjColour, AdjGrey, AdjBw),
            AdjustGrid,
            Stack(Ctl.Orientation.Horizontal,
                Act("Reset", AdjustReset_Click),
                Act("Apply to all", AdjustAll_Click),
                Act("Close", PopClose_Click))));

        EditZoomTx = new MatrixTransform();
        EditImage = new Ctl.Image { Stretch = Stretch.Uniform };
        // A Transparent background, unlike no background, makes the whole canvas hit-testable, so
        // a click on empty space still reaches EditMarks_MouseDown.
        EditMarks = new Ctl.Canvas { Background = Brushes.Transparent };
        EditMarks.MouseLeftButtonDown += EditMarks_MouseDown;
        EditGrid = new Ctl.Grid { Children = { EditImage, EditMarks } };
        // The zoom transform sits on the Viewbox, so image and marks zoom and pan together and
        // stay aligned.
        EditView = new Ctl.Viewbox { RenderTransform = EditZoomTx, Child = EditGrid };
        // Alpha 0x66 is 102 of 255, about 40% black. It has no child and starts collapsed; added
        // after EditView, it covers the view when shown.
        EditBusy = new Ctl.Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)),
            Visibility = Visibility.Collapsed
        };
        // ClipToBounds hides the parts of a zoomed or panned view that move past the frame; the
        // Transparent background lets the frame receive mouse events over empty areas.
        EditFrame = new Ctl.Border
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            Child = new Ctl.Grid { Children = { EditView, EditBusy } }
        };
        // PreviewMouseWheel tunnels, so Edit_Wheel sees wheel input before any element inside the
        // frame does.
        EditFrame.PreviewMouseWheel += Edit_Wheel;
        // MouseDown bubbles up from the canvas, so a press on EditMarks reaches
        // EditMarks_MouseDown first and then Pan_Down, unless it is marked handled on the way.
        EditFrame.MouseDown += Pan_Down;
        EditFrame.MouseMove += Pan_Move;
        EditFrame.MouseUp += Pan_Up;

        DoneList = Stack(Ctl.Orientation.Vertical);
        PrevPage = IconAct(SymbolRegular.ChevronLeft24, PrevPage_Click);
        PageNo = new Ctl.TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        NextPage = IconAct(SymbolRegular.ChevronRight24, NextPage_Click);
        // The canvas is sized by CopyLayout.PageWmm and PageHmm, so drawing on it uses those
        // units; the 150-wide Viewbox in the side panel scales it down, keeping its aspect ratio.
        ResultPage = new Ctl.Canvas { Width = CopyLayout.PageWmm, Height = CopyLayout.PageHmm, Background = Brushes.White };

        CertifyMore = IconAct(SymbolRegular.MoreHorizontal24, CertifyMore_Click);
        CertifyBox = Option("Certified copy");
        // Ticking and clearing both go to Page3_Changed, as does a new SigCombo selection.
        CertifyBox.Checked += Page3_Changed;
        CertifyBox.Unchecked += Page3_Changed;
        CertifySummary = Note("");
        SigCombo = new Ctl.ComboBox();
        SigCombo.SelectionChanged += Page3_Changed;
        LabelBox = new Wpf.Ui.Controls.TextBox();
        LabelBox.TextChanged += Text_Changed;
        NameBox = new Wpf.Ui.Controls.TextBox();
        NameBox.TextChanged += Text_Changed;
        DateBox = new Wpf.Ui.Controls.TextBox();
        DateBox.TextChanged += Text_Changed;
        SealLabel = new Ctl.TextBlock { Text = "Seal", VerticalAlignment = VerticalAlignment.Center };
        SealImage = new Ctl.Image { Width = 48, Height = 48 };
        SealRow = Stack(Ctl.Orientation.Horizontal, SealImage, Act("Choose", PickSeal_Click), Act("None", NoSeal_Click));
        InkStyle3 = new Ctl.WrapPanel();
        // Six Auto rows of label and field; Star lets each field take the width left after the
        // longest label.
        CertifyFields = Table(6, GridLength.Auto, Star);
        Place(CertifyFields, 0, new Ctl.TextBlock { Text = "Signature" }, SigCombo);
        Place(CertifyFields, 1, new Ctl.TextBlock { Text = "Label" }, LabelBox);
        Place(CertifyFields, 2, new Ctl.TextBlock { Text = "Name" }, NameBox);
        Place(CertifyFields, 3, new Ctl.TextBlock { Text = "Date" }, DateBox);
        Place(CertifyFields, 4, SealLabel, SealRow);
        Place(CertifyFields, 5, new Ctl.TextBlock { Text = "Ink" }, InkStyle3);
        // Header with a close icon, the field table, then a Done button; both buttons go to
        // PopClose_Click.
        CertifyPop = Pop(CertifyMore, Stack(Ctl.Orientation.Vertical,
            Stack(Ctl.Orientation.Horizontal, Head("Certified copy"), IconAct(SymbolRegular.Dismiss24, PopClose_Click)),
            CertifyFields,
            Act("Done", PopClose_Click)));

        EsignBox = Option("Sign electronically");
        EsignBox.Checked += Esign_Changed;
        EsignBox.Unchecked += Esign_Changed;

        PurposeMore = IconAct(SymbolRegular.MoreHorizontal24, PurposeMore_Click);
        PurposeBox = Option("Purpose stamp");
        PurposeBox.Checked += Page3_Changed;
        PurposeBox.Unchecked += Page3_Changed;
        PurposeStyle3 = new Ctl.WrapPanel();
        // Same header-body-Done pattern as the certify popup, with PurposeStyle3 as the body.
        PurposePop = Pop(PurposeMore, Stack(Ctl.Orientation.Vertical,
            Stack(Ctl.Orientation.Horizontal, Head("Purpose"), IconAct(SymbolRegular.Dismiss24, PopClose_Click)),
            PurposeStyle3,
            Act("Done", PopClose_Click)));
        PurposeText = new Wpf.Ui.Controls.TextBox { PlaceholderText = "Purpose" };
        PurposeText.TextChanged += Page3_Text;

        // AdjustPop, CertifyPop and PurposePop are children here but take no space, so this
        // column's layout is the same whether they are open or closed.
        var panel = Stack(Ctl.Orientation.Vertical,
            EditHint, TurnPanel, EdgePanel, HideStylePanel, AdjustBtn, AdjustPop,
            DoneList,
            Stack(Ctl.Orientation.Horizontal, PrevPage, PageNo, NextPage),
            new Ctl.Viewbox { Width = 150, Child = ResultPage },
            Stack(Ctl.Orientation.Horizontal, CertifyBox, CertifyMore), CertifySummary, CertifyPop,
            EsignBox,
            Stack(Ctl.Orientation.Horizontal, PurposeBox, PurposeMore), PurposePop, PurposeText);
        // Fixed 260 width; the panel scrolls vertically when its sections are taller than the
        // window.
        var side = new Ctl.ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Width = 260,
            Margin = new Thickness(12, 0, 0, 0),
            Content = panel
        };

        // Thumbnail strip (120 wide), edit area taking the rest, and the 260-wide side panel.
        var body = new Ctl.Grid();
        body.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = Star });
        body.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(At(strip, 0, 0));
        body.Children.Add(At(EditFrame, 0, 1));
        body.Children.Add(At(side, 0, 2));

        // Toolbar in an Auto row above the body, which gets all remaining height; starts collapsed
        // like View2.
        View3 = new Ctl.Grid { Margin = new Thickness(12), Visibility = Visibility.Collapsed };
        View3.RowDefinitions.Add(new Ctl.RowDefinition { Height = GridLength.Auto });
        View3.RowDefinitions.Add(new Ctl.RowDefinition { Height = Star });
        View3.Children.Add(At(tools, 0));
        View3.Children.Add(At(body, 1));
        return View3;
    }

    // ---- footer -----------------------------------------------------
    Ctl.StackPanel BuildFooter()
    {
        // All seven footer buttons are created visible here, in this left-to-right order.
        BackBtn = Act("Back", Back_Click);
        FileBtn = Act("Open file", File_Click);
        CancelBtn = Act("Cancel", Cancel_Click);
        SkipBtn = Act("Skip", Skip_Click);
        AgainBtn = Act("Scan again", Again_Click);
        DoneBtn = Act("Done", Done_Click);
        PrimaryBtn = Act("Next", Primary_Click);
        // Primary appearance makes Next stand out from the other footer buttons.
        PrimaryBtn.Appearance = ControlAppearance.Primary;
        var footer = Stack(Ctl.Orientation.Horizontal, BackBtn, FileBtn, CancelBtn, SkipBtn, AgainBtn, DoneBtn, PrimaryBtn);
        // Right alignment makes the StackPanel only as wide as its buttons, pushing them to the
        // right edge.
        footer.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Margin = new Thickness(12);
        return footer;
    }

    // ---- building helpers -------------------------------------------
    static T At<T>(T element, int row, int column = 0) where T : UIElement
    {
        // Attached Grid properties take effect only once the element is a child of a Grid; the
        // generic return keeps the concrete type so calls can be nested.
        Ctl.Grid.SetRow(element, row);
        Ctl.Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// Cells go into columns 0, 1, 2 and so on of one row; a column index past the grid's last
    /// column is clamped by Grid to that last column.
    /// </summary>
    static void Place(Ctl.Grid grid, int row, params UIElement[] cells)
    {
        for (int column = 0; column < cells.Length; column++)
            grid.Children.Add(At(cells[column], row, column));
    }

    /// <summary>
    /// Every row is Auto; each GridLength passed becomes one column, in order, so Table(6, Auto,
    /// Star) gives 6 rows and 2 columns.
    /// </summary>
    static Ctl.Grid Table(int rows, params GridLength[] columns)
    {
        var grid = new Ctl.Grid();
        for (int i = 0; i < rows; i++)
            grid.RowDefinitions.Add(new Ctl.RowDefinition { Height = GridLength.Auto });
        foreach (var width in columns)
            grid.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = width });
        return grid;
    }

    /// <summary>
    /// Children are added in argument order. A WPF element can have only one logical parent, so
    /// passing an element that already belongs to a panel throws InvalidOperationException.
    /// </summary>
    static Ctl.StackPanel Stack(Ctl.Orientation way, params UIElement[] kids)
    {
        var panel = new Ctl.StackPanel { Orientation = way };
        foreach (var kid in kids)
            panel.Children.Add(kid);
        return panel;
    }

    /// <summary>
    /// Semibold heading with 8 above and 4 below, spacing sections in the vertical stacks.
    /// </summary>
    static Ctl.TextBlock Head(string text) =>
        new Ctl.TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };

    /// <summary>
    /// Wrapping note at 70% opacity, used for secondary text.
    /// </summary>
    static Ctl.TextBlock Note(string text) =>
        new Ctl.TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };

    /// <summary>
    /// Content is an object so either a string or an element such as MainPageText can be the label.
    /// </summary>
    static Ctl.RadioButton Choice(object content, string group, RoutedEventHandler changed)
    {
        var choice = new Ctl.RadioButton { Content = content, GroupName = group, Margin = new Thickness(0, 2, 0, 2) };
        // A null handler means the button is created but nothing is wired.
        if (changed != null)
            choice.Checked += changed;
        return choice;
    }

    static Ctl.CheckBox Option(string text) =>
        new Ctl.CheckBox { Content = text, Margin = new Thickness(0, 2, 0, 2) };

    /// <summary>
    /// Instance method, unlike the other helpers, because it attaches the instance handler
    /// Adjust_Slid.
    /// </summary>
    Ctl.Slider Slid()
    {
        var slider = new Ctl.Slider { Margin = new Thickness(6, 2, 6, 2) };
        slider.ValueChanged += Adjust_Slid;
        return slider;
    }

    static Wpf.Ui.Controls.Button Act(string text, RoutedEventHandler click)
    {
        // Right margin of 6 spaces buttons placed side by side in horizontal stacks.
        var button = new Wpf.Ui.Controls.Button { Content = text, Margin = new Thickness(0, 0, 6, 0) };
        button.Click += click;
        return button;
    }

    static Wpf.Ui.Controls.Button IconAct(SymbolRegular icon, RoutedEventHandler click)
    {
        // Icon-only button with a narrower right margin of 4 than text buttons.
        var button = new Wpf.Ui.Controls.Button { Icon = new SymbolIcon { Symbol = icon }, Margin = new Thickness(0, 0, 4, 0) };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Popup opens below its target and closes on an outside click. AllowsTransparency lets the
    /// rounded corners of the bordered body show without an opaque square behind them; the body
    /// uses the system window brush as background.
    /// </summary>
    static Popup Pop(UIElement target, UIElement body) => new Popup
    {
        PlacementTarget = target,
        Placement = PlacementMode.Bottom,
        StaysOpen = false,
        AllowsTransparency = true,
        Child = new Ctl.Border
        {
            Background = SystemColors.WindowBrush,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = body
        }
    };
}
