namespace Dalnovik.Setup.Msi
{
    /// <summary>
    /// These are zero-based, so they do not match the numeric values of UserInterfaceLevels, where
    /// None is 2 and Full is 5.
    /// </summary>
    public enum MsiGuiLevel
    {
        None, 

        Basic, 

        Reduced, 

        Full
    }
}
