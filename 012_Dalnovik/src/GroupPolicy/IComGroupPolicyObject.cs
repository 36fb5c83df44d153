using System.Runtime.InteropServices;
using System.Text;

namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// IComGroupPolicyObject
    /// </summary>
#pragma warning disable 108,114
    [
        ComImport,
        Guid("EA502723-A23D-11d1-A7D3-0000F87571E3"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    interface IComGroupPolicyObject
    {
        // New(System.String pszDomainName, System.String pszDisplayName, System.UInt32 flags)
        void New(
            [MarshalAs(UnmanagedType.LPWStr)] string pszDomainName,
            [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
            uint flags
            );
        // OpenDSGPO(System.String pszPath, System.UInt32 flags)
        void OpenDSGPO(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            uint flags
            );
        // OpenLocalMachineGPO(System.UInt32 flags)
        void OpenLocalMachineGPO(uint flags);
        // OpenRemoteMachineGPO(System.String pszComputerName, System.UInt32 flags)
        void OpenRemoteMachineGPO(
            [MarshalAs(UnmanagedType.LPWStr)] string pszComputerName,
            uint flags
            );
        /// <summary>
        /// The bools are marshaled as 4-byte Win32 BOOLs. Each GUID travels as a byte array passed
        /// by pointer, so a caller must supply the full 16 bytes of each GUID.
        /// </summary>
        void Save(
            [MarshalAs(UnmanagedType.Bool)]bool machine,
            [MarshalAs(UnmanagedType.Bool)]bool add,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] guidExtension,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] guidSnapIn
            );
        // Delete()
        void Delete();
        // GetName(System.Text.StringBuilder name, System.Int32 cchMaxLength)
        void GetName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cchMaxLength);
        // GetDisplayName(System.Text.StringBuilder pszDisplayName, System.Int32 cchMaxLength)
        void GetDisplayName(
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDisplayName,
            int cchMaxLength
            );
        // SetDisplayName(System.String pszDisplayName)
        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName);
        // GetPath(System.Text.StringBuilder pszPath, System.Int32 cchMaxPath)
        void GetPath(
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszPath,
            int cchMaxPath
            );
        /// <summary>
        /// The section value picks root, user or machine. The native side writes into the caller's
        /// StringBuilder, so cchMaxPath must not exceed that builder's capacity.
        /// </summary>
        void GetDSPath(
            GpoSection section,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszPath,
            int cchMaxPath
            );
        /// <summary>
        /// Uses the same buffer rule as GetDSPath: size the StringBuilder first and pass its
        /// capacity.
        /// </summary>
        void GetFileSysPath(
            GpoSection section,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszPath,
            int cchMaxPath
            );
        /// <summary>
        /// Returns a raw native registry handle for the chosen section. Nothing here wraps it in a
        /// SafeHandle, so whoever receives it owns closing it.
        /// </summary>
        nint GetRegistryKey(GpoSection section);
        // GetOptions()
        uint GetOptions();
        // SetOptions(System.UInt32 dwOptions, System.UInt32 dwMask)
        void SetOptions(uint dwOptions, uint dwMask);
        // GetType(out GroupPolicyObjectTypes type)
        void GetType(out GroupPolicyObjectTypes type);
        // GetMachineName(System.Text.StringBuilder machineName, System.Int32 cchMaxLength)
        void GetMachineName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder machineName, int cchMaxLength);
        // GetPropertySheetPages(out System.IntPtr hPages)
        uint GetPropertySheetPages(out nint hPages);
    }
#pragma warning restore 108,114
}
