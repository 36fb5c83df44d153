/*
 * Mirrors Windows Installer API constants and records for managed code: install contexts,
 * advertise flags, UI levels, install levels and states, log modes, repair types, message types,
 * and product and feature structs. Flag enums combine with |, while InstallState and
 * MsiInstallMessage each hold one value.
 */
namespace Dalnovik.Setup
{
    using System;
    using System.Runtime.InteropServices;

    [Flags]
    public enum MsiInstallContexts
    {
        /// <summary>
        /// FirstVisible and None are both 0, so they compare equal, and HasFlag with either returns
        /// true for every value.
        /// </summary>
        FirstVisible = 0,
        None = 0,
        UserManaged = 1,
        UserUnmanaged = 2,
        Machine = 4,
        /// <summary>
        /// All is 1 | 2 | 4 = 7. It leaves out AllUserManaged (8), so that bit must be added
        /// explicitly.
        /// </summary>
        All = UserManaged | UserUnmanaged | Machine,
        AllUserManaged = 8
    }

    /// <summary>
    /// Uses the same numbers as the single context bits of MsiInstallContexts, so casting 1, 2 or 4
    /// between the two keeps its meaning.
    /// </summary>
    public enum InstallContexts
    {
        UserManaged = 1,
        UserUnmanaged = 2,
        Machine = 4
    }

    [Flags]
    public enum AdvertiseScriptFlags
    {
        CacheInfo = (1 << 0),
        ShortCuts = (1 << 2),
        MachineAssign = (1 << 3),
        /// <summary>
        /// Adding (1 &lt;&lt; 7) and (1 &lt;&lt; 8) equals OR because the bits differ: 128 + 256 =
        /// 384, the same as RegistryClassInfo | RegistryExtensionInfo.
        /// </summary>
        RegistryApplicationInfo = (1 << 7) + (1 << 8),
        RegistryConfigurationInfo = (1 << 5),
        ValidateTransformsList = (1 << 6),
        RegistryClassInfo = (1 << 7),
        RegistryExtensionInfo = (1 << 8),
        /// <summary>
        /// 384 + 32 = 416, covering the class, extension and configuration bits.
        /// </summary>
        RegistryData = RegistryApplicationInfo + RegistryConfigurationInfo,
    }

    /// <summary>
    /// The values 0 to 5 are counted levels, not separate bits, while 32, 64, 128 and 256 are
    /// modifiers. Basic | ProgressOnly gives 3 + 64 = 67. HasFlag(None) is true for Basic because 3
    /// &amp; 2 = 2, so compare the level part by value.
    /// </summary>
    [Flags]
    public enum UserInterfaceLevels
    {
        NoChange = 0,
        Default = 1,
        None = 2,
        Basic = 3,
        Reduced = 4,
        Full = 5,
        EndDialog = 128,
        ProgressOnly = 64,
        HideCancel = 32,
        SourceResolution = 256,
    }

    public enum InstallLevel
    {
        Default = 0,
        Minimum = 1,
        /// <summary>
        /// 0xFFFF is 65535.
        /// </summary>
        Maximum = 0xFFFF
    }

    public enum InstallState
    {
        /// <summary>
        /// Negative values report errors or conditions; 0 and above describe a product or feature
        /// state.
        /// </summary>
        BadConfiguration = -6,
        Incomplete = -5,
        SourceAbsent = -4,
        MoreData = -3,
        InvalidArgument = -2,
        Unknown = -1,
        Broken = 0,
        Advertised = 1,
        Absent = 2,
        Local = 3,
        Source = 4,
        Default = 5,
    }

    public enum InstallTypes
    {
        Default = 0,
        NetworkImage = 1,
        SingleInstance = 2
    }

    /// <summary>
    /// Names one installed product: its context, product GUID and the SID string of the owning
    /// user.
    /// </summary>
    public struct WindowsInstallerProductContextInformation
    {
        public InstallContexts InstallContext;
        public Guid ProductGuid;
        public string UserSid;
    }

    [Flags]
    public enum MsiInstallLogMode : uint
    {
        None = 0x0,
        FatalExit = 1 << 0,
        Error = 1 << 1,
        Warning = 1 << 2,
        User = 1 << 3,
        Info = 1 << 4,
        ResolveSource = 1 << 6,
        OutOfDiskSpace = 1 << 7,
        ActionStart = 1 << 8,
        ActionData = 1 << 9,
        PropertyDump = 1 << 10,
        CommonData = 1 << 11,
        Verbose = 1 << 12,
        ExtraDebug = 1 << 13,
        /// <summary>
        /// Progress, Initialize and Terminate reuse the bits of PropertyDump, Verbose and
        /// ExtraDebug, so a mask cannot tell each pair apart.
        /// </summary>
        Progress = PropertyDump,
        Initialize = Verbose,
        Terminate = ExtraDebug,
        ShowDialog = 1 << 14,
        /// <summary>
        /// 1 + 2 + 4 + 8 + 256 + 512 + 1024 + 2048 + 16384 = 20239. Info (16) is not included.
        /// </summary>
        ExternalUI = FatalExit | Error | Warning | User | 
                           ActionStart | ActionData | Progress | CommonData | ShowDialog
    };

    [Flags]
    public enum RepairTypes
    {
        /// <summary>
        /// Bit 0 is unused; for example FileMissing | FileReplace = 2 + 64 = 66.
        /// </summary>
        FileMissing = 1 << 1,
        FileOlderVersion = 1 << 2,
        FileEqualVersion = 1 << 3,
        FileExactVersion = 1 << 4,
        FileVerify = 1 << 5,
        FileReplace = 1 << 6,
        MachineData = 1 << 7,
        UserData = 1 << 8,
        ShortCut = 1 << 9,
        Package = 1 << 10
    }

    /// <summary>
    /// Each value is a type number shifted left 24 bits, and type n matches log bit 1 &lt;&lt; n.
    /// For example, Progress 0x0A000000 &gt;&gt; 24 = 10, and 1 &lt;&lt; 10 is
    /// MsiInstallLogMode.Progress.
    /// </summary>
    public enum MsiInstallMessage : long
    {
        FatalExit = 0x00000000,
        Error = 0x01000000,
        Warning = 0x02000000,
        User = 0x03000000,
        Info = 0x04000000,
        FilesInUse = 0x05000000,
        ResolveSource = 0x06000000,
        OutOfDiskSpace = 0x07000000,
        ActionStart = 0x08000000,
        ActionData = 0x09000000,
        Progress = 0x0A000000,
        CommonData = 0x0B000000,
        Initialize = 0x0C000000,
        Terminate = 0x0D000000,
        ShowDialog = 0x0E000000
    }

    /// <summary>
    /// Holds usage data for one feature: when it was last used, its name, its parent's name and a
    /// use count.
    /// </summary>
    public struct WindowsInstallerProductFeatureInfo
    {
        public DateTime FeatureLastUsage;
        public string FeatureName;
        public string FeatureParentName;
        public int FeatureUsageCount;
    }
}
