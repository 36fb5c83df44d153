using Dalnovik.IO;

namespace DalnoVik.AducExtension.Diagnostics
{
	/// <summary>
	/// The extension's machine-wide settings.
	/// </summary>
	internal static class RegistrySettings
	{
		/// <summary>
		/// Reads a DWORD value under HKEY_LOCAL_MACHINE\registryRoot, or the default when it is missing.
		/// </summary>
		public static int ReadInt32(string registryRoot, string valueName, int defaultValue)
		{
			return Dalnovik.IO.RegistrySettings.ReadInt(Hive.LocalMachine, registryRoot, valueName, defaultValue);
		}
	}
}
