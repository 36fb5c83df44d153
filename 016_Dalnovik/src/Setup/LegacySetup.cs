namespace Dalnovik.Setup
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;

    using Diagnostics;

    using Extensions;

    /// <summary>
    /// Install/Uninstall executables.
    /// </summary>
    public class LegacySetup
    {
        #region Methods

        /// <summary>
        /// Runs the executable from given path with the specified parameters.
        /// </summary>
        /// <param name="pathToPackage">
        /// Path to the Executable.
        /// </param>
        /// <param name="commandLine">
        /// Command line parameters which to use with executable.
        /// </param>
        /// <param name="maximumTimeAllowed">
        /// Maximum allowed time to wait until the process will exit, otherwise it will timeout.
        /// </param>
        /// <returns>
        /// Zero if executable was successful otherwise not.
        /// </returns>
        public int Install(string pathToPackage, string commandLine, TimeSpan maximumTimeAllowed)
        {
            // Delegates with accessDesktop false, so the child gets no explicit desktop and the
            // caller's desktop applies.
            int result = this.Install(pathToPackage, commandLine, maximumTimeAllowed, false);

            return result;
        }

        /// <summary>
        /// Runs the executable from given path with the specified parameters.
        /// </summary>
        /// <param name="pathToPackage">
        /// Path to the Executable.
        /// </param>
        /// <param name="commandLine">
        /// Command line parameters which to use with executable.
        /// </param>
        /// <param name="maximumTimeAllowed">
        /// Maximum allowed time to wait until the process will exit, otherwise it will timeout.
        /// </param>
        /// <param name="accessDesktop">
        /// Bolean indicating if executable needs to access desktop, true if, otherwise not.
        /// </param>
        /// <returns>
        /// Zero if executable was successful otherwise not.
        /// </returns>
        public int Install(string pathToPackage, string commandLine, TimeSpan maximumTimeAllowed, bool accessDesktop)
        {
            // Install and Uninstall run the same RunExecutable path; only the caller's intent and
            // trace entries differ.
            Tracer.LogEntrance();

            int exitCode = RunExecutable(pathToPackage, commandLine, maximumTimeAllowed, accessDesktop);

            Tracer.LogExit();

            return exitCode;
        }

        /// <summary>
        /// Runs the executable from given path with the specified parameters.
        /// </summary>
        /// <param name="pathToPackage">
        /// Path to the executable.
        /// </param>
        /// <param name="commandLine">
        /// Command line parameters which to use with executable.
        /// </param>
        /// <param name="maximumTimeAllowed">
        /// Maximum allowed time to wait until the process will exit, otherwise it will timeout.
        /// </param>
        /// <returns>
        /// Zero if executable was successful otherwise not.
        /// </returns>
        public int Uninstall(string pathToPackage, string commandLine, TimeSpan maximumTimeAllowed)
        {
            // Delegates with accessDesktop false, matching the short Install overload.
            int result = this.Uninstall(pathToPackage, commandLine, maximumTimeAllowed, false);

            return result;
        }

        /// <summary>
        /// Runs the executable from given path with the specified parameters.
        /// </summary>
        /// <param name="pathToPackage">
        /// Path to the executable.
        /// </param>
        /// <param name="commandLine">
        /// Command line parameters which to use with executable.
        /// </param>
        /// <param name="maximumTimeAllowed">
        /// Maximum allowed time to wait until the process will exit, otherwise it will timeout.
        /// </param>
        /// <param name="accessDesktop">
        /// Bolean indicating if executable needs to access desktop, true if, otherwise not.
        /// </param>
        /// <returns>
        /// Zero if executable was successful otherwise not.
        /// </returns>
        public int Uninstall(string pathToPackage, string commandLine, TimeSpan maximumTimeAllowed, bool accessDesktop)
        {
            Tracer.LogEntrance();

            int exitCode = RunExecutable(pathToPackage, commandLine, maximumTimeAllowed, accessDesktop);

            Tracer.LogExit();

            return exitCode;
        }

        /// <summary>
        /// Runs the executable from given path with the specified parameters.
        /// </summary>
        /// <param name="pathToExecutable">
        /// Path to the executable.
        /// </param>
        /// <param name="commandLine">
        /// Command line parameters.
        /// </param>
        /// <param name="maximumTimeAllowedToRun">
        /// Maximum allowed time to wait until the process will exit if not in time, will timeout.
        /// </param>
        /// <param name="accessDesktop">
        /// Bolean indicating if executable needs to access desktop, true if, otherwise not.
        /// </param>
        /// <returns>
        /// Zero if executable was successful otherwise not.
        /// </returns>
        private static int RunExecutable(string pathToExecutable, string commandLine, TimeSpan maximumTimeAllowedToRun, bool accessDesktop)
        {
            // Returns the child's exit code, or the Win32 error code from CreateProcess when the
            // process could not start, so a nonzero result can come from either source.
            Tracer.LogEntrance();

            // Expanding before the existence check makes both the check and the command line use
            // the same resolved path, e.g. "%ProgramFiles%\x\setup.exe" becomes an absolute path.
            pathToExecutable = Environment.ExpandEnvironmentVariables(pathToExecutable);

            // A missing file throws instead of returning a code, so callers see two kinds of
            // failure: an exception or a nonzero return.
            if (!File.Exists(pathToExecutable))
            {
                if (Tracer.Enabled) Tracer.Log("Unable to find the file");

                throw new FileNotFoundException(
                                                string.Format(
                                                              CultureInfo.InvariantCulture,
                                                              "Unable to find the file '{0}",
                                                              pathToExecutable));
            }

            // Trim the file name of the exe and take as the working directory
            // This is the directory we can spit the log file out in...
            var directoryInfo = (new DirectoryInfo(pathToExecutable)).Parent;

            // DirectoryInfo on a file path yields the file's own directory as Parent, so the
            // installer starts in the folder that contains it.
            string workingDirectory = directoryInfo.FullName;

            if (Tracer.Enabled) Tracer.Log("Working directory is '{0}'.", workingDirectory);

            // The command line is expanded separately from the path, so a variable in either one
            // is resolved before CreateProcess sees it.
            commandLine = Environment.ExpandEnvironmentVariables(commandLine);

            Win32.ProcessInformation procInfo;
            procInfo = new Win32.ProcessInformation();

            Win32.StartUpInfo startUpInfo = new Win32.StartUpInfo();
            // cb must hold the marshaled size of the structure, or CreateProcess rejects the call.
            startUpInfo.cb = Marshal.SizeOf(startUpInfo);

            if (Tracer.Enabled) Tracer.Log("Access desktop is set to '{0}'", accessDesktop.ToString());

            // A null lpDesktop makes the child inherit the caller's window station and desktop;
            // "winsta0\default" names the interactive desktop explicitly.
            if (!accessDesktop)
                startUpInfo.lpDesktop = null;
            else
                startUpInfo.lpDesktop = @"winsta0\default";

            // STARTF_USESHOWWINDOW makes wShowWindow take effect; STARTF_FORCEOFFFEEDBACK turns
            // off the busy cursor while the child starts.
            startUpInfo.dwFlags = Win32.STARTF_FORCEOFFFEEDBACK | Win32.STARTF_USESHOWWINDOW;
            // 1 is SW_SHOWNORMAL, the window is shown normally.
            startUpInfo.wShowWindow = 1;

            // The application name is null, so the executable is taken from the command line; the
            // path is quoted so spaces in it do not split it into separate arguments.
            int retValue = Win32.CreateProcess(
                null,
                string.Format(CultureInfo.InvariantCulture, "\"{0}\" {1}", pathToExecutable, commandLine),
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                0,
                IntPtr.Zero,
                workingDirectory,
                ref startUpInfo,
                ref procInfo);

            int executableExitCode;

            // CreateProcess returns zero on failure; SetLastError on the import keeps the error
            // code readable through GetLastWin32Error.
            if (retValue == 0)
            {
                // No handles were opened on this path, so there is nothing to close.
                executableExitCode = Marshal.GetLastWin32Error();
            }
            else
            {
                // The cast truncates to whole milliseconds, e.g. 30 minutes gives 1800000. A span
                // beyond the uint range wraps, and a negative span casts to an undefined value.
                retValue = Win32.WaitForSingleObject(procInfo.hProcess, (uint)maximumTimeAllowedToRun.TotalMilliseconds);

                // Only WAIT_TIMEOUT is handled as its own case; any other wait result falls
                // through to reading the exit code.
                if (retValue == Win32.WAIT_TIMEOUT)
                {
                    if (Tracer.Enabled) Tracer.Log("The wait timed out, before the process was finished.");

                    // Both handles are closed before the throw, since nothing after the throw
                    // would release them. The child process keeps running after the timeout.
                    Win32.CloseHandle(procInfo.hThread);
                    Win32.CloseHandle(procInfo.hProcess);

                    // The message reports TotalMinutes, which can be fractional, e.g. a 90-second
                    // limit shows as 1.5 minutes.
                    throw new Win32Exception(
                                             (int)Win32.Error.ERROR_INSTALL_SUSPEND,
                                             string.Format(
                                                           CultureInfo.InvariantCulture,
                                                           "The setup process did not finished within the {0} minutes time limit.",
                                                           maximumTimeAllowedToRun.TotalMinutes));
                }

                // The return value is not checked, so if the call fails the exit code is whatever
                // the out parameter holds.
                Win32.GetExitCodeProcess(procInfo.hProcess, out executableExitCode);

                // The caller owns both handles returned in ProcessInformation and must close them
                // once the exit code has been read.
                Win32.CloseHandle(procInfo.hThread);
                Win32.CloseHandle(procInfo.hProcess);
            }

            if (Tracer.Enabled) Tracer.Log("Exit code is '{0}'", executableExitCode);

            Tracer.LogExit();

            return executableExitCode;
        }

        /// <summary>
        /// Interop methods for unmanaged code.
        /// </summary>
        private static class Win32
        {
            #region Public Methods and Operators

            /// <summary>
            /// Prepares a new process initializing it with supported parameters.
            /// </summary>
            /// <param name="lpApplicationName">
            /// Name of the executable; it can contain absolute, relative or no path information. It also can be the name of a Windows-based application—it doesn't have to be an executable file.
            /// </param>
            /// <param name="lpCommandLine">
            /// Command to pass to the process. It can contain both executable and parameters.
            /// </param>
            /// <param name="lpProcessAttributes">
            /// SECURITY_ATTRIBUTES structure that determines whether the returned handle to the new process object can be inherited by child processes.
            /// </param>
            /// <param name="lpThreadAttributes">
            /// SECURITY_ATTRIBUTES structure that determines whether the returned handle to the new thread object can be inherited by child processes.
            /// </param>
            /// <param name="bInheritHandles">
            /// Value which indicates whether or not the new process inherits handles from the calling process.
            /// </param>
            /// <param name="dwCreationFlags">
            /// Value which specifies additional flags that control the priority and the creation of the process. See the description for a list of valid flags.
            /// </param>
            /// <param name="lpEnvironment">
            /// Pointer to an environment block for the new process or NULL if the new process uses the existing process' environment block. See "Environment Blocks" for details.
            /// </param>
            /// <param name="lpCurrentDirectory">
            /// Full path to the current directory for the process, which allows for a UNC path.
            /// </param>
            /// <param name="lpStartUpInfo">
            /// StartupInfo structure that specifies how the main window for the new process should be shown.
            /// </param>
            /// <param name="lpProcessInformation">
            /// ProcessInformation structure that is used to return process information to the caller. The caller must close the thread and process handles returned in PROCESS_INFORMATION to avoid resource leaks in the caller.
            /// </param>
            /// <returns>
            /// Returns TRUE if the process is created successfully; otherwise FALSE, and last error is set as indicated.
            /// </returns>
            [
                DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true),
                PreserveSig
            ]
            public static extern
                int CreateProcess(
                    [MarshalAs(UnmanagedType.LPTStr)] string lpApplicationName,
                    [MarshalAs(UnmanagedType.LPTStr)] string lpCommandLine,
                    IntPtr lpProcessAttributes,
                    IntPtr lpThreadAttributes,
                    [MarshalAs(UnmanagedType.Bool)] bool bInheritHandles,
                    [MarshalAs(UnmanagedType.U4)] int dwCreationFlags,
                    IntPtr lpEnvironment,
                    [MarshalAs(UnmanagedType.LPTStr)] string lpCurrentDirectory,
                    ref StartUpInfo lpStartUpInfo,
                    ref ProcessInformation lpProcessInformation);

            /// <summary>
            /// Waits for the run.
            /// </summary>
            /// <param name="hHandle">
            /// Waits for the process identified by parameter hHandle.
            /// </param>
            /// <param name="dwMilliseconds">
            /// After the timer times out without the process exiting, the function returns with the WAIT_TIMEOUT status.
            /// </param>
            /// <returns>
            /// Value which can be one of the following values
            /// </returns>
            [
                DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true),
                PreserveSig
            ]
            public static extern int WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

            /// <summary>
            /// Closes an Windows object handle.
            /// </summary>
            /// <param name="hObject">
            /// Window object handle used to identify object.
            /// </param>
            /// <returns>
            /// TRUE if nonzero indicates success.
            /// FALSE if zero
            /// </returns>
            [
                DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true),
                PreserveSig
            ]
            public static extern int CloseHandle(IntPtr hObject);

            /// <summary>
            /// Gets the termination status of the specified process.
            /// </summary>
            /// <param name="hProcess">
            /// Handle to the process.
            /// </param>
            /// <param name="lpExitCode">
            /// Contains the termination status of the process
            /// </param>
            /// <returns>
            /// Nonzero indicates success. Zero indicates failure.
            /// </returns>
            [
                DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true),
                PreserveSig
            ]
            public static extern int GetExitCodeProcess(IntPtr hProcess, out int lpExitCode);
            #endregion

            #region Static Fields
            /// <summary>
            /// The STARTF_USESHOWWINDOW.
            /// </summary>
            public const int STARTF_USESHOWWINDOW = 0x00000001;

            /// <summary>
            /// The STARTF_FORCEOFFFEEDBACK.
            /// </summary>
            public const int STARTF_FORCEOFFFEEDBACK = 0x00000080;

            /// <summary>
            /// The WAIT_TIMEOUT.
            /// </summary>
            public const int WAIT_TIMEOUT = 0x00000102;
            #endregion

            #region Public Enums
            /// <summary>
            /// The error.
            /// </summary>
            public enum Error : uint
            {
                /// <summary>
                /// The ERROR_INSTALL_SUSPEND.
                /// </summary>
                ERROR_INSTALL_SUSPEND = 0x00000644 // Installation suspended, incomplete.
            }
            #endregion

            #region Public Structs
            /// <summary>
            ///   This is a STARTUP_INFO STRUCTURE as defined in the Platform SDK.  It is used in the CreateProcess function to specify how a new process is going to be created
            ///   <para>http://msdn2.microsoft.com/library/ms686331(en-US,VS.85).aspx</para>
            /// </summary>
            public struct StartUpInfo
            {
                /// <summary>size of the structure</summary>
                public int cb;

                /// <summary>reserved</summary>
                [MarshalAs(UnmanagedType.LPTStr)]
                public string lpReserved;

                /// <summary>name of desktop if new desktop</summary>
                [MarshalAs(UnmanagedType.LPTStr)]
                public string lpDesktop;

                /// <summary>title for the new process console window</summary>
                [MarshalAs(UnmanagedType.LPTStr)]
                public string lpTitle;

                /// <summary>x position of overlapped window</summary>
                public uint dwX;

                /// <summary>y position of overlapped window</summary>
                public uint dwY;

                /// <summary>width of the overlapped window</summary>
                public uint dwXSize;

                /// <summary>height of the overlapped window</summary>
                public uint dwYSize;

                /// <summary>width of console window in characters</summary>
                public uint dwXCountChars;

                /// <summary>height of console window in characters</summary>
                public uint dwYCountChars;

                /// <summary>text and background colors for console windows</summary>
                public uint dwFillAttribute;

                /// <summary>bit flag indicating which members above are set</summary>
                public uint dwFlags;

                /// <summary>hide or show window for GUI processes, ignored for console processes</summary>
                public short wShowWindow;

                /// <summary>reserved</summary>
                public short cbReserved2;

                /// <summary>reserved</summary>
                public IntPtr lpReserved2;

                /// <summary>handle to standard input stream for a console process</summary>
                public IntPtr hStdInput;

                /// <summary>handle to standard out stream for a console process</summary>
                public IntPtr hStdOutput;

                /// <summary>handle to standard error stream for a console process</summary>
                public IntPtr hStdError;
            }

            /// <summary>
            ///   This is a PROCESS_INFORMATION STRUCTURE as defined in the Platform SDK.  It is used in the CreateProcess function to return information about the newly created process and its primary thread.
            ///   <para>http://msdn2.microsoft.com/library/ms684873(en-US,VS.85).aspx</para>
            /// </summary>
            public struct ProcessInformation
            {
                /// <summary>
                /// Process handle.
                /// </summary>
                public IntPtr hProcess;

                /// <summary>
                /// Thread handle.
                /// </summary>
                public IntPtr hThread;

                /// <summary>global process identification number</summary>
                public uint dwProcessId;

                /// <summary>global thread identification number</summary>
                public uint dwThreadId;
            }
            #endregion
        }
        #endregion
    }
}
