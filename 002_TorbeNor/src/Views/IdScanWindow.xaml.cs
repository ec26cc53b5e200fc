/*
 * Builds the identity-copy scan dialog and restores the user's last choices from AppSettings. The
 * constructor first fits the window to the screen and converts any old single saved set into the
 * list of sets. It then fills the controls and builds the rail of document groups, catalog types
 * and saved sets. Only after all that does it set _ready, select the type and show step 1. The
 * finished copy is handed back through Pdf, AppendToOpen, PdfPages and EsignPage. Type and
 * saved-set buttons ignore their Checked events until _ready is true, so pre-checking them while
 * building changes nothing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using TorbeNor.Mvvm;
using Wpf.Ui.Controls;
using TorbeNor.Services;
using OpenCvSharp;
using PdfSharp.Pdf.IO;
using SizeF = System.Drawing.SizeF;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using RadioButton = System.Windows.Controls.RadioButton;
using StackPanel = System.Windows.Controls.StackPanel;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace TorbeNor.Views
{
    public partial class IdScanWindow : FluentWindow
    {
        /// <summary>
        /// Icon codes cast straight to SymbolRegular: the first four are picked per document kind
        /// in BuildTypeList, TypeFallbackIcon when a catalog icon name fails to parse, AddIcon for
        /// the new-set button, SavedSetIcon for every saved-set row.
        /// </summary>
        const SymbolRegular CardIcon = (SymbolRegular)0xF320;
        const SymbolRegular BookIcon = (SymbolRegular)0xF8FE;
        const SymbolRegular SheetIcon = (SymbolRegular)0xE558;
        const SymbolRegular SetGroupIcon = (SymbolRegular)0xE521;
        const SymbolRegular TypeFallbackIcon = (SymbolRegular)0xF379;
        const SymbolRegular AddIcon = (SymbolRegular)0xF10A;
        const SymbolRegular SavedSetIcon = (SymbolRegular)0xF710;

        /// <summary>
        /// Fixed at construction; it also decides whether DestAppend is enabled.
        /// </summary>
        readonly bool _canAppend;
        DocType _type;
        /// <summary>
        /// Stays false while the constructor restores settings and builds the rail, so the
        /// IsChecked values set then do not call TryChangeType or TryChangeSet.
        /// </summary>
        bool _ready;
        int _at;
        Ask _lastAsk;
        int _edit;
        int _page;
        HideStyle _hideStyle;
        bool _softEdge;
        System.Windows.Media.Effects.Effect _imageShadow;
        string _purposeFont;
        string _inkFont;
        bool _syncing;
        string _sealPath;
        bool _busy;
        /// <summary>
        /// The saved set in use, or null when a catalog type is chosen; BuildTypeList checks a
        /// catalog item only when this is null, and BuildMySets checks the row whose set is this
        /// same object.
        /// </summary>
        IdScanSet _mySet;
        bool _setDirty;
        bool _settingSetName;
        TextBlock _mySetsHead;
        Button _newSetBtn;
        bool _dateTouched;
        bool _settingDate;
        bool _showingTurn;
        bool _showingAdjust;
        double _editScale;
        Point2f _editOrigin;
        Shot _marksFor;
        System.Windows.Threading.DispatcherTimer _settle;
        Point _panFrom;
        System.Windows.Media.Matrix _panStart;
        bool _panning;

        // ── result ──

        public byte[] Pdf { get; private set; }

        public bool AppendToOpen { get; private set; }

        public int PdfPages { get; private set; }

        public int? EsignPage { get; private set; }

        static string L(string key) => Loc.Instance[key];

        // ── scanning (shots, glass, pages, the review) ──

        double FeatherMm => _softEdge ? _softMm : 0;
        int _step = 1;
        readonly List<Doc> _docs = new();
        List<Ask> _asks = new();
        readonly List<Shot> _shots = new();
        /// <summary>
        /// Every Mat in this set is disposed when the window closes.
        /// </summary>
        readonly HashSet<Mat> _scans = new();
        List<CopyComposer.PlannedPage> _plan = new();
        readonly Dictionary<Shot, BitmapSource> _burned = new();
        readonly Dictionary<Shot, Rect> _placed = new();
        readonly Dictionary<int, Point> _certAt = new();
        /// <summary>
        /// Default used when the saved feather is 0.05 or less.
        /// </summary>
        double _softMm = 0.8;

        // ── session memory ──

        int _hole = -1;
        Color _purposeColour = CopyBurn.PurposeRed;
        Color _inkColour = CopyComposer.Ink;

        List<ScannerInfo> _devices = new();
        readonly List<SetRow> _setRows = new();
        readonly StackPanel _mySetList = new();
        double _zoom = 1;
        int _selCorner = -1;
        int _selMask = -1;

        /// <summary>
        /// Steps run in order: size, migrate sets, resolve type, fill controls, then _ready,
        /// SelectType and ShowStep.
        /// </summary>
        public IdScanWindow(bool canAppend = false)
        {
            _canAppend = canAppend;
            InitializeComponent();
            bool dark = ThemeService.IsDark;
            // Brush colours are chosen once, from the theme in force at construction, and stored
            // under resource keys for the XAML to use.
            Resources["IdSelBrush"] = Frozen(dark ? Color.FromRgb(74, 42, 37) : Color.FromRgb(251, 227, 223));
            Resources["IdGlassBrush"] = Frozen(dark ? Color.FromRgb(46, 54, 59) : Color.FromRgb(230, 235, 238));
            // Keeps a 40 px margin inside the work area, e.g. a 1100 px width on a 1024 px work
            // area becomes 984. The minimums are lowered too, so they never exceed the clamped
            // size.
            Rect work = SystemParameters.WorkArea;
            Width = Math.Min(Width, work.Width - 40);
            Height = Math.Min(Height, work.Height - 40);
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);

            var s = AppSettings.Current;
            // After this step the list is non-null on this settings object. An empty old
            // IdScanMySet yields an empty list; otherwise its items become one set under the
            // localized name.
            if (s.IdScanSets == null)
            {
                s.IdScanSets = new List<IdScanSet>();
                if (s.IdScanMySet.Count > 0)
                    s.IdScanSets.Add(new IdScanSet { Name = L("ids.t.set-mine"), Items = s.IdScanMySet.ToList() });
            }

            _type = IdScanCatalog.Get(s.IdScanType);
            // A saved set type picks the set named IdScanSetName, else the first set. With no sets
            // at all it falls back to the first catalog type of kind Set.
            if (_type == MySetType)
            {
                _mySet = s.IdScanSets.FirstOrDefault(x => x.Name == s.IdScanSetName) ?? s.IdScanSets.FirstOrDefault();
                if (_mySet == null)
                    _type = IdScanCatalog.All.First(t => t.Kind == DocKind.Set);
            }

            BuildTypeList();
            ColourCombo.ItemsSource = new[] { L("ids.col.colour"), L("ids.col.grey"), L("ids.col.bw") };
            ColourCombo.SelectedIndex = (int)s.IdScanColour;
            DpiCombo.ItemsSource = new[] { "200 dpi", "300 dpi", "600 dpi" };
            // Maps any stored value to the three entries, e.g. 400 lands on the 300 dpi entry and
            // 150 on the 200 dpi entry.
            DpiCombo.SelectedIndex = s.IdScanDpi <= 200 ? 0 : s.IdScanDpi >= 600 ? 2 : 1;
            DirectBox.IsChecked = s.IdScanDirect;
            DestAppend.IsEnabled = canAppend;
            (s.IdScanEnhance ? EnhAuto : EnhOff).IsChecked = true;
            CertifyBox.IsChecked = s.IdScanCertify;
            // Empty saved strings fall back to localized defaults here and for name and purpose.
            LabelBox.Text = s.IdScanLabel.Length > 0 ? s.IdScanLabel : L("ids.certify.default");
            NameBox.Text = s.IdScanName.Length > 0 ? s.IdScanName : s.IdName;
            // The date's wording follows whether the label contains Thai, as judged by HasThai.
            DateBox.Text = CopyComposer.DateText(DateTime.Today, CopyComposer.HasThai(LabelBox.Text));
            PurposeText.Text = s.IdScanPurpose.Length > 0 ? s.IdScanPurpose : L("ids.purpose.default");
            PurposeBox.IsChecked = false;
            FillSignatures(s.IdScanSignature);

            // A stored number that is no HideStyle member falls back to style 0.
            _hideStyle = (HideStyle)(Enum.IsDefined(typeof(HideStyle), s.IdScanHideStyle) ? s.IdScanHideStyle : 0);
            // An explicit saved choice wins. When it is null, soft edge is inferred from a saved
            // feather above 0.05.
            _softEdge = s.IdScanSoftEdge ?? s.IdScanFeather > 0.05;
            // Rounds to 0.1 mm and clamps to 0.2–2, e.g. 2.46 becomes 2.5, then 2. A value of 0.05
            // or less resets to 0.8.
            _softMm = s.IdScanFeather > 0.05 ? Math.Clamp(Math.Round(s.IdScanFeather, 1), 0.2, 2) : 0.8;
            FeatherSlider.Value = _softMm;
            FeatherText.Suffix = L("ids.feather.unit");
            (_softEdge ? EdgeSoft : EdgeSharp).IsChecked = true;
            SoftPanel.Visibility = Vis(_softEdge);
            // Unparseable or missing colours fall back to the defaults.
            _purposeColour = ParseColour(s.IdScanPurposeColour) ?? CopyBurn.PurposeRed;
            _inkColour = ParseColour(s.IdScanInkColour) ?? CopyComposer.Ink;
            _purposeFont = s.IdScanPurposeFont.Length > 0 ? s.IdScanPurposeFont : null;
            _inkFont = s.IdScanInkFont.Length > 0 ? s.IdScanInkFont : null;
            EsignBox.IsChecked = s.IdScanEsign;
            // Any style other than Blur or Mosaic checks the black option.
            RadioButton hide = _hideStyle switch
            {
                HideStyle.Blur => HideBlur,
                HideStyle.Mosaic => HideMosaic,
                _ => HideBlack
            };
            hide.IsChecked = true;
            SetSeal(s.IdScanSeal);
            SideFront.IsChecked = true;

            // Set just before SelectType, so user selections from now on go through the handlers.
            _ready = true;
            SelectType(_type);
            ShowStep(1);

            // The scanner search starts only once the window is loaded and does not block
            // construction.
            Loaded += async (_, _) => await FindScannersAsync();
            Closing += Window_Closing;
            // Disposes the native Mats held for scans and for every shot's Clean and Base images.
            Closed += (_, _) =>
            {
                foreach (var m in _scans)
                    m.Dispose();
                foreach (var shot in _shots)
                {
                    shot.Clean?.Dispose();
                    shot.Base?.Dispose();
                }
            };
            PreviewKeyDown += Window_PreviewKeyDown;
        }

        /// <summary>
        /// Freezing makes the brush read-only, which lets WPF share it without change tracking.
        /// </summary>
        static SolidColorBrush Frozen(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        void BuildTypeList()
        {
            // Adds one group button per distinct kind, in the order the kinds first appear in the
            // catalog. The Set kind shows its rail label, but its automation name uses the group
            // key.
            foreach (var kind in IdScanCatalog.All.Select(t => t.Kind).Distinct())
            {
                SymbolRegular icon = kind switch
                {
                    DocKind.Card => CardIcon,
                    DocKind.Book => BookIcon,
                    DocKind.Sheet => SheetIcon,
                    _ => SetGroupIcon
                };
                var group = new RadioButton
                {
                    Style = (Style)Resources["GroupItem"],
                    GroupName = "idsGroup",
                    Tag = kind,
                    DataContext = new TypeRow(icon, L(kind == DocKind.Set ? "ids.g.set.rail" : IdScanCatalog.GroupKey(kind)), "")
                };
                AutomationProperties.SetName(group, L(IdScanCatalog.GroupKey(kind)));
                // Unlike type items, this handler has no _ready check, so checking a group while
                // the rail is built also calls ShowGroup.
                group.Checked += (_, _) => ShowGroup(kind);
                GroupBar.Children.Add(group);
            }

            // The saved-set type is left out here; the saved-set rows below stand in for it.
            foreach (var t in IdScanCatalog.All.Where(x => x != MySetType))
            {
                // A catalog icon name that is no SymbolRegular member falls back to
                // TypeFallbackIcon.
                SymbolRegular icon = Enum.TryParse(t.Icon, out SymbolRegular parsed) ? parsed : TypeFallbackIcon;
                var item = new RadioButton
                {
                    Style = (Style)Resources["TypeItem"],
                    GroupName = "idsType",
                    Tag = t,
                    DataContext = new TypeRow(icon, L(t.NameKey), L(t.SubKey)),
                    IsChecked = t == _type && _mySet == null
                };
                AutomationProperties.SetName(item, L(t.NameKey));
                item.Checked += (_, _) =>
                {
                    if (_ready)
                        TryChangeType(t);
                };
                TypeList.Children.Add(item);
            }

            TypeList.Children.Add(_mySetsHead = new TextBlock
            {
                Text = L("ids.sets.mine").ToUpperInvariant(),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 12, 0, 6),
                Foreground = (Brush)FindResource("TextFillColorTertiaryBrush")
            });
            // Added as one panel so BuildMySets can refill it without disturbing the heading or
            // the new-set button.
            TypeList.Children.Add(_mySetList);

            var newSet = new Button
            {
                Content = L("ids.sets.new"),
                Icon = new SymbolIcon { Symbol = AddIcon },
                Appearance = ControlAppearance.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0),
                Padding = new Thickness(10, 7, 10, 7),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("ControlStrokeColorDefaultBrush")
            };
            newSet.Click += (_, _) => NewSet();
            TypeList.Children.Add(_newSetBtn = newSet);

            BuildMySets();

            // Checks the group of the current type's kind, which in turn runs ShowGroup.
            foreach (var group in GroupBar.Children.OfType<RadioButton>())
                group.IsChecked = (DocKind)group.Tag == _type.Kind;
        }

        void BuildMySets()
        {
            // Cleared first so repeated calls do not duplicate rows.
            _mySetList.Children.Clear();
            // A null list of sets is treated as empty.
            foreach (var set in AppSettings.Current.IdScanSets ?? new List<IdScanSet>())
            {
                // Only items that IdScanCatalog.Read turns into a SetItem are counted, so the
                // shown count can be lower than the number of stored items.
                var items = set.Items.Select(IdScanCatalog.Read).OfType<SetItem>().ToList();
                string count = string.Format(L("ids.sets.count"), items.Count);
                var item = new RadioButton
                {
                    Style = (Style)Resources["TypeItem"],
                    GroupName = "idsType",
                    Tag = set,
                    DataContext = new TypeRow(SavedSetIcon, set.Name, count),
                    IsChecked = ReferenceEquals(set, _mySet)
                };
                AutomationProperties.SetName(item, set.Name);
                // Each handler captures its own set through this local.
                IdScanSet chosen = set;
                item.Checked += (_, _) =>
                {
                    if (_ready)
                        TryChangeSet(chosen);
                };
                _mySetList.Children.Add(item);
            }
        }
    }
}
