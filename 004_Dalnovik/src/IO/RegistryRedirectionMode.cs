namespace Dalnovik.IO
{
    /// <summary>
    /// Registry redirection modes for Windows 64 Bit. 
    /// Only applies to Computers Running 64 Bit versions of Windows. 
    /// Modes are ignored on other platforms.
    /// </summary>
    public enum RegistryRedirectionMode
    {
        /// <summary>
        /// Use the registry redirection rules provided by windows.
        /// </summary>
        Default,
        /// <summary>
        /// Indicates <see cref="T:DalnoVik.Library.IO.SmartRegistry" /> should access the 〈64-bit〉 view of the target registry hive.
        /// </summary>
        Windows64To64,
        /// <summary>
        /// Indicates <see cref="T:DalnoVik.Library.IO.SmartRegistry" /> should access the 〈32-bit〉 view of the target registry hive.
        /// </summary>
        Windows64To32
    }
}
