/*
 * Exception carrying a LicenseState value, set by the constructor and readable or replaceable
 * through the LicenseState property.
 */
namespace Dalnovik.Security.License
{
	using System;

	[Serializable]
	public class CaltafenLicenseException : Exception
	{
		private LicenseState licenseState;

		public CaltafenLicenseException(LicenseState licenseState)
		{
			LicenseState = licenseState;
		}

		public LicenseState LicenseState
		{
			get { return licenseState; }
			set { licenseState = value; }
		}
	}
}
