namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// The values are ordinal, so code compares against them instead of using flags.
    /// </summary>
    public enum ProcessArchitecture
    {
        /// <summary>
        /// A 32-Bit Process on a 32-Bit Operating System, or A 
        /// WOW64 process on a 64-Bit operating system
        /// </summary>
        ProcessIs32BitOn32BitOs = 0,
        /// <summary>
        /// A 32-Bit process on a 64-Bit operating system
        /// </summary>
        ProcessIs32BitOn64BitOs = 1,
        /// <summary>
        /// A 64-Bit process on a 64-Bit operating system
        /// </summary>
        ProcessIs64BitOn64BitOs = 2,
        /// <summary>
        /// The name the Setup Assistant uses for the 32-bit architecture: a 32-bit process on a
        /// 32-bit operating system (on a 64-bit one it runs the x64 programs).
        /// </summary>
        X86 = ProcessIs32BitOn32BitOs
    }
}
