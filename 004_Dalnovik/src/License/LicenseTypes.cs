namespace Dalnovik.License
{
	public enum LicenseState
	{
		UnLicensed,
		Trial,
		TrialExpired,
		Free,
		Full,
		FullExceeded,
		Invalid,
		// The names LicenseBase gives Full and FullExceeded.
		Licensed = Full,
		Softt = FullExceeded
	}

	public enum LicenseType
	{
		Full,
		Trial,
		Free
	}
}
