using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using TorbeNor.ViewModels;

namespace TorbeNor;

/// <summary>
/// The buttons <c>InitializeComponent</c> makes after the ribbon's, placed as the ribbon's are
/// (<see cref="TakeButton"/>, in the order they are made): the stamp designer's bar and the
/// banners above the pages (stamp design, missing fonts, signatures, signing route, after
/// signing), each shown while the document in front calls for it; the picked thumbnails' bar, the
/// left panel's row, the selection bar, the start screen's shortcuts and cards, and the status
/// bar's first and last page.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Each bar (its name in <see cref="PlaceBar"/>) and the buttons made for it: the handler a
    /// button was made for and its caption's key. A stamp field's key ends in its kind.
    /// </summary>
    private static readonly (string Bar, (string Click, string Key)[] Buttons)[] BarButtons =
    [
        ("stampdesign", [(nameof(Comment_SaveAsStamp), "ctx.saveasstamp"), (nameof(StampDesignClose_Click), "tab.close"),
            (nameof(StampField_Click), "sf.kind.text"), (nameof(StampField_Click), "sf.kind.date"), (nameof(StampField_Click), "sf.kind.name"),
            (nameof(StampField_Click), "sf.kind.tick"), (nameof(StampPaper_Click), "nsd.paper.title")]),
        ("thumbpick", [(nameof(ThumbPickClear_Click), "bar.clear")]),
        ("left", [(nameof(HistoryTurnOn_Click), "hist.tab"), (nameof(CollapseLeft_Click), "bar.hide")]),
        ("fonts", [(nameof(Menu_Fonts), "fd.title"), (nameof(FontNotice_Hide), "bar.hide")]),
        ("signature", []),
        ("route", [(nameof(RouteSign_Click), "sign.title"), (nameof(RouteSend_Click), "route.send.title.next"),
            (nameof(RouteSendBack_Click), "route.send.title.back"), (nameof(RouteSend_Click), "route.send.title.approved")]),
        ("aftersign", [(nameof(AfterSign_Email), "mail.title"), (nameof(AfterSign_Copy), "ctx.copy"), (nameof(AfterSign_Folder), "exp.done.folder"),
            (nameof(AfterSign_Dismiss), "bar.hide")]),
        ("selbar", [(nameof(Comment_SaveAsStamp), "ctx.saveasstamp"), (nameof(Comment_Align), "ctx.align"), (nameof(SelBar_Hide), "bar.hide")]),
        ("startleft", [(nameof(Menu_Batch), "batch.title"), (nameof(Menu_IdScan), "ids.title"), (nameof(Protect_ManageIds), "rb.digitalids"),
            (nameof(Menu_Manual), "rb.manual"), (nameof(Menu_Shortcuts), "rb.shortcuts")]),
        ("startmain", [(nameof(Menu_NewDocument), "rb.new"), (nameof(Menu_ImagesToPdf), "img.title"), (nameof(Menu_Scan), "scan.title"),
            (nameof(Menu_Webcam), "cam.tab"), (nameof(Menu_OfficeToPdf), "office.title"), (nameof(Menu_MergePdfs), "combine.title")]),
        ("recentsearch", [(nameof(RecentSearchClear_Click), "bar.clear")]),
        ("startfoot", [(nameof(Menu_About), "about.title"), (nameof(Menu_Manual), "rb.manual"), (nameof(Menu_Settings), "set.title"),
            (nameof(Menu_BuyCoffee), "rb.coffee")]),
        ("sideabout", [(nameof(Menu_CheckUpdates), "upd.title")]),
        ("sidenew", [(nameof(Menu_WhatsNew), "rb.whatsnew")]),
        ("tip", [(nameof(TipNext_Click), "ids.btn.next")]),
        ("status", [(nameof(Nav_First), "bar.first"), (nameof(Nav_Last), "bar.last")]),
    ];

    /// <summary>The banner over a signed document (made in <c>InitializeComponent</c>); a click shows its signatures.</summary>
    private Border _signatureBanner = null!;

    /// <summary>The route bar's buttons, its line (who has signed, who is next) and the Send shown once all have signed.</summary>
    private WrapPanel _routeButtons = null!;
    private readonly TextBlock _routeText = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private ButtonBase? _routeDoneSend;

    /// <summary>The document whose route and signatures the route bar follows.</summary>
    private DocumentViewModel? _barsDoc;

    /// <summary>The documents whose signatures and route were read when they first came to the front.</summary>
    private readonly HashSet<DocumentViewModel> _signaturesRead = [];

    /// <summary>Takes the bars' buttons in the order they were made (after the ribbon's) and puts each bar in its place.</summary>
    private void FillBars()
    {
        foreach (var (bar, buttons) in BarButtons)
        {
            var row = Strip();
            row.Margin = new Thickness(0);
            foreach (var (click, key) in buttons)
            {
                if (TakeButton(click, key) is not { } button) continue;
                if (click == nameof(StampField_Click)) button.Tag = key[(key.LastIndexOf('.') + 1)..];
                if (key == "route.send.title.approved") _routeDoneSend = button;
                row.Children.Add(button);
            }
            PlaceBar(bar, row);
        }
        TopBars.Children.Add(ShownUnless(Banner(new TextBlock { Text = L("printjob.title") }, PrintedChoicesRow()), nameof(DocumentViewModel.Printed), null));
        _shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.ActiveDocument)) FollowBars(); };
    }

    /// <summary>
    /// The printer's choices, over a printed job opened to be saved: whether printed jobs open here
    /// (or are saved beside their original at once) and whether their pages are made pictures; kept
    /// as they are ticked.
    /// </summary>
    private WrapPanel PrintedChoicesRow()
    {
        var row = Strip();
        row.Margin = new Thickness(0);
        foreach (var (key, choice, set) in new (string, string, Action<Services.PrintedChoices, bool>)[]
        {
            ("printjob.openafter", nameof(Services.PrintedChoices.OpenAfter), (c, v) => c.OpenAfter = v),
            ("printjob.aspictures", nameof(Services.PrintedChoices.AsPictures), (c, v) => c.AsPictures = v),
        })
        {
            var box = new CheckBox { Content = L(key), Margin = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding("ActiveDocument.Printed." + choice) { Mode = BindingMode.TwoWay });
            // The one ticked is kept over the choices as they are now, which another job or the settings may have changed.
            box.Click += (_, _) => { var kept = Services.PrintedChoices.Load(); set(kept, box.IsChecked == true); kept.Save(); };
            row.Children.Add(box);
        }
        return row;
    }

    /// <summary>
    /// Puts a bar's buttons where it goes: a banner in <c>TopBars</c> (shown while the document in
    /// front calls for it), beside what a bar or card of the layout holds, or among the start
    /// screen's and the status bar's controls.
    /// </summary>
    private void PlaceBar(string bar, WrapPanel row)
    {
        var right = System.Windows.Controls.Dock.Right;
        switch (bar)
        {
            case "stampdesign":
                var design = new TextBlock();
                // The stamp's name and the size of what it will take (the crop box's, once one is drawn).
                design.SetBinding(TextBlock.TextProperty, new MultiBinding
                {
                    StringFormat = "{0}   {1}", Bindings = { Bind("ActiveDocument.Title"), Bind("ActiveDocument.StampEdgeCaption") },
                });
                TopBars.Children.Add(ShownUnless(Banner(design, row), "StampDesign", null));
                break;
            case "thumbpick": Around(ThumbPickBar, row, right); break;
            case "left": Around(LeftPanel, row, System.Windows.Controls.Dock.Top); break;
            case "fonts":
                var fonts = new TextBlock();
                fonts.SetBinding(TextBlock.TextProperty, Bind("ActiveDocument.FontNotice"));
                TopBars.Children.Add(ShownUnless(Banner(fonts, row), "HasFontNotice", false));
                break;
            case "signature":
                var signed = new TextBlock();
                signed.SetBinding(TextBlock.TextProperty, new Binding("ActiveDocument.Signatures.Count") { StringFormat = L("bar.signed") });
                _signatureBanner.Cursor = Cursors.Hand;
                TopBars.Children.Add(ShownUnless(Banner(signed, row, _signatureBanner), "Signatures.Count", 0));
                break;
            case "route":
                _routeButtons = row;
                TopBars.Children.Add(ShownUnless(Banner(_routeText, row), "Route", null));
                break;
            case "aftersign":
                var path = new TextBlock();
                path.SetBinding(TextBlock.TextProperty, new Binding("ActiveDocument.AfterSignPath") { StringFormat = L("sign.done") + " {0}" });
                TopBars.Children.Add(ShownUnless(Banner(path, row), "AfterSignPath", null));
                break;
            case "selbar":
                SelBar.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
                SelBar.Padding = new Thickness(6, 2, 2, 2);
                SelBarCount.VerticalAlignment = VerticalAlignment.Center;
                Around(SelBar, row, right);
                break;
            case "startleft":
                row.Orientation = Orientation.Vertical;
                StartLeft.Children.Add(row);
                break;
            case "startmain": StartMain.Children.Insert(2, row); break;
            case "recentsearch": Around(RecentSearchFrame, row, right); break;
            case "startfoot": StartMain.Children.Add(row); break;
            case "sideabout":
                // The check becomes the update button once a newer version is known.
                if (row.Children.Count > 0 && row.Children[0] is ButtonBase check)
                    _shell.Start.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(StartInfo.UpdateButton))
                            check.Content = _shell.Start.HasUpdate ? _shell.Start.UpdateButton : L("upd.title");
                    };
                Around(SideAbout, row, System.Windows.Controls.Dock.Bottom);
                break;
            case "sidenew": Around(SideNew, row, System.Windows.Controls.Dock.Bottom); break;
            case "tip": Around(TipCard, row, System.Windows.Controls.Dock.Bottom); break;
            case "status":
                // First page before the page box, last page after it.
                if (StatusPageBox.Parent is not DockPanel status || row.Children.Count < 2) break;
                var (first, last) = (row.Children[0], row.Children[1]);
                row.Children.Clear();
                int at = status.Children.IndexOf(StatusPageBox);
                status.Children.Insert(at + 1, Docked(last, System.Windows.Controls.Dock.Left));
                status.Children.Insert(at, Docked(first, System.Windows.Controls.Dock.Left));
                break;
        }
    }

    /// <summary>A banner above the pages: its text, and its buttons on the right.</summary>
    private static Border Banner(UIElement text, WrapPanel buttons, Border? banner = null)
    {
        banner ??= new Border();
        banner.Padding = new Thickness(8, 2, 4, 2);
        banner.BorderThickness = new Thickness(0, 0, 0, 1);
        banner.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        banner.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        if (text is FrameworkElement shown) shown.VerticalAlignment = VerticalAlignment.Center;
        banner.Child = new DockPanel { Children = { Docked(buttons, System.Windows.Controls.Dock.Right), text } };
        return banner;
    }

    /// <summary>The buttons beside what <paramref name="host"/> holds, on its <paramref name="side"/>.</summary>
    private static void Around(Border host, WrapPanel buttons, System.Windows.Controls.Dock side)
    {
        var inside = host.Child;
        host.Child = null;
        host.Child = new DockPanel { Children = { Docked(buttons, side), inside } };
    }

    /// <summary>
    /// <paramref name="bar"/> collapsed while the document in front's <paramref name="path"/> is
    /// <paramref name="hiddenAt"/> (and while no document is in front).
    /// </summary>
    private static Border ShownUnless(Border bar, string path, object? hiddenAt)
    {
        var style = new Style(typeof(Border));
        style.Triggers.Add(new DataTrigger
        {
            Binding = new Binding("ActiveDocument." + path) { FallbackValue = hiddenAt },
            Value = hiddenAt,
            Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) },
        });
        bar.Style = style;
        return bar;
    }

    /// <summary>
    /// The document in front changed: the route bar follows its route and signatures, and a
    /// document shown for the first time has them read, so its banners show.
    /// </summary>
    private void FollowBars()
    {
        if (_barsDoc != null)
        {
            _barsDoc.PropertyChanged -= BarsDoc_Changed;
            _barsDoc.Signatures.CollectionChanged -= BarsDoc_Changed;
        }
        _barsDoc = Doc;
        _signaturesRead.IntersectWith(_shell.Documents);
        if (_barsDoc != null)
        {
            _barsDoc.PropertyChanged += BarsDoc_Changed;
            _barsDoc.Signatures.CollectionChanged += BarsDoc_Changed;
            if (_signaturesRead.Add(_barsDoc)) RefreshSignatureMarks();
        }
        ShowRoute();
    }

    private void BarsDoc_Changed(object? sender, EventArgs e)
    {
        if (e is NotifyCollectionChangedEventArgs or PropertyChangedEventArgs { PropertyName: nameof(DocumentViewModel.Route) }) ShowRoute();
    }

    /// <summary>The route bar's line, and its buttons: Sign, Send and Send back until all have signed, then the Send to all.</summary>
    private void ShowRoute()
    {
        if (Doc is not { Route: { } route } doc) return;
        int signed = route.Next(doc.Signatures.Count);
        bool done = route.Done(doc.Signatures.Count);
        _routeText.Text = done ? string.Format(L("route.done"), route.Signers.Count)
            : string.Format(L("route.status.next"), signed, route.Signers.Count, route.Signers[signed].Name);
        foreach (UIElement button in _routeButtons.Children)
            button.Visibility = ReferenceEquals(button, _routeDoneSend) == done ? Visibility.Visible : Visibility.Collapsed;
    }
}
