using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>
/// One page of an open document: where it stands, its size in base units (1/96 inch), its
/// comments, and its picture at the document's zoom and as a thumbnail, drawn when first asked for.
/// </summary>
public sealed class PageViewModel : ObservableObject
{
    internal PageViewModel(DocumentViewModel owner, int index, double baseWidth, double baseHeight)
    {
        Owner = owner;
        _index = index;
        _baseWidth = baseWidth;
        _baseHeight = baseHeight;
    }

    /// <summary>The document the page belongs to.</summary>
    public DocumentViewModel Owner { get; }

    private int _index;
    /// <summary>From 0.</summary>
    public int Index { get => _index; internal set { if (SetProperty(ref _index, value)) OnPropertyChanged(nameof(PageNumber)); } }

    /// <summary>From 1, as the page is called.</summary>
    public int PageNumber => Index + 1;

    private double _baseWidth, _baseHeight;
    public double BaseWidth => _baseWidth;
    public double BaseHeight => _baseHeight;

    /// <summary>Its comments, bottom first.</summary>
    public ObservableCollection<Annotation> Annotations { get; } = [];

    /// <summary>The document's zoom, for the page's size on screen.</summary>
    public double Zoom => Owner.Zoom;

    /// <summary>How far the page is shown moved sideways from the middle of its row, in screen DIP.</summary>
    public double ScreenSlideX { get; set; }

    private Rect _stampEdge = Rect.Empty;
    /// <summary>On a page designing a stamp: the box the stamp will take; empty when nothing is on it.</summary>
    public Rect StampEdge { get => _stampEdge; set => SetProperty(ref _stampEdge, value); }

    private PageBadges _badges;
    /// <summary>What its thumbnail marks: the page's kind (text, picture, scan with text), and whether it holds form fields, a signature or comments.</summary>
    public PageBadges Badges { get => _badges; internal set => SetProperty(ref _badges, value); }

    /// <summary>The run of page text at a point in base units; null where there is none.</summary>
    public PdfTextRun? TextRunAt(Point basePoint) => Owner.Renderer.GetTextRunAt(Index, basePoint);

    private ImageSource? _image, _thumbnail;
    internal double ImageZoom { get; private set; }
    internal int ImageVersion { get; private set; } = -1;
    internal int ThumbVersion { get; private set; } = -1;

    /// <summary>The page drawn at the zoom; asking for it draws it when it is missing or out of date (the last picture shows meanwhile).</summary>
    public ImageSource? Image
    {
        get
        {
            Owner.WantImage(this, false);
            return _image;
        }
    }

    /// <summary>The page drawn small, for the thumbnails; drawn when first asked for.</summary>
    public ImageSource? Thumbnail
    {
        get
        {
            Owner.WantImage(this, true);
            return _thumbnail;
        }
    }

    internal void SetImage(ImageSource image, double zoom, int version)
    {
        _image = image;
        ImageZoom = zoom;
        ImageVersion = version;
        OnPropertyChanged(nameof(Image));
    }

    internal void SetThumbnail(ImageSource image, int version)
    {
        _thumbnail = image;
        ThumbVersion = version;
        OnPropertyChanged(nameof(Thumbnail));
    }

    /// <summary>The zoom changed: the page's size and picture follow.</summary>
    internal void ZoomChanged()
    {
        OnPropertyChanged(nameof(Zoom));
        OnPropertyChanged(nameof(Image));
    }

    /// <summary>What the document shows changed: the pictures shown are out of date.</summary>
    internal void DisplayChanged()
    {
        OnPropertyChanged(nameof(Image));
        OnPropertyChanged(nameof(Thumbnail));
    }

    /// <summary>The page's content changed size.</summary>
    internal void Resize(double baseWidth, double baseHeight)
    {
        if (SetProperty(ref _baseWidth, baseWidth, nameof(BaseWidth)) | SetProperty(ref _baseHeight, baseHeight, nameof(BaseHeight)))
            DisplayChanged();
    }
}
