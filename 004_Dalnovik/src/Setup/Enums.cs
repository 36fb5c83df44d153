/*
 * Windows Installer enumerations and two data structs for products and features. Some sets are
 * flags whose composite members are bitwise ORs of single bits, while others are plain numbered
 * codes; several names alias one value, so formatting such a value shows only one of its names.
 */
using System;

namespace Dalnovik.Setup
{
    /// <summary>
    /// Same values as the single bits of MsiInstallContexts, but without Flags, so combinations
    /// don't format as names.
    /// </summary>
    public enum InstallContexts
    {
        UserManaged = 1,
        UserUnmanaged = 2,
        Machine = 4,
    }
    public enum InstallState
    {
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
        Default = 5
    }

    public enum InstallLevel
    {
        Default = 0,
        Minimum = 1,
        Maximum = 65535
    }

    public enum InstallTypes
    {
        Default = 0,
        NetworkImage = 1,
        SingleInstance = 2
    }

    [Flags]
    public enum MsiInstallContexts
    {
        FirstVisible = 0,
        None = 0,
        UserManaged = 1,
        UserUnmanaged = 2,
        Machine = 4,
        /// <summary>
        /// 7 = UserManaged | UserUnmanaged | Machine; AllUserManaged (8) lies outside it.
        /// </summary>
        All = 7,
        AllUserManaged = 8
    }

    [Flags]
    public enum MsiInstallLogMode : uint
    {
        None = 0U,
        FatalExit = 1U,
        Error = 2U,
        Warning = 4U,
        User = 8U,
        Info = 16U, // 0x00000010
        ResolveSource = 64U, // 0x00000040
        OutOfDiskSpace = 128U, // 0x00000080
        ActionStart = 256U, // 0x00000100
        ActionData = 512U, // 0x00000200
        CommonData = 2048U, // 0x00000800
        PropertyDump = 1024U, // 0x00000400
        Verbose = 4096U, // 0x00001000
        ExtraDebug = 8192U, // 0x00002000
        /// <summary>
        /// Progress shares 1024 with PropertyDump, Initialize 4096 with Verbose and Terminate 8192
        /// with ExtraDebug, so these names cannot be told apart by value.
        /// </summary>
        Progress = 1024U, // 0x00000400
        Initialize = 4096U, // 0x00001000
        Terminate = 8192U, // 0x00002000
        ShowDialog = 16384U, // 0x00004000
        /// <summary>
        /// 0x4F0F = FatalExit|Error|Warning|User (0xF), ActionStart|ActionData|Progress|CommonData
        /// (0xF00) and ShowDialog (0x4000).
        /// </summary>
        ExternalUI = 20239U, // 0x00004F0F
    }

    /// <summary>
    /// Not flags: each value is its position times 16777216 (1 &lt;&lt; 24), e.g. ShowDialog 14 ×
    /// 16777216 = 234881024.
    /// </summary>
    public enum MsiInstallMessage : long
    {
        FatalExit = 0,
        Error = 16777216,
        Warning = 33554432,
        User = 50331648,
        Info = 67108864,
        FilesInUse = 83886080,
        ResolveSource = 100663296,
        OutOfDiskSpace = 117440512,
        ActionStart = 134217728,
        ActionData = 150994944,
        Progress = 167772160,
        CommonData = 184549376,
        Initialize = 201326592,
        Terminate = 218103808,
        ShowDialog = 234881024
    }

    [Flags]
    public enum RepairTypes
    {
        FileMissing = 2,
        FileOlderVersion = 4,
        FileEqualVersion = 8,
        FileExactVersion = 16, // 0x00000010
        FileVerify = 32, // 0x00000020
        FileReplace = 64, // 0x00000040
        MachineData = 128, // 0x00000080
        UserData = 256, // 0x00000100
        ShortCut = 512, // 0x00000200
        Package = 1024, // 0x00000400
    }

    /// <summary>
    /// Values 0 to 5 are levels that overlap bitwise (Basic 3 = Default|None), while 32 to 256 are
    /// single bits ORed onto a level, e.g. Basic|ProgressOnly = 67.
    /// </summary>
    [Flags]
    public enum UserInterfaceLevels
    {
        NoChange = 0,
        Default = 1,
        None = 2,
        /// <summary>
        /// The name callers use for a run without any user interface.
        /// </summary>
        Hidden = None,
        Basic = 3,
        Reduced = 4,
        Full = 5,
        EndDialog = 128,
        ProgressOnly = 64,
        HideCancel = 32,
        SourceResolution = 256,
    }

    /// <summary>
    /// The states a patch enumeration is filtered by; All takes every state.
    /// </summary>
    [Flags]
    public enum MsiPatchState
    {
        /// <summary>
        /// Being 0, HasFlag(MSIPATCHSTATE_INVALID) is true for every value, so test it with
        /// equality.
        /// </summary>
        MSIPATCHSTATE_INVALID = 0,
        MSIPATCHSTATE_APPLIED = 1,
        MSIPATCHSTATE_SUPERSEDED = 2,
        MSIPATCHSTATE_OBSOLETED = 4,
        MSIPATCHSTATE_REGISTERED = 8,
        MSIPATCHSTATE_ALL = 15
    }

    public struct WindowsInstallerProductContextInformation
    {
        public InstallContexts InstallContext;
        public Guid ProductGuid;
        public string UserSid;
    }

    public struct WindowsInstallerProductFeatureInfo
    {
        public DateTime FeatureLastUsage;
        public string FeatureName;
        public string FeatureParentName;
        public int FeatureUsageCount;
    }

    [Flags]
    public enum AdvertiseScriptFlags
    {
        CacheInfo = 1,
        ShortCuts = 4,
        MachineAssign = 8,
        /// <summary>
        /// 384 = RegistryClassInfo | RegistryExtensionInfo; RegistryData 416 adds
        /// RegistryConfigurationInfo (32).
        /// </summary>
        RegistryApplicationInfo = 384, // 0x00000180
        RegistryConfigurationInfo = 32, // 0x00000020
        ValidateTransformsList = 64, // 0x00000040
        RegistryClassInfo = 128, // 0x00000080
        RegistryExtensionInfo = 256, // 0x00000100
        RegistryData = 416, // 0x000001A0
    }
}
