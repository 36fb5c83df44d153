using System.ComponentModel;
using Dalnovik.Installer;

namespace DalnoVik.AducExtension
{
	/// <summary>
	/// Makes InstallUtil register the five menu extension classes: CaltafenInstaller's COM
	/// component installer registers each ComVisible class with a Guid in this assembly.
	/// </summary>
	[RunInstaller(true)]
	public class CaltafenAducExtensionInstaller : CaltafenInstaller
	{
	}
}
