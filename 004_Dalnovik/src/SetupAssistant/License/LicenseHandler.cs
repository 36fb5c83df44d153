namespace Dalnovik.SetupAssistant.License
{
	using Dalnovik.Security.License;

	/// <summary>
	/// Factory object for license classes.
	/// </summary>
	public static class LicenseHandler
	{
		/// <summary>
		/// Create instance of license class and loads licnense from persistence source.
		/// </summary>
		/// <param name="productId"></param>
		/// <returns></returns>
		public static LicenseBase LoadLicense(string productId)
		{
			var license = GetLicense(productId);

			// An unknown product id gives null, and nothing is loaded.
			if (license != null)
			{
				license.Load();
			}

			return license;
		}

		/// <summary>
		/// Create instance of license class and loads licnense from ini file path.
		/// </summary>
		/// <param name="productId"></param>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static LicenseBase LoadLicense(string productId, string fileName)
		{
			var license = GetLicense(productId);

			if (license != null)
			{
				// Loads from the given ini file instead of the product's default store.
				license.Load(fileName);
			}

			return license;
		}

		private static LicenseBase GetLicense(string productId)
		{
			LicenseBase license = null;

			// Ids must match exactly, including case.
			switch (productId)
			{
				case "CaltafenGpUpdatePro":
					license = new CaltafenGPUpdateProfessionalLicense();
					break;
				case "Spex":
					license = new SpexLicense();
					break;
				case "CaltafenSelfServicePortal":
					license = new CaltafenSelfServicePortalLicense();
					break;
			}
			return license;
		}

	}
}
