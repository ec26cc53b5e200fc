/*
 * Shows a live camera preview in a window and lets the user save still frames as PNG pages.
 * Opening a camera cancels any earlier loop and starts a background task that tries DirectShow and
 * then any backend, each attempt on its own thread with a timeout. The loop keeps a clone of the
 * newest frame under a lock and posts a BMP-encoded copy to the UI for display. Capture clicks
 * encode that shared frame to PNG and append it to the list exposed by CapturedPages. Done needs
 * at least one page, and the closed handler stops the loop and disposes the held frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;
using TorbeNor.Mvvm;
using OpenCvSharp;

namespace TorbeNor.Views;

/// <summary>
/// Live webcam viewer. The capture is opened on a worker thread so a camera
/// whose driver blocks cannot freeze the UI.
/// </summary>
public partial class WebcamDialog : FluentWindow
{
    /// <summary>
    /// The capture task sets this only after an open succeeds, and its finally clears it only if it
    /// still holds that task's capture, so an older loop ending late does not wipe a newer camera's
    /// handle.
    /// </summary>
    private VideoCapture? _capture;
    private CancellationTokenSource? _cts;
    private readonly object _frameLock = new();
    private Mat? _latest;                       // latest frame (BGR), guarded by _frameLock
    private readonly List<byte[]> _captured = new();

    /// <summary>PNG bytes of captured pages, in order.</summary>
    public IReadOnlyList<byte[]> CapturedPages => _captured;

    private static string L(string key) => Loc.Instance[key];

    public WebcamDialog()
    {
        InitializeComponent();
        CountText.Text = string.Format(L("cam.count"), 0);
        // Camera 0 opens only once the window is loaded, so the status text and preview controls
        // already exist.
        Loaded += (_, _) => OpenCamera(0);
    }

    /// <summary>Open a camera off the UI thread and pump its frames into the preview.</summary>
    private void OpenCamera(int index)
    {
        // Cancelling here swaps in a fresh token; the old loop notices on its next iteration and
        // releases its own capture on its worker thread.
        StopCamera();
        StatusText.Text = L("cam.statusopening");

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // The token passed here only stops a task that has not started yet; the loop itself polls
        // ct on every pass.
        Task.Run(() =>
        {
            VideoCapture? cap = null;
            try
            {
                // Try DirectShow first; never the unbounded auto-detect.
                cap = TryOpen(index, VideoCaptureAPIs.DSHOW, 6000)
                      ?? TryOpen(index, VideoCaptureAPIs.ANY, 8000);

                if (cap is null)
                {
                    Dispatcher.BeginInvoke(() => StatusText.Text = string.Format(L("cam.statusfail"), index));
                    return;
                }

                _capture = cap;
                Dispatcher.BeginInvoke(() => StatusText.Text = L("cam.statuslive"));

                using var frame = new Mat();
                while (!ct.IsCancellationRequested)
                {
                    // A failed or empty read waits 15 ms and retries instead of ending the loop.
                    if (!cap.Read(frame) || frame.Empty())
                    {
                        Thread.Sleep(15);
                        continue;
                    }

                    lock (_frameLock)
                    {
                        // The clone is needed because frame is overwritten by the next Read; the
                        // previous clone is disposed first to free its native buffer.
                        _latest?.Dispose();
                        _latest = frame.Clone();
                    }

                    // Each frame gets its own byte array, so a queued UI callback never sees later
                    // data; the check inside drops frames that arrive after cancellation.
                    Cv2.ImEncode(".bmp", frame, out var buf);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        Preview.Source = ToBitmap(buf);
                    }), System.Windows.Threading.DispatcherPriority.Render);
                    Thread.Sleep(33); // ~30 fps preview throttle
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Dispatcher.BeginInvoke(() => StatusText.Text = string.Format(L("cam.statusnocam"), ex.Message));
                }
                catch { /* dispatcher gone */ }
            }
            finally
            {
                // Errors while releasing are swallowed so that the reference check below still
                // runs.
                try { cap?.Release(); cap?.Dispose(); } catch { /* ignore */ }
                if (ReferenceEquals(_capture, cap)) _capture = null;
            }
        }, ct);
    }

    /// <summary>Open a capture on its own thread with a hard timeout, so a
    /// virtual camera driver that hangs on open cannot freeze anything.</summary>
    private static VideoCapture? TryOpen(int index, VideoCaptureAPIs api, int timeoutMs)
    {
        VideoCapture? cap = null;
        var t = new Thread(() =>
        {
            try
            {
                var c = new VideoCapture(index, api);
                if (c.IsOpened()) cap = c; else c.Dispose();
            }
            catch { /* driver error */ }
        }) { IsBackground = true };
        t.Start();
        // On timeout the background thread is left running; even if it opens the camera later,
        // that capture is never returned.
        if (!t.Join(timeoutMs)) return null; // hung — give up on this attempt
        return cap;
    }

    private static BitmapImage ToBitmap(byte[] bytes)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodes the whole stream during EndInit, and Freeze makes the bitmap immutable
        // before it is assigned to the preview.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(bytes);
        img.EndInit();
        img.Freeze();
        return img;
    }

    private void Camera_Changed(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded skips selection events raised during initialization; the combo's position is
        // used directly as the camera index.
        if (IsLoaded && CameraCombo.SelectedIndex >= 0)
            OpenCamera(CameraCombo.SelectedIndex);
    }

    private void Capture_Click(object sender, RoutedEventArgs e)
    {
        byte[]? png = null;
        lock (_frameLock)
        {
            // Encoding inside the lock keeps the capture loop from disposing this Mat partway
            // through.
            if (_latest is { } mat && !mat.Empty())
                Cv2.ImEncode(".png", mat, out png);
        }
        if (png is null)
        {
            StatusText.Text = L("cam.statusnoframe");
            return;
        }
        _captured.Add(png);
        CountText.Text = string.Format(L("cam.count"), _captured.Count);
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        if (_captured.Count == 0)
        {
            StatusText.Text = L("cam.statusneedone");
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Signal the capture loop to stop (releases occur on its thread).</summary>
    private void StopCamera()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        StopCamera();
        // The loop may still be running until it sees the cancellation, so the frame is cleared
        // under the same lock it writes with.
        lock (_frameLock)
        {
            _latest?.Dispose();
            _latest = null;
        }
    }
}
