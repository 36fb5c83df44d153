using System;
using System.Runtime.InteropServices;
using System.Text;


namespace Dalnovik.Net.Dfs
{


    /// <summary>
    /// Finds the distributed file system root for a domain through the Win32 networking API.
    /// </summary>
    public class Dfs
    {

        [StructLayout(LayoutKind.Sequential)]

        private struct DFS_INFO_200
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string dfsName;
        }

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]

        private static extern int GetComputerNameEx(
            Int32 nameType, // Supplies the name type requested (a value from COMPUTER_NAME_FORMAT).
            StringBuilder buffer, // receive the current domain name
            ref Int32 size //input - maximum size, in TCHARs, of the destination string buffer
            //output - Indicates the number of TCHARs copied to the destination buffer or, if the function fails,
            //the size of the buffer, in TCHARs, required to hold the value and terminating null character.
            );


        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetDfsEnum(
                [MarshalAs(UnmanagedType.LPWStr)] string domain,
                Int32 level,
                Int32 maxLen,
                out IntPtr buffer,
                ref Int32 readEntries,
                ref Int32 resumeHandle
                );

        [DllImport("NETAPI32.DLL")]
        static extern int NetApiBufferFree(IntPtr buffer);

        //To get domain from which request comes
        public static string GetDomainDfs()
        {
            string domainName = string.Empty;

            int size = 255;
            StringBuilder buffer = new StringBuilder(size);

            int er;

            // Value 2 of COMPUTER_NAME_FORMAT asks for the DNS domain name. A nonzero return means
            // success, and size then holds the characters copied.
            er = GetComputerNameEx(2, buffer, ref size);


            if (er > 0)
            {

                domainName = buffer.ToString();
                return GetDomainDfs(domainName);
            }
            // Returns an empty string when the domain name cannot be read, for example on a
            // machine outside a domain.
            return "";
        }

        //To get DFS name
        public static string GetDomainDfs(string domain)
        {
            IntPtr uintPtr;

            int readEntries = 0;

            int resumeHandle = 0;

            string dfsName = "";

            DFS_INFO_200 structToShow;

            string result = "";


            // Level 200 returns DFS_INFO_200 entries, which hold only a root name.
            int err = NetDfsEnum(domain,   //Name of domain
                200,
                -1, // MAX_PREFERRED_LENGTH
                out uintPtr,
                ref readEntries,
                ref resumeHandle
                );

            if (err == 0)
            {
                //If result is OK NetDfsEnum returns Pointer to part of struct DFS_INFO_200
                structToShow = (DFS_INFO_200)Marshal.PtrToStructure(uintPtr, typeof(DFS_INFO_200));

                //Here we get receved DFS name
                dfsName = structToShow.dfsName;

                // Free the memory allocated for the NetDfsEnum call.
                NetApiBufferFree(uintPtr);
                uintPtr = IntPtr.Zero;


                // For domain "dom" and root "root" this gives \\dom\root. On failure the result
                // stays empty.
                result = "\\\\" + domain + "\\" + dfsName;

            }

            return result;

        }
    }
}
