/*
 * Reads and writes service principal names in Active Directory. FindSpnRegisteredOnServiceAccount
 * runs an LDAP search on the SPN attribute and returns the single holder's user principal name.
 * RegisterLocalComputerForServiceAccount binds to the account's domain with DsBind and adds two
 * SPNs for this computer with DsWriteAccountSpn. It then unbinds in a finally block. Both methods
 * trace their entry and their normal exit through Tracer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// Looks up and registers service principal names ("ServiceClass/host") in the current
    /// domain.
    /// </summary>
    internal static class SpnManager
    {
        /// <summary>
        /// This Win32 code from the SPN write is rethrown as UnauthorizedAccessException; any other
        /// nonzero code becomes a Win32Exception.
        /// </summary>
        private const int ErrorAccessDenied = 5;

        /// <summary>
        /// The user principal name of the account that holds the SPN "serviceClassName/computerName",
        /// or null when no account does. Several holders throw DuplicateSpnException with their
        /// paths.
        /// </summary>
        public static string FindSpnRegisteredOnServiceAccount(string computerName, string serviceClassName)
        {
            Tracer.LogEntrance(computerName, serviceClassName);
            var spn = serviceClassName + "/" + computerName;
            // Only userPrincipalName is loaded. The SPN is escaped so that characters such as "("
            // or "*" cannot change the filter's meaning.
            using (var searcher = new DirectorySearcher("(servicePrincipalName=" + EscapeFilterValue(spn) + ")", new[] { "userPrincipalName" }))
            using (var results = searcher.FindAll())
            {
                // More than one holder is an error, and every holder's path goes into the
                // exception.
                if (results.Count > 1)
                {
                    var paths = new List<string>();
                    foreach (SearchResult result in results)
                    {
                        paths.Add(result.Path);
                    }

                    throw Tracer.LogExit(new DuplicateSpnException(paths));
                }

                string principalName = null;
                // A single holder without a userPrincipalName also gives null.
                if (results.Count == 1 && results[0].Properties["userPrincipalName"].Count > 0)
                {
                    principalName = (string)results[0].Properties["userPrincipalName"][0];
                }

                return Tracer.LogExit(principalName);
            }
        }

        /// <summary>
        /// Adds the SPNs "serviceClassName/(DNS name)" and "serviceClassName/(flat name)" of this
        /// computer to the account. Missing rights throw UnauthorizedAccessException.
        /// </summary>
        public static void RegisterLocalComputerForServiceAccount(UserIdentity account, string serviceClassName)
        {
            Tracer.LogEntrance(account, serviceClassName);
            // For example, class "HTTP" on host "web1" in "corp.local" gives
            // "HTTP/web1.corp.local" and "HTTP/web1".
            var spns = new[]
            {
                serviceClassName + "/" + LocalComputerInformation.DnsName,
                serviceClassName + "/" + LocalComputerInformation.FlatName
            };

            IntPtr directory;
            // A null controller name lets DsBind choose a domain controller for the account's
            // domain. A nonzero result is a Win32 error code.
            var result = NativeMethods.DsBind(null, account.DomainDnsName, out directory);
            if (result != 0)
            {
                throw Tracer.LogExit(new Win32Exception(result));
            }

            try
            {
                // AddSpnOp adds these SPNs to those already on the account, which is named by its
                // distinguished name.
                result = NativeMethods.DsWriteAccountSpn(directory, DsSpnWriteOperation.AddSpnOp, account.DistinguishedName.Value, spns.Length, spns);
                if (result == ErrorAccessDenied)
                {
                    throw new UnauthorizedAccessException(new Win32Exception(result).Message);
                }

                if (result != 0)
                {
                    throw new Win32Exception(result);
                }
            }
            finally
            {
                // Unbinding runs after success and after either thrown exception.
                NativeMethods.DsUnBind(ref directory);
            }

            Tracer.LogExit();
        }

        /// <summary>
        /// Escapes the characters LDAP filters reserve (RFC 4515).
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            // The backslash is replaced first. Replacing it later would re-escape the backslashes
            // the other replacements insert, so "*" would end up as "\5c2a" instead of "\2a".
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
        }

        private static class NativeMethods
        {
            [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
            public static extern int DsBind(string domainControllerName, string dnsDomainName, out IntPtr directory);

            [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
            public static extern int DsWriteAccountSpn(IntPtr directory, DsSpnWriteOperation operation, string account, int spnCount, string[] spns);

            [DllImport("ntdsapi.dll")]
            public static extern int DsUnBind(ref IntPtr directory);
        }
    }
}
