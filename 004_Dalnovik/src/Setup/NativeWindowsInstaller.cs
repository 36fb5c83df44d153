/*
 * Declares P/Invoke entry points into msi.dll, the Windows Installer API, plus the Win32 result
 * codes that callers compare against. The class holds only static externs and constants.
 * WindowsInstallerConnection, WindowsInstallerCommand and WindowsInstallerDataReader chain the
 * handle-based calls as open database, open view, execute, fetch record, read fields.
 * WindowsInstallerSafeHandle closes each of those handles through MsiCloseHandle. Many
 * string-returning calls share one buffer protocol: the caller passes a StringBuilder and a
 * character count by reference. A buffer that is too small yields ERROR_MORE_DATA with the count
 * updated to the required length, so the call can be repeated with a larger buffer.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dalnovik.Setup
{
    public class NativeWindowsInstaller
    {
        #region Return codes

        /// <summary>
        /// Win32 result codes returned by the functions below. 1641 and 3010 report success along
        /// with a restart that was started or is still needed, so callers should not treat them as
        /// plain failures.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_MORE_DATA = 234;
        public const int ERROR_UNKNOWN_PRODUCT = 1605;
        public const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        public const int ERROR_UNKNOWN_PATCH = 1647;
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        #endregion

        #region PInvoke Signatures

        /// <summary>
        /// Installs from a package path. The command line carries PROPERTY=value settings, and the
        /// int result is one of the codes above.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiInstallProduct(String szPackagePath, String szCommandLine);

        /// <summary>
        /// Sets a product's installed features to the given level and state, identified by product
        /// code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiConfigureProduct(String szProduct, InstallLevel installLevel, InstallState installState);

        /// <summary>
        /// Reads the language of an open product handle, such as the one MsiOpenPackage returns.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetLanguage(IntPtr MSIHANDLE);

        /// <summary>
        /// Opens a package and returns an install handle through hProduct. It is a raw IntPtr, so
        /// the caller must release it with MsiCloseHandle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiOpenPackage(String szPackagePath, out IntPtr hProduct);

        /// <summary>
        /// Releases any MSI handle. WindowsInstallerSafeHandle.ReleaseHandle calls this and treats
        /// a 0 result as success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiCloseHandle(IntPtr hAny);

        /// <summary>
        /// Same as MsiOpenPackage, with an extra options word.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiOpenPackageEx(String szPackagePath, Int32 dwOptions, out IntPtr hProduct);

        /// <summary>
        /// String-persist variant that returns a raw IntPtr handle, unlike MsiOpenDatabaseW below.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiOpenDatabase(String szDatabasePath, String szPersist, out IntPtr phDatabase);

        /// <summary>
        /// Used by WindowsInstallerConnection.Open, which passes 0, the read-only mode. persist is
        /// an int so that predefined open modes can be passed as numbers. The handle comes back as
        /// a WindowsInstallerSafeHandle, so it is closed when that object is disposed or finalized.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern UInt32 MsiOpenDatabaseW(string databasePath, int persist, out WindowsInstallerSafeHandle database);

        /// <summary>
        /// EntryPoint binds to the Unicode export while the managed name drops the suffix.
        /// WindowsInstallerCommand.ExecuteReader passes its query here and keeps the returned view
        /// handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern UInt32 MsiDatabaseOpenView(WindowsInstallerSafeHandle database, String query, out WindowsInstallerSafeHandle view);

        /// <summary>
        /// Runs the prepared view. IntPtr.Zero means no parameter record, which is how
        /// WindowsInstallerDataReader.Read calls it before the first fetch.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern UInt32 MsiViewExecute(WindowsInstallerSafeHandle view, IntPtr parameters);

        /// <summary>
        /// Fetches the next row into a new record handle. A return of 259 marks the end of the
        /// rows, and the reader turns that into false.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern UInt32 MsiViewFetch(WindowsInstallerSafeHandle view, out WindowsInstallerSafeHandle record);

        /// <summary>
        /// Field numbers are 1-based. On entry bufferSize is the buffer size in characters; on
        /// return it holds the string length.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern UInt32 MsiRecordGetString(WindowsInstallerSafeHandle record, UInt32 field, StringBuilder value, ref int bufferSize);

        /// <summary>
        /// Returns the field value itself, not an error code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int MsiRecordGetInteger(WindowsInstallerSafeHandle record, UInt32 field);


        /// <summary>
        /// Reads a property from an install session handle, using the same buffer-count protocol as
        /// MsiRecordGetString.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetProperty(IntPtr hInstall, string szName,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder szValueBuf, ref Int32 pchValueBuf);

        /// <summary>
        /// Sets the built-in UI level for later installs in this process and returns the level that
        /// was in effect before. phWnd passes in and receives the owner window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern UserInterfaceLevels MsiSetInternalUI(UserInterfaceLevels userInterfaceLevel,
            ref IntPtr phWnd);

        /// <summary>
        /// Callback shape for MsiSetExternalUI. A delegate handed to native code must stay
        /// referenced by the caller while it is registered, because the garbage collector does not
        /// track the native pointer.
        /// </summary>
        public delegate int MsiInstallUiHandler(IntPtr context, uint messageType,
            [MarshalAs(UnmanagedType.LPTStr)] string message);

        /// <summary>
        /// Registers the handler for the message types in filter. It returns the previously
        /// registered handler, which can be passed back to restore it.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern MsiInstallUiHandler MsiSetExternalUI(
            [MarshalAs(UnmanagedType.FunctionPtr)] MsiInstallUiHandler handler, MsiInstallLogMode filter,
            IntPtr context);

        /// <summary>
        /// Reads a product property by product code into lpValueBuf, using the grow-and-retry
        /// character count.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            SetLastError = true)]
        public static extern int MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf,
            ref int pcchValueBuf);

        /// <summary>
        /// The dwReinstallMode flags choose what the repair checks and rewrites.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiReinstallProduct(String szProduct, RepairTypes dwReinstallMode);

        /// <summary>
        /// First of two overloads of one export: this one takes the script path as a string and an
        /// unsigned language id.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiAdvertiseProduct(String szPackagePath, String szScriptfilePath,
            String szTransforms, UInt32 lgidLanguage);
        /// <summary>
        /// Takes an Int32 where the script path goes, so a number can be passed instead of a string
        /// pointer. The language id here is signed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiAdvertiseProduct(String szPackagePath,
            Int32 szScriptfilePath, String szTransforms, Int32 lgidLanguage);

        /// <summary>
        /// Processes an advertise script; phRegData is passed as a raw pointer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiAdvertiseScript(String szScriptFile, UInt32 dwFlags, IntPtr phRegData,
            bool fRemoveItems);

        /// <summary>
        /// Returns UInt32, unlike most functions here. fShortcuts and fRemoveItems are marshaled as
        /// Win32 BOOL values.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern UInt32 MsiProcessAdvertiseScript(String szScriptFile, String szIconFolder,
            IntPtr phRegData, bool fShortcuts, bool fRemoveItems);

        /// <summary>
        /// pfElevated tells whether the product is installed elevated. The int result only says
        /// whether the query itself worked.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiIsProductElevated(String szProductCode, out bool pfElevated);

        /// <summary>
        /// Clears the product's source list for the given user.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiSourceListClearAll(String szProduct, String szUserName, UInt32 dwFlags);

        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiSourceListAddSource([MarshalAs(UnmanagedType.LPTStr)] String szProduct,
            [MarshalAs(UnmanagedType.LPTStr)] String szUserName, Int32 dwFlags, [MarshalAs(UnmanagedType.LPTStr)] String szSource); //Flag must be MSISOURCETYPE_NETWORK (1) or MSISOURCETYPE_URL (2)

        /// <summary>
        /// With msihandle 0 the database is opened by szDatabasePath, and a uiUpdateCount above 0
        /// opens it for writing. The summary handle comes back as a raw IntPtr and needs
        /// MsiCloseHandle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetSummaryInformation(Int32 msihandle, String szDatabasePath,
            Int32 uiUpdateCount, ref IntPtr SummaryInfo);

        /// <summary>
        /// puiDataType says which output holds the value: piValue for integers, pftValue for times,
        /// szValueBuf for strings.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiSummaryInfoGetProperty(IntPtr hSummaryInfo, Int32 uiProperty,
            out int puiDataType, out int piValue, out System.Runtime.InteropServices.ComTypes.FILETIME pftValue,
            StringBuilder szValueBuf, ref int pcchValueBuf);

        /// <summary>
        /// Reads a patch attribute into lpValueBuf. It is declared with CharSet.Auto and without
        /// SetLastError, unlike its neighbours.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int MsiGetPatchInfo(string szPatch, string szAttribute, StringBuilder lpValueBuf,
            ref int pcchValueBuf);

        /// <summary>
        /// Adds a source for a product or patch in a given user and context. dwIndex sets its
        /// position in the source list.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiSourceListAddSourceEx(
            [MarshalAs(UnmanagedType.LPTStr)] string szProductCodeOrPatchCode,
            [MarshalAs(UnmanagedType.LPTStr)] string szUserSid,
            MsiInstallContexts dwContext,
            uint dwOptions,
            [MarshalAs(UnmanagedType.LPTStr)] string szSource,
            int dwIndex);

        /// <summary>
        /// MsiGetPatchInfoEx overload taking InstallContexts. The overload further down takes
        /// MsiInstallContexts, and C# picks between them by the enum type of the dwContext
        /// argument.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int MsiGetPatchInfoEx(string szPatchCode, string szProductCode, string szUserSid,
            InstallContexts dwContext, string szProperty, StringBuilder lpValue, ref int pcchValue);

        /// <summary>
        /// Counts the properties in an open summary-information handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiSummaryInfoGetPropertyCount(IntPtr SummaryInfo, ref int PropertyCount);

        /// <summary>
        /// Writes changes made through an updatable summary handle back to the database.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiSummaryInfoPersist(IntPtr SummaryInfo);

        /// <summary>
        /// Removes the patches in szPatchList from a product. There is no SetLastError, so only the
        /// return code reports failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int MsiRemovePatches([MarshalAs(UnmanagedType.LPTStr)] string szPatchList,
            [MarshalAs(UnmanagedType.LPTStr)] string szProductCode, InstallTypes eUninstallType,
            [MarshalAs(UnmanagedType.LPTStr)] string szPropertyList);

        /// <summary>
        /// Like MsiConfigureProduct, with an extra command line of property settings.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiConfigureProductEx(string szProduct, InstallLevel installLevel,
            InstallState installState, string szCommandLine);

        /// <summary>
        /// Returns the product's state directly as an InstallState value, not an error code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern InstallState MsiQueryProductState(string szProduct);

        /// <summary>
        /// Called with index 0, 1, 2 and so on until it stops returning ERROR_SUCCESS. lpProductBuf
        /// must hold 39 characters: a 38-character product code plus the terminator.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        /// <summary>
        /// Enumerates the products sharing an upgrade code, using the same rising-index loop.
        /// reserved is passed as 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int productIndex,
            StringBuilder lpProductBuf);

        /// <summary>
        /// Enumerates the patches on a product by index. The transforms buffer uses the
        /// grow-and-retry count.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiEnumPatches(string szProduct, uint iPatchIndex, StringBuilder lpPatchBuf,
            StringBuilder lpTransformsBuf, ref int pcchTransformsBuf);

        /// <summary>
        /// Patch enumeration across users and contexts. installContext reports the context of each
        /// patch found.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiEnumPatchesEx(string szProductCode, string szUserSid, uint dwContext,
            uint dwFilter, uint dwIndex, StringBuilder szPatchCode, StringBuilder szTargetProductCode,
            out InstallContexts installContext, StringBuilder szTargetUserSid, ref uint pcchTargetUserSid);

        /// <summary>
        /// Product enumeration across users and contexts. pdwInstalledContext and szSid say where
        /// each found product is installed, and pcchSid follows the grow-and-retry count.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiEnumProductsEx(
            [MarshalAs(UnmanagedType.LPTStr)] string szProductCode,
            [MarshalAs(UnmanagedType.LPTStr)] string szUserSid,
            MsiInstallContexts dwContext,
            int dwIndex,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder szInstalledProductCode,
            out MsiInstallContexts pdwInstalledContext,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder szSid,
            ref int pcchSid
            );

        /// <summary>
        /// This overload takes MsiInstallContexts and declares Unicode and SetLastError explicitly.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetPatchInfoEx(
            [MarshalAs(UnmanagedType.LPTStr)] string szPatchCode,
            [MarshalAs(UnmanagedType.LPTStr)] string szProductCode,
            [MarshalAs(UnmanagedType.LPTStr)] string szUserSid,
            MsiInstallContexts dwContext,
            [MarshalAs(UnmanagedType.LPTStr)] string szProperty,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpValue,
            ref int pcchValue);

        /// <summary>
        /// Reads a product property for a given user SID and install context.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetProductInfoEx(
            String szProductCode,
            String szUserSid,
            InstallContexts dwContext,
            String szProperty,
            StringBuilder lpValue,
            ref int pcchValue
            );

        /// <summary>
        /// Enumerates a product's features by index. Each call fills in the feature name and its
        /// parent's name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiEnumFeatures(
            [MarshalAs(UnmanagedType.LPTStr)] String szProductCode,
            int iFeatureIndex,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpFeatureBuf,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpParentBuf
            );

        /// <summary>
        /// Reports a feature's use count. Both trailing parameters are passed by reference and
        /// written by the call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetFeatureUsage(
            [MarshalAs(UnmanagedType.LPTStr)] String szProductCode,
            [MarshalAs(UnmanagedType.LPTStr)] String szFeature,
            ref int pdwUseCount,
            ref int lpParentBuf
            );

        /// <summary>
        /// Resolves where a product's component is installed. The int result is an install state,
        /// not an error code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetComponentPath(
            [MarshalAs(UnmanagedType.LPTStr)] String szProductCode,
            [MarshalAs(UnmanagedType.LPTStr)] String szComponent,
            StringBuilder lpPathBuf,
            ref int pcchBuf
            );

        /// <summary>
        /// Reads the product code, language, version, name and package name from an advertise
        /// script. lpProductBuf39 must hold 39 characters.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetProductInfoFromScript(
            string szScriptFile,
            StringBuilder lpProductBuf39,
            out int plgidLanguage,
            out int pdwVersion,
            StringBuilder lpNameBuf,
            ref int pcchNameBuf,
            StringBuilder lpPackageBuf,
            ref int pcchPackageBuf
            );


        /// <summary>
        /// Applies several patches in one call; szPatchPackages is a semicolon-separated list of
        /// paths. It is internal, so only this assembly calls it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiApplyMultiplePatches(
            [MarshalAs(UnmanagedType.LPTStr)] string szPatchPackages,
            [MarshalAs(UnmanagedType.LPTStr)] string szProductCode,
            [MarshalAs(UnmanagedType.LPTStr)] string szPropertiesList
            );

        /// <summary>
        /// Sets one source-list property for a product or patch in the given user and context. It
        /// is internal.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiSourceListSetInfo(
            [MarshalAs(UnmanagedType.LPTStr)] string szProductCodeOrPatchCode,
            [MarshalAs(UnmanagedType.LPTStr)] string szUserSid,
            MsiInstallContexts dwContext,
            int dwOptions,
            [MarshalAs(UnmanagedType.LPTStr)] string szProperty,
            [MarshalAs(UnmanagedType.LPTStr)] string szValue
            );
        #endregion
        /// <summary>
        /// Private so that no instances exist; every member is static.
        /// </summary>
        private NativeWindowsInstaller()
        {
        }
    }
}
