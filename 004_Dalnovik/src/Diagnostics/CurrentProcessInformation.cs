using System;

namespace Dalnovik.Diagnostics
{
	/// <summary>
	/// Information about the current process (the ADUC extension's host, the Setup Assistant).
	/// </summary>
	public static class CurrentProcessInformation
	{
		/// <summary>
		/// The bitness of this process and of the operating system, e.g. ProcessIs32BitOn64BitOs
		/// for 32-bit mmc.exe on 64-bit Windows.
		/// </summary>
		public static ProcessArchitecture ProcessArchitecture
		{
			get
			{
				if (Environment.Is64BitProcess)
					return ProcessArchitecture.ProcessIs64BitOn64BitOs;

				return Environment.Is64BitOperatingSystem
					? ProcessArchitecture.ProcessIs32BitOn64BitOs
					: ProcessArchitecture.ProcessIs32BitOn32BitOs;
			}
		}
	}
}
