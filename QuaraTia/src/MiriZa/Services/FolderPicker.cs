/*
 * Shows the Windows folder-selection dialog through COM and returns the chosen file system path,
 * or null on cancel or any failure. Pick creates the dialog object and adds folder-picking flags
 * to its default options. It sets the title and start folder if given, shows the dialog modally
 * over the owner window, then reads the path from the result item. The dialog COM object is
 * released in finally on every path.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MiriZa.Services
{
	/// <summary>
	/// Системный диалог выбора папки.
	/// </summary>
	internal static partial class FolderPicker
	{
		/// <summary>
		/// Flag and display-name values from the Windows shell API; the three FOS_ flags limit the
		/// dialog to existing file system folders, so asking the result for SIGDN_FILESYSPATH
		/// yields a usable path.
		/// </summary>
		private const uint FOS_PICKFOLDERS        = 0x00000020;
		private const uint FOS_FORCEFILESYSTEM    = 0x00000040;
		private const uint FOS_PATHMUSTEXIST      = 0x00000800;
		private const uint SIGDN_FILESYSPATH      = 0x80058000;

		/// <returns>Путь к выбранной папке или null, если пользователь закрыл диалог.</returns>
		public static string Pick(Window owner, string title, string initialFolder)
		{
			IFileDialog dialog = null;
			try
			{
				dialog = (IFileDialog)new VELTAVIO.Services.FolderPicker.FileOpenDialogCoClass();

				uint options;
				// Current options are read first and OR-ed in so the dialog's default flags are
				// kept.
				dialog.GetOptions(out options);
				dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);

				if (!string.IsNullOrEmpty(title))
					dialog.SetTitle(title);

				// Начальная папка — та, что указана, если она существует.
				if (!string.IsNullOrWhiteSpace(initialFolder) && System.IO.Directory.Exists(initialFolder))
				{
					IShellItem item;
					Guid guid = typeof(IShellItem).GUID;
					// A non-zero HRESULT or a null item just skips the start folder, and the
					// dialog opens at its own default.
					if (SHCreateItemFromParsingName(initialFolder, IntPtr.Zero, ref guid, out item) == 0 && item != null)
						dialog.SetFolder(item);
				}

				// A window whose handle is not created yet gives IntPtr.Zero, and the dialog is
				// then shown unowned.
				IntPtr parent = owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
				// Show keeps its HRESULT through PreserveSig; any non-zero value, including the
				// one for a cancelled dialog, ends here with null.
				if (dialog.Show(parent) != 0)
					return null; // отмена

				IShellItem result;
				dialog.GetResult(out result);

				string path;
				result.GetDisplayName(SIGDN_FILESYSPATH, out path);
				return path;
			}
			catch (Exception)
			{
				// Диалог недоступен — папка не выбрана.
				return null;
			}
			finally
			{
				if (dialog != null)
					Marshal.ReleaseComObject(dialog);
			}
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern int SHCreateItemFromParsingName(
			[MarshalAs(UnmanagedType.LPWStr)] string path,
			IntPtr bindContext,
			ref Guid riid,
			[MarshalAs(UnmanagedType.Interface)] out IShellItem item);

		/// <summary>
		/// With InterfaceIsIUnknown the members map to vtable slots in declaration order, so Show
		/// must stay first and no member may be removed or reordered even if unused; the same holds
		/// for IShellItem.
		/// </summary>
		[ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IFileDialog
		{
			[PreserveSig] int Show(IntPtr parent);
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

		[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellItem
		{
			void BindToHandler(IntPtr bindContext, ref Guid handlerId, ref Guid riid, out IntPtr result);
			void GetParent(out IShellItem parent);
			void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string name);
			void GetAttributes(uint mask, out uint attributes);
			void Compare(IShellItem other, uint hint, out int order);
		}
	}
}
