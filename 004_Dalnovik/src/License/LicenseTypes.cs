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
		Invalid
	}

	public enum LicenseType
	{
		Full,
		Trial,
		Free
	}
}
