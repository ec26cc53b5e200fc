/*
 * Holds the English and Thai wording for the add-in's Create PDF tab and picks one of the two on
 * each lookup. Get first tries a version of the key made for the current Office host, then the
 * shared key, and returns whichever wording IsThai chooses. IsThai reads the desktop app's
 * settings file again on every call, so a language change there shows up on the next lookup
 * without restarting anything. If that file can't be read or has no usable language, the system UI
 * culture decides.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using TorbeNor.Services;

namespace TorbeNor.OfficeAddin;

/// <summary>The wording the Create PDF tab shows.</summary>
internal static class Strings
{
    /// <summary>
    /// Static table built once, mapping each key to an (English, Thai) pair. A key ending in a
    /// lowercase host name, such as ".excel" or ".outlook", overrides the same key without that
    /// suffix for that host only. The indexer-style initializer overwrites rather than throws, so a
    /// repeated key would silently keep its last pair. Entries with {0} or {1} are returned with
    /// the placeholders unfilled.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, (string En, string Th)> Table = new()
    {
        ["office.bm.headings"] = ("Bookmarks from the headings", "ทำที่คั่นหน้า (bookmark) จากหัวข้อ"),
        ["office.bm.sheets"] = ("Bookmarks from the sheet names", "ทำที่คั่นหน้า (bookmark) จากชื่อชีต"),
        ["office.chk.attach"] = ("Attachments inside the PDF", "แนบไฟล์แนบไว้ใน PDF"),
        ["office.chk.bookmarks"] = ("Bookmarks from headings", "Bookmark จากหัวข้อ"),
        ["office.chk.convert"] = ("Attachments as pages", "แปลงไฟล์แนบเป็นหน้า"),
        ["office.chk.pdfa"] = ("PDF/A for archiving", "PDF/A สำหรับจัดเก็บ"),
        ["office.chk.screen"] = ("Smaller file for email", "ไฟล์เล็กสำหรับอีเมล"),
        ["office.comments"] = ("Include the document's comments", "รวมคอมเมนต์ในเอกสารด้วย"),
        ["office.convert"] = ("Convert to PDF", "แปลงเป็น PDF"),
        ["office.create"] = ("Create PDF", "สร้าง PDF"),
        ["office.create.tip"] =
            ("Save this as a PDF next to the document and open it in torbeNor. The arrow picks what goes in.",
             "บันทึกเป็น PDF ข้างไฟล์นี้ แล้วเปิดใน torbeNor · ลูกศรเลือกได้ว่าจะเอาส่วนไหน"),
        ["office.create.tip.outlook"] =
            ("Save the selected emails as a PDF. The arrow picks one PDF for them all or a PDF for each.",
             "บันทึกอีเมลที่เลือกเป็น PDF ลูกศรเลือกได้ว่าจะรวมเป็นไฟล์เดียวหรือแยกทีละฉบับ"),
        ["office.createopen"] = ("Create and open", "สร้างแล้วเปิดเลย"),
        ["office.createopen.tip"] =
            ("Make a PDF and open it in torbeNor straight away, without saving it anywhere yet.",
             "สร้าง PDF แล้วเปิดใน torbeNor ทันที ยังไม่ต้องบันทึกไว้ที่ไหน"),
        ["office.createopen.tip.outlook"] =
            ("Make a PDF of the selected emails and open it in torbeNor straight away, without saving it anywhere yet.",
             "สร้าง PDF จากอีเมลที่เลือกแล้วเปิดใน torbeNor ทันที ยังไม่บันทึกไว้ที่ไหน"),
        ["office.ctx.create"] = ("Create PDF with torbeNor", "สร้าง PDF ด้วย torbeNor"),
        ["office.done"] = ("Saved {0}", "บันทึก {0} แล้ว"),
        ["office.engine.lo"] =
            ("Uses LibreOffice on this computer. Sheet choice, page fitting, layout and comments apply only when Microsoft Office does the work.",
             "ใช้ LibreOffice ในเครื่องนี้ (การเลือกชีต การย่อหน้า รูปแบบ และคอมเมนต์ ใช้ได้เฉพาะเมื่อแปลงด้วย Microsoft Office)"),
        ["office.engine.ms"] = ("Uses Microsoft {0} on this computer, so the PDF matches what Office prints.", "ใช้ Microsoft {0} ในเครื่องนี้ PDF จึงตรงกับที่ Office พิมพ์ออกมา"),
        ["office.engine.none"] =
            ("Converting a {0} file needs Microsoft Office or LibreOffice on this computer. Open it in the program that made it and save it as a PDF from there.",
             "การแปลงไฟล์ {0} ต้องมี Microsoft Office หรือ LibreOffice ในเครื่องนี้ ลองเปิดไฟล์ในโปรแกรมที่สร้างไฟล์นั้น แล้วบันทึกเป็น PDF จากที่นั่นแทน"),
        ["office.err.export"] = ("Office could not make the PDF:\n\n{0}", "Office สร้าง PDF ไม่สำเร็จ:\n\n{0}"),
        ["office.err.mail"] = ("Outlook could not save the email:\n\n{0}", "Outlook บันทึกอีเมลไม่สำเร็จ:\n\n{0}"),
        ["office.err.noapp"] = ("torbeNor was not found next to this add-in. Install torbeNor again to put it back.",
                                "ไม่พบ torbeNor ข้าง add-in นี้ ติดตั้ง torbeNor ใหม่เพื่อแก้"),
        ["office.err.nodoc"] = ("Open a document first.", "เปิดเอกสารก่อน"),
        ["office.err.nomail"] = ("Choose one or more emails first.", "เลือกอีเมลอย่างน้อยหนึ่งฉบับก่อน"),
        ["office.err.title"] = ("torbeNor", "torbeNor"),
        ["office.failed"] = ("{0} could not convert the file: {1}", "{0} แปลงไฟล์ไม่สำเร็จ: {1}"),
        ["office.filter"] = ("Office documents", "เอกสาร Office"),
        ["office.grp.app"] = ("torbeNor", "torbeNor"),
        ["office.grp.create"] = ("Create", "สร้าง"),
        ["office.grp.settings"] = ("Settings", "ตั้งค่า"),
        ["office.hiddensheet"] = ("(hidden in the workbook)", "(ซ่อนอยู่ในไฟล์)"),
        ["office.layout"] = ("Layout", "รูปแบบ"),
        ["office.layout.1"] = ("One slide per page", "1 สไลด์ต่อหน้า"),
        ["office.layout.n"] = ("{0} slides per page", "{0} สไลด์ต่อหน้า"),
        ["office.layout.notes"] = ("Slides with their notes", "สไลด์พร้อมโน้ต"),
        ["office.mail.attachments"] = ("Attachments", "ไฟล์แนบ"),
        ["office.mail.cc"] = ("Cc", "สำเนาถึง"),
        ["office.mail.fallback"] = ("email", "อีเมล"),
        ["office.mail.folder"] = ("Choose the folder for the PDFs", "เลือกโฟลเดอร์ที่จะเก็บ PDF"),
        ["office.mail.from"] = ("From", "จาก"),
        ["office.mail.merged"] = ("{0} emails", "อีเมล {0} ฉบับ"),
        ["office.mail.nosubject"] = ("(no subject)", "(ไม่มีชื่อเรื่อง)"),
        ["office.mail.sent"] = ("Sent", "ส่งเมื่อ"),
        ["office.mail.to"] = ("To", "ถึง"),
        ["office.nosheet"] = ("Choose at least one sheet.", "เลือกอย่างน้อยหนึ่งชีต"),
        ["office.nothing"] = ("There is nothing to print in the chosen part of the file.", "ส่วนที่เลือกในไฟล์ไม่มีอะไรให้พิมพ์"),
        ["office.notoffice"] = ("This is not a Word, Excel or PowerPoint file.", "ไฟล์นี้ไม่ใช่ไฟล์ Word, Excel หรือ PowerPoint"),
        ["office.openapp"] = ("Open torbeNor", "เปิด torbeNor"),
        ["office.openapp.tip"] = ("Open torbeNor.", "เปิดโปรแกรม torbeNor"),
        ["office.options"] = ("Options", "ตัวเลือก"),
        ["office.options.tip"] =
            ("Everything else about the PDF: what goes in, where it is saved, PowerPoint notes and handouts.",
             "ตั้งค่าอื่นของ PDF: เอาอะไรใส่บ้าง บันทึกไว้ที่ไหน โน้ตผู้พูดและเอกสารแจกของ PowerPoint"),
        ["office.options.tip.outlook"] =
            ("Everything else about the PDF: attachments, one file or several, file size, opening it in torbeNor.",
             "ตั้งค่าอื่นของ PDF: ไฟล์แนบ รวมหรือแยกไฟล์ ขนาดไฟล์ การเปิดใน torbeNor"),
        ["office.pagesize"] = ("Page size", "ขนาดหน้า"),
        ["office.pagesize.asset"] = ("As set in the file", "ตามที่ตั้งไว้ในไฟล์"),
        ["office.pagesize.fit"] = ("Fit each sheet to the page width", "ย่อแต่ละชีตให้พอดีความกว้างหน้า"),
        ["office.password"] = ("The file is protected with a password. Open it in Office, then save it as a PDF from there.",
                               "ไฟล์นี้ตั้งรหัสผ่านไว้ ลองเปิดใน Office แล้วบันทึกเป็น PDF จากที่นั่นแทน"),
        ["office.pick"] = ("Choose a Word, Excel or PowerPoint file", "เลือกไฟล์ Word, Excel หรือ PowerPoint"),
        ["office.progress"] = ("Converting to PDF…", "กำลังแปลงเป็น PDF…"),
        ["office.progressn"] = ("Converting file {0} of {1}…", "กำลังแปลงไฟล์ที่ {0} จาก {1}…"),
        ["office.quality"] = ("Quality", "คุณภาพ"),
        ["office.quality.email"] = ("Smaller file (for e-mail)", "ไฟล์เล็ก (สำหรับส่งอีเมล)"),
        ["office.quality.print"] = ("Standard (for printing)", "มาตรฐาน (สำหรับพิมพ์)"),
        ["office.save.filter"] = ("PDF files (*.pdf)|*.pdf", "ไฟล์ PDF (*.pdf)|*.pdf"),
        ["office.save.title"] = ("Save as PDF", "บันทึกเป็น PDF"),
        ["office.saveas"] = ("made into a PDF, use Save As to keep it", "แปลงเป็น PDF แล้ว กด Save As เพื่อบันทึก"),
        ["office.scope.all.excel"] = ("Whole workbook", "ทั้ง workbook"),
        ["office.scope.all.powerpoint"] = ("All slides", "สไลด์ทั้งหมด"),
        ["office.scope.all.word"] = ("Whole document", "ทั้งเอกสาร"),
        ["office.scope.current.excel"] = ("This sheet", "sheet นี้"),
        ["office.scope.current.powerpoint"] = ("This slide", "สไลด์นี้"),
        ["office.scope.current.word"] = ("This page", "หน้านี้"),
        ["office.scope.each"] = ("A PDF for each email", "แยก PDF ทีละฉบับ"),
        ["office.scope.merge"] = ("All in one PDF", "รวมเป็น PDF ไฟล์เดียว"),
        ["office.scope.selection.excel"] = ("Selected cells", "เซลล์ที่เลือก"),
        ["office.scope.selection.powerpoint"] = ("Selected slides", "สไลด์ที่เลือก"),
        ["office.scope.selection.word"] = ("Selected text", "ข้อความที่เลือก"),
        ["office.sheetcount"] = ("{0} sheets", "{0} ชีต"),
        ["office.sheets"] = ("Sheets to convert", "ชีตที่จะแปลง"),
        ["office.stop"] = ("Stop", "หยุด"),
        ["office.stopping"] = ("Stopping…", "กำลังหยุด…"),
        ["office.tab"] = ("torbeNor", "torbeNor"),
        ["office.timeout"] = ("{0} took too long and was stopped. The file may be asking for something on screen; open it in {0} to see.",
                              "{0} ใช้เวลานานเกินไปจึงถูกหยุด ไฟล์อาจกำลังถามอะไรบางอย่างอยู่ ลองเปิดใน {0} เพื่อดู"),
        ["office.title"] = ("Convert to PDF", "แปลงเป็น PDF"),
    };

    /// <summary>
    /// Returns the wording for a key in the chosen language, preferring a host-specific entry. For
    /// example, Get("office.scope.all", OfficeHost.Excel) builds "office.scope.all.excel" and finds
    /// "Whole workbook". Get("office.create.tip", OfficeHost.Word) finds no ".word" entry, so it
    /// uses the shared "office.create.tip". A key missing in both forms yields an empty string, not
    /// an exception.
    /// </summary>
    public static string Get(string key, OfficeHost host)
    {
        // Reads the language once before the lookup, which means one settings-file read per call
        // even if the key is missing.
        var th = IsThai;
        // The enum name is lowercased, giving "word", "excel", "powerpoint" or "outlook". These
        // match the suffixes used in the table. The || short-circuits, so the shared key is only
        // tried when the host-specific one is absent, and both lookups write to the same pair
        // variable.
        return Table.TryGetValue(key + "." + host.ToString().ToLowerInvariant(), out var pair)
            || Table.TryGetValue(key, out pair)
            ? (th ? pair.Th : pair.En)
            : "";
    }

    /// <summary>Thai when the desktop app's language file asks for it, otherwise the Thai system.</summary>
    internal static bool IsThai
    {
        // A successful read of the settings file is final. Any other language value there returns
        // false without consulting the system culture.
        get
        {
            // Any failure while locating or reading the file is swallowed, so a locked, missing or
            // unreadable settings file falls through to the culture check instead of breaking the
            // ribbon.
            try
            {
                // The settings file is expected under the per-user local application data folder,
                // in a "torbeNor" subfolder.
                var settings = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "torbeNor", "settings.json");
                // With no file, the culture fallback below decides.
                if (File.Exists(settings))
                {
                    // Uses a pattern instead of a JSON parser, so only the first "Language":
                    // "value" pair anywhere in the text counts. The value must be made only of
                    // word characters, so "th" matches, while "th-TH" has a hyphen, does not
                    // match, and falls back to the culture.
                    var language = Regex.Match(File.ReadAllText(settings), "\"Language\"\\s*:\\s*\"(\\w+)\"");
                    // The comparison is case-sensitive: "th" gives Thai, but "TH" or "en" give
                    // English, with no culture fallback in either case.
                    if (language.Success) return language.Groups[1].Value == "th";
                }
            }
            catch
            {
            }

            // Uses the two-letter ISO code of the UI culture, so any Thai culture such as th-TH
            // counts as Thai.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "th";
        }
    }
}
