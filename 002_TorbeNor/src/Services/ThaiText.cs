using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// The Thai combining rules, as pure functions so they can be tested without a
/// keyboard, a document, or a window.
///
/// Consonants carry tone marks and vowels, and the vowels may be above or below the
/// consonant. These functions put the marks of a syllable into one order, and tell
/// whether a keystroke would repeat a mark that is already there.
///
/// Marks fall into four slots: vowels below, vowels above, tone marks, and the signs
/// U+0E4C and U+0E4E. They are written in that order, one mark per slot.
/// </summary>
public static class ThaiText
{
    /// <summary>
    /// Slot numbers are also the write order in Normalise, so reordering these constants changes
    /// the output order.
    /// </summary>
    private const int SlotBelow = 0, SlotAbove = 1, SlotTone = 2, SlotSign = 3, SlotCount = 4;

    /// <summary>U+0E38-U+0E3A: vowels written below the consonant.</summary>
    public static bool IsBelowVowel(char c) => c is '\u0E38' or '\u0E39' or '\u0E3A';
    /// <summary>
    /// U+0E31, U+0E34-U+0E37, U+0E47 and U+0E4D: marks written above the consonant in
    /// the vowel's slot.
    /// </summary>
    public static bool IsAboveVowel(char c) =>
        c is '\u0E31' or '\u0E34' or '\u0E35' or '\u0E36' or '\u0E37' or '\u0E47' or '\u0E4D';
    /// <summary>U+0E48-U+0E4B: the tone marks.</summary>
    public static bool IsToneMark(char c) => c is >= '\u0E48' and <= '\u0E4B';
    /// <summary>U+0E4C and U+0E4E: the signs written above the tone mark's slot.</summary>
    public static bool IsSign(char c) => c is '\u0E4C' or '\u0E4E';
    /// <summary>U+0E33 SARA AM: a pre-composed vowel-plus-niggahita.</summary>
    public static bool IsSaraAm(char c) => c == '\u0E33';
    /// <summary>The character joins the syllable it is inserted into.</summary>
    public static bool IsCombining(char c) => Slot(c) >= 0;

    /// <summary>The slot a combining character occupies, or -1 if it is not one.</summary>
    private static int Slot(char c) =>
        IsBelowVowel(c) ? SlotBelow :
        IsAboveVowel(c) ? SlotAbove :
        IsToneMark(c) ? SlotTone :
        IsSign(c) ? SlotSign :
        -1;

    /// <summary>
    /// Rewrites a run of Thai into canonical typing order.
    ///
    /// A syllable is its base character followed by its combining marks, which may be
    /// typed in any order. Each syllable's marks are written out slot by slot -- below
    /// vowel, above vowel, tone mark, sign -- with Sara Am last. A second mark in the
    /// same slot replaces the first, so pressing a key again changes the glyph rather
    /// than adding a second mark.
    /// </summary>
    public static string Normalise(string s)
    {
        // Null comes back as an empty string rather than null, and empty comes back unchanged.
        if (string.IsNullOrEmpty(s)) return s ?? string.Empty;

        var outp = new StringBuilder(s.Length);
        // One char per slot; '\0' marks an empty slot, which Flush skips and then restores.
        var syllable = new char[SlotCount];
        // True once a base character has been written and its marks may still follow.
        bool open = false;
        bool saraAm = false;

        // Writes the open syllable's marks in slot order, then Sara Am, and clears the state for
        // the next syllable. For example, base + tone + below vowel comes out as base, below
        // vowel, tone.
        void Flush()
        {
            if (!open) return;
            for (int k = 0; k < SlotCount; k++)
                if (syllable[k] != '\0') { outp.Append(syllable[k]); syllable[k] = '\0'; }
            if (saraAm) outp.Append('\u0E33');
            saraAm = false;
            open = false;
        }

        foreach (char c in s)
        {
            int slot = Slot(c);
            if (slot >= 0)
            {
                // A marked character only affects the syllable being written. Before
                // any base character there is nothing to mark, so it is dropped.
                if (open) syllable[slot] = c;
            }
            else if (IsSaraAm(c))
            {
                // Sara Am with no base before it has nothing to attach to, so it is written where
                // it stands instead of being dropped.
                if (open) saraAm = true; else outp.Append(c);
            }
            else
            {
                // Any non-mark character ends the previous syllable and opens a new one. Spaces
                // and Latin letters therefore count as bases too.
                Flush();
                outp.Append(c);
                open = true;
            }
        }
        // The last syllable has no following base to flush it.
        Flush();
        return outp.ToString();
    }

    /// <summary>
    /// True when the text is already in order, so normalising it would change nothing.
    /// </summary>
    public static bool IsNormalised(string s) => string.Equals(s, Normalise(s), StringComparison.Ordinal);

    /// <summary>
    /// True when typing this character again should change the mark already there rather
    /// than adding a second one: the marks at the end of the text already fill the slot
    /// the typed character belongs to. Marks in other slots and Sara Am are passed over.
    /// </summary>
    public static bool WouldRepeatAMark(string before, char typed)
    {
        // Empty text has no base, so there is no mark to repeat.
        if (string.IsNullOrEmpty(before)) return false;
        int slot = Slot(typed);
        // Characters that are not marks, Sara Am among them, never repeat a mark.
        if (slot < 0) return false;

        // Walk back along the cluster's marks; the first character that is not a mark
        // ends it.
        for (int i = before.Length - 1; i >= 0; i--)
        {
            char c = before[i];
            // Sara Am is written after the slots, so it may sit between the end of the text and
            // the marks being checked.
            if (IsSaraAm(c)) continue;
            int s = Slot(c);
            if (s < 0) return false;   // reached the base character: no mark in this slot
            if (s == slot) return true;
        }
        // Reached only when the text is all marks, with no base before them.
        return false;
    }
}
