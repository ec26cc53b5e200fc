using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// <b>ocrprogressdialog.xaml.cs</b> — Shows progress while the searchable text layer is being built, and reports what was read.
/// 
/// <para>Add Text Layer is slow, and without a window it looked frozen.</para>
/// </summary>
public partial class OcrProgressDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>The PDF being worked on.</summary>
    private readonly byte[] _bytes;

    /// <summary>Tesseract language codes for the page-by-page run. Empty on the local run.</summary>
    private readonly string _langs;

    /// <summary>Whether the AI step may go over the text that was read.</summary>
    private readonly bool _useAi;

    /// <summary>Stopping here cancels the work and discards it.</summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();

    /// <summary>
    /// Language name or code chosen on the add-text-layer screen. <c>auto</c> means it is detected here from the first page.
    /// </summary>
    private readonly string _language = "auto";

    /// <summary>How lines are read when PaddleOCR is running.</summary>
    private readonly PaddleOcrService.TyphoonUse _typhoon;

    /// <summary>This image is one line of text; the prompt for reading it with the AI model.</summary>
    internal const string LinePrompt = "This image is one line of text from a document. Transcribe it exactly, character for character, in its own language and script. Keep numbers, punctuation and spacing as printed; keep Thai vowels and tone marks exactly as written. Output only the text of the line, nothing else.";

    /// <summary>How many times a failed call is tried again.</summary>
    internal const int Retries = 3;

    /// <summary>Detected from the first page when the language was <c>auto</c>; null otherwise.</summary>
    public OcrLanguages.Language Detected { get; private set; }

    /// <summary>A Typhoon reading was chosen, but the language on the page cannot use it, so the lines were read without it.</summary>
    public bool TyphoonSkipped { get; private set; }

    /// <summary>Detection returned a name but could not check it against the other script (no AI key). The error screen says this instead of claiming a certainty.</summary>
    public bool DetectedWeakly { get; private set; }

    /// <summary>The rebuilt PDF, or null when stopped or failed.</summary>
    public byte[]? Result { get; private set; }

    /// <summary>The model the lines were sent to. Empty when no lines were sent.</summary>
    public string ModelUsed { get; private set; } = "";

    /// <param name="bytes">The PDF to OCR.</param>
    /// <param name="langs">Tesseract language codes.</param>
    /// <param name="useAi">Whether the AI step may run; it runs only when the AI is configured.</param>
    public OcrProgressDialog(byte[] bytes, string langs, bool useAi = false)
    {
        InitializeComponent();
        _bytes      = bytes;
        _langs      = langs;
        _useAi      = useAi;
        Loaded     += OnLoaded;
    }

    /// <param name="bytes">The PDF to OCR.</param>
    /// <param name="typhoon">see <see cref="PaddleOcrService.TyphoonUse"/> — the choice made before work begins.</param>
    public OcrProgressDialog(byte[] bytes, PaddleOcrService.TyphoonUse typhoon)
        : this(bytes, "auto", typhoon) { }

    /// <param name="language">Name or code, chosen on the add-text-layer screen.</param>
    public OcrProgressDialog(byte[] bytes, string language, PaddleOcrService.TyphoonUse typhoon)
    {
        InitializeComponent();
        _bytes    = bytes;
        _langs    = "";
        _local    = true;
        _language = language;
        _typhoon  = typhoon;
        Loaded   += OnLoaded;
    }

    /// <summary>True for the local run, where the language decides between PaddleOCR and Tesseract.</summary>
    private readonly bool _local;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_local) { await RunLocal(); return; }

        int pages;
        try   { pages = OcrService.PageCount(_bytes); }
        catch { pages = 0; }
        // At least 1, so a page count that failed (0) still gives the bar a valid range.
        Bar.Maximum = Math.Max(1, pages);
        var ui = Dispatcher;

        void ShowPage(string key, int i, int total) => ui.Invoke(() =>
        {
            Bar.Maximum      = total;
            Bar.Value        = i;
            PageText.Text    = string.Format(Loc.Instance[key], i, total);
            // Guards against a total of 0. Page 3 of 12 shows 25%.
            PercentText.Text = $"{(int)(i * 100.0 / Math.Max(1, total))}%";
        });

        try
        {
                // ThaiOcrLayer.Proofreader runs on the worker, between pages. On the UI thread a
                // long model call would freeze the progress window.
                bool typhoon = _useAi && WantsTyphoon && TyphoonOcrService.IsConfigured;
                bool proofread = _useAi && !typhoon && AiService.IsConfigured;
                // A Typhoon run also goes through the proofreader slot. The last flag passed to
                // MakeSearchable tells the two apart.
                proofread = typhoon || proofread;
                ModelUsed = typhoon ? TyphoonOcrService.Model
                          : proofread ? AiService.ResolveModel()
                          : "";
                // The heading still says "reading the lines" on a checking run, which is
                // the common case and leads people to expect a wait that is not there.
                if (proofread)
                    HeaderText.Text = Loc.Instance["ocr.aitidy"];

                // Runs off the UI thread. Progress comes back through Dispatcher.Invoke in
                // ShowPage.
                Result = await System.Threading.Tasks.Task.Run(() => OcrService.MakeSearchable(
                    _bytes, _langs,
                    (i, total) => ShowPage("ocr.page", i, total),
                    _cts.Token,
                    proofread
                        ? (typhoon
                            ? (ThaiOcrLayer.Proofreader)ReadWithTyphoon
                            : Proofread)
                        : null,
                    proofread
                        ? (i, total) => ShowPage("ocr.aipage", i, total)
                        : null,
                    typhoon));

            // Failures are counted on the worker, and are read only after the await has finished.
            ReportProofreadFailures();
            DialogClose.Finish(this, true);
        }
        catch (OperationCanceledException)
        {
            Result = null;
            DialogClose.Finish(this, false);
        }
        catch (Exception ex)
        {
            Result = null;
            SoldadexDialog.Error(Loc.Instance["rb.ocr"], $"OCR failed:\n\n{ex.Message}");
            DialogClose.Finish(this, false);
        }
        finally
        {
            // A Finish call may already have closed the window. This closes it only if it is still
            // loaded.
            if (IsLoaded) Close();
        }
    }

    /// <summary>Builds the searchable text layer with PaddleOCR, or with Tesseract for languages PaddleOCR does not cover.</summary>
    private async System.Threading.Tasks.Task RunLocal()
    {
        // This belongs to the outer try so it is disposed on every path, including the early
        // returns after Fail.
        var ai = AiService.Use(AppSettings.Current.AiFor(AppSettings.Current.AiProfileForOcr));
        try
        {
            var ui = Dispatcher;

            try
            {
                var catalog = OcrLanguages.Find(_language);
                string? recogniser = catalog.Paddle;
                string? tesseract  = catalog.Tesseract;

                // Auto fetches the PaddleOCR models first, then detects the language from the first page.
                if (catalog.Key == "auto")
                {
                    // A cancel is rethrown so the outer handler treats it as a stop without an
                    // error box. Any other download failure ends the run here.
                    try   { await PaddleOcrService.DownloadAsync(Progress(ui, "ocr.model.dl"), _cts.Token); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Fail(string.Format(Loc.Instance["ocr.model.failed"], ex.Message)); return; }

                    // Only the first page (index 0) is rendered for detection.
                    byte[] renderedPage = await System.Threading.Tasks.Task.Run(
                        () => OcrService.RenderPagePng(_bytes, 0), _cts.Token);

                    // With no AI configured, ask is null and detection relies on the offline path
                    // alone.
                    Func<byte[], System.Threading.Tasks.Task<string?>>? ask =
                        AiService.IsConfigured ? async png =>
                        {
                            try
                            {
                                string ans = await AiService.ReadImageAsync(png, OcrLanguages.NamePrompt,
                                    _cts.Token);
                                return ans;                             // parsed by DetectLanguage
                            }
                            catch (OperationCanceledException) { throw; }
                            catch { return null; }                      // the offline tree decides
                        } : null;
                    var found = await PaddleOcrService.DetectLanguageAsync(
                        renderedPage, 300,
                        (key, arg) =>
                            ui.Invoke(new Func<string>(() => PageText.Text = string.Format(Loc.Instance[key], arg.Length == 0 ? "" : OcrLanguages.Name(arg)))),
                        ask,
                        Progress(ui, "ocr.model.dl"),      // first run only
                        _cts.Token);
                    // No language could be settled on. The message differs depending on whether an
                    // AI was available to ask.
                    if (found is null) { Fail(Loc.Instance[AiService.IsConfigured ? "ocr.lang.unsure" : "ocr.lang.unsure.noai"]); return; }

                    // Detected is set only on the auto path, so it stays null when a language was
                    // chosen.
                    Detected = found.Language;
                    recogniser = found.Language.Paddle;
                    tesseract  = found.Language.Tesseract;
                    // true when no AI key ran or when the answer comes from the built-in word list only.
                    DetectedWeakly = found.Weak;
                }

                // Languages PaddleOCR does not cover go through Tesseract.
                if (tesseract is not null)
                {
                    // Lines are only reread on the PaddleOCR run, so a chosen reader is dropped here.
                    if (_typhoon != PaddleOcrService.TyphoonUse.None) TyphoonSkipped = true;

                    // The Tesseract data for the language is fetched only when it is not installed
                    // already.
                    if (!OcrService.AvailableLanguages().Contains(tesseract))
                    {
                        PageText.Text = string.Format(Loc.Instance["ocr.lang.dl"], OcrService.FriendlyName(tesseract));
                        try   { await OcrService.DownloadLanguageAsync(tesseract); }
                        catch (Exception ex) { Fail(string.Format(Loc.Instance["ocr.model.failed"], ex.Message)); return; }
                    }

                    byte[] read = await System.Threading.Tasks.Task.Run(() => OcrService.MakeSearchable(
                        _bytes, tesseract,
                        (i, n) => ui.Invoke(() =>
                        {
                            Bar.Maximum      = n;
                            Bar.Value        = i;
                            PageText.Text    = string.Format(Loc.Instance["ocr.page"], i, n);
                            PercentText.Text = $"{(int)(i * 100.0 / Math.Max(1, n))}%";
                        }),
                        _cts.Token, null, null, false), _cts.Token);

                    Result = read;
                    DialogClose.Finish(this, true);
                    return;
                }

                // PaddleOCR covers this script. Only the recogniser for this script is fetched.
                if (recogniser is null) recogniser = "th";
                var use = _typhoon;
                // Typhoon readings apply only to the "th" and "latin" recognisers. For other
                // scripts, the Assist, All and Local choices are dropped below. Chat is not
                // in that list, so it is kept.
                bool needsThai = recogniser == "th" || recogniser == "latin";
                if (!needsThai && use is PaddleOcrService.TyphoonUse.All
                                      or PaddleOcrService.TyphoonUse.Assist
                                      or PaddleOcrService.TyphoonUse.Local)
                {
                    TyphoonSkipped = true;
                    use = PaddleOcrService.TyphoonUse.None;
                }
                bool here = use == PaddleOcrService.TyphoonUse.Local;
                // Chat needs a configured AI, and Assist/All (read on the Typhoon server) need Typhoon configured.
                // Otherwise asks stays false and the lines keep the local reading.
                bool chat = use == PaddleOcrService.TyphoonUse.Chat && AiService.IsConfigured;
                bool asks =
                    here || chat ||
                    ((use == PaddleOcrService.TyphoonUse.All
                      || use == PaddleOcrService.TyphoonUse.Assist) && TyphoonOcrService.IsConfigured);

                HeaderText.Text    = Loc.Instance[here ? "ocr.header.tlocal"
                                           : chat        ? "ocr.header.chat"
                                           : asks        ? "ocr.header.typhoon"
                                                          : "ocr.header.local"];
                // A local Typhoon run records no model name.
                ModelUsed          = chat               ? AiService.ResolveModel()
                                   : asks && !here ? TyphoonOcrService.Model
                                   : "";
                try
                {
                    // Only the recogniser for this script is downloaded, and only when it is
                    // missing.
                    if (!PaddleOcrService.IsAvailableFor(recogniser))
                        await PaddleOcrService.DownloadAsync(new[] { recogniser }, Progress(ui, "ocr.model.dl"), _cts.Token);

                    // The local Typhoon model is fetched once and prepared before the read starts.
                    if (here)
                    {
                        void PutLocalNote()
                        {
                            // The elapsed-seconds count starts here rather than at window open.
                            _localStartedAt = DateTime.UtcNow;
                            ui.Invoke(new Func<string>(() =>
                                PageText.Text = Loc.Instance["ocr.tlocal.start"]));
                        }

                        // While the model starts up, the status line shows how long it has been
                        // waiting, with the latest line of start-up output.
                        await LocalTyphoonService.PrepareAsync(
                            Progress(ui, "ocr.tlocal.dl"), PutLocalNote, _cts.Token,
                            line => ui.Invoke(new Func<string>(() =>
                                PageText.Text = LocalStartingText(line))));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Without this a dead connection reads like a finished run: the main label goes
                    // back to "Idle" and nothing answers the button, which made review call the app hung.
                    Fail(string.Format(Loc.Instance[here ? "ocr.tlocal.failed" : "ocr.model.failed"], ex.Message));
                    return;
                }

                byte[] done = await System.Threading.Tasks.Task.Run(() => PaddleOcrService.MakeSearchable(
                    _bytes,
                    asks ? use : PaddleOcrService.TyphoonUse.None,
                    asks ? (PaddleOcrService.LineReader)AskTyphoon : null,
                    p => ui.Invoke(() => ShowLocal(p)),
                    _cts.Token, recogniser));

            Result = done;

            // Without this, lines that could not be confirmed go back as the local reading the
            // page already had, which looks like nothing was done.
            if (_proofreadFailed > 0)
                SoldadexDialog.Warn(Loc.Instance["ocr.ai.failed.title"], string.Format(Loc.Instance["ocr.typhoon.failed"], _proofreadFailed, _proofreadError ?? "", _typhoonAsked));
            DialogClose.Finish(this, true);
            }
            catch (OperationCanceledException)
            {
                Result = null;
                DialogClose.Finish(this, false);
            }
            catch (Exception ex)
            {
                Result = null;
                SoldadexDialog.Error(Loc.Instance["rb.ocr"], $"OCR failed:\n\n{ex.Message}");
                DialogClose.Finish(this, false);
            }
            finally
            {
                if (IsLoaded) Close();
            }
        }
        finally { ai?.Dispose(); }
    }

    /// <summary>Download progress in megabytes, shown on the UI thread.</summary>
    private Action<long, long> Progress(System.Windows.Threading.Dispatcher ui, string key) =>
        (done, total) => ui.Invoke(() =>
        {
            // Download progress uses a 0–100 scale, replacing the page scale until the pages
            // report again.
            Bar.Maximum      = 100;
            // An unknown total (0 or less) leaves the bar at 0 rather than dividing by zero.
            Bar.Value        = total > 0 ? done * 100.0 / total : 0;
            // Shifting by 20 turns bytes into whole mebibytes. 5,242,880 bytes shows as 5.
            PageText.Text    = string.Format(Loc.Instance[key], done >> 20, total >> 20);
            PercentText.Text = $"{(int)Bar.Value}%";
        });

    /// <summary>Shows an error, clears Result and closes this window.</summary>
    private void Fail(string message)
    {
        SoldadexDialog.Error(Loc.Instance["rb.ocr"], message);
        Result = null;
        DialogClose.Finish(this, false);
    }


    /// <summary>Shows where the PaddleOCR run is, with a time estimate while lines are being reread.</summary>
    private void ShowLocal(PaddleOcrService.Progress p)
    {
        Bar.Maximum = Math.Max(1, p.Pages);
        // Fraction of the current page's lines reread so far. With no rereading, a page counts as
        // whole.
        double within = p.TyphoonTotal > 0 ? (double)p.TyphoonDone / p.TyphoonTotal : 1.0;
        // The bar runs in pages. Page 3 of 5 with 4 of 8 lines done shows 2 + 0.5 = 2.5 out of 5,
        // which is 50%.
        Bar.Value = Math.Max(0, p.Page - 1) + within;
        if (p.TyphoonTotal > 0)
        {
            // Local and chat readings use the measured time per line. The hosted reader is limited
            // by the pacing gap instead.
            double perLine = _typhoon == PaddleOcrService.TyphoonUse.Local || _typhoon == PaddleOcrService.TyphoonUse.Chat
                ? _lineSeconds
                : FreeTierGap.TotalSeconds;
            double left = (p.TyphoonTotal - p.TyphoonDone) * perLine;
            // Switches to minutes from 90 s onward and rounds up. 100 s shows 2 min, while 89 s
            // stays 89 sec.
            string eta = left >= 90
                ? string.Format(Loc.Instance["time.min"], (int)Math.Ceiling(left / 60))
                : string.Format(Loc.Instance["time.sec"], (int)Math.Ceiling(left));
            PageText.Text = string.Format(Loc.Instance["ocr.typhoon.line"], p.Page, p.Pages, p.TyphoonDone, p.TyphoonTotal, eta);
        }
        else
        {
            PageText.Text = string.Format(Loc.Instance["ocr.local.page"], p.Page, p.Pages);
        }
        // Kept so a retry countdown can append its note to this text and later restore it.
        _lastLine = PageText.Text;
        PercentText.Text   = $"{(int)(Bar.Value * 100.0 / Bar.Maximum)}%";
    }

    // Spacing between calls to the hosted reader, so its per-minute limit is not hit.
    internal static readonly System.TimeSpan FreeTierGap = System.TimeSpan.FromSeconds(60.0 / 18.0);
    static System.DateTime _lastAsk = System.DateTime.MinValue;
    static readonly object PaceGate = new();

    /// <summary>Waits until the next call to the hosted reader is due. A local endpoint is not paced.</summary>
    static void Pace(System.Threading.CancellationToken ct)
    {
        if (TyphoonOcrService.IsLocalEndpoint) return;

        TimeSpan wait;
        lock (PaceGate)
        {
            // Reserves the next free slot under the lock, so calls from several threads line up
            // one gap apart. The gap is 60/18 ≈ 3.33 s, which keeps it to at most 18 calls a
            // minute. When the last slot is already past, the slot is set to now and there is no
            // wait.
            DateTime next = _lastAsk + FreeTierGap;
            wait = next - DateTime.UtcNow;
            _lastAsk = wait > TimeSpan.Zero ? next : DateTime.UtcNow;
        }
        // Waits outside the lock, so another caller can reserve the slot after this one meanwhile.
        // A cancel wakes the wait early, and the throw below stops the call.
        if (wait > TimeSpan.Zero) ct.WaitHandle.WaitOne(wait);
        ct.ThrowIfCancellationRequested();
    }

    // AskTyphoon is called once per line, from the worker thread.
    string? AskTyphoon(int page, byte[] crop)
    {
        _typhoonAsked++;

        // The loop has no bound of its own. It ends only by returning a reading, by RetryPlan
        // returning null, or by a cancel.
        for (int i = 0; ; i++)
        {
            try
            {
                if (_typhoon == PaddleOcrService.TyphoonUse.Local
                    || _typhoon == PaddleOcrService.TyphoonUse.Chat)
                {
                    var started = System.Diagnostics.Stopwatch.StartNew();
                    string read = _typhoon == PaddleOcrService.TyphoonUse.Local
                                  && !TyphoonSkipped
                        ? LocalTyphoonService.ReadLineAsync(crop, _cts.Token).GetAwaiter().GetResult()
                        : AiService.ReadImageAsync(crop, LinePrompt, _cts.Token).GetAwaiter().GetResult();
                    // Moving average weighted 0.7 old and 0.3 new. Starting from 2.0 s, a 4 s line
                    // gives 0.7·2 + 0.3·4 = 2.6 s.
                    _lineSeconds = 0.7 * _lineSeconds + 0.3 * started.Elapsed.TotalSeconds;
                    return read;
                }

                // Only the hosted reader is paced. The local and chat branches above return before
                // reaching this.
                Pace(_cts.Token);
                return TyphoonOcrService.ReadPageAsync(crop, _cts.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                var plan = RetryPlan(ex, i);
                // A line that still fails is counted, and null is returned so the reader keeps the
                // line's local text.
                if (plan is null) { Failed(page, ex, ""); return null; }

                // Passes i + 1 so the note shows attempts from 1 up to Retries.
                WaitAndSay(plan.Value.key, i + 1, plan.Value.seconds);
            }
        }
    }

    /// <summary>Counts the wait down under the counter line, a second at a time, so a cancel press still lands on time.</summary>
    void WaitAndSay(string key, int attempt, int seconds)
    {
        for (int s = seconds; s > 0; s--)
        {
            var left = s;
            Dispatcher.Invoke(new Func<string>(() => PageText.Text = _lastLine + "\n" + string.Format(Loc.Instance[key], attempt, left, Retries)));
            // WaitOne returns true once cancelled, which breaks the countdown within a second of a
            // Stop press.
            if (_cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1))) break;
        }
        _cts.Token.ThrowIfCancellationRequested();
        // Puts the counter line back without the waiting note, so notes don't stack on the next
        // retry.
        Dispatcher.Invoke(new Func<string>(() => PageText.Text = _lastLine));
    }

    /// <summary>Whether the proofreading setting asks for Typhoon.</summary>
    static bool WantsTyphoon => string.Equals(AppSettings.Current.ThaiOcrProofreader, "typhoon", StringComparison.OrdinalIgnoreCase);

    /// <summary>How many lines could not be confirmed, and the first error. Counted on the worker thread, read once after it finishes, the same way Result is.</summary>
    int _proofreadFailed;
    string? _proofreadError;

    /// <summary>How many lines went to the line reader, counted here.</summary>
    int _typhoonAsked;

    /// <summary>Measured on real lines rather than assumed. Starts at the figure the estimate used before it measured anything.</summary>
    double _lineSeconds = 2.0;

    /// <summary>The counter line, without any waiting note appended, so a retry that has collected a second note can put that note back instead of stacking a third.</summary>
    string _lastLine = "";

    /// <summary>Starts at the moment the note is first sent rather than the window opening, because most of a window's life is spent fetching and checking the model, and counting that would say the read was going when nothing had begun.</summary>
    DateTime _localStartedAt = DateTime.UtcNow;

    /// <summary>Returns null when the caller should give up.</summary>
    internal static (string key, int seconds)? RetryPlan(Exception ex, int attempt)
    {
        // Attempts count from 0. Attempts 0, 1 and 2 can be retried, and attempt 3 gives up, so a
        // line gets at most four tries.
        if (attempt >= Retries) return null;
        // A quota refusal backs off in steps of 15 s: 15, 30, then 45 seconds.
        if (ex is HttpRequestException h && h.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return ("ocr.retry.quota", 15 * (attempt + 1));
        // Any other status below 500 gives up straight away, and 429 never reaches this check.
        // Server errors (500 and up) fall through to the network retry.
        if (ex is HttpRequestException h2 && h2.StatusCode is { } s && (int)s < 500)
            return null;   // the request itself is at fault and sending it again cannot fix it
        // Network retries double the wait each time: 5 << 0 = 5 s, then 10 s, then 20 s. A timeout
        // surfaces as OperationCanceledException without our token being cancelled, so it is
        // retried here.
        if (ex is HttpRequestException or OperationCanceledException or IOException)
            return ("ocr.retry.net", 5 << attempt);
        return null;
    }

    /// <summary>Counts a failed reading, keeps the first error, and returns the text to keep in its place.</summary>
    string Failed(int page, Exception ex, string text)
    {
        // Counts every failure but keeps only the first message. Later ones don't overwrite it.
        _proofreadFailed++;
        _proofreadError ??= ex.Message;
        // Returns the passed text, so the caller keeps the engine's reading in place of the failed
        // one.
        return text;
    }

    string Proofread(int page, string text)
    {
        // Cancellation propagates. Any other failure keeps the page's text unchanged.
        try   { return AiService.ProofreadThaiPageAsync(text, _cts.Token).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return Failed(page, ex, text); }
    }

    // Reads the whole page image again with Typhoon, keeping the engine's text when nothing comes back.
    string ReadWithTyphoon(int page, string text)
    {
        try
        {
            // Renders the page again and reads the whole image. A blank answer keeps the engine's
            // text.
            string read = TyphoonOcrService.ReadPageAsync(OcrService.RenderPagePng(_bytes, page), _cts.Token).GetAwaiter().GetResult();
            return string.IsNullOrWhiteSpace(read) ? text : read;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return Failed(page, ex, text); }
    }

    void ReportProofreadFailures()
    {
        // Nothing is shown when every page was read.
        if (_proofreadFailed == 0) return;
        SoldadexDialog.Warn(
            Loc.Instance["ocr.ai.failed.title"],
            string.Format(Loc.Instance["ocr.ai.failed"], _proofreadFailed, _proofreadError ?? ""));
    }

    /// <summary>The waiting note while the local model starts, with the latest start-up line when it is short enough to show.</summary>
    string LocalStartingText(string? line)
    {
        // Whole seconds since PutLocalNote ran, not since the window opened.
        int seconds = (int)(DateTime.UtcNow - _localStartedAt).TotalSeconds;
        string waiting = string.Format(Loc.Instance["ocr.tlocal.waiting"], seconds);
        line = line?.Trim();
        // Start-up lines that are empty or longer than 90 characters are left off, and only the
        // wait is shown.
        if (string.IsNullOrEmpty(line) || line.Length > 90) return waiting;
        return waiting + "  ·  " + line;
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Cancels first, then disables the button so a second press can't queue another stop.
        _cts.Cancel();
        StopButton.IsEnabled = false;
        PageText.Text  = Loc.Instance["ocr.stopping"];
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape stops only while Stop is still enabled. After that it passes to the base handler.
        if (e.Key == Key.Escape && StopButton.IsEnabled)
        {
            Stop_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing also cancels, so any work still running stops before the token source is
        // disposed.
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
    }
}
