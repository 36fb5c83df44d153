/*
 * Lists license outcomes; UnLicensed is 0, so an unset LicenseState reads UnLicensed.
 */
namespace Dalnovik.Security.License
{
    public enum LicenseState
    {
        UnLicensed,

        Expired,

        Exceeded,

        Invalid,

        Ok,

        Missing
    }
}
