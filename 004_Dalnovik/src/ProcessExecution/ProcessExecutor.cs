using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;
using Dalnovik.TerminalServices;

namespace Dalnovik.ProcessExecution
{
    /// <summary>
    /// A component that is capable of executing processes in an initial or user desktop environment
    /// </summary>
    public class ProcessExecutor : IProcessExecutor
    {
        /// <summary>
        /// P/Invoke declarations for starting and waiting on processes. The two structs mirror the
        /// Win32 STARTUPINFO and PROCESS_INFORMATION layouts field for field, so their field order
        /// must not change.
        /// </summary>
        private static class NativeMethods
        {
             public const Int32 SW_SHOWNORMAL = 1;
             /// <summary>
             /// WaitForSingleObject returns this when the interval elapses before the process
             /// handle is signalled.
             /// </summary>
             public const Int32 WAIT_TIMEOUT = 258;
             /// <summary>
             /// Without this flag the started process ignores the wShowWindow field.
             /// </summary>
             public const UInt32 STARTF_USESHOWWINDOW = 0x00000001;
             /// <summary>
             /// Suppresses the busy cursor that would otherwise show while the new process starts.
             /// </summary>
             public const UInt32 STARTF_FORCEOFFFEEDBACK = 0x00000080;
             /// <summary>
             /// Shows the window minimized without taking focus from what the user is doing.
             /// </summary>
             public const Int32 SW_SHOWMINNOACTIVE = 7;


