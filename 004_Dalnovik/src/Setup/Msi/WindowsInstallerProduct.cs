/*
 * Wraps one Windows Installer product code and drives the native installer API through it: getters
 * read product properties, static methods enumerate installed and related products, and instance
 * methods install, uninstall, repair, patch and edit the source list. The constructor used decides
 * the query path: the Guid constructor selects the context-less calls, while the context
 * constructor feeds the stored user SID and install context to the Ex variants. Install,
 * Uninstall, Reinstall and ApplyPatch each take a named mutex, set the internal UI level and hook
 * OnExternalUi, which saves error text into lastErrorMessage. Each then impersonates the target
 * user if one is given and runs the native call, then undoes the impersonation and restores the
 * previous handler. Native result codes become a normal return, a RebootRequiredException or a
 * Win32Exception, and the Win32Exception carries the last captured installer message when there is
 * one.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Dalnovik.Diagnostics;

#endregion

namespace Dalnovik.Setup.Msi
{
    /// <summary>
    /// This class encapsulates one Windows Installer product or patch.
    /// </summary>
    public class WindowsInstallerProduct
    {
        /// <summary>
        /// Result the enumeration calls return once the index runs past the last item. Every
        /// enumeration loop here treats this value as the normal end and any other nonzero code as
        /// a failure.
        /// </summary>
        private const int ApiResultNoMoreItems = 259;
        /// <summary>
        /// Success code compared against in the product enumeration loops. Most other methods
        /// compare against NativeWindowsInstaller.ERROR_SUCCESS instead.
        /// </summary>
        private const int ApiResultOk = 0;

        // The global mutex to avoid several installers starting
        // concurrently, which would fail because they launch the
        // Windows Installer service
        private const string windowsInstallerExecutionMutex = "dalnoVikWindowsInstallerMutex";
        /// <summary>
        /// Product code in the braced "B" form, 38 characters with hyphens and braces. It is passed
        /// as the product code to every native call and returned by ToString.
        /// </summary>
        private readonly string productGuid;
        /// <summary>
        /// Fixed at construction and true only when the context constructor is used. It makes the
        /// property getters call MsiGetProductInfoEx with the stored SID and context, and makes
        /// GetAllAppliedPatches call MsiEnumPatchesEx.
        /// </summary>
        private readonly bool useContextAwareApis;
        /// <summary>
        /// Backing store for lastErrorMessage. Read and write it only through that property so the
        /// lock is always taken.
        /// </summary>
        private string _lastErrorMessage;
        /// <summary>
        /// Set only by the context constructor. Instances built from a bare Guid never read it,
        /// because every read sits behind a true useContextAwareApis.
        /// </summary>
        private WindowsInstallerProductContextInformation productContextInformation;

        /// <summary>
        /// Builds an instance that uses the context-less query calls. No product context is stored,
        /// so the Ex variants are not used except in InstallState.
        /// </summary>
        public WindowsInstallerProduct(Guid productGuid)
        {
            Tracer.LogEntrance(productGuid);
            // Save the guid and expand it to assert we're always working with full GUIDs
            this.productGuid = productGuid.ToString("B");
            // Indicate to use the context-less version of the APIs
            useContextAwareApis = false;

            Tracer.LogExit();
        }

        /// <summary>
        /// Builds an instance bound to one install context and user SID, usually from an entry
        /// returned by GetAllInstalledApplicationsWithContext.
        /// </summary>
        public WindowsInstallerProduct(WindowsInstallerProductContextInformation windowsInstallerProductContextInformation)
        {
            Tracer.LogEntrance(windowsInstallerProductContextInformation);
            // Save the guid and expand it to assert we're always working with full GUIDs
            productGuid = windowsInstallerProductContextInformation.ProductGuid.ToString("B");
            productContextInformation = windowsInstallerProductContextInformation;
            // GetAllInstalledApplicationsWithContext stores the SID buffer text, which can be
            // empty. Turning empty into null means the Ex calls receive a null SID rather than an
            // empty string.
            if (productContextInformation.UserSid == string.Empty)
            {
                productContextInformation.UserSid = null;
            }
            // Indicate to use the context-aware version of the APIs
            useContextAwareApis = true;
            Tracer.LogExit();
        }

        /// <summary>
        /// Holds the text of the latest Error or FatalExit message captured by OnExternalUi, or
        /// null if none has arrived on this instance. The installer callback writes it while the
        /// operation methods read it afterwards, so both sides lock on the instance.
        /// </summary>
        private string lastErrorMessage
        {
            get
            {
                lock (this)
                {
                    return _lastErrorMessage;
                }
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
        /// Gets the product name, e.g. "ACME WidgetWizard v3".
        /// </summary>
        /// <value>The name of the product.</value>
        public string ProductName
        {
            get
            {
                Tracer.LogEntrance();
                // The capacity and buflen start equal, so the native call knows it may write up to
                // 255 characters. A name longer than that gives a nonzero result, and the check
                // below turns it into a Win32Exception.
                var buflen = 255;

                var sb = new StringBuilder(buflen);

                // Context-aware instances name the exact SID and context to read from.
                // Context-less ones let the installer locate the product on its own.
                var res = useContextAwareApis
                              ? NativeWindowsInstaller.MsiGetProductInfoEx(productGuid, productContextInformation.UserSid,
                                                                           productContextInformation.InstallContext,
                                                                           "InstalledProductName", sb, ref buflen)
                              : NativeWindowsInstaller.MsiGetProductInfo(productGuid, "InstalledProductName", sb, ref buflen);

                if (Tracer.Enabled) Tracer.Log(CultureInfo.InvariantCulture, "Return code from MsiGetProductInfo is {0}.", res);

                // Any nonzero code throws, including the one for a product that is not installed.
                // Callers that only want to test presence should use IsInstalled.
                if (res != 0)
                {
                    throw new Win32Exception(res);
                }
                if (Tracer.Enabled)
                {
                    Tracer.Log(CultureInfo.InvariantCulture, "Name of the product is '{0}'", sb);
                }
                Tracer.LogExit(sb.ToString());
                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the folder where the product is installed, e.g. "C:\Program Files\Msi Package\".
        /// </summary>
        /// <value>The install path.</value>
        public string InstallPath
        {
            get
            {
                Tracer.LogEntrance();
                // Same 255-character buffer pattern as ProductName. An install location that is
                // empty in the product registration comes back as an empty string, not as an
                // error.
                var buflen = 255;

                var sb = new StringBuilder(buflen);

                var res = useContextAwareApis
                              ? NativeWindowsInstaller.MsiGetProductInfoEx(productGuid, productContextInformation.UserSid,
                                                                           productContextInformation.InstallContext,
                                                                           "InstallLocation", sb, ref buflen)
                              : NativeWindowsInstaller.MsiGetProductInfo(productGuid, "InstallLocation", sb, ref buflen);

                if (Tracer.Enabled) Tracer.Log(CultureInfo.InvariantCulture, "Return code from MsiGetProductInfo is {0}.", res);

                if (res != 0)
                {
                    throw new Win32Exception(res);
                }
                if (Tracer.Enabled)
                {
                    Tracer.Log(CultureInfo.InvariantCulture, "InstallPath for the product is '{0}'", sb);
                }
                Tracer.LogExit(sb.ToString());
                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the manufacturer, e.g. "ACME Corp.".
        /// </summary>
        /// <value>The manufacturer.</value>
        public string Manufacturer
        {
            get
            {
                Tracer.LogEntrance();
                var buflen = 255;

                var sb = new StringBuilder(buflen);

                // The manufacturer is read from the "Publisher" property.
                var res = useContextAwareApis
                              ? NativeWindowsInstaller.MsiGetProductInfoEx(productGuid, productContextInformation.UserSid,
                                                                           productContextInformation.InstallContext, "Publisher", sb, ref buflen)
                              : NativeWindowsInstaller.MsiGetProductInfo(productGuid, "Publisher", sb, ref buflen);

                if (Tracer.Enabled) Tracer.Log(CultureInfo.InvariantCulture, "Return code from MsiGetProductInfo is {0}.", res);

                if (res != 0)
                {
                    throw new Win32Exception(res);
                }
                if (Tracer.Enabled)
                {
                    Tracer.Log(CultureInfo.InvariantCulture, "Manufacturer of the product is '{0}'", sb);
                }
                // Unlike the other getters, this one logs the exit without the returned value.
                Tracer.LogExit();
                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the product version, e.g. "1.2.3".
        /// </summary>
        /// <value>The product version.</value>
        public string ProductVersion
        {
            get
            {
                Tracer.LogEntrance();
                var toReturn = string.Empty;

                // The try block exists only so a failure can be written to the tracer as the exit
                // record. The bare throw rethrows the same exception with its original stack.
                try
                {
                    var buflen = 255;

                    var sb = new StringBuilder(buflen);

                    var res = useContextAwareApis
                                  ? NativeWindowsInstaller.MsiGetProductInfoEx(productGuid,
                                                                               productContextInformation.UserSid,
                                                                               productContextInformation.InstallContext, "VersionString",
                                                                               sb, ref buflen)
                                  : NativeWindowsInstaller.MsiGetProductInfo(productGuid, "VersionString", sb, ref buflen);

                    if (Tracer.Enabled)
                        Tracer.Log(CultureInfo.InvariantCulture, "Return code from MsiGetProductInfo is {0}.", res);

                    if (res != 0)
                    {
                        throw new Win32Exception(res);
                    }
                    if (Tracer.Enabled)
                    {
                        Tracer.Log(CultureInfo.InvariantCulture, "Product version is '{0}'", sb);
                    }
                    toReturn = sb.ToString();
                }
                catch (Exception ex)
                {
                    Tracer.LogExit(ex);
                    throw;
                }
                Tracer.LogExit(toReturn);
                return toReturn;
            }
        }

        /// <summary>
        /// Gets the install date for the target product.
        /// </summary>
        /// <value>The install date.</value>
        public string InstallDate
        {
            get
            {
                Tracer.LogEntrance();
                // A 50-character buffer is used here rather than 255. This getter skips the
                // result-code trace but throws on a nonzero code like the others.
                var buflen = 50;

                var sb = new StringBuilder(buflen);

                var res = useContextAwareApis
                              ? NativeWindowsInstaller.MsiGetProductInfoEx(productGuid, productContextInformation.UserSid,
                                                                           productContextInformation.InstallContext, "InstallDate", sb, ref buflen)
                              : NativeWindowsInstaller.MsiGetProductInfo(productGuid, "InstallDate", sb, ref buflen);

                if (res != 0)
                {
                    throw new Win32Exception(res);
                }
                Tracer.LogExit();
                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the date of last use.
        /// </summary>
        /// <value>The last usage date.</value>
        public DateTime LastUsageDate
        {
            get
            {
                // Starts at the default DateTime, which is earlier than any real date, so the
                // first used feature replaces it. When there are no features, or none has ever
                // been used, the default value is returned.
                var lastUsage = new DateTime();
                // Find the most recent usage of any features
                foreach (var feature in GetAllFeatures())
                {
                    if (feature.FeatureLastUsage > lastUsage)
                        lastUsage = feature.FeatureLastUsage;
                }
                return lastUsage;
            }
        }

        /// <summary>
        /// Gets the list of the transforms applied to the package.
        /// </summary>
        /// <value>The transforms.</value>
        public string Transforms
        {
            get
            {
                Tracer.LogEntrance();
                // The first call passes a null buffer and a zero length only to learn the needed
                // size. Its return code is ignored, and buflen holds the reported length
                // afterwards.
                var buflen = 0;
                if (useContextAwareApis)
                {
                    NativeWindowsInstaller.MsiGetProductInfoEx(productGuid, productContextInformation.UserSid,
                                                               productContextInformation.InstallContext, "Transforms", null, ref buflen);
                }
                else
                {
                    NativeWindowsInstaller.MsiGetProductInfo(productGuid, "Transforms", null, ref buflen);
                }
                // Now buflen is the len of Transforms, not counting a null terminator
                // So account for the null now
                var sb = new StringBuilder(++buflen);
                // Example: if the first call reported 11 characters, the buffer is created with
                // capacity 12 and buflen 12 is passed, which leaves room for the whole string.
                var res = useContextAwareApis
                              ? NativeWindowsInstaller.MsiGetProductInfoEx(productGuid, productContextInformation.UserSid,
                                                                           productContextInformation.InstallContext, "Transforms", sb, ref buflen)
                              : NativeWindowsInstaller.MsiGetProductInfo(productGuid, "Transforms", sb, ref buflen);

                // This code alone becomes a null result. Every other nonzero code throws below,
                // and success returns the buffer text.
                if (res == 1608)
                {
                    // No transforms were applied.
                    Tracer.LogExit();
                    return null;
                }

                if (res != 0)
                {
                    throw new Win32Exception(res);
                }
                Tracer.LogExit();
                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the full path to a component GUID in a given product.
        /// </summary>
        /// <param name="componentGuid">The component GUID.</param>
        /// <returns></returns>
        public string GetComponentPath(Guid componentGuid)
        {
            Tracer.LogEntrance();
            // The buffer starts at MAX_PATH characters, and pathLen tells the call that size.
            var pathLen = NativeWindowsInstaller.MAX_PATH;

            var sb = new StringBuilder(pathLen);
            // The return value is an install state, not an error code, hence the cast. The
            // context-less call is used even on instances built with a context.
            var res = (InstallState) NativeWindowsInstaller.MsiGetComponentPath(productGuid, componentGuid.ToString("B"), sb,
                                                                                ref pathLen);

            if (Tracer.Enabled) Tracer.Log(CultureInfo.InvariantCulture, "Return code from MsiGetComponentPath is {0}.", res);

            // Only the Local state yields a path. Any other state throws a plain Exception naming
            // the braced component GUID.
            if (res != InstallState.Local)
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Could not find component '{0}'", componentGuid.ToString("B")));
            }
            if (Tracer.Enabled)
            {
                // The trace text says "Name of the product" but logs the component path just
                // found.
                Tracer.Log(CultureInfo.InvariantCulture, "Name of the product is '{0}'", sb);
            }
            Tracer.LogExit(sb.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Determines if any installed products contain the given Upgrade Code. This will find all products with the given Upgrade Code.
        /// </summary>
        /// <param name="upgradeCode">The Upgrade Code.</param>
        /// <returns>The product GUID's that are installed that use the given Upgrade Code.</returns>
        public static IEnumerable<Guid> FindRelatedProducts(Guid upgradeCode)
        {
            // This is an iterator, so nothing here runs until the caller starts enumerating. Both
            // the entrance log and any Win32Exception therefore appear during the caller's
            // foreach, not at the call itself.
            Tracer.LogEntrance(upgradeCode);
            var szUpgradeCode = upgradeCode.ToString("B");

            // A 64-character buffer holds the 38-character braced product code plus terminator.
            // The same buffer is reused, and each call overwrites it.
            var relatedProduct = new StringBuilder(64);
            // The index starts at 0 and rises by one per item until the call reports no more
            // items. Example: with two related products, indices 0 and 1 yield codes and index 2
            // ends the loop.
            for (var index = 0;; index++)
            {
                var error = NativeWindowsInstaller.MsiEnumRelatedProducts(szUpgradeCode, 0, index, relatedProduct);
                if (error == ApiResultNoMoreItems)
                {
                    Tracer.LogExit();
                    break;
                }
                // Any code other than success and the end-of-items value stops enumeration with a
                // Win32Exception. Items already yielded stay with the caller.
                if (error != NativeWindowsInstaller.ERROR_SUCCESS)
                {
                    throw Tracer.LogExit(new Win32Exception(error));
                }
                Guid resultGuid;
                // The buffer holds braced text that the Guid constructor parses. Text that does
                // not parse throws FormatException during enumeration.
                resultGuid = new Guid(relatedProduct.ToString());
                Tracer.Log("Found related product '{0}'", resultGuid);
                yield return resultGuid;
            }
        }

        /// <summary>
        /// Gets all installed iwndows installer packages
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllInstalledApplications()
        {
            Tracer.LogEntrance();
            var guids = new List<string>();
            // Buffer probably large enough to hold any GUID in brackets
            var sb = new StringBuilder(100);

            var i = 0;
            // Passed by reference in the SID-length position together with a null SID buffer, so
            // no SID text is requested, only product codes.
            var installContext = 0;
            while (true)
            {
                MsiInstallContexts installContexts;
                // "s-1-1-0" is the well-known SID for all users. Combined with the All context,
                // the call covers the machine and every user's installs.
                var res = NativeWindowsInstaller.MsiEnumProductsEx(null, "s-1-1-0", MsiInstallContexts.All, i, sb, out installContexts, null,
                                                                   ref installContext);
                if (Tracer.Enabled) Tracer.Log("Result from MsiEnumProductsEx is {0}", res);
                // Example: with three products, indices 0, 1 and 2 return success and index 3
                // returns the end-of-items code, giving a list of three.
                if (res == ApiResultNoMoreItems)
                {
                    break;
                }
                if (res != ApiResultOk)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", res);
                    throw new Win32Exception(res);
                }
                if (Tracer.Enabled)
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", sb.ToString(), i);
                // Entries are the raw braced text from the buffer. One product code can appear
                // more than once when it is installed in several contexts or for several users.
                guids.Add(sb.ToString());
                i++;
            }
            Tracer.LogExit(guids);
            return guids;
        }

        /// <summary>
        /// Gets all installed iwndows installer packages
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllInstalledApplications(WindowsIdentity user)
        {
            Tracer.LogEntrance();
            var guids = new List<string>();
            string sid;
            MsiInstallContexts ctx;
            // A null user means the machine context with a null SID. Otherwise only that user's
            // user-managed context is searched, so the two branches never overlap.
            if (user == null)
            {
                ctx = MsiInstallContexts.Machine;
                sid = null;
                if (Tracer.Enabled)
                    Tracer.Log("This is a enumeration for the computer.");
            }
            else
            {
                // WindowsIdentity.User is the account's SecurityIdentifier, and Value is its
                // string form, which the native call takes as the SID.
                sid = user.User.Value;
                ctx = MsiInstallContexts.UserManaged;
                if (Tracer.Enabled)
                    Tracer.Log("This is a enumeration for the user with the SID '{0}'.", user.User.Value);
            }
            // Buffer probably large enough to hold any GUID in brackets
            var i = 0;
            var sb = new StringBuilder(100);
            var installContext = 0;
            while (true)
            {
                MsiInstallContexts installContexts;
                // Same loop as the other overload: a null SID buffer with zero length, and the
                // index rising from 0 until the end-of-items code.
                var res = NativeWindowsInstaller.MsiEnumProductsEx(null, sid, ctx, i, sb, out installContexts, null, ref installContext);
                if (Tracer.Enabled) Tracer.Log("Result from MsiEnumProductsEx is {0}", res);
                if (res == ApiResultNoMoreItems)
                {
                    break;
                }
                if (res != ApiResultOk)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", res);
                    throw new Win32Exception(res);
                }
                if (Tracer.Enabled)
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", sb.ToString(), i);
                guids.Add(sb.ToString());

                i++;
            }
            Tracer.LogExit(guids);
            return guids;
        }

        /// <summary>
        /// Gets all installed iwndows installer packages
        /// </summary>
        /// <returns></returns>
        public static List<WindowsInstallerProductContextInformation> GetAllInstalledApplicationsWithContext()
        {
            Tracer.LogEntrance();
            var contextInformation = new List<WindowsInstallerProductContextInformation>();

            // Buffer probably large enough to hold any GUID in brackets
            var i = 0;
            var sb = new StringBuilder(100);
            while (true)
            {
                MsiInstallContexts installContexts;
                // The length and the buffer are recreated on every pass because the call writes
                // the actual SID length back into sidLength. Reused, a short SID from one product
                // would cap the space offered for the next.
                var sidLength = 255;
                var sidName = new StringBuilder(sidLength);
                // Enumerates all users and all contexts and also asks for each product's SID and
                // its actual install context.
                var res = NativeWindowsInstaller.MsiEnumProductsEx(null, "s-1-1-0", MsiInstallContexts.All, i, sb, out installContexts, sidName, ref sidLength);
                if (Tracer.Enabled) Tracer.Log("Result from MsiEnumProductsEx is {0}", res);
                if (res == ApiResultNoMoreItems)
                {
                    break;
                }
                if (res != ApiResultOk)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred when enumerating the Windows Installer products, error code is {0}", res);
                    throw new Win32Exception(res);
                }
                if (Tracer.Enabled)
                    Tracer.Log("Found product with name {0}, enumerator value is {1}", sb.ToString(), i);
                var context = new WindowsInstallerProductContextInformation();
                // The braced product code text is parsed into a Guid. Text that does not parse
                // throws FormatException and ends the whole enumeration.
                context.ProductGuid = new Guid(sb.ToString());
                // Translates the enumeration's MsiInstallContexts value into the InstallContexts
                // value the Ex query calls take.
                switch (installContexts)
                {
                    case MsiInstallContexts.UserManaged:
                        if (Tracer.Enabled)
                            Tracer.Log("This is a User managed package.");
                        context.InstallContext = InstallContexts.UserManaged;
                        break;

                    case MsiInstallContexts.UserUnmanaged:
                        if (Tracer.Enabled)
                            Tracer.Log("This is a user unmanaged");
                        context.InstallContext = InstallContexts.UserUnmanaged;
                        break;

                    // The default branch covers the machine context and any other value the call
                    // reports, so every entry gets a context.
                    default:
                        if (Tracer.Enabled)
                            Tracer.Log("Context is '{0}'", installContexts.ToString());
                        context.InstallContext = InstallContexts.Machine;
                        break;
                }
                // The stored SID text can be empty. The context constructor converts that to null
                // before any Ex call uses it.
                context.UserSid = sidName.ToString();
                contextInformation.Add(context);
                i++;
            }
            Tracer.LogExit();
            return contextInformation;
        }

        /// <summary>
        /// Gets State of the product.
        /// </summary>
        /// <value>The installed state.</value>
        public InstallState InstallState
        {
            get
            {
                Tracer.LogEntrance();
                // The "State" property is read as text into a 255-character buffer and parsed
                // after the error check.
                var buflen = 255;

                var sb = new StringBuilder(buflen);
                int res;
                if (useContextAwareApis)
                {
                    res = NativeWindowsInstaller.MsiGetProductInfoEx(productGuid, productContextInformation.UserSid,
                                                                     productContextInformation.InstallContext, "State", sb, ref buflen);
                }
                else
                {
                    // Context-less instances still use the Ex call here, with a null SID and the
                    // machine context, so a product installed only per user is not found through
                    // this path.
                    res = NativeWindowsInstaller.MsiGetProductInfoEx(productGuid, null, InstallContexts.Machine, "State", sb, ref buflen);
                }
                if (Tracer.Enabled) Tracer.Log(CultureInfo.InvariantCulture, "Return code from MsiGetProductInfo is {0}.", res);

                if (res != 0)
                {
                    throw new Win32Exception(res);
                }
                if (Tracer.Enabled)
                {
                    Tracer.Log(CultureInfo.InvariantCulture, "Product info of the product is '{0}'", sb);
                }
                Tracer.LogExit();
                // The text is parsed as an integer and cast. For example, "5" becomes the
                // InstallState whose numeric value is 5, and non-numeric text throws
                // FormatException.
                return (InstallState) int.Parse(sb.ToString());
            }
        }

        public override string ToString()
        {
            // Returns the braced product code, so two instances built from the same Guid print
            // identically.
            return productGuid;
        }

        /// <summary>
        /// Reports whether the patch is registered against this product in the machine context
        /// (null user) or in the given user's user-managed context.
        /// </summary>
        public bool PatchIsApplied(Guid patchGuid, WindowsIdentity user)
        {
            Tracer.LogEntrance();
            var patchGuidstring = patchGuid.ToString("B");

            string userSid;
            MsiInstallContexts installContext;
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

            // A zero length with a null buffer asks only whether the "State" value exists, not for
            // its text.
            var length = 0;

            if (Tracer.Enabled)
            {
                Tracer.Log("Checking patch '{0}', in the context of '{1}'.",
                           patchGuidstring, installContext.ToString());
            }
            var result = NativeWindowsInstaller.MsiGetPatchInfoEx(patchGuidstring, productGuid,
                                                                  userSid, installContext, "State", (StringBuilder) null, ref length);
            if (Tracer.Enabled)
            {
                Tracer.Log("Result from MsiGetPatchInfoEx is '{0}'", result);
            }
            var patchIsApplied = false;
            // Only a success code counts as applied. Every other code, whatever its cause, yields
            // false rather than an exception.
            if (result == NativeWindowsInstaller.ERROR_SUCCESS)
            {
                patchIsApplied = true;
            }

            Tracer.LogExit();
            return patchIsApplied;
        }

        /// <summary>
        /// Gets a list of all applied patches
        /// </summary>
        /// <returns></returns>
        public string[] GetAllAppliedPatches()
        {
            Tracer.LogEntrance();
            // Patch codes are collected in an ArrayList and copied into a string array at the end.
            var guids = new ArrayList();
            if (Tracer.Enabled)
            {
                Tracer.Log("Enumerating patches of product " + productGuid);
            }
            // The script buffer is needed only by the context-less call. Its length variable is
            // reset after each call below.
            var scriptLength = 100;
            var script = new StringBuilder(scriptLength);
            // 39 characters hold the 38-character braced patch code plus terminator.
            var szProductCode = new StringBuilder(39);

            // The index is post-incremented inside each loop condition, so every call asks for the
            // next position starting from 0.
            var index = 0U;
            var error = 0;
            if (useContextAwareApis)
            {
                InstallContexts context;
                var tmpVar = 0U;
                // Enumerates the patches of this product for all users and contexts, with the two
                // filter flags combined. Only the patch code buffer is requested, and tmpVar gives
                // a zero SID length.
                while (((error = NativeWindowsInstaller.MsiEnumPatchesEx(productGuid, "s-1-1-0", (uint) InstallContexts.All,
                                                                         (uint) InstallFilterFlags.NoReprog | (uint) InstallFilterFlags.NoConsumer, index++, szProductCode,
                                                                         null, out context, null, ref tmpVar))
                        == NativeWindowsInstaller.ERROR_SUCCESS) || error == NativeWindowsInstaller.ERROR_MORE_DATA)
                {
                    guids.Add(szProductCode.ToString());
                    if (Tracer.Enabled) Tracer.Log("Found patch " + szProductCode);
                    // A fresh buffer is made for each patch so no text carries over from the
                    // previous code.
                    szProductCode = new StringBuilder(39);
                }
            }
            else
            {
                while (
                    ((error = NativeWindowsInstaller.MsiEnumPatches(productGuid, index++, szProductCode, script, ref scriptLength)) ==
                     NativeWindowsInstaller.ERROR_SUCCESS) || error == NativeWindowsInstaller.ERROR_MORE_DATA)
                {
                    // The call writes the actual script length back into scriptLength. Resetting
                    // it to the buffer capacity keeps the next call from being told a smaller
                    // size, for example 40 instead of 100.
                    scriptLength = script.Capacity;
                    guids.Add(szProductCode.ToString());
                    if (Tracer.Enabled) Tracer.Log("Found patch " + szProductCode);
                    szProductCode = new StringBuilder(39);
                }
            }
            // Only the end-of-items code counts as a normal finish; any other code that ended a
            // loop throws. With no patches, the first call returns end-of-items and an empty array
            // is returned.
            if (error != ApiResultNoMoreItems)
            {
                if (Tracer.Enabled)
                    Tracer.Log("An error occurred when enumerating the Windows Installer patches, error code is {0}",
                               error);
                throw new Win32Exception(error);
            }
            Tracer.LogExit();
            // The copy into string[] succeeds because only strings are added.
            return (string[]) guids.ToArray(typeof (string));
        }

        /// <summary>
        /// Gets a list of the product features for the current Product.
        /// </summary>
        /// <returns>list of product feature items</returns>
        public List<WindowsInstallerProductFeatureInfo> GetAllFeatures()
        {
            Tracer.LogEntrance();
            if (Tracer.Enabled)
            {
                Tracer.Log("Enumerating features of product " + productGuid);
            }
            var featureInfoList = new List<WindowsInstallerProductFeatureInfo>();
            // Both name buffers hold 255 characters. Fresh ones are created after each successful
            // feature.
            var featureName = new StringBuilder(255);
            var featureParent = new StringBuilder(255);
            var featureCounter = 0;

            var msiResult = 0;
            // The loop continues on success, on more data and on code 122. The counter is
            // post-incremented in the condition, so each call reads the next index starting from
            // 0.
            while ((((msiResult = NativeWindowsInstaller.MsiEnumFeatures(productGuid, featureCounter++, featureName, featureParent))
                     == NativeWindowsInstaller.ERROR_SUCCESS) || (msiResult == NativeWindowsInstaller.ERROR_MORE_DATA)) ||
                   (msiResult == 122))
            {
                try
                {
                    var featureInfo = new WindowsInstallerProductFeatureInfo();

                    // The usage count and date start at zero. A date of zero is mapped by
                    // ConvertDateBits to the default DateTime.
                    var sUsageCounter = 0;
                    var sLastUsage = 0;

                    // The usage call's return code is not read. Only the two values it writes back
                    // are used.
                    NativeWindowsInstaller.MsiGetFeatureUsage(productGuid, featureName.ToString(), ref sUsageCounter, ref sLastUsage);
                    featureInfo.FeatureName = featureName.ToString();
                    featureInfo.FeatureParentName = featureParent.ToString();
                    featureInfo.FeatureUsageCount = sUsageCounter;
                    // The packed date is decoded here. A value that is not a valid date makes
                    // DateTime throw, and the catch below then drops that feature from the list.
                    featureInfo.FeatureLastUsage = ConvertDateBits(sLastUsage);
                    featureInfoList.Add(featureInfo);
                    featureName = new StringBuilder(255);
                    featureParent = new StringBuilder(255);
                }
                catch (Exception ex)
                {
                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred when enumerating features, error is '{0}'", ex.Message);
                }
            }
            // Only the end-of-items code is a normal finish. Any other code that stopped the loop
            // throws, and the features gathered so far are discarded.
            if (msiResult != ApiResultNoMoreItems)
            {
                if (Tracer.Enabled)
                    Tracer.Log("An error occurred when enumerating the Windows Installer features, error code is {0}",
                               msiResult);
                throw new Win32Exception(msiResult);
            }
            Tracer.LogExit();
            return featureInfoList;
        }

        /// <summary>
        /// Uninstalls the target product.
        /// </summary>
        public void Uninstall()
        {
            Tracer.LogEntrance();
            // Silent uninstall in the current security context, with no parent window and an empty
            // command line.
            Uninstall(null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        public void Uninstall(UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            Uninstall(null, userInterfaceLevel);
            Tracer.LogExit();
        }

        /// <summary>
        /// Uninstalls the target product.
        /// </summary>
        public void Uninstall(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            Uninstall(targetUser, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Uninstalls the target product.
        /// </summary>
        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            // Passes a null command line, which the full overload replaces with an empty string,
            // so this overload and the next one behave the same.
            Uninstall(targetUser, userInterfaceLevel, IntPtr.Zero, null);
        }

        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow)
        {
            Uninstall(targetUser, userInterfaceLevel, parentWindow, "");
        }

        /// <summary>
        /// Uninstalls the target product.
        /// </summary>
        /// <param name="targetUser">The user to impersonate to install the package.</param>
        /// <param name="userInterfaceLevel">User interface level for the installation.</param>
        /// <param name="parentWindow">Handle to the parent window.</param>
        public void Uninstall(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow, string commandLine)
        {
            Tracer.LogEntrance();
            // Wait for any concurrent Windows Installer setup to complete
            if (Tracer.Enabled) Tracer.Log("Get Windows Installer execution mutex");
            // The mutex is created without initial ownership and shares a fixed name, so every
            // instance, and any process opening the same name in the session, serializes on it.
            var windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                // WaitOne with no timeout blocks until the current holder releases the mutex.
                windowsInstallerMutex.WaitOne();

                if (Tracer.Enabled) Tracer.Log("Uninstalling product '" + productGuid + "'");

                if (Tracer.Enabled)
                    Tracer.Log("Settings user interface level to '{0}', parent Windows is '{1}'",
                               userInterfaceLevel.ToString(), parentWindow.ToString());
                // Sets the installer's own UI level and parent window before the operation. The
                // call writes a window handle back into parentWindow through the ref argument.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                // Track errors reported by the setup engine
                NativeWindowsInstaller.MsiInstallUiHandler pHandler = null;
                // The delegate is held in a local so GC.KeepAlive below can keep it alive for as
                // long as native code may call it.
                var handler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
                int res;
                try
                {
                    try
                    {
                        // Only Error and FatalExit messages are routed to OnExternalUi. The
                        // handler that was installed before is returned into pHandler so it can be
                        // restored.
                        pHandler = NativeWindowsInstaller.MsiSetExternalUI(handler, MsiInstallLogMode.Error | MsiInstallLogMode.FatalExit,
                                                                           IntPtr.Zero);
                        if (Tracer.Enabled) Tracer.Log("Windows Installer messages will be intercepted");
                    }
                    catch
                    {
                        // A failure to hook the callback is only logged. The operation still runs
                        // without message capture, and pHandler stays null.
                        if (Tracer.Enabled) Tracer.Log("Could not create the callback");
                    }
                    WindowsImpersonationContext impersonationContext = null;
                    if (targetUser != null)
                    {
                        if (Tracer.Enabled) Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        // Impersonate switches the calling thread to the target user's token until
                        // Undo. The installer call below therefore runs as that user.
                        impersonationContext = targetUser.Impersonate();
                        if (Tracer.Enabled) Tracer.Log("User impersonated");
                    }
                    try
                    {
                        if (commandLine == null)
                        {
                            commandLine = "";
                        }

                        if (Tracer.Enabled)
                            Tracer.Log("Uninstalling using the command line '{0}'", commandLine);

                        // The minimum install level with the Absent state removes the product, and
                        // the command line is passed through unchanged.
                        res = NativeWindowsInstaller.MsiConfigureProductEx(productGuid, InstallLevel.Minimum,
                                                                           Setup.InstallState.Absent, commandLine);
                    }
                    finally
                    {
                        if (impersonationContext != null)
                        {
                            // Undo sits in a finally block, so the thread returns to its own
                            // identity even if the native call throws.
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
                    // Restore the old handler
                    // The handler that was active before is put back even when the setup call
                    // throws. Other code in the process then sees its own callback again.
                    NativeWindowsInstaller.MsiSetExternalUI(pHandler, MsiInstallLogMode.None, IntPtr.Zero);
                    // Keeps the delegate reachable until after the handler has been swapped back,
                    // so the garbage collector cannot reclaim it while the installer could still
                    // call it.
                    GC.KeepAlive(handler);
                }

                if (Tracer.Enabled) Tracer.Log("Result from MsiConfigureProduct is {0}", res);

                // Maps the result to an outcome. The same mapping shape is repeated in Install,
                // Reinstall and ApplyPatch.
                switch (res)
                {
                    case NativeWindowsInstaller.ERROR_SUCCESS:
                    // An unknown product counts as success, so uninstalling a product that is
                    // already gone does not throw.
                    case NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT:
                        if (Tracer.Enabled) Tracer.Log("Uninstallation succeeded.");
                        break;

                    // Code 1641 is handled exactly like the reboot-required code.
                    case 1641:
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED:
                        if (Tracer.Enabled) Tracer.Log("The uninstallation requested a reboot");
                        // The engine has already returned by this point. The exception carries the
                        // reboot request, and the outer finally still releases the mutex.
                        throw new RebootRequiredException("The uninstallation requested a reboot");

                    default:
                        if (Tracer.Enabled) Tracer.Log("An error occured with the following error code " + res);
                        // When OnExternalUi captured an error text during this or an earlier
                        // operation on the instance, that text becomes the exception message.
                        // Otherwise Win32Exception supplies the system message for the code.
                        if (lastErrorMessage == null)
                        {
                            throw new Win32Exception(res);
                        }
                        throw new Win32Exception(res, lastErrorMessage);
                }
                if (Tracer.Enabled)
                {
                    Tracer.Log("Product uninstalled");
                }
            }
            finally
            {
                // Released in a finally block, so any exception above, including
                // RebootRequiredException, still frees the mutex for the next installer call.
                windowsInstallerMutex.ReleaseMutex();
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Follows the same sequence as the full Uninstall: mutex, UI level, error callback,
        /// optional impersonation, native call, then cleanup in reverse order.
        /// </summary>
        public void Install(WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow, string commandLine)
        {
            Tracer.LogEntrance();
            // Wait for any concurrent Windows Installer setup to complete
            if (Tracer.Enabled) Tracer.Log("Get Windows Installer execution mutex");
            var windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                windowsInstallerMutex.WaitOne();

                if (Tracer.Enabled) Tracer.Log("Installing product '" + productGuid + "'");

                if (Tracer.Enabled)
                    Tracer.Log("Settings user interface level to '{0}', parent Windows is '{1}'",
                               userInterfaceLevel.ToString(), parentWindow.ToString());
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                // Track errors reported by the setup engine
                NativeWindowsInstaller.MsiInstallUiHandler pHandler = null;
                var handler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
                int res;
                try
                {
                    try
                    {
                        pHandler = NativeWindowsInstaller.MsiSetExternalUI(handler, MsiInstallLogMode.Error | MsiInstallLogMode.FatalExit,
                                                                           IntPtr.Zero);
                        if (Tracer.Enabled) Tracer.Log("Windows Installer messages will be intercepted");
                    }
                    catch
                    {
                        if (Tracer.Enabled) Tracer.Log("Could not create the callback");
                    }
                    WindowsImpersonationContext impersonationContext = null;
                    if (targetUser != null)
                    {
                        if (Tracer.Enabled) Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        impersonationContext = targetUser.Impersonate();
                        if (Tracer.Enabled) Tracer.Log("User impersonated");
                    }
                    try
                    {
                        if (commandLine == null)
                        {
                            commandLine = "";
                        }

                        if (Tracer.Enabled)
                            Tracer.Log("Uninstalling using the command line '{0}'", commandLine);

                        // The maximum install level with the Local state installs every feature
                        // locally, and the command line is passed through unchanged.
                        res = NativeWindowsInstaller.MsiConfigureProductEx(productGuid, InstallLevel.Maximum,
                                                                           Setup.InstallState.Local, commandLine);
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
                    // Restore the old handler
                    NativeWindowsInstaller.MsiSetExternalUI(pHandler, MsiInstallLogMode.None, IntPtr.Zero);
                    // Same reason as in Uninstall: the delegate must outlive the native
                    // registration that points at it.
                    GC.KeepAlive(handler);
                }

                if (Tracer.Enabled) Tracer.Log("Result from MsiConfigureProduct is {0}", res);

                switch (res)
                {
                    case NativeWindowsInstaller.ERROR_SUCCESS:
                    // An unknown product means nothing was installed, so it falls to the default
                    // branch and throws.
                        if (Tracer.Enabled) Tracer.Log("Uninstallation succeeded.");
                        break;

                    // Code 1641 is handled the same as the reboot-required code, throwing after
                    // the engine has returned.
                    case 1641:
                    case NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED:
                        if (Tracer.Enabled) Tracer.Log("The uninstallation requested a reboot");
                        throw new RebootRequiredException("The uninstallation requested a reboot");

                    default:
                        if (Tracer.Enabled) Tracer.Log("An error occured with the following error code " + res);
                        // Uses the captured installer error text as the message when one exists.
                        if (lastErrorMessage == null)
                        {
                            throw new Win32Exception(res);
                        }
                        throw new Win32Exception(res, lastErrorMessage);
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
        /// Repairs the target product
        /// </summary>
        /// <param name="repairType">Type of the repair.</param>
        public void Reinstall(RepairTypes repairType)
        {
            Tracer.LogEntrance();
            // Repairs silently, with no impersonation and no parent window.
            Reinstall(repairType, null, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Repairs the target product
        /// </summary>
        /// <param name="repairType">Type of the repair.</param>
        public void Reinstall(RepairTypes repairType, UserInterfaceLevels userInterfaceLevel)
        {
            Tracer.LogEntrance();
            Reinstall(repairType, null, userInterfaceLevel);
            Tracer.LogExit();
        }

        /// <summary>
        /// Repairs the target product
        /// </summary>
        /// <param name="repairType">Type of the repair.</param>
        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            Reinstall(repairType, targetUser, UserInterfaceLevels.None);
            Tracer.LogExit();
        }

        /// <summary>
        /// Repairs the target product.
        /// </summary>
        /// <param name="repairType">Type of the repair.</param>
        /// <param name="targetUser">The user to impersonate to do the repair.</param>
        /// <param name="userInterfaceLevel">The UI level.</param>
        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            // Passes a zero parent window handle to the full overload.
            Reinstall(repairType, targetUser, userInterfaceLevel, IntPtr.Zero);
        }

        /// <summary>
        /// Repairs the target product.
        /// </summary>
        /// <param name="repairType"></param>
        /// <param name="targetUser"></param>
        /// <param name="userInterfaceLevel"></param>
        /// <param name="parentWindow"></param>
        public void Reinstall(RepairTypes repairType, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, IntPtr parentWindow)
        {
            Tracer.LogEntrance();
            if (Tracer.Enabled) Tracer.Log("Get Windows Installer execution mutex");
            var windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                // Blocks here until any other holder of the shared mutex releases it.
                windowsInstallerMutex.WaitOne();
                if (Tracer.Enabled) Tracer.Log("Mutex grabbed");
                if (Tracer.Enabled)
                    Tracer.Log("Settings user interface level to '{0}', parent Window is '{1}'",
                               userInterfaceLevel.ToString(), parentWindow.ToString());
                // Sets the UI level and parent window for the repair, in the same way as the
                // install and uninstall paths.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                // Track errors reported by the setup engine
                NativeWindowsInstaller.MsiInstallUiHandler pHandler = null;
                var handler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
                int repairResult;
                try
                {
                    try
                    {
                        pHandler = NativeWindowsInstaller.MsiSetExternalUI(handler, MsiInstallLogMode.Error | MsiInstallLogMode.FatalExit,
                                                                           IntPtr.Zero);
                        if (Tracer.Enabled)
                            Tracer.Log("Windows Installer messages will be intercepted");
                    }
                    catch
                    {
                        if (Tracer.Enabled)
                            Tracer.Log("Could not create the callback");
                    }

                    WindowsImpersonationContext impersonationContext = null;
                    if (targetUser != null)
                    {
                        if (Tracer.Enabled) Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        impersonationContext = targetUser.Impersonate();
                    }
                    try
                    {
                        // The repair flags are passed straight through. No command line is used on
                        // this path.
                        repairResult = NativeWindowsInstaller.MsiReinstallProduct(productGuid, repairType);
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
                    // Restore the old handler
                    NativeWindowsInstaller.MsiSetExternalUI(pHandler, MsiInstallLogMode.None, IntPtr.Zero);
                    GC.KeepAlive(handler);
                }

                if (Tracer.Enabled) Tracer.Log("Result from MsiReinstallProduct is {0}", repairResult);

                // Success returns normally. Code 1641 and the reboot-required code throw
                // RebootRequiredException, and any other code throws Win32Exception.
                if (repairResult != NativeWindowsInstaller.ERROR_SUCCESS)
                {
                    if (repairResult == 1641 ||
                        repairResult == NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED)
                    {
                        if (Tracer.Enabled) Tracer.Log("The setup requested a reboot to complete");
                        throw new RebootRequiredException("The repair requested a reboot");
                    }

                    if (Tracer.Enabled)
                        Tracer.Log("An error occurred during installation with the error code '{0}'", repairResult.ToString());
                    if (lastErrorMessage == null)
                    {
                        throw new Win32Exception(repairResult);
                    }
                    throw new Win32Exception(repairResult, lastErrorMessage);
                }
            }
            finally
            {
                windowsInstallerMutex.ReleaseMutex();
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Gets if the package is per machine.
        /// </summary>
        /// <returns>true if per-machine, false if no.</returns>
        public bool IsManaged()
        {
            // Checks in the current security context with no impersonation.
            return IsManaged(null);
        }

        /// <summary>
        /// Gets if the package is per machine.
        /// </summary>
        /// <returns>true if per-machine, false if no.</returns>
        public bool IsManaged(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            bool isManaged;
            WindowsImpersonationContext impersonationContext = null;
            int result;
            try
            {
                if (targetUser != null)
                {
                    if (Tracer.Enabled) Tracer.Log("User '{0}' will be impersonated", targetUser.Name);
                    impersonationContext = targetUser.Impersonate();
                }
                // The call runs under impersonation when a user is given, so the answer reflects
                // that user's view of the product.
                result = NativeWindowsInstaller.MsiIsProductElevated(productGuid, out isManaged);
            }
            finally
            {
                if (impersonationContext != null)
                {
                    impersonationContext.Undo();
                    if (Tracer.Enabled) Tracer.Log("Impersonation revoked");
                }
            }


            if (Tracer.Enabled)
                Tracer.Log("Return value from MsiIsProductElevated is {0}. Product is managed: {1}.", result,
                           isManaged.ToString());
            // An unknown product is not treated as an error, and isManaged is returned as the
            // native call left it. The non-short-circuit & gives the same result as && here
            // because both sides are plain comparisons.
            if ((result != NativeWindowsInstaller.ERROR_SUCCESS) & (result != NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT))
            {
                throw new Win32Exception(result);
            }
            Tracer.LogExit();
            return isManaged;
        }

        /// <summary>
        /// Clears entire source list for the patch/product in the current context
        /// </summary>
        public void ClearSourceList()
        {
            Tracer.LogEntrance();
            // Clears the source list for the current security context, passing no user.
            ClearSourceList(null);
            Tracer.LogExit();
        }

        /// <summary>
        /// Clears entire source list for the patch/product in the current context for the target user
        /// </summary>
        public void ClearSourceList(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            string user;
            // A null user passes an empty user name. Otherwise the account name from
            // WindowsIdentity.Name is passed, not its SID.
            if (targetUser == null)
            {
                user = "";
            }
            else
            {
                if (Tracer.Enabled)
                    Tracer.Log("Clearing the information for the user '{0}'", targetUser.Name);
                user = targetUser.Name;
            }
            // The third argument is passed as zero, and the product code is the braced form stored
            // at construction.
            var result = NativeWindowsInstaller.MsiSourceListClearAll(productGuid, user, 0U);

            // Succeeds quietly when the product is unknown. Any other nonzero code is logged and
            // thrown.
            if ((result != NativeWindowsInstaller.ERROR_SUCCESS) & (result != NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT))
            {
                if (Tracer.Enabled) Tracer.Log("Clearing the source list failed with error " + result);

                throw new Win32Exception(result);
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Adds the source.
        /// </summary>
        /// <param name="sourceToAdd">The source to add.</param>
        public void AddSource(string sourceToAdd)
        {
            Tracer.LogEntrance();
            AddSource(sourceToAdd, null);
            Tracer.LogExit();
        }

        public void AddSource(string sourceToAdd, WindowsIdentity targetUser)
        {
            Tracer.LogEntrance();
            // Uses the same user name rule as ClearSourceList: an empty name for null, otherwise
            // the account name.
            var user = targetUser == null ? "" : targetUser.Name;
            var result = NativeWindowsInstaller.MsiSourceListAddSource(productGuid, user, 0U, sourceToAdd);

            // An unknown product is tolerated here too, so adding a source to a product that is
            // not installed does not throw.
            if ((result != NativeWindowsInstaller.ERROR_SUCCESS) & (result != NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT))
            {
                if (Tracer.Enabled) Tracer.Log("Adding the source failed with error " + result);

                throw new Win32Exception(result);
            }
            Tracer.LogExit();
        }

        public bool IsInstalled()
        {
            // Checks in the current security context without impersonation.
            return IsInstalled(null);
        }

        /// <summary>
        /// Gets if the product is installed
        /// </summary>
        /// <param name="targetUser"></param>
        /// <returns></returns>
        public bool IsInstalled(WindowsIdentity targetUser)
        {
            Tracer.LogEntrance(targetUser);
            bool isInstalled;
            var socc = 255;
            var sb = new StringBuilder(socc);
            int res;
            WindowsImpersonationContext impersonationContext = null;
            try
            {
                if (targetUser != null)
                {
                    impersonationContext = targetUser.Impersonate();
                }
                // Always uses the context-less call, even on context-aware instances. Reading the
                // product name serves only as a presence test.
                res = NativeWindowsInstaller.MsiGetProductInfo(productGuid, "InstalledProductName", sb, ref socc);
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
            // Code 1608 and the unknown-product code both mean not installed, and success means
            // installed. Any other code is logged as the exit and thrown.
            switch (res)
            {
                case 1608:
                case NativeWindowsInstaller.ERROR_UNKNOWN_PRODUCT:
                    isInstalled = false;
                    break;

                case NativeWindowsInstaller.ERROR_SUCCESS:
                    isInstalled = true;
                    break;

                default:
                    var e = new Win32Exception(res);
                    Tracer.LogExit(e);
                    throw e;
            }
            Tracer.LogExit(isInstalled);
            return isInstalled;
        }

        /// <summary>
        /// Applies a patch to the current product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to the patch package.</param>
        public void ApplyPatch(string pathToPatchPackage)
        {
            // Applies the patch and may require reboot
            ApplyPatch(pathToPatchPackage, null, UserInterfaceLevels.None, null);
        }

        /// <summary>
        /// Applies a patch to the current product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to the patch package.</param>
        public void ApplyPatch(string pathToPatchPackage, UserInterfaceLevels userInterfaceLevel)
        {
            // Applies the patch and may require reboot
            ApplyPatch(pathToPatchPackage, null, userInterfaceLevel, null);
        }

        /// <summary>
        /// Applies a patch to the current product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to the patch package.</param>
        public void ApplyPatch(string pathToPatchPackage, string properties)
        {
            // Applies the patch and may require reboot
            ApplyPatch(pathToPatchPackage, null, UserInterfaceLevels.None, properties);
        }

        /// <summary>
        /// Applies a patch to the current product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to the patch package.</param>
        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser)
        {
            // Applies the patch as the given user, with no UI, no properties and no parent window.
            ApplyPatch(pathToPatchPackage, targetUser, UserInterfaceLevels.None, null);
        }

        /// <summary>
        /// Applies a patch to the current product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to the patch package.</param>
        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel)
        {
            ApplyPatch(pathToPatchPackage, targetUser, userInterfaceLevel, null);
        }

        /// <summary>
        /// Applies a patch to the current product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to the patch package.</param>
        /// <param name="targetUser">The user for whom to apply the patch.</param>
        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, string properties)
        {
            // Passes a zero parent window handle to the full overload.
            ApplyPatch(pathToPatchPackage, targetUser, userInterfaceLevel, properties, IntPtr.Zero);
        }

        /// <summary>
        /// Applies a patch to the current product.
        /// </summary>
        /// <param name="pathToPatchPackage">Path to the patch package.</param>
        /// <param name="targetUser">The user for whom to apply the patch.</param>
        /// <param name="properties">The properties for your patch</param>
        /// <param name="parentWindow">UI Parent window to be used as parent</param>
        public void ApplyPatch(string pathToPatchPackage, WindowsIdentity targetUser, UserInterfaceLevels userInterfaceLevel, string properties,
                               IntPtr parentWindow)
        {
            Tracer.LogEntrance();
            // The engine version is checked before the mutex is requested, so an unsupported
            // engine fails at once without waiting on other setups.
            if (!WindowsInstaller.IsEngineVersion3OrLater())
            {
                throw new WindowsInstallerEngineNotSupportedException(string.Format(
                                                                          "Applying patches requires Windows Installer 3.0 or later on the computer, current version is '{0}'.",
                                                                          WindowsInstaller.EngineVersion));
            }
            // Wait for any concurrent Windows Installer setup to complete
            if (Tracer.Enabled) Tracer.Log("Get Windows Installer execution mutex");
            var windowsInstallerMutex = new Mutex(false, windowsInstallerExecutionMutex);
            try
            {
                // Blocks until the shared mutex is free, so the patch never overlaps an install,
                // uninstall or repair started through this class.
                windowsInstallerMutex.WaitOne();
                if (Tracer.Enabled) Tracer.Log("Mutex grabbed");
                if (Tracer.Enabled)
                    Tracer.Log("Settings user interface level to '{0}'", userInterfaceLevel.ToString());

                // Sets the UI level and parent window before patching, as in the other operations.
                NativeWindowsInstaller.MsiSetInternalUI(userInterfaceLevel, ref parentWindow);

                // Track errors reported by the setup engine
                NativeWindowsInstaller.MsiInstallUiHandler pHandler = null;
                var handler = new NativeWindowsInstaller.MsiInstallUiHandler(OnExternalUi);
                int res;
                try
                {
                    try
                    {
                        pHandler = NativeWindowsInstaller.MsiSetExternalUI(handler, MsiInstallLogMode.Error | MsiInstallLogMode.FatalExit,
                                                                           IntPtr.Zero);
                        if (Tracer.Enabled)
                            Tracer.Log("Windows Installer messages will be intercepted");
                    }
                    catch
                    {
                        if (Tracer.Enabled)
                            Tracer.Log("Could not create the callback");
                    }

                    WindowsImpersonationContext impersonationContext = null;
                    if (targetUser != null)
                    {
                        if (Tracer.Enabled)
                            Tracer.Log("Impersonating user '{0}'", targetUser.Name);
                        impersonationContext = targetUser.Impersonate();
                    }
                    try
                    {
                        // The patch path and the properties string are passed as given. Properties
                        // can be null when one of the shorter overloads is used.
                        res = NativeWindowsInstaller.MsiApplyMultiplePatches(pathToPatchPackage, productGuid, properties);
                        if (Tracer.Enabled)
                            Tracer.Log("Return code from MsiApplyMultiplePatches is '{0}'", res);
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
                    // Restore the old handler
                    NativeWindowsInstaller.MsiSetExternalUI(pHandler, MsiInstallLogMode.None, IntPtr.Zero);
                    // Keeps the callback delegate alive until the previous handler is back in
                    // place.
                    GC.KeepAlive(handler);
                }

                if (Tracer.Enabled) Tracer.Log("Result from MsiReinstallProduct is {0}", res);

                // As in install, uninstall and repair, the reboot codes are thrown as
                // RebootRequiredException and any other nonzero result as a Win32Exception.
                if (res != NativeWindowsInstaller.ERROR_SUCCESS)
                {
                    if (res == NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_INITIATED || res == NativeWindowsInstaller.ERROR_SUCCESS_REBOOT_REQUIRED)
                    {
                        if (Tracer.Enabled) Tracer.Log("The setup requested a reboot to complete");
                        throw new RebootRequiredException("The patch requested a reboot");
                    }
                    if (Tracer.Enabled) Tracer.Log("An error occured with the following error code " + res);
                    if (lastErrorMessage == null)
                    {
                        throw new Win32Exception(res);
                    }
                    throw new Win32Exception(res, lastErrorMessage);
                }
            }
            finally
            {
                // Released in a finally block, so the engine version check is the only failure
                // that happens without holding the mutex.
                windowsInstallerMutex.ReleaseMutex();
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Converts an MSI feature date and time into a DateTime structure.
        /// </summary>
        /// <param name="bitsValue">val.</param>
        /// <returns></returns>
        private static DateTime ConvertDateBits(int bitsValue)
        {
            // Decodes a packed date: the day in the low 5 bits, the month in the next 4, and years
            // since 1980 in the bits above.
            DateTime dateVal;

            //Return the default date if the bitsValue is zero.  This will be zero if the feature has never been accessed.
            if (bitsValue == 0)
            {
                // Zero gives the default DateTime, which LastUsageDate treats as never used.
                dateVal = new DateTime();
            }
            else
            {
                var dayOfMonthMask = 31; //Bits 1-5
                // Example: 13007 masked with 31 gives day 15.
                var dayOfMonth = bitsValue & dayOfMonthMask;
                bitsValue = bitsValue >> 5;
                // Continuing the example, 13007 shifted right by 5 is 406, and 406 masked with 15
                // gives month 6.
                var month = bitsValue & 15; //Mask all but the last 4 bits, which are now the month
                bitsValue = bitsValue >> 4;
                // Continuing the example, 406 shifted right by 4 is 25, and 25 plus 1980 gives
                // year 2005. No mask is applied, so all remaining high bits count toward the year.
                var year = bitsValue + 1980;
                // A month of 0 or above 12, or a day too large for the month, makes the
                // constructor throw ArgumentOutOfRangeException.
                dateVal = new DateTime(year, month, dayOfMonth);
            }

            return dateVal;
        }

        /// <summary>
        /// The callback registered through MsiSetExternalUI during each operation. It records error
        /// text for the operation method to attach to its exception.
        /// </summary>
        private int OnExternalUi(IntPtr context, uint messageType, string message)
        {
            // Mask the message type into high byte
            var msgType = 0xFF000000U & messageType;
            if (Tracer.Enabled)
                Tracer.Log("Windows Installer message {0}", (MsiInstallMessage) msgType);
            try
            {
                // Only FatalExit and Error messages are stored, and each new one overwrites the
                // last, so lastErrorMessage holds the most recent one.
                switch ((MsiInstallMessage) msgType)
                {
                    case MsiInstallMessage.FatalExit:
                        if (Tracer.Enabled)
                            Tracer.Log("An fatal error message was recieved with text '{0}'.", message);
                        lastErrorMessage = message;
                        break;

                    case MsiInstallMessage.Error:
                        if (Tracer.Enabled)
                            Tracer.Log("An error message was recieved with text '{0}'.", message);
                        lastErrorMessage = message;
                        break;
                }
            }
            catch (Exception e)
            {
                if (Tracer.Enabled)
                    Tracer.Log("An exception occurred when processing Windows Installer Messages, exception is {0}.", e.Message);
            }

            // Returns 0 for every message, so the installer goes on to handle the message itself
            // according to the internal UI level that was set.
            return 0;
        }
    }
}
