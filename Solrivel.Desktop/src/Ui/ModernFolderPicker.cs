/*
 * Shows the system folder picker through the shell's COM file dialog and returns the chosen
 * folder's file-system path. Pick creates the dialog, adds folder-only options, optionally sets a
 * title and start folder, shows it modally over the owner, and reads back the result. Each COM
 * object and each shell-allocated string it obtains is released in a finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace EvleDor.Ui
{
    /// <summary>
    /// The system's folder picker (the Vista-style file dialog in folder mode, FOS_PICKFOLDERS),
    /// parented on the owner window.
    /// </summary>
    internal static class ModernFolderPicker
    {
        private const uint PickFolders = 0x20;
        private const uint ForceFileSystem = 0x40;
        /// <summary>
        /// These are the bit values passed to SetOptions and GetDisplayName. Only their names
        /// identify them.
        /// </summary>
        private const uint FileSystemPath = 0x80058000;     // SIGDN_FILESYSPATH
        /// <summary>
        /// Show returns this HRESULT when the person closes the picker without choosing.
        /// </summary>
        private const int Cancelled = unchecked((int)0x800704C7);   // HRESULT_FROM_WIN32(ERROR_CANCELLED)

        /// <summary>The folder picked, or null when the picker was closed without one.</summary>
        /// <param name="startFolder">Where the picker opens; null leaves it to the system.</param>
        public static string Pick(IntPtr owner, string title, string startFolder = null)
        {
            var dialog = (IFileOpenDialog)new FileOpenDialog();
            try
            {
                // The dialog's existing options are kept and the folder flags are ORed in, not
                // replacing them.
                dialog.GetOptions(out uint options);
                dialog.SetOptions(options | PickFolders | ForceFileSystem);
                if (!string.IsNullOrEmpty(title)) dialog.SetTitle(title);
                // The start folder is used only when the shell parses the path successfully
                // (HRESULT 0). A bad or missing path leaves the dialog's own default folder, with
                // no error.
                if (!string.IsNullOrEmpty(startFolder)
                    && SHCreateItemFromParsingName(startFolder, IntPtr.Zero, typeof(IShellItem).GUID, out IShellItem start) == 0)
                {
                    dialog.SetFolder(start);
                    // The start item is released as soon as SetFolder has taken it.
                    Marshal.ReleaseComObject(start);
                }
                // Show is declared with PreserveSig, so it returns the HRESULT instead of
                // throwing. That lets a cancel be told apart from a real failure, which the next
                // lines then throw.
                int hr = dialog.Show(owner);
                if (hr == Cancelled) return null;
                Marshal.ThrowExceptionForHR(hr);

                dialog.GetResult(out IShellItem item);
                try
                {
                    // The shell allocates the path string with the COM task allocator, so the
                    // inner finally frees it after copying it into a managed string.
                    item.GetDisplayName(FileSystemPath, out IntPtr path);
                    try { return Marshal.PtrToStringUni(path); }
                    finally { Marshal.FreeCoTaskMem(path); }
                }
                finally { Marshal.ReleaseComObject(item); }
            }
            finally { Marshal.ReleaseComObject(dialog); }
        }

        /// <summary>
        /// PreserveSig makes the call return its HRESULT, which Pick compares with 0 instead of
        /// catching an exception.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

        /// <summary>
        /// Creating an instance of this ComImport class creates the COM object for the dialog,
        /// which is then cast to the interface.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }

        /// <summary>IFileOpenDialog, declared up to the last method used (vtable order).</summary>
        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            /// <summary>
            /// With an IUnknown-based interface the runtime calls each method by its position, so
            /// these declarations must keep this order. Removing or reordering any of them, even
            /// ones Pick never calls, would make calls land on the wrong method.
            /// </summary>
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint count, IntPtr filters);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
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
            /// <summary>
            /// Declaring the interface stops at GetResult because no later method is called.
            /// </summary>
            void GetResult(out IShellItem item);
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            /// <summary>
            /// BindToHandler and GetParent are unused but keep GetDisplayName in its position.
            /// </summary>
            void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid riid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint form, out IntPtr name);
        }
    }
}
