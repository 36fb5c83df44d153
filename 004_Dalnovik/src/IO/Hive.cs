namespace Dalnovik.IO
{
    /// <summary>
    /// Values that indicates the preferred windows registry hive.
    /// </summary>
    /// <remarks>
    /// The special values <see cref="F:Dalnovik.IO.Hive.CurrentUserOrLocalMachine" /> and 
    /// <see cref="F:Dalnovik.IO.Hive.ComputerPolicy" /> are NOT WINDOWS HIVES, but special values
    /// that says the system to decide the best option.
    /// </remarks>
    public enum Hive
    {
        /// <summary>
        /// Values 0 and 1 are not real hives and must be resolved before any registry call.
        /// </summary>
        CurrentUserOrLocalMachine,
        ComputerPolicy,
        /// <summary>
        /// The real hives use the HKEY handle values read as signed 32-bit integers; for example
        /// ClassesRoot is 0x80000000.
        /// </summary>
        LocalMachine = -2147483646,
        CurrentUser = -2147483647,
        ClassesRoot = -2147483648,
        Users = -2147483645
    }
}
