/*
 * Builds everything the start page shows: a greeting, today's date, a file to resume with its
 * reading progress, the update status, the license line, this version's changelog items and a
 * rotating tip. Refresh rebuilds the greeting, date and resume sections, then the Fill methods and
 * ShowTip rebuild the rest. Every section only sets its private-set properties and then raises
 * PropertyChanged for each one, so bound views update. SetUpdate can be called at any time to
 * store an update-check result. NewTip and NextTip change only the tip. The resume file is
 * watched, so page counts that arrive later redo the resume section.
 */
using System.ComponentModel;
using System.Globalization;
using TorbeNor.Services;
using TorbeNor.Mvvm;

namespace TorbeNor.ViewModels;

/// <summary>สิ่งที่หน้าเริ่มต้นแสดง — เคล็ดลับ, ไฟล์ล่าสุด, เวอร์ชัน/อัปเดต, ใบอนุญาต, สิ่งใหม่</summary>
public sealed class StartInfo : ObservableObject
{
	/// <summary>
	/// The language and culture are read on every call, so the next fill after a language switch
	/// picks up the new texts.
	/// </summary>
	private static string L(string key) => Loc.Instance[key];
	/// <summary>ภาษาไทยหรือไม่ — ข้อความ/วันที่เขียนตามภาษา</summary>
	private static bool Th => Loc.Instance.IsThai;

	private static CultureInfo Culture => CultureInfo.GetCultureInfo(Th ? "th-TH" : "en-GB");

	/// <summary>
	/// คำทักทาย — ตามช่วงเวลา, เพิ่ม «คุณ» + ชื่อแรกจากตัวตน เว้นชื่อว่าง = ทักเฉย ๆ
	/// </summary>
	internal static string GreetingFor(DateTime now, string? idName, bool th)
	{
		// Hour bands are 05–11 morning, 12–16 afternoon, 17–21 evening, and 22–04 other. For
		// example, 04:30 falls to "other".
		var key = now.Hour switch
		{
			>= 5 and < 12 => "home.hi.morning",
			>= 12 and < 17 => "home.hi.afternoon",
			>= 17 and < 22 => "home.hi.evening",
			_ => "home.hi.other",
		};
		var greet = L(key);
		// A null separator array splits on whitespace, so only the first word is kept: "  Ann Lee
		// " gives "Ann". A null or blank name gives "", which returns the bare greeting.
		var first = (idName ?? "").Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
		if (first.Length == 0) return greet;
		return th ? greet + " คุณ" + first : greet + ", " + first;
	}

	private RecentFile? _resume;
	/// <summary>ไฟล์ที่อ่านล่าสุด (ที่ยังอยู่) — ไม่มีก็โชว์ปุ่มเปิดไฟล์</summary>
	public RecentFile? Resume
	{
		get => _resume;
		private set
		{
			// Setting the same instance again returns here, so the handler is never attached twice
			// and no change is raised.
			if (ReferenceEquals(_resume, value)) return;
			// ดูสรุป (Facts) เติมทีหลัง — ฟังไว้ แล้วเติมจำนวนหน้าเมื่อมาถึง
			if (_resume is not null) _resume.PropertyChanged -= Resume_PropertyChanged;
			_resume = value;
			// The old file is detached first, so a replaced file can no longer trigger FillResume.
			if (_resume is not null) _resume.PropertyChanged += Resume_PropertyChanged;
			OnPropertyChanged();
			OnPropertyChanged(nameof(HasResume));
		}
	}
	public bool HasResume => _resume is not null;

	/// <summary>หน้าที่อ่านถึง — บันทึกรายไฟล์ (ReadingMarks)</summary>
	public int ResumePage { get; private set; }
	/// <summary>ความคืบหน้าอ่าน 0..1</summary>
	public double ResumeProgress { get; private set; }
	/// <summary>รู้ความคืบ (ยังไม่รู้เลย → ตัวบอกความคืบไม่โผล่หลอก)</summary>
	public bool HasResumeProgress { get; private set; }

	private void Resume_PropertyChanged (object? sender, PropertyChangedEventArgs e)
	{
		// Only a change to Facts recomputes the resume section. Other property changes are
		// ignored.
		if (e.PropertyName == nameof(RecentFile.Facts)) FillResume();
	}

