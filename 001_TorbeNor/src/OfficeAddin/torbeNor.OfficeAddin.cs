/*
 * Gives the Office add-in a native folder picker, ribbon images made from embedded PNGs, an
 * exporter that writes an Outlook mail item to an HTML page with its inline images and attachment
 * files, and a PowerPoint export that calls ExportAsFixedFormat through a vtable slot found in the
 * presentation's own type information. The classes share no state with one another, and only Icons
 * keeps a per-process cache. Outlook is reached by late binding through reflection, so an
 * unreadable property comes back as null instead of throwing. PowerPointExport returns false
 * without calling anything when it cannot find the method or its interface.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using TorbeNor.Services;

namespace TorbeNor.OfficeAddin
{
    /// <summary>
    /// Native Windows folder picker, built on the shell's IFileOpenDialog with
    /// FOS_PICKFOLDERS. Paths come back as UTF-16.
    /// </summary>
    internal static partial class FolderPicker
    {
        /// <summary>
        /// Flags for SetOptions and the display-name kind for GetDisplayName; the flags are ORed
        /// into the dialog's existing options rather than replacing them.
        /// </summary>
        private const uint FOS_NOCHANGEDIR = 0x00000008;
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// Returns the chosen folder's file-system path, or null when the dialog is dismissed;
        /// owner is the parent window handle passed to Show, and start preselects a folder only
        /// when it names an existing directory the shell can parse.
        /// </summary>
        public static string? Pick(nint owner, string title, string? start)
        {
            // The dialog object is released in the outer finally whether Pick returns or throws.
            var dlg = (IFileOpenDialog)new FileOpenDialogClass();
            try
            {
                // Options are read first so that whatever the dialog already has set is kept, and
                // only the folder-picking flags are added.
                dlg.GetOptions(out var opts);
                // Never let the dialog change the process's current directory.
                dlg.SetOptions(opts | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_NOCHANGEDIR);
                dlg.SetTitle(title);
                // A null, empty or nonexistent start folder, or a path for which the shell call
                // returns a nonzero HRESULT, leaves the dialog at its own default location.
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start)
                    && SHCreateItemFromParsingName(start, 0, typeof(IShellItem).GUID, out var dir) == 0)
                {
                    dlg.SetFolder(dir);
                }
                // Since Show is the only PreserveSig member, any failure HRESULT from it returns
                // null here rather than throwing, while a failing GetResult or GetDisplayName
                // still throws.
                if (dlg.Show(owner) != 0) return null;   // cancelled
                dlg.GetResult(out var item);
                // FOS_FORCEFILESYSTEM limits the choice to file-system items, so a file-system
                // path can be asked for; the shell allocates the string with the COM task
                // allocator, hence FreeCoTaskMem after it is copied into a managed string.
                item.GetDisplayName(SIGDN_FILESYSPATH, out var pName);
                try { return Marshal.PtrToStringUni(pName); }
                finally { Marshal.FreeCoTaskMem(pName); }
            }
            finally { Marshal.ReleaseComObject(dlg); }
        }

        // Every slot is declared, since COM vtable offsets are fixed by declaration
        // order, so omitting one shifts Show/GetResult.
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(nint parent);
            void SetFileTypes(uint count, nint specs);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(nint events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, int place);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(nint filter);
            void GetResults(out nint items);
            void GetSelectedItems(out nint items);
        }

        /// <summary>
        /// Only GetDisplayName is called, but the members before it stay declared so that its
        /// vtable slot is right.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(nint bc, ref Guid bhid, ref Guid riid, out nint ppv);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint sigdn, out nint name);
            void GetAttributes(uint mask, out uint attribs);
            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// LPStruct passes the Guid as a pointer to the IID, as the native REFIID parameter
        /// expects; only a return of zero is taken as a usable item.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string path, nint bc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);
    }

    /// <summary>Ribbon images: PNG resources in the assembly, returned as an
    /// IPictureDisp. Controls without an image get null. Cached per process.</summary>
    internal static class Icons
    {
        /// <summary>
        /// Keyed by resource stem rather than control id, so the three create controls share one
        /// picture; a null entry records a missing resource, so the lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<string, object?> Cache = new();

        /// <summary>
        /// AxHost is subclassed only to reach its protected static GetIPictureDispFromPicture; the
        /// constructor is private and only the static method is called.
        /// </summary>
        private sealed class PictureConverter : System.Windows.Forms.AxHost
        {
            private PictureConverter() : base("") { }
            public static object? ToPicture(Image image) => GetIPictureDispFromPicture(image);
        }

        public static object? Get(string controlId)
        {
            // Example: ctxCreateMany maps to create and loads
            // TorbeNor.OfficeAddin.Icons.create.png, while an unknown id maps to the empty stem
            // and gets null without touching the cache.
            string f = controlId switch
            {
                "btnCreate" or "ctxCreateOne" or "ctxCreateMany" => "create",
                "btnCreateOpen" => "createopen",
                "btnOptions" => "options",
                "btnOpenApp" => "openapp",
                _ => ""
            };
            if (f.Length == 0) return null;
            if (Cache.TryGetValue(f, out var hit)) return hit;
            // A null stream means no resource has that name; result then stays null and that null
            // is cached.
            using var stream = typeof(Icons).Assembly.GetManifestResourceStream("TorbeNor.OfficeAddin.Icons." + f + ".png");
            object? result = null;
            if (stream != null)
            {
                using var source = new Bitmap(stream);
                // Drawn onto a 32bpp ARGB bitmap so that the alpha channel is kept.
                var bitmap = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bitmap))
                    g.DrawImage(source, 0, 0, source.Width, source.Height);
                result = PictureConverter.ToPicture(bitmap);
            }
            // Only a finished load or a missing resource is cached; an exception while decoding or
            // converting propagates with nothing stored, so the next call tries again.
            Cache[f] = result;
            return result;
        }
    }

    /// <summary>Saves Outlook mail items as an HTML page plus their inline images and
    /// attachments, all through late binding.</summary>
    internal static class OutlookMail
    {
        // olMail, olPost and the meeting item classes.
        private static readonly HashSet<int> MailClasses = new() { 43, 45, 53, 54, 55, 56, 57, 181 };

        /// <summary>The mail items the command applies to: the context's own item or
        /// selection, otherwise the active explorer's selection.</summary>
        public static List<object> Chosen(object app, object? context)
        {
            var list = new List<object>();

            // The context is checked in order: its CurrentItem, then its Selection, then the
            // context itself when it has a Count like a collection; the active explorer's
            // selection is used only when context is null or none of these applies.
            if (context != null)
            {
                object? current = TryGet(context, "CurrentItem");
                // Returning here means a current item that is not a mail gives an empty list
                // instead of falling through to the explorer's selection.
                if (current != null) { Add(list, current); return list; }     // item-level menu
                object? selection = TryGet(context, "Selection");
                if (selection != null) { AddAll(list, selection); return list; }  // folder/store-level
                if (TryGet(context, "Count") != null) { AddAll(list, context); return list; }
            }

            // Otherwise the active explorer's selection.
            object? explorer = TryCall(app, "ActiveExplorer");
            if (explorer != null)
            {
                object? selection = TryGet(explorer, "Selection");
                if (selection != null) AddAll(list, selection);
            }
            return list;
        }

        private static void AddAll(List<object> list, object collection)
        {
            // Outlook collections are 1-based, hence the loop from 1 to Count inclusive; a missing
            // Count converts to 0 and adds nothing.
            int count = Convert.ToInt32(TryGet(collection, "Count") ?? 0);
            for (int i = 1; i <= count; i++)
            {
                object? item = TryCall(collection, "Item", i);
                if (item != null) Add(list, item);
            }
        }

        private static void Add(List<object> list, object item)
        {
            // Items whose Class cannot be read are skipped, as are classes not in MailClasses.
            object? @class = TryGet(item, "Class");
            if (@class != null && MailClasses.Contains(Convert.ToInt32(@class))) list.Add(item);
        }

        public static (OfficeMailItem Item, DateTime? When) Save(object item, string dir)
        {
            // Writes mail.htm into dir, inline images under inline and other attachments under
            // att, and returns the page's description with the date from When; dir and the
            // subfolders are created on demand.
            Directory.CreateDirectory(dir);
            string subject = TryGet(item, "Subject") as string ?? "";
            DateTime? sent = When(item);

            // A plain-text mail (olFormatPlain, 1) is rendered from its text body; so is
            // an HTML body that Outlook merely converted from RTF.
            var format = Convert.ToInt32(TryGet(item, "BodyFormat") ?? 2);
            // A missing BodyFormat counts as 2, so HTMLBody is tried; for format 1 html stays null
            // and the page is built from text alone.
            string? html = format == 1 ? null : TryGet(item, "HTMLBody") as string;
            string? text = TryGet(item, "Body") as string;
            // The RTF marker drops html only when Body was read, so the page always keeps some
            // body to render.
            if (html != null && text != null &&
                html.IndexOf("Converted from text/rtf format", StringComparison.OrdinalIgnoreCase) >= 0) html = null;

            // cid maps each content id referenced in the HTML to the relative path of its saved
            // image, for OfficeMail.Page; files and names are parallel lists of saved attachment
            // paths and their original names.
            var cid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<string>();
            var names = new List<string>();

            object? atts = TryGet(item, "Attachments");
            if (atts != null)
            {
                int count = Convert.ToInt32(TryGet(atts, "Count") ?? 0);
                int n = 0;
                for (int i = 1; i <= count; i++)
                {
                    object? a = TryCall(atts, "Item", i);
                    if (a == null) continue;
                    try
                    {
                        // A missing Type defaults to 1; type 6 is skipped entirely, and type 5
                        // gets a .msg suffix when its name has to come from DisplayName.
                        int type = Convert.ToInt32(TryGet(a, "Type") ?? 0x00000001);
                        if (type == 6) continue;                       // olOLE

                        string fileName = TryGet(a, "FileName") as string ?? "";
                        if (fileName.Length == 0)
                            fileName = (TryGet(a, "DisplayName") as string ?? "") + (type == 5 ? ".msg" : "");

                        string id = "";
                        object? accessor = TryGet(a, "PropertyAccessor");
                        if (accessor != null)
                            id = TryCall(accessor, "GetProperty", "http://schemas.microsoft.com/mapi/proptag/0x3712001F") as string ?? "";

                        // An attachment counts as inline only when the property accessor gives it
                        // a non-empty id and the HTML contains cid: followed by that id; anything
                        // else, including every attachment of a plain-text mail where html is
                        // null, is saved as an ordinary file.
                        if (id.Length > 0 && html != null && html.IndexOf("cid:" + id, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // n counts inline images only, so with two of them the second is saved
                            // as inline/img2 plus the extension of its sanitised name; rel keeps
                            // the forward slash for the page, and the backslash is used only for
                            // the path on disk.
                            string rel = "inline/img" + (++n) + Path.GetExtension(OfficeMail.SafeFileName(fileName, "x.png"));
                            Directory.CreateDirectory(Path.Combine(dir, "inline"));
                            Call(a, "SaveAsFile", Path.Combine(dir, rel.Replace('/', '\\')));
                            cid[id] = rel;
                        }
                        else
                        {
                            string attDir = Path.Combine(dir, "att");
                            Directory.CreateDirectory(attDir);
                            // Each attachment name is sanitised with attachment as the fallback
                            // and passed through OfficeMail.Unique before saving.
                            string file = OfficeMail.Unique(Path.Combine(attDir, OfficeMail.SafeFileName(fileName, "attachment")));
                            Call(a, "SaveAsFile", file);
                            files.Add(file);
                            names.Add(fileName);
                        }
                    }
                    catch { /* an attachment that cannot be read must not sink the mail */ }
                    finally { Release(a); }
                }
                Release(atts);
            }

            // Header rows for the page, labelled from the Outlook string table; a missing value
            // such as CC is passed as an empty string, and the attachment row joins the original
            // names with semicolons.
            var fields = new List<KeyValuePair<string, string>>
            {
                new(L("office.mail.from"), Sender(item)),
                new(L("office.mail.sent"), sent.HasValue ? Shown(sent.Value) : ""),
                new(L("office.mail.to"), TryGet(item, "To") as string ?? ""),
                new(L("office.mail.cc"), TryGet(item, "CC") as string ?? ""),
                new(L("office.mail.attachments"), string.Join("; ", names)),
            };

            string page = Path.Combine(dir, "mail.htm");
            // The true argument writes a UTF-8 byte-order mark at the start of the page.
            File.WriteAllText(page, OfficeMail.Page(html, text, subject, fields, cid),
                new System.Text.UTF8Encoding(true));

            // A blank or whitespace-only subject uses the localised no-subject caption; the title
            // is the sent date as yyyy-MM-dd, two spaces and the caption, or the caption alone
            // when no date is known.
            string caption = subject.Trim().Length > 0 ? subject.Trim() : L("office.mail.nosubject");
            return (new OfficeMailItem
            {
                Page = page,
                Name = OfficeMail.FileStem(sent, subject, L("office.mail.fallback")),
                // Date first, so that titles sort in the order the mail was sent.
                Title = sent.HasValue ? sent.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "  " + caption : caption,
                Attachments = files,
            }, sent);
        }

        // The first of SentOn, ReceivedTime and CreationTime that is set; Outlook reports
        // an unset date as a year far in the future.
        private static DateTime? When(object item)
        {
            // Checked in order, so a mail with no SentOn falls back to ReceivedTime; a value that
            // is not a DateTime, or has year 4000 or later, counts as unset.
            foreach (string p in new[] { "SentOn", "ReceivedTime", "CreationTime" })
            {
                if (TryGet(item, p) is DateTime d && d.Year < 4000) return d;
            }
            return null;
        }

        // Long date with weekday and time, in Thai or in English.
        private static string Shown(DateTime d)
            => Strings.IsThai ? d.ToString("dddd d MMMM yyyy HH:mm", new System.Globalization.CultureInfo("th-TH"))
                              : d.ToString("dddd, d MMMM yyyy HH:mm", new System.Globalization.CultureInfo("en-GB"));

        // For an Exchange sender SenderEmailAddress is an X500 DN, not an address anyone
        // would recognise, so the Exchange user's SMTP address is used instead; without an
        // address the name alone is shown.
        private static string Sender(object item)
        {
            string name = TryGet(item, "SenderName") as string ?? "";
            string addr = TryGet(item, "SenderEmailAddress") as string ?? "";
            // For an EX sender the directory address is discarded first, so when the Exchange user
            // or its SMTP address cannot be read addr stays empty and only the name is shown.
            if (string.Equals(TryGet(item, "SenderEmailType") as string, "EX", StringComparison.OrdinalIgnoreCase))
            {
                addr = "";
                object? sender = TryGet(item, "Sender");
                if (sender != null)
                {
                    object? user = TryCall(sender, "GetExchangeUser");
                    if (user != null) addr = TryGet(user, "PrimarySmtpAddress") as string ?? "";
                }
            }
            // Example: name A with addr a@b gives "A <a@b>"; an addr without @ or equal to the
            // name gives just the name, and an empty name with a valid addr gives the addr alone.
            if (addr.IndexOf('@') < 0 || string.Equals(addr, name, StringComparison.OrdinalIgnoreCase)) return name;
            return name.Length == 0 ? addr : name + " <" + addr + ">";
        }

        private static string L(string key) => Strings.Get(key, OfficeHost.Outlook);

        // Late bound: every Outlook property is read through IDispatch.
        private static object? TryGet(object target, string property)
        {
            // Any failure, whether an unknown member or a COM error, becomes null, so callers
            // treat missing and unreadable values alike.
            try { return target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null); } catch { return null; }
        }

        private static object? TryCall(object target, string method, params object[] args)
        {
            try { return Call(target, method, args); } catch { return null; }
        }

        /// <summary>
        /// Unlike TryCall this lets exceptions through; Save uses it for SaveAsFile so that a
        /// failed save skips that attachment through the per-attachment catch.
        /// </summary>
        private static object? Call(object target, string method, params object[] args)
            => target.GetType().InvokeMember(method,
                BindingFlags.InvokeMethod, null, target, args);

        internal static void Release(object? o)
        {
            // Only COM objects are released and any error from the release is ignored, so null or
            // a managed object may be passed.
            try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); } catch { }
        }
    }

    // Calls PowerPoint's ExportAsFixedFormat directly through the presentation's vtable,
    // with its arguments taken from a dictionary.
    internal static class PowerPointExport
    {
        /// <summary>
        /// The vtable call is made only when the type information lists exactly this many
        /// parameters, matching the 16 that ExportFn declares after self.
        /// </summary>
        private const int ParamCount = 16;

        /// <summary>
        /// The shorts carry VARIANT_BOOL values, printRange is sent as a null pointer, the last
        /// argument is marshalled as a VARIANT, and the int return is the HRESULT.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ExportFn(
            nint self, [MarshalAs(UnmanagedType.BStr)] string path,
            int fixedFormatType, int intent, int frameSlides, int handoutOrder, int outputType,
            int printHiddenSlides, nint printRange, int rangeType,
            [MarshalAs(UnmanagedType.BStr)] string slideShowName,
            short includeDocProperties, short keepIrmSettings, short docStructureTags,
            short bitmapMissingFonts, short useIso19005,
            [MarshalAs(UnmanagedType.Struct)] object externalExporter);

        /// <summary>
        /// Only the first two slots are declared, which is enough to call GetTypeInfo since vtable
        /// order fixes their positions.
        /// </summary>
        [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDispatchTypeInfo
        {
            void GetTypeInfoCount(out uint count);
            void GetTypeInfo(uint index, uint lcid, out System.Runtime.InteropServices.ComTypes.ITypeInfo typeInfo);
        }

        // Returns true when PowerPoint has written the file.
        public static bool TryExport(object presentation, System.Collections.Generic.IDictionary<string, object> p)
        {
            // Nothing is called unless Locate found the method with the expected parameter count.
            var slot = Locate(presentation);
            if (slot == null) return false;

            nint unknown = Marshal.GetIUnknownForObject(presentation);
            var iid = slot.Iid;
            // The object is queried for the interface that declares the method, so the vtable read
            // belongs to that interface; the temporary IUnknown is released at once and the
            // queried pointer in the finally.
            int hr = Marshal.QueryInterface(unknown, ref iid, out nint vtblObj);
            Marshal.Release(unknown);
            if (hr < 0) return false;

            try
            {
                // A COM object's first pointer-sized field points to its vtable, and oVft is
                // already a byte offset into it, so it goes straight to ReadIntPtr.
                nint vtbl = Marshal.ReadIntPtr(vtblObj);
                var fn = (ExportFn)Marshal.GetDelegateForFunctionPointer(
                    Marshal.ReadIntPtr(vtbl, slot.Offset), typeof(ExportFn));

                // VARIANT_BOOL is -1 for true; no print range and no external exporter.
                int res = fn(vtblObj, (string)p["Path"], (int)p["FixedFormatType"], (int)p["Intent"],
                    (int)p["FrameSlides"], (int)p["HandoutOrder"], (int)p["OutputType"],
                    (int)p["PrintHiddenSlides"], 0, (int)p["RangeType"], "",
                    Vb((bool)p["IncludeDocProperties"]), Vb((bool)p["KeepIRMSettings"]),
                    Vb((bool)p["DocStructureTags"]), Vb((bool)p["BitmapMissingFonts"]),
                    Vb((bool)p["UseISO19005_1"]), System.Reflection.Missing.Value);

                // A failure HRESULT is thrown as an exception, so false means only that the call
                // was never made.
                if (res < 0) Marshal.ThrowExceptionForHR(res);
                return true;
            }
            finally { Marshal.Release(vtblObj); }
        }

        private static short Vb(bool b) => b ? (short)-1 : (short)0;

        // The IID and vtable offset of ExportAsFixedFormat, read out of the object's own
        // type information.
        private sealed record Slot(Guid Iid, int Offset);

        private static Slot? Locate(object presentation)
        {
            try
            {
                ((IDispatchTypeInfo)presentation).GetTypeInfo(0, 0, out var disp);
                // Index -1 asks a dispinterface for the dual interface behind it, whose vtable
                // layout matches what QueryInterface returns for attr.guid.
                disp.GetRefTypeOfImplType(-1, out int href);
                disp.GetRefTypeInfo(href, out var ifc);

                ifc.GetTypeAttr(out nint pAttr);
                var attr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)Marshal.PtrToStructure(pAttr,
                    typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR))!;
                // PtrToStructure copies the TYPEATTR into a managed struct, so attr remains usable
                // after ReleaseTypeAttr; each FUNCDESC below is handled the same way.
                ifc.ReleaseTypeAttr(pAttr);

                for (int i = 0; i < attr.cFuncs; i++)
                {
                    ifc.GetFuncDesc(i, out nint pFd);
                    var fd = (System.Runtime.InteropServices.ComTypes.FUNCDESC)Marshal.PtrToStructure(pFd,
                        typeof(System.Runtime.InteropServices.ComTypes.FUNCDESC))!;
                    ifc.ReleaseFuncDesc(pFd);

                    var name = new string[1];
                    ifc.GetNames(fd.memid, name, 1, out _);
                    // The first function with this name decides the result; a different parameter
                    // count returns null rather than searching further.
                    if (name[0] != "ExportAsFixedFormat") continue;

                    return fd.cParams == ParamCount ? new Slot(attr.guid, fd.oVft) : null;
                }
            }
            catch { /* leave it to dispatch */ }
            // Reached when no function has the name or when any type-information call throws.
            return null;
        }
    }
}
