/*
 * Exercises FormAuthorService and FormService on PDFs held as byte arrays. Calls take a PDF and
 * return one, so each test threads a single variable through adding, filling, copying, deleting
 * and reordering fields. Fields are addressed by page index and by the widget's position in the
 * page's /Annots array. Rectangles are given from the top-left in Base units, which the services
 * convert using the page height. Form() hand-builds a reference AcroForm whose values, data files
 * and tab order the later tests check. PdfSharp reopens the results in Import mode to inspect
 * their raw dictionaries.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;

namespace TorbeNor.Tests;

/// <summary>
/// Fields added, filled in place, copied, pasted, moved and deleted (FormAuthorService); filling
/// forms, form data in and out, merge, and the fields' order on the page (FormService).
/// </summary>
public sealed class FormTests
{
    /// <summary>The height of the tests' A4 pages in Base units (96 dpi).</summary>
    const double PageHeight = 842 / 0.75;

    /// <summary>
    /// Returns the widget at position annot in the page's /Annots array, which is the same index
    /// the services report as AnnotIndex.
    /// </summary>
    static PdfDictionary Widget(PdfDocument doc, int page, int annot) => doc.Pages[page].Elements.GetArray("/Annots")!.Elements.GetDictionary(annot)!;

    /// <summary>
    /// Rounds each value to three decimals, so floating-point residue from the Base-to-point
    /// conversion does not break tuple equality.
    /// </summary>
    static (double, double, double, double) Rounded((double X, double Y, double Width, double Height) r)
        => (Math.Round(r.X, 3), Math.Round(r.Y, 3), Math.Round(r.Width, 3), Math.Round(r.Height, 3));

    [Fact]
    public void AddedTextFieldAndCheckBoxAreFilledInPlace()
    {
        // Two blank A4 pages. PagesWithFields takes the page count and returns one flag per page.
        var blank = Pdf(null, [A4, A4]);
        Assert.Equal([false, false], FormAuthorService.PagesWithFields(blank, 2));

        // The rectangle is (x, y, width, height) measured from the top-left in Base units.
        // PageHeight lets the service flip y into PDF's bottom-up coordinates.
        var pdf = FormAuthorService.AddField(blank, 1, (100, 100, 200, 24), PageHeight, NewFieldKind.Text, "Name");
        // With an empty name the service chooses one; this check box comes back named Check.
        pdf = FormAuthorService.AddField(pdf, 1, (100, 140, 16, 16), PageHeight, NewFieldKind.CheckBox, "");
        Assert.Equal([false, true], FormAuthorService.PagesWithFields(pdf, 2));
        var boxes = FormAuthorService.GetFieldBoxes(pdf, 1, PageHeight);
        Assert.Equal([("Name", NewFieldKind.Text), ("Check", NewFieldKind.CheckBox)], boxes.Select(b => (b.Name, b.Kind)));
        Assert.Equal((100, 100, 200, 24), Rounded(boxes[0].RectBase));

        // A Thai value checks that non-Latin text survives the round trip through /V.
        pdf = FormService.SetValue(pdf, 1, boxes[0].AnnotIndex, "สมหญิง");
        pdf = FormAuthorService.SetButtonState(pdf, 1, boxes[1].AnnotIndex, true);

        Assert.True(FormAuthorService.IsButtonOn(pdf, 1, boxes[1].AnnotIndex));
        Assert.Equal("สมหญิง", FormService.ValueAt(pdf, 1, boxes[0].AnnotIndex));
        using (var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
        {
            var text = Widget(doc, 1, boxes[0].AnnotIndex);
            Assert.Equal("สมหญิง", text.Elements.GetString("/V"));
            var rect = text.Elements.GetArray("/Rect")!;
            // 96 dpi Base units times 0.75 give points. x 100 becomes 75 and width 200 becomes
            // 150, so the right edge is 225. y 100 becomes 75 and height 24 becomes 18, so on an
            // 842 pt page the top is 842 − 75 = 767 and the bottom is 767 − 18 = 749.
            Assert.Equal([75, 749, 225, 767], Enumerable.Range(0, 4).Select(i => Math.Round(rect.Elements.GetReal(i), 3)));
            var check = Widget(doc, 1, boxes[1].AnnotIndex);
            // Turning a check box on sets both the field value /V and the widget's appearance
            // state /AS to the on-state name Yes.
            Assert.Equal(("/Yes", "/Yes"), (check.Elements.GetName("/V"), check.Elements.GetName("/AS")));
        }
        // ReadValues reports button states without their leading slash.
        Assert.Equal([("Name", "สมหญิง"), ("Check", "Yes")], FormService.ReadValues(pdf));

        var unticked = FormAuthorService.SetButtonState(pdf, 1, boxes[1].AnnotIndex, false);
        // Unticking sets the value back to Off.
        Assert.Equal("Off", FormService.ValueAt(unticked, 1, boxes[1].AnnotIndex));
    }

    [Fact]
    public void AnAddedButtonResetsTheFormAndAnImageButtonRunsAScript()
    {
        // All three fields go on page 0, so their widgets sit at annot indexes 0, 1 and 2 in the
        // order added, which the range below relies on.
        var pdf = FormAuthorService.AddField(Pdf(null, [A4, A4]), 0, (100, 100, 100, 28), PageHeight, NewFieldKind.PushButton, "");
        pdf = FormAuthorService.AddField(pdf, 0, (100, 140, 80, 80), PageHeight, NewFieldKind.Image, "");
        pdf = FormAuthorService.AddField(pdf, 0, (100, 240, 160, 24), PageHeight, NewFieldKind.Text, "");

        // The added push button resets the form, the image field's button runs some other action,
        // and the text field has no button action.
        Assert.Equal([FormAuthorService.ButtonAction.ResetForm, FormAuthorService.ButtonAction.Other, FormAuthorService.ButtonAction.None],
            Enumerable.Range(0, 3).Select(i => FormAuthorService.PushButtonAction(pdf, 0, i)));
    }

    [Fact]
    public void AFieldsFaceAndSizeAreSetOnItsWidget()
    {
        var pdf = FormAuthorService.AddField(Pdf(null, [A4, A4]), 0, (100, 100, 160, 24), PageHeight, NewFieldKind.Text, "");

        // Widget 0 is the text field just added. Its font family and point size are read back
        // through GetFieldBoxes.
        pdf = FormAuthorService.SetFieldTextStyle(pdf, 0, 0, "Loma", 14);

        var field = Assert.Single(FormAuthorService.GetFieldBoxes(pdf, 0, PageHeight));
        Assert.Equal(("Loma", 14), (field.FontFamily, field.FontSizePt));
    }

    [Fact]
    public void RadioButtonsAddedOneAfterAnotherAreOneGroupWithOneChoice()
    {
        // A radio button added after another on the same page joins that group instead of starting
        // a new field.
        var pdf = FormAuthorService.AddField(Pdf(null, [A4, A4]), 0, (100, 100, 16, 16), PageHeight, NewFieldKind.RadioButton, "");
        pdf = FormAuthorService.AddField(pdf, 0, (100, 130, 16, 16), PageHeight, NewFieldKind.RadioButton, "");

        // Turning button 0 on and then button 1 on leaves only button 1 on, because a radio group
        // holds one choice.
        pdf = FormAuthorService.SetButtonState(FormAuthorService.SetButtonState(pdf, 0, 0, true), 0, 1, true);

        // ReadValues gives a single entry for the whole group, valued by the chosen button's state
        // name.
        Assert.Equal(("Radio", "Choice2"), Assert.Single(FormService.ReadValues(pdf)));
        Assert.False(FormAuthorService.IsButtonOn(pdf, 0, 0));
        // TabOrder lists each radio widget as group name followed by its state in parentheses.
        Assert.Equal(["Radio (Choice1)", "Radio (Choice2)"], FormService.TabOrder(pdf, 0).Select(f => f.Name));
        // The group stays while it has a button, and leaves the form with its last one.
        var one = FormAuthorService.DeleteField(pdf, 0, 1);
        Assert.Single(FormService.ReadValues(one));
        // Deleting the group's remaining widget removes the group from the form's values as well.
        Assert.Empty(FormService.ReadValues(FormAuthorService.DeleteField(one, 0, 0)));
    }

    [Fact]
    public void CopiedFieldIsPastedWithItsPropertiesThenMovedAndTheFirstDeleted()
    {
        var pdf = FormAuthorService.AddField(Pdf(null, [A4, A4]), 0, (100, 100, 160, 24), PageHeight, NewFieldKind.ComboBox, "City");
        // The arguments are the name, a required flag, an index, the option list and a tooltip.
        // The blank option in the list does not survive, as the read-back below shows.
        pdf = FormAuthorService.UpdateField(pdf, 0, 0, "City", true, 0, ["Bangkok", " ", "Chiang Mai"], tooltip: "Where you live");

        // CopyField captures the field's properties and its size in Base units, and the paste
        // rectangle reuses that size.
        var copy = FormAuthorService.CopyField(pdf, 0, 0, PageHeight)!;
        // Pasting onto the same page gives the copy a unique name by appending a number, so City
        // becomes City 2.
        pdf = FormAuthorService.PasteField(pdf, 0, (100, 140, copy.WidthBase, copy.HeightBase), PageHeight, copy);

        var boxes = FormAuthorService.GetFieldBoxes(pdf, 0, PageHeight);
        Assert.Equal(["City", "City 2"], boxes.Select(b => b.Name));
        // Both the original and the copy read back with two options, without the blank one.
        Assert.All(boxes, b => Assert.Equal(["Bangkok", "Chiang Mai"], b.Options));
        Assert.All(boxes, b => Assert.True(b.Required));
        Assert.Equal("Where you live", boxes[0].Tooltip);

        // Moves and resizes the copy in Base units, and its box reads back exactly after rounding.
        pdf = FormAuthorService.SetFieldRect(pdf, 0, boxes[1].AnnotIndex, (300, 200, 100, 30), PageHeight);
        Assert.Equal((300, 200, 100, 30), Rounded(FormAuthorService.GetFieldBoxes(pdf, 0, PageHeight)[1].RectBase));

        // After widget 0 is deleted, both the page's boxes and the form's field list keep only the
        // copy.
        pdf = FormAuthorService.DeleteField(pdf, 0, 0);
        Assert.Equal(["City 2"], FormAuthorService.GetFieldBoxes(pdf, 0, PageHeight).Select(b => b.Name));
        Assert.Equal(["City 2"], FormService.ReadValues(pdf).Select(v => v.Name));
    }

    /// <summary>
    /// One page with a text field, a check box, a radio group of two buttons (states S and L), a
    /// combo box and a list box, top to bottom, listed in /Annots and /AcroForm /Fields.
    /// </summary>
    internal static byte[] Form()
    {
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        var annots = new PdfArray(doc);
        var fields = new PdfArray(doc);
        // top is the next widget's upper edge in points. Each widget is 20 pt high and the next
        // one starts 40 pt lower, so the rectangles run 740–760, 700–720, and so on.
        double top = 760;
        // Makes one widget, registers it as an indirect object so it has a reference, and appends
        // it to the page's /Annots. With a parent it points /Parent at that field; otherwise the
        // widget is itself a top-level entry in /Fields.
        PdfDictionary Widget(string? name, string? type, PdfDictionary? parent = null, params string[] states)
        {
            var w = new PdfDictionary(doc);
            doc.Internals.AddObject(w);
            w.Elements["/Type"] = new PdfName("/Annot");
            w.Elements["/Subtype"] = new PdfName("/Widget");
            w.Elements["/Rect"] = new PdfArray(doc, new PdfReal(72), new PdfReal(top - 20), new PdfReal(272), new PdfReal(top));
            top -= 40;
            if (name != null) w.Elements["/T"] = new PdfString(name);
            if (type != null) w.Elements["/FT"] = new PdfName(type);
            // With states given, /AP /N gets one empty appearance per state and /AS starts at
            // /Off, so the button begins unchecked. Without states, /N is an empty dictionary.
            if (states.Length > 0)
            {
                var n = new PdfDictionary(doc);
                foreach (var s in states) n.Elements[s] = new PdfDictionary(doc);
                w.Elements["/AP"] = new PdfDictionary(doc) { Elements = { ["/N"] = n } };
                w.Elements["/AS"] = new PdfName("/Off");
            }
            else w.Elements["/AP"] = new PdfDictionary(doc) { Elements = { ["/N"] = new PdfDictionary(doc) } };
            if (parent != null) w.Elements["/Parent"] = parent.Reference;
            else fields.Elements.Add(w.Reference!);
            annots.Elements.Add(w.Reference!);
            return w;
        }
        Widget("Name", "/Tx");
        // A /Btn field without the radio flag is a check box, with the states Off and Yes.
        Widget("Agree", "/Btn", null, "/Off", "/Yes");
        var size = new PdfDictionary(doc);
        doc.Internals.AddObject(size);
        size.Elements["/T"] = new PdfString("Size");
        size.Elements["/FT"] = new PdfName("/Btn");
        // Field flag bit 16 (1 << 15) makes a /Btn field a radio group. The parent holds /T and
        // /FT, and its two kids carry only their states.
        size.Elements["/Ff"] = new PdfInteger(1 << 15);
        var kids = new PdfArray(doc);
        kids.Elements.Add(Widget(null, null, size, "/Off", "/S").Reference!);
        kids.Elements.Add(Widget(null, null, size, "/Off", "/L").Reference!);
        size.Elements["/Kids"] = kids;
        fields.Elements.Add(size.Reference!);
        // Flag bit 18 (1 << 17) makes this choice field a combo box. Colour, without the flag but
        // with /Opt, is a list box.
        Widget("City", "/Ch").Elements["/Ff"] = new PdfInteger(1 << 17);
        Widget("Colour", "/Ch").Elements["/Opt"] = new PdfArray(doc, new PdfString("Red"), new PdfString("Blue"));
        page.Elements["/Annots"] = annots;
        var form = new PdfDictionary(doc);
        form.Elements["/Fields"] = fields;
        // /Fields holds five top-level entries, with the radio parent standing in for its two
        // widgets.
        doc.Internals.Catalog.Elements["/AcroForm"] = form;
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Maps each field name to its value; ToDictionary throws if two fields share a name.
    /// </summary>
    static Dictionary<string, string> Values(byte[] pdf) => FormService.ReadValues(pdf).ToDictionary(v => v.Name, v => v.Value);

    /// <summary>
    /// The City value holds a comma, quotes and a newline, so the CSV round trip has to quote and
    /// escape it.
    /// </summary>
    static readonly Dictionary<string, string> Row = new()
    {
        ["Name"] = "สมชาย ใจดี", ["Agree"] = "Yes", ["Size"] = "L", ["City"] = "Bangkok, \"Krung Thep\"\nTH", ["Colour"] = "Blue",
    };

    [Fact]
    public void FillsTextCheckRadioComboAndListFieldsAndReadsThemBack()
    {
        var blank = Form();
        // An unfilled form reads text and choice fields as empty and buttons as Off.
        Assert.Equal(["", "Off", "Off", "", ""], FormService.ReadValues(blank).Select(v => v.Value));

        // The unknown name Nobody matches no field, so count is the five fields that did match.
        var filled = FormService.Fill(blank, new Dictionary<string, string>(Row) { ["Nobody"] = "x" }, out int count);

        Assert.Equal(5, count);
        Assert.Equal(Row, Values(filled));
        using var doc = PdfReader.Open(new MemoryStream(filled), PdfDocumentOpenMode.Import);
        var annots = doc.Pages[0].Elements.GetArray("/Annots")!;
        // Annots 1, 2 and 3 are the check box and the two radio widgets. With L chosen, the S
        // widget stays /Off.
        Assert.Equal(["/Yes", "/Off", "/L"], new[] { 1, 2, 3 }.Select(i => annots.Elements.GetDictionary(i)!.Elements.GetName("/AS")));
        Assert.False(annots.Elements.GetDictionary(0)!.Elements.ContainsKey("/AP"));   // the text is drawn again from its value
        Assert.True(annots.Elements.GetDictionary(1)!.Elements.ContainsKey("/AP"));    // a check box keeps its states
        // /NeedAppearances asks viewers to rebuild field appearances, which goes together with the
        // text widget's /AP being removed.
        Assert.True(doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetBoolean("/NeedAppearances"));

        // "Off" unchecks; a radio value no button has leaves the group with none; unknown names alone change nothing.
        var unset = Values(FormService.Fill(filled, new Dictionary<string, string> { ["Agree"] = "Off", ["Size"] = "M" }, out _));
        Assert.Equal(("Off", "Off"), (unset["Agree"], unset["Size"]));
        // When no name matches, Fill returns the very same array instead of a copy.
        Assert.Same(blank, FormService.Fill(blank, new Dictionary<string, string> { ["Nobody"] = "x" }, out int none));
        Assert.Equal(0, none);
    }

    [Theory]
    [InlineData(".xfdf")]
    [InlineData(".csv")]
    public void ExportedDataImportsBackIntoABlankForm(string extension)
    {
        var filled = FormService.Fill(Form(), Row, out _);

        // WriteData takes a source file name as well as the extension. ReadData returns a list of
        // rows, which holds one row here.
        var text = FormService.WriteData(FormService.ReadValues(filled), extension, "form.pdf");
        var rows = FormService.ReadData(text, extension);

        Assert.Equal(Row, Values(FormService.Fill(Form(), Assert.Single(rows), out _)));
    }

    [Fact]
    public void XfdfNestedFieldsAreNamedParentDotChild()
    {
        var xfdf = "<xfdf xmlns='http://ns.adobe.com/xfdf/'><fields><field name='Address'>"
                 + "<field name='City'><value>Chiang Mai</value></field></field></fields></xfdf>";
        Assert.Equal("Chiang Mai", Assert.Single(FormService.ReadData(xfdf, ".xfdf"))["Address.City"]);
    }

    [Fact]
    public void CombineMakesOneFilledCopyPerDataRow()
    {
        // The empty line between the two data rows yields no row, so two copies result.
        var rows = FormService.ReadData("Name,Size\r\nAnan,S\r\n\r\nBua,L\r\n", ".csv");

        // Combine returns one filled PDF per row, in row order.
        var copies = FormService.Combine(Form(), rows);

        Assert.Equal([("Anan", "S"), ("Bua", "L")], copies.Select(Values).Select(v => (v["Name"], v["Size"])));
    }

    [Fact]
    public void TabOrderAndStackingChangeTheWidgetsOrder()
    {
        var form = Form();
        var order = FormService.TabOrder(form, 0);
        // The default order follows /Annots, and radio widgets appear as group (state).
        Assert.Equal(["Name", "Agree", "Size (S)", "Size (L)", "City", "Colour"], order.Select(f => f.Name));

        // The array lists current annot indexes in their new order, so index 4, City, moves first.
        var reordered = FormService.SetTabOrder(form, 0, [4, 0, 1, 2, 3, 5]);
        Assert.Equal(["City", "Name", "Agree", "Size (S)", "Size (L)", "Colour"], FormService.TabOrder(reordered, 0).Select(f => f.Name));
        // SetTabOrder also sets the page's /Tabs to /A, which tells viewers to follow the
        // annotation array's order.
        using (var doc = PdfReader.Open(new MemoryStream(reordered), PdfDocumentOpenMode.Import))
            Assert.Equal("/A", doc.Pages[0].Elements.GetName("/Tabs"));
        Assert.Same(form, FormService.SetTabOrder(form, 0, [0, 0, 1, 2, 3, 5]));       // an index twice is no order

        // Arranging a field: the widgets all draw (no popups), and the first goes to the top.
        Assert.Equal(Enumerable.Repeat(true, 6), AnnotsOrder.KeptCounts(form, 0));
        // ReorderKept takes the new order of annot indexes. Moving index 0 last puts Name on top,
        // because annotations later in the array draw over earlier ones.
        var front = AnnotsOrder.ReorderKept(form, 0, [1, 2, 3, 4, 5, 0]);
        Assert.Equal("Name", FormService.TabOrder(front, 0)[^1].Name);
    }
}
