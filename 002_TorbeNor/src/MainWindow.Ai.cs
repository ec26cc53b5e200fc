using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls.Primitives;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Microsoft.Win32;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// The ribbon's OCR and AI commands: the searchable text layer, Markdown export, and the AI panel's
/// summary, questions, translations, extraction and keywords.
/// </summary>
public partial class MainWindow
{
    /// <summary>The document the AI panel's conversation is about.</summary>
    private DocumentViewModel? _aiDoc;

    /// <summary>
    /// Adds a searchable text layer: the OCR dialog's choices, then the progress window's run. The result
    /// opens in a new tab, or takes the document's place when "save as a new file" is off.
    /// </summary>
    private void Ocr_Run(object sender, RoutedEventArgs e)
    {
        try
        {
            var doc = Doc;
            var bytes = doc?.WorkingBytesSnapshot;
            if (doc == null || bytes == null || !ProGate.Require(ProFeature.Ocr, this, Loc.Instance["rb.ocr"])) return;
            var ask = new OcrDialog { Owner = this };
            if (ask.ShowDialog() != true) return;
            var run = new OcrProgressDialog(bytes, ask.LanguageKey, ask.Typhoon) { Owner = this };
            run.ShowDialog();
            if (run.Result is not { } read) return;
            if (ask.SaveAsNewFile)
                _shell.OpenNewFromBytes(read, Loc.Instance["ocr.done"], FileNaming.NameWithSuffix(doc.FilePath, "OCR"));
            else
            {
                doc.ReplaceBytes(read);
                doc.Status = Loc.Instance["ocr.done"];
            }
        }
        // The toggle shows the run only while it lasts.
        finally { if (sender is ToggleButton toggle) toggle.IsChecked = false; }
    }

