/*
 * Lets the user pick a folder, first through the Shell's COM file-open dialog in folder mode and,
 * if any step of that throws, through the WinForms FolderBrowserDialog. Pick returns the chosen
 * path, or null when the user cancels either dialog.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

namespace JalnoZo
{
    internal static partial class FolderPicker
    {
        /// <summary>
        /// COM binds these methods by declaration order to vtable slots, so the parameterless
        /// placeholders must stay in place and in order even though only some are called.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr owner);
            void SetFileTypes(); void SetFileTypeIndex(); void GetFileTypeIndex();
            void Advise(); void Unadvise();
            void SetOptions(uint o); void GetOptions(out uint o);
            void SetDefaultFolder(IShellItem i); void SetFolder(IShellItem i);
            void GetFolder(out IShellItem i); void GetCurrentSelection(out IShellItem i);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string s);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string s);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string s);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string s);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string s);
            void GetResult(out IShellItem i);
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(); void GetParent();
            void GetDisplayName(uint n, [MarshalAs(UnmanagedType.LPWStr)] out string s);
        }

        /// <summary>
        /// The Shell's file-open dialog; the runtime creates the COM object behind IFileOpenDialog.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogRCW { }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string p, IntPtr bc, ref Guid id,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem it);

        public static string Pick(IWin32Window owner, string start)
        {
            try
            {
                var dlg = (IFileOpenDialog)new FileOpenDialogRCW();
                try
                {
                    uint opts;
                    dlg.GetOptions(out opts);
                    // Adds two option bits to the dialog's current options, so its default options
                    // are kept.
                    dlg.SetOptions(opts | 0x20 | 0x40);
                    dlg.SetTitle("Изберете папка");
                    IShellItem item;
                    Guid g = typeof(IShellItem).GUID;
                    // The start folder is applied only when it exists and its shell item was
                    // created with HRESULT 0; otherwise the dialog opens at its own default.
                    if (Directory.Exists(start) &&
                        SHCreateItemFromParsingName(start, IntPtr.Zero, ref g, out item) == 0)
                        dlg.SetFolder(item);
                    // Show is PreserveSig, so a cancel returns a nonzero HRESULT here and gives
                    // null instead of reaching the catch.
                    if (dlg.Show(owner.Handle) != 0) return null;
                    dlg.GetResult(out item);
                    string path; item.GetDisplayName(0x80058000, out path);
                    return path;
                }
                finally { Marshal.ReleaseComObject(dlg); }
            }
            catch (Exception)
            {
                // Any exception above, even one thrown after the modern dialog was shown, leads to
                // this classic dialog with start preselected.
                using (var dlg = new FolderBrowserDialog { SelectedPath = start })
                    return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }
    }
}
