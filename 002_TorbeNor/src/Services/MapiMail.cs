/*
 * Opens a pre-filled compose window in the user's desktop mail client through Windows Simple MAPI,
 * with the message's subject, body, recipients and one attachment. ComposeInBackground runs
 * Compose on its own STA thread, so the caller returns at once and learns of failure only through
 * the callback. Compose copies each recipient and the attachment descriptor into unmanaged memory,
 * points the message at them, and calls MAPISendMailW. Whatever was allocated is freed in the
 * finally block, however the call ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace TorbeNor.Services;

/// <summary>桌面 MAPI 寫信：以 Windows 內建 MAPI（MAPISendMailW）開新信。
/// 填好收件者、主旨、留言與附件，開 client 交使用者檢查後送出。返回 false = 失敗。</summary>
public static class MapiMail
{
    /// <summary>
    /// Combined in the call as 0x9, so MAPI may prompt for logon and shows the compose dialog
    /// instead of sending silently.
    /// </summary>
    private const int MAPI_LOGON_UI    = 0x1;
    private const int MAPI_DIALOG      = 0x8;
    private const int MAPI_TO          = 1;
    private const int MAPI_CC          = 2;
    /// <summary>
    /// A return code, not a flag: the user closing the compose window counts as success, not
    /// failure.
    /// </summary>
    private const int MAPI_USER_ABORT  = 1;
    private const int ASFW_ANY         = -1;

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int MAPISendMailW(nint session, nint hwnd, MapiMessageW message, int flags, int reserved);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class MapiMessageW { public int Reserved; public string Subject; public string NoteText; public string MessageType; public string DateReceived; public string ConversationID; public int Flags; public nint Originator; public int RecipCount; public nint Recips; public int FileCount; public nint Files; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class MapiRecipDescW { public int Reserved; public int RecipClass; public string Name; public string Address; public int EIDSize; public nint EntryID; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class MapiFileDescW { public int Reserved; public int Flags; public int Position = -1; public string PathName; public string FileName; public nint FileType; }

    /// <summary>在 STA 背景執行緒開信（MAPI 須 STA），立即返回，不卡 UI。</summary>
    public static void ComposeInBackground(RouteMailMessage m, System.Action failed)
    {
        // The failure callback runs on this background thread, not on the caller's thread.
        var t = new Thread(() => { if (!Compose(m)) failed(); }) { IsBackground = true, Name = "torbeNor mail compose" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    public static bool Compose(RouteMailMessage m)
    {
        var hg = new List<nint>();                  // 非托管配置，finally 釋放
        var structs = new List<(nint ptr, System.Type t)>();  // 須 DestroyStructure（釋字串）再釋記憶體
        try
        {
            var msg = new MapiMessageW { Subject = m.Subject, NoteText = m.Body };

            // To entries come before Cc entries, and entries with neither a name nor an email are
            // dropped; two To entries plus one blank Cc entry give two recipients.
            var recips = m.To.Select(p => (p, cls: MAPI_TO))
                .Concat(m.Cc.Select(p => (p, cls: MAPI_CC)))
                .Where(x => x.p.Name.Trim().Length > 0 || x.p.HasEmail).ToList();
            if (recips.Count > 0)
            {
                var recSize = Marshal.SizeOf<MapiRecipDescW>();
                // One contiguous block, because MAPI reads Recips as an array of RecipCount
                // entries.
                var buf = Marshal.AllocHGlobal(recSize * recips.Count);
                hg.Add(buf);
                for (int i = 0; i < recips.Count; i++)
                {
                    var (p, cls) = recips[i];
                    var rec = new MapiRecipDescW { RecipClass = cls };
                    rec.Name    = p.Name.Trim().Length > 0 ? p.Name.Trim() : p.Email.Trim();
                    // Without an email the address stays null, leaving MAPI to resolve the display
                    // name itself.
                    rec.Address = p.HasEmail ? "SMTP:" + p.Email.Trim() : null;
                    var ptr = buf + i * recSize;
                    Marshal.StructureToPtr(rec, ptr, false);
                    structs.Add((ptr, typeof(MapiRecipDescW)));
                }
                msg.Recips = buf; msg.RecipCount = recips.Count;
            }

            var file = new MapiFileDescW { PathName = m.Attachment, FileName = System.IO.Path.GetFileName(m.Attachment) };
            var fptr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
            hg.Add(fptr);
            Marshal.StructureToPtr(file, fptr, false);
            structs.Add((fptr, typeof(MapiFileDescW)));
            msg.Files = fptr; msg.FileCount = 1;

            AllowSetForegroundWindow(ASFW_ANY);  // 讓 MAPI client（Outlook）置前
            int ret = MAPISendMailW(nint.Zero, nint.Zero, msg, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            return ret == 0 || ret == MAPI_USER_ABORT;   // 0 正常／1 使用者取消
        }
        catch { return false; }
        finally
        {
            // DestroyStructure must run before FreeHGlobal, since it reads the block to free the
            // marshalled strings.
            foreach (var (ptr, t) in structs) Marshal.DestroyStructure(ptr, t);
            foreach (var p in hg) Marshal.FreeHGlobal(p);
        }
    }
}
