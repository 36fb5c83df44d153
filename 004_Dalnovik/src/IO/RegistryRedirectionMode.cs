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
        Windows64To32,
        /// <summary>
        /// The 64-bit view, under the name the setup code uses.
        /// </summary>
        Registry64 = Windows64To64,
        /// <summary>
        /// The 32-bit view, under the name the setup code uses.
        /// </summary>
        Registry32 = Windows64To32,
        /// <summary>
        /// Redirection switched off: the native (64-bit) view.
        /// </summary>
        ForceRedirectionOff = Windows64To64,
        /// <summary>
        /// The native view of the operating system: 64-bit on Windows 64 bit.
        /// </summary>
        OptimumForCurrentOS = Windows64To64,
        /// <summary>
        /// Switches a redirected (32-bit) process over to the native view.
        /// </summary>
        SwitchMode = Windows64To64,
        /// <summary>
        /// The view Windows prefers for this process.
        /// </summary>
        Preferred = Default
    }
}
