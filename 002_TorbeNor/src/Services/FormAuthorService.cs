using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Color = (byte R, byte G, byte B);
using Rect = (double X, double Y, double Width, double Height);

namespace TorbeNor.Services;

// -----------------------------------------------------------------------------------------------
//  FormAuthorService — making form fields, not filling them.
//
//  An editor laying out a form — text boxes, date boxes, combo boxes, list boxes, check
//  boxes, radio buttons, buttons, image buttons and signature areas — and saving those
//  fields into the same file. PdfSharp has no high-level API for form fields, so this file
//  writes the AcroForm / Widget / appearance-stream dictionaries by hand, from the object
//  model PdfSharp already parsed.
// -----------------------------------------------------------------------------------------------

public static class FormAuthorService
{
    // Widget /Rect is in editor Base coordinates (96 dpi, top-left origin); the PDF is in
    // points with a bottom-left origin.
    const double D = 0.75;

    // /Ff bits (PDF 32000-1, Table 221 / 226 / 228).
    internal const int FfMultiline = 1 << 12, FfPushButton = 1 << 16,
              FfRadio = 1 << 15, FfCombo = 1 << 17, FfEditableChoice = 1 << 18,
              FfDoNotSpellCheck = 1 << 22;

    /// <summary>
    /// Widget key that stores the font family chosen in the editor. Keys a reader doesn't
    /// know are ignored, so other viewers simply fall back to the field's /DA font.
    /// </summary>
    public const string FontKey = "/SoldadexFont";

    // ================================================================== ADD
    //
    //  The rectangle handed in is already in editor Base units (96 dpi, TOP-left origin).

    /// <summary>
    /// Add one widget annotation + its field dictionary to one page (0-based), with a /DA
    /// naming the form's default font so the field can be typed into.
    /// </summary>
    public static byte[] AddField(byte[] bytes, int pageIndex, Rect rectBase, double pageHeightBase,
        NewFieldKind kind, string fieldName, double fontSizePt = 10)
    {
        // Reject a degenerate rectangle: it would otherwise be written into the file as is.
        if (rectBase.Width < 2 || rectBase.Height < 2) return bytes;

        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            // The unsigned compare rejects both a negative index and one past the end in one test.
            if ((uint)pageIndex >= (uint)doc.PageCount) return bytes;
            var page = doc.Pages[pageIndex];

            // Base to points is a factor of 0.75 and the Y axis flips: with a page 1056 Base high,
            // a box at Y 100 and 20 high becomes bottom (1056 - 120) * 0.75 = 702 and top (1056 -
            // 100) * 0.75 = 717.
            double x0 = rectBase.X * D;
            double x1 = (rectBase.X + rectBase.Width) * D;
            double top = (pageHeightBase - rectBase.Y) * D;
            double bottom = (pageHeightBase - (rectBase.Y + rectBase.Height)) * D;

            var form = GetOrCreateAcroForm(doc);
            // This also rewrites the form-wide /DA and /DR, so it runs before the widget's own /DA
            // is built from the resource name it returns.
            string fontRes = EnsureDefaultResources(doc, form);

            var requestedName = string.IsNullOrWhiteSpace(fieldName)
                ? DefaultName(kind) : fieldName.Trim();

            // A radio button is not one field but a GROUP: one parent field with the radio
            // bit and several kid widgets, each with its own on-state name. Every other kind
            // is a single field that is its own widget.
            if (kind == NewFieldKind.RadioButton)
                return AddRadioKid(doc, page, form, requestedName, fontRes, fontSizePt,
                    x0, bottom, x1, top);

            // Uniqueness is checked against top-level /Fields names only; a radio group reuses its
            // name on purpose and so takes a separate path.
            var fullName = UniqueName(form, requestedName);
            var dict = new PdfDictionary(doc);
            doc.Internals.AddObject(dict);

            dict.Elements["/Type"] = new PdfName("/Annot");
            dict.Elements["/Subtype"] = new PdfName("/Widget");
            dict.Elements["/T"] = new PdfString(fullName);
            // Flag value 4 is the print bit alone: no hidden, no read-only, no locked bits.
            dict.Elements["/F"] = new PdfInteger(4);   // print, nothing else
            dict.Elements["/Rect"] = new PdfArray(doc, new PdfReal(x0), new PdfReal(bottom),
                                                       new PdfReal(x1), new PdfReal(top));
            // The size is written with at most two decimals, so 10.125 becomes 10.13 in the /DA.
            dict.Elements["/DA"] = new PdfString($"/{fontRes} {fontSizePt.ToString("0.##", CultureInfo.InvariantCulture)} Tf 0 g");
            dict.Elements["/MK"] = BorderAndBackground(doc);

            switch (kind)
            {
                case NewFieldKind.Text:
                case NewFieldKind.Date:
                    dict.Elements["/FT"] = new PdfName("/Tx");
                    dict.Elements["/V"] = new PdfString("");
                    // The flags are replaced here rather than OR-ed, since the dictionary is new
                    // and holds no other bits.
                    dict.Elements["/Ff"] = new PdfInteger(FfDoNotSpellCheck);
                    if (kind == NewFieldKind.Date)
                        dict.Elements["/AA"] = DateFormatActions(doc);
                    break;

                case NewFieldKind.CheckBox:
                    dict.Elements["/FT"] = new PdfName("/Btn");
                    dict.Elements["/V"] = new PdfName("/Off");
                    dict.Elements["/AS"] = new PdfName("/Off");
                    dict.Elements["/AP"] = CheckAppearances(doc, x1 - x0, top - bottom, radio: false);
                    break;

                // Radio buttons returned early through AddRadioKid, so this branch is reached by
                // no call from this method.
                case NewFieldKind.RadioButton:
                    dict.Elements["/FT"] = new PdfName("/Btn");
                    dict.Elements["/Ff"] = new PdfInteger(FfRadio);
                    dict.Elements["/V"] = new PdfName("/Off");
                    dict.Elements["/AS"] = new PdfName("/Off");
                    dict.Elements["/AP"] = CheckAppearances(doc, x1 - x0, top - bottom, radio: true);
                    break;

                case NewFieldKind.ComboBox:
                case NewFieldKind.ListBox:
                    dict.Elements["/FT"] = new PdfName("/Ch");
                    if (kind == NewFieldKind.ComboBox) dict.Elements["/Ff"] = new PdfInteger(FfCombo);
                    // Three placeholder options, written as plain strings.
                    dict.Elements["/Opt"] = new PdfArray(doc, new PdfString("Option 1"),
                                                             new PdfString("Option 2"),
                                                             new PdfString("Option 3"));
                    dict.Elements["/V"] = new PdfString("");
                    break;

                case NewFieldKind.PushButton:
                    dict.Elements["/FT"] = new PdfName("/Btn");
                    dict.Elements["/Ff"] = new PdfInteger(FfPushButton);
                    // /MK was just set by BorderAndBackground, so the existing dictionary is
                    // reused and the border and background colours survive next to the caption.
                    var actionMk = dict.Elements.GetDictionary("/MK") ?? new PdfDictionary(doc);
                    actionMk.Elements["/CA"] = new PdfString(TorbeNor.Mvvm.Loc.Instance["form.btn.caption"]);
                    dict.Elements["/MK"] = actionMk;
                    // "Reset form" is an action every PDF viewer performs natively, with no script.
                    dict.Elements["/A"] = new PdfDictionary(doc)
                    {
                        Elements = { ["/Type"] = new PdfName("/Action"), ["/S"] = new PdfName("/ResetForm") }
                    };
                    break;

                case NewFieldKind.Image:
                    // A push button showing a picture instead of a caption — /MK /TP 1 is
                    // "icon only". The mouse-up script lets the person filling the form
                    // pick the image for this button.
                    dict.Elements["/FT"] = new PdfName("/Btn");
                    dict.Elements["/Ff"] = new PdfInteger(FfPushButton);
                    var imgMk = dict.Elements.GetDictionary("/MK") ?? new PdfDictionary(doc);
                    imgMk.Elements["/TP"] = new PdfInteger(1);      // 1 = icon only
                    // A single space keeps a /CA entry present while showing no caption text.
                    imgMk.Elements["/CA"] = new PdfString(" ");
                    dict.Elements["/MK"] = imgMk;

                    var imgAa = new PdfDictionary(doc);
                    imgAa.Elements["/U"] = JsAction(doc, "event.target.buttonImportIcon();");
                    dict.Elements["/AA"] = imgAa;
                    break;

                case NewFieldKind.Signature:
                    // An unsigned signature field: no /V yet, just a placeholder appearance.
                    dict.Elements["/FT"] = new PdfName("/Sig");
                    // A fresh /MK replaces the border and background set above, so a signature box
                    // is drawn by its own dashed appearance only.
                    dict.Elements["/MK"] = new PdfDictionary(doc);
                    dict.Elements["/AP"] = SignaturePlaceholder(doc, x1 - x0, top - bottom);
                    break;
            }

            // Tab order follows rows, top to bottom, unless the page already names one.
            SetRowTabOrder(page);

            // Wire both directions of the tree, then register with /Fields so a viewer
            // finds the field at all. A widget that is not reachable from the AcroForm is
            // not a field — it renders but it cannot be filled in.
            GetOrCreateAnnots(doc, page).Elements.Add(dict.Reference);
            // /P is set after the widget is listed on the page; both must point at the same page
            // or the field shows on one page and belongs to another.
            dict.Elements["/P"] = page.Reference;
            GetFields(doc, form).Elements.Add(dict.Reference);

            // NeedAppearances asks the viewer to redraw field appearances, since text and choice
            // fields are written here with no /AP of their own.
            form.Elements.SetBoolean("/NeedAppearances", true);

            using var ms = new MemoryStream();
            // The second argument turns off PdfSharp's validation pass on save.
            doc.Save(ms, false);
            return ms.ToArray();
        }
        catch { return bytes; }
    }

