/*
 * Holds the main window's state for pointer tools, zoom, selection, stamps, signing and form
 * fields, and builds a few view helpers on it. ViewTopForBookmark reads the realized page
 * containers to find the page and offset at the top of the viewport. BookmarkTitleFromSelection
 * turns the current text selection into a title. ScrollToPageTop goes back to such a position in
 * two steps: first it scrolls the page into view, then it corrects the offset after layout.
 * HoverComment arms a 600 ms timer, and OpenCommentCard then shows one shared tooltip, but only if
 * the same page still has the mouse. ReplyBadgeAt hit-tests reply badges, and OpenReplies opens an
 * annotation's thread in the comments panel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.Views;
using TorbeNor.ViewModels;

namespace TorbeNor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Win32 call that fills a CursorPoint with the pointer position in screen coordinates,
    /// independent of any WPF element.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out CursorPoint p);

    // Floating tooltip for a hovered annotation's comment: a single
    // ToolTip placed at the mouse, opened after 600 ms (the system
    // delay) and only while the pointer is still over the page it was
    // armed on.
    private ToolTip? _commentTip;
    /// <summary>
    /// Created on first use in HoverComment and reused afterwards; stopping it cancels a pending
    /// open.
    /// </summary>
    private DispatcherTimer? _commentTipTimer;
    /// <summary>
    /// The annotation the pending or open tip belongs to; HoverComment compares it by reference to
    /// ignore repeated reports of the same hover.
    /// </summary>
    private Annotation? _commentTipFor;
    /// <summary>
    /// The page element the tip was armed on; OpenCommentCard checks its IsMouseOver before showing
    /// anything.
    /// </summary>
    private FrameworkElement? _commentTipOn;

    private string? _clLocateName;
    private ConnectorLayer? _connLayer;
    private Canvas? _lastOverlayCanvas;
    private Point? _lastOverlayPos;
    private SnapHit? _drawStartSnap;
    private SnapHit? _drawEndSnap;
    private SnapHit? _lineEndSnap;
    private (Annotation, ConnectionPoint)? _selConnPoint;
    private (Annotation, ConnectionPoint)? _connDrag;

    /// <summary>
    /// Win32 call that asks the system to trim the given process's working set; pages return on
    /// demand as they are touched.
    /// </summary>
    [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(IntPtr hProcess);

    /// <summary>
    /// Win32 counter that the system changes whenever the clipboard contents change, so comparing
    /// two readings tells whether the clipboard was replaced.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    private const double SnapPointPx = 12.0;    // geometry point snap, screen px
    private const double SnapEdgePx = 10.0;     // line-along-line snap, screen px

    private const double PointRoomPx = 7.0;
    private const double PointGrabPx = 10.0;

    private long _lastCtrlWheel;

    private List<Point>? _polyPts;
    private Polyline? _polyPreview;
    private Canvas? _polyCanvas;
    private PageViewModel? _polyPage;
    private bool _elbowUpright;
    private double _origElbowOffset;
    private Rectangle? _marquee;
    private Canvas? _marqueeCanvas;
    private PageViewModel? _marqueePage;
    private Point _marqueeStart;
    private ModifierKeys _marqueeMods;
    private DispatcherTimer? _selBarTimer;
    private string? _selBarHiddenFor;
    private const double SelBarGap = 14.0;
    private const string FieldFace = "Tahoma";
    private DispatcherTimer? _stampEdgeTimer;
    internal const double StartTwoColumnMin = 940.0;
    internal const double StartThreeColumnMin = 1480.0;
    private bool _sideHooked;
    private Storyboard? _tipClock;
    private bool _tipHeld;
    private bool _showTabNumbers;
    private int? _tabClickPage;
    private (int, FormAuthorService.FormFieldBox)? _fillFocus;
    private FrameworkElement? _fillFocusRing;
    private PageViewModel? _thumbPressed;
    private bool _restoringThumbPicks;
    private const double ThumbWheelStep = 100.0;
    private DocumentViewModel? _wiredDoc;
    private bool _suppressScrollTracking;
    private int _navTarget;
    private int _navSettleTries;
    private bool _drawing;
    private Point _dragStart;
    private Canvas? _dragCanvas;
    private Shape? _previewShape;
    private string? _signatureImagePath;
    private bool _cloudPoly;
    private bool _cloudStraight;
    private Canvas? _cloudCanvas;
    private PageViewModel? _cloudPage;
    private Polyline? _cloudPreview;
    private bool _inking;
    private bool _inkHighlighter;
    private Canvas? _inkCanvas;
    private PageViewModel? _inkPage;
    private List<Point>? _inkPts;
    private Polyline? _inkPreview;
    private const double HighlighterWidth = 14.0;
    private bool _closeConfirmed;
    /// <summary>
    /// The Windows message for horizontal wheel rotation, which WPF does not turn into a routed
    /// event of its own.
    /// </summary>
    private const int WM_MOUSEHWHEEL = 0x020E;
    private bool _switchingDocs;
    private (int, double, double)? _editAnchor;
    private bool _tabRestoring;
    private DispatcherTimer? _tabRestoreGuard;
    private ToolMode _lastTool;
    private bool _pageListSizeHooked;
    private const double PageGap = 16.0;
    private bool _spaceHeldPan;
    private DispatcherTimer? _edgeScroll;
    private Point _dragOrigin;
    private const double EdgeBand = 30.0;
    private Canvas? _placingHold;
    private const double TabStep = 160.0;
    private const string TabDragFormat = "TorbeNor.Tab";
    private static DocumentViewModel? s_tabDragPayload;
    private Point? _tabDragStart;
    private DocumentViewModel? _tabDragDoc;
    private bool _tabDragging;
    private bool _aiWired;
    private Window? _aiPopWindow;
    private const double SnapPixels = 12.0;
    private bool _stampAsContent;
    private bool _shapeAsContent;
    private MeasureShape _measureShape;
    private const int PageImageCopyDpi = 200;
    private double _pendingNotches;
    private Point _pendingAnchor;
    private bool _zoomApplyQueued;
    private PageViewModel? _zoomFocusPage;
    private PageViewModel? _zoomGesturePage;
    private const long ZoomGestureGapMs = 350L;
    private PageViewModel? _anchorPage;
    private double _anchorFx;
    private double _anchorFy;
    private Point _anchorPos;
    private long _zoomSeq;
    private bool _reAnchorArmed;
    private bool _reAnchoring;
    private ScrollViewer? _reAnchorSv;
    private long _lastZoomChange;
    private bool _panning;
    private Point _panStart;
    private double _panH;
    private double _panV;
    private bool _loupeActive;
    private VisualBrush? _loupeBrush;
    private DispatcherTimer? _renderThrottle;
    private const double MixedWidthRatio = 1.02;
    private const int FlatStackLimit = 120;
    private bool _settlePassQueued;
    private DispatcherTimer? _heavySettle;
    private bool _heavySettled;
    private DispatcherTimer? _thumbFollow;
    private DispatcherTimer? _idleTrim;
    private ToolMode? _toolBeforeSpace;
    private bool _selecting;
    private Canvas? _selCanvas;
    private PageViewModel? _selPage;
    private Point _selStart;
    private PageViewModel? _markPage;
    private Annotation? _selectedAnn;
    private PageViewModel? _selectedAnnPage;
    private DocumentViewModel.UndoEntry? _editBaseline;
    private bool _editArmed;
    private bool _editDirty;
    private bool _restoringHistory;
    private List<Annotation>? _annClips;
    private int _pasteSeq;
    private PageViewModel? _annClipPage;
    private PageViewModel? _lastPastePage;
    private bool _sourceSlotFree;
    internal const double PasteCascade = 14.0;
    private uint _annClipSeq;
    private bool _cropMode;
    private Annotation? _cropping;
    private Point? _origCalloutTip;
    private Point? _origCalloutKnee;
    private bool _moveWholeCallout;
    private List<(Annotation, Point?, Point?)>? _groupCallouts;
    private EditMode _editMode;
    private List<Point>? _origCloudPts;
    private Canvas? _editCanvas;
    private Point _editStart;
    private double _origX;
    private double _origY;
    private double _origW;
    private double _origH;
    private double _origX2;
    private double _origY2;
    private double _origRot;
    private double _origCorner;
    private double _origCloudBump;
    private double _origFontSize;
    private Point _resizeAnchor;
    private Annotation? _pendingReedit;
    private PageViewModel? _pendingReeditPage;
    private PageViewModel? _dragZPage;
    private bool _editMoved;
    private const double HandleHitRadius = 8.0;
    private const double RotationArm = 29.5;
    private bool _keepExtras;
    private bool _propagating;
    private List<(Annotation, double, double, double, double)>? _groupOrig;
    private bool _leftCollapsed;
    private DispatcherTimer? _redactPreviewTimer;
    private Annotation? _redactPreviewPending;
    private const double RedactPreviewPxPerDip = 1.0;
    private const int RedactPreviewCap = 480;
    private Canvas? _activeOverlay;
    private LiveEdit? _liveTextEdit;
    private bool _suppressEditorCommit;
    private PdfTextRun? _pendingTextRun;
    private PageViewModel? _pendingTextPage;
    private Canvas? _pendingTextCanvas;
    private bool _movingText;
    private Rectangle? _moveGhost;
    private ContentPick? _selPick;
    private PageViewModel? _selRunPage;
    private Canvas? _selRunCanvas;
    private Canvas? _selContainer;
    private Rectangle? _selBox;
    private Ellipse? _selRotHandle;
    private Point _selCenter;
    private double _selLocalW;
    private double _selLocalH;
    private double _selAngle;
    private bool _selMoving;
    private bool _selRotatingC;
    private Point _selDownPos;
    private double _selDx;
    private double _selDy;
    private double _selRotStart;
    private double _selRotAngleLive;
    private Rectangle? _selHoverBox;
    private System.Windows.Shapes.Path? _selHoverPath;
    private Geometry? _hoverOutline;
    private (PdfRenderService.PageObjectBoxes, int, bool, double)? _hoverOutlineFor;
    private Point _selHoverAt;
    private DispatcherTimer? _hoverRunTimer;
    private (Canvas, PageViewModel, Point, int, PdfRenderService.PageObjectBoxes)? _hoverRunWant;
    private PdfRenderService.PageObjectBoxes? _hoverRunsFor;
    private ContentPick? _editRotatedPick;
    private ScaleTransform? _selScaleXf;
    private RotateTransform? _selRotateXf;
    private Geometry? _selOutline;
    private bool _selOutlineFilled;
    private double _selOutlineHalf;
    private double _selOutlineAngle;
    private Point _selOutlineCentre;
    private bool _selScaling;
    private (int, int) _selHandle;
    private TextBlock? _selPreview;
    private Point? _reselectAt;
    private int _reselectPage;
    private Rectangle? _moveStrip;
    private bool _strippingMove;
    private Point _lastStripPos;
    private double _editMoveDx;
    private double _editMoveDy;
    private const double FtextInset = 2.0;
    private const double FtextPad = 1.0;
    private const double EditRoom = 4.0;
    private FormAuthorService.FormFieldBox? _fieldPick;
    private PageViewModel? _fieldPage;
    private Canvas? _fieldCanvas;
    private Rectangle? _fieldBox;
    private bool _fieldMoving;
    private bool _fieldResizing;
    private Point _fieldDragFrom;
    private Rect _fieldLiveRect;
    private int? _reselectFieldIndex;
    private Control? _fillBox;
    private FormAuthorService.FormFieldBox? _fillField;
    private int _fillPageIndex;
    private double _fillSizePt;
    private bool _fillAuto;
    private double _fillSizeAtStart;
    private (int, int, string)? _styleTarget;
    private DispatcherTimer? _styleDebounce;
    private bool _fillPropsOffered;
    /// <summary>
    /// Day, month and year with two-digit day and month and a four-digit year, separated by
    /// slashes.
    /// </summary>
    private const string DateFieldFormat = "dd/MM/yyyy";
    private static FormAuthorService.FieldTemplate? _fieldClipboard;
    private int _lastFieldPageIndex;
    private DragGhost? _dragGhost;
    private AdornerLayer? _dragGhostLayer;
    private int _pickSeq;
    private PropertiesPanel.ContentTextEdit? _editorShown;
    private Annotation? _reachedUnder;
    internal const double LineSlackPx = 6.0;
    private bool _altClicked;
    private Annotation? _noteToType;
    private (Annotation, PageViewModel, Canvas, Point, bool)? _pressedOn;
    private string? _stampPath;
    private string? _stampSourcePath;
    private Image? _stampGhost;
    private Canvas? _stampGhostCanvas;
    private (string, string, string, Dictionary<string, string>)? _pendingPdfStamp;
    private (DynamicStamp.Template, string, double)? _pendingDynamic;
    private Point _dynDragStart;
    private Canvas? _dynDragCanvas;
    private Grid? _dynPreview;
    private TextBlock? _dynPreviewText;
    private Rectangle? _dynPreviewBorder;
    private Size _dynNatural;
    private bool _placingSignature;
    /// <summary>The stamp's crop box as a drag of it began: left, top, right, bottom (<see cref="PressStampCrop"/>).</summary>
    private (double, double, double, double) _stampCrop;
    private const double StampDefaultWidth = 170.0;
    private IsaSymbols.Def? _pendingIsa;
    private double? _stampWidth;
    private Annotation? _signGhostAnn;
    private Image? _signGhost;
    private Canvas? _signGhostCanvas;
    private Point _thumbDragStart;
    private PageViewModel? _thumbDragItem;
    private ThumbDragAdorner? _thumbAdorner;
    private X509Certificate2? _pendingSignCert;
    private SigningService.SignInfo? _pendingSignInfo;
    private (int, int, Rect)? _signFromField;
    private Annotation? _signPreviewAnn;
    private PageViewModel? _signPreviewPage;
    private Annotation? _cropPreviewAnn;
    private PageViewModel? _cropPreviewPage;
    private string? _locateKey;
    private int _locateAt;
    private DispatcherTimer? _flashTimer;
    private PageViewModel? _flashPage;
    private List<Rect>? _locateGroups;
    private PdfRenderService.LayerShapes? _locateShapes;
    private SignatureInfo? _hotSig;
    private Popup? _sigCard;
    private Border? _sigCardBody;
    private DispatcherTimer? _sigCardDelay;
    private static string? _updateAfterClose;
    private static string? _updatingTo;
    private static bool _relaunchAfterUpdate;
    private bool _sessionEnding;
    private ScrollViewer? _pagesSv;
    private ScrollViewer? _thumbSv;

    /// <summary>The page index and the offset (in page DIPs) of the top of
    /// the view, for a new bookmark; null while no document is shown or the
    /// page list is out of step with the document.</summary>
    internal (int, double)? ViewTopForBookmark()
    {
        // With no document or no page scroll viewer there is no view to measure.
        if (Doc == null || PagesSv is not { } sv)
            return null;

        (int, double)? best = null;
        // Only containers the list has generated are visited, and in no set order, so the result
        // is chosen by page index rather than by visiting order.
        foreach (var (page, container) in RealizedContainers(PagesList))
        {
            // A container whose page is not the document's page at that index means the list lags
            // behind the document, for example right after a switch; returning null avoids
            // bookmarking a wrong page.
            if (page.Index >= Doc.Pages.Count || !ReferenceEquals(Doc.Pages[page.Index], page))
                return null;

            // Bounds are in viewer coordinates, so Top is negative when the page begins above the
            // viewport.
            Rect bounds = BoundsIn(container, sv);
            // Pages with no height, or lying wholly above (bottom at or above 0) or below (top at
            // or past the viewport height) the view, cannot hold the view top.
            if (bounds.Height <= 0 || bounds.Bottom <= 0 || bounds.Top >= sv.ViewportHeight)
                continue;

            // The height of the page hidden above the viewport, turned from screen units into page
            // DIPs; for example, Top -300 at zoom 1.5 gives 200. The 0.01 floor keeps a zero zoom
            // from dividing by zero.
            double y = Math.Max(0, -bounds.Top) / Math.Max(0.01, Doc.Zoom);
            // A visible page whose top is at or above the viewport top straddles the view top, so
            // it is the answer at once.
            if (bounds.Top <= 0)
                return (page.Index, y);

            // Otherwise every visible page starts inside the view, for instance with a gap or
            // space above the first page; the lowest index among them is kept, with offset 0.
            if (best == null || page.Index < best.Value.Item1)
                best = (page.Index, 0);
        }
        // Null here means no realized page was visible.
        return best;
    }

    /// <summary>The selected text, whitespace collapsed and cut to 200
    /// characters, as a bookmark title; null without a selection.</summary>
    internal string? BookmarkTitleFromSelection()
    {
        // Both checks are needed: a selection flag with empty or whitespace-only text still yields
        // no title.
        if (!HasTextSelection || string.IsNullOrWhiteSpace(_copyText))
            return null;

        // Any run of whitespace, line breaks included, becomes one space, so "Part\r\n   Two"
        // becomes "Part Two".
        string title = Regex.Replace(_copyText, @"\s+", " ").Trim();
        if (title.Length == 0)
            return null;
        // Titles of up to 200 characters pass unchanged; longer ones keep their first 200.
        return title.Length <= 200 ? title : title.Substring(0, 200);
    }

    /// <summary>
    /// Brings page pageIndex to the top of the view, with yDip page DIPs of it scrolled past; this
    /// is the reverse of ViewTopForBookmark.
    /// </summary>
    private void ScrollToPageTop(int pageIndex, double yDip)
    {
        // Indexes outside the document are ignored without scrolling.
        if (Doc == null || pageIndex < 0 || pageIndex >= Doc.Pages.Count)
            return;

        // The coarse scroll first, so the page's container gets generated; the exact offset can
        // only be measured after that.
        ScrollToPage(pageIndex);
        // Deferred to Loaded priority so layout has run and the container's position reflects the
        // coarse scroll.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Doc == null || PagesSv is not { } sv)
                return;
            // If the container is still not generated, the view stays where ScrollToPage left it.
            if (PagesList.ItemContainerGenerator.ContainerFromIndex(pageIndex) is not FrameworkElement container)
                return;

            Rect bounds = BoundsIn(container, sv);
            // The current offset plus bounds.Top gives the page top's absolute offset, and yDip is
            // scaled by zoom and added to it. For example, offset 1000, Top 40, yDip 200 and zoom
            // 1.5 give 1340. The result is clamped at 0.
            sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset + bounds.Top + yDip * Doc.Zoom));
        }), DispatcherPriority.Loaded);
    }

    /// <summary>True when the focus is in the bookmarks panel and the key
    /// is one that panel handles itself.</summary>
    private bool BookmarksPanelHasKey(KeyEventArgs e)
    {
        // Only keys pressed while the focused element is inside the bookmarks panel can belong to
        // it.
        if (Keyboard.FocusedElement is not DependencyObject focused || !IsInside(focused, BookmarksPanelView))
            return false;

        // Any modifier set that includes Control counts, so Ctrl+Shift+C is treated like Ctrl+C.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Navigation, editing and rename keys are claimed whatever the modifiers.
        bool panelKey = e.Key is Key.Back or Key.Enter or Key.Escape or Key.Space
            or Key.PageUp or Key.PageDown or Key.End or Key.Home
            or Key.Left or Key.Up or Key.Right or Key.Down
            or Key.Insert or Key.Delete or Key.F2;

        // Letters are claimed only with Control held; plain letters return false.
        return panelKey || (ctrl && (e.Key is Key.A or Key.C or Key.V or Key.X));
    }

    /// <summary>
    /// Receives the page element and the annotation under the pointer, or nulls when the pointer is
    /// over no annotation.
    /// </summary>
    private void HoverComment(FrameworkElement? page, Annotation? over)
    {
        // An unchanged pair leaves the timer and any open tip alone, so moving within one
        // annotation neither restarts the delay nor makes the tip flicker.
        if (ReferenceEquals(over, _commentTipFor) && ReferenceEquals(page, _commentTipOn))
            return;

        // Any change closes the open tip and cancels a pending open before the new pair is
        // recorded.
        CloseCommentCard();
        _commentTipFor = over;
        _commentTipOn = page;
        // A null annotation or page leaves the state cleared and nothing armed.
        if (over == null || page == null)
            return;

        if (_commentTipTimer == null)
        {
            // Built once, and each tick tries to open the card for whatever pair is current at
            // that moment.
            _commentTipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _commentTipTimer.Tick += (_, _) => OpenCommentCard();
        }
        // Starting a stopped timer runs its full 600 ms interval before the first tick.
        _commentTipTimer.Start();
    }

    private void OpenCommentCard()
    {
        // The timer is stopped first so the card opens once per hover instead of on every 600 ms
        // tick.
        _commentTipTimer?.Stop();
        Annotation? ann = _commentTipFor;
        FrameworkElement? page = _commentTipOn;
        // If the pointer left the page during the delay, no tip is shown, but the pair is kept, so
        // a report of the same hover still matches at the check in HoverComment.
        if (ann == null || page == null || !page.IsMouseOver)
            return;

        // One ToolTip is reused for every annotation and placed at the mouse position.
        _commentTip ??= new ToolTip { Placement = PlacementMode.Mouse };
        _commentTip.PlacementTarget = page;
        // The content is rebuilt on each open, so edits to the comment made since the last hover
        // are shown.
        _commentTip.Content = CommentCard(ann);
        _commentTip.IsOpen = true;
    }

    private void CloseCommentCard()
    {
        // This stops a pending open but keeps _commentTipFor and _commentTipOn, so HoverComment
        // can still recognise the same hover.
        _commentTipTimer?.Stop();
        if (_commentTip is { IsOpen: true })
            _commentTip.IsOpen = false;
    }

    /// <summary>The topmost annotation whose reply badge lies under
    /// <paramref name="pos"/>, or null.</summary>
    private Annotation? ReplyBadgeAt(PageViewModel page, Point pos)
    {
        // With reply badges hidden, no badge can be hit.
        if (Doc is not { ShowReplyBadges: true })
            return null;

        double zoom = Doc.Zoom;
        // The scan runs from the end of the list, so when badges overlap, the annotation later in
        // the list wins.
        for (int i = page.Annotations.Count - 1; i >= 0; i--)
        {
            Annotation ann = page.Annotations[i];
            // BadgeRect is computed at the current zoom, so pos must be in the same zoomed page
            // coordinates.
            if (ReplyBadgeLayer.HasBadge(ann) && ReplyBadgeLayer.BadgeRect(ann, zoom).Contains(pos))
                return ann;
        }
        return null;
    }

    internal void OpenReplies(Annotation ann, PageViewModel page)
    {
        // The left panel and the comments tab are opened before selecting, so the selection lands
        // in a visible panel.
        SetLeftPanel(true);
        CommentsTab.IsSelected = true;
        SelectAnnotation(ann, page);
        // Reveal is deferred to Loaded priority so the newly shown tab has finished layout before
        // it scrolls to the annotation.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => CommentsPanelView.Reveal(ann)));
    }
}
