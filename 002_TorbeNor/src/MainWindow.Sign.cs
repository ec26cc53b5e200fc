using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// Digital signatures on the ribbon's Sign tab and the bars above the pages: signing (a visible
/// signature is placed with a drag on the page), document timestamps, checking signatures, the
/// signing route and its e-mails, and what to do with a file just signed.
/// </summary>
public partial class MainWindow
{
    /// <summary>The first timestamp server the signing dialog offers, for a document timestamp.</summary>
    private const string OfferedTimestampServer = "http://timestamp.digicert.com";

    /// <summary>A visible signature's size when it is placed with a click rather than a drag (DIP wide).</summary>
    private const double SignatureClickWidth = 240.0;

    /// <summary>Where the drag that places a visible signature started: the page canvas, its page, the point.</summary>
    private (Canvas Canvas, PageViewModel Page, Point At)? _signDrag;

    /// <summary>Set when the route bar's Sign started the signing, so the route's next e-mail follows it.</summary>
    private bool _signForRoute;

    private void Protect_Sign(object sender, RoutedEventArgs e)
    {
        _signForRoute = false;
        StartSigning();
    }

    /// <summary>The route bar's Sign: signing as usual, then the e-mail to the next signer.</summary>
    private void RouteSign_Click(object sender, RoutedEventArgs e)
    {
        _signForRoute = true;
        StartSigning();
    }

    /// <summary>
    /// The signing dialog, then the Digital ID's key. An invisible signature is made at once; a
    /// visible one waits for a drag (or a click) on a page, which <see cref="SignPlace_Up"/> shows
    /// as a preview, and for Enter to sign there (<see cref="SignPlace_Key"/>).
    /// </summary>
    private void StartSigning()
    {
        var doc = Doc;
        if (doc == null || !ProGate.Require(ProFeature.Sign, this, Loc.Instance["rb.sign"])) return;
        var dlg = new SignDialog { Owner = this };
        // Certifying is for the first signature; a document already signed takes approvals only.
        if (doc.Signatures.Count > 0) dlg.ForbidCertifying(Loc.Instance["sign.nocertify"]);
        if (dlg.ShowDialog() != true || dlg.SelectedId is not { } id) return;
        X509Certificate2? cert;
        try
        {
            cert = DigitalIdService.Load(id, () => SoldadexDialog.Prompt(Loc.Instance["mid.title"],
                string.Format(Loc.Instance["mid.pfxpw"], id.DisplayName), "", true));
        }
        catch (CryptographicException)
        {
            SoldadexDialog.Error(Loc.Instance["sign.title"], Loc.Instance["mid.badpw"]);
            return;
        }
        if (cert == null) return;

        var info = new SigningService.SignInfo(null, dlg.Reason, dlg.Location, dlg.Contact, DateTime.Now, dlg.TsaUrl,
            CertifyLevel: dlg.CertifyLevel, Ltv: dlg.Ltv);
        if (!dlg.Visible)
        {
            FinishSigning(cert, info);
            return;
        }
        // The text is built when signing, from the certificate and the signing time.
        _pendingSignCert = cert;
        _pendingSignInfo = info with
        {
            IntoExistingField = true,
            Visible = new SigningService.VisiblePlacement(0, 0, 0, 0, 0, dlg.SignatureImagePath, dlg.LogoImagePath,
                dlg.LogoOpacityValue, dlg.BackgroundOpacityValue, null, dlg.SigBgRemovalValue, dlg.SigBoxOut, dlg.LogoBoxOut,
                dlg.TextBoxOut, dlg.TextSpec, dlg.LogoBgRemovalValue, dlg.SigBgToleranceValue, dlg.LogoBgToleranceValue),
        };
        if (SignIntoField(cert)) return;
        _placingSignature = true;
        doc.Status = Loc.Instance["sign.place"];
        MakeSignGhost(cert);
        PagesList.PreviewMouseMove += SignGhost_Move;
        PagesList.PreviewMouseLeftButtonDown += SignPlace_Down;
        PagesList.PreviewMouseLeftButtonUp += SignPlace_Up;
        PreviewKeyDown += SignPlace_Key;
        Mouse.OverrideCursor = Cursors.Cross;
    }

