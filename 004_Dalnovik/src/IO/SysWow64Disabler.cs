using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.IO
{
	/// <summary>
	/// Disables/enables SysWow64 while the object of this class is alive
	/// </summary>
	public class SysWow64Disabler : IDisposable
	{
		private int oldFsValue = 0;

		/// <summary>
		/// The constructor realizes the pattern called RAII (Resouce acquisition is initialization).
		/// This means that the resource is acquired in the constructor and 
		/// released in Dispose.
		/// </summary>
		public SysWow64Disabler()
		{
			// Redirection is only turned off in a 32-bit process on 64-bit Windows; in any other
			// process the constructor changes nothing.
			if (IsWow64Process())
			{
				DisableWow64FsRedirection();
			}
		}

		/// <summary>
		/// Will enable the redirection back again after the scope is left
		/// </summary>
		public void Dispose()
		{
			// Revert is called even when the constructor never disabled redirection; its return
			// code is only traced, so Dispose never throws.
			EnableWow64FsRedirection();
		}


		private void DisableWow64FsRedirection()
		{
			Tracer.LogEntrance();
			// The previous redirection state is written to oldFsValue, which Dispose hands back to
			// Wow64RevertWow64FsRedirection.
			int result = Win32.Wow64DisableWow64FsRedirection(out this.oldFsValue);
			// These kernel32 calls return zero on failure, and SetLastError = true lets
			// GetLastWin32Error read the cause.
			if (result == 0)
			{
				var error = Marshal.GetLastWin32Error();
				throw new Win32Exception(error, string.Format("Failed to disable WOW64 File System redirection with error code {0}", error));
			}
			Tracer.LogExit();
		}

		private void EnableWow64FsRedirection()
		{
			Tracer.LogEntrance();
			if (Tracer.Enabled)
				Tracer.Log("Reverting to SysWOW64 FS redirection");
			var result = Win32.Wow64RevertWow64FsRedirection(this.oldFsValue);
            
			if (Tracer.Enabled)
				Tracer.Log("Return code from Wow64RevertWow64FsRedirection is '{0}'", result);
			
			Tracer.LogExit();
		}

		private static bool IsWow64Process()
		{
			Tracer.LogEntrance();
			bool isWow64;
			// The return code is only traced, so if the call fails isWow64 keeps whatever value
			// the call left, and no exception is raised.
			var result = Win32.IsWow64Process(Process.GetCurrentProcess().Handle, out isWow64);

			if (Tracer.Enabled)
				Tracer.Log("Return code from IsWow64Process is '{0}'.", result);

			Tracer.LogExit(isWow64);
			return isWow64;
		}

		private class Win32
		{
			[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
			public static extern int IsWow64Process(IntPtr hProcess, out bool isWow64Process);

			[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
			public static extern int Wow64DisableWow64FsRedirection(out int oldValue);

			[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
			public static extern int Wow64RevertWow64FsRedirection(int oldValue);
		}
	}
}
