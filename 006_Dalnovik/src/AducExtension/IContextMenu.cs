using System;
using System.Runtime.InteropServices;

namespace DalnoVik.AducExtension
{
	/// <summary>
	/// The shell's IContextMenu interface, in the order of its vtable: the console asks for the
	/// menu items, runs the clicked one and asks for help texts.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("000214E4-0000-0000-C000-000000000046")]
	public interface IContextMenu
	{
		/// <summary>
		/// Adds the extension's items to the menu; the result is the offset of the largest
		/// command ID used, plus one.
		/// </summary>
		[PreserveSig]
		int QueryContextMenu(uint hMenu, uint iMenu, int idCmdFirst, uint idCmdLast, uint uFlags);

		/// <summary>
		/// Runs the command that the CMINVOKECOMMANDINFO structure at pici names.
		/// </summary>
		void InvokeCommand(IntPtr pici);

		/// <summary>
		/// Copies the verb or help text of a command into the caller's buffer.
		/// </summary>
		[PreserveSig]
		int GetCommandString(int idCmd, uint uFlags, int pwReserved, IntPtr commandString, int cchMax);
	}
}
