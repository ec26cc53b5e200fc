/*
 * Runs the update, license and page-geometry work for the main window. An update check, at startup
 * or from the menu, leads to OfferUpdate, which walks the user through the offer, download and
 * ready dialogs. It leaves the installer path, target version and relaunch choice in
 * _updateAfterClose, _updatingTo and _relaunchAfterUpdate; StartPendingUpdate later consumes them,
 * saving settings before it launches a detached cmd. The license code refreshes the Pro gates when
 * the site license changes and every six hours, and polls a submitted purchase reference. The
 * scroll helpers map realized page containers into ScrollViewer coordinates and fall back to an
 * empty rectangle when mapping fails.
 */
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorbeNor
{
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// A forced check that always reports back: a warning when the server can't be reached, a
        /// note when there is no update, otherwise an offer without consulting the declined
        /// version.
        /// </summary>
        private async void Menu_CheckUpdates(object sender, RoutedEventArgs e)
        {
            var r = await UpdateService.CheckAsync(force: true, false);
            // The start page gets the outcome even on failure; Latest is null whenever no update
            // info came back.
            _shell.Start.SetUpdate(r.Outcome, r.Info?.Latest);
            if (r.Outcome == UpdateOutcome.CouldNotCheck)
                SoldadexDialog.Warn(Loc.Instance["upd.title"],
                    string.Format(Loc.Instance["upd.unreachable"], UpdateService.CurrentText));
            else if (r.Info == null)
                SoldadexDialog.Info(Loc.Instance["upd.title"],
                    string.Format(Loc.Instance["upd.none"], UpdateService.CurrentText));
            else
                OfferUpdate(r.Info);
        }

        private async void CheckUpdatesOnStartup()
        {
            // Installers an earlier update downloaded and never ran are swept from the temp folder.
            UpdateService.CleanUpDownloadedInstallers();
            // Pending finish-up/what's-new dialogs wait until the application is idle.
            Dispatcher.BeginInvoke(() => { if (!ReportUnfinishedUpdate()) ShowWhatsNewAfterUpdate(); },
                DispatcherPriority.ApplicationIdle);
            var r = await UpdateService.CheckAsync(force: false, true);
            _shell.Start.SetUpdate(r.Outcome, r.Info?.Latest);
            var settings = AppSettings.Current;
            // The declined version and time saved by OfferUpdate go to ShouldOffer, which decides
            // whether this startup offer is shown.
            if (r.Info is { } upd &&
                UpdateService.ShouldOffer(upd.Latest, settings.UpdateDeclinedVersion, settings.UpdateDeclinedUtc, DateTime.UtcNow))
                OfferUpdate(upd);
        }

        private async void OfferUpdate(UpdateInfo upd)
        {
            var th = AppSettings.Current.Language == "th";
            // Thai notes are used only when the language is "th" and NotesTh has text; otherwise
            // Notes is shown.
            var notes = th && !string.IsNullOrWhiteSpace(upd.NotesTh) ? upd.NotesTh : upd.Notes;

            var releases = await ChangelogService.FetchAsync(upd.Latest);
            // When the changelog can't be fetched, releases is null and the dialog receives null
            // items.
            var items = releases == null ? null : ChangelogService.Between(releases, UpdateService.Current, upd.Latest);

            var offer = new UpdateOfferDialog(upd.Latest.ToString(), UpdateService.CurrentText, notes, items)
                { Owner = this };
            // Any result but true, including closing the window (null), counts as declining; the
            // version and time are saved for the startup check.
            if (offer.ShowDialog() != true)
            {
                AppSettings.Current.UpdateDeclinedVersion = upd.Latest.ToString();
                AppSettings.Current.UpdateDeclinedUtc = DateTime.UtcNow;
                AppSettings.Current.Save();
                return;
            }

            var dl = new UpdateDownloadDialog(upd) { Owner = this };
            // A cancelled download or missing installer path stores nothing, and the offer is not
            // recorded as declined.
            if (dl.ShowDialog() != true || dl.InstallerPath == null) return;

            var ready = new UpdateReadyDialog(upd.Latest.ToString()) { Owner = this };
            ready.ShowDialog();
            // Choosing Nothing leaves the installer downloaded but not scheduled.
            if (ready.Chosen == UpdateReadyDialog.Choice.Nothing) return;

            // StartPendingUpdate reads these three fields; relaunch is set for every choice except
            // OnClose.
            _updateAfterClose = dl.InstallerPath;
            _updatingTo = upd.Latest.ToString();
            _relaunchAfterUpdate = ready.Chosen != UpdateReadyDialog.Choice.OnClose;
            if (ready.Chosen == UpdateReadyDialog.Choice.OnClose)
            {
                var doc = _shell.ActiveDocument;
                // For OnClose, the only visible effect now is a status line on the active
                // document; the install waits for the window to close.
                if (doc != null) doc.Status = string.Format(L("upd.onclose"), _updatingTo);
            }
            else
            {
                // The program closes, every window of it.
                foreach (var window in Application.Current.Windows.OfType<MainWindow>().ToList()) window.Close();
            }
        }

        /// <summary>
        /// Paths to reopen after the update: unsaved documents (empty path), deleted files and
        /// volatile paths are dropped, and duplicates are merged ignoring case, so "C:\a.pdf" and
        /// "c:\A.PDF" give one entry.
        /// </summary>
        private List<string> DocumentsToReopen() => _shell.Documents
            .Select(d => d.FilePath)
            .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p) && !VolatilePath.IsVolatile(p))
            .Select(p => p!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Hand the installer over to a detached cmd; if that can't start, show the installer in Explorer.
        private void StartPendingUpdate(List<string> open)
        {
            if (_updateAfterClose == null) return;
            var installer = _updateAfterClose;
            // Cleared before the session check, so any later call returns at once, even when this
            // one skips the install.
            _updateAfterClose = null;       // once
            // Session ending: logging off / power down won't wait for the installer.
            if (_sessionEnding) return;

            var s = AppSettings.Current;
            s.UpdatingTo = _updatingTo;
            // The reopen list is stored only when relaunching; otherwise an empty list is saved.
            s.ReopenAfterUpdate = _relaunchAfterUpdate ? open : new List<string>();
            s.Save();                       // must be on disk BEFORE the helper relaunches us
            try
            {
                // ProcessPath lets the command relaunch this executable; CreateNoWindow only takes
                // effect with UseShellExecute false.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    UpdateService.UpdateCommand(installer, s.Language == "th", _relaunchAfterUpdate, Environment.ProcessPath!))
                { CreateNoWindow = true, UseShellExecute = false });
            }
            catch
            {
                // Fallback: Explorer opens with the installer selected; a failure here is
                // swallowed.
                try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{installer}\"") { UseShellExecute = true }); } catch { }
            }
        }

        // Silent poll on launch: if a Pro purchase was submitted, see whether it has been approved; when
        // the customer's license comes back, swap it in and confirm.
        private async void CheckPendingLicenseRequest()
        {
            var reference = AppSettings.Current.PendingLicenseRef;
            // Nothing is polled unless a request was sent and a reference exists.
            if (!AppSettings.Current.PendingLicenseSent || reference.Length == 0) return;
            var (license, rejected, notes) = await LicenseRequestService.PollAsync(reference);
            // A rejection wins over any license in the same reply.
            if (rejected)
            {
                // Request rejected — clear it and tell the customer why.
                AppSettings.Current.PendingLicenseRef = "";
                AppSettings.Current.PendingLicenseSent = false;
                AppSettings.Current.Save();
                SoldadexDialog.Info(Loc.Instance["lic.title"], LicenseRequestService.RejectedMessage(reference, notes));
                return;
            }
            // No license yet: the pending flags stay, so the next launch polls again.
            if (license == null) return;
            var info = LicenseService.Activate(license);
            // When activation isn't Licensed, PendingLicenseSent stays true and the poll repeats
            // next launch.
            if (info.Status != LicenseStatus.Licensed) return;   // not actually ours / failed verification
            AppSettings.Current.ActiveLicenseRef = reference;
            // The reference is kept, but clearing PendingLicenseSent stops further polling.
            AppSettings.Current.PendingLicenseSent = false;
            AppSettings.Current.Save();
            // The receipt is posted only after the settings are saved.
            await LicenseRequestService.PostReceiptAsync(reference, "activated", LicenseService.CurrentLicenseHash());
            SoldadexDialog.Info(Loc.Instance["lic.title"], string.Format(Loc.Instance["lic.req.got"], info.Name));
        }

        private void CheckLicenseOnStartup()
        {
            // Gates are set from the current state before the asynchronous refresh completes.
            RefreshProGates();
            // site license changes retune the gates live, in every window
            SiteLicenseService.Changed += () => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Changed is routed through the dispatcher before any window is touched; every
                // open MainWindow retunes its gates, not only this one.
                foreach (var window in Application.Current.Windows.OfType<MainWindow>()) window.RefreshProGates();
            }));
            // Not awaited; the Changed handler applies the result when it arrives.
            SiteLicenseService.RefreshAsync();
            // Re-check the site license every six hours.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
            // A DispatcherTimer ticks on the UI thread, so the refresh starts there.
            timer.Tick += (_, _) => SiteLicenseService.RefreshAsync();
            timer.Start();
        }

        private void RefreshProGates() => _shell.RefreshProGates();

        // Redaction needs a license; a refused check snaps the button back.
        private void Redact_Toggle_Click(object sender, RoutedEventArgs e)
        {
            // Only switching on is gated; switching off never asks for a license.
            if (sender is System.Windows.Controls.Primitives.ToggleButton t && (t.IsChecked ?? false))
                if (!ProGate.Require(ProFeature.Redact, this, Loc.Instance["grp.redaction"])) t.IsChecked = false;
        }

        private void DevTierBox_Changed(object sender, SelectionChangedEventArgs e) { }

        private void Menu_DocInfo(object sender, RoutedEventArgs e)
        {
            var bytes = Doc?.WorkingBytesSnapshot;
            // No document or no working bytes: the dialog isn't shown.
            if (bytes == null) return;
            // The busy indicator is disposed after the modal dialog closes.
            using (RibbonBusy(sender))
                new DocInfoDialog(Doc!.FilePath, bytes, Doc.Signatures.Count) { Owner = this }.ShowDialog();
        }

        // fonts used in the document and which ones render wrong — dialog on its own, banner offers the same
        private void Menu_Fonts(object sender, RoutedEventArgs e)
        {
            var bytes = Doc?.WorkingBytesSnapshot;
            if (bytes == null) return;
            var dlg = new FontsDialog(bytes) { Owner = this };
            dlg.ShowDialog();
            // Downloaded fonts trigger a redraw; otherwise the notice is dismissed if
            // WarnMissingFonts is off once the dialog closes.
            if (dlg.Downloaded) Doc?.RedrawForNewFonts();
            else if (!AppSettings.Current.WarnMissingFonts) Doc?.DismissFontNotice();
        }
        private void FontNotice_Hide(object sender, RoutedEventArgs e) => Doc?.DismissFontNotice();
        private void Protect_ManageIds(object sender, RoutedEventArgs e)
        {
            // Managing signing identities needs a license.
            if (!ProGate.Require(ProFeature.Sign, this, Loc.Instance["rb.digitalids"])) return;
            // The gate is checked before the busy indicator starts, so a refusal shows no busy
            // state.
            using (RibbonBusy(sender)) new ManageIdsDialog { Owner = this }.ShowDialog();
        }

        // ---- scrolling & zoom ------------------------------------------

        // Page containers of a virtualized ListBox, as page to container, skipping containers not
        // realized yet.
        private IEnumerable<(PageViewModel vm, FrameworkElement container)> RealizedContainers(ListBox list)
        {
            // In a virtualized list ContainerFromItem gives no element for pages not yet realized,
            // so the type pattern skips them, along with items that aren't PageViewModel.
            foreach (var item in list.Items)
                if (list.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement fe
                    && item is PageViewModel vm)
                    yield return (vm, fe);
        }

        // The rendered page rectangle inside a container in sv's coordinates: center the
        // zoomed page in the container, shift by the page's slide.
        private Rect PageBoundsIn(PageViewModel vm, FrameworkElement container, ScrollViewer sv)
        {
            var bounds = BoundsIn(container, sv);
            // Zero-size bounds, as from a failed mapping, are returned unchanged.
            if (Doc == null || bounds.Width <= 0 || bounds.Height <= 0) return bounds;
            var pw = vm.BaseWidth * Doc.Zoom;
            var ph = vm.BaseHeight * Doc.Zoom;
            if (pw <= 0 || ph <= 0) return bounds;
            // Example: a container 800 wide and a page 500 wide at Zoom 1.2 give pw 600, so Left =
            // bounds.Left + 100 + ScreenSlideX; vertical placement is centered with no slide.
            return new Rect(bounds.Left + (bounds.Width - pw) / 2.0 + vm.ScreenSlideX, bounds.Top + (bounds.Height - ph) / 2.0,
                pw, ph);
        }

        // Where an element sits inside a ScrollViewer, in its coordinates; empty when it can't be mapped.
        private static Rect BoundsIn(FrameworkElement element, ScrollViewer sv)
        {
            try
            {
                // TransformToAncestor throws when sv isn't an ancestor of the element; the catch
                // turns that into an empty rectangle.
                return element.TransformToAncestor(sv).TransformBounds(
                    new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            }
            catch { return new Rect(0, 0, 0, 0); }
        }

        private static bool IsNear(FrameworkElement element, ScrollViewer sv, double top, double bottom)
        {
            var r = BoundsIn(element, sv);
            // An inclusive overlap test: an element just touching top or bottom counts as near,
            // and an empty rectangle at 0 counts when top ≤ 0 ≤ bottom.
            return r.Bottom >= top && r.Top <= bottom;
        }

        /// <summary>
        /// ??= caches the first ScrollViewer found; a null result is searched for again on the next
        /// access.
        /// </summary>
        private ScrollViewer? PagesSv => _pagesSv ??= FindScrollViewer(PagesList);
        /// <summary>
        /// A null ThumbList gives null without searching the tree.
        /// </summary>
        private ScrollViewer? ThumbSv => _thumbSv ??= ThumbList == null ? null : FindScrollViewer(ThumbList);
        private static ScrollViewer? FindScrollViewer(DependencyObject root)
        {
            // A depth-first search that returns the first ScrollViewer found, the root itself
            // included.
            if (root is ScrollViewer s) return s;
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return null;
        }
    }
}
