using System.Runtime.InteropServices;

namespace TorbeNor.OfficeAddin
{
    internal static partial class FolderPicker
    {
        /// <summary>
        /// The shell's CLSID_FileOpenDialog; <c>new</c> on it asks COM for the dialog. Not sealed, so
        /// that it can be cast to IFileOpenDialog.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogClass
        {
        }
    }
}