	/// <summary>
	/// ไฟล์ที่โชว์ให้อ่านต่อ — ไฟล์ที่ยังอยู่ซึ่งเปิดล่าสุด
	/// </summary>
	internal static RecentFile? PickResume (IEnumerable<RecentFile> recent, Func<RecentFile, bool> exists)
		=> recent.Where(exists).OrderByDescending(f => f.LastVisit).FirstOrDefault();

	private void FillResume ()
	{
		var r = _resume;
		// The last page comes from the per-path reading marks. It is 0 when there is no file.
		var read = r is null ? 0 : ReadingMarks.LastPage(r.Path);
		var facts = r?.Facts;
		var pages = facts?.Pages ?? 0;
		// Page count 0 means unknown, and then the read page is kept as is. Otherwise it is
		// capped: read 250 of 200 gives 200.
		if (pages > 0 && read > pages) read = pages;
		ResumePage = read;
		// Progress counts only when both numbers are known. For example, read 50 of 200 gives
		// 0.25, shown as 25.
		HasResumeProgress = read > 0 && pages > 0;
		ResumeProgress = HasResumeProgress
			? Math.Clamp((double)read / pages, 0, 1)
			: 0;
		ResumeProgressText = HasResumeProgress
			? string.Format(L("home.resume.read"), Math.Round(ResumeProgress * 100))
			: "";

		var bits = new List<string>();
		// ตำแหน่งที่อ่านถึง «หน้าไหน» — รายไฟล์
		if (read > 0 && pages > 0) bits.Add(string.Format(L("home.resume.pageof"), read, pages));
		else if (pages > 0)        bits.Add(RecentFacts.PagesText(pages));
		// Ticks of 0 means a default DateTime, so no "when" part is added for it.
		if (r is not null && r.LastVisit.Ticks > 0) bits.Add(string.Format(L("home.resume.when"), WhenText(r.LastVisit, DateTime.Now)));
		// The parts are joined with " · ". With no parts the line is empty.
		ResumeLine = string.Join(" · ", bits);

		// The page number appears on the button only beyond page 1. Page 0 or 1 uses the plain
		// open text.
		ResumeButton = read > 1 ? string.Format(L("home.resume.at"), read) : L("home.resume.open");

		OnPropertyChanged(nameof(ResumePage));
		OnPropertyChanged(nameof(HasResumeProgress));
		OnPropertyChanged(nameof(ResumeProgress));
		OnPropertyChanged(nameof(ResumeProgressText));
		OnPropertyChanged(nameof(ResumeLine));
		OnPropertyChanged(nameof(ResumeButton));
	}

	/// <summary>เมื่อไหร่ – ชั่วโมง:นาที + วันนี้/เมื่อวาน ถ้าเกินนั้น = วันที่</summary>
	internal static string WhenText (DateTime when, DateTime now)
	{
		// The hour and minute use the invariant culture, so the format is the same in both
		// languages.
		var hm = when.ToString("HH:mm", CultureInfo.InvariantCulture);
		if (when.Date == now.Date) return string.Format(L("home.when.today"), hm);
		if (when.Date == now.Date.AddDays(-1)) return string.Format(L("home.when.yesterday"), hm);
		// Older visits show a date in the current culture, and the year is left out within the
		// same year.
		return when.ToString(when.Year == now.Year ? "d MMM" : "d MMM yyyy", Culture);
	}

	/// <summary>
	/// This string is both shown and matched exactly against changelog versions in FillWhatsNew.
	/// </summary>
	public string Version => UpdateService.CurrentText;
	private DateTime _checkedAt;
	private Version? _latest;
	private UpdateOutcome? _outcome;

	/// <summary>สถานะอัปเดต: 0 ยังไม่เช็ก/ปิดไว้ · 1 ใหม่สุดแล้ว · 2 มีรุ่นใหม่ · 3 เช็กไม่ได้</summary>
	public int UpdateState { get; private set; }
	public bool HasUpdate => UpdateState == 2;

	/// <summary>ผล «ข้าม» ไม่ทับผลเช็กที่มีอยู่แล้ว</summary>
	public void SetUpdate (UpdateOutcome outcome, Version? latest)
	{
		// A skip is dropped once any result is stored. Any other outcome always replaces the
		// stored one, a stored skip included.
		if (outcome == UpdateOutcome.Skipped && _outcome is not null) return;
		_outcome = outcome;
		_latest = latest;
		// The stored time is when the result was set, and the up-to-date text shows it.
		_checkedAt = DateTime.Now;
		FillUpdate();
	}

