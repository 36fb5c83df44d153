/*
 * Name formats with fixed numeric values; 4, 5 and 11 are unused, so don't renumber.
 */
namespace Dalnovik.Net.ActiveDirectory
{
	public enum NameFormat
	{
		NameUnknown = 0,
		NameFullyQualifiedDN = 1,
		NameSamCompatible = 2,
		NameDisplay = 3,
		NameUniqueId = 6,
		NameCanonical = 7,
		NameUserPrincipal = 8,
		NameCanonicalEx = 9,
		NameServicePrincipal = 10,
		NameDnsDomain = 12
	}
}
