using System.Runtime.InteropServices;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Lets Thai wrap between words. Thai is written without spaces, and WPF breaks a line only at
/// spaces, so a zero-width space goes between each pair of Thai words, where the system's ICU line
/// breaker (with its Thai dictionary) allows a break; the text is saved without them.
/// </summary>
public static class ThaiWrap
{
    private const char Mark = '\u200B';

    /// <summary>The text with a zero-width space at every break between two Thai letters; empty for null.</summary>
    public static string Breakable(string? text)
    {
        var s = Strip(text);
        if (!s.Any(IsThai) || Icu.Breaks(s) is not { } breaks) return s;
        var sb = new StringBuilder(s.Length + breaks.Count);
        int from = 0;
        foreach (int at in breaks)
        {
            if (at <= 0 || at >= s.Length || !IsThai(s[at - 1]) || !IsThai(s[at])) continue;
            sb.Append(s, from, at - from).Append(Mark);
            from = at;
        }
        return sb.Append(s, from, s.Length - from).ToString();
    }

    /// <summary>The text without its break marks; empty for null.</summary>
    public static string Strip(string? text) => string.IsNullOrEmpty(text) ? "" : text.Replace(Mark.ToString(), "");

    private static bool IsThai(char c) => c is >= '\u0E00' and <= '\u0E7F';

    /// <summary>
    /// ICU's line break iterator, from the copy the system already has: icu.dll on Windows 10 and
    /// later, libicuuc on Linux (whose functions carry the library's version). Null breaks when none loads.
    /// </summary>
    private static class Icu
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint OpenFn(int type, [MarshalAs(UnmanagedType.LPStr)] string locale,
            [MarshalAs(UnmanagedType.LPWStr)] string text, int length, ref int status);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NextFn(nint iterator);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void CloseFn(nint iterator);

        private sealed record Funcs(OpenFn Open, NextFn Next, CloseFn Close);
        private static readonly Lazy<Funcs?> Loaded = new(Load);

        private static Funcs? Load()
        {
            var names = OperatingSystem.IsWindows()
                ? new[] { ("icu.dll", ""), ("icuuc.dll", "") }
                : Enumerable.Range(50, 40).Reverse().Select(v => ($"libicuuc.so.{v}", "_" + v)).ToArray();
            foreach (var (lib, suffix) in names)
            {
                if (!NativeLibrary.TryLoad(lib, out var h)) continue;
                if (NativeLibrary.TryGetExport(h, "ubrk_open" + suffix, out var open)
                    && NativeLibrary.TryGetExport(h, "ubrk_next" + suffix, out var next)
                    && NativeLibrary.TryGetExport(h, "ubrk_close" + suffix, out var close))
                    return new Funcs(Marshal.GetDelegateForFunctionPointer<OpenFn>(open),
                        Marshal.GetDelegateForFunctionPointer<NextFn>(next), Marshal.GetDelegateForFunctionPointer<CloseFn>(close));
            }
            return null;
        }

        /// <summary>Every offset where a line may break, in order; null without ICU.</summary>
        public static List<int>? Breaks(string s)
        {
            if (Loaded.Value is not { } f) return null;
            int status = 0;
            // ICU keeps a pointer to the text while the iterator lives, so it stays pinned until closed.
            var pin = GCHandle.Alloc(s, GCHandleType.Pinned);
            try
            {
                nint it = f.Open(2 /* UBRK_LINE */, "th", s, s.Length, ref status);
                if (it == 0 || status > 0) return null;
                var found = new List<int>();
                try { for (int at = f.Next(it); at >= 0; at = f.Next(it)) found.Add(at); }
                finally { f.Close(it); }
                return found;
            }
            finally { pin.Free(); }
        }
    }
}
