/*
 * Shows a window listing keyboard and mouse shortcuts, filled from a fixed table that Build makes
 * in English or Thai. Picking a mode in the list puts that mode's groups of rows in the panel.
 * Typing in the search box replaces the panel with groups drawn from every mode. The Modes list,
 * the search box, the note, the no-match label and the Groups panel all share one panel, so Show
 * and Search_Changed each reset every part they touch. Mode_Selected clears any search before a
 * mode is shown, and an empty search box always falls back to the selected mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorbeNor.Mvvm;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

// Shortcuts, grouped by mode: modes change what the same keys do, so a
// flat list is half right. Search covers every mode at once.
public partial class ShortcutsDialog : FluentWindow
{
    /// <summary>
    /// The list is built once, here, so the language is the one in effect when the dialog is
    /// created. Changing it later does not change a dialog that is already open.
    /// </summary>
    public ShortcutsDialog()
    {
        // This must run first. Modes, SearchBox and the other named elements used below are
        // created by it.
        InitializeComponent();
        // Loc.Instance.IsThai picks which string of each pair Build keeps. Key names such as Ctrl
        // or F3 stay in English in both languages.
        AllModes = Build(Loc.Instance.IsThai);
        // The list shows the Mode records themselves, so SelectedItem is a Mode in both handlers.
        Modes.ItemsSource = AllModes;
        // Selecting the first mode at the start means the panel is not empty when it opens. That
        // first mode is the Everyday one, the first item Build returns.
        Modes.SelectedIndex = 0;
        // Focus is set on Loaded rather than in the constructor because the box cannot take
        // keyboard focus before the window is shown. Typing can then start a search at once.
        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>
    /// This is the full unfiltered table, kept so that every search starts from all modes. Search
    /// never changes it, because it builds new Group objects.
    /// </summary>
    internal IReadOnlyList<Mode> AllModes { get; }

    /// <summary>
    /// Runs when the selection in the mode list changes. It either shows the chosen mode or first
    /// backs out of an active search.
    /// </summary>
    private void Mode_Selected(object sender, SelectionChangedEventArgs e)
    {
        // A selection change can leave nothing selected, or something that is not a Mode. In that
        // case the panel is left as it is.
        if (Modes.SelectedItem is not Mode m) return;
        // Only the raw text is tested here, not the trimmed text. A box holding only spaces is
        // therefore still cleared, even though Search_Changed already treats it as empty.
        if (!string.IsNullOrEmpty(SearchBox.Text))
        {
            // Searching takes over the panel. Picking a mode from the
            // list backs out of it, rather than silently doing nothing
            // while the old search is still showing.
            SearchBox.Text = "";
            // Show is not called here. Clearing the text changes the box, and Search_Changed, on
            // an empty query, shows whichever mode is selected. That is the mode just picked, so
            // it is shown once, not twice.
            return;
        }
        // Reached only when no search text is present, so the panel can go straight to the picked
        // mode's groups.
        Show(m);
    }

    /// <summary>
    /// Puts one mode's groups in the panel and resets every part that a search may have changed.
    /// </summary>
    private void Show(Mode m)
    {
        // The note holds the mode's one-line context, for example the one for Drawing and
        // measuring about a tool being armed.
        ModeNote.Text = m.Note;
        // Most modes carry an empty note. Collapsing it, instead of leaving an empty line, keeps
        // the groups at the top. IsNullOrEmpty treats null like "".
        ModeNote.Visibility = string.IsNullOrEmpty(m.Note)
            ? Visibility.Collapsed : Visibility.Visible;
        // A search that found nothing may have shown this label. A mode always has rows, so the
        // label is hidden here.
        NoMatch.Visibility = Visibility.Collapsed;
        // Binds the mode's own group list directly. Search results, in contrast, are new lists.
        Groups.ItemsSource = m.Groups;
        // The scroll position would otherwise carry over from the previous content. A long mode
        // could then open half-way down.
        Scroller.ScrollToTop();
    }

    /// <summary>
    /// Runs on every change to the search box, including the clearing done by Mode_Selected. The
    /// whole search is redone each time.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Trimming makes leading or trailing spaces irrelevant. A box with only spaces counts as
        // empty.
        var q = SearchBox.Text.Trim();
        // An empty query ends the search and returns to the mode picked in the list. That is how
        // Mode_Selected's clearing ends up showing a mode.
        if (q.Length == 0)
        {
            // If nothing is selected, the search results stay in the panel until a mode is picked.
            if (Modes.SelectedItem is Mode m) Show(m);
            return;
        }

        // Searches every mode, not just the selected one. A key that means different things in
        // different modes therefore shows up under each of them.
        var found = Search(AllModes, q);

        // A mode's note no longer applies, because the results mix modes. Each result group
        // carries its mode in its title instead.
        ModeNote.Visibility = Visibility.Collapsed;
        // The label is shown only when no row matched at all. The panel is then empty, so the
        // label is the only feedback.
        NoMatch.Visibility = found.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The result list is swapped in for the mode's groups. Clearing the box puts the mode's
        // groups back through Show.
        Groups.ItemsSource = found;
        // Results for a new query start at the top, just as a newly picked mode does.
        Scroller.ScrollToTop();
    }

    // A row is one key or one gesture with what it does. Keys holds the key
    // chord as it is pressed, Ctrl+Shift+Z etc., else the mouse part.
    public sealed record Row(string What, string[] Keys);
    /// <summary>
    /// A titled list of rows within a mode. As a search result, its title is the mode title and the
    /// group title joined by " › ".
    /// </summary>
    public sealed record Group(string Title, IReadOnlyList<Row> Rows);
    /// <summary>
    /// One context in which keys take their meanings. Note is "" when there is nothing to add, and
    /// Show hides it then.
    /// </summary>
    public sealed record Mode(string Title, string Note, IReadOnlyList<Group> Groups);

    // New groups over the matching rows, so searching can take rows out
    // without taking them out of the mode.
    internal static List<Group> Search(IReadOnlyList<Mode> modes, string query)
    {
        // Splits on spaces and on '+', so "ctrl+z", "Ctrl Z" and "z ctrl" all become the same two
        // words, in any order. A query made only of '+' signs gives no words at all. All() over no
        // words is true, so every row of every mode is then listed.
        var words = query.Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries);
        // Groups are added in the table's order of modes, then groups, so results read in the same
        // order as the modes do.
        var found = new List<Group>();
        // Each mode is walked in full, so a row can only be missed by failing the word test, never
        // by the mode being skipped.
        foreach (var m in modes)
        {
            // Every group is tested on its own, and a group with no matching rows adds nothing.
            foreach (var g in m.Groups)
            {
                // The rows are copied into a new list that holds only the matches. The mode's own
                // Rows list is left untouched.
                var rows = g.Rows.Where(r =>
                {
                    // The text a row is tested against includes the mode and group titles. Typing
                    // "forms" therefore lists every row of the Forms mode, and "shift f3" matches
                    // a row whose Keys are Shift and F3. In Thai, the titles and gesture words
                    // here are the Thai ones.
                    var hay = m.Title + " " + g.Title + " " + r.What + " " + string.Join(" ", r.Keys);
                    // Each word must appear somewhere in that text, as a substring and ignoring
                    // case. For "ctrl z", the Undo row matches through "Ctrl Z". The zoom row
                    // "Zoom in / zoom out" also matches, because "Zoom" contains "z" and its keys
                    // include Ctrl.
                    return words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase));
                }).ToList();
                // The result group gets a new title that names its mode, for example "Everyday ›
                // Undo". Identical group titles from different modes stay apart this way.
                if (rows.Count > 0) found.Add(new Group(m.Title + " › " + g.Title, rows));
            }
        }
        // An empty list means no row matched. Search_Changed shows the no-match label for that
        // case.
        return found;
    }

    /// <summary>
    /// Builds the whole table for one language. th true keeps the Thai text of every pair, and
    /// false keeps the English.
    /// </summary>
    internal static IReadOnlyList<Mode> Build(bool th)
    {
        // Each piece of visible text is written once as an English and Thai pair. This one
        // function picks which of the two goes into the table.
        string T(string en, string thai) => th ? thai : en;
        // The gesture words are translated like the descriptions, because they show as key parts
        // and are part of the searched text. In Thai, searching for the English word "drag" finds
        // nothing.
        var drag = T("drag", "ลาก");
        var click = T("click", "คลิก");
        var wheel = T("wheel", "ล้อเมาส์");
        // The four arrows are one Keys entry, not four keys. They need no translation, and any one
        // of them as a query matches the nudge rows.
        var nudge = "←↑→↓";

        // The order here is the order of the mode list and of search results. Index 0, the
        // Everyday mode, is the one the constructor selects. A shortcut with two alternative
        // chords, such as Redo, is written as two rows with the same text.
        return new[]
        {
            new Mode(T("Everyday", "ใช้บ่อย"), "", new[]
            {
                new Group(T("Files and tabs", "ไฟล์และแท็บ"), new[]
                {
                    new Row(T("Open a PDF", "เปิดไฟล์ PDF"), new[] { "Ctrl", "O" }),
                    new Row(T("New blank document", "สร้างเอกสารเปล่า"), new[] { "Ctrl", "N" }),
                    new Row(T("Save", "บันทึก"), new[] { "Ctrl", "S" }),
                    new Row(T("Print", "พิมพ์"), new[] { "Ctrl", "P" }),
                    new Row(T("Close the current tab", "ปิดแท็บที่เปิดอยู่"), new[] { "Ctrl", "W" }),
                    new Row(T("Scroll the tabs sideways (over the tab strip)", "เลื่อนแถบแท็บไปด้านข้าง (บนแถบแท็บ)"), new[] { wheel }),
                    new Row(T("Recent files search: open the first result / clear the box", "ช่องค้นหาไฟล์ล่าสุด: เปิดรายการแรก / ล้างช่อง"), new[] { "Enter", "Esc" }),
                }),
                new Group(T("Undo", "เลิกทำ"), new[]
                {
                    new Row(T("Undo", "เลิกทำ"), new[] { "Ctrl", "Z" }),
                    new Row(T("Redo", "ทำซ้ำ"), new[] { "Ctrl", "Y" }),
                    new Row(T("Redo", "ทำซ้ำ"), new[] { "Ctrl", "Shift", "Z" }),
                    new Row(T("While typing in a box, these undo the typing, not the document", "ขณะพิมพ์ในกล่อง ปุ่มเหล่านี้เลิกทำการพิมพ์ ไม่ใช่ทั้งเอกสาร"), new[] { "Ctrl", "Z / Y" }),
                }),
                new Group(T("Text on the page", "ข้อความบนหน้า"), new[]
                {
                    new Row(T("Select all the text on the page (arrow or text tool)", "เลือกข้อความทั้งหน้า (เครื่องมือเลือกหรือเฉพาะข้อความ)"), new[] { "Ctrl", "A" }),
                    new Row(T("Copy the selected text", "คัดลอกข้อความที่เลือก"), new[] { "Ctrl", "C" }),
                }),
                new Group(T("Searching", "ค้นหา"), new[]
                {
                    new Row(T("Find in the document", "ค้นหาในเอกสาร"), new[] { "Ctrl", "F" }),
                    new Row(T("Next match", "ผลถัดไป"), new[] { "F3" }),
                    new Row(T("Previous match", "ผลก่อนหน้า"), new[] { "Shift", "F3" }),
                    new Row(T("In the search box: next match / previous match", "ในช่องค้นหา: ผลถัดไป / ผลก่อนหน้า"), new[] { "Enter", "Shift", "Enter" }),
                    new Row(T("Close the search", "ปิดการค้นหา"), new[] { "Esc" }),
                }),
                new Group(T("Zoom and moving around", "ย่อ-ขยายและเลื่อนดู"), new[]
                {
                    new Row(T("Zoom in / zoom out", "ขยาย / ย่อ"), new[] { "Ctrl", "+", "Ctrl", "−" }),
                    new Row(T("Fit the page", "พอดีหน้า"), new[] { "Ctrl", "0" }),
                    new Row(T("Actual size", "ขนาดจริง"), new[] { "Ctrl", "1" }),
                    new Row(T("Fit the width", "พอดีความกว้าง"), new[] { "Ctrl", "2" }),
                    new Row(T("Zoom with the mouse wheel (can be turned off in Settings)", "ย่อ-ขยายด้วยล้อเมาส์ (ปิดได้ในการตั้งค่า)"), new[] { "Ctrl", wheel }),
                    new Row(T("Scroll sideways", "เลื่อนไปด้านข้าง"), new[] { "Shift", wheel }),
                    new Row(T("Hold to pan with the hand, whatever tool you have", "กดค้างเพื่อเลื่อนด้วยมือ ไม่ว่าถือเครื่องมืออะไรอยู่"), new[] { "Space" }),
                    new Row(T("Pan", "เลื่อนหน้า"), new[] { T("middle button", "ปุ่มกลาง"), drag }),
                    new Row(T("Page number box: go to that page", "ช่องเลขหน้า: ไปหน้านั้น"), new[] { "Enter" }),
                }),
                new Group(T("Tools", "เครื่องมือ"), new[]
                {
                    new Row(T("Put down the tool you picked up, and go back to Select", "วางเครื่องมือที่หยิบไว้ กลับไปที่เครื่องมือเลือก"), new[] { "Esc" }),
                }),
            }),

            new Mode(T("Pages and reading", "หน้าและการอ่าน"), "", new[]
            {
                new Group(T("Reading", "การอ่าน"), new[]
                {
                    new Row(T("Open the full-screen book reader", "เปิดโหมดอ่านเต็มจอ"), new[] { "F11" }),
                    new Row(T("Turn the page in the two-page and book layouts", "พลิกหน้าในเลย์เอาต์สองหน้าและแบบหนังสือ"), new[] { "←", "→" }),
                    new Row(T("Pin the page you are on (press again to unpin)", "ปักหมุดหน้าปัจจุบัน (กดซ้ำเพื่อเอาออก)"), new[] { "Ctrl", "B" }),
                }),
                new Group(T("Pages", "หน้ากระดาษ"), new[]
                {
                    new Row(T("Extract the selected pages (or the current page)", "แยกหน้าที่เลือกออก (หรือหน้าปัจจุบัน)"), new[] { "Ctrl", "Shift", "E" }),
                    new Row(T("Insert a file after the page", "แทรกไฟล์ต่อจากหน้านี้"), new[] { "Ctrl", "Shift", "I" }),
                    new Row(T("Delete the selected pages (or the current page)", "ลบหน้าที่เลือก (หรือหน้าปัจจุบัน)"), new[] { "Ctrl", "Shift", "D" }),
                }),
                new Group(T("Page thumbnails", "ภาพย่อหน้า"), new[]
                {
                    new Row(T("Pick several pages", "เลือกหลายหน้า"), new[] { "Ctrl / Shift", click }),
                    new Row(T("Select all pages", "เลือกทุกหน้า"), new[] { "Ctrl", "A" }),
                    new Row(T("Delete the selected pages", "ลบหน้าที่เลือก"), new[] { "Delete" }),
                    new Row(T("Insert pages from a PDF", "แทรกหน้าจากไฟล์ PDF"), new[] { "Insert" }),
                    new Row(T("Clear the pick", "ยกเลิกการเลือก"), new[] { "Esc" }),
                }),
            }),

            new Mode(T("Comments", "คอมเมนต์"),
                T("Shapes, notes, text boxes, stamps and pictures on the page.", "รูปทรง โน้ต กล่องข้อความ ตรา และรูปภาพที่วางบนหน้า"),
                new[]
            {
                new Group(T("Selecting", "การเลือก"), new[]
                {
                    new Row(T("Add to the selection, or take out of it", "เพิ่มเข้าหรือเอาออกจากที่เลือกไว้"), new[] { "Shift", click }),
                    new Row(T("Select the next comment underneath", "เลือกคอมเมนต์ที่อยู่ข้างใต้ถัดไป"), new[] { "Alt", click }),
                    new Row(T("Select with a box (Select comments tool)", "ลากกรอบเลือก (เครื่องมือเลือกคอมเมนต์)"), new[] { drag }),
                    new Row(T("Select with a box (arrow tool)", "ลากกรอบเลือก (เครื่องมือลูกศร)"), new[] { "Alt", drag }),
                    new Row(T("Box: add to / take out of the selection", "ลากกรอบ: เพิ่ม / เอาออก"), new[] { "Shift / Ctrl", drag }),
                    new Row(T("Select every comment on the page (Select comments tool)", "เลือกคอมเมนต์ทั้งหน้า (เครื่องมือเลือกคอมเมนต์)"), new[] { "Ctrl", "A" }),
                    new Row(T("Step through the comments on the page", "ไล่เลือกคอมเมนต์บนหน้าทีละอัน"), new[] { "Tab", "Shift", "Tab" }),
                    new Row(T("Drop the selection", "ยกเลิกการเลือก"), new[] { "Esc" }),
                }),
                new Group(T("Editing", "แก้ไข"), new[]
                {
                    new Row(T("Copy / cut / paste", "คัดลอก / ตัด / วาง"), new[] { "Ctrl", "C / X / V" }),
                    new Row(T("Paste a picture or text from another program onto the page", "วางรูปหรือข้อความจากโปรแกรมอื่นลงบนหน้า"), new[] { "Ctrl", "V" }),
                    new Row(T("Delete what is selected", "ลบที่เลือกไว้"), new[] { "Delete" }),
                    new Row(T("Edit a text box, or type in a note", "แก้กล่องข้อความ หรือพิมพ์ในโน้ต"), new[] { T("double-click", "ดับเบิลคลิก") }),
                }),
                new Group(T("Order", "ลำดับการซ้อน"), new[]
                {
                    new Row(T("Bring forward / send backward", "เลื่อนขึ้นหนึ่งชั้น / เลื่อนลงหนึ่งชั้น"), new[] { "Ctrl", "]", "Ctrl", "[" }),
                    new Row(T("Bring to front / send to back", "ไว้หน้าสุด / ไว้หลังสุด"), new[] { "Ctrl", "Shift", "] / [" }),
                }),
                new Group(T("Moving and shaping", "ขยับและปรับรูปร่าง"), new[]
                {
                    new Row(T("Nudge by a small step (set in Settings)", "ขยับทีละน้อย (ตั้งระยะได้ในการตั้งค่า)"), new[] { nudge }),
                    new Row(T("Nudge by a larger step", "ขยับทีละมาก"), new[] { "Shift / Ctrl", nudge }),
                    new Row(T("Move along one axis only", "ขยับตามแนวเดียว"), new[] { "Shift", drag }),
                    new Row(T("Rotate in 15° steps", "หมุนทีละ 15°"), new[] { "Shift", T("rotate", "หมุน") }),
                    new Row(T("Corner: a shape keeps its proportions; a picture stretches freely", "ลากมุม: รูปทรงคงสัดส่วน ส่วนรูปภาพยืดได้อิสระ"), new[] { "Shift", drag }),
                    new Row(T("Corner: an exact square or circle", "ลากมุม: เป็นจัตุรัสหรือวงกลมพอดี"), new[] { "Ctrl", "Shift", drag }),
                    new Row(T("Line end or polyline corner in 45° steps", "ปลายเส้นหรือมุมเส้นหลายช่วงทีละ 45°"), new[] { "Shift", drag }),
                    new Row(T("Callout elbow: keep the leg level or upright", "ข้อศอกของกล่องชี้: ให้เส้นตรงแนวนอนหรือแนวตั้ง"), new[] { "Shift", drag }),
                    new Row(T("Turn off snapping to the grid and to connection points", "ปิดการดูดเข้ากริดและจุดเชื่อม"), new[] { "Alt", drag }),
                }),
                new Group(T("Connection points", "จุดเชื่อม"), new[]
                {
                    new Row(T("Show the points (all shapes' points with Shift)", "แสดงจุดเชื่อม (กด Shift ด้วยจะแสดงของทุกรูป)"), new[] { "Ctrl" }),
                    new Row(T("Add a point on the selected shape's edge", "เพิ่มจุดบนขอบรูปที่เลือก"), new[] { "Ctrl", click }),
                    new Row(T("Slide a point along the edge", "เลื่อนจุดไปตามขอบ"), new[] { "Ctrl", drag }),
                    new Row(T("Remove a point", "ลบจุด"), new[] { "Ctrl", "Shift", click }),
                    new Row(T("Remove the picked point / let go of it", "ลบจุดที่เลือก / ปล่อยจุด"), new[] { "Delete", "Esc" }),
                }),
            }),

            new Mode(T("Drawing and measuring", "วาดและวัด"),
                T("While a drawing or measuring tool is armed.", "ขณะถือเครื่องมือวาดหรือเครื่องมือวัดอยู่"),
                new[]
            {
                new Group(T("Every drawing tool", "เครื่องมือวาดทุกตัว"), new[]
                {
                    new Row(T("Rectangle, oval, cloud: a square or circle", "สี่เหลี่ยม วงรี เมฆ: เป็นจัตุรัสหรือวงกลม"), new[] { "Shift", drag }),
                    new Row(T("Line, arrow, distance: in 45° steps", "เส้น ลูกศร วัดระยะ: ทีละ 45°"), new[] { "Shift", drag }),
                    new Row(T("Turn off snapping to the grid and to line ends", "ปิดการดูดเข้ากริดและปลายเส้น"), new[] { "Alt", drag }),
                    new Row(T("Draw a new shape over an existing one", "วาดรูปใหม่ทับรูปเดิม"), new[] { "Shift", drag }),
                    new Row(T("Put the tool down", "วางเครื่องมือ"), new[] { "Esc" }),
                }),
                new Group(T("Polyline and perimeter", "เส้นหลายช่วงและวัดเส้นรอบรูป"), new[]
                {
                    new Row(T("Add a point", "เพิ่มจุด"), new[] { click }),
                    new Row(T("Take back the last point", "ย้อนจุดล่าสุด"), new[] { "Backspace" }),
                    new Row(T("Finish the line", "จบเส้น"), new[] { "Enter", "Esc" }),
                    new Row(T("Finish the line", "จบเส้น"), new[] { T("double-click", "ดับเบิลคลิก") }),
                    new Row(T("In 45° steps", "ทีละ 45°"), new[] { "Shift" }),
                }),
                new Group(T("Polygon, cloud polygon and area", "รูปหลายเหลี่ยม เมฆหลายเหลี่ยม และวัดพื้นที่"), new[]
                {
                    new Row(T("Add a point", "เพิ่มจุด"), new[] { click }),
                    new Row(T("Close the shape", "ปิดรูป"), new[] { "Esc" }),
                    new Row(T("Close the shape", "ปิดรูป"), new[] { T("double-click", "ดับเบิลคลิก") }),
                }),
                new Group(T("Loupe", "แว่นขยาย"), new[]
                {
                    new Row(T("Magnify more or less", "ขยายมากขึ้นหรือน้อยลง"), new[] { wheel }),
                    new Row(T("Lens size", "ขนาดเลนส์"), new[] { "Shift", wheel }),
                    new Row(T("Leave the loupe", "ออกจากแว่นขยาย"), new[] { "Esc" }),
                }),
            }),

            new Mode(T("Text boxes and notes", "กล่องข้อความและโน้ต"), "", new[]
            {
                new Group(T("Text box", "กล่องข้อความ"), new[]
                {
                    new Row(T("Bold, italic, underline (the whole box)", "ตัวหนา เอียง ขีดเส้นใต้ (ทั้งกล่อง)"), new[] { "Ctrl", "B / I / U" }),
                    new Row(T("New line", "ขึ้นบรรทัดใหม่"), new[] { "Enter" }),
                    new Row(T("Stop typing, keep the box selected; press again to let go", "หยุดพิมพ์แต่ยังเลือกกล่องไว้ กดอีกครั้งเพื่อปล่อย"), new[] { "Esc" }),
                }),
                new Group(T("Sticky note", "โน้ต"), new[]
                {
                    new Row(T("Bold, italic, underline", "ตัวหนา เอียง ขีดเส้นใต้"), new[] { "Ctrl", "B / I / U" }),
                    new Row(T("Align left, centre, right, justify", "ชิดซ้าย กึ่งกลาง ชิดขวา เต็มบรรทัด"), new[] { "Ctrl", "L / E / R / J" }),
                    new Row(T("Indent / outdent a list item", "เยื้องเข้า / เยื้องออกรายการ"), new[] { "Tab", "Shift", "Tab" }),
                    new Row(T("Delete an empty note", "ลบโน้ตที่ว่างอยู่"), new[] { "Delete" }),
                    new Row(T("Title and font-size boxes: apply / undo", "ช่องหัวเรื่องและขนาดตัวอักษร: ใช้ค่า / คืนค่าเดิม"), new[] { "Enter", "Esc" }),
                }),
            }),

            new Mode(T("Edit text and objects", "แก้ข้อความและวัตถุบนหน้า"),
                T("The Edit tab: the page's own text, pictures and drawing.", "แท็บแก้ไข: ข้อความ รูป และเส้นที่เป็นของหน้าเอง"),
                new[]
            {
                new Group(T("Selected content", "ส่วนที่เลือก"), new[]
                {
                    new Row(T("Edit the words (in Edit text: type over the word)", "แก้ข้อความ (ในโหมดแก้ข้อความ: พิมพ์ทับคำนั้น)"), new[] { T("double-click", "ดับเบิลคลิก") }),
                    new Row(T("Reach the object underneath", "เลือกวัตถุที่อยู่ข้างใต้"), new[] { "Alt", click }),
                    new Row(T("Delete it", "ลบ"), new[] { "Delete / Backspace" }),
                    new Row(T("Drop the selection", "ยกเลิกการเลือก"), new[] { "Esc" }),
                    new Row(T("Rotate in 15° steps", "หมุนทีละ 15°"), new[] { "Shift", T("rotate", "หมุน") }),
                    new Row(T("Corner: keep the proportions", "ลากมุม: คงสัดส่วน"), new[] { "Shift", drag }),
                    new Row(T("Stretch text instead of re-wrapping it (hold while letting go)", "ยืดตัวอักษรแทนการตัดบรรทัดใหม่ (กดค้างตอนปล่อยเมาส์)"), new[] { "Ctrl", drag }),
                }),
                new Group(T("Typing", "ขณะพิมพ์"), new[]
                {
                    new Row(T("One-line box: keep / cancel", "กล่องบรรทัดเดียว: เก็บ / ยกเลิก"), new[] { "Enter", "Esc" }),
                    new Row(T("Several lines: new line", "หลายบรรทัด: ขึ้นบรรทัดใหม่"), new[] { "Enter" }),
                    new Row(T("Several lines: keep", "หลายบรรทัด: เก็บ"), new[] { "Ctrl", "Enter" }),
                    new Row(T("Cancel", "ยกเลิก"), new[] { "Esc" }),
                }),
            }),

            new Mode(T("Forms", "ฟอร์ม"), "", new[]
            {
                new Group(T("Filling in", "กรอกฟอร์ม"), new[]
                {
                    new Row(T("Next / previous field, across pages", "ช่องถัดไป / ช่องก่อนหน้า ข้ามหน้าได้"), new[] { "Tab", "Shift", "Tab" }),
                    new Row(T("Keep what you typed / cancel it", "เก็บค่าที่พิมพ์ / ยกเลิก"), new[] { "Enter", "Esc" }),
                    new Row(T("Tick a box or press a button that has the focus", "ติ๊กช่องหรือกดปุ่มที่โฟกัสอยู่"), new[] { "Space / Enter" }),
                }),
                new Group(T("Designing (Form design tab)", "ออกแบบ (แท็บออกแบบฟอร์ม)"), new[]
                {
                    new Row(T("Copy / cut / paste a field", "คัดลอก / ตัด / วางช่อง"), new[] { "Ctrl", "C / X / V" }),
                    new Row(T("Duplicate the field", "ทำสำเนาช่อง"), new[] { "Ctrl", "D" }),
                    new Row(T("Delete the field", "ลบช่อง"), new[] { "Delete / Backspace" }),
                    new Row(T("Nudge 1 pt / 10 pt", "ขยับ 1 pt / 10 pt"), new[] { nudge, "Shift", nudge }),
                    new Row(T("Bring forward / send backward", "เลื่อนขึ้น / ลงหนึ่งชั้น"), new[] { "Ctrl", "] / [" }),
                    new Row(T("Bring to front / send to back", "ไว้หน้าสุด / หลังสุด"), new[] { "Ctrl", "Shift", "] / [" }),
                    new Row(T("Drop the selection", "ยกเลิกการเลือก"), new[] { "Esc" }),
                    new Row(T("Tab order, click in order: finish", "ลำดับ Tab แบบคลิกตามลำดับ: เสร็จ"), new[] { "Enter", "Esc" }),
                }),
            }),

            new Mode(T("Stamps, signing and cropping", "ตรา ลายเซ็น และครอป"), "", new[]
            {
                new Group(T("Placing", "การวาง"), new[]
                {
                    new Row(T("Stamp, picture or symbol on the pointer: put it down", "ตรา รูป หรือสัญลักษณ์ที่ติดเมาส์: วางลง"), new[] { click }),
                    new Row(T("…or cancel it", "…หรือยกเลิก"), new[] { "Esc" }),
                    new Row(T("Digital signature preview: sign / cancel", "ตัวอย่างลายเซ็นดิจิทัล: เซ็น / ยกเลิก"), new[] { "Enter", "Esc" }),
                }),
                new Group(T("Cropping", "การครอป"), new[]
                {
                    new Row(T("Crop pages tool: crop / cancel", "เครื่องมือครอปหน้า: ครอป / ยกเลิก"), new[] { "Enter", "Esc" }),
                    new Row(T("Cropping a picture: finish and keep it", "ครอปรูปภาพ: จบและเก็บผล"), new[] { "Enter / Esc" }),
                }),
                new Group(T("Stamp palette", "คลังตราประทับ"), new[]
                {
                    new Row(T("Rename the group", "เปลี่ยนชื่อกลุ่ม"), new[] { "F2" }),
                }),
                new Group(T("Save stamp: crop", "บันทึกตรา: ครอปเอง"), new[]
                {
                    new Row(T("Draw a new box, anywhere", "วาดกรอบใหม่ ตรงไหนก็ได้"), new[] { drag }),
                    new Row(T("Resize the box", "ปรับขนาดกรอบ"), new[] { T("drag an edge", "ลากขอบ") }),
                    new Row(T("Move the box", "ย้ายกรอบ"), new[] { "Ctrl", drag }),
                }),
                new Group(T("Sign window", "หน้าต่างลงนาม"), new[]
                {
                    new Row(T("Undo / redo the layout", "เลิกทำ / ทำซ้ำการจัดวาง"), new[] { "Ctrl", "Z", "Ctrl", "Y" }),
                    new Row(T("Signature text: move a line up or down", "ข้อความลายเซ็น: ย้ายบรรทัดขึ้นหรือลง"), new[] { "Alt", "↑ / ↓" }),
                }),
            }),

            new Mode(T("Side panels", "แผงด้านข้าง"), "", new[]
            {
                new Group(T("Bookmarks", "บุ๊กมาร์ก"), new[]
                {
                    new Row(T("Go to the bookmark", "ไปที่บุ๊กมาร์ก"), new[] { "Enter" }),
                    new Row(T("Add a bookmark", "เพิ่มบุ๊กมาร์ก"), new[] { "Insert" }),
                    new Row(T("Rename (Enter keeps, Esc cancels)", "เปลี่ยนชื่อ (Enter เก็บ, Esc ยกเลิก)"), new[] { "F2" }),
                    new Row(T("Delete", "ลบ"), new[] { "Delete" }),
                    new Row(T("Cut / copy / paste", "ตัด / คัดลอก / วาง"), new[] { "Ctrl", "X / C / V" }),
                }),
                new Group(T("Comments list", "รายการคอมเมนต์"), new[]
                {
                    new Row(T("Pick one more, or take one out", "เลือกเพิ่มทีละอัน หรือเอาออก"), new[] { "Ctrl", click }),
                    new Row(T("Pick a range", "เลือกเป็นช่วง"), new[] { "Shift", click }),
                    new Row(T("Add a range", "เพิ่มอีกช่วง"), new[] { "Ctrl", "Shift", click }),
                }),
                new Group(T("Layers", "เลเยอร์"), new[]
                {
                    new Row(T("Go to the next page with this layer", "ไปหน้าถัดไปที่มีเลเยอร์นี้"), new[] { "Shift", click }),
                }),
                new Group(T("AI panel", "แผง AI"), new[]
                {
                    new Row(T("Send / new line", "ส่ง / ขึ้นบรรทัดใหม่"), new[] { "Enter", "Shift", "Enter" }),
                }),
            }),

            new Mode(T("Book reader", "โหมดอ่านเต็มจอ"), "", new[]
            {
                new Group(T("In the reader", "ในโหมดอ่าน"), new[]
                {
                    new Row(T("Leave the reader", "ออกจากโหมดอ่าน"), new[] { "Esc", "F11" }),
                    new Row(T("Turn the page, by the side of the screen", "พลิกหน้าตามด้านของจอ"), new[] { "←", "→" }),
                    new Row(T("On through the book", "อ่านต่อไป"), new[] { "↓", "PgDn", "Space" }),
                    new Row(T("Back", "ย้อนกลับ"), new[] { "↑", "PgUp" }),
                    new Row(T("Turn the page", "พลิกหน้า"), new[] { wheel }),
                    new Row(T("First page / last page", "หน้าแรก / หน้าสุดท้าย"), new[] { "Home", "End" }),
                    new Row(T("One page at a time / two side by side", "ทีละหน้า / สองหน้าคู่กัน"), new[] { "1", "2" }),
                    new Row(T("Where the spreads start (cycle 0–3 lead singles)", "เริ่มจับคู่หน้าที่ไหน (วน 0–3 หน้าเดี่ยวนำ)"), new[] { "3" }),
                    new Row(T("Which way the book reads", "ทิศทางการอ่านของหนังสือ"), new[] { "4" }),
                }),
            }),

            new Mode(T("Compare documents", "เทียบเอกสาร"), "", new[]
            {
                new Group(T("In the Compare window", "ในหน้าต่างเทียบเอกสาร"), new[]
                {
                    new Row(T("Next difference / previous difference", "จุดต่างถัดไป / จุดต่างก่อนหน้า"), new[] { "F3", "Shift", "F3" }),
                    new Row(T("Turn the page", "เปลี่ยนหน้า"), new[] { "←", "→" }),
                    new Row(T("Turn the page", "เปลี่ยนหน้า"), new[] { "PgUp", "PgDn" }),
                    new Row(T("Zoom around the pointer", "ย่อ-ขยายรอบตำแหน่งเมาส์"), new[] { "Ctrl", wheel }),
                    new Row(T("Take the page offset you typed", "ยืนยันเลขเยื้องหน้าที่พิมพ์"), new[] { "Enter" }),
                    new Row(T("Close the window", "ปิดหน้าต่าง"), new[] { "Esc" }),
                }),
            }),

            new Mode(T("Scans and other windows", "งานสแกนและหน้าต่างอื่น"), "", new[]
            {
                new Group(T("Book scan", "สแกนหนังสือ"), new[]
                {
                    new Row(T("Move the corner you clicked, one pixel / ten", "ขยับมุมที่คลิกไว้ ทีละ 1 / 10 พิกเซล"), new[] { nudge, "Shift", nudge }),
                    new Row(T("Let go of the corner", "ปล่อยมุม"), new[] { "Esc" }),
                }),
                new Group(T("Adjust pages", "ปรับหน้า"), new[]
                {
                    new Row(T("Move the chosen corner, one pixel / ten", "ขยับมุมที่เลือก ทีละ 1 / 10 พิกเซล"), new[] { nudge, "Shift", nudge }),
                    new Row(T("Crop with no corner chosen: move the whole box", "ครอปโดยไม่ได้เลือกมุม: ย้ายทั้งกรอบ"), new[] { nudge }),
                    new Row(T("Let go of the corner (in Crop: remove the box)", "ปล่อยมุม (ในครอป: ลบกรอบ)"), new[] { "Esc" }),
                    new Row(T("Pick several pages in the strip", "เลือกหลายหน้าในแถบ"), new[] { "Ctrl / Shift", click }),
                }),
                new Group(T("Scan cards and documents (step 3)", "สแกนบัตรและเอกสาร (ขั้นที่ 3)"), new[]
                {
                    new Row(T("Nudge the frame 0.2 mm / 2 mm", "ขยับกรอบ 0.2 มม. / 2 มม."), new[] { nudge, "Shift", nudge }),
                    new Row(T("Turn it 0.1° (1° with Shift)", "หมุน 0.1° (กด Shift ด้วย = 1°)"), new[] { "Ctrl", "← / →" }),
                    new Row(T("Previous / next shot", "ภาพก่อนหน้า / ถัดไป"), new[] { "PgUp", "PgDn" }),
                    new Row(T("Zoom / fit the picture", "ย่อ-ขยาย / พอดีภาพ"), new[] { "+ / −", "Ctrl", "0" }),
                    new Row(T("Remove the selected mask", "ลบส่วนที่ปิดไว้ที่เลือก"), new[] { "Delete" }),
                }),
                new Group(T("Any window", "ทุกหน้าต่าง"), new[]
                {
                    new Row(T("Number box: apply / undo", "ช่องตัวเลข: ใช้ค่า / คืนค่าเดิม"), new[] { "Enter", "Esc" }),
                    new Row(T("Number box: step up or down", "ช่องตัวเลข: เพิ่มหรือลดทีละขั้น"), new[] { "↑ / ↓", wheel }),
                    new Row(T("OCR and conversion progress: stop", "หน้าต่างความคืบหน้า OCR และการแปลง: หยุด"), new[] { "Esc" }),
                    new Row(T("Batch: remove the selected files", "งานหลายไฟล์: เอาไฟล์ที่เลือกออก"), new[] { "Delete" }),
                    new Row(T("Takeoff check: apply and go to the next item", "ตรวจรายการ Takeoff: ใช้ค่าแล้วไปรายการถัดไป"), new[] { "Enter" }),
                }),
            }),
        };
    }

    /// <summary>
    /// Closes the window. The mode list and results belong to this instance and go with it.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
