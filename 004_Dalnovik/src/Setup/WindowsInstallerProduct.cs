using Dalnovik.Diagnostics;
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using System.Threading;


namespace Dalnovik.Setup
{
    /// <summary>
    /// Provides methods for working with an instance of a Windows Installer product
    /// </summary>
    public class WindowsInstallerProduct
    {
        /// <summary>
        /// 259 is ERROR_NO_MORE_ITEMS, the normal end of every Msi enumeration loop here.
        /// </summary>
        private const int NoMoreItems = 259;
        private readonly string productGuid;
        private readonly bool useContextAwareApis;
        private string _lastErrorMessage;
        private WindowsInstallerProductContextInformation productContextInformation;
        /// <summary>
        /// A named system-wide mutex. Every install, uninstall, repair and patch operation in any
        /// process that uses this name runs one at a time.
        /// </summary>
        private const string windowsInstallerExecutionMutex = "dalnoVikWindowsInstallerMutex";

        /// <summary>
        /// The constructor creates the WindowsInstallerProduct with the specified name.
        /// </summary>
        /// <param name="productGuid">Guid for the product.</param>
        public WindowsInstallerProduct(Guid productGuid)
        {
            Tracer.LogEntrance(productGuid);

            // The "B" format gives the braced form "{xxxxxxxx-...}" that the Msi* APIs expect for
            // product codes, and every call below passes this string.
            this.productGuid = productGuid.ToString("B");
            this.useContextAwareApis = false;
            Tracer.LogExit();
        }

        /// <summary>
        /// The constructor creates the WindowsInstallerProduct with the specified name and context under which the product is installed.
        /// </summary>
        /// <param name="windowsInstallerProductContextInformation">Contextual information for the product.</param>
        public WindowsInstallerProduct(WindowsInstallerProductContextInformation windowsInstallerProductContextInformation)
        {
            Tracer.LogEntrance(windowsInstallerProductContextInformation);

            this.productGuid = windowsInstallerProductContextInformation.ProductGuid.ToString("B");
            this.productContextInformation = windowsInstallerProductContextInformation;
            // An empty SID is turned into null because the context-aware APIs treat null as "no
            // specific user" (machine context), while an empty string would be sent as an actual
            // SID value. This mutates the caller's context object.
            if (this.productContextInformation.UserSid == string.Empty)
                this.productContextInformation.UserSid = null;
            // Only this constructor enables the *Ex APIs. Instances built from a bare Guid query
            // the product without any user or context.
            this.useContextAwareApis = true;

            Tracer.LogExit();
        }

