/*
 * Starts a program without waiting for it and wraps the started Process in a SimpleProcessHandle,
 * so the caller can wait for its exit code later. Only the two asynchronous overloads do any work.
 * The list form joins its parameters into one string and forwards to the string form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dalnovik.ProcessExecution
{
    public class SimpleProcessExecutor : IProcessExecutor
    {
        public int Execute(string executablePath, string parameters, TimeSpan timeout, bool accessDesktop)
        {
            // Blocking execution with a timeout is not offered here. Both synchronous overloads
            // throw NotSupportedException whatever their arguments.
            throw new NotSupportedException();
        }

        public int Execute(string executablePath, IEnumerable<string> parameters, TimeSpan timeout,
            bool accessDesktop)
        {
            throw new NotSupportedException();
        }

        public IProcessHandle ExecuteOnUserDesktopAsync(string executablePath, string parameters)
        {
            // The executable path goes through ProcessExecutionHelper.ConstructCommandLine and
            // becomes the file name. The parameters are passed on unchanged as the argument
            // string.
            Process process = Process.Start(ProcessExecutionHelper.ConstructCommandLine(executablePath), parameters);
            return new SimpleProcessHandle(process);
        }

        public IProcessHandle ExecuteOnUserDesktopAsync(string executablePath, IEnumerable<string> parameters)
        {
            return ExecuteOnUserDesktopAsync(executablePath, ProcessExecutionHelper.ConstructParameterString(parameters));
        }
    }
}
