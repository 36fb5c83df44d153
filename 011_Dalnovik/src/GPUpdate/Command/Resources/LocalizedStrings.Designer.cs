namespace Dalnovik.GPUpdate.Command.Resources {
    using System;
    
    
    /// <summary>
    ///   Ett högnivåresurssträngklass för lokalisering o.s.v.
    /// </summary>
    // Generated av StronglyTypedResourceBuilder
    // klass via ett verktyg såsom ResGen eller Visual Studio.
    // För att lägga till eller ta bort ett medlem, redigera din .ResX-fil och kör sedan ResGen
    // med /str-alternativet, eller så bygger du om ditt VS-projekt.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class LocalizedStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal LocalizedStrings() {
        }
        
        /// <summary>
        ///   Returnerar den cachelagrade ResourceManager-instans som används av den här klassen.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Dalnovik.GPUpdate.Command.Resources.LocalizedStrings", typeof(LocalizedStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Åsidosätter den aktuella trådens CurrentUICulture-egenskap för alla
        ///   resurshanteraråtkomster med den här starkt typade resursklassen.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Computer name&quot;.
        /// </summary>
        public static string ColumnComputerName {
            get {
                return ResourceManager.GetString("ColumnComputerName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;State&quot;.
        /// </summary>
        public static string ColumnStateName {
            get {
                return ResourceManager.GetString("ColumnStateName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Completed&quot;.
        /// </summary>
        public static string CompletedName {
            get {
                return ResourceManager.GetString("CompletedName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;{0} - {1}&quot;.
        /// </summary>
        public static string DhcpErrorFormat {
            get {
                return ResourceManager.GetString("DhcpErrorFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;DHCP Server&quot;.
        /// </summary>
        public static string DisplayNameDhcpServer {
            get {
                return ResourceManager.GetString("DisplayNameDhcpServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Force logoff&quot;.
        /// </summary>
        public static string DisplayNameForce {
            get {
                return ResourceManager.GetString("DisplayNameForce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Force close applications&quot;.
        /// </summary>
        public static string DisplayNameForceCloseApplications {
            get {
                return ResourceManager.GetString("DisplayNameForceCloseApplications", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Message&quot;.
        /// </summary>
        public static string DisplayNameMessage {
            get {
                return ResourceManager.GetString("DisplayNameMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Do not check ping state&quot;.
        /// </summary>
        public static string DisplayNameNoPing {
            get {
                return ResourceManager.GetString("DisplayNameNoPing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Time out in milliseconds&quot;.
        /// </summary>
        public static string DisplayNamePingTimeout {
            get {
                return ResourceManager.GetString("DisplayNamePingTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Port&quot;.
        /// </summary>
        public static string DisplayNamePort {
            get {
                return ResourceManager.GetString("DisplayNamePort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Wait for start&quot;.
        /// </summary>
        public static string DisplayNameWaitForStart {
            get {
                return ResourceManager.GetString("DisplayNameWaitForStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Wait for start in seconds&quot;.
        /// </summary>
        public static string DisplayNameWaitForStartSeconds {
            get {
                return ResourceManager.GetString("DisplayNameWaitForStartSeconds", resourceCulture);
            }
        }

        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Warning time&quot;.
        /// </summary>
        public static string DisplayNameWarningTime {
            get {
                return ResourceManager.GetString("DisplayNameWarningTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Wake on LAN&quot;.
        /// </summary>
        public static string ErrorMessageBoxWolInitiationCaption {
            get {
                return ResourceManager.GetString("ErrorMessageBoxWolInitiationCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Failed to initiate WOL functionality.
        ///Possible reason is that you don&apos;t have W [rest of string was truncated]&quot;;.
        /// </summary>
        public static string ErrorMessageBoxWolInitiationText {
            get {
                return ResourceManager.GetString("ErrorMessageBoxWolInitiationText", resourceCulture);
            }
        }

        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Access was denied on the remote computer.&quot;.
        /// </summary>
        public static string ErrorTextAccessDenied {
            get {
                return ResourceManager.GetString("ErrorTextAccessDenied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Remote computer is locked by another application.&quot;.
        /// </summary>
        public static string ErrorTextComputerLocked {
            get {
                return ResourceManager.GetString("ErrorTextComputerLocked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Connection failed - computer is probably offline.&quot;.
        /// </summary>
        public static string ErrorTextComputerOffline {
            get {
                return ResourceManager.GetString("ErrorTextComputerOffline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;No FQDN found for specified computer, cannot continue.&quot;.
        /// </summary>
        public static string ErrorTextNoFqdn {
            get {
                return ResourceManager.GetString("ErrorTextNoFqdn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Operating system could not be determined.&quot;.
        /// </summary>
        public static string ErrorTextNoOperatingSystem {
            get {
                return ResourceManager.GetString("ErrorTextNoOperatingSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Access was denied when attempting to query the DHCP server for the host information about {0}.
        ///The operation failed.&quot;.
        /// </summary>
        public static string EventLogErrorTextDhcpAccessDenied {
            get {
                return ResourceManager.GetString("EventLogErrorTextDhcpAccessDenied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;An error occurred when trying identify the client MAC address for the computer {0}.
        ///The operation stopped at the client with name {1}.&quot;.
        /// </summary>
        public static string EventLogErrorTextDhcpClientNotFound {
            get {
                return ResourceManager.GetString("EventLogErrorTextDhcpClientNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;A client with name {1} does not exist at the DHCP server {0}.
        ///The operation failed.&quot;.
        /// </summary>
        public static string EventLogErrorTextDhcpNoClientOnServer {
            get {
                return ResourceManager.GetString("EventLogErrorTextDhcpNoClientOnServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;The DHCP {0} is not active.&quot;.
        /// </summary>
        public static string EventlogErrorTextDhcpServerOffline {
            get {
                return ResourceManager.GetString("EventlogErrorTextDhcpServerOffline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;There was an error when trying to execute the command on the DHCP Server {0} - Win32 Error: {1}.&quot;.
        /// </summary>
        public static string EventLogErrorTextDhcpWin32Error {
            get {
                return ResourceManager.GetString("EventLogErrorTextDhcpWin32Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Caltafen GPUpdate&quot;.
        /// </summary>
        public static string GpupdateHeader {
            get {
                return ResourceManager.GetString("GpupdateHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Help&quot;.
        /// </summary>
        public static string LinkHelp {
            get {
                return ResourceManager.GetString("LinkHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Go to homepage&quot;.
        /// </summary>
        public static string LinkHome {
            get {
                return ResourceManager.GetString("LinkHome", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Check for updates&quot;.
        /// </summary>
        public static string LinkUpdates {
            get {
                return ResourceManager.GetString("LinkUpdates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Online help&quot;.
        /// </summary>
        public static string OnlineHelpLinkName {
            get {
                return ResourceManager.GetString("OnlineHelpLinkName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Connecting to remote computer&quot;.
        /// </summary>
        public static string RestartComputersConnecting {
            get {
                return ResourceManager.GetString("RestartComputersConnecting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Restarting computers&quot;.
        /// </summary>
        public static string RestartComputersHeader {
            get {
                return ResourceManager.GetString("RestartComputersHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Completed&quot;.
        /// </summary>
        public static string RestartComputersOk {
            get {
                return ResourceManager.GetString("RestartComputersOk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Rebooting&quot;.
        /// </summary>
        public static string RestartComputersRebooting {
            get {
                return ResourceManager.GetString("RestartComputersRebooting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Cancel&quot;.
        /// </summary>
        public static string SettingsFormButtonCancel {
            get {
                return ResourceManager.GetString("SettingsFormButtonCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Ok&quot;.
        /// </summary>
        public static string SettingsFormButtonOk {
            get {
                return ResourceManager.GetString("SettingsFormButtonOk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Message for end user&quot;.
        /// </summary>
        public static string SettingsFormEndUserMessage {
            get {
                return ResourceManager.GetString("SettingsFormEndUserMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Force gpupdate on target computer&quot;.
        /// </summary>
        public static string SettingsFormForceGpupdate {
            get {
                return ResourceManager.GetString("SettingsFormForceGpupdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Force shutdown if failed to close all processes&quot;.
        /// </summary>
        public static string SettingsFormForceShutdown {
            get {
                return ResourceManager.GetString("SettingsFormForceShutdown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Gpupdate message&quot;.
        /// </summary>
        public static string SettingsFormGpupdateMessage {
            get {
                return ResourceManager.GetString("SettingsFormGpupdateMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Restart message&quot;.
        /// </summary>
        public static string SettingsFormRestartMessage {
            get {
                return ResourceManager.GetString("SettingsFormRestartMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Shutdown message for end user&quot;.
        /// </summary>
        public static string SettingsFormShutdownEnduserMessage {
            get {
                return ResourceManager.GetString("SettingsFormShutdownEnduserMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Shutdown message&quot;.
        /// </summary>
        public static string SettingsFormShutdownMessage {
            get {
                return ResourceManager.GetString("SettingsFormShutdownMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Timer for forced shutdown (seconds)&quot;.
        /// </summary>
        public static string SettingsFormShutdownTimer {
            get {
                return ResourceManager.GetString("SettingsFormShutdownTimer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Theme&quot;.
        /// </summary>
        public static string SettingsFormTheme {
            get {
                return ResourceManager.GetString("SettingsFormTheme", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Wake up message&quot;.
        /// </summary>
        public static string SettingsFormWakeupMessage {
            get {
                return ResourceManager.GetString("SettingsFormWakeupMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Shutting down computers&quot;.
        /// </summary>
        public static string ShutdownComputersHeader {
            get {
                return ResourceManager.GetString("ShutdownComputersHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Caltafen GPUpdate&quot;.
        /// </summary>
        public static string CaltafenGPUpdateEventLogSource {
            get {
                return ResourceManager.GetString("CaltafenGPUpdateEventLogSource", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Starting computers&quot;.
        /// </summary>
        public static string StartComputersHeader {
            get {
                return ResourceManager.GetString("StartComputersHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Failed&quot;.
        /// </summary>
        public static string StateErrorName {
            get {
                return ResourceManager.GetString("StateErrorName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Offline&quot;.
        /// </summary>
        public static string StateOfflineName {
            get {
                return ResourceManager.GetString("StateOfflineName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Success&quot;.
        /// </summary>
        public static string StateSuccessName {
            get {
                return ResourceManager.GetString("StateSuccessName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Working&quot;.
        /// </summary>
        public static string StateWorkingName {
            get {
                return ResourceManager.GetString("StateWorkingName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Check for updates&quot;.
        /// </summary>
        public static string UpdatesLinkName {
            get {
                return ResourceManager.GetString("UpdatesLinkName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Version {0}ProductMajorPart.{1}ProductMinorPart.{2}ProductBuildPart.{#} build {0}FileVersion&quot;.
        /// </summary>
        public static string VersionLabel {
            get {
                return ResourceManager.GetString("VersionLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Access denied while querying DHCP server&quot;.
        /// </summary>
        public static string WorkingTextAccessDeniedToDhcpServer {
            get {
                return ResourceManager.GetString("WorkingTextAccessDeniedToDhcpServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Remote DHCP server is offline&quot;.
        /// </summary>
        public static string WorkingTextDhcpServerOffline {
            get {
                return ResourceManager.GetString("WorkingTextDhcpServerOffline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Error occurred&quot;.
        /// </summary>
        public static string WorkingTextError {
            get {
                return ResourceManager.GetString("WorkingTextError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;GPOs applied&quot;.
        /// </summary>
        public static string WorkingTextGposApplied {
            get {
                return ResourceManager.GetString("WorkingTextGposApplied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;WOL magic packet sent&quot;.
        /// </summary>
        public static string WorkingTextMagicPacketSent {
            get {
                return ResourceManager.GetString("WorkingTextMagicPacketSent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Not found at remote DHCP server&quot;.
        /// </summary>
        public static string WorkingTextNotFoundInDhcp {
            get {
                return ResourceManager.GetString("WorkingTextNotFoundInDhcp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Apply GPOs&quot;.
        /// </summary>
        public static string WorkingTextPrepareToApplyGpos {
            get {
                return ResourceManager.GetString("WorkingTextPrepareToApplyGpos", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Query remote DHCP server&quot;.
        /// </summary>
        public static string WorkingTextQueryDhcpServer {
            get {
                return ResourceManager.GetString("WorkingTextQueryDhcpServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Remote DHCP server is not online&quot;.
        /// </summary>
        public static string WorkingTextRestartingComputerDone {
            get {
                return ResourceManager.GetString("WorkingTextRestartingComputerDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Restarting computer&quot;.
        /// </summary>
        public static string WorkingTextRestartingComputerStart {
            get {
                return ResourceManager.GetString("WorkingTextRestartingComputerStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Sending magic packet&quot;.
        /// </summary>
        public static string WorkingTextSendingMagicPacket {
            get {
                return ResourceManager.GetString("WorkingTextSendingMagicPacket", resourceCulture);
            }
        }

        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Computer successfully shut down&quot;.
        /// </summary>
        public static string WorkingTextShutDownComputerDone {
            get {
                return ResourceManager.GetString("WorkingTextShutDownComputerDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar &quot;Shutting down computer&quot;.
        /// </summary>
        public static string WorkingTextShutDownComputerStart {
            get {
                return ResourceManager.GetString("WorkingTextShutDownComputerStart", resourceCulture);
            }
        }
    }
}
