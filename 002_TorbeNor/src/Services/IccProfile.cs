using System.Buffers.Binary;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// The sRGB colour profile (IEC 61966-2.1) that a PDF/A output intent names, built from the
/// standard's published parameters: an ICC version 2 display profile with the D50-adapted
/// primaries and the sRGB tone curve sampled at 1024 points. Nothing is read from the machine.
/// </summary>
internal static class IccProfile
{
    private static readonly Lazy<byte[]> Built = new(Build);

    /// <summary>The profile's bytes (about 2.5 KB), ready for a /DestOutputProfile stream.</summary>
    public static byte[] SRgb() => Built.Value;

    private static byte[] Build()
    {
        // Tag data, in order; the three tone curves share one block.
        var desc = Description("sRGB IEC61966-2.1");
        var cprt = Tag("text", [.. Encoding.ASCII.GetBytes("No copyright, use freely"), 0]);
        var wtpt = Xyz(0.9642, 1.0, 0.8249);
        var rXyz = Xyz(0.4360747, 0.2225045, 0.0139322);
        var gXyz = Xyz(0.3850649, 0.7168786, 0.0971045);
        var bXyz = Xyz(0.1430804, 0.0606169, 0.7141733);
        var curve = new byte[4 + 1024 * 2];
        BinaryPrimitives.WriteUInt32BigEndian(curve, 1024);
        for (int i = 0; i < 1024; i++)
        {
            double v = i / 1023.0;
            double linear = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            BinaryPrimitives.WriteUInt16BigEndian(curve.AsSpan(4 + i * 2), (ushort)Math.Round(linear * 65535));
        }
        var trc = Tag("curv", curve);
        var blocks = new List<(string[] Signatures, byte[] Data)>
        {
            (["desc"], desc), (["cprt"], cprt), (["wtpt"], wtpt),
            (["rXYZ"], rXyz), (["gXYZ"], gXyz), (["bXYZ"], bXyz), (["rTRC", "gTRC", "bTRC"], trc),
        };
        int tags = blocks.Sum(b => b.Signatures.Length);
        int at = 128 + 4 + tags * 12;
        var table = new List<(string Signature, int Offset, int Size)>();
        var body = new List<byte>();
        foreach (var (signatures, data) in blocks)
        {
            foreach (var s in signatures) table.Add((s, at + body.Count, data.Length));
            body.AddRange(data);
            while (body.Count % 4 != 0) body.Add(0);   // tag data starts on a 4-byte boundary
        }

        var profile = new byte[at + body.Count];
        var span = profile.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)profile.Length);
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], 0x02100000);          // version 2.1
        Ascii(span[12..], "mntr"); Ascii(span[16..], "RGB "); Ascii(span[20..], "XYZ ");
        BinaryPrimitives.WriteUInt16BigEndian(span[24..], 2000);               // created 2000-01-01
        BinaryPrimitives.WriteUInt16BigEndian(span[26..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(span[28..], 1);
        Ascii(span[36..], "acsp");
        Xyz(0.9642, 1.0, 0.8249).AsSpan(8).CopyTo(span[68..]);                  // PCS illuminant D50
        BinaryPrimitives.WriteUInt32BigEndian(span[128..], (uint)tags);
        for (int i = 0; i < table.Count; i++)
        {
            var entry = span[(132 + i * 12)..];
            Ascii(entry, table[i].Signature);
            BinaryPrimitives.WriteUInt32BigEndian(entry[4..], (uint)table[i].Offset);
            BinaryPrimitives.WriteUInt32BigEndian(entry[8..], (uint)table[i].Size);
        }
        body.CopyTo(profile, at);
        return profile;
    }

    /// <summary>A tag's data: its type signature, four reserved bytes, then the content.</summary>
    private static byte[] Tag(string type, byte[] content)
    {
        var data = new byte[8 + content.Length];
        Ascii(data, type);
        content.CopyTo(data, 8);
        return data;
    }

    /// <summary>An XYZType tag of one colour, each value in s15Fixed16.</summary>
    private static byte[] Xyz(double x, double y, double z)
    {
        var content = new byte[12];
        BinaryPrimitives.WriteInt32BigEndian(content, (int)Math.Round(x * 65536));
        BinaryPrimitives.WriteInt32BigEndian(content.AsSpan(4), (int)Math.Round(y * 65536));
        BinaryPrimitives.WriteInt32BigEndian(content.AsSpan(8), (int)Math.Round(z * 65536));
        return Tag("XYZ ", content);
    }

    /// <summary>A version 2 textDescriptionType: the ASCII name, and empty Unicode and ScriptCode parts.</summary>
    private static byte[] Description(string name)
    {
        var ascii = Encoding.ASCII.GetBytes(name + "\0");
        // count, text, Unicode language and count, ScriptCode code and count, 67 bytes of ScriptCode text
        var content = new byte[4 + ascii.Length + 4 + 4 + 2 + 1 + 67];
        BinaryPrimitives.WriteUInt32BigEndian(content, (uint)ascii.Length);
        ascii.CopyTo(content, 4);
        return Tag("desc", content);
    }

    private static void Ascii(Span<byte> at, string signature) => Encoding.ASCII.GetBytes(signature, at);
}
