/*
 * Wraps one installed Windows Installer product, held by its braced product code, and reads its
 * registered properties, features and patches through the native Msi* functions. Static helpers
 * list installed and related products. An instance either calls the plain query functions or, when
 * built from context information, the Ex variants that also take a user SID and an install
 * context. Install, Uninstall, Reinstall and ApplyPatch all follow one sequence. They take a named
 * mutex, set the internal UI level, hook an external UI callback and optionally impersonate a
 * user, then call the installer. Afterwards they undo the impersonation, restore the previous
 * handler and release the mutex. Error and fatal-exit texts caught by the callback become the
 * message of the Win32Exception thrown for a failed result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Dalnovik.Diagnostics;

namespace Dalnovik.Setup.Msi
{
    public class WindowsInstallerProduct
    {
        /// <summary>
        /// Code the enumeration functions return once the index passes the last item. Every loop
        /// below treats it as normal termination and any other non-zero code as a failure.
        /// </summary>
        private const int ApiResultNoMoreItems = 259;
        private const int ApiResultOk = 0;
        /// <summary>
        /// Name of the Mutex that each install-type operation waits on. Every instance, and any
        /// process that opens the same name, shares it, so only one of those operations holds it at
        /// a time.
        /// </summary>
        private const string windowsInstallerExecutionMutex = "dalnoVikWindowsInstallerMutex";
        /// <summary>
        /// Product code in the ToString("B") braced form; this string is what every native call in
        /// the class receives.
        /// </summary>
        private readonly string productGuid;
        /// <summary>
        /// Chooses between the plain query calls and the Ex calls that need
        /// productContextInformation. It is false after the Guid constructor and true after the
        /// context constructor.
        /// </summary>
        private readonly bool useContextAwareApis;
        /// <summary>
        /// Backing field for lastErrorMessage. OnExternalUi writes it while an installer call runs,
        /// and the result handling reads it to build the exception text.
        /// </summary>
        private string _lastErrorMessage;
        /// <summary>
        /// Assigned only by the context constructor and read only when useContextAwareApis is true;
        /// after the Guid constructor it stays null.
        /// </summary>
        private WindowsInstallerProductContextInformation productContextInformation;

        /// <summary>
        /// Builds an instance that uses the context-free query functions. Any member that reads
        /// productContextInformation is reached only through the useContextAwareApis branch, so the
        /// null field is never dereferenced from here.
        /// </summary>
        public WindowsInstallerProduct(Guid productGuid)
        {
            Tracer.LogEntrance(productGuid);

            this.productGuid = productGuid.ToString("B");
            this.useContextAwareApis = false;

            Tracer.LogExit();
        }

        public WindowsInstallerProduct(WindowsInstallerProductContextInformation windowsInstallerProductContextInformation)
        {
            Tracer.LogEntrance(windowsInstallerProductContextInformation);

            this.productGuid = windowsInstallerProductContextInformation.ProductGuid.ToString("B");
            this.productContextInformation = windowsInstallerProductContextInformation;

            // An empty UserSid is replaced with null, so the Ex calls never receive an empty SID
            // string. GetAllInstalledApplicationsWithContext stores whatever SID text the
            // enumeration returned, which can be empty for a machine-wide product.
            if (productContextInformation.UserSid == String.Empty)
            {
                productContextInformation.UserSid = null;
            }

            this.useContextAwareApis = true;

            Tracer.LogExit();
        }

        /// <summary>
        /// Both accessors lock on this, so a write from the installer callback and the later read
        /// in the result handling go through the same monitor.
        /// </summary>
        private string lastErrorMessage
        {
            get
            {
                lock (this)
                {
                    return this._lastErrorMessage;
                }
            }

            set
            {
                lock (this)
                {
                    this._lastErrorMessage = value;
                }
            }
        }

        public string ProductName
        {
            get
            {
                Tracer.LogEntrance();

                // The capacity of 255 is also passed as valueLength, which the native call
                // updates. A value that does not fit makes the call return a non-zero code, so it
                // surfaces as a Win32Exception, not as a truncated string. InstallPath,
                // Manufacturer, ProductVersion and InstallState repeat this fixed-buffer pattern.
                int valueLength = 255;
                StringBuilder sb = new StringBuilder(valueLength);
                int result;

                // The context-aware branch adds the SID and install context from
                // productContextInformation; the other branch identifies the product by its code
                // alone.
                if (this.useContextAwareApis)
                {
                    result = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid,
                        this.productContextInformation.InstallContext, "InstalledProductName", sb, ref valueLength);
                }
                else
                {
                    result = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "InstalledProductName", sb, ref valueLength);
                }

                // Any non-zero code, an unknown product included, becomes a Win32Exception
                // carrying that code.
                if (result != ApiResultOk)
                    throw new Win32Exception(result);

                Tracer.LogExit(sb.ToString());
                return sb.ToString();
            }
        }

        public string InstallPath
        {
            get
            {
                Tracer.LogEntrance();

                // Same sequence as ProductName but for the InstallLocation property. The string is
                // returned exactly as the installer stored it, with no trimming and no check that
                // the path exists.
                int valueLength = 255;
                StringBuilder sb = new StringBuilder(valueLength);
                int result;

                if (this.useContextAwareApis)
                {
                    result = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid,
                        this.productContextInformation.InstallContext, "InstallLocation", sb, ref valueLength);
                }
                else
                {
                    result = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "InstallLocation", sb, ref valueLength);
                }

                if (result != ApiResultOk)
                    throw new Win32Exception(result);

                Tracer.LogExit(sb.ToString());
                return sb.ToString();
            }
        }

        public string Manufacturer
        {
            get
            {
                Tracer.LogEntrance();

                // Reads the Publisher property. Unlike ProductName and InstallPath, the value is
                // not passed to the exit trace.
                int valueLength = 255;
                StringBuilder sb = new StringBuilder(valueLength);
                int result;

                if (this.useContextAwareApis)
                {
                    result = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid,
                        this.productContextInformation.InstallContext, "Publisher", sb, ref valueLength);
                }
                else
                {
                    result = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "Publisher", sb, ref valueLength);
                }

                if (result != ApiResultOk)
                    throw new Win32Exception(result);

                Tracer.LogExit();
                return sb.ToString();
            }
        }

        public string ProductVersion
        {
            get
            {
                Tracer.LogEntrance();

                // On any failure in the try block, the exception is traced through LogExit(ex) and
                // rethrown, so callers see the exception and never this empty initial value as a
                // failure marker.
                string version = string.Empty;

                try
                {
                    int valueLength = 255;
                    StringBuilder sb = new StringBuilder(valueLength);
                    int result;
                    if (this.useContextAwareApis)
                    {
                        result = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid,
                            this.productContextInformation.InstallContext, "VersionString", sb, ref valueLength);
                    }
                    else
                    {
                        result = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "VersionString", sb, ref valueLength);
                    }

                    if (result != ApiResultOk)
                        throw new Win32Exception(result);

                    version = sb.ToString();
                }
                catch (System.Exception ex)
                {
                    Tracer.LogExit(ex);
                    throw;
                }

                Tracer.LogExit(version);
                return version;
            }
        }

        public string InstallDate
        {
            get
            {
                Tracer.LogEntrance();

                // Uses a capacity of 50, smaller than the other properties. The value is returned
                // as the raw stored string and is not parsed into a DateTime, unlike the dates in
                // GetAllFeatures.
                int valueLength = 50;
                StringBuilder sb = new StringBuilder(valueLength);
                int result;

                if (this.useContextAwareApis)
                {
                    result = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid,
                        this.productContextInformation.InstallContext, "InstallDate", sb, ref valueLength);
                }
                else
                {
                    result = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "InstallDate", sb, ref valueLength);
                }

                if (result != ApiResultOk)
                    throw new Win32Exception(result);

                Tracer.LogExit();
                return sb.ToString();
            }
        }

        public DateTime LastUsageDate
        {
            get
            {
                // new DateTime() is DateTime.MinValue, and the loop keeps the latest
                // FeatureLastUsage it sees. With no features, or only features whose packed date
                // was zero (ConvertDateBits maps 0 to MinValue), MinValue is returned. Exceptions
                // from GetAllFeatures propagate unchanged.
                DateTime lastUsage = new DateTime();
                foreach (WindowsInstallerProductFeatureInfo info in this.GetAllFeatures())
                {
                    if (info.FeatureLastUsage > lastUsage)
                    {
                        lastUsage = info.FeatureLastUsage;
                    }
                }

                return lastUsage;
            }
        }

        public string Transforms
        {
            get
            {
                Tracer.LogEntrance();

                // First we attempt to create a string containing enough space to hold the value
                // by calling NativeWindowsInstaller.MsiGetProductInfo with a null string. 
                // MsiGetProductInfo fails with '234', but the REF variable
                // returns the length of the property 
                int attributeLength = 0;
                // The return code of this sizing call is not kept; only the length written into
                // attributeLength is used. For example, a stored value of 20 characters leaves
                // attributeLength at 20.
                if (this.useContextAwareApis)
                {
                    NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid,
                        this.productContextInformation.InstallContext, "Transforms", null, ref attributeLength);
                }
                else
                {
                    NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "Transforms", null, ref attributeLength);
                }

                // Argument length is the length of the value's text,
                // and does not include the terminating null character

                // Create a string with enough room to hold the text and the terminating
                // character, we then call MsiGetProductInfo again
                // using this newly created string and pass the length
                StringBuilder attributeValue = new StringBuilder(++attributeLength);
                // attributeLength was pre-incremented when the builder was created, so the
                // capacity and the length passed in both count the terminator. Continuing the
                // example, 20 characters of text give 21.
                int result;
                if (this.useContextAwareApis)
                {
                    result = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid,
                        this.productContextInformation.InstallContext, "Transforms", attributeValue, ref attributeLength);
                }
                else
                {
                    result = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "Transforms", attributeValue, ref attributeLength);
                }

                // This check comes before the generic one, so a product without the property
                // yields null, which callers can tell apart from an empty string.
                if (result == 1608)
                {
                    // MSI DB does not contain the requested property.
                    Tracer.LogExit();
                    return null;
                }
                if (result != ApiResultOk)
                    throw new Win32Exception(result);

                Tracer.LogExit();
                return attributeValue.ToString();
            }
        }

        public string GetComponentPath(Guid componentGuid)
        {
            Tracer.LogEntrance();

            // Uses the plain MsiGetComponentPath even on a context-aware instance. Its return
            // value is an install state, not an error code, and every state except Local ends in a
            // plain Exception naming the component.
            int bufferLength = 260;
            StringBuilder path = new StringBuilder(bufferLength);
            InstallState state = (InstallState)NativeWindowsInstaller.MsiGetComponentPath(this.productGuid, componentGuid.ToString("B"), path, ref bufferLength);

            if (state != InstallState.Local)
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Could not find component '{0}'", componentGuid.ToString("B")));

            Tracer.LogExit(path.ToString());
            return path.ToString();
        }

        /// <summary>
        /// An iterator method: nothing runs, not even LogEntrance, until the caller starts
        /// enumerating. Each MoveNext makes one native call at index enumValue, so exceptions are
        /// raised during enumeration, and enumerating again restarts at index 0.
        /// </summary>
        public static IEnumerable<Guid> FindRelatedProducts(Guid upgradeCode)
        {
            Tracer.LogEntrance(upgradeCode);

            string formattedCode = upgradeCode.ToString("B");

            StringBuilder productCodeBuilder = new StringBuilder(64);
            int enumValue = 0;

            while (true)
            {
                // Zero is passed for the reserved argument. The single builder is reused for every
                // index because its text is parsed into a Guid before the next call overwrites it.
                int result = NativeWindowsInstaller.MsiEnumRelatedProducts(formattedCode, 0, enumValue, productCodeBuilder);

                if (result == ApiResultNoMoreItems)
                {
                    Tracer.LogExit();
                    yield break;
                }

                if (result != 0)
                {
                    throw Tracer.LogExit(new Win32Exception(result));
                }

                // A string that is not in GUID format throws a FormatException here, which stops
                // the enumeration at that point.
                Guid productCode = new Guid(productCodeBuilder.ToString());
                Tracer.Log("Found related product '{0}'", productCode);
                enumValue++;

                yield return productCode;
            }
        }

        /// <summary>
        /// Enumerates every install context for every user, using the "s-1-1-0" user argument that
        /// MsiEnumProductsEx accepts for all users. It returns product code strings in enumeration
        /// order. Any code other than success or end-of-list throws and discards the entries
        /// already collected.
        /// </summary>
        public static List<string> GetAllInstalledApplications()
        {
            Tracer.LogEntrance();

            List<string> products = new List<string>();
            StringBuilder sb = new StringBuilder(100);
            int index = 0, productContext = 0;

            while (true)
            {
                MsiInstallContexts ic;
                // The out context and the SID output are not used here: a null SID buffer is
                // passed, with productContext as the length argument that goes with it.
                Int32 result = NativeWindowsInstaller.MsiEnumProductsEx(null, "s-1-1-0", MsiInstallContexts.All, index, sb, out ic, null, ref productContext);
                if (Tracer.Enabled)
                    Tracer.Log("Result from MsiEnumProductsEx is {0}", result);
                if (result == ApiResultNoMoreItems) break;
                if (result != ApiResultOk)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", result);
                    throw new Win32Exception(result);
                }
                if (Tracer.Enabled)
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", sb.ToString(), index);
                products.Add(sb.ToString());
                index++;
            }

            Tracer.LogExit(products);
            return products;
        }

        public static List<string> GetAllInstalledApplications(WindowsIdentity user)
        {
            Tracer.LogEntrance();

            List<string> products = new List<string>();
            MsiInstallContexts context;
            string userSid;

            // A null user means the machine context with a null SID. Otherwise the user's SID
            // string is used with UserManaged only, so that user's unmanaged per-user installs are
            // not listed by this overload.
            if (user == null)
            {
                context = MsiInstallContexts.Machine;
                userSid = null;
                if (Tracer.Enabled)
                    Tracer.Log("This is a enumeration for the computer.");
            }
            else
            {
                userSid = user.User.Value;
                context = MsiInstallContexts.UserManaged;
                if (Tracer.Enabled)
                    Tracer.Log("This is a enumeration for the user with the SID '{0}'.", user.User.Value);
            }

            int index = 0;
            StringBuilder sb = new StringBuilder(100);
            int productContext = 0;
            while (true)
            {
                MsiInstallContexts ic;
                Int32 result = NativeWindowsInstaller.MsiEnumProductsEx(null, userSid, context, index, sb, out ic, null, ref productContext);
                if (Tracer.Enabled)
                    Tracer.Log("Result from MsiEnumProductsEx is {0}", result);
                if (result == ApiResultNoMoreItems) break;
                if (result != ApiResultOk)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", result);
                    throw new Win32Exception(result);
                }
                if (Tracer.Enabled)
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", sb.ToString(), index);
                products.Add(sb.ToString());
                index++;
            }

            Tracer.LogExit(products);
            return products;
        }

        /// <summary>
        /// Returns one entry for each product the enumeration reports. Because all contexts and all
        /// users are requested, the same product code can appear once for each context or user in
        /// which it is registered.
        /// </summary>
        public static List<WindowsInstallerProductContextInformation> GetAllInstalledApplicationsWithContext()
        {
            Tracer.LogEntrance();
            List<WindowsInstallerProductContextInformation> installedProducts = new List<WindowsInstallerProductContextInformation>();

            int index = 0;
            StringBuilder productStringBuilder = new StringBuilder(100);

            while (true)
            {
                // userSidSize is reset on every pass because the native call overwrites it with
                // the length of the SID it wrote. A new builder of that capacity is created to
                // match.
                int userSidSize = 255;
                StringBuilder userSid = new StringBuilder(userSidSize);
                MsiInstallContexts ic;
                Int32 result = NativeWindowsInstaller.MsiEnumProductsEx(null,
                    "s-1-1-0", MsiInstallContexts.All, index, productStringBuilder, out ic, userSid, ref userSidSize);

                if (Tracer.Enabled)
                    Tracer.Log("Result from MsiEnumProductsEx is {0}", result);

                if (result == ApiResultNoMoreItems)
                    break;

                if (result != ApiResultOk)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", result);
                    throw new Win32Exception(result);
                }

                if (Tracer.Enabled)
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", productStringBuilder.ToString(), index);

                WindowsInstallerProductContextInformation wici = new WindowsInstallerProductContextInformation();
                wici.ProductGuid = new Guid(productStringBuilder.ToString());

                // Maps the native context to InstallContexts. Only the two user contexts are kept
                // as they are; every other value, machine included, becomes
                // InstallContexts.Machine.
                switch (ic)
                {
                    case MsiInstallContexts.UserManaged: if (Tracer.Enabled)
                            Tracer.Log("This is a User managed package.");
                        wici.InstallContext = InstallContexts.UserManaged;
                        break;
                    case MsiInstallContexts.UserUnmanaged: if (Tracer.Enabled)
                            Tracer.Log("This is a user unmanaged");
                        wici.InstallContext = InstallContexts.UserUnmanaged;
                        break;
                    default: if (Tracer.Enabled)
                            Tracer.Log("Context is '{0}'", ic);
                        wici.InstallContext = InstallContexts.Machine;
                        break;
                }

                // The SID is stored as the enumeration returned it. The context constructor later
                // turns an empty value into null.
                wici.UserSid = userSid.ToString();

                installedProducts.Add(wici);
                index++;
            }

            Tracer.LogExit();
            return installedProducts;
        }

        public InstallState InstallState
        {
            get
            {
                Tracer.LogEntrance();

                int valueLength = 255;
                StringBuilder sb = new StringBuilder(valueLength);
                int result;

                // The non-context branch still uses MsiGetProductInfoEx, but fixed to the machine
                // context with a null SID, so a product registered only per user is not found that
                // way and the call's code is thrown.
                if (this.useContextAwareApis)
                {
                    result = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid,
                        this.productContextInformation.InstallContext, "State", sb, ref valueLength);
                }
                else
                {
                    result = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, null, InstallContexts.Machine, "State", sb, ref valueLength);
                }

                if (result != ApiResultOk)
                    throw new Win32Exception(result);

                Tracer.LogExit();
                // The State property arrives as decimal text and is cast to InstallState without
                // range checks; for example, the text "5" becomes (InstallState)5. Non-numeric
                // text throws a FormatException from int.Parse.
                return (InstallState)int.Parse(sb.ToString());
            }
        }

        /// <summary>
        /// Returns the braced product code, the same string passed to the native calls.
        /// </summary>
        public override string ToString()
        {
            return this.productGuid;
        }

        public bool PatchIsApplied(Guid patchGuid, WindowsIdentity user)
        {
            Tracer.LogEntrance();

            string patchGuidString = patchGuid.ToString("B");

            string userSid;
            MsiInstallContexts ic;

            // A null user queries the machine context with a null SID. Otherwise the user's SID is
            // used with the UserManaged context only.
            if (user == null)
            {
                userSid = null;
                ic = MsiInstallContexts.Machine;
            }
            else
            {
                userSid = user.User.Value;
                ic = MsiInstallContexts.UserManaged;
            }

            int valueLength = 0;


            if (Tracer.Enabled)
                Tracer.Log("Checking patch '{0}', in the context of '{1}'.", patchGuidString, ic);

            // The value buffer is null and its length zero, so no state text is read. Only whether
            // the call returns ApiResultOk decides the answer. Every other code yields false, and
            // none is thrown.
            var result = NativeWindowsInstaller.MsiGetPatchInfoEx(patchGuidString, this.productGuid, userSid, ic, "State", null, ref valueLength);

            if (Tracer.Enabled)
                Tracer.Log("Result from MsiGetPatchInfoEx is '{0}'", result);

            bool patchIsApplied = false;

            if (result == ApiResultOk)
            {
                patchIsApplied = true;
            }

            Tracer.LogExit();
            return patchIsApplied;
        }

        public string[] GetAllAppliedPatches()
        {
            Tracer.LogEntrance();

            ArrayList patches = new ArrayList();
            if (Tracer.Enabled)
                Tracer.Log("Enumerating patches of product " + this.productGuid);

            int valueLength = 100;
            StringBuilder sb = new StringBuilder(valueLength);
            // A capacity of 39 holds a braced GUID of 38 characters plus the terminator.
            StringBuilder guid = new StringBuilder(39);

            uint enumIndex = 0;
            int result;

            if (this.useContextAwareApis)
            {
                uint contextIndex = 0;
                InstallContexts ic;

                // The context-aware branch enumerates all users ("s-1-1-0"), the three contexts
                // combined, and every patch state, so the list is not limited to applied patches.
                // enumIndex++ passes the current index and then advances it, and ERROR_MORE_DATA
                // still counts as a found entry.
                while ((result = NativeWindowsInstaller.MsiEnumPatchesEx(
                            this.productGuid, "s-1-1-0",
                            (uint)(MsiInstallContexts.UserManaged | MsiInstallContexts.UserUnmanaged | MsiInstallContexts.Machine),
                            (uint)MsiPatchState.MSIPATCHSTATE_ALL, enumIndex++, guid,
                            null, out ic,
                            null, ref contextIndex)) == ApiResultOk
                       || result == NativeWindowsInstaller.ERROR_MORE_DATA)
                {
                    patches.Add(guid.ToString());
                    if (Tracer.Enabled)
                        Tracer.Log("Found patch " + guid);
                    guid = new StringBuilder(39);
                }
            }
            else
            {
                while ((result = NativeWindowsInstaller.MsiEnumPatches(this.productGuid, enumIndex++, guid, sb, ref valueLength)) == ApiResultOk
                       || result == NativeWindowsInstaller.ERROR_MORE_DATA)
                {
                    // valueLength is reset to the transforms buffer's capacity because the call
                    // replaced it with a length. The transforms text in sb is never read; only the
                    // patch code is kept.
                    valueLength = sb.Capacity;
                    patches.Add(guid.ToString());
                    if (Tracer.Enabled)
                        Tracer.Log("Found patch " + guid);
                    guid = new StringBuilder(39);
                }
            }

            // Both loops stop at the first code other than success or ERROR_MORE_DATA. Only the
            // end-of-list code counts as normal completion; any other code throws and the patches
            // found so far are discarded.
            if (result != ApiResultNoMoreItems)
            {
                if (Tracer.Enabled)
                    Tracer.Log("An error occurred when enumerating the Windows Installer patches, error code is {0}", result);
                throw new Win32Exception(result);
            }

            Tracer.LogExit();
            return (string[])patches.ToArray(typeof(string));
        }

        public List<WindowsInstallerProductFeatureInfo> GetAllFeatures()
        {
            Tracer.LogEntrance();
            if (Tracer.Enabled)
                Tracer.Log("Enumerating features of product " + this.productGuid);

            List<WindowsInstallerProductFeatureInfo> retVal = new List<WindowsInstallerProductFeatureInfo>();

            StringBuilder productNameStringBuilder = new StringBuilder(255);
            StringBuilder productParentName = new StringBuilder(255);

            int index = 0;
            int result;

            // index++ passes the current index and then advances. Besides success and
            // ERROR_MORE_DATA, code 122 also keeps the loop going, so the entry is processed with
            // whatever text the builders hold.
            while ((result = NativeWindowsInstaller.MsiEnumFeatures(productGuid, index++, productNameStringBuilder, productParentName)) == ApiResultOk
                || result == NativeWindowsInstaller.ERROR_MORE_DATA || result == 122)
            {

                try
                {

                    WindowsInstallerProductFeatureInfo info = new WindowsInstallerProductFeatureInfo();
                    int usageCount = 0;
                    int date = 0;
                    // The return code of MsiGetFeatureUsage is not checked. usageCount and date
                    // start at zero, and a zero date becomes DateTime.MinValue in ConvertDateBits.
                    NativeWindowsInstaller.MsiGetFeatureUsage(this.productGuid, productNameStringBuilder.ToString(), ref usageCount, ref date);


                    info.FeatureName = productNameStringBuilder.ToString();
                    info.FeatureParentName = productParentName.ToString();
                    info.FeatureUsageCount = usageCount;
                    info.FeatureLastUsage = ConvertDateBits(date);
                    retVal.Add(info);
                    // The feature and parent builders are replaced only after an entry was added;
                    // when an entry fails, the next enumeration call writes into the same
                    // builders.
                    productNameStringBuilder = new StringBuilder(255);
                    productParentName = new StringBuilder(255);
                }
                catch (Exception ex)
                {
                    // A failure while building one entry, such as ConvertDateBits given a zero day
                    // or month, is traced and that feature is left out. Enumeration then continues
                    // with the next index.
                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred when enumerating features, error is '{0}'", ex.Message);
                }
            }

            // As in GetAllAppliedPatches, only the end-of-list code ends the loop normally;
            // anything else throws and drops the collected features.
            if (result != ApiResultNoMoreItems)
            {
                if (Tracer.Enabled)
                    Tracer.Log("An error occurred when enumerating the Windows Installer features, error code is {0}", result);
                throw new Win32Exception(result);
            }

            Tracer.LogExit();
            return retVal;
        }

        /// <summary>
        /// The short overloads funnel into the full Uninstall. Their defaults are no impersonation,
        /// UserInterfaceLevels.None and a zero parent window. The three-argument form passes a null
        /// command line and the four-argument form an empty one; both reach MsiConfigureProductEx
        /// as an empty string.
        /// </summary>
        public void Uninstall()
        {
            Tracer.LogEntrance();
            Uninstall(null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        public void Uninstall(UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            Uninstall(null, userInterfaceLevel);
            Tracer.LogExit();
        }

        public void Uninstall(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            Uninstall(targetUser, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            Uninstall(targetUser, userInterfaceLevel, IntPtr.Zero, null);
        }

        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow)
        {
            Uninstall(targetUser, userInterfaceLevel, parentWindow, "");
        }

        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow,
            string commandLine)
        {
            Tracer.LogEntrance();

            if (Tracer.Enabled)
                Tracer.Log("Get Windows Installer execution mutex");
            // The mutex is created without initial ownership, and WaitOne blocks with no timeout
            // until it is free. The outer finally releases it on every exit after the wait,
            // including the exceptions thrown for a failed result.
            Mutex windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                windowsInstallerMutex.WaitOne();
                if (Tracer.Enabled)
                    Tracer.Log("Uninstalling product '" + this.productGuid + "'");

                if (Tracer.Enabled)
                    Tracer.Log("Settings user interface level to '{0}', parent Windows is '{1}'", userInterfaceLevel, parentWindow);
                // The UI level is set before the callback is hooked. parentWindow is passed by
                // ref, so the previous window written back lands only in this local copy, and the
                // level is not restored afterwards.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                int result;
                NativeWindowsInstaller.MsiInstallUiHandler oldHandler = null;
                // The delegate is held in a local so that GC.KeepAlive below keeps it reachable
                // while native code holds a pointer to it. Because OnExternalUi is an instance
                // method, captured messages land in this instance's lastErrorMessage.
                NativeWindowsInstaller.MsiInstallUiHandler cbLifeSave = OnExternalUi;

                try
                {
                    // A failure to hook the callback is traced and ignored. The operation still
                    // runs, but a failure then has no captured text and is reported with the
                    // message of the code alone.
                    try
                    {
                        // Sets the Installer's external user interface handler
                        oldHandler = NativeWindowsInstaller.MsiSetExternalUI(cbLifeSave, 
                            MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);

                        if (Tracer.Enabled)
                            Tracer.Log("Windows Installer messages will be intercepted");
                    }
                    catch
                    {
                        // Ignore
                        if (Tracer.Enabled)
                            Tracer.Log("Could not create the callback");
                    }

                    WindowsImpersonationContext impersonationContext = null;

                    try
                    {
                        // Impersonate the user if such information is supplied
                        if (targetUser != null)
                        {
                            if (Tracer.Enabled)
                                Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                            // Impersonation starts only after the mutex and UI setup, and the
                            // inner finally undoes it even if the installer call throws, so the
                            // thread returns to its own identity before the handler is restored.
                            impersonationContext = targetUser.Impersonate();
                            if (Tracer.Enabled)
                                Tracer.Log("User impersonated");
                        }


                        // Begin the uninstallation
                        if (commandLine == null)
                        {
                            // A null command line, as sent by the four-argument overload, becomes
                            // empty here before it is traced and passed on.
                            commandLine = "";
                        }

                        if (Tracer.Enabled)
                            Tracer.Log("Uninstalling using the command line '{0}'", commandLine);
                        // Minimum install level together with the Absent state removes the
                        // product. The command line carries any property settings for the removal.
                        result = NativeWindowsInstaller.MsiConfigureProductEx(this.productGuid, InstallLevel.Minimum, InstallState.Absent,
                            commandLine);
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            if (Tracer.Enabled)
                                Tracer.Log("Impersonification revoked");
                        }
                    }
                }
                finally
                {
                    // Recover the old UI handler
                    NativeWindowsInstaller.MsiSetExternalUI(oldHandler, MsiInstallLogMode.None, IntPtr.Zero);

                    // The previous handler is restored with log mode None even if hooking failed,
                    // in which case oldHandler is null. KeepAlive runs after the restore, so the
                    // delegate stays reachable until the native side no longer points at it.
                    GC.KeepAlive(cbLifeSave);
                }

                // Control the result of the installation
                if (Tracer.Enabled)
                    Tracer.Log("Result from MsiConfigureProduct is {0}", result);

                // Success and an unknown product both count as done, so uninstalling a product
                // that is already gone does not throw.
                switch (result)
                {
                    case 0:
                    case NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT:
                        // ERROR_UNKNOWN_PRODUCT - From observations we should except
                        // this error code.
                        // This occurs quite a lot when a installation is made in 
                        // interactive mode and the uninstall is made in silent
                        if (Tracer.Enabled)
                            Tracer.Log("Uninstallation succeeded.");
                        break;

                    // Both reboot codes come from a removal that completed, yet they are thrown as
                    // RebootRequiredException. A caller that wants to carry on after a pending
                    // reboot needs to catch that type.
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_INITIATED:
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED:
                        // Success but reboot is required
                        if (Tracer.Enabled)
                            Tracer.Log("The uninstallation requested a reboot");
                        throw new RebootRequiredException("The uninstallation requested a reboot");

                    default:
                        if (Tracer.Enabled)
                            Tracer.Log("An error occured with the following error code " + result);

                        // When the callback recorded an error or fatal-exit text, it becomes the
                        // exception message; otherwise Win32Exception builds its message from the
                        // code.
                        if (this.lastErrorMessage == null)
                            throw new Win32Exception(result);

                        throw new Win32Exception(result, this.lastErrorMessage);
                }

                if (Tracer.Enabled)
                    Tracer.Log("Product uninstalled");
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }


            Tracer.LogExit();
        }

        /// <summary>
        /// Runs the same sequence as the full Uninstall: mutex, UI level, callback, impersonation,
        /// restore and release. It has no shorter overloads, and only code 0 counts as success.
        /// </summary>
        public void Install(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow,
            string commandLine)
        {
            Tracer.LogEntrance();

            if (Tracer.Enabled)
                Tracer.Log("Get Windows Installer execution mutex");
            Mutex windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                windowsInstallerMutex.WaitOne();
                if (Tracer.Enabled)
                    Tracer.Log("Installing product '" + this.productGuid + "'");

                if (Tracer.Enabled)
                    Tracer.Log("Settings user interface level to '{0}', parent Windows is '{1}'", userInterfaceLevel, parentWindow);
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                int result;
                NativeWindowsInstaller.MsiInstallUiHandler oldHandler = null;
                NativeWindowsInstaller.MsiInstallUiHandler cbLifeSave = OnExternalUi;

                try
                {
                    try
                    {
                        // Sets the Installer's external user interface handler
                        oldHandler = NativeWindowsInstaller.MsiSetExternalUI(cbLifeSave,
                            MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);

                        if (Tracer.Enabled)
                            Tracer.Log("Windows Installer messages will be intercepted");
                    }
                    catch
                    {
                        // Ignore
                        if (Tracer.Enabled)
                            Tracer.Log("Could not create the callback");
                    }

                    WindowsImpersonationContext impersonationContext = null;

                    try
                    {
                        // Impersonate the user if such information is supplied
                        if (targetUser != null)
                        {
                            if (Tracer.Enabled)
                                Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                            impersonationContext = targetUser.Impersonate();
                            if (Tracer.Enabled)
                                Tracer.Log("User impersonated");
                        }


                        // Begin the installation
                        if (commandLine == null)
                        {
                            commandLine = "";
                        }

                        if (Tracer.Enabled)
                            Tracer.Log("Uninstalling using the command line '{0}'", commandLine);
                        // Maximum install level with the Local state installs every feature to the
                        // local machine. The command line is normalized and passed as in
                        // Uninstall.
                        result = NativeWindowsInstaller.MsiConfigureProductEx(this.productGuid, InstallLevel.Maximum, InstallState.Local,
                            commandLine);
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            if (Tracer.Enabled)
                                Tracer.Log("Impersonification revoked");
                        }
                    }
                }
                finally
                {
                    // Recover the old UI handler
                    NativeWindowsInstaller.MsiSetExternalUI(oldHandler, MsiInstallLogMode.None, IntPtr.Zero);

                    GC.KeepAlive(cbLifeSave);
                }

                // Control the result of the installation
                if (Tracer.Enabled)
                    Tracer.Log("Result from MsiConfigureProduct is {0}", result);

                switch (result)
                {
                    case 0:
                    // 1605 (unknown product) means nothing was installed, so for install it falls
                    // to the default branch and throws.
                        if (Tracer.Enabled)
                            Tracer.Log("Uninstallation succeeded.");
                        break;

                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_INITIATED:
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED:
                        // Success but reboot is required
                        if (Tracer.Enabled)
                            Tracer.Log("The uninstallation requested a reboot");
                        throw new RebootRequiredException("The uninstallation requested a reboot");

                    default:
                        if (Tracer.Enabled)
                            Tracer.Log("An error occured with the following error code " + result);

                        if (this.lastErrorMessage == null)
                            throw new Win32Exception(result);

                        throw new Win32Exception(result, this.lastErrorMessage);
                }

                if (Tracer.Enabled)
                    Tracer.Log("Product uninstalled");
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }


            Tracer.LogExit();
        }

        /// <summary>
        /// These overloads funnel into the four-argument Reinstall. Their defaults are no
        /// impersonation, UserInterfaceLevels.None and a zero parent window.
        /// </summary>
        public void Reinstall(RepairTypes repairType)
        {
            Tracer.LogEntrance();
            Reinstall(repairType, null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        public void Reinstall(RepairTypes repairType, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            Reinstall(repairType, null, userInterfaceLevel);
            Tracer.LogExit();
        }

        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            Reinstall(repairType, targetUser, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            Reinstall(repairType, targetUser, userInterfaceLevel, IntPtr.Zero);
        }

        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel,
            IntPtr parentWindow)
        {
            Tracer.LogEntrance();

            if (Tracer.Enabled)
                Tracer.Log("Get Windows Installer execution mutex");
            Mutex windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                windowsInstallerMutex.WaitOne();
                if (Tracer.Enabled)
                    Tracer.Log("Mutex grabbed");

                if (Tracer.Enabled)
                    Tracer.Log("Settings user interface level to '{0}', parent Window is '{1}'", userInterfaceLevel, parentWindow);
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                int result;
                NativeWindowsInstaller.MsiInstallUiHandler oldHandler = null;
                NativeWindowsInstaller.MsiInstallUiHandler cbLifeSave = OnExternalUi;

                try
                {
                    try
                    {
                        // Sets the Installer's external user interface handler
                        oldHandler = NativeWindowsInstaller.MsiSetExternalUI(cbLifeSave, 
                            MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);

                        if (Tracer.Enabled)
                            Tracer.Log("Windows Installer messages will be intercepted");
                    }
                    catch
                    {
                        // Ignore
                        if (Tracer.Enabled)
                            Tracer.Log("Could not create the callback");
                    }

                    WindowsImpersonationContext impersonationContext = null;

                    try
                    {
                        // Impersonate the user if such information is supplied
                        if (targetUser != null)
                        {
                            if (Tracer.Enabled)
                                Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                            impersonationContext = targetUser.Impersonate();
                        }

                        // The repairType flags go directly to MsiReinstallProduct. No command line
                        // is involved, unlike Install and Uninstall.
                        result = NativeWindowsInstaller.MsiReinstallProduct(this.productGuid, repairType);
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            if (Tracer.Enabled)
                                Tracer.Log("Impersonation revoked");
                        }
                    }
                }
                finally
                {
                    // Recover the old UI handler
                    NativeWindowsInstaller.MsiSetExternalUI(oldHandler, MsiInstallLogMode.None, IntPtr.Zero);

                    GC.KeepAlive(cbLifeSave);
                }

                // Control the result of the repair
                if (Tracer.Enabled)
                    Tracer.Log("Result from MsiReinstallProduct is {0}", result);

                // The reboot codes are checked before success and throw RebootRequiredException.
                // Any other non-zero code, an unknown product included, throws a Win32Exception.
                switch (result)
                {
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_INITIATED:
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED:
                        // Success but reboot is required
                        if (Tracer.Enabled)
                            Tracer.Log("The setup requested a reboot to complete");
                        throw new RebootRequiredException("The repair requested a reboot");

                    case 0:
                        break;

                    default:

                        if (Tracer.Enabled)
                            Tracer.Log("An error occurred during installation with the error code '{0}'", result.ToString());

                        if (this.lastErrorMessage == null)
                            throw new Win32Exception(result);
                        throw new Win32Exception(result, this.lastErrorMessage);
                }
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }


            Tracer.LogExit();
        }

        public bool IsManaged()
        {
            return IsManaged(null);
        }

        /// <summary>
        /// Takes no mutex and hooks no UI. It only impersonates targetUser around
        /// MsiIsProductElevated, so the answer reflects that user's view. An unknown product is
        /// accepted, and isManagedBool is returned as the call left it.
        /// </summary>
        public bool IsManaged(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();

            WindowsImpersonationContext impersonationContext = null;
            bool isManagedBool;
            int returnCode;

            try
            {
                // Impersonate the user if such information is supplied
                if (targetUser != null)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("User '{0}' will be impersonated", targetUser.Name);
                    impersonationContext = targetUser.Impersonate();
                }

                returnCode = NativeWindowsInstaller.MsiIsProductElevated(this.productGuid, out isManagedBool);
            }
            finally
            {
                // Revert the operation
                if (impersonationContext != null)
                {
                    impersonationContext.Undo();
                    if (Tracer.Enabled)
                        Tracer.Log("Impersonation revoked");
                }
            }

            if (Tracer.Enabled)
                Tracer.Log("Return value from MsiIsProductElevated is {0}. Product is managed: {1}.", returnCode, isManagedBool);

            if (!((returnCode == ApiResultOk) || (returnCode == NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT)))
            {
                throw new Win32Exception(returnCode);
            }

            Tracer.LogExit();
            return isManagedBool;
        }

        public void ClearSourceList()
        {
            Tracer.LogEntrance();
            ClearSourceList(null);
            Tracer.LogExit();
        }

        /// <summary>
        /// The user is passed by account name (WindowsIdentity.Name), not by SID, and an empty
        /// string stands for no user. The third argument is 0, and an unknown product is ignored,
        /// so clearing the list of a missing product does nothing.
        /// </summary>
        public void ClearSourceList(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            string targetUserString;

            if (targetUser == null)
            {
                targetUserString = "";
            }
            else
            {
                if (Tracer.Enabled)
                    Tracer.Log("Clearing the information for the user '{0}'", targetUser.Name);
                targetUserString = targetUser.Name;
            }

            int result = NativeWindowsInstaller.MsiSourceListClearAll(this.productGuid, targetUserString, 0);

            if (!((result == ApiResultOk) || (result == NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT)))
            {
                if (Tracer.Enabled)
                    Tracer.Log("Clearing the source list failed with error " + result);
                throw new Win32Exception(result);
            }


            Tracer.LogExit();
        }

        public void AddSource(string sourceToAdd)
        {
            Tracer.LogEntrance();
            AddSource(sourceToAdd, null);
            Tracer.LogExit();
        }

        /// <summary>
        /// Follows the same rules as ClearSourceList: account name or empty string, reserved 0, and
        /// an unknown product tolerated. The source string is passed through unchanged.
        /// </summary>
        public void AddSource(string sourceToAdd, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            string targetUserString = (targetUser == null) ? "" : targetUser.Name;

            int result = NativeWindowsInstaller.MsiSourceListAddSource(this.productGuid, targetUserString, 0, sourceToAdd);

            if (!((result == ApiResultOk) || (result == NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT)))
            {
                if (Tracer.Enabled)
                    Tracer.Log("Adding the source failed with error " + result);
                throw new Win32Exception(result);
            }

            Tracer.LogExit();
        }

        public bool IsInstalled()
        {
            return IsInstalled(null);
        }

        /// <summary>
        /// Always uses the plain MsiGetProductInfo, even on a context-aware instance, and decides
        /// presence by reading InstalledProductName under the target user's identity. Success means
        /// true; an unknown product or 1608 means false; any other code is traced and thrown.
        /// </summary>
        public bool IsInstalled(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance(targetUser);

            int valueLength = 255;
            StringBuilder sb = new StringBuilder(valueLength);
            int result;
            WindowsImpersonationContext wic = null;

            try
            {
                if (targetUser != null)
                {
                    wic = targetUser.Impersonate();
                }

                result = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "InstalledProductName", sb, ref valueLength);
            }
            finally
            {
                if (wic != null)
                {
                    wic.Undo();
                    if (Tracer.Enabled)
                        Tracer.Log("Impersonation revoked");
                }
            }

            bool exists;

            switch (result)
            {
                case ApiResultOk: exists = true;
                    break;
                case NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT:
                case 1608: exists = false;
                    break;
                default:
                    var exception = new Win32Exception(result);
                    Tracer.LogExit(exception);
                    throw exception;
            }

            Tracer.LogExit(exists);
            return exists;
        }

        /// <summary>
        /// These overloads funnel into the full ApplyPatch. Their defaults are no impersonation,
        /// UserInterfaceLevels.None, null properties and a zero parent window.
        /// </summary>
        public void ApplyPatch(string pathToPatchPackage)
        {
            ApplyPatch(pathToPatchPackage, null, UserInterfaceLevels.None, null);
        }

        public void ApplyPatch(string pathToPatchPackage, UserInterfaceLevels userInterfaceLevel)
        {
            ApplyPatch(pathToPatchPackage, null, userInterfaceLevel, null);
        }

        public void ApplyPatch(string pathToPatchPackage, string properties)
        {
            ApplyPatch(pathToPatchPackage, null, UserInterfaceLevels.None, properties);
        }

        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser)
        {
            ApplyPatch(pathToPatchPackage, targetUser, UserInterfaceLevels.None, null);
        }

        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            ApplyPatch(pathToPatchPackage, targetUser, userInterfaceLevel, null);
        }

        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel,
            string properties)
        {
            ApplyPatch(pathToPatchPackage, targetUser, userInterfaceLevel, properties, IntPtr.Zero);
        }

        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel,
            string properties, IntPtr parentWindow)
        {
            Tracer.LogEntrance();

            // The engine version check runs before the mutex, so an unsupported engine throws
            // without waiting on other operations.
            if (!WindowsInstaller.IsEngineVersion3OrLater())
            {
                throw new WindowsInstallerEngineNotSupportedException(string.Format("Applying patches requires Windows Installer 3.0 or later on the computer, current version is '{0}'.", WindowsInstaller.EngineVersion));
            }

            if (Tracer.Enabled)
                Tracer.Log("Get Windows Installer execution mutex");
            Mutex windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                windowsInstallerMutex.WaitOne();
                if (Tracer.Enabled)
                    Tracer.Log("Mutex grabbed");

                if (Tracer.Enabled)
                    Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel);
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                int result;
                NativeWindowsInstaller.MsiInstallUiHandler oldHandler = null;
                NativeWindowsInstaller.MsiInstallUiHandler cbLifeSave = OnExternalUi;

                try
                {
                    try
                    {
                        // Sets the Installer's external user interface handler
                        oldHandler = NativeWindowsInstaller.MsiSetExternalUI(cbLifeSave, 
                            MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);

                        if (Tracer.Enabled)
                            Tracer.Log("Windows Installer messages will be intercepted");
                    }
                    catch
                    {
                        // Ignore
                        if (Tracer.Enabled)
                            Tracer.Log("Could not create the callback");
                    }

                    WindowsImpersonationContext impersonationContext = null;

                    try
                    {
                        // Impersonate the user if such information is supplied
                        if (targetUser != null)
                        {
                            if (Tracer.Enabled)
                                Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                            impersonationContext = targetUser.Impersonate();
                        }

                        // The patch path string and the properties, null allowed, go straight to
                        // MsiApplyMultiplePatches together with this product's code; the string is
                        // not split or validated here.
                        result = NativeWindowsInstaller.MsiApplyMultiplePatches(pathToPatchPackage, this.productGuid, properties);

                        if (Tracer.Enabled) Tracer.Log("Return code from MsiApplyMultiplePatches is '{0}'", result);
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            if (Tracer.Enabled) Tracer.Log("Impersonation revoked");
                        }
                    }
                }
                finally
                {
                    // Recover the old UI handler
                    NativeWindowsInstaller.MsiSetExternalUI(oldHandler, MsiInstallLogMode.None, IntPtr.Zero);

                    GC.KeepAlive(cbLifeSave);
                }

                // Control the result of the patching
                if (Tracer.Enabled)
                    Tracer.Log("Result from MsiReinstallProduct is {0}", result);

                // Any non-zero result throws; the reboot codes 1641 and 3010 as
                // RebootRequiredException, as in the other operations.
                if (result != ApiResultOk)
                {
                    if (result == NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_INITIATED || result == NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED)
                    {
                        if (Tracer.Enabled)
                            Tracer.Log("The setup requested a reboot to complete");
                        throw new RebootRequiredException("The patch requested a reboot");
                    }

                    if (Tracer.Enabled)
                        Tracer.Log("An error occured with the following error code " + result);

                    if (this.lastErrorMessage == null)
                        throw new Win32Exception(result);

                    throw new Win32Exception(result, this.lastErrorMessage);
                }
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }


            Tracer.LogExit();

        }

        /// <summary>
        /// Unpacks a date in which bits 0-4 hold the day, bits 5-8 the month and the remaining bits
        /// the years since 1980. For example, 22639 gives day 15 from the low five bits, month 3
        /// from the next four, and 44 years added to 1980. Zero is treated as no date and returns
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime ConvertDateBits(int bitsValue)
        {
            if (bitsValue == 0)
            {
                return new DateTime();
            }
            else
            {
                int day, month, year;

                day = bitsValue & 31;
                bitsValue = bitsValue >> 5;
                month = bitsValue & 15;
                bitsValue = bitsValue >> 4;
                // The bits left after the two shifts are not masked, so everything above bit 8
                // counts toward the year.
                year = bitsValue + 1980;

                // The DateTime constructor throws ArgumentOutOfRangeException for a zero day or
                // month, a month above 12 or a day past the month's end. GetAllFeatures catches
                // that and skips the feature.
                DateTime retVal = new DateTime(year, month, day);
                return retVal;
            }
        }

        private int OnExternalUi(IntPtr context, uint messageType, string message)
        {
            // The top byte of messageType holds the message kind and the lower bits carry flags,
            // so masking with 0xff000000 lets the switch compare the kind alone.
            MsiInstallMessage messageEnum = (MsiInstallMessage)(0xff000000 & messageType);

            if (Tracer.Enabled)
                Tracer.Log("Windows Installer message {0}", messageEnum);

            try
            {
                switch (messageEnum)
                {
                    case MsiInstallMessage.FatalExit:
                        if (Tracer.Enabled)
                            Tracer.Log("An fatal error message was recieved with text '{0}'.", message);
                        // Each error or fatal-exit message overwrites the previous one, so the
                        // exception built after the operation carries the last such text received.
                        this.lastErrorMessage = message;
                        break;

                    case MsiInstallMessage.Error:
                        if (Tracer.Enabled)
                            Tracer.Log("An error message was recieved with text '{0}'.", message);
                        this.lastErrorMessage = message;
                        break;

                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are traced and not rethrown, so none travels back through the native
                // caller of this callback.
                if (Tracer.Enabled)
                    Tracer.Log("An exception occurred when processing Windows Installer Messages, exception is {0}.", ex.Message);
            }

            // Returning 0 reports the message as not handled, so the installer goes on with its
            // own handling at the internal UI level set earlier.
            return 0;
        }
    }
}
