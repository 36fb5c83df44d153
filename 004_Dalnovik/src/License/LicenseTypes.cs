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
		// A trial licence that does not pass its check, a state of the older licence models (015's
		// Remote Admin licence) that LicenseBase never gives.
		TrialInvalid,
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