    /// <summary>
    /// Writes the document as Markdown, page by page, with the reader the OCR settings chose where it is
    /// set up, else the AI model. Notes typed onto a page go to the reader with it; the other comments
    /// follow the page in the file.
    /// </summary>
    private async void Ai_ToMarkdown(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = doc?.WorkingBytesSnapshot;
        if (doc == null || bytes == null || !ProGate.Require(ProFeature.Ai, this, Loc.Instance["md.title"])) return;
        if (MarkdownEngine() is not { } engine)
        {
            SoldadexDialog.Info(Loc.Instance["md.title"], Loc.Instance["ai.notconfigured"]);
            return;
        }
        var save = new SaveFileDialog
        {
            Filter = "Markdown (*.md)|*.md",
            FileName = Path.GetFileNameWithoutExtension(doc.FilePath) + ".md",
        };
        if (save.ShowDialog(this) != true) return;

        var typed = new Dictionary<int, string>();
        var notes = new Dictionary<int, string>();
        for (int i = 0; i < doc.Pages.Count; i++)
        {
            var annotations = doc.Pages[i].Annotations;
            typed[i] = CommentDigest.TypedOnPage(annotations);
            notes[i + 1] = CommentDigest.Markdown(annotations, i + 1, pageAlreadyShows: true);
        }
        var button = sender as UIElement;
        if (button != null) button.IsEnabled = false;
        try
        {
            var pages = await MarkdownExportService.ConvertAsync(bytes, Enumerable.Range(0, doc.Pages.Count).ToList(),
                new Progress<(int Done, int Total)>(p => doc.Status = string.Format(Loc.Instance["md.progress"], p.Done, p.Total)),
                typedOn: typed, engine: engine);
            await File.WriteAllTextAsync(save.FileName, MarkdownExportService.Join(pages, true, notes));
            doc.Status = Loc.Instance["exp.done.title"];
            AfterExport.OfferFile(save.FileName);
        }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["md.title"], ex.Message); }
        finally { if (button != null) button.IsEnabled = true; }
    }

    /// <summary>The reader the OCR settings chose, where it can run; else the AI model; null when none is set up.</summary>
    private static MarkdownExportService.Engine? MarkdownEngine()
    {
        var use = AppSettings.Current.OcrTyphoonUse;
        if (use is "all" or "assist" && TyphoonOcrService.IsConfigured) return MarkdownExportService.Engine.TyphoonCloud;
        if (use == "local" && LocalTyphoonService.IsConfigured) return MarkdownExportService.Engine.TyphoonLocal;
        if (AiService.IsConfigured) return MarkdownExportService.Engine.Chat;
        return TyphoonOcrService.IsConfigured ? MarkdownExportService.Engine.TyphoonCloud : null;
    }

    private void Menu_AiSummary(object sender, RoutedEventArgs e) { if (AiAllowed()) ShowAiPanel().RunSummary(); }

    private void Ai_Ask(object sender, RoutedEventArgs e) { if (AiAllowed()) ShowAiPanel().ChatInput.Focus(); }

    private void Ai_TranslateTh(object sender, RoutedEventArgs e) => AskAi("ai.ask.th");

    private void Ai_TranslateEn(object sender, RoutedEventArgs e) => AskAi("ai.ask.en");

    private void Ai_Extract(object sender, RoutedEventArgs e) => AskAi("ai.ask.extract");

    private void Ai_Keywords(object sender, RoutedEventArgs e) => AskAi("ai.ask.keywords");

    /// <summary>
    /// Translates the selected text, or the page in view when nothing is selected, and shows the translation
    /// in a window of its own, leaving the panel's conversation alone.
    /// </summary>
    private async void Ai_TranslateInPlace(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        if (doc == null || !AiAllowed()) return;
        if (!AiService.IsConfigured)
        {
            SoldadexDialog.Info(Loc.Instance["tab.ai"], Loc.Instance["ai.notconfigured"]);
            return;
        }
        try
        {
            var text = HasTextSelection && !string.IsNullOrWhiteSpace(_copyText) ? _copyText
                : await PdfTextAsync(doc.WorkingBytesSnapshot, doc.CurrentPage - 1, CancellationToken.None);
            if (string.IsNullOrWhiteSpace(text))
            {
                SoldadexDialog.Info(Loc.Instance["tab.ai"], Loc.Instance["msg.noselectable"]);
                return;
            }
            var translated = await AiService.ChatAsync(new[]
            {
                new AiService.ChatMsg("system", "Translate the user's text: Thai into English, any other language into Thai. " +
                    "Keep its line breaks, numbers and names. Output only the translation."),
                new AiService.ChatMsg("user", text),
            });
            new AiResultDialog(Loc.Instance["ai.translate.title"], translated) { Owner = this }.Show();
        }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["tab.ai"], ex.Message); }
    }

    private bool AiAllowed() => Doc != null && ProGate.Require(ProFeature.Ai, this, Loc.Instance["tab.ai"]);

    /// <summary>Puts a canned request to the AI panel, which sends it with the document.</summary>
    private void AskAi(string key) { if (AiAllowed()) ShowAiPanel().AskCanned(Loc.Instance[key]); }

    /// <summary>Shows the AI panel, handing it the document's text with each page's comments; a conversation about another document is cleared.</summary>
    private AiPanel ShowAiPanel()
    {
        if (AiAssistant.DocumentTextProvider is null)
        {
            AiAssistant.DocumentTextProvider = ct => PdfTextAsync(Doc?.WorkingBytesSnapshot, null, ct,
                Doc?.Pages.Select(p => CommentDigest.Plain(p.Annotations, p.PageNumber)).ToList());
            AiAssistant.CloseRequested += (_, _) => AiAssistant.Visibility = Visibility.Collapsed;
        }
        if (!ReferenceEquals(_aiDoc, Doc))
        {
            AiAssistant.ResetForNewDocument();
            _aiDoc = Doc;
        }
        AiAssistant.Visibility = Visibility.Visible;
        return AiAssistant;
    }

    /// <summary>
    /// The text of a PDF's pages, or of the one page given, read under the PDFium lock off the UI
    /// thread; each page followed by its entry of <paramref name="notes"/>, where it has one.
    /// </summary>
    private static Task<string> PdfTextAsync(byte[]? pdf, int? onlyPage, CancellationToken ct, IReadOnlyList<string>? notes = null) =>
        pdf == null ? Task.FromResult("") : Task.Run(() =>
        {
            IDocReader? reader = null;
            try
            {
                lock (PdfRenderService.PdfiumLock)
                {
                    reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
                    var text = new StringBuilder();
                    for (int i = 0; i < reader.GetPageCount(); i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (onlyPage is { } only && i != only) continue;
                        using var page = reader.GetPageReader(i);
                        text.Append(page.GetText()).Append("\n\n");
                        if (notes?.ElementAtOrDefault(i) is { Length: > 0 } said) text.Append(said).Append("\n\n");
                    }
                    return text.ToString().Trim();
                }
            }
            finally { PdfRenderService.Retire(reader); }
        }, ct);
}
