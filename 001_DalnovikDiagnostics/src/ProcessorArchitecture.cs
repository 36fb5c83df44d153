namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Processor architecture
    /// </summary>
    public enum ProcessorArchitecture
    {
        x86,
        x64,
        /// <summary>
        /// Any means the processor query failed.
        /// </summary>
        Any,
        /// <summary>
        /// The name the installers use for x64.
        /// </summary>
        X64 = x64
    }
}