    private void EndSignaturePlacement()
    {
        if (_signPreviewAnn is { } preview) _signPreviewPage?.Annotations.Remove(preview);
        (_signPreviewAnn, _signPreviewPage) = (null, null);
        _signGhostCanvas?.Children.Remove(_signGhost);
        (_signGhost, _signGhostCanvas) = (null, null);
        PagesList.PreviewMouseMove -= SignGhost_Move;
        _placingSignature = false;
        _signDrag = null;
        _pendingSignCert = null;
        _pendingSignInfo = null;
        PagesList.PreviewMouseLeftButtonDown -= SignPlace_Down;
        PagesList.PreviewMouseLeftButtonUp -= SignPlace_Up;
        PreviewKeyDown -= SignPlace_Key;
        Mouse.OverrideCursor = null;
    }

    /// <summary>Enter signs where the preview stands; Esc gives up placing the signature.</summary>
    private void SignPlace_Key(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _signPreviewAnn is { } preview && _signPreviewPage is { } page
            && _pendingSignCert is { } cert && _pendingSignInfo is { Visible: { } placement } info)
        {
            EndSignaturePlacement();
            FinishSigning(cert, info with { Visible = placement with { PageIndex = page.Index, X = preview.X, Y = preview.Y, Width = preview.Width, Height = preview.Height } });
        }
        else if (e.Key == Key.Escape)
        {
            EndSignaturePlacement();
            if (Doc != null) Doc.Status = Loc.Instance["sign.cancelled"];
        }
        else return;
        e.Handled = true;
    }

    /// <summary>A press starts the box, again when a preview is out (it goes).</summary>
    private void SignPlace_Down(object sender, MouseButtonEventArgs e)
    {
        if (!_placingSignature || PageCanvasUnder(e.OriginalSource as DependencyObject) is not { } hit) return;
        if (_signPreviewAnn is { } preview) _signPreviewPage?.Annotations.Remove(preview);
        _signDrag = (hit.Canvas, hit.Page, e.GetPosition(hit.Canvas));
        PagesList.CaptureMouse();
        e.Handled = true;   // the page's own tool does not see this press
    }

    /// <summary>Ends the drag: the box, fitted to the appearance's shape and kept on the page, is shown where the signature goes (a preview, never saved) until Enter signs there.</summary>
    private void SignPlace_Up(object sender, MouseButtonEventArgs e)
    {
        if (_signDrag is not { } drag || _pendingSignCert == null) return;
        _signDrag = null;
        PagesList.ReleaseMouseCapture();
        e.Handled = true;
        var box = new Rect(drag.At, e.GetPosition(drag.Canvas));
        // A click rather than a drag places a signature of the usual size there.
        if (box.Width < 8 || box.Height < 8) box = new Rect(drag.At, new Size(SignatureClickWidth, SignatureClickWidth * SigningService.AppearanceAspect));
        var (w, h) = SigningService.FitAppearance(box.Width, box.Height);
        double x = Math.Clamp(box.X, 0, Math.Max(0, drag.Page.BaseWidth - w));
        double y = Math.Clamp(box.Y, 0, Math.Max(0, drag.Page.BaseHeight - h));
        _signPreviewAnn = new Annotation
        {
            Kind = AnnotationKind.SignaturePreview, X = x, Y = y, Width = w, Height = h, IsTransient = true,
            Color = Colors.DodgerBlue, StrokeThickness = 1.5, StrokeStyle = StrokeStyleKind.Dashed, HasFill = false,
        };
        _signPreviewPage = drag.Page;
        drag.Page.Annotations.Add(_signPreviewAnn);
        PutSignGhost(drag.Canvas, new Rect(x, y, w, h));
        if (Doc != null) Doc.Status = Loc.Instance["sign.preview"];
    }

    /// <summary>
    /// The signature as it will look (its pictures and text, <see cref="SigningService.AppearanceOf"/>),
    /// drawn once: a ghost of it follows the pointer over the pages at the size a click gives, and
    /// stands in the preview's box once the box is drawn.
    /// </summary>
    private void MakeSignGhost(X509Certificate2 cert)
    {
        if (_pendingSignInfo is not { Visible: { } placement } info) return;
        double w = SignatureClickWidth, h = w * SigningService.AppearanceAspect;
        var picture = SignAppearance.RenderBitmap((int)(w * 2), (int)(h * 2), SigningService.AppearanceOf(cert, info, placement));
        _signGhost = new Image { Source = picture, Width = w, Height = h, Opacity = 0.6, Stretch = Stretch.Fill, IsHitTestVisible = false };
    }

    /// <summary>Until a box is drawn the ghost follows the pointer onto the page under it, where a click would put the signature.</summary>
    private void SignGhost_Move(object sender, MouseEventArgs e)
    {
        if (_signDrag != null || _signPreviewAnn != null || PageCanvasUnder(e.OriginalSource as DependencyObject) is not { } hit) return;
        PutSignGhost(hit.Canvas, new Rect(e.GetPosition(hit.Canvas), new Size(SignatureClickWidth, SignatureClickWidth * SigningService.AppearanceAspect)));
    }

    private void PutSignGhost(Canvas canvas, Rect box)
    {
        if (_signGhost is not { } ghost) return;
        if (canvas != _signGhostCanvas)
        {
            _signGhostCanvas?.Children.Remove(ghost);
            (_signGhostCanvas = canvas).Children.Add(ghost);
        }
        Canvas.SetLeft(ghost, box.X);
        Canvas.SetTop(ghost, box.Y);
        (ghost.Width, ghost.Height) = (box.Width, box.Height);
    }

    /// <summary>The page canvas (its DataContext the page) that an element under the pointer sits in; none inside a note's popup.</summary>
    private static (Canvas Canvas, PageViewModel Page)? PageCanvasUnder(DependencyObject? element)
    {
        for (var d = element; d != null && d is not NotePopup; d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is Canvas { DataContext: PageViewModel page } canvas) return (canvas, page);
        return null;
    }

    /// <summary>
    /// Signs the document as it stands now and saves the signed file. An unreachable timestamp
    /// server may be left out, when the user agrees.
    /// </summary>
    private void FinishSigning(X509Certificate2 cert, SigningService.SignInfo info)
    {
        var doc = Doc;
        if (doc == null || CopyBytes(doc) is not { } bytes) return;
        byte[] signed;
        try
        {
            try { signed = SigningService.Sign(bytes, cert, info, SignLook.Wpf); }
            catch (SigningService.TimestampUnavailableException ex)
            {
                if (!SoldadexDialog.Confirm(Loc.Instance["sign.title"], Loc.Instance["sign.notsa"], ex.Message)) return;
                signed = SigningService.Sign(bytes, cert, info with { TsaUrl = null }, SignLook.Wpf);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or CryptographicException or FormatException or ArgumentException)
        {
            SoldadexDialog.Error(Loc.Instance["sign.title"], Loc.Instance["sign.failed"], ex.Message);
            return;
        }
        if (SaveAndShow(doc, signed, Loc.Instance["sign.done"]) is not { } path || !_signForRoute) return;
        _signForRoute = false;
        if (Doc?.Route is { } route) SendRouteMail(route.Done(Doc.Signatures.Count) ? RouteMailKind.Approved : RouteMailKind.Next, path, true);
    }

    /// <summary>
    /// A document timestamp: the server the user confirms (the one last used in a signing
    /// template, else the dialog's first) vouches that the file existed as it is now.
    /// </summary>
    private void Sign_DateTimeStamp(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        if (doc == null || CopyBytes(doc) is not { } bytes || !ProGate.Require(ProFeature.Sign, this, Loc.Instance["dts.title"])) return;
        string last = SignPrefs.Load().Templates.Select(t => t.TsaUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? OfferedTimestampServer;
        if (SoldadexDialog.Prompt(Loc.Instance["dts.title"], Loc.Instance["dts.server"], last) is not { } url || url.Trim().Length == 0) return;
        byte[] stamped;
        try { stamped = SigningService.Timestamp(bytes, url.Trim()); }
        catch (Exception ex) when (ex is SigningService.TimestampUnavailableException or InvalidOperationException)
        {
            SoldadexDialog.Error(Loc.Instance["dts.title"], Loc.Instance["dts.failed"], ex.Message);
            return;
        }
        SaveAndShow(doc, stamped, Loc.Instance["dts.done"]);
    }

    /// <summary>
    /// Writes a signed (or routed) file where the user says, its own place first; the tab then
    /// shows it as its saved file: the same tab when it went over the document's file, a new one
    /// otherwise. The path, or null when not saved.
    /// </summary>
    private string? SaveAndShow(DocumentViewModel doc, byte[] bytes, string status)
    {
        bool hasFile = !string.IsNullOrEmpty(doc.FilePath);
        var ask = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = hasFile ? Path.GetFileName(doc.FilePath) : "",
            InitialDirectory = hasFile ? Path.GetDirectoryName(doc.FilePath) : "",
        };
        if (ask.ShowDialog(this) != true) return null;
        try { File.WriteAllBytes(ask.FileName, bytes); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(Loc.Instance["sign.title"], ex.Message);
            return null;
        }
        var shown = doc;
        if (hasFile && string.Equals(Path.GetFullPath(ask.FileName), Path.GetFullPath(doc.FilePath), StringComparison.OrdinalIgnoreCase))
            doc.TakeSavedFile(ask.FileName, bytes);
        else if (_shell.OpenNewFromBytes(bytes, status, ask.FileName) is { } opened)
            (shown = opened).TakeSavedFile(ask.FileName, bytes);
        shown.Status = status;
        shown.AfterSignPath = ask.FileName;
        RefreshSignatureMarks();
        return ask.FileName;
    }

    private void Protect_ValidateSignatures(object sender, RoutedEventArgs e)
    {
        if (Doc == null) return;
        RefreshSignatureMarks();
        ShowSignatureSummary();
    }

    /// <summary>The banner over a signed document: the details of its signature, or of them all.</summary>
    private void SignatureBanner_Click(object sender, MouseButtonEventArgs e) => ShowSignatureSummary();

    private void ShowSignatureSummary()
    {
        var signatures = Doc?.Signatures.ToList() ?? [];
        if (signatures.Count == 1) { ShowSignatureInfo(signatures[0]); return; }
        SoldadexDialog.Info(Loc.Instance["sigs.title"],
            signatures.Count == 0 ? Loc.Instance["sigs.none"] : string.Format(Loc.Instance["sigs.count"], signatures.Count),
            signatures.Count == 0 ? null : string.Join("\n\n", signatures.Select(s => s + "\n" + s.StatusText + "\n" + Details(s))));
    }

    /// <summary>One signature's card: its standing and details, with its certificate to view or trust.</summary>
    private void ShowSignatureInfo(SignatureInfo signature)
    {
        var l = Loc.Instance;
        string message = signature + "\n" + signature.StatusText;
        if (signature.Certificate is not { } cert)
        {
            SoldadexDialog.Info(l["ctx.sig.details"], message, Details(signature));
            return;
        }
        var choice = SoldadexDialog.AskThree(l["ctx.sig.details"], message, l["sig.viewcert"], l["trust.title"], l["exp.done.close"],
            Wpf.Ui.Controls.SymbolRegular.Certificate24, Details(signature));
        if (choice == MessageBoxResult.Yes)
            CertViewer.Show(cert, new System.Windows.Interop.WindowInteropHelper(this).Handle);
        else if (choice == MessageBoxResult.No && new TrustIdDialog(cert) { Owner = this }.ShowDialog() == true)
            RefreshSignatureMarks();
    }

    /// <summary>What a signature's card lists under its standing.</summary>
    private static string Details(SignatureInfo s)
    {
        var l = Loc.Instance;
        var lines = new List<string?> { s.IdentityText, s.TimestampText, s.AfterNote, s.Restrictions, s.LtvText };
        if (s.SignedAt is { } at) lines.Add($"{l["sig.f.date"]}: {at:G}");
        if (!string.IsNullOrWhiteSpace(s.Reason)) lines.Add($"{l["sig.f.reason"]}: {s.Reason}");
        if (!string.IsNullOrWhiteSpace(s.Location)) lines.Add($"{l["sig.f.location"]}: {s.Location}");
        if (!string.IsNullOrWhiteSpace(s.ContactInfo)) lines.Add($"{l["sig.f.contact"]}: {s.ContactInfo}");
        return string.Join("\n", lines.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>The signature whose widget is at <paramref name="pos"/> (page DIP) on page <paramref name="pageIndex"/>; the newest on top.</summary>
    private SignatureInfo? SignatureAt(int pageIndex, Point pos) =>
        Doc?.Signatures.LastOrDefault(s => s.PageIndex == pageIndex && s.WDip > 0 && s.HDip > 0
                                           && new Rect(s.XDip, s.YDip, s.WDip, s.HDip).Contains(pos));

    /// <summary>
    /// Checks the document's signatures again and keeps them, with its signing route, on the
    /// document: the marks on the pages (<see cref="SignatureBadgeLayer"/>) and the bars above them
    /// show from these. The file as saved is checked, since a signature covers its bytes, not edits
    /// not yet saved; whether a signer's certificate was revoked is asked online meanwhile.
    /// </summary>
    private void RefreshSignatureMarks()
    {
        var doc = Doc;
        if (doc == null) return;
        byte[]? bytes = File.Exists(doc.FilePath) ? File.ReadAllBytes(doc.FilePath) : doc.WorkingBytesSnapshot;
        var found = bytes == null ? [] : SignatureValidator.Validate(bytes);
        doc.Signatures.Clear();
        foreach (var s in found)
        {
            doc.Signatures.Add(s);
            _ = SignatureValidator.CheckRevocation(s);
        }
        doc.Route = bytes == null ? null : SigningRouteStore.Read(bytes);
    }

    /// <summary>
    /// The pointer is on a signature's widget (<paramref name="over"/>), or off them all (null):
    /// after a short rest its card opens at the pointer; a change of signature closes it.
    /// </summary>
    private void HoverSignature(FrameworkElement? page, SignatureInfo? over)
    {
        if (ReferenceEquals(over, _hotSig)) return;
        _sigCardDelay?.Stop();
        if (_sigCard != null) _sigCard.IsOpen = false;
        _hotSig = over;
        if (over == null || page == null) return;
        if (_sigCardDelay == null)
        {
            _sigCardDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _sigCardDelay.Tick += (_, _) => OpenSignatureCard();
        }
        _sigCardDelay.Tag = page;
        _sigCardDelay.Start();
    }

    /// <summary>
    /// A signature's card, in its standing's colours (<see cref="SignatureBadge.WashFor"/>): who
    /// signed and its standing, the signer's identity and the timestamp each marked by whether it
    /// holds, what changed since, and when it was checked.
    /// </summary>
    private void OpenSignatureCard()
    {
        _sigCardDelay?.Stop();
        if (_hotSig is not { } s || _sigCardDelay?.Tag is not FrameworkElement { IsMouseOver: true } page) return;
        if (_sigCard == null)
        {
            _sigCardBody = new Border { Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), MaxWidth = 380 };
            _sigCard = new Popup { Child = _sigCardBody, Placement = PlacementMode.Mouse, AllowsTransparency = true };
        }
        var (wash, ink) = SignatureBadge.WashFor(s.Status);
        var lines = new StackPanel();
        System.Windows.Documents.TextElement.SetForeground(lines, new SolidColorBrush(ink));
        void Line(string? text, double opacity = 1)
        {
            if (!string.IsNullOrWhiteSpace(text)) lines.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = opacity });
        }
        lines.Children.Add(new TextBlock { Text = s.ToString(), FontWeight = FontWeights.SemiBold });
        Line(s.StatusText);
        Line((s.IdentityEstablished ? "✓ " : "⚠ ") + s.IdentityText);
        if (s.TimestampText is { } stamp) Line((s.TimestampTrusted ? "✓ " : "⚠ ") + stamp);
        Line(s.AfterNote);
        Line(string.Format(Loc.Instance["sig.checkedat"], s.CheckedAt.ToString("t")), 0.7);
        _sigCardBody!.Background = new SolidColorBrush(wash);
        _sigCardBody.BorderBrush = new SolidColorBrush(SignatureBadge.For(s.Status).Color);
        _sigCardBody.Child = lines;
        _sigCard.PlacementTarget = page;
        _sigCard.IsOpen = true;
    }

    // ---- the signing route / ลำดับผู้ลงนาม ----

    /// <summary>Who the user is in route e-mails: the name in the settings, else the sign-in name.</summary>
    private static string Me() =>
        AppSettings.Current.IdName.Trim().Length > 0 ? AppSettings.Current.IdName.Trim() : Environment.UserName;

    /// <summary>
    /// Sets the signers, in order, into the document (a route it already has is changed, its
    /// count kept), saves it, and offers the e-mail to the first whose turn it is.
    /// </summary>
    private void Route_Click(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        if (doc == null || CopyBytes(doc) is not { } bytes) return;
        var current = SigningRouteStore.Read(bytes);
        string listed = current == null ? "" : string.Join(", ", current.Signers.Select(s => new MailPerson(s.Name, s.Email)));
        if (SoldadexDialog.Prompt(Loc.Instance["route.title"], Loc.Instance["route.signers"], listed) is not { } typed) return;
        var signers = RouteSendDialog.People(typed)
            .Select(p => new RouteSigner(p.Name.Length > 0 ? p.Name : p.Email, p.Email)).ToList();
        if (signers.Count == 0) return;
        var route = new SigningRoute(signers, Me(), current?.Message ?? "", current?.StartCount ?? doc.Signatures.Count,
            current?.Created ?? DateTime.Now, AppSettings.Current.IdEmail.Trim());
        byte[] routed;
        try { routed = SigningRouteStore.Write(bytes, route); }
        catch (InvalidOperationException ex)
        {
            SoldadexDialog.Error(Loc.Instance["route.title"], ex.Message);
            return;
        }
        if (SaveAndShow(doc, routed, Loc.Instance["route.saved"]) is { } path) SendRouteMail(RouteMailKind.Next, path, false);
    }

    /// <summary>The route bar's Send: to the next signer, or to everyone once all have signed.</summary>
    private void RouteSend_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc || SavedFile(doc) is not { } path) return;
        SendRouteMail(doc.Route is { } route && route.Done(doc.Signatures.Count) ? RouteMailKind.Approved : RouteMailKind.Next, path, false);
    }

    /// <summary>The route bar's Send back: to the sender, with the reason, unsigned.</summary>
    private void RouteSendBack_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is { } doc && SavedFile(doc) is { } path) SendRouteMail(RouteMailKind.SendBack, path, false);
    }

    /// <summary>The document by e-mail, with no route.</summary>
    private void SendDoc_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is { } doc && SavedFile(doc) is { } path) SendRouteMail(RouteMailKind.Plain, path, false);
    }

    /// <summary>The document's file to attach; null (after saying so) while it has none on disk.</summary>
    private static string? SavedFile(DocumentViewModel doc)
    {
        if (File.Exists(doc.FilePath)) return doc.FilePath;
        SoldadexDialog.Info(Loc.Instance["mail.title"], Loc.Instance["mail.savefirst"]);
        return null;
    }

    /// <summary>
    /// The e-mail dialog for <paramref name="kind"/>; the message then opens in the mail program,
    /// or goes to the clipboard with the file shown to attach by hand.
    /// </summary>
    private void SendRouteMail(RouteMailKind kind, string attachment, bool justSigned)
    {
        var doc = Doc;
        if (doc == null) return;
        var dlg = kind == RouteMailKind.Plain || doc.Route == null
            ? new RouteSendDialog(Me(), attachment, justSigned) { Owner = this }
            : new RouteSendDialog(kind, doc.Route, doc.Signatures.ToList(), Me(), attachment, justSigned) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Message is not { } message) return;
        AppSettings.Current.RouteMailVia = dlg.Via.ToString();
        if (kind == RouteMailKind.Next) AppSettings.Current.RouteNotifySender = dlg.NotifySender;
        AppSettings.Current.Save();
        if (dlg.Via == MailVia.Program)
            MapiMail.ComposeInBackground(message, () => Dispatcher.Invoke(() => CopyMail(message, true)));
        else
            CopyMail(message, false);
    }

    /// <summary>Puts the message (recipients, subject, text) on the clipboard and shows the file to attach.</summary>
    private void CopyMail(RouteMailMessage m, bool programFailed)
    {
        var l = Loc.Instance;
        string text = $"{l["mail.to"]}: {string.Join(", ", m.To)}\n"
                      + (m.Cc.Count > 0 ? $"{l["mail.cc"]}: {string.Join(", ", m.Cc)}\n" : "")
                      + $"{l["mail.subject"]}: {m.Subject}\n\n{m.Body}";
        Clipboard.SetText(text);
        AfterExport.Reveal(m.Attachment);
        SoldadexDialog.Info(l["mail.title"], l[programFailed ? "mail.copied.noprogram" : "mail.copied"]);
    }

    // ---- the bar after signing / แถบหลังลงนาม ----

    private void AfterSign_Email(object sender, RoutedEventArgs e)
    {
        if (Doc is not { AfterSignPath: { } path } doc) return;
        var kind = doc.Route is not { } route ? RouteMailKind.Plain
            : route.Done(doc.Signatures.Count) ? RouteMailKind.Approved : RouteMailKind.Next;
        SendRouteMail(kind, path, true);
    }

    /// <summary>The signed file to the clipboard, to paste into a mail or a folder.</summary>
    private void AfterSign_Copy(object sender, RoutedEventArgs e)
    {
        if (Doc is not { AfterSignPath: { } path } doc || !File.Exists(path)) return;
        Clipboard.SetFileDropList(new StringCollection { path });
        doc.Status = Loc.Instance["sign.copied"];
    }

    private void AfterSign_Folder(object sender, RoutedEventArgs e)
    {
        if (Doc is { AfterSignPath: { } path }) AfterExport.Reveal(path);
    }

    private void AfterSign_Dismiss(object sender, RoutedEventArgs e)
    {
        if (Doc != null) Doc.AfterSignPath = null;
    }
}
