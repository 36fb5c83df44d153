/*
 * Queries Windows account data through secur32 and advapi32: the current user's name in a chosen
 * ExtendedNameFormat, the DNS domain part of that name, a name translated between formats, and a
 * user's SID as a string. Each lookup calls the native function twice, first without a buffer to
 * learn the size and then with a buffer of that size, and throws Win32Exception when the second
 * call fails. The methods are wrapped in Tracer.LogEntrance and LogExit.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;
using System.Text;

namespace Dalnovik.Diagnostics
{
    public static class User
    {
        #region API

        /// <summary>
        /// MarshalAs I1 reads the native one-byte BOOLEAN result into the managed bool.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean GetUserNameEx(ExtendedNameFormat extendedNameFormat,
                                                     StringBuilder lpNameBuffer, ref Int32 lpnSize);

        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern Boolean TranslateName(string lpAccountName,
                                                    ExtendedNameFormat AccountNameFormat,
                                                    ExtendedNameFormat DesiredNameFormat,
                                                    StringBuilder lpTranslatedName,
                                                    ref Int32 nSize);

        
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName(
        string lpSystemName, string lpAccountName,
            IntPtr psid,
            ref int cbsid,
            StringBuilder domainName, ref int cbdomainLength, out int pUse);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(
            IntPtr psid,                    // Pointer (binary)
            out IntPtr pStringSid       // String
            );


        #endregion

        public static string GetUserDnsDomainName()
        {
            Tracer.LogEntrance();

            Int32 bufferSize = 0;
            GetUserNameEx(ExtendedNameFormat.NameDnsDomain, null, ref bufferSize);

            var nameBuilder = new StringBuilder(bufferSize);
            Boolean result = GetUserNameEx(ExtendedNameFormat.NameDnsDomain, nameBuilder, ref bufferSize);
            if (!result)
            {
                throw (new Win32Exception());
            }

            string name = nameBuilder.ToString();

            // These Tracer.Enabled checks skip building the messages when tracing is off;
            // Tracer.Log itself also returns early in that case.
            if (Tracer.Enabled)
            {
                Tracer.Log("Name including user name is '{0}'.", name);
            }

            name = name.Substring(0, name.IndexOf('\\'));
            if (Tracer.Enabled)
            {
                Tracer.Log("User name is '{0}'", name);
            }
            string result2 = name.ToLower();
            Tracer.LogExit(result2);
            return result2;
        }

        public static string GetUserName(ExtendedNameFormat format)
        {
            Tracer.LogEntrance(format);

            Int32 bufferSize = 0;
            Boolean result = GetUserNameEx(format, null, ref bufferSize);

            var nameBuilder = new StringBuilder(bufferSize);
            result = GetUserNameEx(format, nameBuilder, ref bufferSize);

            if (!result)
            {
                throw (new Win32Exception());
            }

            string name = nameBuilder.ToString();

            Tracer.LogExit(name);

            return name;
        }

        /// <summary>
        /// WindowsIdentity.GetCurrent gives the identity of the process, or of the thread when it
        /// impersonates.
        /// </summary>
        public static string GetUserSidString()
        {
            return GetUserSidString(WindowsIdentity.GetCurrent());
        }

        public static string Translate(string name, ExtendedNameFormat fromFormat, ExtendedNameFormat toFormat)
        {
            Tracer.LogEntrance(name, fromFormat, toFormat);

            Int32 bufferSize = 0;
            TranslateName(name, fromFormat, toFormat, null, ref bufferSize);

            var nameBuilder = new StringBuilder(bufferSize);
            // The name must already be in fromFormat; this second call writes the translated name
            // into nameBuilder.
            if (!TranslateName(name, fromFormat, toFormat, nameBuilder, ref bufferSize))
            {
                throw (new Win32Exception());
            }

            string translated = nameBuilder.ToString();
            Tracer.LogExit(translated);

            return translated;
        }

        public static string GetUserSidString(WindowsIdentity windowsUser)
        {
            Tracer.LogEntrance(windowsUser);

            Int32 bufferSize = 0;
            Int32 domainSize = 0;
            Int32 snu;

            // A null system name searches from the local computer. This call has no SID or domain
            // buffer and only fills bufferSize and domainSize with the sizes the second call
            // needs.
            LookupAccountName(null, windowsUser.Name, IntPtr.Zero, ref bufferSize, null, ref domainSize, out snu);
            var domainName = new StringBuilder(domainSize);
            // This unmanaged SID buffer is released in the finally below, whether the lookup and
            // conversion succeed or throw.
            IntPtr psid = Marshal.AllocHGlobal(bufferSize);
            string ret;
            try
            {
                if (!LookupAccountName(null, windowsUser.Name, psid, ref bufferSize, domainName, ref domainSize, out snu))
                {
                    var err = new Win32Exception();
                    Tracer.LogExit(err);
                    throw err;
                }

                IntPtr mediaSidString;
                
                if (!(ConvertSidToStringSid(psid, out mediaSidString)))
                {
                    var err = new Win32Exception();
                    Tracer.LogExit(err);
                    throw err;
                }

                // The string from ConvertSidToStringSid lives in native memory, so it is copied
                // into a managed string before being freed.
                ret = Marshal.PtrToStringAuto(mediaSidString);

                Marshal.FreeHGlobal(mediaSidString);
            }
            finally
            {
                Marshal.FreeHGlobal(psid);
            }

            Tracer.LogExit(ret);
            return ret;
        }
    }
}
