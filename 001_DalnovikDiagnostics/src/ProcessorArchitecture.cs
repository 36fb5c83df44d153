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
        Any
    }
}
