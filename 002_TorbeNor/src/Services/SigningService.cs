/*
 * Signs a PDF, adds a document timestamp, or adds long-term validation data by appending an
 * incremental update after the original bytes, which stay untouched in front of it. Sign reads the
 * trailer, catalog and page tree with regex and text scans over a Latin-1 string, so a string
 * index is also a byte offset. It writes a signature dictionary with a zero-filled /Contents hole
 * and fixed-width /ByteRange slots, plus field, AcroForm, catalog and page edits, and image, form
 * and font objects when the stamp is visible. After XrefSection.Append closes the update, the
 * ByteRange is patched in place, the two ranges are signed with CMS or stamped by an RFC 3161
 * authority, and the hex result fills the hole. AddValidationData can then append a second update
 * that puts certificates in /DSS, and the coordinate helpers convert between top-left display DIPs
 * and PDF user space through the page box and /Rotate.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>Signs a PDF (detached CMS) by patching it as an incremental update. Unsigned bytes pass through unchanged.</summary>
public static class SigningService
{
    /// <summary>Placement of a visible signature stamp (display/DIP coordinates: top-left origin, y down).</summary>
    public sealed record VisiblePlacement(int PageIndex, double X, double Y, double Width, double Height,
        string? SignatureImagePath = null, string? LogoImagePath = null, double LogoOpacity = 0.2,
        double BackgroundOpacity = 0.0, string? Text = null, int SigBgRemoval = 0,
        ElemBox? SigBox = null, ElemBox? LogoBox = null, ElemBox? TextBox = null, SignTextSpec? TextSpec = null,
        int LogoBgRemoval = 0, int SigBgTolerance = 40, int LogoBgTolerance = 40);

    /// <summary>
    /// Signer details: When feeds both /M and the CMS signing time. TsaUrl adds a signature
    /// timestamp, or is the only source of a document timestamp when there is no certificate.
    /// CertifyLevel 1 to 3 makes a certifying DocMDP signature, and any other value leaves an
    /// ordinary approval signature.
    /// </summary>
    public sealed record SignInfo(string? Name, string? Reason, string? Location, string? ContactInfo,
        DateTime When, string? TsaUrl = null, VisiblePlacement? Visible = null, int CertifyLevel = 0,
        bool IntoExistingField = false, bool Ltv = false);

    /// <summary>
    /// Latin-1 maps each byte 0-255 to the char of the same value and back, so binary streams
    /// survive the string round trip and a char index equals a byte offset.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    private const int ReservedBytes = 32768; // ~32 KB for the DER signature (+TSA token)
    /// <summary>
    /// Each DER byte takes two hex digits in /Contents, so the hole between the angle brackets is
    /// 65536 characters long.
    /// </summary>
    private const int HexLen = ReservedBytes * 2;

    // Height/width ratio of the signature appearance; visible rects are aspect-fit to it.
    public const double AppearanceAspect = 0.34;            // h/w

    // Aspect-fit the appearance aspect (AppearanceAspect) to a candidate box's W/H (same coord space); returns (w,h)
    public static (double width, double height) FitAppearance(double boxW, double boxH)
    {
        // A degenerate box returns its own size, with negative sides clamped to zero.
        if (boxW <= 0 || boxH <= 0)
        {
            return (Math.Max(0, boxW), Math.Max(0, boxH));
        }
        // Width first: take the full width and derive the height. For example, a 200x100 box gives
        // h = 68, which fits, so the result is (200, 68).
        double w = boxW, h = boxW * AppearanceAspect;
        // Too tall: pin the height and shrink the width instead. For example, a 300x50 box gives h
        // = 102 > 50, so the result is (50 / 0.34 ≈ 147.06, 50).
        if (h > boxH)
        {
            h = boxH;
            w = boxH / AppearanceAspect;
        }
        return (w, h);
    }

    // Placement is in DIPs (1/96 in); PDF user space is points (1/72 in), so pt = DIP × 0.75.
    private const double DipToPoint = 0.75;

    /// <summary>One display line of the appearance text: its text, left edge and baseline in design
    /// units (y measured down from the top).</summary>
    public readonly record struct TextLine(string Text, double X, double Baseline);

    /// <summary>The appearance text laid out: its lines, family, size, colour (0-255), clockwise
    /// rotation and box, in the 1000-unit-wide design space.</summary>
    public sealed record TextPlan(IReadOnlyList<TextLine> Lines, string Family, double FontSize,
        (byte R, byte G, byte B) Colour, double Rotation, (double X, double Y, double Width, double Height) Box);

    /// <summary>
    /// What draws a visible signature: the editor's <c>SignAppearance</c> (WPF) lays its text out,
    /// rasterises the picture with or without that text, and finds the face a family embeds as.
    /// ตัววาดหน้าตาลายเซ็นที่มองเห็น (ฝั่งโปรแกรมใช้ SignAppearance ของ WPF)
    /// </summary>
    public sealed record Appearance(Func<SignAppearanceSpec, double, TextPlan?> PlanText,
        Func<int, int, SignAppearanceSpec, bool, (int w, int h, byte[] rgb, byte[] alpha)> RenderRgbaSplit,
        Func<string, byte[]?> FaceFor);

    /// <summary>
    /// Adds a document timestamp (RFC 3161, /DocTimeStamp) from <paramref name="tsaUrl"/>: the
    /// authority's token over the file as it stands, as an incremental update.
    /// ประทับเวลาเอกสารจากผู้ให้บริการประทับเวลา
    /// </summary>
    public static byte[] Timestamp(byte[] original, string tsaUrl) =>
        Sign(original, null, new SignInfo(null, null, null, null, DateTime.Now, tsaUrl), null);

    /// <summary>
    /// Builds the whole update as one string appended after the original, then patches that copy in
    /// place. Object numbers, offsets and the ByteRange all depend on the order of the steps below.
    /// A null certificate makes a document timestamp and then requires info.TsaUrl, while a visible
    /// placement requires both a certificate and an appearance.
    /// </summary>
    public static byte[] Sign(byte[] original, X509Certificate2? cert, SignInfo info, Appearance? look)
    {
        string all = Latin1.GetString(original);
        var xref = PdfXref.For(all);
        int startxref = LastInt(all, "startxref");
        // Files with an xref stream hand over their trailer dictionary through PdfXref; otherwise
        // the last classic trailer in the text is read.
        string trailer = xref.TrailerDict.Length > 0 ? xref.TrailerDict : LastTrailer(all);
        int size = DictInt(trailer, "Size");
        int rootNum = RefNum(trailer, "Root");
        string catalog = ObjBody(all, rootNum);
        int pagesNum = RefNum(catalog, "Pages");
        // Page object numbers come back in tree order, so PageIndex counts pages the way a viewer
        // does.
        var pages = CollectPages(all, pagesNum);
        // Page the visible stamp is placed on; the first page when there is none.
        int pageIndex = Math.Clamp(info.Visible?.PageIndex ?? 0, 0, pages.Count - 1);
        // An empty page tree makes the Clamp above throw, because its maximum would fall below its
        // minimum of zero.
        int pageNum = pages[pageIndex];
        // Null both when the catalog has no /AcroForm and when it holds one inline; the next step
        // tells those two cases apart.
        int? acroNum = TryRefNum(catalog, "AcroForm");
        // An inline /AcroForm dictionary moves out of the catalog into the new AcroForm object.
        string? inlineAcroForm = acroNum is null && PdfDictText.Get(catalog, "/AcroForm") is { } acro
            && acro.StartsWith("<<", StringComparison.Ordinal) ? acro : null;
        // Removing the inline entry here keeps AddToDict from leaving two /AcroForm keys once the
        // new reference is inserted.
        if (inlineAcroForm is not null)
            catalog = PdfDictText.Write(PdfDictText.Entries(catalog).Where(e => e.Key != "/AcroForm"));

        // New objects are numbered upward from the old /Size. With /Size 40, the signature
        // dictionary is 40, the field is 41 and the next free number is 42.
        int sigObj = size, field = size + 1, nextObj = size + 2;
        int acroFormObj;
        // An AcroForm already referenced from the catalog is rewritten under its own number;
        // otherwise a fresh number is taken, which is 42 in the example above.
        bool needNewAcroForm = acroNum is null;
        if (needNewAcroForm)
        {
            acroFormObj = nextObj;
            nextObj++;
        }
        else
        {
            acroFormObj = acroNum!.Value;
        }

        // Zero means the object was not created; the writing steps further down test imgMask and
        // frm for exactly that.
        int imgMask = 0, imgRgb = 0, resources = 0, formBg = 0, frm = 0, ap = 0;
        string maskObjStr = "", rgbObjStr = "", resourcesObjStr = "", bgFormStr = "", frmStr = "", apStr = "";
        int? tjFont = null; // font object id, set when shaped text is embedded
        var fontObjs = new List<(int num, string body)>();
        var f = info.Visible;
        if (f is not null)
        {
            if (cert is null || look is null) throw new ArgumentException("A visible signature needs a certificate and an appearance.");
            // Rasterize the annotation appearance: RGB image + gray soft mask
            int pxW = Math.Max(2, (int)(f.Width * 4)), pxH = Math.Max(2, (int)(f.Height * 4));
            // The raster uses four pixels per DIP and at least two each way, so a 200x68 DIP stamp
            // renders at 800x272 pixels.
            var appSpec = AppearanceOf(cert, info, f);
            // The stamp's size in points: 200x68 DIP becomes 150x51 pt.
            double wPt = f.Width * DipToPoint, hPt = f.Height * DipToPoint;
            // This is the box height in the design space where the width is 1000, the space
            // TextPlan works in. A 200x68 DIP stamp gives 340, and the 1e-6 floor avoids dividing
            // by zero.
            double boxWu = 1000.0 * (f.Height / Math.Max(1e-6, f.Width));
            var plan = look.PlanText(appSpec, boxWu);
            var embeddableFont = plan is null ? null : look.FaceFor(plan.Family);
            // Null unless the plan has lines, the family has an embeddable face, and every line
            // shapes to at least one glyph.
            var shaped0 = ShapeLines(plan, embeddableFont);
            bool embedThai = shaped0 is not null;
            // When shaped text will be drawn as real glyphs, the flag is false and the raster is
            // made without the text, so the text is not drawn twice.
            var rast = look.RenderRgbaSplit(pxW, pxH, appSpec, !embedThai);
            // The alpha and RGB planes are compressed separately, because the alpha becomes the
            // soft mask image that the RGB image points at.
            var gz = Deflate(rast.alpha);
            var rgbz = Deflate(rast.rgb);

            // Six consecutive numbers for the appearance objects, taken before any font objects,
            // so the font numbers follow them.
            imgMask = nextObj++;
            imgRgb = nextObj++;
            formBg = nextObj++;
            resources = nextObj++;
            frm = nextObj++;
            ap = nextObj++;
            if (embedThai)
            {
                // Font objects take numbers from nextObj onward and are collected here to be
                // written later. The return value is the number that the /Font resource points at.
                tjFont = CidFontEmbedder.EmitFontObjects(ref nextObj, (num, body) => fontObjs.Add((num, body)), embeddableFont);
                // Without a font object the text would be missing from both layers, so the raster
                // is redone with the text included.
                if (tjFont == null)
                {
                    embedThai = false;
                    rast = look.RenderRgbaSplit(pxW, pxH, appSpec, true);
                    gz = Deflate(rast.alpha);
                    rgbz = Deflate(rast.rgb);
                }
            }
            // Stream data goes in raw through Latin-1, so /Length is the compressed byte count.
            maskObjStr = $"{imgMask} 0 obj\n<< /Type /XObject /Subtype /Image /Width {rast.w} /Height {rast.h} " +
                $"/ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode /Length {gz.Length} >>\nstream\n" +
                Latin1.GetString(gz) + "\nendstream\nendobj\n";
            // /SMask ties the gray image to this one as per-pixel opacity.
            rgbObjStr = $"{imgRgb} 0 obj\n<< /Type /XObject /Subtype /Image /Width {rast.w} /Height {rast.h} " +
                $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /SMask {imgMask} 0 R " +
                $"/Length {rgbz.Length} >>\nstream\n" + Latin1.GetString(rgbz) + "\nendstream\nendobj\n";
            // Counter the page /Rotate so the stamp appears upright.
            string rotateMatrix = PageRotate(all, pageNum) switch
            {
                90 => " /Matrix [0 1 -1 0 0 0]",
                180 => " /Matrix [-1 0 0 -1 0 0]",
                270 => " /Matrix [0 -1 1 0 0 0]",
                _ => ""
            };

            // Empty /n0 background layer, in its own stream.
            var bgz = Deflate(Latin1.GetBytes("% DSBlank\n"));
            // The /BBox of this blank layer has no visible effect, since its stream draws nothing.
            bgFormStr = $"{formBg} 0 obj\n<< /Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 100 100] " +
                $"/Resources << /ProcSet [/PDF] >> /Filter /FlateDecode /Length {bgz.Length} >>\nstream\n" +
                Latin1.GetString(bgz) + "\nendstream\nendobj\n";

            // The image occupies a 1x1 unit in its own space, so scaling by the point size makes
            // it fill the whole stamp box.
            string apContent = $"q {F(wPt)} 0 0 {F(hPt)} 0 0 cm /App Do Q\n";
            string fontRes = "";
            // fObj is only bound when the font was actually embedded.
            if (embedThai && tjFont is int fObj)
            {
                // The text operators come after the image, so the glyphs paint over the picture.
                apContent += SignerTextOps(plan!, shaped0!, wPt, hPt, "FSig");
                fontRes = $"/Font << /FSig {fObj} 0 R >> ";
            }
            var apz = Deflate(Latin1.GetBytes(apContent));
            // This form is the /n2 layer: the picture plus any shaped text. It carries a font
            // resource only when text is present.
            resourcesObjStr = $"{resources} 0 obj\n<< /Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 {F(wPt)} {F(hPt)}] " +
                $"/Resources << /ProcSet [/PDF /ImageC /Text] /XObject << /App {imgRgb} 0 R >> {fontRes}>> " +
                $"/Filter /FlateDecode /Length {apz.Length} >>\nstream\n" + Latin1.GetString(apz) + "\nendstream\nendobj\n";

            // AP /N is a two-layer form: the /n0 background first, then the /n2 content.
            var frmContent = Deflate(Latin1.GetBytes("q 1 0 0 1 0 0 cm /n0 Do Q\n" +
                                                     "q 1 0 0 1 0 0 cm /n2 Do Q\n"));
            // The forms nest as ap, then frm, then n0 and n2 in that order, so the blank layer is
            // drawn beneath the content.
            frmStr = $"{frm} 0 obj\n<< /Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 {F(wPt)} {F(hPt)}] " +
                $"/Resources << /ProcSet [/PDF] /XObject << /n0 {formBg} 0 R /n2 {resources} 0 R >> >> " +
                $"/Filter /FlateDecode /Length {frmContent.Length} >>\nstream\n" + Latin1.GetString(frmContent) + "\nendstream\nendobj\n";
            // The outer /AP /N form only wraps FRM. It carries the counter-rotation /Matrix, so
            // the layered form inside stays unrotated in its own space.
            var wrapContent = Deflate(Latin1.GetBytes("q 1 0 0 1 0 0 cm /FRM Do Q\n"));
            apStr = $"{ap} 0 obj\n<< /Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 {F(wPt)} {F(hPt)}]{rotateMatrix} " +
                $"/Resources << /ProcSet [/PDF] /XObject << /FRM {frm} 0 R >> >> /Filter /FlateDecode /Length {wrapContent.Length} >>\nstream\n" +
                Latin1.GetString(wrapContent) + "\nendstream\nendobj\n";
        }

        // The first number after every object this update allocates, font objects included; it is
        // handed to XrefSection.Append.
        int tsNum = nextObj;
        string ft = PdfDate(info.When);
        // Blank contact info omits the key instead of writing an empty string.
        string? contact = string.IsNullOrWhiteSpace(info.ContactInfo) ? null : "/ContactInfo " + PdfText(info.ContactInfo!) + " ";
        bool certify = info.CertifyLevel >= 1 && info.CertifyLevel <= 3;
        // A certifying signature records a DocMDP reference to the catalog, with the certify level
        // as /P.
        string refs = certify
            ? $"/Reference [<< /Type /SigRef /TransformMethod /DocMDP /Data {rootNum} 0 R " +
              $"/TransformParams << /Type /TransformParams /P {info.CertifyLevel} /V /1.2 >> /DigestMethod /SHA256 >>] "
            : "";
        // Both variants reserve three 10-space ByteRange slots after the leading 0 and a /Contents
        // hole of HexLen zeros. The slots keep the file length fixed when the real numbers are
        // written later. The timestamp variant carries no /M, /Name or /Reason.
        string sigDict = cert is null
            ? $"{sigObj} 0 obj\n<< /Type /DocTimeStamp /Filter /Adobe.PPKLite /SubFilter /ETSI.RFC3161 " +
              $"/ByteRange [0 {Field()} {Field()} {Field()}] /Contents <{new string('0', HexLen)}> >>\nendobj\n"
            : $"{sigObj} 0 obj\n<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached " +
            $"/ByteRange [0 {Field()} {Field()} {Field()}] /Contents <{new string('0', HexLen)}> " +
            $"/M ({ft}) /Name {PdfText(info.Name ?? cert.GetNameInfo(X509NameType.SimpleName, false))} " +
            $"/Reason {PdfText(info.Reason ?? "Signed with torbeNor")} /Location {PdfText(info.Location ?? "")} " +
            $"{contact}{refs}>>\nendobj\n";

        // An invisible signature gets a zero-size rectangle.
        string rect = "[0 0 0 0]";
        // The annotation /F value is 132 for the invisible widget and becomes 4 once a visible
        // stamp is placed.
        int flags = 132;
        string apRef = "";
        if (f is not null)
        {
            // The annotation Rect is in user space: map the display-space placement back through the
            // page box and rotation.
            var unp = DisplayRectToUser(all, pageNum, f.X, f.Y, f.Width, f.Height);
            // Invariant culture keeps a dot as the decimal separator, and at most two decimals are
            // written.
            rect = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[{unp.uxMin:0.##} {unp.uyMin:0.##} {unp.uxMax:0.##} {unp.uyMax:0.##}]");
            flags = 4;
            // frm is nonzero only when the appearance objects were built.
            if (frm > 0)
            {
                apRef = $"/AP << /N {ap} 0 R >> ";
            }
        }

        // "Sign existing field": claim an empty signature field covering the placement instead of adding a new one.
        int? emptySigFieldNum = (info?.IntoExistingField == true && f is not null)
            ? EmptySigFieldAt(all, pageNum, rect) : null;

        // A claimed field keeps its own number and is rewritten in place. It is already in the
        // page's /Annots, so the page object is left alone further down.
        if (emptySigFieldNum is int eFieldNum) { field = eFieldNum; }
        // A new field is a merged field and widget, named after the signature object, for example
        // (Signature40).
        string fieldObj = emptySigFieldNum is null
            ? $"{field} 0 obj\n<< /FT /Sig /Type /Annot /Subtype /Widget /T (Signature{sigObj}) " +
              $"/V {sigObj} 0 R /Rect {rect} /P {pageNum} 0 R /F {flags} {apRef}>>\nendobj\n"
            : $"{field} 0 obj\n{FillEmptyField(ObjBody(all, field), sigObj, apRef, rect)}\nendobj\n";

        string acroFormObjStr = "";
        if (needNewAcroForm)
        {
            // A brand-new AcroForm lists only this field.
            acroFormObjStr = $"{acroFormObj} 0 obj\n<< /Fields [{field} 0 R] /SigFlags 3 >>\nendobj\n";
        }

        int extraAcroFormNum = 0;
        string extraAcroFormStr = "";
        // Runs for an existing AcroForm object and for an inline one moving into its own object. A
        // claimed field passes null, so nothing is added to /Fields.
        if (!needNewAcroForm || inlineAcroForm is not null)
        {
            var (bodyStr, moddedNum, moddedStr) = BuildModifiedAcroForm(all, acroFormObj,
                emptySigFieldNum is not null ? null : field, inlineAcroForm);
            acroFormObjStr = bodyStr;
            extraAcroFormNum = moddedNum;
            extraAcroFormStr = moddedStr;
        }

        string acroInsert = $"/AcroForm {acroFormObj} 0 R";
        // When the catalog already references an AcroForm it stays unchanged; a new reference is
        // always inserted.
        string newCatalog = AddToDict(catalog, acroInsert, needNewAcroForm ? null : "AcroForm");
        // Uses the same 1 to 3 range as certify above; /Perms points at the certifying signature
        // dictionary.
        if (info?.CertifyLevel > 0 && info.CertifyLevel <= 3)
            newCatalog = AddToDict(newCatalog, $"/Perms << /DocMDP {sigObj} 0 R >>", "Perms");
        // The catalog is always rewritten, so this update's copy is the one later readers find.
        string catalogObj = $"{rootNum} 0 obj\n{newCatalog}\nendobj\n";

        string pageObjStr = "";
        int pageAnnotNum = 0;
        string pageAnnotStr = "";
        if (emptySigFieldNum is null)
        {
            // For an indirect /Annots, the page body comes back unchanged and the array object is
            // returned separately for rewriting.
            var (newPageBody, moddedPageNum, moddedPageStr) = AddAnnotTo(all, pageNum, field);
            pageObjStr = $"{pageNum} 0 obj\n{newPageBody}\nendobj\n";
            pageAnnotNum = moddedPageNum;
            pageAnnotStr = moddedPageStr;
        }

        var sb = new StringBuilder();
        // Without a trailing newline, the first new object header would run onto the last line of
        // the old file.
        if (!all.EndsWith("\n"))
        {
            sb.Append('\n');
        }

        int baseOff = original.Length;
        var offsets = new Dictionary<int, int>();
        // Records each object's absolute byte offset as the original length plus the update's
        // length so far. This is valid because one char is one byte.
        void Put(int num, string txt) { offsets[num] = baseOff + sb.Length; sb.Append(txt); }

        // Offsets come from Put itself, so whatever order objects are written in, each number maps
        // to where its text really starts.
        Put(sigObj, sigDict);
        Put(field, fieldObj);
        Put(acroFormObj, acroFormObjStr);
        Put(rootNum, catalogObj);
        if (pageObjStr.Length > 0)
        {
            Put(pageNum, pageObjStr);
        }
        if (pageAnnotNum > 0)
        {
            Put(pageAnnotNum, pageAnnotStr);
        }
        // When /Fields and /Annots are one shared array object, it was already written by the page
        // edit, which lists the field once.
        if (extraAcroFormNum > 0 && extraAcroFormNum != pageAnnotNum)
        {
            Put(extraAcroFormNum, extraAcroFormStr);
        }
        if (imgMask > 0)
        {
            // Font objects are written before the images even though they are numbered after them;
            // the offsets are keyed by number, so file order does not matter to them.
            foreach (var fo in fontObjs)
            {
                Put(fo.num, fo.body);
            }
            Put(imgMask, maskObjStr);
            Put(imgRgb, rgbObjStr);
            Put(formBg, bgFormStr);
            Put(resources, resourcesObjStr);
            Put(frm, frmStr);
            Put(ap, apStr);
        }

        // Every object written above must be listed here, because offMap looks up each number in
        // offsets; a listed number without a Put would throw.
        var updatedObjs = new List<int> { sigObj, field, acroFormObj, rootNum };
        if (pageObjStr.Length > 0) updatedObjs.Add(pageNum);
        if (pageAnnotNum > 0) updatedObjs.Add(pageAnnotNum);
        if (extraAcroFormNum > 0) updatedObjs.Add(extraAcroFormNum);
        if (imgMask > 0)
        {
            updatedObjs.Add(imgMask);
            updatedObjs.Add(imgRgb);
            updatedObjs.Add(formBg);
            updatedObjs.Add(resources);
            updatedObjs.Add(frm);
            updatedObjs.Add(ap);
            foreach (var fo in fontObjs)
            {
                updatedObjs.Add(fo.num);
            }
        }

        // Distinct drops repeats, such as a shared /Fields and /Annots array that is listed twice.
        var offMap = updatedObjs.Distinct().ToDictionary(n => n, n => offsets[n]);
        // The xref and trailer go after all objects, so they fall inside the second signed byte
        // range.
        XrefSection.Append(sb, baseOff, offMap, tsNum, rootNum, startxref, xref.IdArray,
                           XrefSection.InfoRef(all), XrefSection.IsStreamAt(all, startxref));

        var bytes = Concat(original, Latin1.GetBytes(sb.ToString()));

        // Calculate ByteRange & patch the Contents hole
        string ut = sb.ToString();
        // The signature dictionary's position inside the update string, where both searches start.
        int sigObjAbs = offsets[sigObj] - baseOff;
        // rangeAt is the absolute offset of the first 10-space slot.
        int rangeAt = baseOff + ut.IndexOf("/ByteRange [0 ", sigObjAbs, StringComparison.Ordinal) + "/ByteRange [0 ".Length;
        int contentsAt = baseOff + ut.IndexOf("/Contents <", sigObjAbs, StringComparison.Ordinal) + "/Contents <".Length;
        // hole is the '<' and hexEnd is the '>' that follows HexLen digits. With '<' at byte 5000,
        // the hex runs from 5001 to 70536, '>' sits at 70537, and the ByteRange becomes [0 5000
        // 70538 length-70538].
        int hole = contentsAt - 1, hexStart = contentsAt, hexEnd = contentsAt + HexLen;
        int b1Len = hole, b2Start = hexEnd + 1, b2Len = bytes.Length - (hexEnd + 1);
        // Each slot is 10 characters plus a separating space, so the second and third slots start
        // 11 and 22 bytes on. WriteField pads the number so the file length never changes.
        WriteField(bytes, rangeAt, b1Len);
        WriteField(bytes, rangeAt + 11, b2Start);
        WriteField(bytes, rangeAt + 22, b2Len);

        // Sign over the two byte-ranges (exclude the hex hole)
        var content = new byte[b1Len + b2Len];
        // The signed bytes are everything except the hole and its brackets, joined together; this
        // includes the ByteRange numbers just written.
        Array.Copy(bytes, 0, content, 0, b1Len);
        Array.Copy(bytes, b2Start, content, b1Len, b2Len);

        // A document timestamp's contents are the authority's token over the bytes themselves.
        var signedCms = cert is null ? RequestTimestamp(info.TsaUrl!, content) : CreatePkcs7(content, cert, info.When, info.TsaUrl);
        // The encoded CMS must fit in the reserved bytes, at two hex digits each.
        if (signedCms.Length > ReservedBytes)
        {
            throw new InvalidOperationException($"Signature too large ({signedCms.Length} bytes); increase ReservedBytes.");
        }
        var hex = Convert.ToHexString(signedCms); // uppercase hex; the rest of the reservation stays '0'
        // Digits are written from the start of the hole, and the trailing zeros stay as padding.
        for (int i = 0; i < hex.Length; i++)
        {
            bytes[hexStart + i] = (byte)hex[i];
        }
        // LTV data goes in a second update after the signature, so it lies outside both signed
        // ranges.
        return info.Ltv && cert is not null ? AddValidationData(bytes, signedCms) : bytes;
    }

    /// <summary>
    /// Long-term validation: the certificates the signature and its timestamp carry go into the
    /// catalog's /DSS as an incremental update of their own, so the signature can still be checked
    /// once they are gone from every store. An update that only adds this is no change to the
    /// signature (<see cref="RevisionHistory.OnlyAddsValidationData"/>). ข้อมูลตรวจสอบระยะยาว (LTV)
    /// </summary>
    internal static byte[] AddValidationData(byte[] pdf, byte[] cms)
    {
        // Certificates come from the CMS itself and, when one is present, from the timestamp token
        // in the first signer's unsigned attributes.
        var signed = new SignedCms();
        signed.Decode(cms);
        var certs = signed.Certificates.Cast<X509Certificate2>().ToList();
        // Matches the attribute OID that CreatePkcs7 uses to attach its timestamp token; a token
        // that fails to decode contributes nothing.
        foreach (var attribute in signed.SignerInfos[0].UnsignedAttributes)
            if (attribute.Oid.Value == "1.2.840.113549.1.9.16.2.14"
                && Rfc3161TimestampToken.TryDecode(attribute.Values[0].RawData, out var token, out _))
                certs.AddRange(token.AsSignedCms().Certificates.Cast<X509Certificate2>());

        // The input is the already signed file, and the object index lets the newest copy of an
        // object win, so the catalog read here is the one the signing update wrote.
        string all = Latin1.GetString(pdf);
        var xref = PdfXref.For(all);
        int startxref = LastInt(all, "startxref");
        string trailer = xref.TrailerDict.Length > 0 ? xref.TrailerDict : LastTrailer(all);
        int next = DictInt(trailer, "Size"), rootNum = RefNum(trailer, "Root");
        var catalog = PdfDictText.Entries(ObjBody(all, rootNum));
        // Certificates an earlier signature put in the store stay in it.
        string? dss = catalog.Where(p => p.Key == "/DSS").Select(p => p.Value).LastOrDefault();
        // An indirect /DSS is resolved to its dictionary, while an inline one is used as it
        // stands.
        if (dss != null && Regex.IsMatch(dss, @"^\d+\s+\d+\s+R$")) dss = ObjBody(all, int.Parse(dss.Split(' ')[0]));
        var refs = PdfDictText.Items(dss == null ? null : PdfDictText.Get(dss, "/Certs"));

        var sb = new StringBuilder(all.EndsWith('\n') ? "" : "\n");
        var offsets = new Dictionary<int, int>();
        // Certificates are deduplicated by thumbprint. Each one becomes an unfiltered stream of
        // its DER bytes under the next free object number.
        foreach (var c in certs.DistinctBy(c => c.Thumbprint))
        {
            offsets[next] = pdf.Length + sb.Length;
            refs.Add($"{next} 0 R");
            sb.Append($"{next++} 0 obj\n<< /Length {c.RawData.Length} >>\nstream\n")
              .Append(Latin1.GetString(c.RawData)).Append("\nendstream\nendobj\n");
        }
        // The catalog is rewritten with /DSS as an inline dictionary that lists both the earlier
        // and the new certificate references.
        offsets[rootNum] = pdf.Length + sb.Length;
        sb.Append($"{rootNum} 0 obj\n")
          .Append(PdfDictText.Write(catalog.Where(p => p.Key != "/DSS").Append(("/DSS", $"<< /Certs [{string.Join(" ", refs)}] >>"))))
          .Append("\nendobj\n");
        // next is already one past the last certificate object, so it serves as the first free
        // number.
        XrefSection.Append(sb, pdf.Length, offsets, next, rootNum, startxref, xref.IdArray,
                           XrefSection.InfoRef(all), XrefSection.IsStreamAt(all, startxref));
        return Concat(pdf, Latin1.GetBytes(sb.ToString()));
    }

    private static byte[] CreatePkcs7(byte[] content, X509Certificate2 cert, DateTime when, string? tsaUrl)
    {
        // Detached means the CMS covers the two byte ranges without holding them; only their
        // digest is signed.
        var signedCms = new SignedCms(new ContentInfo(content), detached: true);
        var signer = new CmsSigner(cert)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // SHA-256
            IncludeOption = X509IncludeOption.WholeChain,
        };
        // The signing time is a signed attribute, so the signature covers it.
        signer.SignedAttributes.Add(new Pkcs9SigningTime(when));
        // silent: true asks for the key without prompting the user.
        signedCms.ComputeSignature(signer, silent: true);

        if (!string.IsNullOrWhiteSpace(tsaUrl))
        {
            byte[] tsToken;
            try
            {
                // The token covers the signer's signature value, so it shows that the signature
                // existed at the token's time.
                tsToken = RequestTimestamp(tsaUrl, signedCms.SignerInfos[0]);
            }
            catch (Exception e) when (e is not TimestampUnavailableException)
            {
                // Typed so callers can tell an unreachable TSA apart from other signing failures.
                throw new TimestampUnavailableException(tsaUrl, e);
            }
            // The token is added as an unsigned attribute after signing, since it cannot sit
            // inside what it timestamps.
            signedCms.SignerInfos[0].AddUnsignedAttribute(
                new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.14"), tsToken));
        }

        return signedCms.Encode();
    }

    /// <summary>
    /// Errors from this overload surface unwrapped; CreatePkcs7 wraps them itself.
    /// </summary>
    private static byte[] RequestTimestamp(string url, SignerInfo signerInfo) =>
        RequestTimestamp(url, Rfc3161TimestampRequest.CreateFromSignerInfo(signerInfo, HashAlgorithmName.SHA256,
            requestSignerCertificates: true));

    /// <summary>A token over <paramref name="data"/> itself, for a document timestamp.</summary>
    private static byte[] RequestTimestamp(string url, byte[] data)
    {
        // Every failure here, from building the request to checking the response, becomes a
        // TimestampUnavailableException.
        try
        {
            // A random 8-byte nonce ties the response to this request.
            return RequestTimestamp(url, Rfc3161TimestampRequest.CreateFromData(data, HashAlgorithmName.SHA256,
                nonce: RandomNumberGenerator.GetBytes(8), requestSignerCertificates: true));
        }
        catch (Exception e) { throw new TimestampUnavailableException(url, e); }
    }

    /// <summary>
    /// Shared by both timestamp kinds: it posts the encoded request, waits for the reply
    /// synchronously, and checks it.
    /// </summary>
    private static byte[] RequestTimestamp(string url, Rfc3161TimestampRequest request)
    {
        byte[] requestBytes = request.Encode();

        // Creates a new client for each call, with a 10-second limit.
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var content = new ByteArrayContent(requestBytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");

        // Blocks the calling thread until the response arrives.
        var response = httpClient.PostAsync(url, content).GetAwaiter().GetResult();
        // A non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        byte[] responseBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

        // ProcessResponse checks the reply against the request and throws when they don't match.
        var timestampToken = request.ProcessResponse(responseBytes, out int bytesConsumed);

        // Return the CMS rather than the bare TstInfo — must be CMS to be properly embedded as an unsigned attribute
        return timestampToken.AsSignedCms().Encode();
    }

    /// <summary>Thrown when a signing TSA can't be reached.</summary>
    public sealed class TimestampUnavailableException(string url, Exception inner)
        : Exception($"Could not reach timestamp server {url}: {inner.Message}", inner)
    {
        public string Url { get; } = url;
    }

    /// <summary>
    /// Writes up to four decimals in invariant culture: F(12.34567) is 12.3457 and F(5) is 5.
    /// </summary>
    private static string F(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces one shaped result per plan line. Any line that fails to shape makes the whole
    /// result null, so the text is either embedded completely or left to the raster.
    /// </summary>
    private static List<(TextLine L, ThaiShaper.Result R)>? ShapeLines(
        TextPlan? plan, byte[]? ttf)
    {
        if (plan is null || ttf is null || plan.Lines.Count == 0) return null;
        var list = new List<(TextLine L, ThaiShaper.Result R)>(plan.Lines.Count);
        foreach (var ln in plan.Lines)
        {
            var shaped = ThaiShaper.Shape(ttf, ln.Text);
            if (shaped is null || shaped.Value.Glyphs.Count == 0 || shaped.Value.UnitsPerEm <= 0) return null;
            list.Add((ln, shaped.Value));
        }
        return list;
    }

    /// <summary>
    /// Emits content stream operators that draw each shaped line glyph by glyph with the named font
    /// resource. Everything sits inside q/Q, so rotation and colour stay local.
    /// </summary>
    private static string SignerTextOps(TextPlan plan,
        List<(TextLine L, ThaiShaper.Result R)> lines,
        double wPt, double hPt, string resName)
    {
        // For example, a 150 pt stamp gives k = 0.15, so a 40-unit font size becomes 6 pt.
        double k = wPt / 1000.0;                    // points per appearance-unit horizontally
        double fs = plan.FontSize * k;
        var c = plan.Colour;
        var sb = new System.Text.StringBuilder();
        sb.Append("q\n");
        if (Math.Abs(plan.Rotation) > 0.001)
        {
            // Rotate about the text box centre (rotation is clockwise-positive, y down).
            double cx = (plan.Box.X + plan.Box.Width / 2.0) * k;
            // Design y runs downward and PDF y runs upward, so the centre is flipped against the
            // box height.
            double cyPt = hPt - (plan.Box.Y + plan.Box.Height / 2.0) * k;
            // Negated because a clockwise turn in a y-down space is a negative angle in PDF's y-up
            // space.
            double rad = -plan.Rotation * Math.PI / 180.0;
            double c0 = Math.Cos(rad), s0 = Math.Sin(rad);
            // A rotation matrix plus the translation that maps (cx, cyPt) onto itself, so the box
            // turns about its own centre.
            sb.Append($"{F(c0)} {F(s0)} {F(-s0)} {F(c0)} ")
              .Append($"{F(cx - c0 * cx + s0 * cyPt)} {F(cyPt - s0 * cx - c0 * cyPt)} cm\n");
        }
        // Colour bytes are scaled to the 0-1 range that rg expects.
        sb.Append($"{F(c.R / 255.0)} {F(c.G / 255.0)} {F(c.B / 255.0)} rg\n");
        foreach (var (L, R) in lines)
        {
            double px = L.X * k;
            // The baseline is flipped the same way as the centre: measured down from the top in
            // design units, up from the bottom in points.
            double py = hPt - L.Baseline * k;
            // Converts font units to points: at 6 pt and 1000 units per em, an advance of 500
            // moves the pen 3 pt.
            double scale = fs / R.UnitsPerEm;
            // ActualText carries the original line as UTF-16 with a byte order mark, so extracted
            // text is the input text rather than glyph ids.
            sb.Append("/Span << /ActualText <FEFF");
            foreach (var ch in L.Text) sb.Append(((int)ch).ToString("X4"));
            sb.Append("> >> BDC\n");
            sb.Append($"BT /{resName} {F(fs)} Tf\n");
            double penX = px;
            foreach (var g in R.Glyphs)
            {
                // Each glyph gets an absolute text matrix from the pen position plus its shaping
                // offsets, so placement comes from the shaper's advances.
                sb.Append($"1 0 0 1 {F(penX + g.XOffset * scale)} {F(py + g.YOffset * scale)} Tm ");
                // Glyph ids are written as two-byte codes.
                sb.Append($"<{g.GlyphId:X4}> Tj\n");
                penX += g.XAdvance * scale;
            }
            sb.Append("ET\nEMC\n");
        }
        sb.Append("Q\n");
        return sb.ToString();
    }

    // Page box origin and height
    internal static (double x1, double y1, double h) PageBox(string all, int pageNum)
    {
        // Drops the width from PageBoxWH's result.
        var (x1, y1, _, h) = PageBoxWH(all, pageNum);
        return (x1, y1, h);
    }

    // Effective page box origin (x1,y1) + width/height, from the CropBox if present otherwise MediaBox
    // (inherited from ancestors), else US Letter 0 0 612 792.
    internal static (double x1, double y1, double w, double h) PageBoxWH(string all, int pageNum)
    {
        // CropBox wins over MediaBox. Each key is sought up the whole /Parent chain before the
        // next key is tried.
        foreach (string boxKey in new[] { "CropBox", "MediaBox" })
        {
            int num = pageNum;
            // At most eight levels are climbed, and an object that can't be found ends the climb.
            for (int safety = 0; safety < 8 && num > 0; safety++) // /Parent may be inherited
            {
                string body;
                try { body = ObjBody(all, num); } catch { break; }
                var b = Regex.Match(body, "/" + boxKey + @"\s*\[\s*([\d.\-]+)\s+([\d.\-]+)\s+([\d.\-]+)\s+([\d.\-]+)\s*\]");
                if (b.Success)
                {
                    double x0 = double.Parse(b.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    double y0 = double.Parse(b.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    double x1v = double.Parse(b.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                    double y1v = double.Parse(b.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // Returns the origin and the size: [0 0 595 842] gives (0, 0, 595, 842), and
                    // [10 20 610 812] gives (10, 20, 600, 792).
                    return (x0, y0, x1v - x0, y1v - y0);
                }
                var p = Regex.Match(body, @"/Parent\s+(\d+)\s+\d+\s+R");
                num = p.Success ? int.Parse(p.Groups[1].Value) : 0;
            }
        }
        return (0, 0, 612, 792);
    }

    /// <summary>Page /Rotate, normalised to 0/90/180/270 (PDF 32000-1 §7.7.3.3: multiple of 90, either sign,
    /// inherited attribute). Anything unparseable → 0, since a guessed rotation would be worse than none.</summary>
    internal static int PageRotate(string all, int pageNum)
    {
        int num = pageNum;
        for (int safety = 0; safety < 8 && num > 0; safety++)
        {
            string body;
            try { body = ObjBody(all, num); } catch { break; }
            var r = Regex.Match(body, @"/Rotate\s+(-?\d+)");
            if (r.Success)
            {
                // For example, -90 becomes 270 and 450 becomes 90; a value of 45 rounds down to 0.
                int v = int.Parse(r.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) % 360;
                if (v < 0) v += 360;
                return (v / 90 * 90) % 360;
            }
            var p = Regex.Match(body, @"/Parent\s+(\d+)\s+\d+\s+R");
            num = p.Success ? int.Parse(p.Groups[1].Value) : 0;
        }
        return 0;
    }

    // Display/DIP rect → user space, through the page rotation and the page box origin.
    internal static (double uxMin, double uyMin, double uxMax, double uyMax) DisplayRectToUser(
        string all, int pageNum, double xDip, double yDip, double wDip, double hDip)
    {
        // Both corners of the display rectangle are mapped and then reordered with min and max,
        // since rotation can swap which corner ends up lowest.
        var (x1, y1, pageW, pageH) = PageBoxWH(all, pageNum);
        int rot = PageRotate(all, pageNum);
        // With no rotation on a 792 pt tall page, a top of 100 DIP is 75 pt down, so the
        // user-space y is 717.
        double px = xDip * DipToPoint, py = yDip * DipToPoint;
        double pw = wDip * DipToPoint, ph = hDip * DipToPoint;
        var p1 = LayoutToUser(px, py, pageW, pageH, rot);
        var p2 = LayoutToUser(px + pw, py + ph, pageW, pageH, rot);
        return (x1 + Math.Min(p1.X, p2.X), y1 + Math.Min(p1.Y, p2.Y),
                x1 + Math.Max(p1.X, p2.X), y1 + Math.Max(p1.Y, p2.Y));
    }

    // Inverse case: user space → display/DIP.
    internal static (double xDip, double yDip, double wDip, double hDip) UserRectToDisplay(
        string all, int pageNum, double ux1, double uy1, double ux2, double uy2)
    {
        // The box origin is removed before mapping, the corner order is rebuilt afterwards, and
        // dividing by 0.75 returns the results in DIPs.
        var (x1, y1, pageW, pageH) = PageBoxWH(all, pageNum);
        int rot = PageRotate(all, pageNum);
        var p1 = UserToLayout(Math.Min(ux1, ux2) - x1, Math.Min(uy1, uy2) - y1, pageW, pageH, rot);
        var p2 = UserToLayout(Math.Max(ux1, ux2) - x1, Math.Max(uy1, uy2) - y1, pageW, pageH, rot);
        double left = Math.Min(p1.X, p2.X), top = Math.Min(p1.Y, p2.Y);
        return (left / DipToPoint, top / DipToPoint, Math.Abs(p2.X - p1.X) / DipToPoint, Math.Abs(p2.Y - p1.Y) / DipToPoint);
    }

    /// <summary>
    /// Maps a top-left, y-down point in points into user space relative to the box origin, one case
    /// per /Rotate value; UserToLayout undoes each case.
    /// </summary>
    private static (double X, double Y) LayoutToUser(double px, double py, double w, double h, int rot) => rot switch
    {
        90 => (py, px),
        180 => (w - px, py),
        270 => (w - py, h - px),
        _ => (px, h - py),
    };

    /// <summary>
    /// Undoes LayoutToUser case by case. For 270, ux = w - py and uy = h - px give py = w - ux and
    /// px = h - uy.
    /// </summary>
    private static (double X, double Y) UserToLayout(double ux, double uy, double w, double h, int rot) => rot switch
    {
        90 => (uy, ux),
        180 => (w - ux, uy),
        270 => (h - uy, w - ux),
        _ => (ux, h - uy),
    };

    /// <summary>
    /// ZLibStream writes the zlib wrapper that FlateDecode expects; disposing it before ToArray
    /// flushes the final block.
    /// </summary>
    internal static byte[] Deflate(byte[] data)
    {
        using var ms = new System.IO.MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            z.Write(data, 0, data.Length);
        }
        return ms.ToArray();
    }

    /// <summary>What a visible signature shows: its pictures, its boxes and its text (the signer's facts when it has none of its own).</summary>
    internal static SignAppearanceSpec AppearanceOf(X509Certificate2 cert, SignInfo info, VisiblePlacement f)
    {
        var tspec = f.TextSpec;
        // Placement fields pass through unchanged. The text falls back to lines built from the
        // signer facts, and missing text-spec values become null or zero.
        return new SignAppearanceSpec(f.SignatureImagePath, f.LogoImagePath, f.LogoOpacity,
            f.BackgroundOpacity, f.Text ?? DefaultLines(cert, info), f.SigBgRemoval,
            f.LogoBgRemoval, f.SigBgTolerance, f.LogoBgTolerance,
            f.SigBox, f.LogoBox, f.TextBox,
            tspec?.FontFamily, tspec?.FontSize ?? 0, tspec?.ColorHex, tspec?.Align ?? 0);
    }

    private static string DefaultLines(X509Certificate2 cert, SignInfo info) =>
        SignText.Build(info.Visible?.TextSpec, Facts(cert, info));

    // Signer facts for the appearance text; the name falls back to the certificate's common name.
    public static SignFacts Facts(X509Certificate2 cert, SignInfo info) => new(
        info.Name ?? cert.GetNameInfo(X509NameType.SimpleName, false),
        cert.Subject,
        info.Reason,
        info.Location,
        info.ContactInfo,
        info.When,
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "");

    /// <summary>
    /// Ten spaces hold a ByteRange number until WriteField overwrites them.
    /// </summary>
    private static string Field() => new string(' ', 10);

    /// <summary>
    /// Left-aligns the number and pads it to exactly ten bytes, so 5000 is written as "5000"
    /// followed by six spaces.
    /// </summary>
    private static void WriteField(byte[] buf, int pos, int value)
    {
        var s = value.ToString().PadRight(10);
        for (int i = 0; i < 10; i++)
        {
            buf[pos + i] = (byte)s[i];
        }
    }

    /// <summary>
    /// The backslash is escaped first, so the escapes added for parentheses are not doubled; line
    /// breaks become spaces.
    /// </summary>
    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")
                                           .Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// The PDF date form of <paramref name="when"/>, in the Gregorian calendar whatever the locale. The
    /// "zzz" offset loses its colon and gains a trailing apostrophe, so +07:00 becomes +07'00'.
    /// </summary>
    internal static string PdfDate(DateTime when) =>
        "D:" + when.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture)
        + when.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture).Replace(":", "'") + "'";

    // PDF text string value — ASCII literal when safe, UTF-16BE hex string (FEFF BOM, per PDF 32000-1 §7.9.2.2)
    // when any char falls outside 0x20-0x7E.
    internal static string PdfText(string s)
    {
        // Line breaks become spaces before the test, so a line break on its own never forces hex.
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        if (s.Any(c => c > '~' || c < ' '))
        {
            // For example, Café becomes <FEFF00430061006600E9>.
            return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";
        }
        return "(" + Esc(s) + ")";
    }

    /// <summary>
    /// Reads the first integer after the last occurrence of the keyword, such as the offset after
    /// the final startxref. If no digits follow, int.Parse throws.
    /// </summary>
    internal static int LastInt(string all, string keyword)
    {
        int i = all.LastIndexOf(keyword, StringComparison.Ordinal);
        var m = Regex.Match(all.Substring(i + keyword.Length), @"\s*(\d+)");
        return int.Parse(m.Groups[1].Value);
    }
    private static string LastTrailer(string all)
    {
        int i = all.LastIndexOf("trailer", StringComparison.Ordinal);
        if (i < 0)
        {
            throw new InvalidOperationException("No classic trailer (unsupported PDF structure).");
        }
        // The dictionary is taken to end at the first >> after its opening.
        int open = all.IndexOf("<<", i, StringComparison.Ordinal);
        int close = all.IndexOf(">>", open, StringComparison.Ordinal);
        return all.Substring(open, close - open + 2);
    }
    /// <summary>
    /// A missing key leaves an empty group, which int.Parse rejects with a FormatException.
    /// </summary>
    internal static int DictInt(string dict, string key) =>
        int.Parse(Regex.Match(dict, "/" + key + @"\s+(\d+)").Groups[1].Value);
    internal static int RefNum(string dict, string key)
    {
        var m = Regex.Match(dict, "/" + key + @"\s+(\d+)\s+\d+\s+R");
        if (!m.Success)
        {
            throw new InvalidOperationException("/" + key + " reference not found.");
        }
        return int.Parse(m.Groups[1].Value);
    }

    // Object body offsets per document, keyed by the document string instance.
    private static readonly ConditionalWeakTable<string, Dictionary<int, int>> _objIndex = new();

    /// <summary>
    /// Like RefNum, but returns null when the key is absent or its value is not a reference, such
    /// as an inline dictionary.
    /// </summary>
    private static int? TryRefNum(string dict, string key)
    {
        var m = Regex.Match(dict, "/" + key + @"\s+(\d+)\s+\d+\s+R");
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    /// <summary>
    /// The six whitespace characters of PDF syntax.
    /// </summary>
    private static bool IsPdfWs(char c) => c is '\0' or '\t' or '\n' or '\f' or '\r' or ' ';

    /// <summary>
    /// The index is built once per string instance and dropped along with it; the same content held
    /// in another string is scanned again.
    /// </summary>
    private static Dictionary<int, int> ObjectIndex(string all) => _objIndex.GetValue(all, static s =>
    {
        // One linear scan for `<num> <gen> obj` headers, recording where each body starts.
        // A later header for the same number overwrites an earlier one.
        var d = new Dictionary<int, int>();
        int p = 0;
        while (true)
        {
            // Every "obj" is a candidate, including the tail of "endobj", which the whitespace
            // test that follows rejects.
            int o = s.IndexOf("obj", p, StringComparison.Ordinal);
            if (o < 0) break;
            p = o + 3;
            // "obj" must end the token (e.g. not "objq").
            if (o + 3 < s.Length && char.IsLetterOrDigit(s[o + 3])) continue;
            // Walks backwards through whitespace, generation digits, whitespace, then object
            // digits, so "12 0 obj" records object 12.
            int i = o - 1;
            if (i < 0 || !IsPdfWs(s[i])) continue;          // whitespace before "obj"

            while (i >= 0 && IsPdfWs(s[i])) i--;
            int genEnd = i;
            while (i >= 0 && s[i] is >= '0' and <= '9') i--;
            if (i == genEnd) continue;                      // generation number must be present
            if (i < 0 || !IsPdfWs(s[i])) continue;          // whitespace before the generation number
            while (i >= 0 && IsPdfWs(s[i])) i--;
            int numEnd = i;
            while (i >= 0 && s[i] is >= '0' and <= '9') i--;
            if (i == numEnd) continue;                      // object number must be present
            if (i >= 0 && s[i] is >= '0' and <= '9') continue;

            int num = int.Parse(s.AsSpan(i + 1, numEnd - i), System.Globalization.NumberStyles.Integer);
            d[num] = o + 3;                                 // body begins right after "obj"
        }
        return d;
    });

    /// <summary>
    /// Returns the body text between the header and the next endobj, trimmed.
    /// </summary>
    internal static string ObjBody(string all, int num)
    {
        if (ObjectIndex(all).TryGetValue(num, out int bodyStart))
        {
            int end = all.IndexOf("endobj", bodyStart, StringComparison.Ordinal);
            return all.Substring(bodyStart, end - bodyStart).Trim();
        }
        // Xref-stream sources put objects in a compressed /Type /ObjStm — an uncompressed text scan can't
        // see them; only used when the scan found nothing.
        if (PdfXref.For(all).Body(num, out var body)) return body;
        throw new InvalidOperationException($"Object {num} not found.");
    }

    /// <summary>
    /// A depth-first walk: nodes with /Kids recurse in array order, and any other node counts as a
    /// page. If node 3 has Kids [4 0 R 5 0 R] and node 5 has Kids [6 0 R], the result is [4, 6].
    /// </summary>
    internal static List<int> CollectPages(string all, int nodeNum)
    {
        var result = new List<int>();
        void Walk(int n)
        {
            var kids = Regex.Match(ObjBody(all, n), @"/Kids\s*\[([^\]]*)\]");
            if (kids.Success)
            {
                foreach (Match km in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                {
                    Walk(int.Parse(km.Groups[1].Value));
                }
            }
            else
            {
                result.Add(n);
            }
        }
        Walk(nodeNum);
        return result;
    }

    // Inserts `insertion` before dict's closing ">>". When hasKey given, a no-op if the dict already has it.
    private static string AddToDict(string dictBody, string insertion, string? hasKey)
    {
        // The \b means hasKey "V" matches "/V 5 0 R" but not "/Vx".
        if (hasKey != null && Regex.IsMatch(dictBody, "/" + hasKey + @"\b"))
        {
            return dictBody;
        }
        // The last >> closes the outermost dictionary, so nested dictionaries inside it are
        // untouched.
        int close = dictBody.LastIndexOf(">>", StringComparison.Ordinal);
        return dictBody.Insert(close, " " + insertion + " ");
    }

    // Unclaimed signature field (/FT /Sig, no /V) on the page whose /Rect covers at least half of `rect`;
    // the one with the largest coverage wins.
    internal static int? EmptySigFieldAt(string all, int pageObjNum, string rect)
    {
        // Returns null for a rectangle that can't be parsed or has zero area.
        var r = ParseRect(rect);
        if (r is null || r.Length != 4)
        {
            return null;
        }
        double x1 = Math.Min(r[0], r[2]), y1 = Math.Min(r[1], r[3]);
        double x2 = Math.Max(r[0], r[2]), y2 = Math.Max(r[1], r[3]);
        double area = (x2 - x1) * (y2 - y1);
        if (area <= 0)
        {
            return null;
        }
        int? best = null;
        double bestFrac = 0;
        foreach (int num in AnnotRefs(all, pageObjNum))
        {
            string body = ObjBody(all, num);
            // Skips bodies without /FT /Sig, and fields whose /V starts with a digit, a name, a
            // string or an array, meaning a value is already set.
            if (body.Length == 0 || !Regex.IsMatch(body, @"/FT\s*/Sig\b") || Regex.IsMatch(body, @"/V\s*[\d/<(\[]"))
            {
                continue;
            }
            var rectM = Regex.Match(body, @"/Rect\s*(\[[^\]]*\])");
            if (!rectM.Success) continue;
            var fr = ParseRect(rectM.Groups[1].Value);
            if (fr is null || fr.Length != 4) continue;
            double fx1 = Math.Min(fr[0], fr[2]), fy1 = Math.Min(fr[1], fr[3]);
            double fx2 = Math.Max(fr[0], fr[2]), fy2 = Math.Max(fr[1], fr[3]);
            // Computes the overlap width and height. A placement of [100 100 200 150] (area 5000)
            // and a field of [120 100 220 150] overlap by 80 x 50 = 4000, a fraction of 0.8.
            double ow = Math.Min(x2, fx2) - Math.Max(x1, fx1);
            double oh = Math.Min(y2, fy2) - Math.Max(y1, fy1);
            if (ow <= 0 || oh <= 0) continue;
            double frac = ow * oh / area;
            if (frac > bestFrac)
            {
                bestFrac = frac;
                best = num;
            }
        }
        // Only a field covering at least half the placement is claimed.
        return bestFrac >= 0.5 ? best : null;
    }

    // Object numbers in the page's /Annots array (inline or indirect).
    private static IEnumerable<int> AnnotRefs(string all, int pageObjNum)
    {
        string page = ObjBody(all, pageObjNum);
        string arr;
        // /Annots may be a reference to a separate array object or an inline array in the page.
        var annotsRef = Regex.Match(page, @"/Annots\s+(\d+)\s+\d+\s+R");
        if (annotsRef.Success)
        {
            arr = ObjBody(all, int.Parse(annotsRef.Groups[1].Value));
        }
        else
        {
            var m = Regex.Match(page, @"/Annots\s*\[");
            if (!m.Success) yield break;
            // An inline array is taken to end at the first ']' after /Annots.
            int close = page.IndexOf(']', m.Index);
            if (close < 0) yield break;
            int start = m.Index + m.Length;
            arr = page.Substring(start, close - start);
        }
        foreach (Match rm in Regex.Matches(arr, @"(\d+)\s+\d+\s+R"))
        {
            yield return int.Parse(rm.Groups[1].Value);
        }
    }

    // Claims an empty signature field: sets /V and, with a visible appearance, replaces its /Rect, /AP and /AS.
    private static string FillEmptyField(string fieldBody, int sigDictNum, string ap, string rect)
    {
        // A field that already has /V keeps it, and nothing is added.
        string body = AddToDict(fieldBody, $"/V {sigDictNum} 0 R", hasKey: "V");
        if (ap.Length > 0)
        {
            // Rect and AP are replaced only when there is an appearance; an invisible claim keeps
            // the field's own Rect.
            body = Regex.Replace(body, @"/Rect\s*\[[^\]]*\]", "/Rect " + rect);
            var m = Regex.Match(body, @"/AP\s*<<");
            if (m.Success)
            {
                // Counts << and >> pairs from inside /AP to find its matching close, so "/AP << /N
                // << ... >> >>" ends after the second >>.
                int vp = m.Index + m.Length, depth = 1;
                while (vp < body.Length - 1 && depth > 0)
                {
                    if (body[vp] == '<' && body[vp + 1] == '<') { depth++; vp += 2; }
                    else if (body[vp] == '>' && body[vp + 1] == '>') { depth--; vp += 2; }
                    else vp++;
                }
                // Removes the key together with its whole dictionary.
                body = body.Remove(m.Index, vp - m.Index);
            }
            body = Regex.Replace(body, @"/AS\s*/\w+", "");    // delete, not blank — `/AS /` is a syntax error
            body = AddToDict(body, ap.Trim(), hasKey: null);
        }
        return body;
    }

    /// <summary>
    /// Returns the page body, plus the number and text of a separately stored /Annots array when
    /// there is one, or 0 and an empty string otherwise.
    /// </summary>
    private static (string objStr, int pageAnnotNum, string pageAnnotStr) AddAnnotTo(string all, int pageObjNum, int fieldNum)
    {
        string body = ObjBody(all, pageObjNum);
        var annotsRef = Regex.Match(body, @"/Annots\s+(\d+)\s+\d+\s+R");
        if (annotsRef.Success)
        {
            // /Annots is an indirect reference — the actual array lives in a separate object, so edit
            // that object instead of the page.
            int annotsNum = int.Parse(annotsRef.Groups[1].Value);
            string arrayBody = ObjBody(all, annotsNum);
            int arrClose = arrayBody.LastIndexOf(']');
            // A body with no ']' is replaced by a one-element array.
            string newArray = arrClose >= 0 ? arrayBody.Insert(arrClose, $" {fieldNum} 0 R")
                                            : $"[{fieldNum} 0 R]";
            return (body, annotsNum, $"{annotsNum} 0 obj\n{newArray}\nendobj\n");
        }
        return (AddAnnot(body, fieldNum), 0, "");
    }

    /// <summary>
    /// Appends to an inline /Annots array, or adds a new one before the page's last &gt;&gt;.
    /// </summary>
    private static string AddAnnot(string pageBody, int fieldNum)
    {
        var m = Regex.Match(pageBody, @"/Annots\s*\[");
        if (m.Success)
        {
            int close = pageBody.IndexOf(']', m.Index);
            return pageBody.Insert(close, $" {fieldNum} 0 R");
        }
        int ins = pageBody.LastIndexOf(">>", StringComparison.Ordinal);
        return pageBody.Insert(ins, $" /Annots [{fieldNum} 0 R] ");
    }

    // `body` is an inline AcroForm dictionary that becomes object `acroNum`; without it, that object's own.
    private static (string objStr, int moddedNum, string moddedStr) BuildModifiedAcroForm(string all, int acroNum, int? fieldNum, string? body)
    {
        body ??= ObjBody(all, acroNum);
        int moddedNum = 0;
        string moddedStr = "";
        // A null fieldNum, as for a claimed field, skips the /Fields edit but still makes sure
        // /SigFlags is present.
        if (fieldNum.HasValue)
        {
            int f = fieldNum.Value;
            // An indirect /Fields array is rewritten as its own object and returned through
            // moddedNum for Sign to write.
            var fieldsRef = Regex.Match(body, @"/Fields\s+(\d+)\s+\d+\s+R");
            if (fieldsRef.Success)
            {
                moddedNum = int.Parse(fieldsRef.Groups[1].Value);
                string arrayBody = ObjBody(all, moddedNum);
                int close = arrayBody.LastIndexOf(']');
                string newArray = close >= 0 ? arrayBody.Insert(close, $" {f} 0 R")
                                              : $"[{f} 0 R]";
                moddedStr = $"{moddedNum} 0 obj\n{newArray}\nendobj\n";
            }
            else
            {
                var m = Regex.Match(body, @"/Fields\s*\[");
                if (m.Success)
                {
                    int close = body.IndexOf(']', m.Index);
                    body = body.Insert(close, $" {f} 0 R");
                }
                else
                {
                    int ins = body.LastIndexOf(">>", StringComparison.Ordinal);
                    body = body.Insert(ins, $" /Fields [{f} 0 R] ");
                }
            }
        }
        // An existing /SigFlags is kept whatever its value.
        if (!Regex.IsMatch(body, @"/SigFlags\b"))
        {
            body = body.Insert(body.LastIndexOf(">>", StringComparison.Ordinal), " /SigFlags 3 ");
        }
        return ($"{acroNum} 0 obj\n{body}\nendobj\n", moddedNum, moddedStr);
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Array.Copy(a, r, a.Length);
        Array.Copy(b, 0, r, a.Length, b.Length);
        return r;
    }

    // First four numbers of a PDF array such as a /Rect ([x1 y1 x2 y2]); null when there are fewer.
    internal static double[]? ParseRect(string arr)
    {
        // For example, "[10 20.5 -30 40 99]" gives {10, 20.5, -30, 40}; any numbers after the
        // fourth are ignored.
        var nums = Regex.Matches(arr, @"-?\d+(?:\.\d+)?");
        if (nums.Count < 4) return null;
        var result = new double[4];
        for (int i = 0; i < 4; i++)
            result[i] = double.Parse(nums[i].Value, System.Globalization.CultureInfo.InvariantCulture);
        return result;
    }
}
