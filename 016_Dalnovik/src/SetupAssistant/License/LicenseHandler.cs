/*
 * Maps a product id to a new license object and loads its stored values, either from that
 * product's default persistence or from a named file. An id with no matching case yields null, and
 * nothing is loaded.
 */
using Dalnovik.Security.License;

namespace Dalnovik.SetupAssistant.License
{
	public static class LicenseHandler
	{
		public static LicenseBase LoadLicense(string productId)
		{
			LicenseBase license = GetLicense(productId);

			if (license != null)
			{
				license.Load();
			}

			return license;
		}

		/// <summary>
		/// Calls the virtual Load(fileName), so a license class that overrides it can change how
		/// the file is read.
		/// </summary>
		public static LicenseBase LoadLicense(string productId, string fileName)
		{
			LicenseBase license = GetLicense(productId);

			if (license != null)
			{
				license.Load(fileName);
			}

			return license;
		}

		static LicenseBase GetLicense(string productId)
		{
			LicenseBase license = null;

			// The match is exact and case-sensitive; a null or unlisted id matches no case and
			// leaves license null.
			switch (productId)
			{
				case CaltafenProductName.CaltafenGpUpdatePro:
					license = new CaltafenGPUpdateProfessionalLicense();
					break;
				case CaltafenProductName.Spex:
					license = new SpexLicense();
					break;
				case CaltafenProductName.CaltafenSelfServicePortal:
					license = new CaltafenSelfServicePortalLicense();
					break;
				// Both ids share one class, so they use the same product name for storage and the
				// same key check.
				case CaltafenProductName.CaltafenDeploy:
				case CaltafenProductName.CaltafenOSDeploy:
					license = new CaltafenDeployLicense();
					break;
				case CaltafenProductName.CaltafenInventory:
					license = new CaltafenInventoryLicense();
					break;

			}

			return license;
		}
	}
}
