using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using Ctl = System.Windows.Controls;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace TorbeNor.Views;

/// <summary>
/// The ID scan window's first step — what to scan, the saved sets, the scanner — and the footer that
/// moves between the three steps.
/// </summary>
public partial class IdScanWindow
{
    readonly IScanService _scanner = IScanService.Open();
    /// <summary>Shots whose finish waits for the sliders to settle.</summary>
    readonly HashSet<Shot> _toRefinish = new();
    /// <summary>Closing was agreed to; it waits only for pictures still being finished.</summary>
    bool _closing;

    static Visibility Vis(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>A stored colour ("#AARRGGBB" or a colour name), or null when empty or not a colour.</summary>
    static Color? ParseColour(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return (Color)ColorConverter.ConvertFromString(text); }
        catch (FormatException) { return null; }
    }

    /// <summary>Wires what the code-built layout leaves open: slider ranges, the number boxes, the settle timer.</summary>
    void Prepare()
    {
        _settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _settle.Tick += (_, _) =>
        {
            _settle.Stop();
            var due = _toRefinish.ToList();
            _toRefinish.Clear();
            foreach (var s in due) Refinish(s, true);
            if (_restyleLater)
            {
                _restyleLater = false;
                Restyled();
            }
        };
        FeatherSlider.Minimum = FeatherText.Minimum = 0.2;
        FeatherSlider.Maximum = FeatherText.Maximum = 2;
        FeatherText.Committed += (_, _) => FeatherSlider.Value = FeatherText.Value;
        foreach (var slider in new[] { AdjBright, AdjContrast, AdjSat })
        {
            slider.Minimum = -50;
            slider.Maximum = 50;
        }
        AdjSharp.Maximum = 100;
        AdjThresh.Minimum = AdjThreshValue.Minimum = 1;
        AdjThresh.Maximum = AdjThreshValue.Maximum = 254;
        AdjSatValue.Minimum = -50;
        AdjSatValue.Maximum = 50;
        AdjSatValue.Committed += (_, _) => AdjSat.Value = AdjSatValue.Value;
        AdjThreshValue.Committed += (_, _) => AdjThresh.Value = AdjThreshValue.Value;
        EditMarks.MouseMove += Marks_Move;
        EditMarks.MouseLeftButtonUp += Marks_Up;
        _imageShadow = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 1, Opacity = 0.35 };
    }

    // ---- the document type and the sets ----

    /// <summary>Shows the types of one group; picking a group picks its first type.</summary>
    void ShowGroup(DocKind kind)
    {
        GroupHead.Text = L(IdScanCatalog.GroupKey(kind));
        foreach (var row in TypeList.Children.OfType<Ctl.RadioButton>())
            row.Visibility = Vis(row.Tag is DocType t && t.Kind == kind);
        _mySetsHead.Visibility = _mySetList.Visibility = _newSetBtn.Visibility = Vis(kind == DocKind.Set);
        if (_ready && _type.Kind != kind)
            TryChangeType(IdScanCatalog.All.First(t => t.Kind == kind && t != MySetType));
    }

    void TryChangeType(DocType t)
    {
        if (!LeaveSet()) { CheckRows(); return; }
        _mySet = null;
        SelectType(t);
    }

    void TryChangeSet(IdScanSet set)
    {
        if (ReferenceEquals(set, _mySet)) return;
        if (!LeaveSet()) { CheckRows(); return; }
        _mySet = set;
        SelectType(MySetType);
    }

    /// <summary>True when the set being edited has no unsaved change, or the user saved or dropped it.</summary>
    bool LeaveSet()
    {
        if (!_setDirty) return true;
        var answer = SoldadexDialog.AskThree(L("ids.sets.title"), L("ids.sets.unsaved"), L("ids.sets.save"),
            L("ids.sets.discard"), L("common.cancel"), SymbolRegular.Save24);
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.Yes) SaveSet_Click(this, new RoutedEventArgs());
        _setDirty = false;
        return true;
    }

    /// <summary>Checks the group and row of the current choice, without running a change.</summary>
    void CheckRows()
    {
        bool ready = _ready;
        _ready = false;
        foreach (var row in TypeList.Children.OfType<Ctl.RadioButton>().Concat(_mySetList.Children.OfType<Ctl.RadioButton>()))
            row.IsChecked = _mySet != null ? ReferenceEquals(row.Tag, _mySet) : ReferenceEquals(row.Tag, _type);
        foreach (var group in GroupBar.Children.OfType<Ctl.RadioButton>())
            group.IsChecked = (DocKind)group.Tag == _type.Kind;
        _ready = ready;
    }

    void SelectType(DocType t)
    {
        _type = t;
        bool mine = t == MySetType && _mySet != null;
        CheckRows();
        TypeName.Text = L(t.NameKey);
        TypeName.Visibility = Vis(!mine);
        _settingSetName = true;
        SetNameBox.Text = _mySet?.Name ?? "";
        _settingSetName = false;
        SetNameBox.Visibility = Vis(mine);
        TypeSub.Text = mine ? "" : L(t.SubKey);
        CardOpts.Visibility = Vis(t.Kind == DocKind.Card);
        BookOpts.Visibility = Vis(t.Kind == DocKind.Book);
        SheetOpts.Visibility = Vis(t.Kind == DocKind.Sheet);
        SetOpts.Visibility = Vis(t.Kind == DocKind.Set);
        LaserBox.Visibility = Vis(t.Laser);
        BalanceSection.Visibility = Vis(t.Balance);
        MainPageText.Text = L(t.SubKey);
        // Each pair of choices starts on its first one.
        foreach (var (first, second) in new[] { (SameSheet, SeparateSheets), (TrueSize, Enlarge), (MainPage, WholeBook), (Pack, OnePer), (FromGlass, FromFeeder) })
            if (first.IsChecked != true && second.IsChecked != true) first.IsChecked = true;
        _setRows.Clear();
        var items = mine ? _mySet!.Items.Select(IdScanCatalog.Read).OfType<SetItem>() : t.Items;
        _setRows.AddRange(items.Select(i => new SetRow { Item = i }));
        _setDirty = false;
        SetSaved.Visibility = Visibility.Collapsed;
        BuildSetRows();
        UpdateSample();
    }

    void BuildSetRows()
    {
        SetList.Children.Clear();
        bool mine = _mySet != null;
        foreach (var row in _setRows)
        {
            var r = row;
            var box = new Ctl.CheckBox
            {
                IsChecked = r.On,
                Margin = new Thickness(0, 2, 0, 2),
                Content = Stack(Ctl.Orientation.Vertical, new Ctl.TextBlock { Text = L(r.Item.TitleKey) + SidesNote(r.Item) },
                    Note(r.Item.HintKey != null ? L(r.Item.HintKey) : ""))
            };
            box.Checked += (_, _) => { r.On = true; UpdateSample(); };
            box.Unchecked += (_, _) => { r.On = false; UpdateSample(); };
            SetList.Children.Add(mine
                ? Stack(Ctl.Orientation.Horizontal, box, IconAct(SymbolRegular.Dismiss24, (_, _) => { _setRows.Remove(r); SetChanged(); }))
                : box);
        }
        SetEmpty.Visibility = Vis(_setRows.Count == 0);
        AddItemBtn.Visibility = SaveSetBtn.Visibility = DeleteSetBtn.Visibility = Vis(mine);
    }

    static string SidesNote(SetItem i) =>
        IdScanCatalog.Get(i.TypeId).Kind == DocKind.Card ? " · " + L("ids.sides." + i.Sides.ToString().ToLowerInvariant()) : "";

    void SetChanged()
    {
        _setDirty = true;
        SetSaved.Visibility = Visibility.Collapsed;
        BuildSetRows();
        UpdateSample();
    }

    void AddItem_Click(object sender, RoutedEventArgs e)
    {
        var menu = new Ctl.ContextMenu { PlacementTarget = AddItemBtn };
        foreach (var t in IdScanCatalog.All.Where(x => x.Kind != DocKind.Set))
        {
            var item = new Ctl.MenuItem { Header = L(t.NameKey) };
            if (t.Kind == DocKind.Card)
                foreach (var sides in Enum.GetValues<CardSides>())
                    item.Items.Add(Adds(new Ctl.MenuItem { Header = L("ids.sides." + sides.ToString().ToLowerInvariant()) }, new SetItem(t.NameKey, t.Id, sides)));
            else Adds(item, new SetItem(t.NameKey, t.Id));
            menu.Items.Add(item);
        }
        menu.IsOpen = true;

        Ctl.MenuItem Adds(Ctl.MenuItem m, SetItem i)
        {
            m.Click += (_, _) =>
            {
                _setRows.Add(new SetRow { Item = i });
                SetChanged();
            };
            return m;
        }
    }

    void SaveSet_Click(object sender, RoutedEventArgs e)
    {
        if (_mySet == null) return;
        if (SetNameBox.Text.Trim() is { Length: > 0 } name) _mySet.Name = name;
        _mySet.Items = _setRows.Select(r => IdScanCatalog.Write(r.Item)).ToList();
        AppSettings.Current.Save();
        _setDirty = false;
        BuildMySets();
        SetSaved.Visibility = Visibility.Visible;
    }

    void SaveAsSet_Click(object sender, RoutedEventArgs e)
    {
        var name = SoldadexDialog.Prompt(L("ids.sets.title"), L("ids.sets.name"), _mySet?.Name ?? L(_type.NameKey));
        if (string.IsNullOrWhiteSpace(name)) return;
        var set = new IdScanSet { Name = name.Trim(), Items = _setRows.Select(r => IdScanCatalog.Write(r.Item)).ToList() };
        AddSet(set);
    }

    void NewSet()
    {
        if (!LeaveSet()) return;
        var name = SoldadexDialog.Prompt(L("ids.sets.title"), L("ids.sets.name"), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        AddSet(new IdScanSet { Name = name.Trim() });
    }

    void AddSet(IdScanSet set)
    {
        (AppSettings.Current.IdScanSets ??= new()).Add(set);
        AppSettings.Current.Save();
        _setDirty = false;
        _mySet = set;
        BuildMySets();
        SelectType(MySetType);
    }

    void DeleteSet_Click(object sender, RoutedEventArgs e)
    {
        var sets = AppSettings.Current.IdScanSets;
        if (_mySet == null || sets == null
            || !SoldadexDialog.ConfirmDelete(L("ids.sets.title"), string.Format(L("ids.sets.delete"), _mySet.Name))) return;
        sets.Remove(_mySet);
        AppSettings.Current.Save();
        _setDirty = false;
        _mySet = sets.FirstOrDefault();
        BuildMySets();
        SelectType(_mySet != null ? MySetType : IdScanCatalog.All.First(t => t.Kind == DocKind.Set));
    }

    void SetName_Changed(object sender, Ctl.TextChangedEventArgs e)
    {
        if (!_ready || _settingSetName || _mySet == null) return;
        _setDirty = true;
        SetSaved.Visibility = Visibility.Collapsed;
    }

    /// <summary>Up and Down move through the listed types as the tab key would not.</summary>
    void GroupBar_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Up or Key.Down)) return;
        var rows = TypeList.Children.OfType<Ctl.RadioButton>().Concat(_mySetList.Children.OfType<Ctl.RadioButton>())
            .Where(r => r.IsVisible).ToList();
        if (rows.Count == 0) return;
        int at = rows.FindIndex(r => r.IsChecked == true);
        var next = rows[Math.Clamp(at + (e.Key == Key.Down ? 1 : -1), 0, rows.Count - 1)];
        next.IsChecked = true;
        next.Focus();
        e.Handled = true;
    }

    void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready) UpdateSample();
    }

    /// <summary>The documents the choice makes: the type, or the set's ticked steps.</summary>
    IEnumerable<(DocType Type, CardSides Sides, string Title, string? Hint)> Chosen() =>
        _type.Kind != DocKind.Set
            ? new[] { (_type, SideBoth.IsChecked == true ? CardSides.Both : SideBack.IsChecked == true ? CardSides.Back : CardSides.Front, L(_type.NameKey), (string?)null) }
            : _setRows.Where(r => r.On).Select(r => (IdScanCatalog.Get(r.Item.TypeId), r.Item.Sides, L(r.Item.TitleKey), r.Item.HintKey));

    bool OnePerPage(DocType t) =>
        t.Kind == DocKind.Card ? SeparateSheets.IsChecked == true : t.Kind == DocKind.Book && OnePer.IsChecked == true;

    /// <summary>The sample page: the first page the choice would make, each picture a coloured box.</summary>
    void UpdateSample()
    {
        LayoutSection.Visibility = Vis(SideBoth.IsChecked == true);
        var plan = CopyComposer.Plan(Chosen().Select(c => (Sample(c.Type, c.Sides), OnePerPage(c.Type))));
        SamplePage.Children.Clear();
        double k = SamplePage.Width / CopyLayout.PageWmm;
        foreach (var p in plan.FirstOrDefault()?.Items ?? new List<PlacedPicture>())
        {
            var box = new System.Windows.Shapes.Rectangle
            {
                Width = p.W * k,
                Height = p.H * k,
                RadiusX = p.Picture.FullPage ? 0 : 3 * k,
                RadiusY = p.Picture.FullPage ? 0 : 3 * k,
                Stroke = Brushes.Gray,
                StrokeThickness = 0.5,
                // The picture's marker says what it is: card front, card back, booklet page, sheet.
                Fill = new SolidColorBrush(p.Picture.Image.Length switch
                {
                    1 => Color.FromRgb(0xCF, 0xE3, 0xF5),
                    2 => Color.FromRgb(0xE4, 0xEE, 0xF8),
                    3 => Color.FromRgb(0xF3, 0xD9, 0xD5),
                    _ => Color.FromRgb(0xEE, 0xEE, 0xEE)
                })
            };
            Ctl.Canvas.SetLeft(box, p.X * k);
            Ctl.Canvas.SetTop(box, p.Y * k);
            SamplePage.Children.Add(box);
        }
        SampleNote.Text = string.Format(L("ids.sample.pages"), plan.Count);
    }

    IReadOnlyList<CopyPicture> Sample(DocType t, CardSides sides) => t.Kind switch
    {
        DocKind.Card => new[] { sides != CardSides.Back ? CardPicture(false) : null, sides != CardSides.Front ? CardPicture(true) : null }
            .OfType<CopyPicture>().ToList(),
        DocKind.Book when WholeBook.IsChecked == true && _type.Kind == DocKind.Book => new[] { PassportPicture(), PassportPicture() },
        DocKind.Book => new[] { PassportPicture() },
        _ => new[] { PagePicture() }
    };

    async Task FindScannersAsync()
    {
        DeviceNote.Text = L("ids.scanners.looking");
        try { _devices = (await _scanner.ListAsync()).ToList(); }
        catch (Exception) { _devices = new(); }
        DeviceCombo.ItemsSource = _devices.Select(d => d.Name).ToList();
        DeviceCombo.SelectedIndex = _devices.Count > 0 ? 0 : -1;
        DeviceNote.Text = _devices.Count > 0 ? "" : L("ids.scanners.none");
    }

    int Dpi() => DpiCombo.SelectedIndex switch { 0 => 200, 2 => 600, _ => 300 };

    /// <summary>Fills the signature list: none, then the saved signatures, picking the stored one.</summary>
    void FillSignatures(string saved)
    {
        SigCombo.Items.Clear();
        SigCombo.Items.Add(new Ctl.ComboBoxItem { Content = L("ids.sig.none"), Tag = "" });
        foreach (var path in SignatureStore.All())
            SigCombo.Items.Add(new Ctl.ComboBoxItem { Content = new Ctl.Image { Source = CopyBurn.Picture(path), Height = 32 }, Tag = path });
        SigCombo.SelectedItem = SigCombo.Items.OfType<Ctl.ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == saved) ?? SigCombo.Items[0];
    }

    string? SignaturePath => (SigCombo.SelectedItem as Ctl.ComboBoxItem)?.Tag is string { Length: > 0 } path ? path : null;

    /// <summary>The company seal printed beside the certify text; an empty or unreadable path means none.</summary>
    void SetSeal(string path)
    {
        var picture = CopyBurn.Picture(path);
        _sealPath = picture != null ? path : null;
        SealImage.Source = picture;
        if (_ready) Restyled();
    }

    // ---- moving between the steps ----

    void ShowStep(int n)
    {
        if (_settle == null) Prepare();
        _step = n;
        View1.Visibility = Vis(n == 1);
        View2.Visibility = Vis(n == 2);
        View3.Visibility = Vis(n == 3);
        var steps = new[] { (Dot1, Num1, Tick1, Txt1), (Dot2, Num2, Tick2, Txt2), (Dot3, Num3, Tick3, Txt3) };
        for (int i = 0; i < steps.Length; i++)
        {
            var (dot, num, tick, text) = steps[i];
            tick.Visibility = Vis(i + 1 < n);
            num.Visibility = Vis(i + 1 >= n);
            dot.Background = i + 1 <= n ? (Brush)Resources["IdSelBrush"] : Brushes.Transparent;
            text.FontWeight = i + 1 == n ? FontWeights.SemiBold : FontWeights.Normal;
        }
        if (n == 3) ShowEdit(Math.Clamp(_edit, 0, Math.Max(0, _shots.Count - 1)));
        ShowFooter();
    }

    void ShowFooter()
    {
        var ask = _step == 2 && _at < _asks.Count ? _asks[_at] : null;
        BackBtn.Visibility = Vis(_step > 1);
        FileBtn.Visibility = Vis(ask != null);
        CancelBtn.Visibility = Vis(_step != 2);
        SkipBtn.Visibility = Vis(ask != null);
        AgainBtn.Visibility = Vis(_step == 2 && _lastAsk != null && _shots.Any(s => s.From == _lastAsk));
        DoneBtn.Visibility = Vis(ask is { Repeats: true } && _shots.Any(s => s.From == ask));
        PrimaryBtn.Content = L(_step switch { 1 => "ids.btn.next", 2 => "ids.btn.scan", _ => "ids.btn.finish" });
        PrimaryBtn.IsEnabled = !_busy && (_step != 3 || _shots.Count > 0);
    }

    async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_step == 1)
        {
            BuildAsks();
            if (_asks.Count == 0) return;
            _at = 0;
            ShowStep(2);
            ShowAsk();
            if (DirectBox.IsChecked == true) await ScanAsync();
        }
        else if (_step == 2) await ScanAsync();
        else await FinishAsync();
    }

    void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _shots.Any(s => s.Working)) return;
        if (_step == 3)
        {
            // Back to scanning: the first document still without a picture, else the last one.
            int open = _asks.FindIndex(a => !_shots.Any(s => s.From == a));
            _at = open >= 0 ? open : _asks.Count - 1;
            ShowStep(2);
            ShowAsk();
            return;
        }
        if (_shots.Count > 0 && !SoldadexDialog.Confirm(L("ids.title"), L("ids.discard"))) return;
        ClearShots();
        ShowStep(1);
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    void Skip_Click(object sender, RoutedEventArgs e) => NextAsk();

    void Done_Click(object sender, RoutedEventArgs e) => NextAsk();

    async void Again_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _lastAsk is not { } ask || _shots.LastOrDefault(s => s.From == ask) is not { } last) return;
        foreach (var s in _shots.Where(s => s.Scan == last.Scan).ToList()) RemoveShot(s);
        _at = _asks.IndexOf(ask);
        ShowAsk();
        await ScanAsync();
    }

    void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_closing && Pdf == null && _shots.Count > 0 && !SoldadexDialog.Confirm(L("ids.title"), L("ids.discard")))
        {
            e.Cancel = true;
            return;
        }
        _closing = true;
        if (_shots.Any(s => s.Working))
        {
            // The pictures being finished still use the scans: close once they are done.
            e.Cancel = true;
            Dispatcher.InvokeAsync(async () =>
            {
                while (_shots.Any(s => s.Working)) await Task.Delay(100);
                Close();
            });
            return;
        }
        SaveChoices();
    }

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && (HelpPop.IsOpen || AdjustPop.IsOpen || CertifyPop.IsOpen || PurposePop.IsOpen))
        {
            PopClose_Click(this, e);
            e.Handled = true;
            return;
        }
        // Keys typed into a box, a list, a slider or a popup stay theirs.
        if (_step != 3 || HelpPop.IsOpen || AdjustPop.IsOpen || CertifyPop.IsOpen || PurposePop.IsOpen
            || Keyboard.FocusedElement is Ctl.Primitives.TextBoxBase or Ctl.Primitives.RangeBase or Ctl.Primitives.Selector
            || Editing is not { } s) return;
        switch (e.Key)
        {
            case Key.Delete when _selMask >= 0 && _selMask < s.Masks.Count:
                s.Masks.RemoveAt(_selMask);
                _selMask = -1;
                Refinish(s, true);
                break;
            case Key.Left or Key.Right when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                // Ctrl+←/→ turns the frame 0.1°, 1° with Shift.
                TurnFrame((e.Key == Key.Right ? 1 : -1) * (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1 : 0.1));
                break;
            case Key.Left or Key.Right or Key.Up or Key.Down when _frame != null:
                Nudge(s, e.Key);
                break;
            case Key.PageUp:
                ShowEdit(_edit - 1);
                break;
            case Key.PageDown:
                ShowEdit(_edit + 1);
                break;
            case Key.D0 or Key.NumPad0 when Keyboard.Modifiers == ModifierKeys.Control:
                ZoomFit_Click(this, e);
                break;
            case Key.R:
                TurnUpsideDown();
                break;
            case Key.Add or Key.OemPlus:
                ZoomIn_Click(this, e);
                break;
            case Key.Subtract or Key.OemMinus:
                ZoomOut_Click(this, e);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>Keeps the window's choices for next time.</summary>
    void SaveChoices()
    {
        var s = AppSettings.Current;
        s.IdScanType = _type.Id;
        if (_mySet != null) s.IdScanSetName = _mySet.Name;
        s.IdScanColour = (PictureMode)Math.Max(0, ColourCombo.SelectedIndex);
        s.IdScanDpi = Dpi();
        s.IdScanDirect = DirectBox.IsChecked == true;
        s.IdScanEnhance = EnhAuto.IsChecked == true;
        s.IdScanCertify = CertifyBox.IsChecked == true;
        s.IdScanLabel = LabelBox.Text == L("ids.certify.default") ? "" : LabelBox.Text;
        s.IdScanName = NameBox.Text;
        s.IdScanPurpose = PurposeText.Text == L("ids.purpose.default") ? "" : PurposeText.Text;
        s.IdScanSignature = SignaturePath ?? "";
        s.IdScanHideStyle = (int)_hideStyle;
        s.IdScanSoftEdge = _softEdge;
        s.IdScanFeather = _softMm;
        s.IdScanPurposeColour = _purposeColour.ToString();
        s.IdScanInkColour = _inkColour.ToString();
        s.IdScanPurposeFont = _purposeFont ?? "";
        s.IdScanInkFont = _inkFont ?? "";
        s.IdScanEsign = EsignBox.IsChecked == true;
        s.IdScanSeal = _sealPath ?? "";
        s.Save();
    }
}
