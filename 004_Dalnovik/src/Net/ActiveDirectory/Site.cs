/*
 * Looks up Active Directory sites. GetSiteName asks the NETAPI32 DsGetSiteName function which site
 * a computer belongs to, and GetAllSites lists site names from the forest's configuration
 * partition over LDAP. Both are static, and the private constructor keeps the class from being
 * instantiated.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.Net.ActiveDirectory
{
    public class Site
    {
        private Site()
        {
        }

        public static string GetSiteName()
        {
            // Passing null makes DsGetSiteName report the site of the local computer.
            return GetSiteName(null);
        }


        public static string GetSiteName(string computerName)
        {
            Tracer.LogEntrance();

            IntPtr buffer = IntPtr.Zero;
            string name = null;
            if (Tracer.Enabled) Tracer.Log("Finding site for computer '{0}'.", computerName);
            int exitCode = NativeMethods.DsGetSiteName(computerName, out buffer);
            if (exitCode == (int)WindowsErrorCodes.NO_ERROR)
            {
                // The native string is copied into managed memory here, before NetApiBufferFree
                // releases the buffer below; reversing the two calls would read freed memory.
                name = Marshal.PtrToStringUni(buffer);
                if (Tracer.Enabled)
                {
                    if (computerName != null)
                    {
                        Tracer.Log("The site name is for computer '{0}' is '{1}'.", computerName, name);
                    }
                    else
                    {
                        Tracer.Log("The site name is the local computer is '{0}'.", name);
                    }
                } 
                // Runs only on the success path, after the name has been copied out of the
                // API-allocated buffer.
                NativeMethods.NetApiBufferFree(buffer);
            } 
            else {
                if (Tracer.Enabled) Tracer.Log("An error with error code {0} occurred when calling DsGetSiteName.", exitCode.ToString());
                // A non-zero return code becomes a Win32Exception carrying that code, whose
                // message is the system text for it.
                throw new Win32Exception(exitCode);
            }

            Tracer.LogExit();
            return name;
        }

        /// <summary>
        /// Getting a list of all site names in the forest
        /// </summary>
        /// <returns></returns>
        public static string[] GetAllSites() {
            Tracer.LogEntrance();
            ArrayList sitenames = new ArrayList();

            DirectoryEntry rootDSE = new DirectoryEntry("LDAP://rootDSE");
            // Sites live under CN=Sites,CN=Configuration below the forest root domain, whose
            // distinguished name is read from rootDSE's rootDomainNamingContext.
            DirectoryEntry entry = new DirectoryEntry("LDAP://CN=Sites,CN=Configuration," + rootDSE.Properties["rootDomainNamingContext"].Value);
            foreach (DirectoryEntry site in entry.Children) {
                // Other children of the Sites container, such as the subnet and transport
                // containers, are skipped. The class name is lowercased so its casing does not
                // matter.
                if (site.SchemaClassName.ToLower() == "site") {
                    // Only the first value of the name property is taken for each site.
                    sitenames.Add(site.Properties["name"][0].ToString());
                }
            }

            Tracer.LogExit();
            return (string[])sitenames.ToArray(typeof(string));

        }

        private static class NativeMethods
        {
            [DllImport("NETAPI32.DLL", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern int DsGetSiteName(string computer, out IntPtr buffer);

            [DllImport("NETAPI32.DLL")]
            public static extern int NetApiBufferFree(IntPtr buffer);
        }
    }

}
