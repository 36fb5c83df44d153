/*
 * Values are passed as numbers to secur32 name calls; 4, 5 and 11 are skipped, so NameCanonical is
 * 7.
 */
namespace Dalnovik.Diagnostics
{
    public enum ExtendedNameFormat
    {
        NameUnknown,
        NameFullyQualifiedDN,
        NameSamCompatible,
        NameDisplay,
        NameUniqueId = 6,
        NameCanonical,
        NameUserPrincipal,
        NameCanonicalEx,
        NameServicePrincipal,
        NameDnsDomain = 12
    }
}