    /// <summary>
    /// Add one kid widget to a radio group, creating the group field when no radio field of
    /// that name exists yet. Each kid gets its own on-state name (/Choice1, /Choice2, ...).
    /// </summary>
    static byte[] AddRadioKid(PdfDocument doc, PdfPage page, PdfDictionary form, string groupName,
        string fontRes, double fontSizePt, double x0, double y0, double x1, double y1)
    {
        // Only top-level /Fields entries are searched for an existing group; a group nested under
        // another field is not found and a second one is created.
        var fields = GetFields(doc, form);
        PdfDictionary? group = null;
        for (int i = 0; i < fields.Elements.Count; i++)
        {
            var f = fields.Elements.GetDictionary(i);
            // A match needs the same name, /FT /Btn and the radio bit on the entry itself; a
            // checkbox of the same name does not become the group.
            if (f is not null && f.Elements.GetString("/T") == groupName
                && f.Elements.GetName("/FT") == "/Btn" && (Own(f, "/Ff") & FfRadio) != 0)
            {
                group = f;
                break;
            }
        }

        if (group is null)
        {
            group = new PdfDictionary(doc);
            doc.Internals.AddObject(group);
            group.Elements["/FT"] = new PdfName("/Btn");
            group.Elements["/Ff"] = new PdfInteger(FfRadio);
            group.Elements["/T"] = new PdfString(groupName);
            group.Elements["/V"] = new PdfName("/Off");
            group.Elements["/DA"] = new PdfString($"/{fontRes} {fontSizePt.ToString("0.##", CultureInfo.InvariantCulture)} Tf 0 g");
            // /Kids is made an indirect array so later kids can be appended to the same object.
            group.Elements["/Kids"] = NewIndirectArray(doc);
            fields.Elements.Add(group.Reference);
        }

        var kids = group.Elements.GetArray("/Kids");
        // An existing group may lack /Kids, so it is created before the count below is read.
        if (kids is null)
        {
            group.Elements["/Kids"] = NewIndirectArray(doc);
            kids = group.Elements.GetArray("/Kids")!;
        }

        // The on-state name follows the kid count: a group with two kids gives its third kid
        // /Choice3. After a kid is deleted a new one can take a name already used.
        string onName = "/Choice" + (kids.Elements.Count + 1).ToString();

        var kid = new PdfDictionary(doc);
        doc.Internals.AddObject(kid);
        kid.Elements["/Type"] = new PdfName("/Annot");
        kid.Elements["/Subtype"] = new PdfName("/Widget");
        kid.Elements["/F"] = new PdfInteger(4);
        kid.Elements["/Rect"] = new PdfArray(doc, new PdfReal(x0), new PdfReal(y0),
                                                  new PdfReal(x1), new PdfReal(y1));
        kid.Elements["/MK"] = BorderAndBackground(doc);
        kid.Elements["/AS"] = new PdfName("/Off");
        // The appearance carries the per-kid on-state, so checking one kid never lights the
        // others.
        kid.Elements["/AP"] = CheckAppearances(doc, x1 - x0, y1 - y0, radio: true, onName);
        // The kid holds no /T; name, flags and value live on the group through /Parent.
        kid.Elements["/Parent"] = group.Reference;
        kid.Elements["/P"] = page.Reference;
        kids.Elements.Add(kid.Reference);

        SetRowTabOrder(page);
        // The kid is added to the page annotations only, not to /Fields; it is reached as a field
        // through the group's /Kids.
        GetOrCreateAnnots(doc, page).Elements.Add(kid.Reference);
        form.Elements.SetBoolean("/NeedAppearances", true);

        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>/Tabs /R: tab order by rows, unless the page already sets an order.</summary>
    static void SetRowTabOrder(PdfPage page)
    {
        // An existing /Tabs entry, of any value, is left as it is.
        if (!page.Elements.ContainsKey("/Tabs"))
            page.Elements["/Tabs"] = new PdfName("/R");
    }

    // ================================================================== READ

    /// <summary>One field widget as the editor shows it, in Base units.</summary>
    public sealed record FormFieldBox(
        int AnnotIndex, string Name, NewFieldKind Kind, Rect RectBase, bool Required,
        double FontSizePt, string[] Options, Color? BorderColour, Color? BackColour,
        bool EditableChoice = false, string FontFamily = "", bool Signed = false,
        string? Layer = null, bool AutoSize = false, double BorderPt = 1,
        bool Multiline = false, string Tooltip = "");

    /// <summary>
    /// The editable frames on an already-saved PDF, for re-laying the editor after a reload.
    /// Widget annotations whose /FT is found on them or up their /Parent chain are the fields.
    /// </summary>
    public static IReadOnlyList<FormFieldBox> GetFieldBoxes(byte[] bytes, int pageIndex, double pageHeightBase)
    {
        var result = new List<FormFieldBox>();
        try
        {
            // Import mode is enough here, nothing is written back.
            using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
            if ((uint)pageIndex >= (uint)doc.PageCount) return result;
            var annots = doc.Pages[pageIndex].Elements.GetArray("/Annots");
            if (annots is null) return result;

            for (int i = 0; i < annots.Elements.Count; i++)
            {
                var d = annots.Elements.GetDictionary(i);
                if (d is null) continue;
                // Only widgets are form fields; links, ink and other annotations on the page are
                // skipped.
                if (d.Elements.GetName("/Subtype") != "/Widget") continue;   // skip links/ink overlays
                var type = FieldType(d);
                // A widget with no /FT on itself or any ancestor is not treated as a field.
                if (type is null) continue;

                var r = d.Elements.GetRectangle("/Rect");
                // /Rect corners may come in any order, so they are normalised to left, right, top
                // and bottom first.
                double l = Math.Min(r.X1, r.X2), x1 = Math.Max(r.X1, r.X2);
                double top = Math.Max(r.Y1, r.Y2), bottom = Math.Min(r.Y1, r.Y2);

                double bx = l / D;
                // Back to Base units with the Y axis flipped: top 717 pt on a 1056 Base page gives
                // Y 1056 - 956 = 100.
                double by = pageHeightBase - top / D;
                double bw = (x1 - l) / D;
                double bh = (top - bottom) / D;

                var options = ReadOptions(d);
                var mk = d.Elements.GetDictionary("/MK");
                var da = Inherited(d, x => x.Elements.GetString("/DA")) ?? "";

                // The annotation index i is kept so later edits can find the same widget; it stays
                // valid only while the page's /Annots array is unchanged.
                result.Add(new FormFieldBox(
                    i,
                    FieldName(d),
                    KindOf(d),
                    (bx, by, Math.Max(1, bw), Math.Max(1, bh)),
                    (Flags(d) & 2) != 0,
                    FontSizeFromDa(da),
                    options,
                    ColourFrom(mk?.Elements.GetArray("/BC")),
                    ColourFrom(mk?.Elements.GetArray("/BG")),
                    // Ff 262144 on a /Ch lets the person type a value of their own.
                    (Flags(d) & FfEditableChoice) != 0,
                    FontFamily: ResolveFamily(Inherited(d, x => x.Elements.GetString(FontKey)), da),
                    // /V present on the widget or any ancestor.
                    Signed: Inherited(d, x => x.Elements.ContainsKey("/V") ? "y" : null) is not null,
                    Layer: CommentLayers.NameOf(d),
                    // Auto size (/DA size 0) counts only for a single-line text box or a combo box.
                    AutoSize: ((KindOf(d) == NewFieldKind.Text && (Flags(d) & FfMultiline) == 0)
                               || KindOf(d) == NewFieldKind.ComboBox) && DaIsAuto(da),
                    BorderPt: FormService.AutoInsetPt(d),
                    Multiline: (Flags(d) & FfMultiline) != 0,
                    Tooltip: Inherited(d, x => x.Elements.GetString("/TU")) ?? ""));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// The option labels of a choice field: plain strings, or the label of an
    /// [export label] pair. Read through /Parent like the other inheritable keys.
    /// </summary>
    public static string[] ReadOptions(PdfDictionary a)
    {
        var list = new List<string>();
        var opt = InheritedArray(a, "/Opt");
        if (opt is not null)
            for (int i = 0; i < opt.Elements.Count; i++)
            {
                var item = opt.Elements[i];
                if (item is PdfString s)
                    list.Add(s.Value);
                else if (item is PdfArray pair && pair.Elements.Count > 0)
                {
                    // For a two-item [export label] pair the label is the second item; a one-item
                    // array uses its only item.
                    int k = pair.Elements.Count > 1 ? 1 : 0;
                    list.Add(pair.Elements[k] is PdfString label ? label.Value : pair.Elements.GetString(k));
                }
                else
                    list.Add(opt.Elements.GetString(i));
            }
        return list.ToArray();
    }

    /// <summary>
    /// The font family to show a field in: the editor's chosen family when one is stored,
    /// otherwise the font named by the /DA, mapped to an installed face; Arial as a fallback.
    /// </summary>
    public static string ResolveFamily(string? chosen, string? da)
    {
        if (!string.IsNullOrWhiteSpace(chosen)) return chosen.Trim();

        // The resource name is taken from the first "/Name size Tf" in the /DA; with no match the
        // family falls back to Arial.
        var m = Regex.Match(da ?? "", @"/([^\s/]+)\s+[\d.]+\s+Tf");
        string res = m.Success ? m.Groups[1].Value : "";
        string family =
            res.StartsWith("Helv", StringComparison.OrdinalIgnoreCase) ? "Arial" :
            res.StartsWith("Arial", StringComparison.OrdinalIgnoreCase) ? "Arial" :
            res.StartsWith("TiRo", StringComparison.OrdinalIgnoreCase) ? "Times New Roman" :
            res.StartsWith("Times", StringComparison.OrdinalIgnoreCase) ? "Times New Roman" :
            res.StartsWith("Cour", StringComparison.OrdinalIgnoreCase) ? "Courier New" :
            res.Contains("Sarabun", StringComparison.OrdinalIgnoreCase) ? "TH Sarabun New" :
            res.Length == 0 ? "Arial" :
            res.Replace("#20", " ");

        // A family that is not installed on this machine always becomes Arial.
        return Installed(family) ? family : "Arial";
    }

    static bool Installed(string family)
    {
        try
        {
            // Any exception while listing system fonts counts as not installed.
            return PdfFontSetup.Has(family);
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Which pages carry form fields at all. Cheap on purpose: the caller runs this on
    /// every open.
    /// </summary>
    public static bool[] PagesWithFields(byte[] bytes, int pageCount)
    {
        // A negative page count gives an empty array rather than an exception.
        var has = new bool[Math.Max(0, pageCount)];
        // No /AcroForm and no compressed object stream means no widget dictionary exists
        // at all — one scan instead of parsing every page of a plain document (the common case).
        if (bytes.AsSpan().IndexOf("/AcroForm"u8) < 0 && bytes.AsSpan().IndexOf("/ObjStm"u8) < 0) return has;
        if (PdfNameCensus.Of(bytes).CannotHaveSubtype("/Widget")) return has;
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
            // Pages beyond the count handed in are not examined, and a shorter document leaves the
            // rest of the array false.
            for (int p = 0; p < doc.PageCount && p < has.Length; p++)
            {
                var annots = doc.Pages[p].Elements.GetArray("/Annots");
                if (annots is null) continue;
                for (int i = 0; i < annots.Elements.Count; i++)
                {
                    var d = annots.Elements.GetDictionary(i);
                    if (d is null || d.Elements.GetName("/Subtype") != "/Widget") continue;
                    // A signature widget alone does not make the page a form page.
                    var t = FieldType(d);
                    if (t is null || t == "/Sig") continue;
                    has[p] = true;
                    // One form widget is enough to mark the page, so the rest of its annotations
                    // are skipped.
                    break;
                }
            }
        }
        catch { }
        return has;
    }

    // ================================================================== MUTATE

    /// <summary>
    /// Move/resize a field widget. A checkbox/radio appearance is drawn at the widget's
    /// size, so resizing rebuilds its /AP — otherwise the mark stays the size it was born
    /// at while the hit-box changes under it.
    /// </summary>
    public static byte[] SetFieldRect(byte[] bytes, int pageIndex, int annotIndex, Rect rectBase, double pageHeightBase)
        => Mutate(bytes, pageIndex, annotIndex, (doc, a) =>
        {
            // Same Base-to-point conversion and Y flip as in AddField.
            double x0 = rectBase.X * D;
            double x1 = (rectBase.X + rectBase.Width) * D;
            double top = (pageHeightBase - rectBase.Y) * D;
            double bottom = (pageHeightBase - (rectBase.Y + rectBase.Height)) * D;

            a.Elements["/Rect"] = new PdfArray(doc, new PdfReal(x0), new PdfReal(bottom),
                                                    new PdfReal(x1), new PdfReal(top));

            var radioKind = KindOf(a);
            if (radioKind is NewFieldKind.CheckBox or NewFieldKind.RadioButton)
            {
                // Keep the widget's own on-state name, so /AS and /V still point at a
                // drawn state after the redraw; /Yes when it has none.
                string keepOn = "/Yes";
                // The first key of /N that is not /Off is taken as the on-state, with no check
                // that only one such key exists.
                var keptN = a.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
                if (keptN is not null)
                    foreach (var state in keptN.Elements.Keys)
                    {
                        if (state != "/Off") { keepOn = state; break; }     // named ON state, whatever it is called
                    }
                a.Elements["/AP"] = CheckAppearances(doc,
                    x1 - x0, top - bottom, radioKind == NewFieldKind.RadioButton, keepOn);
            }
        }, redraw: true);

    /// <summary>
    /// Property-panel edit: name, required, default size, colours and — for choice fields —
    /// the options list; the tooltip (/TU) when one is given, an empty one taking it off.
    /// </summary>
    public static byte[] UpdateField(byte[] bytes, int pageIndex, int annotIndex,
                                     string? name, bool required, double fontSizePt,
                                     IReadOnlyList<string>? options,
                                     Color? borderColour = null, Color? backColour = null,
                                     bool setColours = false, string? tooltip = null)
        => Mutate(bytes, pageIndex, annotIndex, (doc, a) =>
        {
            // Colours are written on the WIDGET's own /MK. A null colour writes an empty
            // array: no border / no background.
            if (setColours)
            {
                // An existing /MK is changed in place so its other entries, such as a caption,
                // stay.
                var mk = a.Elements.GetDictionary("/MK") ?? new PdfDictionary(doc);
                mk.Elements["/BC"] = borderColour is { } c ? Rgb(doc, c) : new PdfArray(doc);
                mk.Elements["/BG"] = backColour is { } b ? Rgb(doc, b) : new PdfArray(doc);
                a.Elements["/MK"] = mk;
            }

            // Name, flags and options go on the parent when there is one, so a radio group is
            // renamed as a whole rather than one kid.
            var target = OwningField(a);

            if (!string.IsNullOrWhiteSpace(name))
                target.Elements["/T"] = new PdfString(name!.Trim());
            if (tooltip is not null)
            {
                if (tooltip.Trim().Length == 0) target.Elements.Remove("/TU");
                else target.Elements["/TU"] = new PdfString(tooltip.Trim(), PdfStringEncoding.Unicode);
            }

            // The flags are read through inheritance and then written on the owning field, so an
            // inherited value becomes a local copy there.
            int ff = Flags(a);
            ff = required ? ff | 2 : ff & ~2;
            target.Elements["/Ff"] = new PdfInteger(ff);

            // Only a positive size repoints the default appearance; otherwise the field's
            // own /DA stays as it is.
            if (fontSizePt > 0)
            {
                // The /DA is read from the widget only here; with none, a Helvetica 10 /DA is the
                // base the new size is put into.
                var del = a.Elements.GetString("/DA") ?? "/Helv 10 Tf 0 g";
                // Only the size number changes, the resource name is kept: "/SoldadexThai 0 Tf 0 g"
                // with 12 becomes "/SoldadexThai 12 Tf 0 g".
                var rep = System.Text.RegularExpressions.Regex.Replace(
                    del, @"/(\S+)\s+[\d.]+\s+Tf", $"/$1 {fontSizePt.ToString("0.##", CultureInfo.InvariantCulture)} Tf");
                a.Elements["/DA"] = new PdfString(rep);
            }

            // Options are written on the owning field, where /Opt is inherited from.
            if (options is not null
                && KindOf(a) is NewFieldKind.ComboBox or NewFieldKind.ListBox)
            {
                var opt = new PdfArray(doc);
                foreach (var o in options)
                {
                    // Blank entries are dropped, so an all-blank list writes an empty /Opt, which
                    // ReadOptions then reads as absent.
                    if (!string.IsNullOrWhiteSpace(o)) opt.Elements.Add(new PdfString(o.Trim()));
                }
                target.Elements["/Opt"] = opt;
            }
        }, redraw: true);

    /// <summary>
    /// Set the font family and/or size of one field. A size of 0 or less keeps the /DA.
    /// </summary>
    public static byte[] SetFieldTextStyle(byte[] bytes, int pageIndex, int annotIndex, string family, double sizePt)
        => Mutate(bytes, pageIndex, annotIndex, (doc, a) =>
        {
            if (!string.IsNullOrWhiteSpace(family))
                a.Elements[FontKey] = new PdfString(family.Trim());

            if (sizePt > 0)
            {
                // Unlike UpdateField, the /DA is read through /Parent, and the result is written
                // on the widget so only this widget changes.
                var da = Inherited(a, x => x.Elements.GetString("/DA")) ?? "/Helv 10 Tf 0 g";
                // A /DA without a font and size is replaced whole with a Helvetica one at the new
                // size.
                a.Elements["/DA"] = new PdfString(Regex.IsMatch(da, @"/\S+\s+[\d.]+\s+Tf")
                    ? Regex.Replace(da, @"/(\S+)\s+[\d.]+\s+Tf", $"/$1 {sizePt.ToString("0.##", CultureInfo.InvariantCulture)} Tf")
                    : $"/Helv {sizePt.ToString("0.##", CultureInfo.InvariantCulture)} Tf 0 g");
            }
        }, redraw: true);

    /// <summary>
    /// Check or uncheck a checkbox/radio: /AS on the widget and /V on the owning field.
    /// </summary>
    public static byte[] SetButtonState(byte[] bytes, int pageIndex, int annotIndex, bool on)
        => Mutate(bytes, pageIndex, annotIndex, (doc, a) =>
        {
            var kind = KindOf(a);
            // Other kinds are left alone; the save and redraw still run.
            if (kind is not (NewFieldKind.CheckBox or NewFieldKind.RadioButton)) return;

            var parent = OwningField(a);
            // /V uses the exact state NAME the widget's appearance is drawn under, so /V
            // and /AS can't drift from the drawn state.
            var onName = OnStateOf(a);
            if (kind == NewFieldKind.RadioButton)
            {
                // One on-state per group: the siblings go /Off before this one takes
                // the new state.
                var kids = parent.Elements.GetArray("/Kids");
                // Every kid of the owning field is set /Off, including this one, before it gets
                // its new state.
                if (kids is not null)
                    for (int i = 0; i < kids.Elements.Count; i++)
                        kids.Elements.GetDictionary(i)?.Elements.SetName("/AS", "/Off");
            }
            // With on false the widget and field both go /Off.
            a.Elements.SetName("/AS", on ? onName : "/Off");
            parent.Elements.SetName("/V", on ? onName : "/Off");
        }, redraw: false);

    /// <summary>What a button does when pressed.</summary>
    public enum ButtonAction { None, ResetForm, Other }

    public static ButtonAction PushButtonAction(byte[] bytes, int pageIndex, int annotIndex)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
            if ((uint)pageIndex >= (uint)doc.PageCount) return ButtonAction.None;
            // An out-of-range annotIndex gives null here, read as no action.
            var d = doc.Pages[pageIndex].Elements.GetArray("/Annots")?.Elements.GetDictionary(annotIndex);
            if (d is null) return ButtonAction.None;
            // /A first, then the mouse-down / mouse-up events of /AA.
            foreach (var a in ActionsOf(d))
                if (a.Elements.GetName("/S") == "/ResetForm") return ButtonAction.ResetForm;
            // Any /A, or /AA mouse-down or mouse-up action that is not a form reset, counts as
            // some other action.
            return ActionsOf(d).Any() ? ButtonAction.Other : ButtonAction.None;
        }
        catch { return ButtonAction.None; }
    }

    static IEnumerable<PdfDictionary> ActionsOf(PdfDictionary a)
    {
        if (a.Elements.GetDictionary("/A") is { } act) yield return act;
        if (a.Elements.GetDictionary("/AA") is { } aa)
            foreach (var ev in new[] { "/D", "/U" })
                if (aa.Elements.GetDictionary(ev) is { } d) yield return d;
    }

    /// <summary>One field's stored shape, so a copied field can be rebuilt where it is
    /// pasted. The name is made unique again when the copy is added.</summary>
    public sealed record FieldTemplate(
        NewFieldKind Kind, string Name, bool Required, double FontSizePt,
        string[] Options, Color? Border, Color? Back, string FontFamily,
        double WidthBase, double HeightBase);

    /// <summary>The field at that widget index, or null when there is none.</summary>
    public static FieldTemplate? CopyField(byte[] bytes, int pageIndex, int annotIndex, double pageHeightBase)
    {
        // The whole page is read to find one widget; an index that is not a field widget gives
        // null.
        foreach (var b in GetFieldBoxes(bytes, pageIndex, pageHeightBase))
            if (b.AnnotIndex == annotIndex)
                return new FieldTemplate(b.Kind, b.Name, b.Required, b.FontSizePt, b.Options,
                                         b.BorderColour, b.BackColour, b.FontFamily,
                                         b.RectBase.Width, b.RectBase.Height);
        return null;
    }

    /// <summary>
    /// Add a copied field at the given rectangle (Base units) and apply the rest of its
    /// style: required flag, size, options, colours and font family.
    /// </summary>
    public static byte[] PasteField(byte[] bytes, int pageIndex, Rect rectBase, double pageHeightBase,
        FieldTemplate t)
    {
        byte[] made = AddField(bytes, pageIndex, rectBase, pageHeightBase, t.Kind, t.Name,
            t.FontSizePt > 0 ? t.FontSizePt : 10);
        // The same array coming back means AddField failed or refused the rectangle, so nothing
        // else is applied.
        if (made == bytes) return bytes;

        // The new field IS the last one on that page — read its widget index back
        // rather than guessing from the name (two copies can share one).
        var boxes = GetFieldBoxes(made, pageIndex, pageHeightBase);
        if (boxes.Count == 0) return made;
        int w = boxes[^1].AnnotIndex;

        // The name just given by AddField is passed again so UpdateField keeps it and does not
        // bring back the copied name.
        made = UpdateField(made, pageIndex, w, boxes[^1].Name, t.Required,
                        t.FontSizePt, t.Options.Length > 0 ? t.Options : null,
                        t.Border, t.Back, setColours: true);

        if (!string.IsNullOrWhiteSpace(t.FontFamily))
            made = SetFieldTextStyle(made, pageIndex, w, t.FontFamily, 0);
        return made;
    }

    // ================================================================== helpers

    /// <summary>Is this widget a signature field (/FT /Sig, inherited) with no /V yet?</summary>
    public static bool IsUnsignedSignatureField(byte[] bytes, int pageIndex, int annotIndex)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
            if ((uint)pageIndex >= (uint)doc.PageCount) return false;
            var annot = doc.Pages[pageIndex].Elements.GetArray("/Annots")
                               ?.Elements.GetDictionary(annotIndex);
            if (annot is null) return false;
            // Both the type and the "no /V" test follow /Parent, so a value on the group counts as
            // signed.
            return Inherited(annot, x => x.Elements.GetName("/FT") is { Length: > 0 } t ? t : null) == "/Sig"
                && Inherited(annot, d => d.Elements.ContainsKey("/V") ? "y" : null) is null;
        }
        catch { return false; }
    }

    /// <summary>Is a checkbox/radio widget currently in its ON state (/AS not /Off)?</summary>
    public static bool IsButtonOn(byte[] bytes, int pageIndex, int annotIndex)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
            if ((uint)pageIndex >= (uint)doc.PageCount) return false;
            var a = doc.Pages[pageIndex].Elements.GetArray("/Annots")?.Elements.GetDictionary(annotIndex);
            var s = a?.Elements.GetName("/AS");
            // A missing or empty /AS counts as off.
            return s is { Length: > 0 } && s != "/Off";
        }
        catch { return false; }
    }

    /// <summary>
    /// The appearance-state NAME a button widget is drawn under when on — the first /N key
    /// that is not /Off. Falls back to /Yes so a widget without /N still has a target.
    /// </summary>
    internal static string OnStateOf(PdfDictionary a)
    {
        var n = a.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
        if (n is not null)
            foreach (var state in n.Elements.Keys)
                if (state != "/Off") return state;
        return "/Yes";
    }

    /// <summary>
    /// Will the person type into this field? Text boxes, the two /Ch kinds and date boxes;
    /// everything else is clicked.
    /// </summary>
    public static bool IsTypable(NewFieldKind k) =>
        k is NewFieldKind.Text or NewFieldKind.ComboBox or NewFieldKind.ListBox or NewFieldKind.Date;

    /// <summary>
    /// Remove a field: the annotation, and — when it was the last widget of its field — the
    /// field dictionary too, so /Fields holds no entry left without a widget.
    /// </summary>
    public static byte[] DeleteField(byte[] bytes, int pageIndex, int annotIndex)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            if ((uint)pageIndex >= (uint)doc.PageCount) return bytes;
            var annots = doc.Pages[pageIndex].Elements.GetArray("/Annots");
            if (annots is null || (uint)annotIndex >= (uint)annots.Elements.Count) return bytes;
            // The raw item is kept, reference or dictionary, so it can be compared against /Kids
            // and /Fields by object number.
            var widget = annots.Elements[annotIndex];

            var form = ((PdfDictionary)doc.Internals.Catalog).Elements
                .GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
            var owner = annots.Elements.GetDictionary(annotIndex)
                              ?.Elements.GetDictionary("/Parent");

            var kids = owner?.Elements.GetArray("/Kids");
            if (kids is not null)
            {
                // Removal runs from the end so earlier indices stay valid while entries are
                // removed.
                for (int i = kids.Elements.Count - 1; i >= 0; i--)
                    if (SameObject(kids.Elements[i], widget)) kids.Elements.RemoveAt(i);
                // The parent leaves /Fields only once its last kid is gone; a group with kids left
                // stays listed.
                if (kids.Elements.Count == 0 && form is not null)
                    for (int i = form.Elements.Count - 1; i >= 0; i--)
                        if (SameObject(form.Elements[i], owner!)) form.Elements.RemoveAt(i);
            }
            else if (form is not null)
            {
                for (int i = form.Elements.Count - 1; i >= 0; i--)
                    if (SameObject(form.Elements[i], widget)) form.Elements.RemoveAt(i);
            }

            // The widget leaves /Annots last, after the index was used to find it above.
            annots.Elements.RemoveAt(annotIndex);
            using var ms = new MemoryStream();
            doc.Save(ms, false);
            return ms.ToArray();
        }
        catch { return bytes; }
    }

    /// <summary>Two items name the same object — an entry can be a reference or the
    /// dictionary itself.</summary>
    static bool SameObject(PdfItem a, PdfItem b)
    {
        var ra = a is PdfReference ref1 ? ref1 : (a as PdfDictionary)?.Reference;
        var rb = b is PdfReference ref2 ? ref2 : (b as PdfDictionary)?.Reference;
        // Two direct objects with no reference never compare equal, even when they are the same
        // instance.
        return ra is not null && rb is not null && ra.ObjectID == rb.ObjectID;
    }

    /// <summary>
    /// Shared save-back for per-annotation edits. Any failure falls back to the
    /// original bytes rather than producing a corrupt save.
    /// </summary>
    static byte[] Mutate(byte[] bytes, int pageIndex, int annotIndex,
                         Action<PdfDocument, PdfDictionary> edit, bool redraw = false)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            if ((uint)pageIndex >= (uint)doc.PageCount) return bytes;
            var annots = doc.Pages[pageIndex].Elements.GetArray("/Annots");
            if (annots is null || (uint)annotIndex >= (uint)annots.Elements.Count) return bytes;
            var a = annots.Elements.GetDictionary(annotIndex);
            // Only a widget is edited; any other annotation at that index leaves the bytes as they
            // were.
            if (a is null || a.Elements.GetName("/Subtype") != "/Widget") return bytes;

            edit(doc, a);

            using var ms = new MemoryStream();
            doc.Save(ms, false);
            // With redraw set, appearances are rebuilt from the saved bytes after the edit.
            return redraw ? FormService.RedrawAppearances(ms.ToArray()) : ms.ToArray();
        }
        catch { return bytes; }
    }

    /// <summary>/Ff is inheritable like /FT, and real forms often keep flags on the
    /// group rather than on each kid.</summary>
    internal static int Flags(PdfDictionary a)
        => Inherited(a, x => x.Elements.ContainsKey("/Ff")
                ? x.Elements.GetInteger("/Ff") : (int?)null) ?? 0;

    /// <summary>The field's name, read up the /Parent chain like /FT.</summary>
    static string FieldName(PdfDictionary a)
        => Inherited(a, x => x.Elements.GetString("/T") is { Length: > 0 } n ? n : null) ?? "";

    static int? Inherited(PdfDictionary a, Func<PdfDictionary, int?> pick)
    {
        // The walk stops after 8 levels, which also ends a /Parent loop.
        var d = a; for (int hop = 0; d is not null && hop < 8; d = d.Elements.GetDictionary("/Parent"), hop++)
            if (pick(d) is { } v) return v;
        return null;
    }

    static PdfArray? InheritedArray(PdfDictionary a, string key)
    {
        var d = a; for (int hop = 0; d is not null && hop < 8; d = d.Elements.GetDictionary("/Parent"), hop++)
        {
            var arr = d.Elements.GetArray(key);
            // Empty counts as absent: a widget with `/Opt []` must not shadow the
            // group's real options.
            if (arr is not null && arr.Elements.Count > 0) return arr;
        }
        return null;
    }

    /// <summary>/T, /DA and /FT may live on the widget or on an ancestor.</summary>
    static string? Inherited(PdfDictionary a, Func<PdfDictionary, string?> pick)
    {
        // An empty string counts as absent, so the walk goes on to the parent.
        var d = a; for (int hop = 0; d is not null && hop < 8; d = d.Elements.GetDictionary("/Parent"), hop++)
            if (pick(d) is { Length: > 0 } v) return v;
        return null;
    }

    /// <summary>
    /// The dictionary a field's name, flags and value live on: the widget's /Parent when it
    /// has one, otherwise the widget itself.
    /// </summary>
    static PdfDictionary OwningField(PdfDictionary widget)
        => widget.Elements.GetDictionary("/Parent") ?? widget;

    /// <summary>
    /// The field type, from the widget or the first ancestor that carries /FT.
    /// </summary>
    static string? FieldType(PdfDictionary a)
    {
        var d = a;
        for (int hop = 0; d is not null && hop < 8; d = d.Elements.GetDictionary("/Parent"), hop++)
        {
            var t = d.Elements.GetName("/FT");
            if (!string.IsNullOrEmpty(t)) return t;
        }
        return null;
    }

    static NewFieldKind KindOf(PdfDictionary a) =>
        FieldType(a) switch
        {
            "/Btn" when (Flags(a) & FfPushButton) != 0 => ImportsAnIcon(a) ? NewFieldKind.Image : NewFieldKind.PushButton,
            "/Btn" when (Flags(a) & FfRadio) == 0 => NewFieldKind.CheckBox,
            "/Btn" => NewFieldKind.RadioButton,
            "/Ch" when (Flags(a) & FfCombo) != 0 => NewFieldKind.ComboBox,
            "/Ch" => NewFieldKind.ListBox,
            "/Sig" => NewFieldKind.Signature,
            _ when IsDateField(a) => NewFieldKind.Date,
            _ => NewFieldKind.Text,
        };

    /// <summary>A date box: the widget's /AA carries the AFDate Format/Keystroke actions.
    /// Read through /Parent too — real forms keep formatter actions on the field,
    /// not the kid.</summary>
    static bool IsDateField(PdfDictionary a)
    {
        // Like the other walks this stops after 8 levels; a dictionary that is its own parent
        // also stops a loop.
        int hop = 0;
        for (var d = a; d is not null && hop < 8; d = d.Elements.GetDictionary("/Parent"), hop++)
        {
            var aa = d.Elements.GetDictionary("/AA");
            if (aa is not null)
                foreach (var ev in new[] { "/F", "/K" })
                {
                    var act = aa.Elements.GetDictionary(ev);
                    if (act is not null && ScriptOf(act).Contains("AFDate_", StringComparison.Ordinal))
                        return true;
                }
            // Stop on a dictionary that names itself as its parent.
            if (ReferenceEquals(d, d.Elements.GetDictionary("/Parent"))) break;
        }
        return false;
    }

    /// <summary>An action's JavaScript, whether its /JS is a string or a stream object;
    /// stream content is read as Latin-1.</summary>
    static string ScriptOf(PdfDictionary action)
    {
        var item = action.Elements["/JS"];
        // /JS may be an indirect object, so the reference is followed first.
        if (item is PdfReference r) item = r.Value;
        return item switch
        {
            PdfString s => s.Value,
            PdfDictionary d when d.Stream is { } st => System.Text.Encoding.Latin1.GetString(st.UnfilteredValue),
            _ => "",
        };
    }

    /// <summary>
    /// Is this push button an image button — one whose /AA scripts call buttonImportIcon?
    /// </summary>
    static bool ImportsAnIcon(PdfDictionary a)
    {
        var actions = a.Elements.GetDictionary("/AA");
        if (actions is not null)
            foreach (var ev in actions.Elements.Keys)
            {
                // Only a string /JS is looked at here; a script kept in a stream is not seen.
                var script = actions.Elements.GetDictionary(ev)?.Elements.GetString("/JS");
                if (script is not null && script.Contains("buttonImportIcon")) return true;
            }
        return false;
    }

    /// <summary>A /Ff-style integer read from this dictionary only, 0 when absent.</summary>
    static int Own(PdfDictionary d, string key)
        => d.Elements.ContainsKey(key) ? d.Elements.GetInteger(key) : 0;

    /// <summary>Is the /DA font size 0, i.e. auto-size?</summary>
    static bool DaIsAuto(string? da)
    {
        var m = Regex.Match(da ?? "", @"/\S+\s+([\d.]+)\s+Tf");
        // Only an exact 0 counts as auto; a missing or unreadable /DA is not auto.
        return m.Success
            && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
            && size == 0;
    }

    /// <summary>The /DA font size, or 10 when it is missing, unreadable or auto.</summary>
    static double FontSizeFromDa(string? da)
    {
        if (string.IsNullOrEmpty(da)) return 10;
        var m = Regex.Match(da, @"/\S+\s+([\d.]+)\s+Tf");
        if (!m.Success
            || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
            || !(size > 0))
            return 10;
        return size;
    }

    static string DefaultName(NewFieldKind k) => k switch
    {
        NewFieldKind.CheckBox => "Check",
        NewFieldKind.RadioButton => "Radio",
        NewFieldKind.ComboBox => "Dropdown",
        NewFieldKind.ListBox => "List",
        NewFieldKind.PushButton => "Clear form",
        NewFieldKind.Image => "Picture",
        NewFieldKind.Signature => "Signature",
        NewFieldKind.Date => "Date",
        _ => "Text",
    };

    /// <summary>A name not yet used by a top-level field: the wanted one, or the wanted
    /// one followed by " 2", " 3", ...</summary>
    static string UniqueName(PdfDictionary form, string wanted)
    {
        var existing = new HashSet<string>();
        var fields = form.Elements.GetArray("/Fields");
        if (fields is not null)
            for (int i = 0; i < fields.Elements.Count; i++)
            {
                var n = fields.Elements.GetDictionary(i)?.Elements.GetString("/T");
                if (!string.IsNullOrEmpty(n)) existing.Add(n!);
            }

        if (!existing.Contains(wanted)) return wanted;
        // The search has no upper bound; it ends at the first free suffix, since the set of names
        // is finite.
        for (int i = 2; ; i++)
        {
            var candidate = $"{wanted} {i}";
            if (!existing.Contains(candidate)) return candidate;
        }
    }

    static PdfDictionary GetOrCreateAcroForm(PdfDocument doc)
    {
        var cat = doc.Internals.Catalog;
        var existing = ((PdfDictionary)cat).Elements.GetDictionary("/AcroForm");
        if (existing is not null) return existing;

        var d = new PdfDictionary(doc);
        doc.Internals.AddObject(d);
        d.Elements["/Fields"] = NewIndirectArray(doc);
        ((PdfDictionary)cat).Elements["/AcroForm"] = d.Reference;
        return d;
    }

    /// <summary>
    /// The form's default resources: Helvetica as /Helv, plus the embedded Unicode font as
    /// /SoldadexThai when it can be embedded. Sets the AcroForm /DA and returns the resource
    /// name fields should use.
    /// </summary>
    static string EnsureDefaultResources(PdfDocument doc, PdfDictionary form)
    {
        // An existing /DR and font dictionary are reused, so fonts a document already lists stay.
        var dr = form.Elements.GetDictionary("/DR") ?? new PdfDictionary(doc);
        var fonts = dr.Elements.GetDictionary("/Font") ?? new PdfDictionary(doc);

        // Helvetica is ALWAYS present — the fallback every viewer can draw from memory.
        if (!fonts.Elements.ContainsKey("/Helv"))
        {
            var font = new PdfDictionary(doc);
            doc.Internals.AddObject(font);
            font.Elements["/Type"] = new PdfName("/Font");
            font.Elements["/Subtype"] = new PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfName("/Helvetica");
            font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
            fonts.Elements["/Helv"] = font.Reference;
        }

        string res = "Helv";   // the always-present fallback; replaced by /SoldadexThai below

        // One shared Unicode face per document, so field text with Thai can be shown and
        // edited; Helvetica has no Thai glyphs.
        if (fonts.Elements.ContainsKey("/SoldadexThai")) res = "SoldadexThai";
        else if (CidFontEmbedder.EnsureFont(doc) is { } embedded) { fonts.Elements["/SoldadexThai"] = embedded; res = "SoldadexThai"; }

        dr.Elements["/Font"] = fonts;
        form.Elements["/DR"] = dr;

        // The form-wide default appearance; font size 0 = auto-size to the widget.
        form.Elements["/DA"] = new PdfString($"/{res} 0 Tf 0 g");

        return res;
    }

    static PdfArray GetFields(PdfDocument doc, PdfDictionary form)
    {
        var existing = form.Elements.GetArray("/Fields");
        if (existing is not null) return existing;
        var item = NewIndirectArray(doc);
        form.Elements["/Fields"] = item;
        // The new array was written as a reference, so its value is fetched to hand back the array
        // itself.
        return (PdfArray)((PdfReference)item).Value;
    }

    static PdfArray GetOrCreateAnnots(PdfDocument doc, PdfPage page)
    {
        var existing = page.Elements.GetArray("/Annots");
        if (existing is not null) return existing;
        var item = NewIndirectArray(doc);
        page.Elements["/Annots"] = item;
        return (PdfArray)((PdfReference)item).Value;
    }

    static PdfItem NewIndirectArray(PdfDocument doc)
    {
        var arr = new PdfArray(doc);
        doc.Internals.AddObject(arr);
        return arr.Reference;
    }

    /// <summary>/MK border + face colours — what turns a bare /Rect into a box someone can
    /// see before they have typed anything into it.</summary>
    static PdfDictionary BorderAndBackground(PdfDocument doc) => new(doc)
    {
        Elements =
        {
            ["/BC"] = Rgb(doc, (0x8C, 0x8C, 0x99)),   // border
            ["/BG"] = Rgb(doc, (255, 255, 255)),      // background
        }
    };

    static PdfArray Rgb(PdfDocument doc, Color c) =>
        new(doc, new PdfReal(c.R / 255.0), new PdfReal(c.G / 255.0), new PdfReal(c.B / 255.0));

    /// <summary>Inverse of <see cref="Rgb"/> — /BC and /BG are 1-, 3- or 4-number colour
    /// arrays, and a value outside 0..1 must still land inside a Color.</summary>
    static Color? ColourFrom(PdfArray? a)
    {
        if (a is null || a.Elements.Count == 0) return null;
        double V(int i) => a.Elements.GetReal(i);
        // Channels are clamped to 0..255, so a component of 1.2 gives 255 rather than wrapping.
        byte B(double v) => (byte)Math.Clamp(v * 255.0, 0, 255);
        return a.Elements.Count switch
        {
            1 => (B(V(0)), B(V(0)), B(V(0))),                 // gray
            3 => (B(V(0)), B(V(1)), B(V(2))),                 // rgb
            4 => (B((1 - V(0)) * (1 - V(3))),                 // cmyk → rgb
                               B((1 - V(1)) * (1 - V(3))),
                               B((1 - V(2)) * (1 - V(3)))),
            _ => null                                                      // unknown colour space: leave it — never default a drawn colour
        };
    }

    /// <summary>
    /// A checkbox/radio /AP /N with an /Off and an on state, drawn at the widget's size.
    /// The on state is named <paramref name="onName"/>, /Yes by default.
    /// </summary>
    static PdfDictionary CheckAppearances(PdfDocument doc, double w, double h, bool radio, string onName = "/Yes")
    {
        var n = new PdfDictionary(doc);
        n.Elements["/Off"] = Stream(doc, BoxContent(w, h, radio, on: false), w, h);
        // Both states are drawn at the widget's size in points, so resizing the widget needs new
        // streams.
        n.Elements[onName] = Stream(doc, BoxContent(w, h, radio, on: true), w, h);

        return new PdfDictionary(doc) { Elements = { ["/N"] = n } };
    }

    /// <summary>
    /// The content of one button state: a white face with a gray hairline frame, plus — when
    /// on — a filled dot for a radio or a check stroke for a checkbox.
    /// </summary>
    static string BoxContent(double w, double h, bool radio, bool on)
    {
        var sb = new System.Text.StringBuilder();
        // Paper backing + a gray hairline frame so the box reads as a form control even in
        // its off state.
        sb.Append("q 1 1 1 rg 0 0 ").Append(F(w)).Append(' ').Append(F(h)).Append(" re f Q\n");
        // The frame is inset by half the 0.7 line width so the stroke stays inside the BBox.
        sb.Append("q 0.55 0.55 0.6 RG 0.7 w 0.35 0.35 ").Append(F(w - 0.7)).Append(' ')
          .Append(F(h - 0.7)).Append(" re S Q\n");
        if (!on) return sb.ToString();

        double cx = w / 2, cy = h / 2;
        // The mark is 28% of the shorter side: a 15 by 20 pt box gives r = 4.2 pt.
        double r = Math.Min(w, h) * 0.28;
        if (radio)
        {
            // 0.5523 times r is the control-point distance that makes four cubic curves a close
            // circle.
            double k = r * 0.5523; // bezier circle
            sb.Append("q 0 g ").Append(F(cx + r)).Append(' ').Append(F(cy)).Append(" m ")
              .Append(F(cx + r)).Append(' ').Append(F(cy + k)).Append(' ').Append(F(cx + k)).Append(' ').Append(F(cy + r)).Append(' ').Append(F(cx)).Append(' ').Append(F(cy + r)).Append(" c ")
              .Append(F(cx - k)).Append(' ').Append(F(cy + r)).Append(' ').Append(F(cx - r)).Append(' ').Append(F(cy + k)).Append(' ').Append(F(cx - r)).Append(' ').Append(F(cy)).Append(" c ")
              .Append(F(cx - r)).Append(' ').Append(F(cy - k)).Append(' ').Append(F(cx - k)).Append(' ').Append(F(cy - r)).Append(' ').Append(F(cx)).Append(' ').Append(F(cy - r)).Append(" c ")
              .Append(F(cx + k)).Append(' ').Append(F(cy - r)).Append(' ').Append(F(cx + r)).Append(' ').Append(F(cy - k)).Append(' ').Append(F(cx + r)).Append(' ').Append(F(cy)).Append(" c f Q\n");
        }
        else
        {
            // A check stroke through the centre.
            sb.Append("q 0 G 1.4 w ").Append(F(cx - r)).Append(' ').Append(F(cy)).Append(" m ")
              .Append(F(cx - r * 0.2)).Append(' ').Append(F(cy - r * 0.8)).Append(" l ")
              .Append(F(cx + r)).Append(' ').Append(F(cy + r * 0.8)).Append(" l S Q\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Draws the caption of an unsigned signature box as a picture put into the document, from the
    /// caption and the box's width and height in Base units; null draws none. The editor sets it
    /// (<c>FormCaption.Picture</c>): drawing text into a picture takes WPF.
    /// </summary>
    internal static Func<PdfDocument, string, double, double, PdfDictionary?>? CaptionPicture { get; set; }

    /// <summary>
    /// An unsigned signature widget's /N: a dashed frame with the localised caption drawn
    /// as an image, so every viewer shows it without needing a font.
    /// </summary>
    static PdfDictionary SignaturePlaceholder(PdfDocument doc, double w, double h)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("q 0.42 0.47 0.58 RG 1 w [4 3] 0 d 0.5 0.5 ").Append(F(w - 1)).Append(' ')
          .Append(F(h - 1)).Append(" re S Q").Append('\n');

        var resources = new PdfDictionary(doc);
        string caption = TorbeNor.Mvvm.Loc.Instance["form.sig.placeholder"];
        // The caption is rendered in Base units so the image matches the editor's size for the
        // box.
        double wBase = w / D;
        double hBase = h / D;
        var image = CaptionPicture?.Invoke(doc, caption, wBase, hBase);
        if (image is not null)
        {
            var xobjects = new PdfDictionary(doc);
            xobjects.Elements["/Im"] = image.Reference;
            resources.Elements["/XObject"] = xobjects;
            // The image is scaled to the full BBox, w by h points.
            sb.Append("q ").Append(F(w)).Append(" 0 0 ").Append(F(h)).Append(" 0 0 cm /Im Do Q").Append('\n');
        }

        var st = new PdfDictionary(doc);
        doc.Internals.AddObject(st);
        st.Elements["/Type"] = new PdfName("/XObject");
        st.Elements["/Subtype"] = new PdfName("/Form");
        st.Elements["/BBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(w), new PdfReal(h));
        st.Elements["/Resources"] = resources;
        // The content is ASCII operators and numbers only, so Latin-1 keeps it byte for byte.
        st.CreateStream(System.Text.Encoding.Latin1.GetBytes(sb.ToString()));

        return new PdfDictionary(doc) { Elements = { ["/N"] = st.Reference } };
    }

    static PdfItem Stream(PdfDocument doc, string content, double w, double h)
    {
        var st = new PdfDictionary(doc);
        doc.Internals.AddObject(st);
        st.Elements["/Type"] = new PdfName("/XObject");
        st.Elements["/Subtype"] = new PdfName("/Form");
        st.Elements["/BBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(w), new PdfReal(h));
        st.Elements["/Resources"] = new PdfDictionary(doc);
        st.CreateStream(System.Text.Encoding.ASCII.GetBytes(content));
        return st.Reference;
    }

    /// <summary>
    /// The two JS actions of a date box — Format runs when the field loses focus,
    /// Keystroke checks what is typed. Both use dd/mm/yyyy.
    /// </summary>
    static PdfDictionary DateFormatActions(PdfDocument doc) => new(doc)
    {
        Elements =
        {
            ["/F"] = JsAction(doc, "AFDate_FormatEx(\"dd/mm/yyyy\");"),
            ["/K"] = JsAction(doc, "AFDate_KeystrokeEx(\"dd/mm/yyyy\");"),
        }
    };

    static PdfItem JsAction(PdfDocument doc, string js)
    {
        var a = new PdfDictionary(doc);
        doc.Internals.AddObject(a);
        a.Elements["/Type"] = new PdfName("/Action");
        a.Elements["/S"] = new PdfName("/JavaScript");
        a.Elements["/JS"] = new PdfString(js);
        return a.Reference;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal sign whatever the machine's locale, and at most
    /// three decimals are written.
    /// </summary>
    static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
