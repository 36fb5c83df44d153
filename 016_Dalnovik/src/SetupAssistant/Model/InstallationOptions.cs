using System; 

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// InstallationOptions
    /// Combination of refactored flags from:
    /// http://msdn2.microsoft.com/en-us/library/aa370532(VS.85).aspx
    /// </summary>
    [Flags]
    public enum InstallationOptions
    {
        /// <summary>
        /// No member is zero, so an empty combination has no name. Bits 0x2, 0x4, 0x10 and 0x40000
        /// are unassigned. For example, Assign | InstallAtLogOn is 0x2400.
        /// </summary>
        Remove = 0x1, //y
        Publish = 0x8, //n
        ShowInAddRemoveProgram = 0x20, //n
        InstallAppByFileExtActivation = 0x40, //n
        LeaveAlreadyInstalledApp = 0x80, //n
        RemoveAlreadyInstalledApp = 0x100, //n
        ShowUpgrade = 0x200, //n
        Assign = 0x400, //y
        OrphanOnPolicyRemoval = 0x800, //y
        UninstallOnPolicyRemoval = 0x1000, //n
        InstallAtLogOn = 0x2000, //y
        RequireUpgrade = 0x4000, //n
        MinimalInstallUI = 0x8000, //n
        NotInstallInWin64 = 0x10000, //y
        IgnoreLanguage = 0x20000, //n
        UILevelBasic = 0x80000, //n
        /// <summary>
        /// The names the software installation code tests for an assigned package and for one
        /// that is removed from the computers that installed it.
        /// </summary>
        AssignedAndAutoInstall = Assign,
        ForceUpgradeAlreadyInstalledApp = RemoveAlreadyInstalledApp
    }
}
