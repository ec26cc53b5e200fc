using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TorbeNor.Models;
using TorbeNor.Services;

namespace TorbeNor;

/// <summary>
/// The ribbon's buttons: <c>InitializeComponent</c> makes them without a caption and keeps them
/// nowhere but in <see cref="_clicks"/>; here each is captioned and put in the tab it is made
/// under, tab by tab in the order they are made.
/// </summary>
public partial class MainWindow
{
    /// <summary>Every button <c>OnClick</c> wired, with its handler, in the order they were made.</summary>
    private readonly List<(ButtonBase Button, RoutedEventHandler Click)> _clicks = [];

    /// <summary>The style the redaction tool covers in (the Protect tab's three toggles).</summary>
    private RedactionService.RedactMode _redactStyle;

    /// <summary>
    /// The ribbon's tabs (their header's key) and, in each, the buttons made under it: the handler
    /// a button was made for and its caption's key. The buttons made before the first tab go to
    /// Home; those after the Sign tab make the AI and Help tabs.
    /// </summary>
    private static readonly (string Tab, (string Click, string Key)[] Buttons)[] RibbonButtons =
    [
        ("mw.tab.home", [(nameof(Menu_NewDocument), "rb.new"), (nameof(Menu_Print), "pr.title"), (nameof(Menu_Email), "mail.title"),
            (nameof(Menu_CloseTab), "tab.close"), (nameof(Menu_CloseAll), "tab.closeall"), (nameof(Menu_Undo), "rb.undo"), (nameof(Menu_Redo), "rb.redo")]),
        ("mw.tab.tools", [(nameof(Menu_ImagesToPdf), "img.title"), (nameof(Menu_OfficeToPdf), "office.title"), (nameof(Menu_Scan), "scan.title"),
            (nameof(Menu_IdScan), "ids.title"), (nameof(Menu_Webcam), "cam.tab"), (nameof(Menu_AttachFile), "att.title"),
            (nameof(Menu_ExportImages), "rb.expimages"), (nameof(Menu_ExportText), "rb.exptext"), (nameof(Menu_ExportWord), "ctx.expsel.word"),
            (nameof(Menu_ExportExcel), "ctx.expsel.excel"), (nameof(Menu_ExportPowerPoint), "rb.exppptx"), (nameof(Menu_PdfA), "pdfa.title"),
            (nameof(Ai_ToMarkdown), "md.title"), (nameof(Menu_MergePdfs), "combine.title"), (nameof(Menu_Compress), "compress.title"),
            (nameof(Menu_SplitPdf), "rb.split"), (nameof(Menu_Batch), "batch.title"), (nameof(Ocr_Run), "rb.ocr"), (nameof(Menu_BookScan), "book.title"),
            (nameof(Menu_Compare), "cmp.title"), (nameof(Menu_DocInfo), "di.title"), (nameof(Menu_Fonts), "fd.title")]),
        ("mw.tab.comment", [(nameof(HlText_Click), "rb.highlight"), (nameof(HlArea_Click), "hl.area"), (nameof(HlFree_Click), "ctx.hlfree"),
            (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Underline)), (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Strikethrough)),
            (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.SelectComments)), (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Ellipse)),
            (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Cloud)), (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Line)),
            (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Polyline)), (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Connector)),
            (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.FreeText)), (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Callout)),
            (nameof(MarkupToggle_Click), AnnotationNames.KeyOf(ToolMode.Erase)), (nameof(Comment_Picture), "rb.picture"),
            (nameof(Comment_Stamp), "stamp"), (nameof(Comment_SaveAsStamp), "ctx.saveasstamp"), (nameof(Comment_Align), "ctx.align"),
            (nameof(Comment_Arrange), "ctx.arrange"), (nameof(Comment_ExportXfdf), "rb.xfdfout"), (nameof(Comment_ImportXfdf), "rb.xfdfin"),
            (nameof(Comment_Summarize), "sum.heading"), (nameof(MoreColours_Click), "ctx.morecolours")]),
        ("mw.tab.edit", [(nameof(AddContentImage_Click), "pc.image"), (nameof(AddContentShape_Click), "pc.shape"), (nameof(Pages_Adjust), "adj.title"),
            (nameof(Pages_InsertBlank), "nd.inserttitle"), (nameof(Pages_Crop), "crop.docrop"), (nameof(Deco_Watermark), "wm.title"),
            (nameof(Deco_Stamps), "ps.title"), (nameof(Deco_Manage), "wm.manage"), (nameof(ExtractTags_Click), "to.tags.title"),
            (nameof(IsaSymbols_Click), "isa.title"), (nameof(Calibrate_Click), "ms.cal.title"), (nameof(Measure_Click), "rb.mdist"),
            (nameof(MeasurePerimeter_Click), "rb.mperim"), (nameof(MeasureArea_Click), "rb.marea"), (nameof(MeasureLabel_Click), "rb.mlabel"),
            (nameof(CheckTakeoff_Click), "to.check.title"), (nameof(FindEmptyBalloons_Click), "rb.balloons"), (nameof(ExportTakeoff_Click), "to.export.title"),
            (nameof(Reader_Open), "rb.reader"), (nameof(Nav_TogglePin), "rb.pin")]),
        ("mw.tab.formfill", [(nameof(Form_ImportData), "rb.formin"), (nameof(Form_ExportData), "rb.formout"), (nameof(Form_CombineData), "form.combine")]),
        ("mw.tab.formdesign", [(nameof(Menu_NewDocument), "rb.new"),
            .. Enum.GetValues<NewFieldKind>().Select(kind => (nameof(FormDesign_AddField), "form.kind." + kind.ToString().ToLowerInvariant())),
            (nameof(FormDesign_TabOrder), "form.order.title"), (nameof(FormDesign_Arrange), "ctx.arrange"),
            (nameof(LeaveFormDesign_Click), "mw.tab.formfill")]),
        ("mw.tab.protect", [(nameof(Protect_Encrypt), "pw.encrypt"), (nameof(Protect_Decrypt), "pw.decrypt"), (nameof(Protect_Sanitize), "sanitize.title"),
            (nameof(Redact_Toggle_Click), "rb.rfill"), (nameof(Redact_Toggle_Click), "rb.rblur"), (nameof(Redact_Toggle_Click), "rb.rmosaic"),
            (nameof(Protect_FindRedact), "rb.findredact")]),
        ("mw.tab.sign", [(nameof(Sign_DateTimeStamp), "dts.title"), (nameof(Protect_Sign), "sign.title"), (nameof(Protect_ValidateSignatures), "sigs.title"),
            (nameof(Protect_ManageIds), "rb.digitalids"), (nameof(Route_Click), "route.title"), (nameof(SendDoc_Click), "mail.title")]),
        ("tab.ai", [(nameof(Menu_AiSummary), "rb.aisummary"), (nameof(Ai_Ask), "rb.aiask"), (nameof(Ai_TranslateTh), "rb.toth"), (nameof(Ai_TranslateEn), "rb.toen"),
            (nameof(Ai_TranslateInPlace), "rb.translatesel"), (nameof(Ai_Extract), "rb.aifacts"), (nameof(Ai_Keywords), "di.keywords")]),
        ("mw.tab.help", [(nameof(Menu_Settings), "set.title"), (nameof(Menu_Manual), "rb.manual"), (nameof(Menu_Shortcuts), "rb.shortcuts"),
            (nameof(Menu_About), "about.title"), (nameof(Menu_License), "lic.title"), (nameof(Menu_WhatsNew), "rb.whatsnew"),
            (nameof(Menu_CheckUpdates), "upd.title"), (nameof(Menu_BuyCoffee), "rb.coffee")]),
    ];

    /// <summary>How many of <see cref="_clicks"/> have been placed: the ribbon's first, then the bars' (MainWindow.Bars).</summary>
    private int _clicksPlaced;

    /// <summary>
    /// The next button not yet placed that was made for <paramref name="click"/> (a handler's
    /// name), captioned by <paramref name="key"/>; null when none is left.
    /// </summary>
    private ButtonBase? TakeButton(string click, string key)
    {
        int at = _clicks.FindIndex(_clicksPlaced, c => c.Click.Method.Name == click);
        if (at < 0) return null;
        _clicksPlaced = at + 1;
        var button = _clicks[at].Button;
        button.Margin = new Thickness(2);
        button.Content = L(key);
        return button;
    }

    /// <summary>
    /// Puts the buttons in their tabs after what the layout placed there, captioned, adding the
    /// Home, AI and Help tabs. The ribbon's pin button shows the pin icon; the redaction toggles
    /// carry their style and take up the redaction tool.
    /// </summary>
    private void FillRibbon()
    {
        TabItem[] tabs = [new(), ToolsTab, CommentTab, EditTab, FormFillTab, FormDesignTab, ProtectTab, SignTab, new(), new()];
        int redactions = 0;
        for (int t = 0; t < tabs.Length; t++)
        {
            var (header, buttons) = RibbonButtons[t];
            var strip = tabs[t].Content as WrapPanel ?? Strip();
            (tabs[t].Header, tabs[t].Content) = (L(header), strip);
            if (!Ribbon.Items.Contains(tabs[t])) Ribbon.Items.Insert(t, tabs[t]);
            foreach (var (click, key) in buttons)
            {
                if (TakeButton(click, key) is not { } button) continue;
                if (click == nameof(Nav_TogglePin))
                    button.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { RibbonPinIcon, new TextBlock { Text = L(key), Margin = new Thickness(4, 0, 0, 0) } } };
                if (click == nameof(Redact_Toggle_Click))
                {
                    button.Tag = (RedactionService.RedactMode)redactions++;
                    button.Click += RedactStyle_Click;
                }
                strip.Children.Add(button);
            }
        }
    }

    /// <summary>
    /// After the licence check (<c>Redact_Toggle_Click</c>): a redaction toggle left on takes up the
    /// redaction tool in its style and lets the other two go; turned off, it puts the tool down.
    /// </summary>
    private void RedactStyle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: RedactionService.RedactMode style } toggle || Doc is not { } doc) return;
        bool on = toggle.IsChecked == true;
        if (on) _redactStyle = style;
        if (on || doc.ActiveTool == ToolMode.Redact) doc.ActiveTool = on ? ToolMode.Redact : ToolMode.Hand;
        foreach (var (button, _) in _clicks)
            if (button is ToggleButton { Tag: RedactionService.RedactMode } other && !ReferenceEquals(other, toggle)) other.IsChecked = false;
    }
}
