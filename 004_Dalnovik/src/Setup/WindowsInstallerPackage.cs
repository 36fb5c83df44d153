namespace Dalnovik.Setup
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using ComTypes = System.Runtime.InteropServices.ComTypes;
    using Dalnovik.Diagnostics;

    /// <summary>
    /// This class encapsulates all functionality related to the Windows Installer Msi database.
    /// </summary>
    public class WindowsInstallerPackage
    {
        /// <summary>
        /// Holds the name of the mutex that Windows Installer use.
        /// </summary>
        private const string windowsInstallerExecutionMutex = "caltafenWindowsInstallerMutex";

        /// <summary>
        /// Holds the path to the installation package.
        /// </summary>
        private readonly string pathToPackage;

        /// <summary>
        /// Holds the last error message.
        /// </summary>
        private string lastErrorMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsInstallerPackage"/> class.
        /// </summary>
        /// <param name="pathToPackage">The path to package.</param>
        public WindowsInstallerPackage(string pathToPackage)
        {
            this.pathToPackage = pathToPackage;
        }

        /// <summary>
        /// Gets the platform name. Path to the package. The format should be {drive}:\\{directory}][\\{filename}
        /// </summary>
        /// <param name="pathToPackage">The path to package.</param>
        /// <returns>A value of x64;Intel if the installation package is a 64 bit installer, x86;Intel otherwise.</returns>
        /// <exception cref="Win32Exception">Something went wrong calling Windows Installer.</exception>
        public static string GetPlatformName(string pathToPackage)
        {
            Tracer.LogEntrance();

            // Create handle
            IntPtr handle = IntPtr.Zero;
            // The summary information handle opened here is closed in the finally block below.
            int result = NativeWindowsInstaller.MsiGetSummaryInformation(0, pathToPackage, 0, ref handle);
            if (0 != result)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiGetSummaryInformation, error code is '{0}'.", result);
                }

                throw new Win32Exception(result);
            }

            try
            {
            // Get the length of the property
            int lengthBuffer = 0;

            int dataType = 0;
            int intValue = 0;
            ComTypes.FILETIME timestampValue;

            // The first call passes a null buffer only to learn the value's length in characters,
            // which excludes the terminator.
            result = NativeWindowsInstaller.MsiSummaryInfoGetProperty(
                handle, NativeWindowsInstaller.PID_TEMPLATE, out dataType, out intValue, out timestampValue, null, ref lengthBuffer);
            if (0 != result)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property length, error code is '{0}'.", result);
                }

                throw new Win32Exception(result);
            }

            // Call again but this time extract the value
            lengthBuffer += 2; // Add extra space for trailing '\0'
            StringBuilder sbPlatform = new StringBuilder(lengthBuffer);
            result = NativeWindowsInstaller.MsiSummaryInfoGetProperty(
                handle, NativeWindowsInstaller.PID_TEMPLATE, out dataType, out intValue, out timestampValue, sbPlatform, ref lengthBuffer);
            if (0 != result)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property, error code is '{0}'.", result);
                }

                throw new Win32Exception(result);
            }

            string platformString = sbPlatform.ToString();
            if (Tracer.Enabled)
            {
                Tracer.Log("The Template Summary Property: '{0}'", platformString);
            }

            // Keeps the text before the first ';'. For example, "x64;1033" gives "x64". If the
            // template has no ';', IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            string platformName = platformString.Substring(0, platformString.IndexOf(";", StringComparison.OrdinalIgnoreCase));
            if (Tracer.Enabled)
            {
                Tracer.Log("The platform property is '{0}'", platformName);
            }

            Tracer.LogExit();

            return platformName;
            }
            finally
            {
                NativeWindowsInstaller.MsiCloseHandle(handle);
            }
        }

        /// <summary>
        /// Creates the advertisement script that can be used with the Advertise member.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertise script.</param>
        /// <param name="transformsToApply">All the transforms to apply.</param>
        /// <param name="userInterfaceLevel">The user interface that should be shown when executing the advertisement script.</param>
        public void CreateAdvertisementScript(string pathToAdvertiseScript, string[] transformsToApply, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();

            this.CreateAdvertisementScript(pathToAdvertiseScript, transformsToApply, userInterfaceLevel, 0);

            Tracer.LogExit();
        }

        /// <summary>
        /// Creates the advertisement script that can be used with the Advertise member.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertise script.</param>
        /// <param name="transformsToApply">All the transforms to apply.</param>
        /// <param name="userInterfaceLevel">The user interface that should be shown when executing the advertisement script.</param>
        /// <param name="defaultLanguageId">The default language identifier.</param>
        public void CreateAdvertisementScript(string pathToAdvertiseScript, string[] transformsToApply, UserInterfaceLevels userInterfaceLevel, int defaultLanguageId)
        {
            Tracer.LogEntrance();

            if (WindowsInstaller.IsEngineVersion2OrLater())
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
                }

                IntPtr parentWindow = IntPtr.Zero;
                // The internal UI level is process-wide, so this setting also applies to later
                // installer calls made in this process.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                // Create the Advertisement Script
                string transformsString = WindowsInstallerPackage.CreateTransformsString(transformsToApply);
                
                // Passing a script path makes Windows Installer write an advertise script to that
                // file instead of advertising on this machine. No mutex is taken for this call.
                int result = NativeWindowsInstaller.MsiAdvertiseProduct(this.pathToPackage, pathToAdvertiseScript, transformsString, (uint)defaultLanguageId);
                
                if (0 != result)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Failed to create the Advertise Script");
                    }

                    throw new Win32Exception(result);
                }

                // A zero result alone is not trusted; the script file must also exist on disk
                // before the method returns.
                if (!System.IO.File.Exists(pathToAdvertiseScript))
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("The advertisement file '{0}' was not created successfully.", pathToAdvertiseScript);
                    }

                    throw new WindowsInstallerAdvertisementScriptCreationFailed(string.Format("The advertisement file '{0}' was not created successfully.", pathToAdvertiseScript));
                }
            }
            else
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("The Windows Installer Engine installed on this computer is not supported.");
                }

                throw new WindowsInstallerEngineNotSupportedException("Windows 2.0 or later is required to process this package");
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the package using an advertisement script. This uses per-system settings.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertise script.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript)
        {
            Tracer.LogEntrance();

            this.AdvertiseWithScript(pathToAdvertiseScript, null, UserInterfaceLevels.None);

            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the package using an advertisement script. This uses per-system settings.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertisement script.</param>
        /// <param name="userInterfaceLevel">The user interface level.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();

            this.AdvertiseWithScript(pathToAdvertiseScript, null, userInterfaceLevel);

            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the package using an advertisement script. This uses per-user settings.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertisement script.</param>
        /// <param name="targetUser">The target user.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();

            this.AdvertiseWithScript(pathToAdvertiseScript, targetUser, UserInterfaceLevels.None);

            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the package using an advertisement script. This uses per-user settings.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertisement script.</param>
        /// <param name="targetUser">The target user.</param>
        /// <param name="userInterfaceLevel">The user interface level.</param>
        public void AdvertiseWithScript(
            string pathToAdvertiseScript, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            // The parent window is zero and shortcuts are always added, so with a null user this
            // call advertises per machine, with shortcuts.
            this.AdvertiseWithScript(pathToAdvertiseScript, targetUser, userInterfaceLevel, IntPtr.Zero, true);
        }

        /// <summary>
        /// Installs the package using an advertisement script. This uses per-user settings.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertisement script.</param>
        /// <param name="targetUser">The target user.</param>
        /// <param name="userInterfaceLevel">The user interface level.</param>
        /// <param name="parentWindow">The parent window.</param>
        /// <param name="addShortcuts">If true and the target user is null it will add shortcut to the desktop for all users.</param>
        public void AdvertiseWithScript(
            string pathToAdvertiseScript, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow, bool addShortcuts)
        {
            Tracer.LogEntrance();

            if (WindowsInstaller.IsEngineVersion2OrLater())
            {
                if (targetUser == null)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Advertising to computer");
                    }
                }
                else
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Advertising to user");
                    }
                }

                // Windows Installer is not thread safe, grab a mutex while processing Windows Installer calls
                if (Tracer.Enabled)
                {
                    Tracer.Log("Create the Windows Installer execution mutex");
                }

                // The named mutex serializes Windows Installer calls across every thread and
                // process that uses this name. It is created unowned, and ownership is taken by
                // the WaitOne below.
                Mutex windowsInstallerExecutionLock = new Mutex(false, windowsInstallerExecutionMutex);
                try
                {
                    // WaitOne has no timeout, so this blocks for as long as another holder runs an
                    // installer call. The release in the finally block below depends on this wait
                    // having succeeded.
                    windowsInstallerExecutionLock.WaitOne();

                    // Create error handling buffer
                    int result;

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
                    }

                    // The internal UI level is process-wide Windows Installer state. It is set
                    // while the mutex is held so that another caller cannot change it before the
                    // script runs.
                    NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Advertising the product '{0}' using the Advertisement Script '{1}''.", this.pathToPackage, pathToAdvertiseScript);
                    }

                    // This flag set always writes the cache, configuration, class and extension
                    // registry data. Shortcuts are optional, and MachineAssign is added only when
                    // there is no target user, so a null user means a per-machine advertisement.
                    AdvertiseScriptFlags scriptFlag =
                          AdvertiseScriptFlags.CacheInfo
                        | AdvertiseScriptFlags.RegistryConfigurationInfo
                        | AdvertiseScriptFlags.RegistryClassInfo
                        | AdvertiseScriptFlags.RegistryExtensionInfo;

                    // Should we add the shortcuts as well
                    if (addShortcuts)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Add the the shortcuts that the user can click on to install the software.");
                        }

                        scriptFlag |= AdvertiseScriptFlags.ShortCuts;
                    }

                    // Do we want to do a machine install
                    if (targetUser == null)
                    {
                        scriptFlag |= AdvertiseScriptFlags.MachineAssign;
                    }

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Running script with the following flags '{0}' with the value {1}", scriptFlag, ((uint)scriptFlag).ToString());
                    }

                    NativeWindowsInstaller.MsiInstallUiHandler previousUiHandlerCallback = null;
                    bool uiHandlerSet = false;

                    // See if we can get status, if we can't no biggie, just move on with the installation
                    NativeWindowsInstaller.MsiInstallUiHandler currentInstallUiHandlerCallback = this.OnExternalUi;
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("External UI handler set.");
                    }

                    try
                    {
                        // Install messages
                        try
                        {
                            // Only fatal-exit and error messages are routed to OnExternalUi. If
                            // registration throws, the advertisement still runs, but no message
                            // text can be captured.
                            previousUiHandlerCallback = NativeWindowsInstaller.MsiSetExternalUI(
                                currentInstallUiHandlerCallback, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
                            uiHandlerSet = true;

                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Windows Installer messages will be intercepted");
                            }
                        }
                        catch
                        {
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Could not create the callback");
                            }
                        }

                        WindowsImpersonationContext impersonationContext = null;
                        if (targetUser != null)
                        {
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Impersonating the user '{0}'", targetUser.Name);
                            }

                            // Impersonation starts only after the UI handler and the internal UI
                            // level are set. The script runs under the target user's token, and
                            // the finally block always undoes it, even if the call throws.
                            impersonationContext = WindowsIdentity.Impersonate(targetUser.Token);
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("User impersonated.");
                            }
                        }

                        try
                        {
                            // This is cleared before the native call so that a message left over
                            // from an earlier run on this instance cannot be attached to the new
                            // result.
                            this.LastErrorMessage = null;
                            result = NativeWindowsInstaller.MsiAdvertiseScript(pathToAdvertiseScript, (uint)scriptFlag, IntPtr.Zero, false);
                        }
                        finally
                        {
                            if (impersonationContext != null)
                            {
                                impersonationContext.Undo();   
                            }
                            
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Impersonification revoked.");
                            }
                        }
                    }
                    finally
                    {
                        // Reset to the previous UI handler
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Reset to the previous UI handler");
                        }

                        // The previous handler, or none if none was registered before, is
                        // restored whenever this handler was registered.
                        if (uiHandlerSet)
                        {
                            NativeWindowsInstaller.MsiSetExternalUI(previousUiHandlerCallback, MsiInstallLogMode.None, IntPtr.Zero);
                        }

                        // The delegate is handed to native code as a function pointer. Keeping it
                        // alive until the handler is restored stops the garbage collector from
                        // freeing it while Windows Installer can still call it.
                        GC.KeepAlive(currentInstallUiHandlerCallback);
                    }

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("The script has been advertised, return value is {0}.", result);
                    }

                    if (0 != result)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("An error occured with the following error code " + result);
                        }

                        if (this.LastErrorMessage == null)
                        {
                            throw new Win32Exception(result);
                        }
                        else
                        {
                            throw new Win32Exception(result, this.lastErrorMessage);
                        }
                    }
                }
                finally
                {
                    // Releases the ownership taken by WaitOne. The Mutex object itself is not
                    // disposed here.
                    windowsInstallerExecutionLock.ReleaseMutex();
                }
            }
            else
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("The Windows Installer Engine installed on this computer is not supported.");
                }

                throw new WindowsInstallerEngineNotSupportedException("Windows 2.0 or later is required to process this package");
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Allows the advertisement of a software packages (Advertisement is a process that allows a Microsoft Windows Installer-based installation to expose a product's features so that they look like — or actually are — installed).
        /// </summary>
        /// <param name="transformsToApply">All the transforms to apply.</param>
        /// <param name="allUsers">if set to <c>true</c> advertise to all users, otherwise to the current only.</param>
        public void Advertise(string[] transformsToApply, bool allUsers)
        {
            Tracer.LogEntrance();

            this.Advertise(transformsToApply, allUsers, UserInterfaceLevels.None, 0);

            Tracer.LogExit();
        }

        /// <summary>
        /// Allows the advertisement of a software packages (Advertisement is a process that allows a Microsoft Windows Installer-based installation to expose a product's features so that they look like — or actually are — installed).
        /// </summary>
        /// <param name="transformsToApply">All the transforms to apply.</param>
        /// <param name="allUsers">if set to <c>true</c> advertise to all users, otherwise to the current only.</param>
        /// <param name="userInterfaceLevel">The user interface to display.</param>
        public void Advertise(string[] transformsToApply, bool allUsers, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();

            this.Advertise(transformsToApply, allUsers, userInterfaceLevel, 0);

            Tracer.LogExit();
        }

        /// <summary>
        /// Allows the advertisement of a software packages (Advertisement is a process that allows a Microsoft Windows Installer-based installation to expose a product's features so that they look like — or actually are — installed).
        /// </summary>
        /// <param name="transformsToApply">All the transforms to apply.</param>
        /// <param name="allUsers">if set to <c>true</c> advertise to all users, otherwise to the current only.</param>
        /// <param name="defaultLanguageId">The default language id.</param>
        public void Advertise(string[] transformsToApply, bool allUsers, int defaultLanguageId)
        {
            Tracer.LogEntrance();

            this.Advertise(transformsToApply, allUsers, UserInterfaceLevels.None, defaultLanguageId);

            Tracer.LogExit();
        }

        /// <summary>
        /// Allows the advertisement of a software packages (Advertisement is a process that allows a Microsoft Windows Installer-based installation to expose a product's features so that they look like — or actually are — installed).
        /// </summary>
        /// <param name="transformsToApply">All the transforms to apply.</param>
        /// <param name="allUsers">if set to <c>true</c> advertise to all users, otherwise to the current only.</param>
        /// <param name="userInterfaceLevel">The user interface to display.</param>        
        /// <param name="defaultLanguageId">The default language id.</param>
        public void Advertise(string[] transformsToApply, bool allUsers, UserInterfaceLevels userInterfaceLevel, int defaultLanguageId)
        {
            Tracer.LogEntrance();

            if (WindowsInstaller.IsEngineVersion2OrLater())
            {
                // Windows Installer is not thread safe, grab a mutex while processing Windows Installer calls
                if (Tracer.Enabled)
                {
                    Tracer.Log("Get Windows Installer execution mutex");
                }

                Mutex windowsInstallerExecutionLock = new Mutex(false, windowsInstallerExecutionMutex);
                try
                {
                    windowsInstallerExecutionLock.WaitOne();

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Setting user interface to be quiet.");
                    }

                    IntPtr parentWindow = IntPtr.Zero;
                    NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                    string transformsString = WindowsInstallerPackage.CreateTransformsString(transformsToApply);
                    // The value is inverted: true maps to 0 and false maps to 1.
                    // MsiAdvertiseProduct is passed 0 when advertising for all users.
                    int allUsersBoolean = allUsers ? 0 : 1;

                    // This overload is called with an integer in the script-path position and a
                    // signed language id, unlike the script-creating call, which passes a file
                    // path and a uint.
                    int result = NativeWindowsInstaller.MsiAdvertiseProduct(this.pathToPackage, allUsersBoolean, transformsString, defaultLanguageId);
    
                    if (0 != result)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Failed to advertise the package");
                        }

                        throw new Win32Exception(result);
                    }
                }
                finally
                {
                    windowsInstallerExecutionLock.ReleaseMutex();
                }
            }
            else
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("The Windows Installer Engine installed on this computer is not supported.");
                }

                throw new WindowsInstallerEngineNotSupportedException("Windows 2.0 or later is required to process this package");
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the software.
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <exception cref="Win32Exception">An error occurred installing the package.</exception>
        public void Install(string commandLine)
        {
            Tracer.LogEntrance();

            this.Install(commandLine, null, UserInterfaceLevels.None);

            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the software.
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="userInterfaceLevel">The user interface level.</param>
        /// <exception cref="Win32Exception">An error occurred installing the package.</exception>
        public void Install(string commandLine, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();

            this.Install(commandLine, null, userInterfaceLevel);

            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the software.
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="targetUser">The target user is a <see cref="System.Security.Principal.WindowsIdentity"/> object of the user we want
        /// to impersonate before calling Windows Installer</param>
        /// <exception cref="Win32Exception">An error occurred installing the package.</exception>
        public void Install(string commandLine, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();

            this.Install(commandLine, targetUser, UserInterfaceLevels.None);
            
            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the software.
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="targetUser">The target user is a <see cref="System.Security.Principal.WindowsIdentity"/> object of the user we want
        /// to impersonate before calling Windows Installer</param>
        /// <param name="userInterfaceLevel">The user interface level.</param>
        /// <exception cref="Win32Exception">An error occurred installing the package.</exception>
        public void Install(string commandLine, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            // Passes a zero parent window, so any UI that is shown has no owner window.
            this.Install(commandLine, targetUser, userInterfaceLevel, IntPtr.Zero);
        }

        /// <summary>
        /// Installs the software.
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="targetUser">The target user is a <see cref="System.Security.Principal.WindowsIdentity"/> object of the user we want
        /// to impersonate before calling Windows Installer</param>
        /// <param name="userInterfaceLevel">The user interface level.</param>
        /// <param name="parentWindow">The parent window.</param>
        /// <exception cref="Win32Exception">An error occurred installing the package.</exception>
        /// <exception cref="RebootRequiredException">The installation requested a reboot.</exception>
        public void Install(string commandLine, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow)
        {
            Tracer.LogEntrance();

            // Windows Installer is not thread safe, grab a mutex while processing Windows Installer calls
            if (Tracer.Enabled)
            {
                Tracer.Log("Create Windows Installer execution mutex");
            }

            // Every Install overload ends up here, so every install is serialized by the same
            // named mutex as the advertise methods. Note that, unlike the advertise methods, there
            // is no engine version check on this path.
            Mutex windowsInstallerExecutionLock = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Mutex created");
                }
                
                windowsInstallerExecutionLock.WaitOne();

                if (Tracer.Enabled)
                {
                    Tracer.Log("Mutex grabbed");
                }

                NativeWindowsInstaller.MsiInstallUiHandler previousUiHandlerCallback = null;
                bool uiHandlerSet = false;

                if (Tracer.Enabled)
                {
                    Tracer.Log("UI set to {0}, parent Window is {1}.", userInterfaceLevel, parentWindow.ToString());
                }

                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                // See if we can get status, if we can't no biggie, just move on with the installation
                NativeWindowsInstaller.MsiInstallUiHandler currentUiHandlerCallback = this.OnExternalUi;

                // Call Windows Installer
                int result;

                try
                {
                    // Install messages
                    try
                    {
                        previousUiHandlerCallback = NativeWindowsInstaller.MsiSetExternalUI(currentUiHandlerCallback, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
                        uiHandlerSet = true;
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Windows Installer messages will be intercepted");
                        }
                    }
                    catch
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Could not create the callback");
                        }
                    }

                    WindowsImpersonationContext impersonationContext = null;

                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Package to install is '{0}', command line is '{1}'.", this.pathToPackage, commandLine);
                    }

                    // Need to impersonate someone?
                    if (targetUser != null)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        }

                        // Only MsiInstallProduct runs as the target user. The mutex wait and the
                        // UI setup above run under the caller's own identity.
                        impersonationContext = targetUser.Impersonate();
                    }

                    try
                    {
                        // Cleared before the install so only messages from this run can reach the
                        // exception thrown below.
                        this.LastErrorMessage = null;
                        result = NativeWindowsInstaller.MsiInstallProduct(this.pathToPackage, commandLine);
                    }
                    finally 
                    {
                        // Undo impersonation
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();

                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Impersonation revoked");
                            }
                        }
                        else
                        {
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Impersonation never succeeded");
                            }
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // Reset to the previous UI handler
                        if (uiHandlerSet)
                        {
                            // Restoring with MsiInstallLogMode.None still reinstates the earlier
                            // callback. Errors here are swallowed so they cannot hide the install
                            // result or skip the mutex release.
                            NativeWindowsInstaller.MsiSetExternalUI(previousUiHandlerCallback, MsiInstallLogMode.None, IntPtr.Zero);
                        }

                        // Keeps the delegate reachable until after the previous handler is
                        // reinstated, because native code holds only a raw pointer to it.
                        GC.KeepAlive(currentUiHandlerCallback);
                    }
                    catch
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Could not revert the callback to the original callback.");
                        }
                    }
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Installation finished with code {0}", result);
                }

                // 0 means success. 1641 and 3010 mean the install succeeded but a reboot is
                // pending, so they are reported as RebootRequiredException rather than as a
                // failure.
                switch (result)
                {
                    case 0:
                        break;

                    // ERROR_SUCCESS_REBOOT_INITIATED and ERROR_SUCCESS_REBOOT_REQUIRED
                    case 1641:
                    case 3010:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("The setup requested a reboot to complete");
                        }

                        throw new RebootRequiredException("The installation requested a reboot");

                    default:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("An error occurred during installation");
                        }

                        // When the callback caught no message text, the exception falls back to
                        // the system text for the error code.
                        if (this.LastErrorMessage == null)
                        {
                            throw new Win32Exception(result);
                        }

                        throw new Win32Exception(result, this.lastErrorMessage);
                }
            }
            finally
            {
                windowsInstallerExecutionLock.ReleaseMutex();
            }
            
            Tracer.LogExit();
        }

        /// <summary>
        /// Gets or sets the last error message.
        /// </summary>
        /// <value>The last error message.</value>
        public string LastErrorMessage
        {
            get
            {
                return this.lastErrorMessage;
            }

            set
            {
                // The setter takes a lock because OnExternalUi can assign this field from an
                // installer callback, but the getter reads it without locking.
                lock (this)
                {
                    this.lastErrorMessage = value;
                }
            }
        }

        /// <summary>
        /// Gets the language identifier.
        /// </summary>
        /// <value>The language identifier.</value>
        public int LanguageId
        {
            get
            {
                IntPtr ppgHandle = IntPtr.Zero;
                NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref ppgHandle);
                
                IntPtr handle = this.GetPackageHandle();
                // Unlike GetPackageProperty, the handle is not closed in a finally block, so it
                // leaks if MsiGetLanguage throws.
                int language = NativeWindowsInstaller.MsiGetLanguage(handle);
                ClosePackageHandle(handle);

                return language;
            }
        }

        /// <summary>
        /// Gets the Manufacturer.
        /// </summary>
        /// <value>The Manufacturer value.</value>
        public string Manufacturer
        {
            get
            {
                return this.GetPackageProperty("Manufacturer");
            }
        }

        /// <summary>
        /// Gets the Product Name.
        /// </summary>
        /// <value>The Product Name value.</value>
        public string ProductName
        {
            get
            {
                return this.GetPackageProperty("ProductName");
            }
        }

        /// <summary>
        /// Gets the Product Version.
        /// </summary>
        /// <value>The Product Version value.</value>
        public string ProductVersion
        {
            get
            {
                return this.GetPackageProperty("ProductVersion");
            }
        }

        /// <summary>
        /// Gets the Product Code.
        /// </summary>
        /// <value>The Product Code value.</value>
        public string ProductCode
        {
            get
            {
                return this.GetPackageProperty("ProductCode");
            }
        }

        /// <summary>
        /// Gets the Package Code.
        /// </summary>
        /// <value>The Package Code value.</value>
        public string PackageCode
        {
            get
            {
                return this.GetPackageProperty("PackageCode");
            }
        }

        /// <summary>
        /// Gets the Upgrade Code.
        /// </summary>
        /// <value>The Upgrade Code value.</value>
        public string UpgradeCode
        {
            get
            {
                return this.GetPackageProperty("UpgradeCode");
            }
        }

        /// <summary>
        /// Called when windows installer wants to send out information.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="message">The message.</param>
        /// <returns>A 1 to abort, 0 to continue.</returns>
        private int OnExternalUi(IntPtr context, uint messageType, string message)
        {
            // Only the top byte of messageType carries the message kind; the low bits hold button
            // and icon flags, so they are masked off before the switch. For example 0x01000030
            // becomes 0x01000000.
            MsiInstallMessage installMessage = (MsiInstallMessage)(0xFF000000u & messageType);

            if (Tracer.Enabled)
            {
                Tracer.Log("Windows Installer message {0}", installMessage);
            }

            // Exceptions must not escape this callback, because it is invoked from native code;
            // any failure is logged and the message is still reported as unhandled.
            try
            {
                switch (installMessage)
                {
                    case MsiInstallMessage.FatalExit:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("An fatal error message was recieved with text '{0}'.", message);
                        }

                        // Only the most recent fatal or error text is kept; a later message
                        // replaces an earlier one, and the callers throw it together with the
                        // numeric result.
                        this.LastErrorMessage = message;
                        break;
                    case MsiInstallMessage.Error:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("An error message was recieved with text '{0}'.", message);
                        }

                        this.LastErrorMessage = message;
                        break;
                }
            }
            catch (Exception ex)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An exception occurred when processing Windows Installer Messages, exception is {0}.", ex.Message);
                }
            }

            // Returning 0 lets Windows Installer run its own default handling for every message,
            // so capturing an error here never cancels or changes the installation.
            return 0;
        }

        /// <summary>
        /// Creates the transforms string.
        /// </summary>
        /// <param name="transforms">The transforms.</param>
        /// <returns>The transforms string.</returns>
        private static string CreateTransformsString(IEnumerable<string> transforms)
        {
            Tracer.LogEntrance();

            string transformsString = null;

            if (transforms != null)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("The transforms contains values");
                }

                // Create the transform string
                foreach (string transformPath in transforms)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Adding transform '{0}'.", transformPath);
                    }

                    // Every path is followed by ';', so {"a.mst","b.mst"} gives "a.mst;b.mst;". A
                    // null or empty collection gives null, which means no transforms.
                    transformsString += (transformPath + ";");
                }
            }
            
            if (Tracer.Enabled)
            {
                Tracer.Log("Returning '{0}'.", transformsString);
            }

            Tracer.LogExit();

            return transformsString;
        }

        #region Private utility functions

        /// <summary>
        /// Closes the package handle.
        /// </summary>
        /// <param name="packageHandleToClose">The package handle to close.</param>
        private static void ClosePackageHandle(IntPtr packageHandleToClose)
        {
            NativeWindowsInstaller.MsiCloseHandle(packageHandleToClose);
        }

        /// <summary>
        /// Gets the value of an arbitrary property of the setup package.
        /// </summary>
        /// <param name="propertyName">The desired property's name.</param>
        /// <returns>The value of the specified property.</returns>
        private string GetPackageProperty(string propertyName)
        {
            IntPtr ppgHandle = IntPtr.Zero;
            // The UI is forced quiet before the package is opened, so reading a property never
            // shows installer dialogs. This level stays set for the rest of the process.
            NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref ppgHandle);

            // The buffer holds 255 characters. The return code and the updated length are ignored,
            // so a longer value or a failed lookup can come back truncated or empty without any
            // error.
            int length = 255;
            StringBuilder sbValue = new StringBuilder(length);

            // Query the property
            IntPtr packageHandle = this.GetPackageHandle();
            // The handle is closed in a finally block, so the property read cannot leak it even if
            // the call throws.
            try
            {
                NativeWindowsInstaller.MsiGetProperty(packageHandle, propertyName, sbValue, ref length);
            }
            finally
            {
                ClosePackageHandle(packageHandle);
            }

            return sbValue.ToString();
        }

        /// <summary>
        /// Gets the windows installer package handle.
        /// </summary>
        /// <returns>The package handle as an intptr.</returns>
        private IntPtr GetPackageHandle()
        {
            Tracer.LogEntrance();

            IntPtr packageHandle;
            int result;

            // Need to account for version differences.
            // Windows Installer 2.0 and later can open the package while ignoring the machine state.
            if (Dalnovik.Setup.WindowsInstaller.IsEngineVersion2OrLater())
            {
                // The value 1 asks Windows Installer 2.0 and later to open the package while
                // ignoring the current machine state, which is what this read-only property access
                // needs.
                result = NativeWindowsInstaller.MsiOpenPackageEx(this.pathToPackage, 1, out packageHandle);
            }
            else
            {
                result = NativeWindowsInstaller.MsiOpenPackage(this.pathToPackage, out packageHandle);
            }

            // Any non-zero result becomes a Win32Exception. The caller must close the returned
            // handle with ClosePackageHandle.
            if (0 != result)
            {
                Win32Exception ex = new Win32Exception(result);

                Tracer.LogExit();
                throw ex;
            }

            Tracer.LogExit(packageHandle);

            return packageHandle;
        }

        #endregion
    }
}
