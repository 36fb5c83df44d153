using System;
using System.Runtime.InteropServices;
using Dalnovik.Installer;

namespace DalnoVik.AducExtension
{
	/// <summary>
	/// CaltafenAducMenuExtension
	/// </summary>
	[ComVisible(true)]
	[Guid("f27de543-395d-4151-8e7d-834f06200ae5")]
	[ComComponentCategory("62C8FE65-4EBB-45e7-B440-6E39B2CDBF29")]
	public class CaltafenUserAducMenuExtension : CaltafenAducMenuExtensionBase
	{
		/// <summary>
		/// Provide registry subkey information for registration
		/// </summary>
		internal override string ExtensionRegistrySubKey
		{
			get { return "User"; }
		}
	}
}
