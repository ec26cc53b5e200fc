/*
 * Toggles the turned flag on the shot being edited, recomputes each mask's millimetre rectangle
 * against the picture size, then calls Refinish with true; nothing happens while no shot is edited
 * or it is working.
 */
using System.Windows;
using TorbeNor.Services;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

public partial class IdScanWindow : FluentWindow
{
    enum AskKind { Front, Back, Book, Sheet, Feeder }

    // turning the shot half a circle mirrors every hidden area across the picture
    async void TurnUpsideDown()
    {
        var s = Editing;
        if (s == null || s.Working) return;
        s.Turned = !s.Turned;
        for (int i = 0; i < s.Masks.Count; i++)
        {
            var mm = s.Masks[i].Mm;
            double w = PictureWmm(s), h = PictureHmm(s);
            var m = s.Masks[i];
            // Example: on a 100 by 60 mm picture, a mask spanning x 10 to 30 and y 5 to 15 moves
            // to x 70 to 90 and y 45 to 55.
            m.Mm = new Rect(w - mm.Right, h - mm.Bottom, mm.Width, mm.Height);
            s.Masks[i] = m;
        }
        Refinish(s, true);
        await Task.CompletedTask;
    }
}
