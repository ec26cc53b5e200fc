/*
 * Declares the option enumerations shared by the services and one static class of seller contact
 * constants; there is no logic, only named choices that other code switches on or stores.
 */
namespace TorbeNor.Services;

/// <summary>Which side(s) of a card.</summary>
public enum CardSides { Front, Back, Both }

public enum ContentShapeKind { Rectangle, Ellipse, Line }

public enum DocKind { Card, Book, Sheet, Set }

public enum ExtractCopy { Copy, Flatten, None }

public enum ExtractScope { All, Related, None }

public enum FrameLine { Solid, Dash, Dot }

public enum HideStyle { Black, Blur, Mosaic }

public enum MailVia { Program, Copy }

public enum NewFieldKind { Text, CheckBox, RadioButton, ComboBox, ListBox, PushButton, Signature, Date, Image }

public enum OfficeEngine { MsOffice, LibreOffice }

public enum OfficeKind { Word, Excel, PowerPoint }

public enum PageKind { Empty, Scan, Digital, ScannedText }

public enum PdfStampFieldKind { Fixed, Text, Date, AutoDate, AutoName, Tick, Check, Radio }

public enum PenStyle { Plain, Fountain, Weighted, Pressure }

public enum PictureMode { Colour, Grey, BlackAndWhite }

/// <summary>
/// Lists thirteen features, one member each; nothing in this file links them to the Tier values.
/// </summary>
public enum ProFeature
{
    Ocr,
    Sign,
    Redact,
    Ai,
    WatermarkPro,
    PageStamp,
    BookScanExport,
    PageShape,
    FormDataMerge,
    Batch,
    WordExport,
    ExcelExport,
    PowerPointExport,
}

public enum ReaderSpread { Spread, SinglePage }

public enum ReadingDirection { LeftToRight, RightToLeft }

/// <summary>
/// NotChecked is listed first, so it is the value a new field or default(RevocationState) starts
/// with.
/// </summary>
public enum RevocationState { NotChecked, Good, Revoked, Checking, Unreachable }

public enum RouteMailKind { Next, Approved, SendBack, Plain }

public enum ScanColour { Colour, Grey, BlackAndWhite }

/// <summary>
/// These are compile-time constants, so their values are copied into every assembly that reads
/// them, and changing one means rebuilding those callers too.
/// </summary>
public static class SellerInfo
{
    public const string Name = "Nara Sample";
    public const string NameTh = "นารา ตัวอย่าง";
    public const string CommercialRegistration = "";
    public const string Website = "https://seller.example";
    public const string PrivacyUrl = "https://seller.example/privacy";
    public const string ManualUrl = "https://seller.example/manual";
    public const string SupportEmail = "support@seller.example";
    public const string SalesEmail = "hello@seller.example";
    public const string PrivacyEmail = "privacy@seller.example";
}

/// <summary>
/// None is member zero, so an unset licence status reads as None rather than Invalid.
/// </summary>
public enum SiteLicenseStatus { None, Active, NeedsDomainCheck, Revoked, Expired, NotThisDomain, Invalid }

public enum SnapKind { ShapePoint, NewPoint, LineEnd, LineAlong }

public enum StampAlign { Left, Center, Right }

public enum StampKind { Header, Footer, PageNumber }

public enum SummaryGroup { Page, Type, Author, Date, Colour }
public enum SummaryLayout { CommentsOnly, WithPages }

public enum TextAlign { Left, Center, Right, Justify, JustifyAll, ThaiDistributed }

/// <summary>
/// Members are numbered in ascending order of access, so comparisons such as tier &gt;=
/// Tier.Standard hold by their order; default(Tier) is None.
/// </summary>
public enum Tier { None, Free, Standard, Professional }

public enum TiffColour { Colour, Grey, BlackWhite }

/// <summary>
/// Lzw is listed first, so an unset compression setting means Lzw.
/// </summary>
public enum TiffCompression { Lzw, None, PackBits, Deflate, Ccitt4 }

public enum UpdateOutcome { Available, UpToDate, Skipped, CouldNotCheck }

public enum WordRole { Body, Heading1, Heading2, Heading3, ListItem }
