using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Reports the operating system the process runs on (kernel32 GetVersionEx, user32
    /// GetSystemMetrics).
    /// </summary>
    public class LocalOperatingSystemInformationProvider : IOperatingSystemInformationProvider
    {
        /// <summary>
        /// GetSystemMetrics index that is non-zero on Windows Server 2003 R2.
        /// </summary>
        private const int SM_SERVERR2 = 89;

        public int ProductType
        {
            get { return GetVersionInformation().wProductType; }
        }

        public Version Version
        {
            get { return Environment.OSVersion.Version; }
        }

        public bool IsR2
        {
            get { return NativeMethods.GetSystemMetrics(SM_SERVERR2) != 0; }
        }

        public bool IsWinNT
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        public int ServicePack
        {
            get { return GetVersionInformation().wServicePackMajor; }
        }

        private static OSVERSIONINFO GetVersionInformation()
        {
            var information = new OSVERSIONINFO();
            // The size tells GetVersionEx to fill the extended fields (service pack, product type).
            information.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
            if (!NativeMethods.GetVersionEx(ref information))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return information;
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool GetVersionEx(ref OSVERSIONINFO versionInformation);

            [DllImport("user32.dll")]
            internal static extern int GetSystemMetrics(int index);
        }
    }
}
