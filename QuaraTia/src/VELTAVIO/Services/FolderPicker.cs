/*
 * Shows the Windows Shell file-open dialog switched into folder-picking mode and returns the
 * chosen folder's file-system path. Pick creates the COM object through FileOpenDialogCoClass,
 * casts it to the IFileDialog declaration below, and adds folder-only options to the dialog's
 * defaults. It can also set the title and start folder, then shows the dialog modally over the
 * owner window. Cancel and any COM failure both come back as null, and the dialog object is
 * released on every path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Диалог выбора папки в современном стиле Проводника (IFileDialog в режиме выбора папок).
    /// </summary>
    internal static partial class FolderPicker
    {
        /// <summary>
        /// These option flags are OR'ed onto whatever GetOptions reports, so the dialog's own
        /// defaults are kept. SIGDN_FILESYSPATH asks GetDisplayName for a plain file-system path
        /// rather than a shell display name.
        /// </summary>
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint FOS_PATHMUSTEXIST = 0x00000800;
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>Показывает диалог; возвращает папку или null при отмене.</summary>
        public static string Pick(Window owner, string title, string initialFolder)
        {
            IFileDialog dialog = null;
            try
            {
                dialog = (IFileDialog)new FileOpenDialogCoClass();
                uint options;
                dialog.GetOptions(out options);
                dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                if (!string.IsNullOrEmpty(title))
                {
                    dialog.SetTitle(title);
                }
                // The start folder is applied only when it exists on disk. If
                // SHCreateItemFromParsingName returns a non-zero HRESULT, the folder is skipped
                // and the dialog opens wherever the Shell chooses.
                if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
                {
                    IShellItem item;
                    var iid = typeof(IShellItem).GUID;
                    if (SHCreateItemFromParsingName(initialFolder, IntPtr.Zero, ref iid, out item) == 0
                        && item != null)
                    {
                        dialog.SetFolder(item);
                    }
                }
                // A null owner gives a zero handle, so the dialog is shown without a parent
                // window.
                IntPtr hwnd = owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
                // Show is declared with PreserveSig, so cancelling returns a non-zero HRESULT
                // instead of throwing; any non-zero value is treated as no choice.
                if (dialog.Show(hwnd) != 0)
                {
                    return null;
                }
                IShellItem result;
                dialog.GetResult(out result);
                string path;
                result.GetDisplayName(SIGDN_FILESYSPATH, out path);
                return path;
            }
            catch (Exception)
            {
                // A COM exception from any step above ends the same way as a cancel, so callers
                // cannot tell the two apart.
                return null;
            }
            finally
            {
                if (dialog != null)
                {
                    // Releases the dialog's COM object at once rather than leaving it to the
                    // finalizer; this runs after both returns and after exceptions.
                    Marshal.ReleaseComObject(dialog);
                }
            }
        }

        /// <summary>
        /// With InterfaceIsIUnknown, calls are bound by the order of the declared methods, not by
        /// their names. This list must therefore keep the Shell's vtable order, unused methods
        /// included. Show comes first because it is the only method of the IModalWindow base.
        /// </summary>
        [ComImport]
        [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig]
            int Show(IntPtr parent);
            void SetFileTypes(uint count, IntPtr filterSpec);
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
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, int placement);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
        }

        /// <summary>
        /// The same vtable-order rule applies here: only GetDisplayName is called, but the methods
        /// before it must stay so that it keeps its slot.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bindContext, ref Guid handlerId, ref Guid riid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// Returns an HRESULT; Pick passes the IShellItem interface id as riid and uses the item
        /// only when the result is zero.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr bindContext,
            ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

        /// <summary>
        /// CLSID_FileOpenDialog: the Shell object behind IFileDialog. The other pickers create it
        /// from here too.
        /// </summary>
        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        internal class FileOpenDialogCoClass
        {
        }
    }
}
