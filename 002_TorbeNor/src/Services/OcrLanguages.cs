/*
 * Maps one language choice between a fixed table, the OCR engine codes each entry carries, and the
 * one-word reply an AI proofreader gives to NamePrompt. All is the single source: Find looks a key
 * up in it, Name picks the Thai or English label for display, ForRecogniser turns a Paddle
 * recogniser code back into an entry, and FromName turns the proofreader's answer into one. An
 * unknown key or recogniser code resolves to the Auto entry, while an unrecognised answer gives
 * null, so a caller can tell "no usable answer" apart from "detect".
 */
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

public static class OcrLanguages
{
        /// <summary>
        /// Key of All[0], the entry Find falls back to; TyphoonSpeaks also counts it as usable.
        /// </summary>
        public const string Auto = "auto";

        /// <summary>How the AI proofreader should say what we want to know: one word, from a closed list.
        /// An open "what language is this?" gets an essay; ten words give four alternatives.</summary>
        public const string NamePrompt =
            "What language is the printed text on this page mostly in? " +
            "Answer with exactly one word from this list and nothing else: " +
            "Thai, English, Chinese, Japanese, Korean, Vietnamese, French, German, Spanish, Italian, " +
            "Portuguese, Indonesian, Malay, Russian, Ukrainian, Arabic, Hindi, Greek, Tamil, Telugu, " +
            "Kannada, Lao, Khmer, Burmese, Other. Thai and Lao look alike, so compare the letters on the " +
            "page with both alphabets before choosing: Thai letters look like ก ข ค ง จ ช ซ ญ ด ต ถ ท น " +
            "บ ป พ ฟ ม ย ร ล ว ส ห อ; Lao letters look like ກ ຂ ຄ ງ ຈ ຊ ຍ ດ ຕ ຖ ທ ນ ບ ປ ພ ຟ ມ ຢ ຣ ລ ວ ສ ຫ ອ " +
            "(rounder, and Lao often has ໍ and ຽ). Khmer has stacked subscript consonants; Burmese is made of circles.";

        /// <summary>
        /// Paddle and Tesseract hold each engine's model code; in the table only one is set per
        /// entry, and Auto has neither.
        /// </summary>
        public sealed record Language(string Key, string En, string Th,
                                       string? Paddle, string? Tesseract)
        {
            /// <summary>Only runs on Tesseract — Paddle has no model to load.</summary>
            public bool IsTesseract => Tesseract is not null;

            /// <summary>Typhoon OCR knows Thai and English, and nothing else.</summary>
            public bool TyphoonSpeaks => Key is Auto or "th" or "en";
        }

        /// <summary>
        /// Detection from the page first, then Thai and English, then the rest.
        /// </summary>
        public static readonly Language[] All =
        {
            new(Auto,           "Detect from the page (recommended)", "ตรวจจากหน้ากระดาษ (แนะนำ)", null,       null),
            new("th",           "Thai",      "ไทย",      "th",    null),
            new("en",           "English",   "อังกฤษ",    "latin", null),
            new("zh",           "Chinese (Simplified / Traditional)", "จีน (ตัวย่อ / ตัวเต็ม)", "ch", null),
            new("ja",           "Japanese",  "ญี่ปุ่น",   "japan", null),
            new("ko",           "Korean",    "เกาหลี",    "korean", null),
            new("vi",           "Vietnamese","เวียดนาม",   "latin", null),
            new("latin",        "French, German, Spanish, Italian, Portuguese, Indonesian, Malay…",
                                            "ฝรั่งเศส เยอรมัน สเปน อิตาลี โปรตุเกส อินโดนีเซีย มลายู…", "latin", null),
            new("ru",           "Russian, Ukrainian and other Cyrillic",
                                            "รัสเซีย ยูเครน และซีริลลิกอื่น", "cyrillic", null),
            new("ar",           "Arabic",    "อาหรับ",    "arabic", null),
            new("hi",           "Hindi and other Devanagari",
                                            "ฮินดี และเทวนาครีอื่น", "devanagari", null),
            new("el",           "Greek",     "กรีก",      "el", null),
            new("ta",           "Tamil",     "ทมิฬ",      "ta", null),
            new("te",           "Telugu",    "เตลูกู",    "te", null),
            new("kn",           "Kannada",   "กันนาดา",   "ka", null),
            new("lo",           "Lao — Tesseract", "ลาว — Tesseract", null, "lao"),
            new("km",           "Khmer — Tesseract", "เขมร — Tesseract", null, "khm"),
            new("my",           "Burmese — Tesseract", "พม่า — Tesseract", null, "mya"),
        };

        /// <summary>
        /// Exact, case-sensitive match, so "TH" or any unknown key returns All[0] (Auto); the
        /// result is never null.
        /// </summary>
        public static Language Find(string key) =>
            All.FirstOrDefault(l => l.Key == key) ?? All[0];

        public static string Name(string key)
        {
            var l = Find(key);
            // Read at call time, so the label follows the current UI language rather than being
            // cached.
            return Loc.Instance.IsThai ? l.Th : l.En;
        }

        public static Language ForRecogniser(string recogniser)
        {
            // Inverse of the Paddle column, but "latin" is shared by the en, vi and latin entries
            // and always maps back to the "latin" entry; "ka" goes to "kn", and any code not
            // listed gives Auto.
            string key = recogniser switch
            {
                "th" => "th",
                "ch" => "zh",
                "japan" => "ja",
                "korean" => "ko",
                "latin" => "latin",
                "cyrillic" => "ru",
                "arabic" => "ar",
                "devanagari" => "hi",
                "el" => "el",
                "ta" => "ta",
                "te" => "te",
                "ka" => "kn",
                _ => Auto,
            };
            // Every key in the switch exists in All, so this never falls back except for the
            // default arm.
            return Find(key);
        }

        public static Language? FromName(string answer)
        {
            // Whitespace goes first, then dots, quotes and asterisks at either end: "**Thai.**"
            // becomes "thai", and a null answer becomes "" and so null.
            string word = (answer ?? "").Trim().Trim('.', '"', '\'', '*').ToLowerInvariant();
            // Several European names collapse to the one "latin" entry, and "Other" or any word
            // outside NamePrompt's list gives null; "lao", "khmer" and "burmese" pick entries that
            // only Tesseract can read.
            return word switch
            {
                "thai" => Find("th"),
                "english" => Find("en"),
                "chinese" => Find("zh"),
                "japanese" => Find("ja"),
                "korean" => Find("ko"),
                "vietnamese" => Find("vi"),
                "french" or "german" or "spanish" or "italian" or "portuguese" or "indonesian" or "malay" => Find("latin"),
                "russian" or "ukrainian" => Find("ru"),
                "arabic" => Find("ar"),
                "hindi" => Find("hi"),
                "greek" => Find("el"),
                "tamil" => Find("ta"),
                "telugu" => Find("te"),
                "kannada" => Find("kn"),
                "lao" => Find("lo"),
                "khmer" => Find("km"),
                "burmese" => Find("my"),
                _ => null,
            };
        }
}
