/*
 * Licensing states Trial, FullAffected and Full, with fixed numeric values 0 to 2.
 */
namespace Dalnovik
{
    public enum LicenseType
    {
        Trial = 0,
        FullAffected = 1,
        Full = 2
    }
}
