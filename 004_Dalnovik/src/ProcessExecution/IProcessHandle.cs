namespace Dalnovik.ProcessExecution
{
    /// <summary>
    /// Represents a handle to a process that has been executed asynchronously. 
    /// </summary>
    /// <remarks>
    /// The handle does not communicate with the process - it simply waits for an exit,
    /// so it should be safe to use this with redirected input/ouput.
    /// </remarks>
    public interface IProcessHandle
    {
        /// <summary>
        /// Returns the exit code of the process, waiting the specified <paramref name="timeOut"/> for it to exit.
        /// </summary>
        /// <returns>The exit code of the process.</returns>
        int WaitForExitCode(System.TimeSpan timeOut);

    }
}
