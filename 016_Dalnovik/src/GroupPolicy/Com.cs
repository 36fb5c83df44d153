/*
 * Declares the enums and COM interface used to drive a native Group Policy object. GpoSection and
 * GpoPart name its root, user and machine halves. GroupPolicyLinkOption and GroupPolicyOption hold
 * option bits for links and for disabling a half. IComGroupPolicyObject exposes the object's
 * create, open, save, path and option methods.
 */
namespace Dalnovik.GroupPolicy
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// GetDSPath, GetFileSysPath and GetRegistryKey take this enum, so the values 0, 1 and 2 must
    /// keep this order. GpoPart uses the same ordinals, so casting one to the other maps Root to
    /// GpoSectionRoot, and so on.
    /// </summary>
    public enum GpoSection
    {
        GpoSectionRoot,

        GpoSectionUser,

        GpoSectionMachine,
    }

    public enum GpoPart
    {
        Root,

        User,

        Machine,

        /// <summary>
        /// The name the software installation code uses for the machine part.
        /// </summary>
        Computer = Machine,
    }

    /// <summary>
    /// The bits combine, so a link that is both disabled and forced carries 0x0003.
    /// </summary>
    [Flags]
    internal enum GroupPolicyLinkOption
    {
        Disable = 0x0001,

        Force = 0x0002,
    }

    internal enum GroupPolicyOption
    {
        DisableUser = 0x0001,

        DiableMachine = 0x0002,
    }

    public enum GroupPolicyObjectTypes
    {
        GpoTypeLocal,

        GpoTypeRemote,

        GpoTypeDs,
    }

    /// <summary>
    /// With InterfaceIsIUnknown the runtime calls each method by its slot position. The declaration
    /// order below must therefore match the native vtable; inserting or reordering a method sends
    /// every later call to the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("EA502723-A23D-11d1-A7D3-0000F87571E3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IComGroupPolicyObject
    {
        void New([MarshalAs(UnmanagedType.LPWStr)] string pszDomainName, [MarshalAs(UnmanagedType.LPWStr)]  string pszDisplayName, uint flags);

        void OpenDSGPO([MarshalAs(UnmanagedType.LPWStr)] string pszPath, uint flags);

        void OpenLocalMachineGPO(uint flags);

        void OpenRemoteMachineGPO([MarshalAs(UnmanagedType.LPWStr)] string pszComputerName, uint flags);

        void Save([MarshalAs(UnmanagedType.Bool)] bool machine, [MarshalAs(UnmanagedType.Bool)]  bool add, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] guidExtension, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  byte[] guidSnapIn);

        void Delete();

        /// <summary>
        /// The caller sizes each StringBuilder and passes that same capacity as the length
        /// argument, for example capacity 260 with cchMaxLength 260, so the native side has a known
        /// limit.
        /// </summary>
        void GetName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cchMaxLength);

        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDisplayName, int cchMaxLength);

        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName);

        void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszPath, int cchMaxPath);

        void GetDSPath(GpoSection section, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszPath, int cchMaxPath);

        void GetFileSysPath(GpoSection section, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszPath, int cchMaxPath);

        System.IntPtr GetRegistryKey(GpoSection section);

        uint GetOptions();

        void SetOptions(uint dwOptions, uint dwMask);

        void GetType(out GroupPolicyObjectTypes type);

        void GetMachineName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder machineName, int cchMaxLength);

        uint GetPropertySheetPages(out System.IntPtr hPages);
    }
}
