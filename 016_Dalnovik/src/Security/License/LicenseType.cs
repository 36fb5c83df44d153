/*
 * Lists license kinds; Full is 0, so an unset LicenseType reads Full.
 */
namespace Dalnovik.Security.License
{
    public enum LicenseType
    {
        Full,

        Trial,

        Free,
    }
}
