/*
 * License kinds explicitly numbered Trial 0, FullAffected 1, Full 2.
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
