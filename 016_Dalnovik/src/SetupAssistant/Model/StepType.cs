/*
 * Gives each kind of setup step a number, then adds seven extra names that reuse numbers already
 * given. No member before the aliases has an explicit value, so a member's position alone fixes
 * its number.
 */
namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Unique identifiers for all StepBase types. (Used during deserialization)
    /// </summary>
    public enum StepType
    {
        /// <summary>
        /// DummyStep is 0 and each later member is one more, so SelectDatabase is 15 and
        /// SPDownloadClientInstallationFiles is 56. Inserting or moving a member shifts every
        /// number after it.
        /// </summary>
        DummyStep,
        DisplaySpecifier,
        InstallMsi,
        DotNetFrameworkInstalled,
        PowerShellInstalled,
        EnterpriseAdminUser,
        SelectUser,
        SelectLdapPath,
        SelectTime,
        SelectComputer,
        SelectDomainController,
        LocalAdministrator,
        ServerOperatingSystem,
        SelectWebsite,
        IisInstalled,
        SelectDatabase,
        InstallDatabase,
        HttpServerReservation,
        CreateSecurityGroup,
        SmtpConfiguration,
        VerifyProductInstalledVersion,
        DomainAdminUser,
        SelectShare,
        CreateShare,
        CopyFiles,
        SelectGPO,
        DeployGpsi,
        DelegateWdsAdRights,
        ValidateWAIKInstallation,
        SelectDrive,
        OperatingSystemCheck,
        SelectCertificate,
        TrustedForDelegation,
        SPRSecuritySettings,
        SPRNotificationSettings,
        SPRHelpdeskNotificationSettings,
        SPPSentinelInstallation,
        SPRSelectWebsite,
        SPRUpdateConnectionPoint,
        SPRTrustedForDelegation,
        FindSpn,
        CreateSpn,
        InstallUpdate,
        AppDeploySecuritySettings,
        AddUserToGroup,
        UpdateMdt,
        IncreaseImageServerRepositoryVersion,
        ValidateAdkInstallation,
        UpdateMachineConfigPerfCounterSize,
        InstallHttpActivation,
        SmtpAdvancedConfiguration,
        SelectMdtVersion,
        MdtSelectionInstalled,
        MdtVersionInstalled,
        ValidateAdkNotInstallation,
        OldMdtVersionInstalled,
        SPDownloadClientInstallationFiles,
        /// <summary>
        /// The names the setup assistant's dialogs use for some of the steps above, with their
        /// values. New step kinds go above these names.
        /// </summary>
        SelectSqlInstance = SelectDatabase,
        /// <summary>
        /// Each alias shares its value with an earlier member, so parsing either name gives the
        /// same step, while ToString on that value may return either name.
        /// </summary>
        DownloadClientInstallationFiles = SPDownloadClientInstallationFiles,
        SelectWebSite = SelectWebsite,
        SPRSelectWebSite = SPRSelectWebsite,
        ActiveDirectoryBrowser = SelectLdapPath,
        SPRNotificationSettingsStep = SPRNotificationSettings,
        /// <summary>
        /// A member added after this one without an explicit value would get this value plus one:
        /// 35 + 1 = 36, which is already SPPSentinelInstallation.
        /// </summary>
        SPRHelpdeskNotificationSettingsStep = SPRHelpdeskNotificationSettings
    }
}
