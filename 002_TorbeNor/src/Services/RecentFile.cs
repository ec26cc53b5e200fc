using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Views;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

public sealed class RecentFile : ObservableObject
{
    private bool _pinned;
    private ImageSource? _thumbnail;
    private RecentFacts? _facts;

    public RecentFile(string path, bool pinned = false, int visits = 0, DateTime lastVisit = default)
    {
        Path = path;
        _pinned = pinned;
        VisitCount = visits;
        LastVisit = lastVisit;
    }

    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public string Directory => System.IO.Path.GetDirectoryName(Path) ?? string.Empty;
    public bool Exists => File.Exists(Path);

    public int VisitCount { get; set; }
    public DateTime LastVisit { get; set; }

    public bool IsPinned
    {
        get => _pinned;
        set => SetProperty(ref _pinned, value);
    }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // HasThumbnail is raised only when the thumbnail actually changed.
            if (!SetProperty(ref _thumbnail, value))
            {
                return;
            }

            OnPropertyChanged("HasThumbnail");
        }
    }

    public bool HasThumbnail => _thumbnail is not null;

    /// <summary>Set when a thumbnail job for this row was queued, so a row that found no PDF is not retried forever.</summary>
    public bool ThumbnailRequested { get; set; }

    /// <summary>What the row shows after the name: pages, paper, signed, form. Set later than the row, the way the thumbnail arrives.</summary>
    public RecentFacts? Facts
    {
        get => _facts;
        set
        {
            // Every property derived from the facts is raised here, since none of them has its own
            // setter.
            if (!SetProperty(ref _facts, value))
            {
                return;
            }

            OnPropertyChanged("HasFacts");
            OnPropertyChanged("PaperText");
            OnPropertyChanged("HasPaper");
            OnPropertyChanged("PagesText");
            OnPropertyChanged("FactsLine");
            OnPropertyChanged("IsSigned");
            OnPropertyChanged("HasForm");
        }
    }

    public bool HasFacts => _facts is not null;
    public string PaperText => _facts?.Paper ?? "";
    public bool HasPaper => PaperText.Length > 0;

    public string PagesText => _facts?.Pages is { } pages ? RecentFacts.PagesText(pages) : "";

    /// <summary>The middle column as one line: paper plus pages, or pages alone when no paper is known.</summary>
    public string FactsLine => HasPaper ? PaperText + " · " + PagesText : PagesText;

    public bool IsSigned => _facts?.Signed ?? false;
    public bool HasForm => _facts?.Form ?? false;

    /// <summary>
    /// The pages text is localized, so it must be re-read when the language changes.
    /// </summary>
    public void RefreshLanguage()
    {
        OnPropertyChanged("PagesText");
        OnPropertyChanged("FactsLine");
    }

    /// <summary>Case-insensitive match on name or folder, every word of the query searched separately;
    /// all words must be found in one or the other.</summary>
    public bool Matches(string query) => RecentFilesStore.Matches(Path, query);

    /// <summary>Size of the file for the details pane, read from disk on each access so a file rewritten in place is not shown stale.</summary>
    public string SizeText
    {
        get
        {
            try
            {
                var fi = new FileInfo(Path);
                if (!fi.Exists)
                {
                    return "—";
                }
                // Shows MB from one mebibyte up, KB below: 1,572,864 bytes reads "1.50 MB
                // (1,572,864 bytes)".
                double mb = fi.Length / (1024.0 * 1024.0);
                string human = mb >= 1.0 ? $"{mb:0.00} MB" : $"{fi.Length / 1024.0:0.0} KB";
                return $"{human} ({fi.Length:N0} bytes)";
            }
            catch
            {
                return "—";
            }
        }
    }

    public string WriteTimeText
    {
        get
        {
            try
            {
                var fi = new FileInfo(Path);
                return fi.Exists ? fi.LastWriteTime.ToString("g") : "—";
            }
            catch
            {
                return "—";
            }
        }
    }

    /// <summary>When the file was last visited - '—' for never.</summary>
    public string VisitTimeText => LastVisit == default ? "—" : LastVisit.ToString("g");

    /// <summary>How often it was opened, '—' for never.</summary>
    public string VisitsText => VisitCount > 0 ? VisitCount.ToString() : "—";

    private string _infoTitle = "…";
    private string _infoSubject = "…";
    private string _infoAuthor = "…";
    private string _infoKeywords = "…";
    private string _infoProducer = "…";
    private string _infoCreator = "…";
    private string _infoVersion = "…";
    private string _infoForm = "…";
    private string _infoPages = "…";

    /// <summary>The PDF's own metadata - title, subject, author, keywords, producer, creator - and its version, form and page count. Read in the background once, when the pane first asks for it.</summary>
    public string InfoTitle { get => _infoTitle; private set => SetProperty(ref _infoTitle, value); }
    public string InfoSubject { get => _infoSubject; private set => SetProperty(ref _infoSubject, value); }
    public string InfoAuthor { get => _infoAuthor; private set => SetProperty(ref _infoAuthor, value); }
    public string InfoKeywords { get => _infoKeywords; private set => SetProperty(ref _infoKeywords, value); }
    /// <summary>What wrote the file.</summary>
    public string InfoProducer { get => _infoProducer; private set => SetProperty(ref _infoProducer, value); }
    public string InfoCreator { get => _infoCreator; private set => SetProperty(ref _infoCreator, value); }
    public string InfoVersion { get => _infoVersion; private set => SetProperty(ref _infoVersion, value); }
    public string InfoForm { get => _infoForm; private set => SetProperty(ref _infoForm, value); }
    public string InfoPages { get => _infoPages; private set => SetProperty(ref _infoPages, value); }

    private bool _infoRequested;
    /// <summary>
    /// Runs on the UI thread; the flag keeps repeat calls from starting more reads, and is never
    /// reset, so a failed read is not retried.
    /// </summary>
    public void EnsureInfo()
    {
        if (_infoRequested)
        {
            return;
        }

        _infoRequested = true;
        string path = Path;
        Task.Run(() =>
        {
            string title = "—", subject = "—", author = "—", keywords = "—";
            string producer = "—", creator = "—", version = "—", form = "—", pages = "—";
            try
            {
                // Import mode opens the file for reading only; an encrypted or unreadable file
                // lands in the catch.
                using var pdf = PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                title = OrDash(pdf.Info.Title);
                subject = OrDash(pdf.Info.Subject);
                author = OrDash(pdf.Info.Author);
                keywords = OrDash(pdf.Info.Keywords);
                producer = OrDash(pdf.Info.Producer);
                creator = OrDash(pdf.Info.Creator);
                // The version is held as a two-digit number: 17 shows as "1.7".
                version = $"{pdf.Version / 10}.{pdf.Version % 10}";
                form = pdf.Internals.Catalog.Elements.ContainsKey("/AcroForm") ? "Acro-Form" : "—";
                pages = pdf.PageCount.ToString();
            }
            catch
            {
                // On any failure only the title explains it; the other fields stay dashes.
                title = Loc.Instance["ri.protected"];
            }

            // Properties are set back on the UI thread; when the application is shutting down the
            // results are dropped.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                InfoTitle = title;
                InfoSubject = subject;
                InfoAuthor = author;
                InfoKeywords = keywords;
                InfoProducer = producer;
                InfoCreator = creator;
                InfoVersion = version;
                InfoForm = form;
                InfoPages = pages;
                OnPropertyChanged("SizeText");
                OnPropertyChanged("WriteTimeText");
            });
        });
    }

    internal static string OrDash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();
}
