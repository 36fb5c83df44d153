using System;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.ProcessExecution
{
    /// <summary>
    /// Implementation of the IProcessHandle interface, that offers wrapping support a windows process.
    /// </summary>
    public class ProcessHandle : IProcessHandle
    {
        private readonly IntPtr _hProcess;

        /// <summary>
        /// Create a new ProcessHandle, for a given windows process handle.
        /// </summary>
        /// <param name="hProcess">The windows process handle object</param>
        public ProcessHandle(IntPtr hProcess)
        {
            this._hProcess = hProcess;
        }

        /// <summary>
        /// Waits for the internal process to exit, if not a user specified time has elapsed e.g, exception is thrown.
        /// </summary>
        /// <param name="timeOut">The span of time to wait for the process to exit</param>
        /// <returns>The exit code of the process.</returns>
        /// <exception cref="System.ServiceProcess.TimeoutException">
        /// Thrown if the specified timeOut has transpired and the process has not exited.
        /// <seealso cref="NativeMethods.WAIT_TIMEOUT"/>
        /// </exception>
        public int WaitForExitCode(TimeSpan timeOut)
        {
            Tracer.LogEntrance(timeOut);
            int exitCode;
            // Same Win32 wait as in ProcessExecutor.Execute. TimeSpan.Zero only polls, throwing at
            // once if the process is still running.
            int result = NativeMethods.WaitForSingleObject(this._hProcess, (UInt32) timeOut.TotalMilliseconds);
            if(result == NativeMethods.WAIT_TIMEOUT )
            {
                // This is System.ServiceProcess.TimeoutException, not System.TimeoutException, so
                // handlers for the latter will not catch it. The process keeps running, and the
                // handle can be waited on again.
                throw Tracer.LogExit(new System.ServiceProcess.TimeoutException());
            }
            NativeMethods.GetExitCodeProcess(this._hProcess, out exitCode);
            return Tracer.LogExit(exitCode);
        }

        private static class NativeMethods
        {
            public const Int32 WAIT_TIMEOUT = 258;

            [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
            public static extern Int32 WaitForSingleObject(
                IntPtr hHandle,
                UInt32 dwMilliseconds);

            [DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
            public static extern Int32 GetExitCodeProcess(
                IntPtr hProcess,
                out Int32 lpExitCode);

        }
    }
}
