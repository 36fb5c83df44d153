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

        Full,

        /// <summary>
        /// No level chosen by the caller: the installer shows its full interface, as msiexec does
        /// without a /q switch.
        /// </summary>
        Unspecified = Full
    }
}
