/*
 * Lists account name formats, numbered as in the Win32 EXTENDED_NAME_FORMAT enumeration, with the
 * trailing comments showing each format for one sample account.
 */
namespace Dalnovik.Identity
{
    public enum ExtendedNameFormat
    {
        Unknown = 0,

        FullyQualifiedDistinguishedName = 1, // CN=Jeff Smith,OU=Users,DC=Fabrikam,DC=COM

        SamCompatible = 2,                   // Fabrikam\JeffSmith

        Display = 3,                         // Jeff Smith

        /// <summary>
        /// Numbering jumps from 3 to 6 and later skips 9 and 11, so keep the explicit values rather
        /// than relying on member order.
        /// </summary>
        UniqueId = 6,                        // {4fa050f0-f561-11cf-bdd9-00aa003a77b6}

        Canonical = 7,                       // Fabrikam.COM/Users/Jeff Smith

        UserPrincipal = 8,                   // jeff@fabrikam.com

        ServicePrincipal = 10,               // www/www.fabrikam.com@fabrikam.com

        DnsDomain = 12                       // Fabrikam.COM\jeff
    }
}