        /// <summary>
        /// Written from the installer UI callback and read after the native call returns, so access
        /// is serialized on this instance. The value is never reset, so a message from an earlier
        /// operation on the same instance can be attached to a later failure.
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

        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        public string ProductName
        {
            get
            {
                Tracer.LogEntrance();

                // 255 characters is the assumed upper bound. A longer value makes the call return
                // ERROR_MORE_DATA, which is thrown rather than retried.
                int productInfoLength = 255;
                StringBuilder productInfoBuffer = new StringBuilder(productInfoLength);

                int errorCode;

                if (useContextAwareApis)
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid, this.productContextInformation.InstallContext, "InstalledProductName", productInfoBuffer, ref productInfoLength);
                }
                else
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "InstalledProductName", productInfoBuffer, ref productInfoLength);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Return code from MsiGetProductInfo is {0}.", errorCode));
                }
                if (errorCode != 0)
                {
                    throw new Win32Exception(errorCode);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Name of the product is '{0}'", productInfoBuffer));
                }

                Tracer.LogExit(productInfoBuffer.ToString());
                return productInfoBuffer.ToString();
            }
        }

        /// <summary>
        /// Gets the installation location of the product.
        /// </summary>
        public string InstallPath
        {
            get
            {
                Tracer.LogEntrance();

                int productInfoLength = 255;
                StringBuilder productInfoBuffer = new StringBuilder(productInfoLength);

                int errorCode;

                if (useContextAwareApis)
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid, this.productContextInformation.InstallContext, "InstallLocation", productInfoBuffer, ref productInfoLength);
                }
                else
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "InstallLocation", productInfoBuffer, ref productInfoLength);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Return code from MsiGetProductInfo is {0}.", errorCode));
                }

                if (errorCode != (int)SystemCodes.ERROR_SUCCESS)
                {
                    throw new Win32Exception(errorCode);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("InstallPath for the product is '{0}'", productInfoBuffer));
                }

                Tracer.LogExit(productInfoBuffer.ToString());
                return productInfoBuffer.ToString();
            }
        }

        /// <summary>
        /// Gets the publisher of the product.
        /// </summary>
        public string Manufacturer
        {
            get
            {
                Tracer.LogEntrance();

                int manufacturerLength = 255;
                StringBuilder manufacturerBuffer = new StringBuilder(manufacturerLength);

                int errorCode;

                if (useContextAwareApis)
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid, this.productContextInformation.InstallContext, "Publisher", manufacturerBuffer, ref manufacturerLength);
                }
                else
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "Publisher", manufacturerBuffer, ref manufacturerLength);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Return code from MsiGetProductInfo is {0}.", errorCode));
                }

                if (errorCode != (int)SystemCodes.ERROR_SUCCESS)
                {
                    throw new Win32Exception(errorCode);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Manufacturer of the product is '{0}'", manufacturerBuffer));
                }

                Tracer.LogExit();
                return manufacturerBuffer.ToString();
            }
        }

        /// <summary>
        /// Gets the version of the product.
        /// </summary>
        public string ProductVersion
        {
            get
            {
                Tracer.LogEntrance();

                int versionLength = 255;
                StringBuilder versionBuffer = new StringBuilder(versionLength);

                int errorCode;

                if (useContextAwareApis)
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid, this.productContextInformation.InstallContext, "VersionString", versionBuffer, ref versionLength);
                }
                else
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "VersionString", versionBuffer, ref versionLength);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Return code from MsiGetProductInfo is {0}.", errorCode));
                }

                if (errorCode != (int)SystemCodes.ERROR_SUCCESS)
                {
                    throw new Win32Exception(errorCode);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Product version is '{0}'", versionBuffer));
                }

                Tracer.LogExit();
                return versionBuffer.ToString();
            }
        }

        /// <summary>
        /// Gets the date the product was installed.
        /// </summary>
        /// <remarks>
        /// Returns an empty value if the product isn't installed.
        /// </remarks>
        public string InstallDate
        {
            get
            {
                Tracer.LogEntrance();

                // InstallDate is a short date string, so a 50-character buffer is enough in
                // practice. Any overflow is thrown as a Win32Exception.
                int dateLength = 50;
                StringBuilder dateBuffer = new StringBuilder(dateLength);

                int errorCode;

                if (useContextAwareApis)
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid, this.productContextInformation.InstallContext, "InstallDate", dateBuffer, ref dateLength);
                }
                else
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "InstallDate", dateBuffer, ref dateLength);
                }

                if (errorCode != (int)SystemCodes.ERROR_SUCCESS)
                {
                    throw new Win32Exception(errorCode);
                }

                Tracer.LogExit();
                return dateBuffer.ToString();
            }
        }

        /// <summary>
        /// Gets the last time the product was used.
        /// </summary>
        /// <remarks>
        /// This will be a <b>MinValue</b> (00:00:00 01/01/01) time, if the product was never used, or
        /// doesn't support tracking of usage.
        /// </remarks>
        public DateTime LastUsageDate
        {
            get
            {
                // This starts at DateTime.MinValue, so a product with no features, or none with
                // recorded usage, returns MinValue.
                DateTime lastUsage = new DateTime();

                // Any Win32Exception from the feature enumeration propagates out of this getter.
                foreach (WindowsInstallerProductFeatureInfo featureInfo in GetAllFeatures())
                {
                    if (featureInfo.FeatureLastUsage > lastUsage)
                    {
                        lastUsage = featureInfo.FeatureLastUsage;
                    }
                }

                return lastUsage;
            }
        }

        /// <summary>
        /// Gets the transforms that are applied to the product.
        /// </summary>
        /// <returns>
        /// A string containing the transforms.
        /// </returns>
        /// <remarks>
        /// The transforms that are applied to the product.
        /// If multiple transforms are applied, they are separated with semi-colons. If no transforms have been applied to the product, the
        /// function returns a <c>null</c> reference.
        /// </remarks>
        public string Transforms
        {
            get
            {
                Tracer.LogEntrance();

                int length = 0;
                int errorCode;

                if (useContextAwareApis)
                {
                    // This first call only sizes the buffer and its return code is ignored. An
                    // error here surfaces from the second call instead.
                    NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid, this.productContextInformation.InstallContext, "Transforms", null, ref length);
                }
                else
                {
                    NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "Transforms", null, ref length);
                }
                // The size query reports the length without the terminating null, so one is added
                // to make room for it. For example, a reported length of 20 gives a buffer of 21.
                length += 1;
                StringBuilder transformsBuffer = new StringBuilder(length);
                if (useContextAwareApis)
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid, this.productContextInformation.InstallContext, "Transforms", transformsBuffer, ref length);
                }
                else
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "Transforms", transformsBuffer, ref length);
                }
                // ERROR_UNKNOWN_PROPERTY is the documented "no transforms" outcome and maps to
                // null rather than an exception.
                if (errorCode == (int)SystemCodes.ERROR_UNKNOWN_PROPERTY)
                {
                    Tracer.LogExit();
                    return null;
                }
                else
                {
                    if (errorCode != (int)SystemCodes.ERROR_SUCCESS)
                    {
                        throw new Win32Exception(errorCode);
                    }

                    Tracer.LogExit();
                    return transformsBuffer.ToString();
                }
            }
        }

        /// <summary>
        /// Gets the component path of the component.
        /// </summary>
        /// <param name="componentGuid">Guid of the component</param>
        /// <returns>Path to the component</returns>
        public string GetComponentPath(Guid componentGuid)
        {
            Tracer.LogEntrance();

            // 260 matches MAX_PATH. A longer path yields a state other than Local, which is
            // reported as a not-found component.
            int componentPathLength = 260;
            StringBuilder componentPathBuffer = new StringBuilder(componentPathLength);

            InstallState installState = (InstallState)NativeWindowsInstaller.MsiGetComponentPath(this.productGuid, componentGuid.ToString("B"), componentPathBuffer, ref componentPathLength);
            if (Tracer.Enabled)
            {
                Tracer.Log(String.Format("Return code from MsiGetComponentPath is {0}.", installState));
            }

            // Any state other than Local is treated as missing, including a component that is only
            // advertised or run from source, and the return code is the state rather than an error
            // code.
            if (installState != InstallState.Local)
            {
                throw new Exception(String.Format("Could not find component '{0}'", componentGuid.ToString("B")));
            }

            if (Tracer.Enabled)
            {
                Tracer.Log(String.Format("Name of the product is '{0}'", componentPathBuffer));
            }

            Tracer.LogExit(componentPathBuffer.ToString());
            return componentPathBuffer.ToString();
        }

        /// <summary>
        /// Enumerates related products with a specific upgrade code.
        /// </summary>
        /// <remarks>
        /// If an updated version of a product exist or another version of this product exist, this
        /// function will enumerates those products. This is useful for determining if a product is
        /// installed in an earlier or later version.
        /// </remarks>
        /// <param name="upgradeCode">Upgrade code to search by.</param>
        /// <returns>An enumerator for the related products.</returns>
        public static IEnumerable<Guid> FindRelatedProducts(System.Guid upgradeCode)
        {
            // Guid.ToString() has no braces, so they are added by hand to form the braced upgrade
            // code the API expects.
            string sid = upgradeCode.ToString();
            int index = 0;
            StringBuilder productGuidBuffer = new StringBuilder(64);
            int result;

            while (true)
            {
                // The buffer is cleared each time so a shorter GUID does not keep trailing
                // characters from the previous one.
                productGuidBuffer.Length = 0;
                result = NativeWindowsInstaller.MsiEnumRelatedProducts("{" + sid + "}", /*reserved*/ 0, index, productGuidBuffer);

                if (result == NoMoreItems)
                {
                    break;
                }
                else if (result != 0)
                {
                    throw new Win32Exception(result);
                }

                // This is an iterator, so nothing runs until enumeration starts. Errors throw
                // during enumeration, not at the call.
                yield return new Guid(productGuidBuffer.ToString());

                ++index;
            }
        }

        /// <summary>
        /// Get all of the currently installed Windows Installer packages, for the machine and all users.
        /// </summary>
        /// <returns>
        /// A list of strings, those strings contains the GUID of the Windows Installer packages.
        /// </returns>
        public static List<string> GetAllInstalledApplications()
        {
            Tracer.LogEntrance();

            List<string> separatedProducts = new List<string>();

            StringBuilder productGUIDbuffer = new StringBuilder(100);
            MsiInstallContexts productContext;
            int errorCode;

            int index = 0;
            int result = 0;
            while (true)
            {
                // "s-1-1-0" is the Everyone SID; with MsiInstallContexts.All it enumerates machine
                // products and products of every user. A product installed for several users
                // appears once per context, so the list can hold duplicates.
                errorCode = NativeWindowsInstaller.MsiEnumProductsEx(null, "s-1-1-0", MsiInstallContexts.All, index, productGUIDbuffer, out productContext, null, ref result);
                if (Tracer.Enabled)
                {
                    Tracer.Log("Result from MsiEnumProductsEx is {0}", errorCode);
                }

                if (errorCode == NoMoreItems)
                {
                    // Ok we have enumerated all products. Just exit from the loop.
                    break;
                }
                else if (errorCode != 0)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", errorCode);
                    }
                    throw new Win32Exception(errorCode);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", productGUIDbuffer.ToString(), index);
                }

                separatedProducts.Add(productGUIDbuffer.ToString());

                index++;
            }

            Tracer.LogExit(separatedProducts);

            return separatedProducts;
        }

        /// <summary>
        /// Get all of the currently installed Windows Installer packages for the specified user, or for the Machine.
        /// </summary>
        /// <param name="user">User to return the Windows Installer Packages for, if this value is null, the list will be for the computer and any other user SID's</param>
        /// <returns>
        /// A list of strings, those strings contains the GUID of the Windows Installer packages.
        /// </returns>
        public static List<string> GetAllInstalledApplications(WindowsIdentity user)
        {
            Tracer.LogEntrance();

            List<string> separatedProducts = new List<string>();

            MsiInstallContexts productContext;
            string productContextSid;
            // A null user means machine context only, because the SID must be null when the
            // context is Machine.
            if (user == null)
            {
                productContext = MsiInstallContexts.Machine;
                productContextSid = null;

                if (Tracer.Enabled)
                {
                    Tracer.Log("This is a enumeration for the computer.");
                }
            }
            else
            {
                productContextSid = user.User.Value;
                // For a user, only per-user managed installs are listed; unmanaged per-user
                // products are not included.
                productContext = MsiInstallContexts.UserManaged;

                if (Tracer.Enabled)
                {
                    Tracer.Log("This is a enumeration for the user with the SID '{0}'.", user.User.Value);
                }
            }

            int index = 0;
            StringBuilder productGUIDbuffer = new StringBuilder(100);
            int result = 0;

            MsiInstallContexts enumeratedContext;
            int errorCode;

            while (true)
            {
                errorCode = NativeWindowsInstaller.MsiEnumProductsEx(null, productContextSid, productContext, index, productGUIDbuffer, out enumeratedContext, null, ref result);
                if (Tracer.Enabled)
                {
                    Tracer.Log("Result from MsiEnumProductsEx is {0}", errorCode);
                }

                if (errorCode == NoMoreItems)
                {
                    // Ok we have enumerated all products. Just exit from the loop.
                    break;
                }
                else if (errorCode != 0)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", errorCode);
                    }
                    throw new Win32Exception(errorCode);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", productGUIDbuffer.ToString(), index);
                }

                separatedProducts.Add(productGUIDbuffer.ToString());

                index++;
            }

            Tracer.LogExit(separatedProducts);

            return separatedProducts;
        }

        /// <summary>
        /// Get all of the currently installed Windows Installer packages.
        /// </summary>
        /// <returns>
        /// An array with WindowsInstallerProductContextInformation objects describing the Windows Installer packages, which are installed on the computer and for each user.
        /// </returns>
        /// <remarks>
        /// This method is not necessary if package management and patching is done on the computer itself.
        /// You only need to use this method if you want to have all objects that also exists on any users profile (special HKCU) as well as all machine wide packages.
        /// This information is needed if you want to patch installations or remove patches from packages.
        /// </remarks>
        public static List<WindowsInstallerProductContextInformation> GetAllInstalledApplicationsWithContext()
        {
            Tracer.LogEntrance();

            List<WindowsInstallerProductContextInformation> separatedProductContextualInformation = new List<WindowsInstallerProductContextInformation>();

            int index = 0;
            StringBuilder productGUIDbuffer = new StringBuilder(100);

            while (true)
            {
                // These buffers are recreated on every pass because the API shrinks userSidLength
                // to the length it wrote.
                MsiInstallContexts productContext;
                int userSidLength = 255;
                StringBuilder productContextSidBuffer = new StringBuilder(userSidLength);

                int errorCode = NativeWindowsInstaller.MsiEnumProductsEx(
                    null,
                    "s-1-1-0",
                    MsiInstallContexts.All,
                    index,
                    productGUIDbuffer,
                    out productContext,
                    productContextSidBuffer,
                    ref userSidLength);
                if (Tracer.Enabled)
                {
                    Tracer.Log("Result from MsiEnumProductsEx is {0}", errorCode);
                }

                if (errorCode == NoMoreItems)
                {
                    // Ok we have enumerated all products. Just exit from the loop.
                    break;
                }
                else if (errorCode != 0)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", errorCode);
                    }
                    throw new Win32Exception(errorCode);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", productGUIDbuffer.ToString(), index);
                }

                WindowsInstallerProductContextInformation productContextualInformation = new WindowsInstallerProductContextInformation();
                productContextualInformation.ProductGuid = new Guid(productGUIDbuffer.ToString());
                switch (productContext)
                {
                    case MsiInstallContexts.UserManaged:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("This is a User managed package.");
                        }
                        productContextualInformation.InstallContext = InstallContexts.UserManaged;
                        break;
                    case MsiInstallContexts.UserUnmanaged:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("This is a user unmanaged");
                        }
                        productContextualInformation.InstallContext = InstallContexts.UserUnmanaged;
                        break;
                    // Any context other than the two user ones, including Machine, maps to
                    // InstallContexts.Machine.
                    default:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Context is '{0}'", productContext.ToString());
                        }
                        productContextualInformation.InstallContext = InstallContexts.Machine;

                        break;
                }
                // For machine installs the SID buffer is empty. The context-aware constructor
                // turns that empty string back into null.
                productContextualInformation.UserSid = productContextSidBuffer.ToString();
                separatedProductContextualInformation.Add(productContextualInformation);

                index++;

            }

            Tracer.LogExit();

            return separatedProductContextualInformation;
        }

        /// <summary>
        /// Get the Install State for the Msi Package (Advertised, Local, NotThere)
        /// </summary>
        /// <returns>Returns an InstallState Enum</returns>
        public InstallState InstallState
        {
            get
            {
                Tracer.LogEntrance();
                int productInfoLength = 255;
                StringBuilder productInfoBuffer = new StringBuilder(productInfoLength);

                int errorCode;

                if (useContextAwareApis)
                {
                    errorCode = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, this.productContextInformation.UserSid, this.productContextInformation.InstallContext, "State", productInfoBuffer, ref productInfoLength);
                }
                else
                {
                    // Going with the assumption that a plain product guid is a machine guid, hence the systems of contexts and stuff.
                    errorCode = NativeWindowsInstaller.MsiGetProductInfoEx(this.productGuid, null, InstallContexts.Machine, "State", productInfoBuffer, ref productInfoLength);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Return code from MsiGetProductInfo is {0}.", errorCode));
                }

                if (errorCode != (int)SystemCodes.ERROR_SUCCESS)
                {
                    throw new Win32Exception(errorCode);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log(String.Format("Product info of the product is '{0}'", productInfoBuffer));
                }


                Tracer.LogExit();
                // The "State" property is a numeric string, which is cast directly to the enum. A
                // non-numeric value throws FormatException.
                return (InstallState)(int.Parse(productInfoBuffer.ToString()));
            }
        }

        /// <summary>
        /// Returns a string representation of the WindowsInstallerProduct.
        /// </summary>
        /// <returns>
        /// A string representing the product.
        /// </returns>
        public override string ToString()
        {
            return this.productGuid;
        }

        /// <summary>
        /// Checks if a patch File is applied.
        /// </summary>
        /// <param name="patchGuid">Guid of the patch to check for.</param>
        /// <param name="user">User to check if patch is applied for</param>
        /// <returns>True, if the patch is applied otherwise false.</returns>
        public bool PatchIsApplied(Guid patchGuid, WindowsIdentity user)
        {
            Tracer.LogEntrance();
            string patchGuidString = patchGuid.ToString("B");
            string userSid;
            MsiInstallContexts installContext;
            // A null user checks the machine context; otherwise only the user-managed context of
            // that user is checked.
            if (user == null)
            {
                userSid = null;
                installContext = MsiInstallContexts.Machine;
            }
            else
            {
                userSid = user.User.Value;
                installContext = MsiInstallContexts.UserManaged;
            }
            // The length is 0 with a null buffer, so the call only checks existence. ERROR_SUCCESS
            // means the patch is registered in that context, and ERROR_MORE_DATA is counted as not
            // applied.
            int attributesBufferMaxLength = 0;

            if (Tracer.Enabled)
            {
                Tracer.Log("Checking patch '{0}', in the context of '{1}'.", patchGuidString, installContext.ToString());
            }

            int errorCode = NativeWindowsInstaller.MsiGetPatchInfoEx(
                patchGuidString,
                this.productGuid,
                userSid,
                installContext,
                "State",
                null,
                ref attributesBufferMaxLength);

            if (Tracer.Enabled)
            {
                Tracer.Log("Result from MsiGetPatchInfoEx is '{0}'", errorCode);
            }

            bool patchApplied = false;
            if (errorCode == (int)SystemCodes.ERROR_SUCCESS)
            {
                patchApplied = true;
            }

            Tracer.LogExit();

            return patchApplied;
        }

        /// <summary>
        /// Enumerates all applied patches for the product
        /// </summary>
        /// <returns>An array of strings with the guids of the patches.</returns>
        public string[] GetAllAppliedPatches()
        {
            Tracer.LogEntrance();

            ArrayList patchesReturnValue = new ArrayList();

            if (Tracer.Enabled)
            {
                Tracer.Log("Enumerating patches of product " + this.productGuid);
                
            }

            int guidBufferLength = 100;
            StringBuilder patchGUIDbuffer = new StringBuilder(guidBufferLength);

            // 39 characters holds a braced GUID plus its terminating null.
            StringBuilder patchCode = new StringBuilder(39);

            uint patchEnumerator = 0;

            int errorCode;
            if (this.useContextAwareApis)
            {
                uint patchEnumeratorContext = 0;

                // patchEnumerator is post-incremented inside the condition, so the index moves
                // forward even on the call that ends the loop.
                while ((errorCode = NativeWindowsInstaller.MsiEnumPatchesEx(
                    this.productGuid,
                    "s-1-1-0",
                    (uint)MsiInstallContexts.All,
                    (uint)PatchStates.MSIPATCHSTATE_ALL,
                    patchEnumerator++,
                    patchCode,
                    null,
                    out InstallContexts patchContext,
                    null,
                    ref patchEnumeratorContext)) == (int)SystemCodes.ERROR_SUCCESS || errorCode == (int)SystemCodes.ERROR_MORE_DATA)
                {
                    patchesReturnValue.Add(patchCode.ToString());
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Found patch " + patchCode);
                    }

                    // A fresh buffer per patch keeps the string already added from being affected
                    // by the next call's writes.
                    patchCode = new StringBuilder(39);
                }
            }
            else
            {
                while ((errorCode = NativeWindowsInstaller.MsiEnumPatches(this.productGuid, patchEnumerator++, patchCode, patchGUIDbuffer, ref guidBufferLength)) == (int)SystemCodes.ERROR_SUCCESS || errorCode == (int)SystemCodes.ERROR_MORE_DATA)
                {
                    guidBufferLength = patchGUIDbuffer.Capacity;
                    patchesReturnValue.Add(patchCode.ToString());
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Found patch " + patchCode);
                    }

                    patchCode = new StringBuilder(39);
                }
            }

            // The loop only leaves on an error code, so anything other than ERROR_NO_MORE_ITEMS
            // means the enumeration failed partway and the partial list is discarded.
            if (errorCode != NoMoreItems)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when enumerating the Windows Installer patches, error code is {0}", errorCode);
                }
                throw new Win32Exception(errorCode);
            }

            Tracer.LogExit();

            return (string[])patchesReturnValue.ToArray(typeof(string));
        }

        /// <summary>
        /// Enumerates all features for the product
        /// </summary>
        /// <returns>A list with information about each feature.</returns>
        public List<WindowsInstallerProductFeatureInfo> GetAllFeatures()
        {
            Tracer.LogEntrance();

            if (Tracer.Enabled)
            {
                Tracer.Log("Enumerating features of product " + this.productGuid);
            }

            List<WindowsInstallerProductFeatureInfo> featuresReturnValue = new List<WindowsInstallerProductFeatureInfo>();

            StringBuilder featureForIteration = new StringBuilder(255);
            StringBuilder parentNameForIteration = new StringBuilder(255);


            int iteration = 0;
            int errorCode;
            
            // ERROR_MORE_DATA and ERROR_INSUFFICIENT_BUFFER still enter the body, so a feature
            // name longer than 255 characters is recorded truncated rather than ending the loop.
            while (((errorCode = NativeWindowsInstaller.MsiEnumFeatures(this.productGuid, iteration++, featureForIteration, parentNameForIteration))
                == (int)SystemCodes.ERROR_SUCCESS ||
                errorCode == (int)SystemCodes.ERROR_MORE_DATA ||
                errorCode == (int)SystemCodes.ERROR_INSUFFICIENT_BUFFER))
            {
                // A failure while reading one feature's usage, such as an invalid packed date, is
                // logged and that feature is skipped, so the list may be incomplete without an
                // error.
                try
                {
                    WindowsInstallerProductFeatureInfo featureInfo = new WindowsInstallerProductFeatureInfo();

                    int useCount = 0;
                    int dateUsed = 0;
                    // The return code of MsiGetFeatureUsage is ignored. On failure useCount and
                    // dateUsed stay 0, which reads as never used.
                    NativeWindowsInstaller.MsiGetFeatureUsage(this.productGuid, featureForIteration.ToString(), ref useCount, ref dateUsed);
                    featureInfo.FeatureName = featureForIteration.ToString();
                    featureInfo.FeatureParentName = parentNameForIteration.ToString();
                    featureInfo.FeatureUsageCount = useCount;
                    featureInfo.FeatureLastUsage = ConvertDateBits(dateUsed);

                    featuresReturnValue.Add(featureInfo);

                    featureForIteration = new StringBuilder(255);
                    parentNameForIteration = new StringBuilder(255);
                }
                catch (Exception e)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("An error occurred when enumerating features, error is '{0}'", e.Message);
                    }
                }
            }

            // Same termination rule as the patch loop: only ERROR_NO_MORE_ITEMS is a normal end.
            if (errorCode != NoMoreItems)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An error occurred when enumerating the Windows Installer features, error code is {0}", errorCode);
                }
                throw new Win32Exception(errorCode);
            }

            Tracer.LogExit();

            return featuresReturnValue;
        }

        /// <summary>
        /// Uninstalls the product.
        /// </summary>
        /// <remarks>
        /// This method will not report any status messages to the end user.
        /// </remarks>
        public void Uninstall()
        {
            Tracer.LogEntrance();

            this.Uninstall(null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Uninstalls the product.
        /// </summary>
        /// <remarks>
        /// This method will report any status messages to the end user, with the user interface level specifed.
        /// </remarks>
        /// <param name="userInterfaceLevel">User interface level to use when uninstalling the product.</param>
        public void Uninstall(UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            Uninstall(null, userInterfaceLevel);
            Tracer.LogExit();
        }

        /// <summary>
        /// Uninstalls the product.
        /// </summary>
        /// <remarks>
        /// This method will not report any status messages to the end user.
        /// </remarks>
        /// <param name="targetUser">User to impersonate during uninstallation.</param>
        public void Uninstall(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();

            Uninstall(targetUser, UserInterfaceLevels.None);

            Tracer.LogExit();
        }

        /// <summary>
        /// Uninstalls the product.
        /// </summary>
        /// <remarks>
        /// This method will report any status messages to the end user.
        /// </remarks>
        /// <param name="targetUser">User to impersonate during uninstallation.</param>
        /// <param name="userInterfaceLevel">User interface level to use when uninstalling the product.</param>
        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            Uninstall(targetUser, userInterfaceLevel, IntPtr.Zero, null);
        }

        ///<summary>
        /// Uninstalls the product.
        /// </summary>
        /// <remarks>
        /// This method will report any status messages to the end user.
        /// </remarks>
        /// <param name="targetUser">User to impersonate during uninstallation.</param>
        /// <param name="userInterfaceLevel">User interface level to use when uninstalling the product.</param>
        /// <param name="parentWindow">Parent window handle to use when installing the product. This window will be the owner of status dialogs.</param>
        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow)
        {
            Uninstall(targetUser, userInterfaceLevel, parentWindow, "");
        }

        /// <summary>
        /// Uninstalls the product.
        /// </summary>
        /// <remarks>
        /// This method will report any status messages to the end user.
        /// </remarks>
        /// <param name="targetUser">User to impersonate during uninstallation.</param>
        /// <param name="userInterfaceLevel">User interface level to use when uninstalling the product.</param>
        /// <param name="parentWindow">Parent window handle to use when installing the product. This window will be the owner of status dialogs.</param>
        /// <param name="commandLine">Command Line to use when executing the installation.</param>
        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow, string commandLine)
        {
            Tracer.LogEntrance();
            if (Tracer.Enabled)
            {
                Tracer.Log("Get Windows Installer execution mutex");
            }
            // Mutex is opened or created by name with no initial owner. Other processes using the
            // same name wait here until this operation finishes.
            Mutex windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                // WaitOne sits inside the try, so if it throws, ReleaseMutex in the finally throws
                // as well because the mutex is not owned.
                windowsInstallerMutex.WaitOne();

                if (Tracer.Enabled)
                {
                    Tracer.Log("Uninstalling product '" + this.productGuid + "'");
                }

                int result;

                if (Tracer.Enabled)
                {
                    Tracer.Log("Settings user interface level to '{0}', parent Windows is '{1}'", userInterfaceLevel.ToString(), parentWindow.ToString());
                }
                // MsiSetInternalUI is process-wide and is not restored afterwards, so the chosen
                // level stays in effect for later installer calls in this process.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                NativeWindowsInstaller.MsiInstallUiHandler previousExternalUserInterface = null;
                NativeWindowsInstaller.MsiInstallUiHandler newInstallUIHandler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
                try
                {
                    try
                    {
                        // Only fatal and error messages are routed to OnExternalUi, which is where
                        // lastErrorMessage comes from.
                        previousExternalUserInterface = NativeWindowsInstaller.MsiSetExternalUI(newInstallUIHandler, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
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
                            Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        }
                        // Impersonation starts after the UI setup and is undone in the inner
                        // finally, before the previous handler is restored.
                        impersonationContext = targetUser.Impersonate();
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("User impersonated");
                        }
                    }
                    try
                    {
                        if(commandLine == null)
                        {
                            commandLine = "";
                        }
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Uninstalling using the command line '{0}'", commandLine);
                        }
                        // Minimum level with the Absent state removes the product. The command
                        // line is passed as property settings.
                        result = NativeWindowsInstaller.MsiConfigureProductEx(
                            this.productGuid,
                            InstallLevel.Minimum,
                            InstallState.Absent,
                            commandLine);
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Impersonification revoked");
                            }
                        }
                    }
                }
                finally
                {
                    // revert
                    if (previousExternalUserInterface != null)
                    {
                        // The previous handler is restored if one was returned. If none was set
                        // before, this handler is cleared in the else branch.
                        NativeWindowsInstaller.MsiSetExternalUI(previousExternalUserInterface, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    else
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(null, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    // prevent premature garbage collection
                    GC.KeepAlive(newInstallUIHandler);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Result from MsiConfigureProduct is {0}", result);
                }
                switch (result)
                {
                    case (int)SystemCodes.ERROR_SUCCESS:
                    // ERROR_UNKNOWN_PRODUCT is treated as success, so removing a product that is
                    // not installed does not throw.
                    case (int)SystemCodes.ERROR_UNKNOWN_PRODUCT:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Uninstallation succeeded.");
                        }
                        break;
                    case (int)SystemCodes.ERROR_SUCCESS_REBOOT_REQUIRED:
                    case (int)SystemCodes.ERROR_SUCCESS_REBOOT_INITIATED:
                        // The user has to reboot to complete the uninstall.
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("The uninstallation requested a reboot");
                        }
                        // A reboot request is reported as an exception even though the operation
                        // succeeded, so callers must catch it to tell it apart from failure.
                        throw new RebootRequiredException("The uninstallation requested a reboot");
                    default:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("An error occured with the following error code " + result);
                        }
                        if (lastErrorMessage == null)
                        {
                            throw new Win32Exception(result);
                        }
                        else
                        {
                            throw new Win32Exception(result, lastErrorMessage);
                        }
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Product uninstalled");
                }
            }
            finally
            {
                // The mutex is always released, including when a reboot request or error is thrown
                // from the switch.
                windowsInstallerMutex.ReleaseMutex();
            }

            Tracer.LogExit();
        }

        ///<summary>
        /// Install the WindowsInstallerProduct.
        /// </summary>
        /// <remarks>
        /// This method will report any status messages to the end user.
        /// </remarks>
        /// <param name="targetUser">User to impersonate during installation.</param>
        /// <param name="userInterfaceLevel">User interface level to use when installing.</param>
        /// <param name="parentWindow">Parent window handle to use when installing the product. This window will be the owner of status dialogs.</param>
        /// <param name="commandLine">Command Line to use when executing the installation.</param>
        public void Install(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow, string commandLine)
        {
            Tracer.LogEntrance();

            if (Tracer.Enabled)
            {
                Tracer.Log("Get Windows Installer execution mutex");
            }
            Mutex windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                windowsInstallerMutex.WaitOne();

                if (Tracer.Enabled)
                {
                    Tracer.Log("Installing product '" + this.productGuid + "'");
                }

                int result;

                if (Tracer.Enabled)
                {
                    Tracer.Log("Settings user interface level to '{0}', parent Windows is '{1}'", userInterfaceLevel.ToString(), parentWindow.ToString());
                }
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                NativeWindowsInstaller.MsiInstallUiHandler previousExternalUserInterface = null;
                NativeWindowsInstaller.MsiInstallUiHandler newInstallUIHandler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
                try
                {
                    try
                    {
                        previousExternalUserInterface = NativeWindowsInstaller.MsiSetExternalUI(newInstallUIHandler, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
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
                            Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        }
                        impersonationContext = targetUser.Impersonate();
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("User impersonated");
                        }
                    }
                    try
                    {
                        if (commandLine == null)
                        {
                            commandLine = "";
                        }
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Uninstalling using the command line '{0}'", commandLine);
                        }
                        // Maximum level with the Local state installs every feature locally for a
                        // product that is already registered.
                        result = NativeWindowsInstaller.MsiConfigureProductEx(
                            this.productGuid,
                            InstallLevel.Maximum,
                            InstallState.Local,
                            commandLine);
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Impersonification revoked");
                            }
                        }
                    }
                }
                finally
                {
                    // revert
                    if (previousExternalUserInterface != null)
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(previousExternalUserInterface, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    else
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(null, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    // prevent premature garbage collection
                    GC.KeepAlive(newInstallUIHandler);
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Result from MsiConfigureProduct is {0}", result);
                }
                switch (result)
                {
                    case (int)SystemCodes.ERROR_SUCCESS:
                    // Unknown product is not counted as success here; it falls to the default
                    // branch and throws.
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Uninstallation succeeded.");
                        }
                        break;
                    case (int)SystemCodes.ERROR_SUCCESS_REBOOT_REQUIRED:
                    case (int)SystemCodes.ERROR_SUCCESS_REBOOT_INITIATED:
                        // The user has to reboot to complete the uninstall.
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("The uninstallation requested a reboot");
                        }
                        throw new RebootRequiredException("The uninstallation requested a reboot");
                    default:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("An error occured with the following error code " + result);
                        }
                        if (lastErrorMessage == null)
                        {
                            throw new Win32Exception(result);
                        }
                        else
                        {
                            throw new Win32Exception(result, lastErrorMessage);
                        }
                }

                if (Tracer.Enabled)
                {
                    Tracer.Log("Product uninstalled");
                }
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Repair the WindowsInstallerProduct.
        /// </summary>
        /// <remarks>
        /// This method will not report any status messages to the end user.
        /// </remarks>        
        /// <param name="repairType">Repair type to use.</param>
        public void Reinstall(RepairTypes repairType)
        {
            Tracer.LogEntrance();

            Reinstall(repairType, null, UserInterfaceLevels.None, IntPtr.Zero);

            Tracer.LogExit();
        }

        /// <summary>
        /// Repair the WindowsInstallerProduct.
        /// </summary>
        /// <remarks>
        /// This method will report any status messages to the end user, with the user interface level defined.
        /// </remarks>        
        /// <param name="repairType">Repair type to use.</param>
        /// <param name="userInterfaceLevel">User interface level to use when repairing the product..</param>
        public void Reinstall(RepairTypes repairType, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();

            Reinstall(repairType, null, userInterfaceLevel, IntPtr.Zero);

            Tracer.LogExit();
        }

        /// <summary>
        /// Repair the WindowsInstallerProduct.
        /// </summary>
        /// <remarks>
        /// This method will not report any status messages to the end user.
        /// </remarks>
        /// <param name="repairType">Repair type to use.</param>
        /// <param name="targetUser">User to impersonate during repair.</param>
        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();

            Reinstall(repairType, targetUser, UserInterfaceLevels.None, IntPtr.Zero);

            Tracer.LogExit();
        }

        /// <summary>
        /// Repair the WindowsInstallerProduct.
        /// </summary>
        /// <remarks>
        /// This method will report any status messages to the end user., with the user interface level defined.
        /// </remarks>
        /// <param name="repairType">Repair type to use.</param>
        /// <param name="targetUser">User to impersonate during repair.</param>
        /// <param name="userInterfaceLevel">User interface level to use when repairing the product..</param>
        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            Reinstall(repairType, targetUser, userInterfaceLevel, IntPtr.Zero);
        }

        /// <summary>
        /// Repair the WindowsInstallerProduct.
        /// </summary>
        /// <remarks>
        /// This method will report any status messages to the end user.
        /// </remarks>
        /// <param name="repairType">Repair type to use.</param>
        /// <param name="targetUser">User to impersonate during repair.</param>
        /// <param name="userInterfaceLevel">User interface level to use when repairing the product.</param>
        /// <param name="parentWindow">Parent window handle to use when installing the product. This window will be the owner of status dialogs.</param>
        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow)
        {
            Tracer.LogEntrance();
            if (Tracer.Enabled)
            {
                Tracer.Log("Get Windows Installer execution mutex");
            }
            Mutex windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                windowsInstallerMutex.WaitOne();
                if (Tracer.Enabled)
                {
                    Tracer.Log("Mutex grabbed");
                }

                int result;

                if (Tracer.Enabled)
                {
                    Tracer.Log("Settings user interface level to '{0}', parent Window is '{1}'", userInterfaceLevel.ToString(), parentWindow.ToString());
                }
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                NativeWindowsInstaller.MsiInstallUiHandler previousExternalUserInterface = null;
                NativeWindowsInstaller.MsiInstallUiHandler newInstallUIHandler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
                try
                {
                    try
                    {
                        previousExternalUserInterface = NativeWindowsInstaller.MsiSetExternalUI(newInstallUIHandler, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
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
                            Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        }
                        impersonationContext = targetUser.Impersonate();
                    }
                    try
                    {
                        // The repair is not passed through a command line. Repair behavior comes
                        // entirely from the repairType flags.
                        result = NativeWindowsInstaller.MsiReinstallProduct(this.productGuid, repairType);
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Impersonation revoked");
                            }

                        }
                    }
                }
                finally
                {
                    // revert
                    if (previousExternalUserInterface != null)
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(previousExternalUserInterface, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    else
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(null, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    // prevent premature garbage collection
                    GC.KeepAlive(newInstallUIHandler);
                }
                if (Tracer.Enabled)
                {
                    Tracer.Log("Result from MsiReinstallProduct is {0}", result);
                }
                switch (result)
                {
                    case (int)SystemCodes.ERROR_SUCCESS_REBOOT_REQUIRED:
                    case (int)SystemCodes.ERROR_SUCCESS_REBOOT_INITIATED:
                        // The user has to reboot to complete the install.
                        {
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("The setup requested a reboot to complete");
                            }
                            throw new RebootRequiredException("The repair requested a reboot");
                        }
                    // Reboot codes are checked before success. Any code other than these three
                    // throws, including unknown product.
                    case (int)SystemCodes.ERROR_SUCCESS:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Repair succeeded.");
                        }
                        break;
                    default:
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("An error occurred during installation with the error code '{0}'", result.ToString());
                        }
                        if (lastErrorMessage == null)
                        {
                            throw new Win32Exception(result);
                        }
                        else
                        {
                            throw new Win32Exception(result, lastErrorMessage);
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
        /// Checks if a product is managed.
        /// </summary>
        /// <returns>True, if the product is managed, otherwise false.</returns>
        public bool IsManaged()
        {
            return this.IsManaged(null);
        }

        /// <summary>
        /// Checks if a product is managed.
        /// </summary>
        /// <returns>True, if the product is managed, otherwise false.</returns>
        public bool IsManaged(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            // Check if the product is managed...
            bool productIsManaged;
            WindowsImpersonationContext impersonationContext = null;
            int errorCode;
            try
            {
                if (targetUser != null)
                {
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("User '{0}' will be impersonated", targetUser.Name);
                    }
                    impersonationContext = targetUser.Impersonate();
                }
                // The check runs under the target user's token, so the answer refers to that
                // user's view of the product.
                errorCode = NativeWindowsInstaller.MsiIsProductElevated(this.productGuid, out productIsManaged);
            }
            finally
            {
                if (impersonationContext != null)
                {
                    impersonationContext.Undo();
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Impersonation revoked");
                    }
                }
            }
            if (Tracer.Enabled)
            {
                Tracer.Log("Return value from MsiIsProductElevated is {0}. Product is managed: {1}.", errorCode, productIsManaged.ToString());
            }
            // 1605 is ERROR_UNKNOWN_PRODUCT. An unknown product returns whatever the API left in
            // productIsManaged, not an error.
            if (errorCode != 0 && errorCode != 1605)
            {
                throw new Win32Exception(errorCode);
            }

            Tracer.LogExit();

            return productIsManaged;
        }


        /// <summary>
        /// Clears the Source List for the product.
        /// </summary>
        public void ClearSourceList()
        {
            Tracer.LogEntrance();
            ClearSourceList(null);
            Tracer.LogExit();
        }

        /// <summary>
        /// Clears the Source List.
        /// </summary>
        /// <param name="targetUser">User to impersonate.</param>
        public void ClearSourceList(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();

            string userName;
            if (targetUser == null)
            {
                // An empty user name means the current user. No impersonation happens here; the
                // user is chosen by name.
                userName = "";
            }
            else
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Clearing the information for the user '{0}'", targetUser.Name);
                }
                userName = targetUser.Name;
            }

            int errorCode = NativeWindowsInstaller.MsiSourceListClearAll(
                this.productGuid,
                userName,
                0);

            // 1605 (unknown product) is ignored, so clearing a product that is not registered is
            // not an error.
            if (errorCode != 0 && errorCode != 1605)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Clearing the source list failed with error " + errorCode);
                }
                throw new Win32Exception(errorCode);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Adds a source for network installation.
        /// </summary>
        /// <param name="sourceToAdd">Source to add as network installation point.</param>
        public void AddSource(string sourceToAdd)
        {
            Tracer.LogEntrance();

            this.AddSource(sourceToAdd, null);
            Tracer.LogExit();
        }

        /// <summary>
        /// Adds a source for network installation.
        /// </summary>
        /// <param name="sourceToAdd">Source to add as network installation point.</param>
        /// <param name="targetUser">User to impersonate.</param>
        public void AddSource(string sourceToAdd, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();

            string userName = targetUser == null ? "" : targetUser.Name;
            int errorCode = NativeWindowsInstaller.MsiSourceListAddSource(
                this.productGuid,
                userName,
                0,
                sourceToAdd);

            // Unknown product (1605) is ignored here too, so nothing is added and no exception is
            // raised.
            if (errorCode != 0 && errorCode != 1605)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("Adding the source failed with error " + errorCode);
                }
                throw new Win32Exception(errorCode);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Checks if a product is installed.
        /// </summary>
        /// <returns>True, if the product is installed, otherwise false.</returns>
        public bool IsInstalled()
        {
            return this.IsInstalled(null);
        }

        /// <summary>
        /// Checks if a product is installed.
        /// </summary>
        /// <returns>True, if the product is installed, otherwise false.</returns>
        /// <param name="targetUser">User to impersonate when installing.</param>
        public bool IsInstalled(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance(targetUser);

            int productInfoLen = 255;
            StringBuilder productInfoBuf = new StringBuilder(productInfoLen);
            WindowsImpersonationContext impersonationContext = null;
            int errorCode;
            try
            {
                if (targetUser != null)
                {
                    impersonationContext = targetUser.Impersonate();
                }
                // Always uses the context-free API even when this instance holds context
                // information.
                errorCode = NativeWindowsInstaller.MsiGetProductInfo(this.productGuid, "InstalledProductName", productInfoBuf, ref productInfoLen);
            }
            finally
            {
                if (impersonationContext != null)
                {
                    impersonationContext.Undo();
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("Impersonation revoked");
                    }
                }
            }
            bool installed;
            switch (errorCode)
            {
                case (int)SystemCodes.ERROR_SUCCESS:
                    installed = true;
                    break;
                // ERROR_UNKNOWN_PROPERTY and ERROR_UNKNOWN_PRODUCT mean not installed here.
                case (int)SystemCodes.ERROR_UNKNOWN_PROPERTY:
                case (int)SystemCodes.ERROR_UNKNOWN_PRODUCT:
                    installed = false;
                        break;

                default:
                Win32Exception e = new Win32Exception(errorCode);
                Tracer.LogExit(e);
                throw e;
            }

            Tracer.LogExit(installed);

            return installed;

        }

        /// <summary>
        /// Applies a patch package to this product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to package. This can be the network path, or local path.</param>
        public void ApplyPatch(string pathToPatchPackage)
        {
            this.ApplyPatch(pathToPatchPackage, null, UserInterfaceLevels.None, null);
        }

        /// <summary>
        /// Applies a patch package to this product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to package. This can be the network path, or local path.</param>
        /// <param name="userInterfaceLevel">User interface level to use when installing the patch.</param>
        public void ApplyPatch(string pathToPatchPackage, UserInterfaceLevels userInterfaceLevel)
        {
            this.ApplyPatch(pathToPatchPackage, null, userInterfaceLevel, null);
        }

        /// <summary>
        /// Applies a patch package to this product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to package. This can be the network path, or local path.</param>
        /// <param name="properties">Properties to the MSP install.</param>
        public void ApplyPatch(string pathToPatchPackage, string properties)
        {
            this.ApplyPatch(pathToPatchPackage, null, UserInterfaceLevels.None, properties);
        }

        /// <summary>
        /// Applies a patch package to this product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to package. This can be the network path, or local path.</param>
        /// <param name="targetUser">User to impersonate.</param>
        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser)
        {
            this.ApplyPatch(pathToPatchPackage, targetUser, UserInterfaceLevels.None, null);
        }

        /// <summary>
        /// Applies a patch package to this product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to package. This can be the network path, or local path.</param>
        /// <param name="targetUser">User to impersonate.</param>
        /// <param name="userInterfaceLevel">User interface level to use when installing the patch.</param>
        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            this.ApplyPatch(pathToPatchPackage, targetUser, userInterfaceLevel, null);
        }

        /// <summary>
        /// Applies a patch package to this product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to package. This can be the network path, or local path.</param>
        /// <param name="targetUser">User to impersonate.</param>
        /// <param name="userInterfaceLevel">User interface level to use when installing the patch.</param>
        /// <param name="properties">Properties to the MSP install.</param>
        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, string properties)
        {
            this.ApplyPatch(pathToPatchPackage, targetUser, userInterfaceLevel, properties, IntPtr.Zero);
        }

        /// <summary>
        /// Applies a patch package to this product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to package. This can be the network path, or local path.</param>
        /// <param name="targetUser">User to impersonate.</param>
        /// <param name="userInterfaceLevel">User interface level to use when installing the patch.</param>
        /// <param name="properties">Properties to the MSP install.</param>
        /// <param name="parentWindow">Parent window handle. This will be the owner of any status dialog boxes shown.</param>
        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, string properties, IntPtr parentWindow)
        {
            Tracer.LogEntrance();

            // The version is checked before the mutex is taken, so an unsupported engine fails
            // without waiting.
            if (WindowsInstaller.IsEngineVersion3OrLater() == false)
            {
                throw new WindowsInstallerEngineNotSupportedException(String.Format("Applying patches requires Windows Installer 3.0 or later on the computer, current version is '{0}'.", WindowsInstaller.EngineVersion));
            }

            if (Tracer.Enabled)
            {
                Tracer.Log("Get Windows Installer execution mutex");
            }
            Mutex windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                windowsInstallerMutex.WaitOne();

                if (Tracer.Enabled)
                {
                    Tracer.Log("Mutex grabbed");
                }

                int result;

                if (Tracer.Enabled)
                {
                    Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());
                }
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                NativeWindowsInstaller.MsiInstallUiHandler previousExternalUserInterface = null;
                NativeWindowsInstaller.MsiInstallUiHandler newInstallUIHandler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
                try
                {
                    try
                    {
                        previousExternalUserInterface = NativeWindowsInstaller.MsiSetExternalUI(newInstallUIHandler, MsiInstallLogMode.FatalExit | MsiInstallLogMode.Error, IntPtr.Zero);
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
                            Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        }
                        impersonationContext = targetUser.Impersonate();
                    }
                    try
                    {
                        // pathToPatchPackage can hold several patch paths separated by semicolons;
                        // properties may be null.
                        result = NativeWindowsInstaller.MsiApplyMultiplePatches(pathToPatchPackage, this.productGuid, properties);
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("Return code from MsiApplyMultiplePatches is '{0}'", result);
                        }
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("Impersonation revoked");
                            }
                        }
                    }
                }
                finally
                {
                    // revert
                    if (previousExternalUserInterface != null)
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(previousExternalUserInterface, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    else
                    {
                        NativeWindowsInstaller.MsiSetExternalUI(null, MsiInstallLogMode.None, IntPtr.Zero);
                    }
                    // prevent premature garbage collection
                    GC.KeepAlive(newInstallUIHandler);
                }
                if (Tracer.Enabled)
                {
                    Tracer.Log("Result from MsiReinstallProduct is {0}", result);
                }
                // Only ERROR_SUCCESS passes. A reboot-required result is thrown as
                // RebootRequiredException, as in the other operations.
                if (result != (int)SystemCodes.ERROR_SUCCESS)
                {
                    if (result == (int)SystemCodes.ERROR_SUCCESS_REBOOT_REQUIRED || result == (int)SystemCodes.ERROR_SUCCESS_REBOOT_INITIATED)
                    {
                        if (Tracer.Enabled)
                        {
                            Tracer.Log("The setup requested a reboot to complete");
                        }
                        throw new RebootRequiredException("The patch requested a reboot");
                    }
                    if (Tracer.Enabled)
                    {
                        Tracer.Log("An error occured with the following error code " + result);
                    }
                    if (lastErrorMessage == null)
                    {
                        throw new Win32Exception(result);
                    }
                    else
                    {
                        throw new Win32Exception(result, lastErrorMessage);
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
        /// Decodes the packed usage date from MsiGetFeatureUsage: bits 0-4 are the day, bits 5-8
        /// the month, and the bits above are the years since 1980. For example 0x2A6F gives day 15
        /// (0x6F &amp; 0x1F), month 3 ((0x2A6F &gt;&gt; 5) &amp; 0xF) and year 1980 + 21 = 2001.
        /// </summary>
        private static DateTime ConvertDateBits(int bitsValue)
        {
            // Zero means no recorded usage, and it maps to DateTime.MinValue, which LastUsageDate
            // treats as never used. A nonzero value with a day or month of 0 makes the DateTime
            // constructor throw.
            if (bitsValue != 0)
            {
                int day = (bitsValue & (0x01f));
                // The shift must follow the mask so that the month field lands in the low bits for
                // the next mask.
                bitsValue = bitsValue >> 5;

                int month = (bitsValue & 0xf);
                bitsValue = bitsValue >> 4;

                // After both shifts only the year offset remains, so no mask is applied here.
                int year = bitsValue + 1980;

                return new DateTime(year, month, day);
            }
            else
            {
                return new DateTime();
            }
        }

        private int OnExternalUi(IntPtr context, uint messageType, String message)
        {
            // Only the top byte of the message type carries the message kind, so the mask drops
            // the lower bits before the switch. For example 0x01000000 | flags becomes 0x01000000,
            // which compares equal to the enum value.
            MsiInstallMessage installMessage = (MsiInstallMessage)(messageType & 0xff000000);
            if (Tracer.Enabled)
            {
                Tracer.Log("Windows Installer message {0}", installMessage);
            }
            try
            {
                switch (installMessage)
                {
                    case MsiInstallMessage.FatalExit:
                        {
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("An fatal error message was recieved with text '{0}'.", message);
                            }
                            // The last fatal or error text wins. It is read after the installer
                            // call returns, so an earlier message is overwritten by a later one
                            // within the same operation.
                            this.lastErrorMessage = message;
                        }
                        break;

                    case MsiInstallMessage.Error:
                        {
                            if (Tracer.Enabled)
                            {
                                Tracer.Log("An error message was recieved with text '{0}'.", message);
                            }
                            this.lastErrorMessage = message;
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                if (Tracer.Enabled)
                {
                    Tracer.Log("An exception occurred when processing Windows Installer Messages, exception is {0}.", exc.Message);
                }
            }
            // Returning 0 leaves the message unhandled by this callback, so the installer still
            // applies its own internal UI level to it.
            return 0;
        }
    }

}
