using System;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Threading;
using Dalnovik.Diagnostics;

namespace Dalnovik.Setup.Msi
{
    /// <summary>
    /// Represents a MSI package
    /// </summary>
    public class WindowsInstallerPackage
    {
        // always use this mutex when starting Windows Installer Operations. A process can
        // only have one execution running at any given time.
        private const string WindowsInstallerExecutionMutex = "caltafenWindowsInstallerMutex";

        private const int IgnoreMachineStateOption = 1;

        private string _lastErrorMessage;

        public override string ToString()
        {
            return this.PackagePath;
        }

        public WindowsInstallerPackage(string pathToPackage)
        {
            Tracer.LogEntrance(pathToPackage);
            this.PackagePath = pathToPackage;
            Tracer.LogExit();
        }

        public string PackagePath { get; private set; }

        public string LastErrorMessage
        {
            get
            {
                return this._lastErrorMessage;
            }
            set
            {
                // The setter locks because OnExternalUi can be called back on an installer thread
                // while the caller's thread resets the value. The getter takes no lock.
                lock(this)
                this._lastErrorMessage = value;
            }
        }

        public int LanguageId
        {
            get
            {
                IntPtr parentWindow = IntPtr.Zero;

                // The UI is set to none before the package is opened, so the read cannot show
                // installer dialogs.
                NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref parentWindow);

                IntPtr packageHandle = this.GetPackageHandle();
                int lcd = NativeWindowsInstaller.MsiGetLanguage(packageHandle);
                ClosePackageHandle(packageHandle);
                return lcd;
            }
        }

        public string Manufacturer
        {
            get
            {
                return this.GetPackageProperty("Manufacturer");
            }
        }

        public string ProductName
        {
            get
            {
                return this.GetPackageProperty("ProductName");
            }
        }

        public string ProductVersion
        {
            get
            {
                return this.GetPackageProperty("ProductVersion");
            }
        }

        public string ProductCode
        {
            get
            {
                return this.GetPackageProperty("ProductCode");
            }
        }

        public string PackageCode
        {
            get
            {
                return this.GetPackageProperty("PackageCode");
            }
        }

        public string UpgradeCode
        {
            get
            {
                return this.GetPackageProperty("UpgradeCode");
            }
        }

        /// <summary>
        /// Reads the platform from the package's summary information without opening the package.
        /// Any non-zero native result becomes a Win32Exception.
        /// </summary>
        public string GetPlatformName()
        {
            Tracer.LogEntrance();

            IntPtr msiHandle = IntPtr.Zero;
            FILETIME fileTime;
            int propertyCount;
            int bufferSize = 0;
            int valueType;
            int result = NativeWindowsInstaller.MsiGetSummaryInformation(0, this.PackagePath, 0, ref msiHandle);

            if(result != 0)
            {
                if(Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiGetSummaryInformation, error code is '{0}'.", result);
                }
                throw new Win32Exception(result);
            }

            try
            {
            // Get the size of the summary property
            result = NativeWindowsInstaller.MsiSummaryInfoGetProperty(msiHandle, 7, out valueType, out propertyCount, out fileTime, null, ref bufferSize);

            if(result != 0)
            {
                if(Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property length, error code is '{0}'.", result);
                }
                throw new Win32Exception(result);
            }

            // Looks like the buffer doesn't include the ending null terminated character
            bufferSize += 2;

            // Get the value of the summary property
            StringBuilder summaryInformation = new StringBuilder(bufferSize);
            result = NativeWindowsInstaller.MsiSummaryInfoGetProperty(msiHandle, 7, out valueType, out propertyCount, out fileTime, summaryInformation, ref bufferSize);

            if(result != 0)
            {
                if(Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when calling MsiSummaryInfoGetProperty to retrieve property, error code is '{0}'.", result);
                }
                throw new Win32Exception(result);
            }

            string background = summaryInformation.ToString();

            if(Tracer.Enabled)
            {
                Tracer.Log("The Template Summary Property: '{0}'", background);
            }

            // The platform name (for example, "Intel" or "Intel64") is before the semicolon
            // at the beginning of the summary property.
            string platformName = background.Substring(0, background.IndexOf(';', 0));

            if(Tracer.Enabled)
            {
                Tracer.Log("The platform property is '{0}'", platformName);
            }

            Tracer.LogExit();
            return platformName;
            }
            finally
            {
                NativeWindowsInstaller.MsiCloseHandle(msiHandle);
            }
        }

