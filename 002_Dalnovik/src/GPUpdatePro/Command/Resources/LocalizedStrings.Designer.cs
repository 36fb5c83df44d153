namespace Dalnovik.GPUpdatePro.Command.Resources {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    public class LocalizedStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal LocalizedStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Dalnovik.GPUpdatePro.Command.Resources.LocalizedStrings", typeof(LocalizedStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ColumnComputerName {
            get {
                return ResourceManager.GetString("ColumnComputerName", resourceCulture);
            }
        }
        
        public static string ColumnStateName {
            get {
                return ResourceManager.GetString("ColumnStateName", resourceCulture);
            }
        }
        
        public static string CompletedName {
            get {
                return ResourceManager.GetString("CompletedName", resourceCulture);
            }
        }
        
        public static string DisplayNameArguments {
            get {
                return ResourceManager.GetString("DisplayNameArguments", resourceCulture);
            }
        }
        
        public static string DisplayNameCommand {
            get {
                return ResourceManager.GetString("DisplayNameCommand", resourceCulture);
            }
        }
        
        public static string DisplayNameConsole {
            get {
                return ResourceManager.GetString("DisplayNameConsole", resourceCulture);
            }
        }
        
        public static string DisplayNameDriveLetter {
            get {
                return ResourceManager.GetString("DisplayNameDriveLetter", resourceCulture);
            }
        }
        
        public static string DisplayNameFullScreen {
            get {
                return ResourceManager.GetString("DisplayNameFullScreen", resourceCulture);
            }
        }
        
        public static string DisplayNameKey {
            get {
                return ResourceManager.GetString("DisplayNameKey", resourceCulture);
            }
        }
        
        public static string DisplayNameMessage {
            get {
                return ResourceManager.GetString("DisplayNameMessage", resourceCulture);
            }
        }
        
        public static string DisplayNameNoPing {
            get {
                return ResourceManager.GetString("DisplayNameNoPing", resourceCulture);
            }
        }
        
        public static string DisplayNamePingBeforeExecuteTimeout {
            get {
                return ResourceManager.GetString("DisplayNamePingBeforeExecuteTimeout", resourceCulture);
            }
        }
        
        public static string DisplayNamePingTimeout {
            get {
                return ResourceManager.GetString("DisplayNamePingTimeout", resourceCulture);
            }
        }
        
        public static string DisplayNameRemoteArguments {
            get {
                return ResourceManager.GetString("DisplayNameRemoteArguments", resourceCulture);
            }
        }
        
        public static string DisplayNameRemoteCommand {
            get {
                return ResourceManager.GetString("DisplayNameRemoteCommand", resourceCulture);
            }
        }
        
        public static string DisplayNameValue {
            get {
                return ResourceManager.GetString("DisplayNameValue", resourceCulture);
            }
        }
        
        public static string ErrorMessageBoxWolInitiationCaption {
            get {
                return ResourceManager.GetString("ErrorMessageBoxWolInitiationCaption", resourceCulture);
            }
        }
        
        public static string ErrorMessageBoxWolInitiationText {
            get {
                return ResourceManager.GetString("ErrorMessageBoxWolInitiationText", resourceCulture);
            }
        }
        
        public static string ErrorTextAccessDenied {
            get {
                return ResourceManager.GetString("ErrorTextAccessDenied", resourceCulture);
            }
        }
        
        public static string ErrorTextComputerLocked {
            get {
                return ResourceManager.GetString("ErrorTextComputerLocked", resourceCulture);
            }
        }
        
        public static string ErrorTextComputerOffline {
            get {
                return ResourceManager.GetString("ErrorTextComputerOffline", resourceCulture);
            }
        }
        
        public static string ErrorTextNoFqdn {
            get {
                return ResourceManager.GetString("ErrorTextNoFqdn", resourceCulture);
            }
        }
        
        public static string ErrorTextNoOperatingSystem {
            get {
                return ResourceManager.GetString("ErrorTextNoOperatingSystem", resourceCulture);
            }
        }
        
        public static string EventLogErrorTextDhcpAccessDenied {
            get {
                return ResourceManager.GetString("EventLogErrorTextDhcpAccessDenied", resourceCulture);
            }
        }
        
        public static string EventLogErrorTextDhcpClientNotFound {
            get {
                return ResourceManager.GetString("EventLogErrorTextDhcpClientNotFound", resourceCulture);
            }
        }
        
        public static string EventLogErrorTextDhcpNoClientOnServer {
            get {
                return ResourceManager.GetString("EventLogErrorTextDhcpNoClientOnServer", resourceCulture);
            }
        }
        
        public static string EventlogErrorTextDhcpServerOffline {
            get {
                return ResourceManager.GetString("EventlogErrorTextDhcpServerOffline", resourceCulture);
            }
        }
        
        public static string EventLogErrorTextDhcpWin32Error {
            get {
                return ResourceManager.GetString("EventLogErrorTextDhcpWin32Error", resourceCulture);
            }
        }
        
        public static string GpupdateHeader {
            get {
                return ResourceManager.GetString("GpupdateHeader", resourceCulture);
            }
        }
        
        public static string LinkHelp {
            get {
                return ResourceManager.GetString("LinkHelp", resourceCulture);
            }
        }
        
        public static string LinkHome {
            get {
                return ResourceManager.GetString("LinkHome", resourceCulture);
            }
        }
        
        public static string LinkUpdates {
            get {
                return ResourceManager.GetString("LinkUpdates", resourceCulture);
            }
        }
        
        public static string OnlineHelpLinkName {
            get {
                return ResourceManager.GetString("OnlineHelpLinkName", resourceCulture);
            }
        }
        
        public static string RestartComputersConnecting {
            get {
                return ResourceManager.GetString("RestartComputersConnecting", resourceCulture);
            }
        }
        
        public static string RestartComputersHeader {
            get {
                return ResourceManager.GetString("RestartComputersHeader", resourceCulture);
            }
        }
        
        public static string RestartComputersOk {
            get {
                return ResourceManager.GetString("RestartComputersOk", resourceCulture);
            }
        }
        
        public static string RestartComputersRebooting {
            get {
                return ResourceManager.GetString("RestartComputersRebooting", resourceCulture);
            }
        }
        
        public static string SettingsFormButtonCancel {
            get {
                return ResourceManager.GetString("SettingsFormButtonCancel", resourceCulture);
            }
        }
        
        public static string SettingsFormButtonOk {
            get {
                return ResourceManager.GetString("SettingsFormButtonOk", resourceCulture);
            }
        }
        
        public static string SettingsFormEndUserMessage {
            get {
                return ResourceManager.GetString("SettingsFormEndUserMessage", resourceCulture);
            }
        }
        
        public static string SettingsFormForceGpupdate {
            get {
                return ResourceManager.GetString("SettingsFormForceGpupdate", resourceCulture);
            }
        }
        
        public static string SettingsFormForceShutdown {
            get {
                return ResourceManager.GetString("SettingsFormForceShutdown", resourceCulture);
            }
        }
        
        public static string SettingsFormGpupdateMessage {
            get {
                return ResourceManager.GetString("SettingsFormGpupdateMessage", resourceCulture);
            }
        }
        
        public static string SettingsFormRestartMessage {
            get {
                return ResourceManager.GetString("SettingsFormRestartMessage", resourceCulture);
            }
        }
        
        public static string SettingsFormShutdownEnduserMessage {
            get {
                return ResourceManager.GetString("SettingsFormShutdownEnduserMessage", resourceCulture);
            }
        }
        
        public static string SettingsFormShutdownMessage {
            get {
                return ResourceManager.GetString("SettingsFormShutdownMessage", resourceCulture);
            }
        }
        
        public static string SettingsFormShutdownTimer {
            get {
                return ResourceManager.GetString("SettingsFormShutdownTimer", resourceCulture);
            }
        }
        
        public static string SettingsFormTheme {
            get {
                return ResourceManager.GetString("SettingsFormTheme", resourceCulture);
            }
        }
        
        public static string SettingsFormWakeupMessage {
            get {
                return ResourceManager.GetString("SettingsFormWakeupMessage", resourceCulture);
            }
        }
        
        public static string ShutdownComputersHeader {
            get {
                return ResourceManager.GetString("ShutdownComputersHeader", resourceCulture);
            }
        }
        
        public static string CaltafenGPUpdateEventLogSource {
            get {
                return ResourceManager.GetString("CaltafenGPUpdateEventLogSource", resourceCulture);
            }
        }
        
        public static string StartComputersHeader {
            get {
                return ResourceManager.GetString("StartComputersHeader", resourceCulture);
            }
        }
        
        public static string StateErrorName {
            get {
                return ResourceManager.GetString("StateErrorName", resourceCulture);
            }
        }
        
        public static string StateOfflineName {
            get {
                return ResourceManager.GetString("StateOfflineName", resourceCulture);
            }
        }
        
        public static string StateSuccessName {
            get {
                return ResourceManager.GetString("StateSuccessName", resourceCulture);
            }
        }
        
        public static string StateWorkingName {
            get {
                return ResourceManager.GetString("StateWorkingName", resourceCulture);
            }
        }
        
        public static string UpdatesLinkName {
            get {
                return ResourceManager.GetString("UpdatesLinkName", resourceCulture);
            }
        }
        
        public static string VersionLabel {
            get {
                return ResourceManager.GetString("VersionLabel", resourceCulture);
            }
        }
        
        public static string WorkingTextAccessDeniedToDhcpServer {
            get {
                return ResourceManager.GetString("WorkingTextAccessDeniedToDhcpServer", resourceCulture);
            }
        }
        
        public static string WorkingTextDhcpServerOffline {
            get {
                return ResourceManager.GetString("WorkingTextDhcpServerOffline", resourceCulture);
            }
        }
        
        public static string WorkingTextError {
            get {
                return ResourceManager.GetString("WorkingTextError", resourceCulture);
            }
        }
        
        public static string WorkingTextGposApplied {
            get {
                return ResourceManager.GetString("WorkingTextGposApplied", resourceCulture);
            }
        }
        
        public static string WorkingTextMagicPacketSent {
            get {
                return ResourceManager.GetString("WorkingTextMagicPacketSent", resourceCulture);
            }
        }
        
        public static string WorkingTextNotFoundInDhcp {
            get {
                return ResourceManager.GetString("WorkingTextNotFoundInDhcp", resourceCulture);
            }
        }
        
        public static string WorkingTextPrepareToApplyGpos {
            get {
                return ResourceManager.GetString("WorkingTextPrepareToApplyGpos", resourceCulture);
            }
        }
        
        public static string WorkingTextQueryDhcpServer {
            get {
                return ResourceManager.GetString("WorkingTextQueryDhcpServer", resourceCulture);
            }
        }
        
        public static string WorkingTextRestartingComputerDone {
            get {
                return ResourceManager.GetString("WorkingTextRestartingComputerDone", resourceCulture);
            }
        }
        
        public static string WorkingTextRestartingComputerStart {
            get {
                return ResourceManager.GetString("WorkingTextRestartingComputerStart", resourceCulture);
            }
        }
        
        public static string WorkingTextSendingMagicPacket {
            get {
                return ResourceManager.GetString("WorkingTextSendingMagicPacket", resourceCulture);
            }
        }
        
        public static string WorkingTextShutDownComputerDone {
            get {
                return ResourceManager.GetString("WorkingTextShutDownComputerDone", resourceCulture);
            }
        }
        
        public static string WorkingTextShutDownComputerStart {
            get {
                return ResourceManager.GetString("WorkingTextShutDownComputerStart", resourceCulture);
            }
        }
    }
}
