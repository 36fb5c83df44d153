namespace Dalnovik.Setup.Msi
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security.Principal;
    using System.Threading;

    using Dalnovik.Diagnostics;

    /// <summary>
    /// Describes a Windows Installer Package (MSI file)
    /// </summary>
    public class WindowsInstallerPackage
    {
        #region Constants

        /// <summary>
        /// The named mutex used to make all the threads and processes that use the Windows Installer wait
        /// until the Windows Installer is available again.
        /// </summary>
        private const string WindowsInstallerExecutionMutex = "caltafenWindowsInstallerMutex";

        #endregion

        #region Instance Fields

        /// <summary>
        /// Field holding the last error message sent by the Windows Installer through the user interface.
        /// </summary>
        private string _lastErrorMessage;

        #endregion

        #region Public Methods

        /// <summary>
        /// To string returns the same value as the Package Path.
        /// </summary>
        /// <returns>The value of PackagePath</returns>
        public override string ToString()
        {
            // Returns null when the instance was constructed with a null path.
            return this.PackagePath;
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsInstallerPackage"/> class.
        /// Creates a new instance of the WindowsInstallerPackage class using the package specified in 
        /// the supplied path.
        /// </summary>
        /// <param name="pathToPackage">The path of the package.</param>
        public WindowsInstallerPackage(string pathToPackage)
        {
            this.PackagePath = pathToPackage;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the path of the MSI that was used to create the instance.
        /// </summary>
        public string PackagePath { get; private set; }

        /// <summary>
        /// Gets or sets the last error message sent by the Windows Installer through the user interface. The method to write to this is not Thread Safe.
        /// </summary>
        public string LastErrorMessage
        {
           get
           {
              return _lastErrorMessage;
           }
           set
           {
              lock (this)
              {
                 _lastErrorMessage = value;
              }
           }
        }

        /// <summary>
        /// Gets the value of the Package's Language property (e.g. English)
        /// </summary>
        /// <value>The value of the Package's Language property (e.g. English)</value>
        public int LanguageId
        {
            get
            {
                // Before any call to the Windows Installer the User Interface Handler must be set to be quiet
                IntPtr dummy = IntPtr.Zero;
                // The internal UI is set to None so that opening the package shows no installer
                // dialog.
                NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref dummy);

                // Get Handle        
                IntPtr packageHandle = this.GetPackageHandle();
                int languageId = NativeWindowsInstaller.MsiGetLanguage(packageHandle);
                ClosePackageHandle(packageHandle);

                return languageId;
            }
        }

        /// <summary>
        /// Gets the Package's manufacturer
        /// </summary>
        public string Manufacturer
        {
            get
            {
                return this.GetPackageProperty("Manufacturer");
            }
        }

        /// <summary>
        /// Gets the Package's product name
        /// </summary>
        public string ProductName
        {
            get
            {
                return this.GetPackageProperty("ProductName");
            }
        }

        /// <summary>
        /// Gets the Package's product version.
        /// </summary>
        public string ProductVersion
        {
            get
            {
                return this.GetPackageProperty("ProductVersion");
            }
        }

        /// <summary>
        /// Gets the Package's product code (the MSI's Product ID)
        /// </summary>
        public string ProductCode
        {
            get
            {
                return this.GetPackageProperty("ProductCode");
            }
        }

        /// <summary>
        /// Gets the Package's package code ID  (the MSI's Revision Number)
        /// </summary>
        public string PackageCode
        {
            get
            {
                return this.GetPackageProperty("PackageCode");
            }
        }

        /// <summary>
        /// Gets the Package's upgrade code 
        /// </summary>
        public string UpgradeCode
        {
            get
            {
                return this.GetPackageProperty("UpgradeCode");
            }
        }

        #endregion 

        #region Public Methods

        /// <summary>
        /// Retrieves the name of the platform e.g. x64 or Intel.
        /// </summary>
        /// <returns>The name of the platform</returns>
        public string GetPlatformName()
        {
            Tracer.LogEntrance();

            IntPtr summaryInfoHandle = IntPtr.Zero;
            int buffSize = 0;

            // First get the handle to the summary
            int result = NativeWindowsInstaller.MsiGetSummaryInformation(
                                                                            0,
                                                                            this.PackagePath,
                                                                            0,
                                                                            ref summaryInfoHandle);
            if (result != 0)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiGetSummaryInformation, error code is '{0}'.", result);
                    }
                throw new Win32Exception(result);
            }

            try
            {
            // the data is retrieved in two phases -- first get the needed buffer length.
            int junk;
            FILETIME junkT;
            // The first call passes a null buffer so that only the required length is written into
            // buffSize.
            result = NativeWindowsInstaller.MsiSummaryInfoGetProperty(
                                                                        summaryInfoHandle, 
                                                                        7, 
                                                                        out junk, 
                                                                        out junk, 
                                                                        out junkT, 
                                                                        null, 
                                                                        ref buffSize);
            if (result != 0)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property length, " +
                        "error code is '{0}'.", result);
                    }
                throw new Win32Exception(result);
            }
             

            // the buffSize does not include a terminating NULL, so add one and allocate that much space in the StringBuilder
            buffSize += 2;
            var buffer = new System.Text.StringBuilder(buffSize);

            // The second call fills the buffer; buffSize is passed by reference and may be updated
            // by the call.
            result = NativeWindowsInstaller.MsiSummaryInfoGetProperty(
                                                                        summaryInfoHandle, 
                                                                        7, 
                                                                        out junk, 
                                                                        out junk, 
                                                                        out junkT, 
                                                                        buffer, 
                                                                        ref buffSize);
            if (result != 0)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property, error code is '{0}'.", result);
                }
                throw new Win32Exception(result);
            }

            string summaryInfo = buffer.ToString();
            if (Tracer.Enabled)
            {
                Tracer.Log("The Template Summary Property: '{0}'", summaryInfo);
            }

            // Only the text before the first semicolon is returned, e.g. "x64;1033" gives "x64".
            // If the value has no semicolon, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            string platform = summaryInfo.Substring(0, summaryInfo.IndexOf(';'));
            if (Tracer.Enabled)
            {
                Tracer.Log("The platform property is '{0}'", platform);
            }

            Tracer.LogExit();
            return platform;
            }
            finally
            {
                NativeWindowsInstaller.MsiCloseHandle(summaryInfoHandle);
            }
        }

        /// <summary>
        /// Creates an advertisement script targeted at a computer i.e. All users, without transforms and 
        /// with no user interface
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path where the advertise script is to be created.</param>
        /// <param name="transformsToApply">An enumeration of transforms to apply.</param>
        /// <param name="userInterfaceLevel">User interface level.</param>
        public void CreateAdvertisementScript(
            string pathToAdvertiseScript,
            string[] transformsToApply,
            UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            this.CreateAdvertisementScript(pathToAdvertiseScript, transformsToApply, userInterfaceLevel, 0);
            Tracer.LogExit();
        }

        /// <summary>
        /// Create an advertisement script targeted at to a computer i.e. All users, where the transforms are 
        /// specified and with no user interface
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path where the advertise script is to be created.</param>
        /// <param name="transformsToApply">An enumeration of transforms to apply.</param>
        /// <param name="userInterfaceLevel">User interface level.</param>
        /// <param name="defaultLanguageId">The default language to advertise the software with.</param>
        public void CreateAdvertisementScript(
            string pathToAdvertiseScript,
            string[] transformsToApply,
            UserInterfaceLevels userInterfaceLevel,
            int defaultLanguageId)
        {
            Tracer.LogEntrance();

            // Advertisement scripts are only created with engine version 2 or later; older engines
            // raise WindowsInstallerEngineNotSupportedException.
            if (WindowsInstaller.IsEngineVersion2OrLater())
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
                }

                IntPtr dummy = IntPtr.Zero;
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref dummy);

                string transforms = CreateTransformsString(transformsToApply);

                // Advertise the package
                int returnCode = NativeWindowsInstaller.MsiAdvertiseProduct(
                    this.PackagePath,
                    pathToAdvertiseScript,
                    transforms,
                    (uint)defaultLanguageId);

                if (returnCode != 0)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Failed to create the Advertise Script");
                    }

                    throw new Win32Exception(returnCode);
                }

                // Did it Work?
                if (!File.Exists(pathToAdvertiseScript))
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("The advertisement file '{0}' was not created successfully.", pathToAdvertiseScript);
                    }

                    throw new WindowsInstallerAdvertisementScriptCreationFailed(
                        string.Format(
                        CultureInfo.InvariantCulture, 
                        "The advertisement file '{0}' was not created successfully.",
                        pathToAdvertiseScript));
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
        /// Advertises this package with the specified script targeted at a computer i.e. All users, no transforms and 
        /// no User interface
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertise script.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript)
        {
            Tracer.LogEntrance();
            this.AdvertiseWithScript(pathToAdvertiseScript, null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package with the specified script targeted at a computer i.e. All users, no transforms 
        /// and the supplied user interface level
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertise script.</param>
        /// <param name="userInterfaceLevel">The user interface level to use.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            this.AdvertiseWithScript(pathToAdvertiseScript, null, userInterfaceLevel);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package with the specified script targeted at the specified user no transforms and with no user interface
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertise script.</param>
        /// <param name="targetUser">The user to advertise the package to. Pass in null to advertise to the computer,</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            this.AdvertiseWithScript(pathToAdvertiseScript, targetUser, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package with the specified script targeted at the specified user no transforms 
        /// with the supplied user interface level
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path where the advertise script is to be created.</param>
        /// <param name="targetUser">The user to advertise the package to. Pass in null to advertise to the computer.</param>
        /// <param name="userInterfaceLevel">The user interface level to use.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            this.AdvertiseWithScript(pathToAdvertiseScript, targetUser, userInterfaceLevel, IntPtr.Zero, true);
        }

        /// <summary>
        /// Advertises the with script.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to advertise script.</param>
        /// <param name="targetUser">The target user.</param>
        /// <param name="userInterfaceLevel">User interface level.</param>
        /// <param name="parentWindow">The parent window.</param>
        /// <param name="addShortcuts">if set to <c>true</c> [add shortcuts].</param>
        /// <exception cref="WindowsInstallerEngineNotSupportedException">
        /// Thrown if the version of the Windows Installer System is not supported.
        /// </exception>
        public void AdvertiseWithScript(string pathToAdvertiseScript, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow, bool addShortcuts)
        {
            Tracer.LogEntrance();

            if (!WindowsInstaller.IsEngineVersion2OrLater())
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("The Windows Installer Engine installed on this computer is not supported.");
                }

                throw new WindowsInstallerEngineNotSupportedException("Windows 2.0 or later is required to process this package");
            }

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

            if (Tracer.Enabled)
            {
                Tracer.Log("Create the Windows Installer execution mutex");
            }

            // The named mutex is shared by every process that uses the same name, so advertising,
            // installing and property reads from different processes run one at a time. WaitOne
            // has no timeout and blocks until the mutex is free.
            var windowsInstallerMutex = new Mutex(false, WindowsInstallerExecutionMutex);

            try
            {
                windowsInstallerMutex.WaitOne();

                if (Tracer.Enabled)
                {
                    Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
                }

                // parentWindow is passed by reference, so the installer may write the previous
                // parent window back into this local copy.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                if (Tracer.Enabled)
                {
                    Tracer.Log("Advertising the product '{0}' using the Advertisement Script '{1}''.", this.PackagePath, pathToAdvertiseScript);
                }

                // These flags are always set; shortcuts and machine assignment are added below
                // depending on the arguments.
                AdvertiseScriptFlags advertisementFlags = AdvertiseScriptFlags.CacheInfo
                    | AdvertiseScriptFlags.RegistryConfigurationInfo
                    | AdvertiseScriptFlags.RegistryClassInfo
                    | AdvertiseScriptFlags.RegistryExtensionInfo;

                if (addShortcuts)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Add the the shortcuts that the user can click on to install the software.");
                    }

                    advertisementFlags = advertisementFlags | AdvertiseScriptFlags.ShortCuts;
                }

                // A null target user means the script is advertised to the computer rather than to
                // one user.
                if (targetUser == null)
                {
                    advertisementFlags = advertisementFlags | AdvertiseScriptFlags.MachineAssign;
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Running script with the following flags '{0}' with the value {1}", advertisementFlags, (uint)advertisementFlags);
                }

                NativeWindowsInstaller.MsiInstallUiHandler originalUiHandler = null;
                var handler = new NativeWindowsInstaller.MsiInstallUiHandler(this.OnExternalUi);

                if (Tracer.Enabled)
                {
                    Tracer.Log("External UI handler set.");
                }

                try
                {
                    // show errors and progress
                    originalUiHandler = NativeWindowsInstaller.MsiSetExternalUI(
                                                                                    handler, 
                                                                                    MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, 
                                                                                    IntPtr.Zero);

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

                WindowsImpersonationContext impersonation = null;
                int returnCode;

                try
                {
                    if (targetUser != null)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Impersonating the user '{0}'", targetUser.Name);
                        }

                        // The advertise call runs under the target user's token so that per-user
                        // advertisement goes to that user.
                        impersonation = WindowsIdentity.Impersonate(targetUser.Token);

                        if (Tracer.Enabled)
                        {
                            Tracer.Log("User impersonated.");
                        }
                    }

                    try
                    {
                        // Cleared before each call so that an error message left from an earlier
                        // run is not attached to this run's failure.
                        this.LastErrorMessage = null;

                        returnCode = NativeWindowsInstaller.MsiAdvertiseScript(
                                                                                    pathToAdvertiseScript, 
                                                                                    (uint)advertisementFlags, 
                                                                                    IntPtr.Zero, 
                                                                                    false);
                    }
                    finally
                    {
                        // Undoing in finally ensures the thread reverts to its own identity even
                        // when the advertise call throws.
                        if (impersonation != null)
                        {
                            impersonation.Undo();
                        }

                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Impersonification revoked.");
                        }
                    }
                }
                finally
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Reset to the previous UI handler");
                    }

                    // Remove our event handler. Setting the value to NULL is OK
                    NativeWindowsInstaller.MsiSetExternalUI(originalUiHandler, MsiInstallLogMode.None, IntPtr.Zero);

                    // The delegate was handed to native code as a callback. Keeping it reachable
                    // until the handler has been swapped back stops the garbage collector from
                    // collecting it while the installer can still call it.
                    GC.KeepAlive(handler);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("The script has been advertised, return value is {0}.", returnCode);
                }

                if (returnCode != 0)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("An error occured with the following error code " + returnCode);
                    }

                    // The captured installer text, when present, gives a more specific exception
                    // message than the bare error code.
                    if (this.LastErrorMessage == null)
                    {
                        throw new Win32Exception(returnCode);
                    }
                    else
                    {
                        throw new Win32Exception(returnCode, this._lastErrorMessage);
                    }
                }
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }

            Tracer.LogExit();
        }

        /// <summary>
        ///  Advertises a software package if no transforms should be applied.
        /// </summary>
        /// <param name="transformsToApply">The transforms to apply.</param>
        /// <param name="allUsers">if set to <c>true</c> the package will be advertised to all users. Otherwise it will be advertised for the specific user running the advertisement process.</param>
        public void Advertise(string[] transformsToApply, bool allUsers)
        {
            Tracer.LogEntrance();
            this.Advertise(transformsToApply, allUsers, UserInterfaceLevels.None, 0);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises the specified transforms to apply.
        /// </summary>
        /// <param name="transformsToApply">The transforms to apply.</param>
        /// <param name="allUsers">if set to <c>true</c> [all users].</param>
        /// <param name="userInterfaceLevel">User interface level.</param>
        public void Advertise(string[] transformsToApply, bool allUsers, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            this.Advertise(transformsToApply, allUsers, userInterfaceLevel, 0);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises the specified transforms to apply.
        /// </summary>
        /// <param name="transformsToApply">The transforms to apply.</param>
        /// <param name="allUsers">if set to <c>true</c> [all users].</param>
        /// <param name="defaultLanguageId">Default language identifier.</param>
        public void Advertise(string[] transformsToApply, bool allUsers, int defaultLanguageId)
        {
            Tracer.LogEntrance();
            this.Advertise(transformsToApply, allUsers, UserInterfaceLevels.None, defaultLanguageId);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises the specified transforms to apply.
        /// </summary>
        /// <param name="transformsToApply">An enumeration of transforms to apply.</param>
        /// <param name="allUsers">if set to <c>true</c> the package will be advertised to all users. Otherwise it will be advertised for the specific user running the advertisement process.</param>
        /// <param name="userInterfaceLevel">User interface level.</param>
        /// <param name="defaultLanguageId">Default language identifier.</param>
        public void Advertise(string[] transformsToApply, bool allUsers, UserInterfaceLevels userInterfaceLevel, int defaultLanguageId)
        {
            Tracer.LogEntrance();

            if (!WindowsInstaller.IsEngineVersion2OrLater())
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("The Windows Installer Engine installed on this computer is not supported.");
                }

                throw new WindowsInstallerEngineNotSupportedException("Windows 2.0 or later is required to process this package");
            }

            if (Tracer.Enabled)
            {
                Tracer.Log("Get Windows Installer execution mutex");
            }

            // Serialises this advertisement with other installer work in this and other processes
            // that share the mutex name.
            var windowsInstallerMutex = new Mutex(false, WindowsInstallerExecutionMutex);
            
            try
            {
                windowsInstallerMutex.WaitOne();

                if (Tracer.Enabled)
                {
                    Tracer.Log("Setting user interface to be quiet.");
                }

                IntPtr dummy = IntPtr.Zero;
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref dummy);

                string transforms = CreateTransformsString(transformsToApply);
                // allUsers selects the assignment value passed to the installer: 0 when true, 1
                // when false.
                int assignedUsing = allUsers ? 0 : 1;

                // Advertise the package
                int returnCode = NativeWindowsInstaller.MsiAdvertiseProduct(
                                                                            this.PackagePath,
                                                                            assignedUsing,
                                                                            transforms,
                                                                            defaultLanguageId);

                if (returnCode != 0)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Failed to advertise the package");
                    }

                    throw new Win32Exception(returnCode);
                }
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the product from this package
        /// </summary>
        /// <param name="commandLine">Use with caution</param>
        public void Install(string commandLine)
        {
            Tracer.LogEntrance();
            this.Install(commandLine, null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the product from this package
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="userInterfaceLevel">The user interface level to use during the installation.</param>
        public void Install(string commandLine, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            this.Install(commandLine, null, userInterfaceLevel);
            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the product from this package
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="targetUser">The user to install the package under. Pass in null if the Windows Installer user should be used. Usually administrator.</param>
        public void Install(string commandLine, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            this.Install(commandLine, targetUser, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Installs the product from this package
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="targetUser">The user to install the package under. Pass in null if the Windows Installer user should be used. Usually administrator.</param>
        /// <param name="userInterfaceLevel">The user interface level to use during the installation.</param>
        public void Install(string commandLine, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            this.Install(commandLine, targetUser, userInterfaceLevel, IntPtr.Zero);
        }

        /// <summary>
        /// Installs the product from this package
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="targetUser">The user to install the package under. Pass in null if the Windows Installer user should be used. Usually administrator.</param>
        /// <param name="userInterfaceLevel">The user interface level to use during the installation.</param>
        /// <param name="parentWindow">A hWnd of the parent window of the setup. Use IntPtr.Zero if there is none.</param>
        public void Install(string commandLine, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow)
        {
            Tracer.LogEntrance();

            if (Tracer.Enabled)
            {
                Tracer.Log("Create Windows Installer execution mutex");
            }

            // Serialises this installation with other installer work in this and other processes
            // that share the mutex name; WaitOne below waits without a timeout.
            var windowsInstallerMutex = new Mutex(false, WindowsInstallerExecutionMutex);
            try
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Mutex created");
                }

                windowsInstallerMutex.WaitOne();

                if (Tracer.Enabled)
                {
                    Tracer.Log("Mutex grabbed");
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("UI set to {0}, parent Window is {1}.", userInterfaceLevel, parentWindow.ToString());
                }

                // parentWindow is passed by reference, so the installer may write the previous
                // parent window back into this local copy.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);
                NativeWindowsInstaller.MsiInstallUiHandler originalUiHandler = null;
                var handler = new NativeWindowsInstaller.MsiInstallUiHandler(this.OnExternalUi);

                try
                {
                    // show errors and progress
                    originalUiHandler = NativeWindowsInstaller.MsiSetExternalUI(
                                                                                    handler, 
                                                                                    MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, 
                                                                                    IntPtr.Zero);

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

                WindowsImpersonationContext impersonation = null;
                int returnCode;

                try
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Package to install is '{0}', command line is '{1}'.", this.PackagePath, commandLine);
                    }

                    if (targetUser != null)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        }

                        // The install call runs under the target user's identity; with a null user
                        // it runs under the current thread's identity.
                        impersonation = targetUser.Impersonate();
                    }

                    try
                    {
                        // Cleared before each call so that an error message left from an earlier
                        // run is not attached to this run's failure.
                        this.LastErrorMessage = null;
                        returnCode = NativeWindowsInstaller.MsiInstallProduct(this.PackagePath, commandLine);
                    }
                    finally
                    {
                        // Undoing in finally ensures the thread reverts to its own identity even
                        // when the install call throws.
                        if (impersonation != null)
                        {
                            impersonation.Undo();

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
                    // Remove our event handler. Setting the value to NULL is OK
                    try
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(originalUiHandler, MsiInstallLogMode.None, IntPtr.Zero);

                        // The delegate must stay reachable until the original handler is restored,
                        // or native code could call into a collected delegate.
                        GC.KeepAlive(handler);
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
                    Tracer.Log("Installation finished with code {0}", returnCode);
                }

                // Zero is the only code treated as plain success; any code other than the two
                // reboot codes becomes a Win32Exception.
                switch (returnCode)
                {
                    case 0:
                        break;                        

                    // Installation is done, but a reboot is required
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_INITIATED:
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED:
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

                        if (this.LastErrorMessage == null)
                        {
                            throw new Win32Exception(returnCode);
                        }
                        else
                        {
                            throw new Win32Exception(returnCode, this._lastErrorMessage);
                        }
                }
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }

            Tracer.LogExit();
        }

        #endregion

        #region Non-Public Methods

        /// <summary>
        /// Called when [external ui].
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="message">The message.</param>
        /// <returns>
        /// 0 if nothing needs to be done</returns>
        private int OnExternalUi(IntPtr context, uint messageType, string message)
        {
            // The installer packs the message type into the top byte of messageType and flags into
            // the lower bytes, so only the top byte is kept before comparing against
            // MsiInstallMessage.
            var messageTypeIndicator = (MsiInstallMessage)(messageType & 0xff000000);

            if (Tracer.Enabled)
            {
                Tracer.Log("Windows Installer message {0}", messageTypeIndicator);
            }

            try
            {
                switch (messageTypeIndicator)
                {
                    case MsiInstallMessage.FatalExit:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("An fatal error message was recieved with text '{0}'.", message);
                        }

                        // Only the most recent error or fatal-exit text is kept. It is later used
                        // as the message of the Win32Exception thrown for a non-zero return code.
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

            // Returning 0 means the handler did not act on the message, so the installer goes on
            // with its own handling. The catch above keeps managed exceptions from reaching the
            // native caller.
            return 0;
        }

        /// <summary>
        /// This method returns a string representation of his list by putting the parameters in a string separated by a semi
        /// colon e.g. "100;200", note there is no space after the semi colon
        /// </summary>
        /// <param name="transforms">An <see cref="IEnumerable{String}"/> containing the transforms to create the string for.</param>
        /// <returns>A string representation of the transforms</returns>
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

                foreach (string transform in transforms)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Adding transform '{0}'.", transform);
                    }

                    // Every transform is followed by a semicolon, including the last one, e.g.
                    // {"a.mst", "b.mst"} gives "a.mst;b.mst;". A null or empty list gives null.
                    transformsString = transformsString + transform + ";";
                }
            }

            if (Tracer.Enabled)
            {
                Tracer.Log("Returning '{0}'.", transformsString);
            }

            Tracer.LogExit();
            return transformsString;
        }

        /// <summary>
        /// Closes a package handle that was retrieved from MsiOpenPackage
        /// </summary>
        /// <param name="packageHandleToClose">Handle to close</param>
        private static void ClosePackageHandle(IntPtr packageHandleToClose)
        {
            NativeWindowsInstaller.MsiCloseHandle(packageHandleToClose);
        }

        /// <summary>
        /// Gets the property by the provided name for this package.
        /// </summary>
        /// <param name="propertyName">The name of the property to retrieve.</param>
        /// <returns>The property specified by the propertyName parameter, or null if the property is not present in the package.</returns>
        private string GetPackageProperty(string propertyName)
        {
            // Before any call to the Windows Installer the User Interface Handler must be set to be quiet
            IntPtr dummy = IntPtr.Zero;
            NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref dummy);

            // Property values are read into a buffer of this many characters; the same variable
            // receives the length reported by the call.
            int lengthBufferToRetrieve = 255;
            var propertyValue = new System.Text.StringBuilder(lengthBufferToRetrieve);

            // Get the mutex to ensure no two packages access the package at the same time.
            var mutex = new Mutex(false, WindowsInstallerExecutionMutex);
            try
            {
                mutex.WaitOne();
                IntPtr packageHandle = this.GetPackageHandle();
                // The handle is closed in finally so it is released even when reading the property
                // throws.
                try
                {
                    NativeWindowsInstaller.MsiGetProperty(packageHandle, propertyName, propertyValue, ref lengthBufferToRetrieve);
                }
                finally
                {
                    ClosePackageHandle(packageHandle);
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            return propertyValue.ToString();
        }

        /// <summary>
        /// Creates a handle to the package using the PackagePath property value.
        /// </summary>
        /// <returns>Handle to the package specified by the PackagePath property value</returns>
        private IntPtr GetPackageHandle()
        {
            Tracer.LogEntrance();

            IntPtr packageHandle;
            // Engines from version 2 on use the extended open call; older engines fall back to the
            // plain open call.
            int error = WindowsInstaller.IsEngineVersion2OrLater()
                                ? NativeWindowsInstaller.MsiOpenPackageEx(this.PackagePath, 1, out packageHandle)
                                : NativeWindowsInstaller.MsiOpenPackage(this.PackagePath, out packageHandle);
            // A failed open is raised as a Win32Exception with the installer's code, so callers
            // never receive an invalid handle.
            if (error != 0)
            {
                var exception = new Win32Exception(error);
                Tracer.LogExit();
                throw exception;
            }

            Tracer.LogExit(packageHandle);
            return packageHandle;
        }

        #endregion
    }
}