        /// <summary>
        /// Creates an advertisement script for the current package.
        /// </summary>
        /// <param name="pathToAdvertiseScript">
        /// The path to store the advertisement script in.
        /// </param>
        /// <param name="transformsToApply">
        /// An enumeration of transform files.
        /// </param>
        public void CreateAdvertisementScript(string pathToAdvertiseScript, string[] transformsToApply, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance(pathToAdvertiseScript, transformsToApply, userInterfaceLevel);
            CreateAdvertisementScript(pathToAdvertiseScript, transformsToApply, userInterfaceLevel, 0);
            Tracer.LogExit();
        }

        /// <summary>
        /// Creates an advertisement script for the current package.
        /// </summary>
        /// <param name="pathToAdvertiseScript">
        /// The path to store the advertisement script in.
        /// </param>
        /// <param name="transformsToApply">
        /// An enumeration of transform files.
        /// </param>
        public void CreateAdvertisementScript(string pathToAdvertiseScript, string[] transformsToApply, UserInterfaceLevels userInterfaceLevel, int defaultLanguageId)
        {
            Tracer.LogEntrance(pathToAdvertiseScript, transformsToApply, userInterfaceLevel, defaultLanguageId);

            if(WindowsInstaller.IsEngineVersion2OrLater())
            {
                IntPtr parentWindow = IntPtr.Zero;

                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);
                string transforms = CreateTransformsString(transformsToApply);
                // Passing a script path as the second argument makes MsiAdvertiseProduct write an
                // advertisement script instead of advertising. A defaultLanguageId of 0 is
                // forwarded unchanged.
                int result = NativeWindowsInstaller.MsiAdvertiseProduct(this.PackagePath, pathToAdvertiseScript, transforms, (uint)defaultLanguageId);

                if(result != 0)
                {
                    throw Tracer.LogExit(new Win32Exception(result));
                }

                // A zero result alone is not trusted here. The script file must also exist, or the
                // call fails with WindowsInstallerAdvertisementScriptCreationFailed.
                if(!File.Exists(pathToAdvertiseScript))
                {
                    throw Tracer.LogExit(new WindowsInstallerAdvertisementScriptCreationFailed(string.Format(CultureInfo.InvariantCulture, "The advertisement file '{0}' was not created successfully.", pathToAdvertiseScript)));
                }
            }
            else
            {
                throw Tracer.LogExit(new WindowsInstallerEngineNotSupportedException("Windows 2.0 or later is required to process this package"));
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package. Advertisement scripts only support creation in Windows Installer Version 2.0 (Windows XP) or above.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to store the advertisement script in.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript)
        {
            Tracer.LogEntrance();
            this.AdvertiseWithScript(pathToAdvertiseScript, null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package. Advertisement scripts only support creation in Windows Installer Version 2.0 (Windows XP) or above.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to store the advertisement script in.</param>
        /// <param name="userInterfaceLevel">The user interface level to use when advertising.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            this.AdvertiseWithScript(pathToAdvertiseScript, null, userInterfaceLevel);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package. Advertisement scripts only support creation in Windows Installer Version 2.0 (Windows XP) or above.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to store the advertisement script in.</param>
        /// <param name="targetUser">The user to advertise the application to. Pass null to advertise to the computer.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            this.AdvertiseWithScript(pathToAdvertiseScript, targetUser, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package. Advertisement scripts only support creation in Windows Installer Version 2.0 (Windows XP) or above.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to store the advertisement script in.</param>
        /// <param name="targetUser">The user to advertise the application to. Pass null to advertise to the computer.</param>
        /// <param name="userInterfaceLevel">The user interface level to use.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            // Delegates with no owner window and with shortcuts added.
            this.AdvertiseWithScript(pathToAdvertiseScript, targetUser, userInterfaceLevel, IntPtr.Zero, true);
        }

        /// <summary>
        /// Advertises this package. Advertisement scripts only support creation in Windows Installer Version 2.0 (Windows XP) or above.
        /// </summary>
        /// <param name="pathToAdvertiseScript">The path to store the advertisement script in.</param>
        /// <param name="targetUser">The user to advertise the application to. Pass null to advertise to the computer.</param>
        /// <param name="userInterfaceLevel">The user interface level to use.</param>
        /// <param name="parentWindow">The window handle of the parent window.</param>
        /// <param name="addShortcuts">If true the shortcuts are created in the current users start menu if advertised per user, or in the common start menu if advertised per computer.</param>
        public void AdvertiseWithScript(string pathToAdvertiseScript, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow, bool addShortcuts)
        {
            Tracer.LogEntrance();

            if(!WindowsInstaller.IsEngineVersion2OrLater()){
                if(Tracer.Enabled){
                    Tracer.Log("The Windows Installer Engine installed on this computer is not supported.");
                }
                throw new WindowsInstallerEngineNotSupportedException("Windows 2.0 or later is required to process this package");
            }

            if(targetUser == null){
                if(Tracer.Enabled){
                    Tracer.Log("Advertising to computer");
                }
            }else{
                if(Tracer.Enabled){
                    Tracer.Log("Advertising to user");
                }
            }

            if(Tracer.Enabled){
                Tracer.Log("Create the Windows Installer execution mutex");
            }

            // The named mutex serialises installer operations across every caller that uses this
            // name, including other processes. The calling thread blocks in WaitOne until it owns
            // the mutex, and ReleaseMutex in the finally returns it even when an exception is
            // thrown.
            Mutex mutex = new Mutex(false, WindowsInstallerExecutionMutex);

            try
            {
                mutex.WaitOne();

                if(Tracer.Enabled)
                {
                    Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
                }

                // Sets the internal UI level and owner window before the handler and the run. The
                // setting applies to this process, so it stays in effect after this method
                // returns.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                if(Tracer.Enabled)
                {
                    Tracer.Log("Advertising the product '{0}' using the Advertisement Script '{1}''.", this.PackagePath, pathToAdvertiseScript);
                }

                // These flags are always applied. Shortcuts are optional, and MachineAssign
                // depends on targetUser.
                AdvertiseScriptFlags advertiseFlags = AdvertiseScriptFlags.CacheInfo | AdvertiseScriptFlags.RegistryConfigurationInfo | AdvertiseScriptFlags.RegistryClassInfo | AdvertiseScriptFlags.RegistryExtensionInfo;

                if(addShortcuts)
                {
                    if(Tracer.Enabled)
                    {
                        Tracer.Log("Add the the shortcuts that the user can click on to install the software.");
                    }
                    advertiseFlags |= AdvertiseScriptFlags.ShortCuts;
                }

                // A null targetUser means a per-computer advertisement, so the MachineAssign flag
                // is added. With a user, the script runs under that user's impersonation without
                // MachineAssign.
                if(targetUser == null)
                {
                    advertiseFlags |= AdvertiseScriptFlags.MachineAssign;
                }

                if(Tracer.Enabled)
                {
                    Tracer.Log("Running script with the following flags '{0}' with the value {1}", advertiseFlags, ((uint)advertiseFlags).ToString());
                }

                NativeWindowsInstaller.MsiInstallUiHandler handler = null;
                
                NativeWindowsInstaller.MsiInstallUiHandler thisHandler = new NativeWindowsInstaller.MsiInstallUiHandler(this.OnExternalUi);

                if(Tracer.Enabled)
                {
                    Tracer.Log("External UI handler set.");
                }

                int result;

                try
                {
                    try
                    {
                        // The previous handler is kept so it can be restored in the finally block.
                        // Only FatalExit and Error messages are routed here. If the call throws,
                        // handler stays null and the run continues without capturing messages.
                        handler = NativeWindowsInstaller.MsiSetExternalUI(thisHandler, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
                        
                        if(Tracer.Enabled)
                        {
                            Tracer.Log("Windows Installer messages will be intercepted");
                        }
                    }
                    catch
                    {
                        if(Tracer.Enabled)
                        {
                            Tracer.Log("Could not create the callback");
                        }
                    }

                    WindowsImpersonationContext win2k3Context = null;

                    if(targetUser != null)
                    {
                        if(Tracer.Enabled){
                            Tracer.Log("Impersonating the user '{0}'", targetUser.Name);
                        }
                        // need to impersonate user
                        win2k3Context = WindowsIdentity.Impersonate(targetUser.Token);
                        if(Tracer.Enabled){
                            Tracer.Log("User impersonated.");
                        }
                    }

                    try
                    {
                        // Cleared right before the run so that an error text captured by an
                        // earlier operation on this instance cannot be attached to this result.
                        this.LastErrorMessage = null;
                        
                        result = NativeWindowsInstaller.MsiAdvertiseScript(pathToAdvertiseScript, (uint)advertiseFlags, IntPtr.Zero, false);

                    }
                    finally
                    {
                        // Undo must run before the mutex is released and before any exception
                        // leaves this method. Otherwise the thread would stay impersonated.
                        if(win2k3Context != null){
                            // revert impersonation
                            win2k3Context.Undo();
                        }

                        if(Tracer.Enabled){
                            Tracer.Log("Impersonification revoked.");
                        }
                    }
                }
                finally
                {
                    if(Tracer.Enabled)
                    {
                        Tracer.Log("Reset to the previous UI handler");
                    }

                    // ignore errors here, let the original function always work
                    try
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(handler, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    catch
                    {
                        if(Tracer.Enabled)
                        {
                            Tracer.Log("Could not revert the callback to the original callback.");
                        }
                    }

                    // The native side keeps only a function pointer to thisHandler. KeepAlive
                    // holds the delegate reachable until the previous handler is restored, so the
                    // collector cannot free it while the installer may still call it.
                    GC.KeepAlive(thisHandler);
                }

                if(Tracer.Enabled)
                {
                    Tracer.Log("The script has been advertised, return value is {0}.", result);
                }

                if(result != 0)
                {
                    if(Tracer.Enabled){
                        Tracer.Log("An error occured with the following error code " + result);
                    }

                    // Uses the text captured by OnExternalUi when available, as in Install.
                    if(this.LastErrorMessage == null)
                    {
                        throw new Win32Exception(result);
                    }
                    else
                    {
                        throw new Win32Exception(result, this._lastErrorMessage);
                    }
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package.
        /// </summary>
        /// <param name="transformsToApply">An enumerator containing the relative paths to the transforms to apply.</param>
        /// <param name="allUsers"><b>true</b> to advertise the package to all users, <b>false</b> for just the current user.</param>
        public void Advertise(string[] transformsToApply, bool allUsers)
        {
            Tracer.LogEntrance();
            this.Advertise(transformsToApply, allUsers, UserInterfaceLevels.None, 0);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package.
        /// </summary>
        /// <param name="transformsToApply">An enumerator containing the relative paths to the transforms to apply.</param>
        /// <param name="allUsers"><b>true</b> to advertise the package to all users, <b>false</b> for just the current user.</param>
        /// <param name="userInterfaceLevel">The user interface level.</param>
        public void Advertise(string[] transformsToApply, bool allUsers, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            this.Advertise(transformsToApply, allUsers, userInterfaceLevel, 0);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package.
        /// </summary>
        /// <param name="transformsToApply">An enumerator containing the relative paths to the transforms to apply.</param>
        /// <param name="allUsers"><b>true</b> to advertise the package to all users, <b>false</b> for just the current user.</param>
        /// <param name="defaultLanguageId">The default LCID value to use if the defaultLanguage does not exists in the transforms/</param>
        public void Advertise(string[] transformsToApply, bool allUsers, int defaultLanguageId)
        {
            Tracer.LogEntrance();
            this.Advertise(transformsToApply, allUsers, UserInterfaceLevels.None, defaultLanguageId);
            Tracer.LogExit();
        }

        /// <summary>
        /// Advertises this package.
        /// </summary>
        /// <param name="transformsToApply">An enumerator containing the relative paths to the transforms to apply.</param>
        /// <param name="allUsers"><b>true</b> to advertise the package to all users, <b>false</b> for just the current user.</param>
        /// <param name="defaultLanguageId">The default LCID value to use if the defaultLanguage does not exists in the transforms/</param>
        public void Advertise(string[] transformsToApply, bool allUsers, UserInterfaceLevels userInterfaceLevel, int defaultLanguageId)
        {
            Tracer.LogEntrance();

            if(!WindowsInstaller.IsEngineVersion2OrLater()){
                if(Tracer.Enabled){
                    Tracer.Log("The Windows Installer Engine installed on this computer is not supported.");
                }
                throw new WindowsInstallerEngineNotSupportedException("Windows 2.0 or later is required to process this package");
            }

            if(Tracer.Enabled){
                Tracer.Log("Get Windows Installer execution mutex");
            }

            // The same named mutex as the other installer operations, so this advertisement never
            // overlaps an install or a script run.
            Mutex mutex = new Mutex(false, WindowsInstallerExecutionMutex);

            try
            {
                mutex.WaitOne();

                if(Tracer.Enabled){
                    Tracer.Log("Setting user interface to be quiet.");
                }

                IntPtr parentWindow = IntPtr.Zero;

                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                string transforms = CreateTransformsString(transformsToApply);

                // The second argument of this MsiAdvertiseProduct overload is 0 for all users and
                // 1 for the current user.
                int user = (allUsers == true) ? 0 : 1;

                int result = NativeWindowsInstaller.MsiAdvertiseProduct(this.PackagePath, user, transforms, defaultLanguageId);

                if(result != 0){
                    if(Tracer.Enabled){
                        Tracer.Log("Failed to advertise the package");
                    }
                    throw new Win32Exception(result);
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Intalls this package.
        /// </summary>
        /// <param name="commandLine">Specifies additional custom command-line options that are passed to the Windows Installer engine. For example, command line properties should be formatted as follows: Property1=Value1 Property2=Value2 ... The Windows Installer properties are documented in the public Windows Installer SDK. Specifies a case-insensitive null-terminated string that contains the command line arguments. In most cases, the contents of this string will correspond directly to the contents of the command prompt string that launches the setup application. The maximum size of this string is 64 KB.</param>
        public void Install(string commandLine)
        {
            Tracer.LogEntrance();
            this.Install(commandLine, null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Intalls this package.
        /// </summary>
        /// <param name="commandLine">Specifies additional custom command-line options that are passed to the Windows Installer engine. For example, command line properties should be formatted as follows: Property1=Value1 Property2=Value2 ... The Windows Installer properties are documented in the public Windows Installer SDK. Specifies a case-insensitive null-terminated string that contains the command line arguments. In most cases, the contents of this string will correspond directly to the contents of the command prompt string that launches the setup application. The maximum size of this string is 64 KB.</param>
        /// <param name="userInterfaceLevel">The UI level that Windows Installer will show when installing the application.</param>
        public void Install(string commandLine, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            this.Install(commandLine, null, userInterfaceLevel);
            Tracer.LogExit();
        }

        /// <summary>
        /// Intalls this package.
        /// </summary>
        /// <param name="commandLine">Specifies additional custom command-line options that are passed to the Windows Installer engine. For example, command line properties should be formatted as follows: Property1=Value1 Property2=Value2 ... The Windows Installer properties are documented in the public Windows Installer SDK. Specifies a case-insensitive null-terminated string that contains the command line arguments. In most cases, the contents of this string will correspond directly to the contents of the command prompt string that launches the setup application. The maximum size of this string is 64 KB.</param>
        /// <param name="targetUser">The user that should install the application.</param>
        public void Install(string commandLine, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            this.Install(commandLine, targetUser, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Intalls this package.
        /// </summary>
        /// <param name="commandLine">Specifies additional custom command-line options that are passed to the Windows Installer engine. For example, command line properties should be formatted as follows: Property1=Value1 Property2=Value2 ... The Windows Installer properties are documented in the public Windows Installer SDK. Specifies a case-insensitive null-terminated string that contains the command line arguments. In most cases, the contents of this string will correspond directly to the contents of the command prompt string that launches the setup application. The maximum size of this string is 64 KB.</param>
        /// <param name="targetUser">The user that should install the application.</param>
        /// <param name="userInterfaceLevel">The product installation user-interface level.</param>
        public void Install(string commandLine, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            this.Install(commandLine, targetUser, userInterfaceLevel, IntPtr.Zero);
        }

        /// <summary>
        /// Intalls this package.
        /// </summary>
        /// <param name="commandLine">Specifies additional custom command-line options that are passed to the Windows Installer engine. For example, command line properties should be formatted as follows: Property1=Value1 Property2=Value2 ... The Windows Installer properties are documented in the public Windows Installer SDK. Specifies a case-insensitive null-terminated string that contains the command line arguments. In most cases, the contents of this string will correspond directly to the contents of the command prompt string that launches the setup application. The maximum size of this string is 64 KB.</param>
        /// <param name="targetUser">The user that should install the application.</param>
        /// <param name="userInterfaceLevel">The product installation user-interface level.</param>
        /// <param name="parentWindow">Handle to the owner window.</param>
        public void Install(string commandLine, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow)
        {
            Tracer.LogEntrance();

            if(Tracer.Enabled){
                Tracer.Log("Create Windows Installer execution mutex");
            }

            // The same named mutex as the other installer operations. WaitOne sits inside the try,
            // so the finally's ReleaseMutex also runs if WaitOne itself throws.
            Mutex mutex = new Mutex(false, WindowsInstallerExecutionMutex);

            int result;
            NativeWindowsInstaller.MsiInstallUiHandler handler;
            NativeWindowsInstaller.MsiInstallUiHandler thisHandler;
            WindowsImpersonationContext win2k3Context;

            try
            {
                if(Tracer.Enabled){
                    Tracer.Log("Mutex created");
                }

                mutex.WaitOne();

                if(Tracer.Enabled){
                    Tracer.Log("Mutex grabbed");
                }

                if(Tracer.Enabled){
                    Tracer.Log("UI set to {0}, parent Window is {1}.", userInterfaceLevel, parentWindow.ToString());
                }

                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                handler = null;
                thisHandler = new NativeWindowsInstaller.MsiInstallUiHandler(this.OnExternalUi);

                try
                {
                    try
                    {
                        // Same interception as AdvertiseWithScript. A failure here only leaves
                        // handler null, and the install still runs without captured messages.
                        handler = NativeWindowsInstaller.MsiSetExternalUI(thisHandler, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
                        
                        if(Tracer.Enabled){
                            Tracer.Log("Windows Installer messages will be intercepted");
                        }
                    }
                    catch
                    {
                        if(Tracer.Enabled){
                            Tracer.Log("Could not create the callback");
                        }
                    }

                    win2k3Context = null;

                    if(Tracer.Enabled){
                        Tracer.Log("Package to install is '{0}', command line is '{1}'.", this.PackagePath, commandLine);
                    }

                    if(targetUser != null)
                    {
                        if(Tracer.Enabled)
                        {
                            Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        }

                        // Impersonation covers only MsiInstallProduct. The finally below undoes it
                        // even if the install throws.
                        win2k3Context = targetUser.Impersonate();
                    }

                    try
                    {
                        // Cleared before the run, as in AdvertiseWithScript, so only messages from
                        // this install can be reported.
                        this.LastErrorMessage = null;
                        result = NativeWindowsInstaller.MsiInstallProduct(this.PackagePath, commandLine);
                    }
                    finally
                    {
                        if(win2k3Context != null)
                        {
                            win2k3Context.Undo();
                            if(Tracer.Enabled)
                            {
                                Tracer.Log("Impersonation revoked");
                            }
                        }
                        else
                        {
                            if(Tracer.Enabled)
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
                        // ignore errors here, let the original function always work
                        NativeWindowsInstaller.MsiSetExternalUI(handler, MsiInstallLogMode.None, IntPtr.Zero);
                        // Holds the delegate reachable until the previous handler is restored, as
                        // in AdvertiseWithScript.
                        GC.KeepAlive(thisHandler);
                    }
                    catch
                    {
                        if(Tracer.Enabled)
                        {
                            Tracer.Log("Could not revert the callback to the original callback.");
                        }
                    }
                }

                if(Tracer.Enabled)
                {
                    Tracer.Log("Installation finished with code {0}", result);
                }

                if(result != 0)
                {
                    // Check for reboot required here.

                    if(result == 1641 || result == 3010)
                    {
                        if(Tracer.Enabled)
                        {
                            Tracer.Log("The setup requested a reboot to complete");
                        }
                        throw new RebootRequiredException("The installation requested a reboot");
                    }

                    if(Tracer.Enabled)
                    {
                        Tracer.Log("An error occurred during installation");
                    }

                    // When the external UI handler captured an error text during this run, it
                    // becomes the exception message. Otherwise Win32Exception supplies the system
                    // text for the code.
                    if(this.LastErrorMessage == null)
                    {
                        throw new Win32Exception(result);
                    }
                    else
                    {
                        throw new Win32Exception(result, this._lastErrorMessage);
                    }
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            Tracer.LogExit();
        }

        private int OnExternalUi(IntPtr context, uint messageType, string message)
        {
            // Windows Installer packs the message type into the top byte of messageType and flags
            // into the lower bits. Masking with 0xFF000000 keeps only the type, so the FatalExit
            // and Error cases match whatever flags came with them.
            MsiInstallMessage messageTypeValue = (MsiInstallMessage)(ulong)(messageType & 0xFF000000);

            if(Tracer.Enabled)
            {
                Tracer.Log("Windows Installer message {0}", messageTypeValue);
            }

            // An exception must not escape into the native caller of this callback. Anything
            // thrown while recording the message is logged and swallowed.
            try
            {
                switch(messageTypeValue)
                {
                    case MsiInstallMessage.FatalExit:
                        if(Tracer.Enabled){
                            Tracer.Log("An fatal error message was recieved with text '{0}'.", message);
                        }
                        // The last FatalExit or Error message wins. The caller clears
                        // LastErrorMessage before each run and reads it afterwards to build the
                        // exception text.
                        this.LastErrorMessage = message;
                        break;
                    case MsiInstallMessage.Error:
                        if(Tracer.Enabled){
                            Tracer.Log("An error message was recieved with text '{0}'.", message);
                        }
                        this.LastErrorMessage = message;
                        break;
                }
            }
            catch(Exception e)
            {
                if(Tracer.Enabled)
                {
                    Tracer.Log("An exception occurred when processing Windows Installer Messages, exception is {0}.", e.Message);
                }
            }

            // Returning 0 tells the installer the message was not handled, so it carries on with
            // its own processing and internal UI. The handler only records the text and never
            // answers or cancels a message.
            return 0;
        }

        /// <summary>
        /// Builds the semicolon-separated transform list that MsiAdvertiseProduct expects.
        /// </summary>
        private static string CreateTransformsString(System.Collections.Generic.IEnumerable<string> transforms)
        {
            Tracer.LogEntrance();

            string transformValue = null;

            if(transforms != null)
            {
                if(Tracer.Enabled){
                    Tracer.Log("The transforms contains values");
                }

                foreach(string transform in transforms)
                {
                    if(Tracer.Enabled){
                        Tracer.Log("Adding transform '{0}'.", transform);
                    }
                    // Every transform gets a trailing semicolon; for example, {"a.mst","b.mst"}
                    // becomes "a.mst;b.mst;". A null or empty sequence returns null, so no
                    // transforms are passed on.
                    transformValue += transform + ";";
                }
            }

            if(Tracer.Enabled){
                Tracer.Log("Returning '{0}'.", transformValue);
            }

            Tracer.LogExit();
            return transformValue;
        }

        private static void ClosePackageHandle(IntPtr packageHandleToClose)
        {
            NativeWindowsInstaller.MsiCloseHandle(packageHandleToClose);
        }

        /// <summary>
        /// Opens the package, reads one property and closes the handle even if the read throws. The
        /// internal UI is silenced first so that opening the package shows no dialogs.
        /// </summary>
        private string GetPackageProperty(string propertyName)
        {
            IntPtr parentWindow = IntPtr.Zero;

            NativeWindowsInstaller.MsiSetInternalUI(UserInterfaceLevels.None, ref parentWindow);

            // The buffer starts at 255 characters. The MsiGetProperty result is not checked, so a
            // failed or truncated read returns whatever the buffer holds, possibly an empty
            // string.
            int size = 255;
            StringBuilder sb = new StringBuilder(size);

            // Property reads also take the execution mutex, so opening the package never overlaps
            // an install or advertisement started through this class.
            Mutex mutex = new Mutex(false, WindowsInstallerExecutionMutex);

            try
            {
                mutex.WaitOne();
                IntPtr packageHandle = this.GetPackageHandle();
                try
                {
                    NativeWindowsInstaller.MsiGetProperty(packageHandle, propertyName, sb, ref size);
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

            return sb.ToString();
        }

        /// <summary>
        /// The caller owns the returned handle and must close it with ClosePackageHandle. A
        /// non-zero result is thrown as Win32Exception, and no handle is returned.
        /// </summary>
        private IntPtr GetPackageHandle()
        {
            Tracer.LogEntrance();

            IntPtr openPackage;
            int result;

            if(WindowsInstaller.IsEngineVersion2OrLater()){
                // IgnoreMachineStateOption (1) is passed so the package opens for reading without
                // evaluating the machine's installed state. Engines before 2.0 fall back to
                // MsiOpenPackage, which has no such option.
                result = NativeWindowsInstaller.MsiOpenPackageEx(this.PackagePath, IgnoreMachineStateOption, out openPackage);
            }else{
                result = NativeWindowsInstaller.MsiOpenPackage(this.PackagePath, out openPackage);
            }

            if(result != 0)
            {
                Win32Exception error = new Win32Exception(result);
                Tracer.LogExit();
                throw error;
            }
            else
            {
                Tracer.LogExit(openPackage);
                return openPackage;
            }
        }
    }
}
