using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.External
{
	/// <summary>
	/// Group memberships of the user running the assistant.
	/// </summary>
	public static class UserUtilities
	{
		/// <summary>
		/// Relative identifiers of the forest root domain's Enterprise Admins and Domain Admins.
		/// </summary>
		private const int EnterpriseAdminsRid = 519;
		private const int DomainAdminsRid = 512;

		/// <summary>
		/// Whether the current user's logon token holds Enterprise Admins or the Domain Admins of
		/// the forest root domain, the groups that may change the forest-wide configuration.
		/// </summary>
		public static bool IsEnterpriseAdminOrRootDomainAdmin
		{
			get
			{
				Tracer.LogEntrance();
				SecurityIdentifier rootDomainSid;
				using (var rootDomain = Forest.GetCurrentForest().RootDomain.GetDirectoryEntry())
				{
					rootDomainSid = new SecurityIdentifier((byte[])rootDomain.Properties["objectSid"].Value, 0);
				}

				var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				bool isAdmin = principal.IsInRole(new SecurityIdentifier(rootDomainSid.Value + "-" + EnterpriseAdminsRid))
							   || principal.IsInRole(new SecurityIdentifier(rootDomainSid.Value + "-" + DomainAdminsRid));
				return Tracer.LogExit(isAdmin);
			}
		}
	}
}
