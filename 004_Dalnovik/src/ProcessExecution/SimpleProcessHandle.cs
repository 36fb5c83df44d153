/*
 * Waits for a started process by polling it once a second until it exits, then returns its exit
 * code. It throws TimeoutException if the time limit passes first.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Dalnovik.ProcessExecution
{
    public class SimpleProcessHandle : IProcessHandle
    {
        private readonly Process _process;

        public SimpleProcessHandle(Process process)
        {
            _process = process;
        }

        public int WaitForExitCode(TimeSpan timeOut)
        {
            var startDateTime = DateTime.Now;
            while (!_process.HasExited)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
                // The limit is checked only after each one-second sleep. A 2.5 s timeout therefore
                // throws after about 3 s, and TimeSpan.Zero throws after the first sleep even if
                // the process exited during it. The process is not stopped on timeout.
                if (DateTime.Now - startDateTime >= timeOut)
                {
                    throw new TimeoutException();
                }
            }

            return _process.ExitCode;
        }
    }
}
