/*
 * Interface levels 0 to 3, each two below its UserInterfaceLevels namesake.
 */
namespace Dalnovik.Setup.Msi
{
    public enum MsiGuiLevel
    {
        None = 0,
        Basic = 1,
        Reduced = 2,
        Full = 3
    }
}
