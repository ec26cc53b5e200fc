using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarfBuzzSharp;

namespace TorbeNor.Services;

/// <summary>
/// Shapes a line of text with a font's own OpenType rules, through HarfBuzz: Thai tone marks and
/// vowels go above or below their consonant (lifted over an upper vowel, lowered under a tall
/// consonant's tail, moved left past its ascender), sara am splits into nikhahit and sara aa, and
/// Latin text gets its kerning and ligatures. A legacy Thai font without OpenType tables has its
/// marks placed from the private-use forms it carries, the way Windows does.
/// </summary>
public static class ThaiShaper
{
    /// <summary>One shaped glyph, in font units. <see cref="Cluster"/> is the index of the first character it stands for.</summary>
    public readonly record struct Glyph(int GlyphId, int Cluster, int XAdvance, int XOffset, int YOffset);

    /// <summary>The glyphs of a shaped line, in drawing order, and the font's units per em.</summary>
    public readonly record struct Result(IReadOnlyList<Glyph> Glyphs, int UnitsPerEm);

    /// <summary>HarfBuzz faces kept per font array, since the same face shapes many lines.</summary>
    private static readonly ConditionalWeakTable<byte[], HbFont> Fonts = new();

    private sealed class HbFont : IDisposable
    {
        public readonly Blob Blob;
        public readonly Face Face;
        public readonly Font Font;
        public readonly object Gate = new();
        public HbFont(byte[] ttf)
        {
            // HarfBuzz reads the face in place, so it gets a copy the garbage collector cannot move
            // (Blob.FromStream would hand it a managed array that is pinned only while it is made).
            var copy = Marshal.AllocHGlobal(ttf.Length);
            Marshal.Copy(ttf, 0, copy, ttf.Length);
            Blob = new Blob(copy, ttf.Length, MemoryMode.ReadOnly, () => Marshal.FreeHGlobal(copy));
            Face = new Face(Blob, 0);
            Font = new Font(Face);
        }
        public void Dispose() { Font.Dispose(); Face.Dispose(); Blob.Dispose(); }
        ~HbFont() => Dispose();
    }

    /// <summary>
    /// The glyphs that draw <paramref name="text"/> in the font <paramref name="ttf"/>, left to
    /// right. Characters the font lacks come out as glyph 0. Null when the bytes are no font.
    /// </summary>
    public static Result? Shape(byte[] ttf, string text)
    {
        if (ttf is null || ttf.Length < 12 || SubsetFont.Face.Read(ttf) is not { UnitsPerEm: > 0 } face) return null;
        try
        {
            var hb = Fonts.GetValue(ttf, static b => new HbFont(b));
            lock (hb.Gate)
            {
                using var buffer = new HarfBuzzSharp.Buffer();
                buffer.AddUtf16(text ?? "");
                buffer.GuessSegmentProperties();
                hb.Font.Shape(buffer);
                var infos = buffer.GlyphInfos;
                var positions = buffer.GlyphPositions;
                var glyphs = new Glyph[infos.Length];
                for (int i = 0; i < infos.Length; i++)
                    glyphs[i] = new Glyph((int)infos[i].Codepoint, (int)infos[i].Cluster,
                        positions[i].XAdvance, positions[i].XOffset, positions[i].YOffset);
                return new Result(glyphs, face.UnitsPerEm);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }
}