	private void FillUpdate ()
	{
		(int state, string text) = _outcome switch
		{
			UpdateOutcome.UpToDate => (1, string.Format(L("home.upd.latest"), _checkedAt.ToString("HH:mm", CultureInfo.InvariantCulture))),
			UpdateOutcome.Available => (2, string.Format(L("home.upd.available"), _latest?.ToString(3) ?? "")),
			UpdateOutcome.CouldNotCheck => (3, L("home.upd.offline")),
			UpdateOutcome.Skipped => (0, L("home.upd.off")),
			// ยังไม่มีผล: เปิดเช็กอยู่ = «กำลังเช็ก…», ปิดไว้ = «ปิด»
			_ => AppSettings.Current.UpdateCheckEnabled ? (0, L("home.upd.checking")) : (0, L("home.upd.off")),
		};
		UpdateState = state;
		UpdateText = text;
		// The button text is built even without a latest version, and then the version part is
		// empty. ToString(3) gives major.minor.build.
		UpdateButton = string.Format(L("home.upd.go"), _latest?.ToString(3) ?? "");
		OnPropertyChanged(nameof(UpdateState));
		OnPropertyChanged(nameof(UpdateText));
		OnPropertyChanged(nameof(HasUpdate));
		OnPropertyChanged(nameof(UpdateButton));
	}

	public string LicenseText { get; private set; } = "";

	/// <summary>สิทธิ์ปัจจุบันเป็นข้อความ — launch-free บอกวันหมดเลย</summary>
	private void FillLicense ()
	{
		var tier = LicenseService.TierName(LicenseService.EffectiveTier());
		LicenseText = LicenseService.LaunchFreeActive
			? string.Format(L("home.lic.free"), LicenseService.LaunchFreeUntilText)
			: string.Format(L("home.lic.tier"), tier);
		OnPropertyChanged(nameof(LicenseText));
	}

	/// <summary>มีรายการใน «สิ่งใหม่» ไหม</summary>
	public bool HasWhatsNew => WhatsNew.Count > 0;

	/// <summary>
	/// รุ่นนี้ใน changelog — เท่านั้น (ไม่แสดงของรุ่นอื่น) เรียงใหม่ → ดีขึ้น → แก้บั๊ก
	/// — รุ่นยังไม่มีท่อน = ว่าง
	/// </summary>
	internal static (ChangeRelease? rel, List<ChangeItem> shown) NewIn (IEnumerable<ChangeRelease> log, string version, int max)
	{
		// The first release whose Version equals the string wins. No match gives no release and an
		// empty list.
		var rel = log.FirstOrDefault(r => r.Version == version);
		if (rel is null) return (null, new());
		// OrderBy is stable, so items keep their changelog order within each kind before the first
		// max are taken.
		return (rel, rel.Items.OrderBy(i => KindOrder(i.Kind)).Take(max).ToList());
	}