            [DllImport("kernel32.dll", EntryPoint = "CreateProcess", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
            public static extern Int32 CreateProcess(
                [MarshalAs(UnmanagedType.LPTStr)]  String lpApplicationName,
                [MarshalAs(UnmanagedType.LPTStr)]  String lpCommandLine,
                IntPtr lpProcessAttributes,
                IntPtr lpThreadAttributes,
                [MarshalAs(UnmanagedType.Bool)]    Boolean bInheritHandles,
                [MarshalAs(UnmanagedType.U4)]      Int32 dwCreationFlags,
                IntPtr lpEnvironment,
                [MarshalAs(UnmanagedType.LPTStr)]  String lpCurrentDirectory,
                ref StartUpInfo lpStartUpInfo,
                ref ProcessInformation lpProcessInformation);

            /// <summary>
            /// Starts the process under the given user token, so it runs as that user in the
            /// session the token belongs to.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
            public static extern Int32 CreateProcessAsUser(
                IntPtr hToken,
                [MarshalAs(UnmanagedType.LPTStr)]  String lpApplicationName,
                [MarshalAs(UnmanagedType.LPTStr)]  String lpCommandLine,
                IntPtr lpProcessAttributes,
                IntPtr lpThreadAttributes,
                [MarshalAs(UnmanagedType.Bool)]    Boolean bInheritHandles,
                [MarshalAs(UnmanagedType.U4)]      Int32 dwCreationFlags,
                IntPtr lpEnvironment,
                [MarshalAs(UnmanagedType.LPTStr)]  String lpCurrentDirectory,
                ref StartUpInfo lpStartUpInfo,
                ref ProcessInformation lpProcessInformation);

            [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
            public static extern Int32 WaitForSingleObject(
                IntPtr hHandle,
                UInt32 dwMilliseconds);

            [DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
            public static extern Int32 GetExitCodeProcess(
                IntPtr hProcess,
                out Int32 lpExitCode);

            [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern Boolean CloseHandle(
                IntPtr hObject);

            public struct ProcessInformation
            {
                public readonly IntPtr hProcess;
                public readonly IntPtr hThread;
                public readonly UInt32 dwProcessId;
                public readonly UInt32 dwThreadId;
            }

            public struct StartUpInfo
            {
                public Int32 cb;
                [MarshalAs(UnmanagedType.LPTStr)]
                public readonly String lpReserved;
                [MarshalAs(UnmanagedType.LPTStr)]
                public String lpDesktop;
                [MarshalAs(UnmanagedType.LPTStr)]
                public readonly String lpTitle;
                public readonly UInt32 dwX;
                public readonly UInt32 dwY;
                public readonly UInt32 dwXSize;
                public readonly UInt32 dwYSize;
                public readonly UInt32 dwXCountChars;
                public readonly UInt32 dwYCountChars;
                public readonly UInt32 dwFillAttribute;
                public UInt32 dwFlags;
                public Int16 wShowWindow;
                public readonly Int16 cbReserved2;
                public readonly IntPtr lpReserved2;
                public readonly IntPtr hStdInput;
                public readonly IntPtr hStdOutput;
                public readonly IntPtr hStdError;
            }
        };

        /// <summary>
        /// Execute a process and wait for its exit code
        /// </summary>
        /// <param name="executablePath"></param>
        /// <param name="parameters"></param>
        /// <param name="timeout"></param>
        /// <param name="accessDesktop"></param>
        /// <returns>The processes exit code</returns>
        public int Execute(string executablePath, System.Collections.Generic.IEnumerable<string> parameters, TimeSpan timeout, bool accessDesktop)
        {
            return Execute(executablePath, ProcessExecutionHelper.ConstructParameterString(parameters), timeout, accessDesktop);
        }

        /// <summary>
        /// Execute a process in the core security context, without user interaction.
        /// </summary>
        /// <param name="executablePath">The path to the process executable.</param>
        /// <param name="parameters">The parameters to pass to the executable.</param>
        /// <param name="timeout">the maximum time to wait for the process to finish.</param>
        /// <param name="accessDesktop">true to give the user access to the desktop noninteracively. False to hide all user interaction.</param>
        /// <returns>The exit code of the process as reported by the kernel</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">
        /// Thrown if the process could not be started and the kernel prevents a response for what went wrong.
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">
        /// Thrown if the process does not exits
        /// </exception>
        /// <exception cref="System.TimeoutException">
        /// Thrown if the length of time specified in timeout has elapsed before the process finishes.
        /// </exception>
        public Int32 Execute(String executablePath, string parameters, System.TimeSpan timeout, Boolean accessDesktop)
        {
            Tracer.LogEntrance(executablePath, parameters, timeout, accessDesktop);
            // Checked up front so a missing file surfaces as FileNotFoundException instead of a
            // Win32 error from CreateProcess.
            if (!File.Exists(executablePath))
            {
                var fex = new FileNotFoundException(string.Format("Cannot find the file '{0}'", executablePath));
                throw Tracer.LogExit(fex);
            }

            NativeMethods.ProcessInformation pi = new NativeMethods.ProcessInformation();
            NativeMethods.StartUpInfo si = new NativeMethods.StartUpInfo();
            // CreateProcess reads cb to tell which STARTUPINFO layout it was given, so it must be
            // the marshalled size.
            si.cb = Marshal.SizeOf(si);
            // winsta0\default is the interactive desktop. Null makes the child inherit this
            // process's desktop instead, which keeps it out of the user's sight when this process
            // has no visible desktop.
            si.lpDesktop = accessDesktop ? @"winsta0\default" : null;
            si.dwFlags = NativeMethods.STARTF_USESHOWWINDOW | NativeMethods.STARTF_FORCEOFFFEEDBACK;
            si.wShowWindow = NativeMethods.SW_SHOWNORMAL;

            // With no application name passed, CreateProcess takes the program from the first
            // token of this command line. The executable must stay first, with parameters appended
            // after a single space.
            String qualifiedCommandLine = ProcessExecutionHelper.ConstructCommandLine(executablePath);
            if (!String.IsNullOrEmpty(parameters))
            {
                qualifiedCommandLine = qualifiedCommandLine + " " + parameters;
            }

            // Runs the program in its own folder, so relative paths it uses resolve there. For
            // example, C:\Tools\app.exe starts in C:\Tools.
            string workingDirectory = Path.GetDirectoryName(executablePath);

            // No inherited handles, default creation flags, and this process's environment.
            int result = NativeMethods.CreateProcess(null, qualifiedCommandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, workingDirectory, ref si, ref pi);
            if( result == 0 )
            {
                // The error code is only available because the import sets SetLastError. No other
                // native call may sit between the failure and this read.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            NativeMethods.CloseHandle(pi.hThread);
        
            // Blocks the calling thread. A five-minute timeout passes 300000. TimeSpan.Zero checks
            // once and throws at once if the process is still running.
            result = NativeMethods.WaitForSingleObject(pi.hProcess, (uint) timeout.TotalMilliseconds); 
            if(result == NativeMethods.WAIT_TIMEOUT )
            {
                // The child keeps running after this is thrown. TotalMinutes is fractional, so 90
                // seconds is reported as 1.5 minutes.
                NativeMethods.CloseHandle(pi.hProcess);
                throw new TimeoutException(string.Format("The process did not finish within the {0} minutes time limit.", timeout.TotalMinutes));
            }

            int exitCode;
            NativeMethods.GetExitCodeProcess(pi.hProcess, out exitCode);
            NativeMethods.CloseHandle(pi.hProcess);
            return Tracer.LogExit(exitCode);
        }

        /// <summary>
        /// Prepare execution of an external process on the users active desktop.
        /// </summary>
        /// <param name="executablePath">The path to the executable</param>
        /// <param name="parameters">A collection of parameters to pass to the executable.</param>
        /// <returns>An IProcessHandle instance that is capable of waiting for the executable. </returns>
        /// <exception cref="System.ComponentModel.Win32Exception">
        /// Thrown if the process could not be started and the kernel prevents a response for what went wrong.
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">
        /// Thrown if the process does not exits
        /// </exception>
        /// <exception cref="System.Exception"> 
        /// Thrown it the processes cannot be started, because the system has no active sessions.
        /// </exception>
        public IProcessHandle ExecuteOnUserDesktopAsync(String executablePath, System.Collections.Generic.IEnumerable<String> parameters)
        {
            return ExecuteOnUserDesktopAsync(executablePath, ProcessExecutionHelper.ConstructParameterString(parameters));
        }

        /// <summary>
        /// Prepare execution of an external process on the users active desktop.
        /// </summary>
        /// <param name="executablePath">The path to the executable</param>
        /// <param name="parameters">The parameters to pass to the executable.</param>
        /// <returns>An IProcessHandle instance that is capable of waiting for the executable.</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">
        /// Thrown if the process could not be started and the kernel prevents a response for what went wrong.
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">
        /// Thrown if the process does not exits
        /// </exception>
        /// <exception cref="System.Exception"> 
        /// Thrown it the processes cannot be started, because the system has no active sessions.
        /// </exception>
        public IProcessHandle ExecuteOnUserDesktopAsync(String executablePath, String parameters)
        {
            Tracer.LogEntrance(executablePath, parameters);
            if (!File.Exists(executablePath))
            {
                var fex = new FileNotFoundException(string.Format("Cannot find the file '{0}'", executablePath));
                throw Tracer.LogExit(fex);
            }

            // Fetched before the startup info is built, so a missing session fails before anything
            // is started.
            IntPtr sessionUserToken = GetActiveUsersToken();

            NativeMethods.ProcessInformation pi = new NativeMethods.ProcessInformation();
            NativeMethods.StartUpInfo si = new NativeMethods.StartUpInfo();
            si.cb = Marshal.SizeOf(si);
            // Always the interactive desktop here, since the process is meant to appear in the
            // user's session.
            si.lpDesktop = @"winsta0\default";
            si.dwFlags = NativeMethods.STARTF_USESHOWWINDOW | NativeMethods.STARTF_FORCEOFFFEEDBACK;
            // Starts minimized and unfocused so it does not take over the user's foreground
            // window.
            si.wShowWindow = NativeMethods.SW_SHOWMINNOACTIVE;

            String qualifiedCommandLine = ProcessExecutionHelper.ConstructCommandLine(executablePath);
            if (!String.IsNullOrEmpty(parameters))
            {
                qualifiedCommandLine = qualifiedCommandLine + " " + parameters;
            }

            // Use the folder that holds the executable path as the working directory.
            var workingDirectory = Path.GetDirectoryName(executablePath);

            // Runs as the session user rather than as this process's account.
            int result = NativeMethods.CreateProcessAsUser(sessionUserToken, null, qualifiedCommandLine,
                                                IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, workingDirectory, ref si, ref pi);
            if (result == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            NativeMethods.CloseHandle(pi.hThread);
            // Does not wait. The caller waits and reads the exit code through the returned handle.
            return new ProcessHandle(pi.hProcess);
        }

        /// <summary>
        /// Returns the token of the first Active session, in the order GetSessions lists them.
        /// Returns IntPtr.Zero when none is active, for example when nobody is logged on.
        /// </summary>
        private static IntPtr GetTerminalServicesActiveUserToken()
        {
            var sessions = TerminalServer.GetSessions();
            foreach (var terminalServerSession in sessions)
            {
                if(terminalServerSession.State != ConnectionState.Active) 
                {
                    continue;
                }

                return TerminalServer.GetSessionToken(terminalServerSession.SessionId);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// From the Windows6_0 family on, the token comes from the active terminal-services
        /// session, and a missing session throws. On earlier families it falls back to this
        /// process's own identity token.
        /// </summary>
        private static IntPtr GetActiveUsersToken()
        {
            Tracer.LogEntrance();
            
            if (OperatingSystemInformation.FromLocal().OperatingSystemFamily >= OperatingSystemFamily.Windows6_0)
            {
                var result = ProcessExecutor.GetTerminalServicesActiveUserToken();
                if (result != IntPtr.Zero)
                {
                    return Tracer.LogExit(result);
                }
                else
                {
                    throw Tracer.LogExit(new Exception("Could not locate a valid user session to show the end user dialog in, aborting"));
                }
            }
            return Tracer.LogExit(WindowsIdentity.GetCurrent().Token);
        }

    }
}
