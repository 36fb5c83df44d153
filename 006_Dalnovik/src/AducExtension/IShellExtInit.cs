using System;
using System.Runtime.InteropServices;

namespace DalnoVik.AducExtension
{
	/// <summary>
	/// The shell's IShellExtInit interface: the console hands the extension the data object
	/// that describes the selected directory objects before it asks for menu items.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("000214E8-0000-0000-C000-000000000046")]
	public interface IShellExtInit
	{
		/// <summary>
		/// Initializes the extension with the folder, the data object of the selection and the
		/// class key of the selected objects.
		/// </summary>
		void Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID);
	}
}
