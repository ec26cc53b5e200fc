using System.Windows.Media;
using TorbeNor.Utils;

namespace TorbeNor.Services;

/// <summary>The picture of a dynamic stamp, drawn like a text stamp (<c>DynamicStamp.RenderPreview</c>).</summary>
internal static class DynamicStampPreview
{
    extension(DynamicStamp)
    {
        /// <summary>The stamp as it looks when placed at <paramref name="when"/>, its questions answered by <paramref name="ask"/>.</summary>
        public static ImageSource RenderPreview(DynamicStamp.Template t, DateTime when, Func<string, string?> ask)
            => StampService.Render(StampTokens.Fill(t.Pattern, when, ask), t.ColorHex, t.Border, t.FontFamily, t.FontSizePt, t.Bold);
    }
}
