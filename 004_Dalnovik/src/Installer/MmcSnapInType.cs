using System.Configuration.Install;
using Microsoft.Win32;
using Dalnovik.Diagnostics;

namespace Dalnovik.Installer
{
	public enum MmcSnapInType
	{
		StandAlone,
		NameSpace,
		/// <summary>
		/// The name MmcSnapIn uses for StandAlone.
		/// </summary>
		Standalone = StandAlone
	}
}
