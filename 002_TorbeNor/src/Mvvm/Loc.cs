using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace TorbeNor.Mvvm;

public sealed partial class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// TEST ONLY. When true, the language selection is flow-local (AsyncLocal)
    /// rather than the process-wide <see cref="Instance"/>, so concurrent flows
    /// in one process each keep their own language. When false, the global
    /// singleton's language is used.
    /// </summary>
    internal static bool LanguagePerFlowForTest;
    /// <summary>
    /// AsyncLocal values flow into awaited continuations and child tasks, but a value set inside a
    /// child does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<string?> FlowLang = new();
    /// <summary>
    /// An unset flow falls back to "en", so a new flow in per-flow mode starts in English whatever
    /// the global language is.
    /// </summary>
    private string Lang => LanguagePerFlowForTest ? FlowLang.Value ?? "en" : _lang;
    // key → (en, th)
    private static readonly Dictionary<string, (string, string)> Strings = new()
    {
        ["password"] = ("Password", "รหัสผ่าน"),
        ["password_placeholder"] = ("Type a password", "พิมพ์รหัสผ่าน"),
        ["more_info_line"] = ("Need user & owner passwords? Open Protect Information…", "ต้องการรหัสผู้ใช้/รหัสเจ้าของ? เปิดข้อมูลการป้องกัน…"),
        ["remember_password"] = ("Remember in this session (clears when closed, encrypted)", "จำรหัสผ่านในเครื่อง (เคลียร์เมื่อปิด, เข้ารหัส)"),
        ["remember_password_tip"] = ("Keeps the password for this identity until you close torbeNor — gone when closed, protected by Windows so no one can read it later (won't survive logout/reboot).", "จำรหัสผ่านไว้ตลอดการเปิด torbeNor หากปิดโปรแกรมรหัสผ่านจะถูกลืม เข้ารหัสเพื่อไม่ให้แฉเวลาโดนขโมยเครื่อง"),
        ["msg_pw_required"] = ("This PDF is password-protected — type a password and press Optimize Now.", "PDF ถูกป้องกันด้วยรหัสผ่าน — พิมพ์รหัสแล้วกด Optimize Now"),
        ["msg_bad_password"] = ("That password didn't work — try the owner password.", "รหัสไม่ถูกต้อง — ลองใช้รหัสเจ้าของ (owner password)"),
        ["msg_protect_conflict"] = ("This PDF is already password-protected — remove the existing password first before applying protection.", "PDF นี้ถูกป้องกันด้วยรหัสอยู่แล้ว — ถอดรหัสเดิมออกก่อนค่อยใส่รหัสใหม่"),
        ["msg_protect_aborted"] = ("Protection didn't apply — the output was saved WITHOUT a password.", "ใส่รหัสป้องกันไม่สำเร็จ — ไฟล์ที่บันทึกไม่มีรหัสป้องกัน"),
        ["btn_more_info"] = ("Account Information…", "ข้อมูลบัญชี…"),
        ["verify_id"] = ("✅ Verify identity (Windows Hello)", "✅ ยืนยันตัวตน (Windows Hello)"),
        ["verifying"] = ("Verifying…", "กำลังยืนยัน…"),
        ["verify_failed"] = ("Verification failed", "ยืนยันตัวตนไม่สำเร็จ"),
        ["verify_tip"] = ("Verify identity via Windows Hello / PIN before using Gmail.", "ยืนยันตัวตนผ่าน Windows Hello / PIN ก่อนใช้ Gmail"),
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Set the current language ("th"→th, else en): for this flow when
    /// LanguagePerFlowForTest is set, otherwise globally; then notify bindings.</summary>
    public static void SetLanguage(string lang)
    {
        // Any value other than exactly "th" (including "TH", "th-TH", or an empty string) is
        // normalised to "en", so Lang only ever holds one of the two codes.
        string v = lang == "th" ? "th" : "en";
        if (LanguagePerFlowForTest) FlowLang.Value = v;
        else Instance._lang = v;
        // "Item[]" is the WPF name for the indexer, so every binding through this[key] re-reads
        // its text. The event is always raised on Instance, even when only this flow's language
        // changed.
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>Look a string up in an explicitly requested language,
    /// regardless of the current language.</summary>
    public string In(string lang, string key) =>
        Strings.TryGetValue(key, out var t) ? (lang == "th" ? t.Item2 : t.Item1) : key;

    private string _lang = "en";

    /// <summary>Look up a string by key for the current language ("th"→th, else en).</summary>
    public string this[string key] => Strings.TryGetValue(key, out var t) ? (Lang == "th" ? t.Item2 : t.Item1) : key;

    /// <summary>
    /// Follows Lang, so in per-flow mode it reports this flow's language rather than the global
    /// one.
    /// </summary>
    public bool IsThai => Lang == "th";
}
