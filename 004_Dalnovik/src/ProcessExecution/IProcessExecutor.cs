using System;
using System.Collections.Generic;

namespace Dalnovik.ProcessExecution
{
    /// <summary>
    /// Execute returns the exit code and waits no longer than the timeout; the async variants
    /// return a handle instead of blocking.
    /// </summary>
    public interface IProcessExecutor
    {
        /// <summary>
        /// Executes the specified executable synchronously
        /// </summary>
        /// <param name="timeout">Amount of time to wait for the process to complete.</param>
        int Execute(string executablePath, IEnumerable<string> parameters, TimeSpan timeout, bool accessDesktop);
        IProcessHandle ExecuteOnUserDesktopAsync(string executablePath, IEnumerable<string> parameters);
        /// <summary>
        /// An overload that takes the parameters as one pre-joined command-line string.
        /// </summary>
        int Execute(string executablePath, string parameters, TimeSpan timeout, bool accessDesktop);
        IProcessHandle ExecuteOnUserDesktopAsync(string executablePath, string parameters);

    }
}
