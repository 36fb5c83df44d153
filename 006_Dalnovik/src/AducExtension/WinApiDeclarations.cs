using System;
using System.Runtime.InteropServices;

namespace DalnoVik.AducExtension
{
	/// <summary>
	/// The Win32 MENUITEMINFO structure (ANSI, as the InsertMenuItem and GetMenuItemInfo
	/// declarations use it).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct MenuItemInfo
	{
		public uint cbSize;
		public uint fMask;
		public uint fType;
		public uint fState;
		public uint wID;
		public IntPtr hSubMenu;
		public IntPtr hbmpChecked;
		public IntPtr hbmpUnchecked;
		public IntPtr dwItemData;
		public string dwTypeData;
		public uint cch;
		public IntPtr hbmpItem;
	}

	/// <summary>
	/// The shell's CMINVOKECOMMANDINFO structure that IContextMenu.InvokeCommand receives; verb
	/// holds the command offset in its low word or points to a verb string.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct INVOKECOMMANDINFO
	{
		public uint cbSize;
		public uint fMask;
		public IntPtr hwnd;
		public IntPtr verb;
		public IntPtr parameters;
		public IntPtr directory;
		public int nShow;
		public uint dwHotKey;
		public IntPtr hIcon;
	}

	/// <summary>
	/// The "DsObjectNames" clipboard format: the count of selected objects and the first of
	/// their DSOBJECT entries; the offsets count from the start of this structure.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DSOBJECTNAMES
	{
		public Guid clsidNamespace;
		public uint cItems;
		public DSOBJECT aObjects;
	}

	/// <summary>
	/// One selected directory object: the offsets of its ADsPath and of its class name, both
	/// Unicode strings.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DSOBJECT
	{
		public uint dwFlags;
		public uint dwProviderFlags;
		public int offsetName;
		public int offsetClass;
	}

	/// <summary>
	/// What IContextMenu.GetCommandString is asked for (GCS_* flags).
	/// </summary>
	public enum GCS : uint
	{
		VERBA = 0,
		HELPTEXTA = 1,
		VALIDATEA = 2,
		VERBW = 4,
		HELPTEXTW = 5,
		VALIDATEW = 6
	}
}