	/// <summary>«สิ่งใหม่» = รุ่นนี้ใน changelog — เท่านั้น</summary>
	private void FillWhatsNew ()
	{
		var (rel, shown) = NewIn(ChangelogService.BuiltIn, Version, 3);
		WhatsNew = shown.Select(i =>
		{
			// Any kind other than new or improved is shown as fixed, the same grouping that
			// KindOrder uses.
			var k = i.Kind is "new" or "improved" ? i.Kind : "fixed";
			return new Change(k, L("cl.kind." + k), i.Text(Th));
		}).ToList();
		// ReleaseDate is empty when there is no release or its date is not exactly yyyy-MM-dd.
		ReleaseDate = rel is not null && DateTime.TryParseExact(rel.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("d MMM yyyy", Culture) : "";
		WhatsNewTitle = string.Format(L("home.new.title"), Version);
		OnPropertyChanged(nameof(WhatsNew));
		OnPropertyChanged(nameof(HasWhatsNew));
		OnPropertyChanged(nameof(ReleaseDate));
		OnPropertyChanged(nameof(WhatsNewTitle));
	}

	/// <summary>
	/// ลำดับชนิด: new=0 · improved=1 · อย่างอื่น=2 (แก้บั๊ก)
	/// </summary>
	internal static int KindOrder (string k) => k switch { "new" => 0, "improved" => 1, _ => 2 };

	/// <summary>
	/// คลังเคล็ดลับ (30 รายการ) — ค่าที่เก็บเป็น **key** ของข้อความ
	/// </summary>
	internal static readonly string[] TipIds =
	[
		"altdrag", "selbar", "ctrla", "esc", "drop", "shortcuts", "space", "fit", "wheel", "altclick",
		"tab", "shift", "pin", "f11", "extract", "paste", "stack", "manage", "compare", "ocr",
		"redact", "hidden", "export", "summarize", "combine", "scale", "stampdesign", "datestamp", "grid", "search"
	];
	private static readonly Random TipRandom = new();
	private int _tip = -1;
	public string Tip { get; private set; } = "";
	public string TipWhere { get; private set; } = "";
	public string TipCounter { get; private set; } = "";

	internal static string TipKey(int i) => "home.tip." + TipIds[i];

	internal static string TipWhereKey(int i) => "home.tipw." + TipIds[i];

	/// <summary>สุ่มเคล็ดลับอื่นที่ไม่ใช่คำเดิม</summary>
	internal static int OtherTip(int current, Random random)
	{
		if (TipIds.Length < 2) return 0;
		// Next gives 0..Length-2, and values at or above current shift up by one. With current 5,
		// a draw of 5 gives 6 and a draw of 4 stays 4, so the current tip is skipped.
		var n = random.Next(TipIds.Length - 1);
		// ข้ามคำเดิม — ค่าตั้งแต่คำเดิมขึ้นไปเลื่อนไปหนึ่ง
		return current < 0 || n < current ? n : n + 1;
	}

	/// <summary>
	/// Starting from _tip -1 this draws with no skipping. NextTip from -1 gives index 0.
	/// </summary>
	public void NewTip() => ShowTip(OtherTip(_tip, TipRandom));

	/// <summary>ถัดไป (👉) — วนตามลำดับ ไม่สุ่ม</summary>
	public void NextTip() => ShowTip((_tip + 1) % TipIds.Length);

	/// <summary>ตัวเลข x/y — 1-based ของ index 0-based</summary>
	private void ShowTip (int i)
	{
		_tip = i;
		Tip = L(TipKey(i));
		TipWhere = string.Format(L("home.tip.where"), L(TipWhereKey(i)));
		// The index is 0-based, so index 0 of 30 shows "1 / 30".
		TipCounter = $"{i + 1} / {TipIds.Length}";
		OnPropertyChanged(nameof(Tip));
		OnPropertyChanged(nameof(TipWhere));
		OnPropertyChanged(nameof(TipCounter));
	}
	/// <summary>เติมทุกส่วนของหน้าเริ่มต้นใหม่ — ทักทาย, วันที่, อ่านต่อ, อัปเดต, สิทธิ์, สิ่งใหม่, เคล็ดลับ</summary>
	public void Refresh (IEnumerable<RecentFile> recent)
	{
		var now = DateTime.Now;
		Greeting = GreetingFor(now, AppSettings.Current.IdName, Th);
		Today = now.ToString(Th ? "ddddที่ d MMMM yyyy" : "dddd d MMMM yyyy", Culture);
		OnPropertyChanged(nameof(Greeting));
		OnPropertyChanged(nameof(Today));

		// The setter returns early for the same file, so FillResume is called here every time, so
		// progress is also re-read for an unchanged file.
		Resume = PickResume(recent, f => f.Exists);
		FillResume();

		// No new result is needed here: the stored outcome is only re-rendered, for example after
		// a language switch.
		FillUpdate();
		FillLicense();
		FillWhatsNew();
		// Later refreshes keep the tip already shown.
		ShowTip(_tip < 0 ? OtherTip(-1, TipRandom) : _tip); // ยังไม่เคยสุ่ม = สุ่มประเดิม
	}

	/// <summary>ทักทาย — เปลี่ยนตามช่วงเวลา</summary>
	public string Greeting { get; private set; } = "";
	public string Today { get; private set; } = "";
	public string ResumeLine { get; private set; } = "";
	public string ResumeProgressText { get; private set; } = "";
	public string ResumeButton { get; private set; } = "";
	public string ReleaseDate { get; private set; } = "";
	public string UpdateText { get; private set; } = "";
	public string UpdateButton { get; private set; } = "";
	/// <summary>
	/// Starts empty until FillWhatsNew runs, so HasWhatsNew is false before the first Refresh.
	/// </summary>
	public IReadOnlyList<Change> WhatsNew { get; private set; } = [];
	public string WhatsNewTitle { get; private set; } = "";

	/// <summary>รายการสิ่งใหม่เดียว — ชนิด (ใหม่/ดีขึ้น/แก้บั๊ก) + ข้อความ</summary>
	public sealed record Change(string Kind, string KindText, string Text);
}
