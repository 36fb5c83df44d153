/*
 * Carries out the setup assistant's user input and output through WPF and Windows Forms dialogs.
 * File prompts, error display and dialog display each go through an event whose default handler
 * the constructor subscribes, so other handlers can be attached to them. GetUserInput maps a
 * step's StepCommandAttribute type to a DialogData and a title, shows the dialog, and copies the
 * results into the step only when the dialog is applied. Computer and user selection run their own
 * flows, which write resolved names into the step's InputProperties.
 */
using System;
using System.DirectoryServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using Dalnovik.Diagnostics;
using Dalnovik.Extensions.Win32Wpf;
using Dalnovik.Identity;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.Model.Steps;
using Dalnovik.SetupAssistant.Services;
using Dalnovik.SetupAssistant.View;
using Dalnovik.Email;
using System.Diagnostics.CodeAnalysis;
using MessageBox = System.Windows.MessageBox;

namespace Dalnovik.SetupAssistant.ViewModel
{
    internal class GuiIOManager : IUserIOManager
    {
        /// <summary>
        /// The three default handlers are attached here. Because they are events, any handlers
        /// added later run as well, and for file and dialog requests the values they leave in the
        /// shared args are what the callers read.
        /// </summary>
        public GuiIOManager()
        {
            OnAskForFileName += FileBrowser.GetFileName;
            OnDisplayError += VMServices_OnDisplayError;
            OnDisplayDialog += VMServices_OnDisplayDialog;
        }
        public bool IsVisible
        {
            get { return true; }
        }
        /// <summary>
        /// Returns null when no handler is subscribed; otherwise it returns whatever FilePath the
        /// handlers left in the args.
        /// </summary>
        public string AskForFileName(string filterExpression)
        {
            string filePath = null;
            if (OnAskForFileName != null)
            {
                AskForFileEventArgs args = new AskForFileEventArgs(filterExpression);
                OnAskForFileName(null, args);
                filePath = args.FilePath;
            }
            return filePath;
        }
        /// <summary>
        /// Errors are routed through OnDisplayError, whose default handler marshals the display
        /// onto the UI dispatcher, so this method can be called from non-UI threads.
        /// </summary>
        public void DisplayError(Exception exception, string title)
        {
            if (OnDisplayError != null)
                OnDisplayError(null, new DisplayErrorEventArgs(exception, title));
        }
        public void DisplayError(string message, string title)
        {
            if (OnDisplayError != null)
                OnDisplayError(null, new DisplayErrorEventArgs(message, title));
        }
        /// <summary>
        /// The step's concrete class must carry StepCommandAttribute directly, because inherited
        /// attributes are not searched (false). With no attribute, the [0] index throws. Each case
        /// seeds the dialog data from the step where it has values to show and picks a title.
        /// SelectComputer and SelectUser return early through their own flows, and any other
        /// StepType throws ArgumentOutOfRangeException.
        /// </summary>
        public bool GetUserInput(StepBase stepBase)
        {
            StepCommandAttribute attrib = (StepCommandAttribute)stepBase.GetType().GetCustomAttributes(typeof(StepCommandAttribute), false)[0];
            DialogData dialogData;
            string title;
            switch (attrib.StepType)
            {
                case StepType.SelectSqlInstance:
                    dialogData = new SelectDatabaseData();
                    title = "Select Database Instance";
                    break;
                case StepType.SelectDomainController:
                    dialogData = new SelectDomainControllerData();
                    title = "Select Domain Controller";
                    break;
                case StepType.SelectGPO:
                    dialogData = new SelectGPOData();
                    title = "Select GPO...";
                    break;
                case StepType.DownloadClientInstallationFiles:
                    // The cast assumes that the attribute's StepType matches the step's class; a
                    // mismatch throws InvalidCastException.
                    SPDownloadClientInstallationFiles step = (SPDownloadClientInstallationFiles)stepBase;
                    dialogData = new DownloadClientData(step.TargetFolder, 
                                                        step.CertificateValidationEnabled,
                                                        step.ClientInformationXmlDownloadUrl);
                    title = "Download client installation files";
                    break;
                case StepType.SelectWebSite:
                    dialogData = new WebsiteData();
                    title = "Select Web Site";
                    break;
                case StepType.SPRSelectWebSite:
                    dialogData = new SPRSelectWebsiteData();
                    title = "Select Web Site";
                    break;
                case StepType.SelectShare:
                    var selectShare = (SelectShareCommand) stepBase;
                    dialogData = new SelectShareData
                        {
                            Share = selectShare.Share
                        };
                    title = "Select Share";
                    break;
                case StepType.SelectDrive:
                    dialogData = new SelectDriveData();
                    title = "Select Drive";
                    break;
                case StepType.ActiveDirectoryBrowser:
                    dialogData = new ActiveDirectoryBrowserVM();
                    title = "Select LDAP path";
                    break;
                case StepType.SelectCertificate:
                    title = "Select Certificate";
                    SelectCertificateCommand stepCert = (SelectCertificateCommand)stepBase;
                    dialogData = new SelectCertificateData(stepCert.StoreName, stepCert.StoreLocation);
                    break;
                case StepType.SmtpConfiguration:
                    var smtpConf = (SmtpConfigurationCommand) stepBase;
                    dialogData = new SmtpConfigurationData
                    {
                        ServerName = smtpConf.ServerName,
                        From = smtpConf.From

                    };
                    // A PortNumber of -1 means the step has no port, so the dialog data keeps its
                    // own default port.
                    if (smtpConf.PortNumber != -1)
                        ((SmtpConfigurationData) dialogData).Port = smtpConf.PortNumber;
                    title = "Configure Smtp Server settings";
                    break;
                case StepType.SmtpAdvancedConfiguration:
                    var conf = (SmtpAdvancedConfigurationCommand)stepBase;
                    dialogData = new SmtpAdvancedConfigurationData(conf.SmtpConfiguration);
                    title = "Configure Smtp Server settings";
                    break;
                case StepType.SelectComputer:
                    return GetComputerName((SelectComputer) stepBase);
                case StepType.SelectUser:
                    return GetAccountName((SelectUserCommand) stepBase);
                case StepType.SPRNotificationSettingsStep:
                    title = "Email Settings";
                    SPRNotificationSettingsCommand stepnotific = (SPRNotificationSettingsCommand)stepBase;
                    SmtpConfigurationWithSenderAndRecipient conf1 = new SmtpConfigurationWithSenderAndRecipient();
                    // The dialog edits a new configuration object filled from the step's
                    // dictionary form, not the step's own SmtpConfiguration instance.
                    conf1.FromDictionary(stepnotific.SmtpConfiguration.ToDictionary());
                    dialogData = new SPRNotificationSettingsData(conf1);
                    break;
                case StepType.SPRHelpdeskNotificationSettingsStep:
                    title = "Helpdesk Notification Settings";
                    SPRHelpdeskNotificationSettingsCommand notificationstep = (SPRHelpdeskNotificationSettingsCommand)stepBase;
                    dialogData = new SprHelpdeskNotificationSettingsData
                        {
                            Body = notificationstep.Body,
                            From = notificationstep.FromEmail,
                            To = notificationstep.ToEmail,
                            Subject = notificationstep.Subject
                        };                 
                    break;
                default:
                    throw new ArgumentOutOfRangeException("stepBase", "Invalid StepType");
            }
            // SetUserInput runs only when the dialog is applied, so cancelling leaves the step
            // unchanged and returns false.
            var applied = GetUserInput(dialogData, title);
            if (applied)
                dialogData.SetUserInput(stepBase);
            return applied;
        }
        /// <summary>
        /// Any exception from looking up ViewServices.ActiveWindow is swallowed. In that case, or
        /// when there is no active window, the message box is shown without an owner.
        /// </summary>
        public void DisplayMessage(string text, string caption)
        {
            Window currentWindow = null;
            try
            {
                currentWindow = ViewServices.ActiveWindow;
            }
            catch
            {
            }
            if (currentWindow != null)
                MessageBox.Show(currentWindow, text, caption, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// Returns the chosen path, or null when the dialog is closed with anything other than OK.
        /// The using block disposes the dialog either way.
        /// </summary>
        public string AskForFolder(string description, bool showNewFolderButton)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = showNewFolderButton;
                dialog.Description = description;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
        /// <summary>
        /// The AD picker is parented to the active WPF window through the GetIWin32Window adapter.
        /// </summary>
        public ADObject SelectADComputerObject()
        {
            return DirectoryBrowserServices.SelectADComputer(ViewServices.ActiveWindow.GetIWin32Window());
        }

        public ADObject SelectADUserObject()
        {
            return DirectoryBrowserServices.SelectADUser(ViewServices.ActiveWindow.GetIWin32Window());
        }

        public event EventHandler<DisplayErrorEventArgs> OnDisplayError;
        public event EventHandler<DisplayDialogEventArgs> OnDisplayDialog;
        public event EventHandler<AskForFileEventArgs> OnAskForFileName;

        /// <summary>
        /// Returns false when no OnDisplayDialog handler is subscribed. Otherwise it returns the
        /// Applied flag that the handlers set; the default handler sets it to the result of
        /// Dialog.DisplayDialog.
        /// </summary>
        internal bool GetUserInput(DialogData dialogData, string title)
        {
            bool res = false;
            if (OnDisplayDialog != null)
            {
                DisplayDialogEventArgs args = new DisplayDialogEventArgs(dialogData, title);
                OnDisplayDialog(null, args);
                res = args.Applied;
            }
            return res;
        }
        /// <summary>
        /// When the dialog is applied, the result is always true. The name stored is a DNS name
        /// only if the step asks for an FQDN and this computer is domain-joined. A typed name with
        /// no LdapPath is resolved by GetDnsName. A path beginning with "LDAP" (in any case) is
        /// also resolved by GetDnsName. Any other path is opened as a DirectoryEntry and its
        /// dNSHostName is read. In every other case the name is stored exactly as typed.
        /// </summary>
        private bool GetComputerName(SelectComputer step)
        {
            SelectComputerNameData computerNameData = new SelectComputerNameData();
            bool requiredDataEntered = false;
            if (GetUserInput(computerNameData, "Select computer account"))
            {
                if (step.UseFqdnName && SetupComputerIdentity.LocalComputerIsInDomain())
                {
                    string fqdnName;
                    if (string.IsNullOrEmpty(computerNameData.LdapPath)) //Enter ComputerName manually
                    {
                        fqdnName = SetupComputerIdentity.GetDnsName(computerNameData.ComputerName);
                    }
                    else
                    {
                        if (computerNameData.LdapPath.StartsWith("LDAP", StringComparison.OrdinalIgnoreCase))
                            fqdnName = SetupComputerIdentity.GetDnsName(computerNameData.LdapPath);
                        else
                        {
                            DirectoryEntry directoryEntry = new DirectoryEntry(computerNameData.LdapPath);
                            fqdnName = directoryEntry.Properties["dNSHostName"].Value.ToString();
                        }

                    }
                    step.InputProperties["ComputerName"] = fqdnName;
                }
                else
                {
                    step.InputProperties["ComputerName"] = computerNameData.ComputerName;
                }
                requiredDataEntered = true;
            }

            return requiredDataEntered;
        }

        /// <summary>
        /// Has two paths. If the step requires a password, a dialog collects the account name and
        /// password, and the domain parts are resolved from the name. If not, the AD user picker is
        /// used and every value is derived from the selected object's UPN. Both paths write
        /// UserName, UserDomain, UserDomainDns and User into InputProperties.
        /// </summary>
        private bool GetAccountName(SelectUserCommand step)
        {
            Tracer.LogEntrance(step);
            SelectAccountData accountData = new SelectAccountData();
            Tracer.Log("{0} requires password: {1}", step, step.RequirePassword);
            if (step.RequirePassword)
            {
                if (!GetUserInput(accountData, "Select user account"))
                    return Tracer.LogExit(false);
                string samCompatibleName = accountData.AccountName;
                Tracer.Log("samCompatibleName: '{0}'", samCompatibleName);
                // UserName and Password are stored before resolution. They stay in InputProperties
                // even if a later exception makes the method return false.
                step.InputProperties["UserName"] = samCompatibleName;
                step.InputProperties["Password"] = accountData.Password;

                try
                {
                    UserIdentity userID = new UserIdentity(samCompatibleName);
                    string domainFlatName = userID.DomainFlatName;
                    string domainDnsName = userID.DomainDnsName;
                    string userName = userID.FlatName.Value;
                    Tracer.Log("domainFlatName: '{0}'", domainFlatName);
                    Tracer.Log("domainDnsName: '{0}'", domainDnsName);
                    Tracer.Log("userName: '{0}'", userName);
                    step.InputProperties["UserDomain"] = domainFlatName;
                    step.InputProperties["UserDomainDns"] = domainDnsName;
                    step.InputProperties["User"] = userName;
                    return Tracer.LogExit(true);
                }
                catch (LocalUserException)
                {
                    //Local users will not be handled properly by UserIdentity class, SamCompatibleName is sufficient though
                    string[] nameParts = samCompatibleName.Split('\\');
                    if (nameParts.Length == 2)
                    {
                        step.InputProperties["UserDomain"] = nameParts[0];
                        step.InputProperties["User"] = nameParts[1];
                    }
                    return Tracer.LogExit(true);
                }
                catch (Exception ex)
                {
                    // Other resolution failures are only logged here. No error dialog is shown,
                    // unlike the picker path below.
                    SetupTracer.Log(ex);
                    return Tracer.LogExit(false);
                }
            }

            // No dialog is shown here: this path relies on the AD picker alone, and a null result
            // returns false before any property is written.
            ADObject ado = DirectoryBrowserServices.SelectADUser(ViewServices.ActiveWindow.GetIWin32Window());
            try
            {
                if (ado == null)
                    return Tracer.LogExit(false);
                UserIdentity userID = new UserIdentity(ado.Upn);
                string samCompatibleName = userID.SamCompatibleName.Value;
                string domainFlatName = userID.DomainFlatName;
                string domainDnsName = userID.DomainDnsName;
                string userName = userID.FlatName.Value;
                Tracer.Log("samCompatibleName: '{0}'", samCompatibleName);
                Tracer.Log("domainFlatName: '{0}'", domainFlatName);
                Tracer.Log("domainDnsName: '{0}'", domainDnsName);
                Tracer.Log("userName: '{0}'", userName);
                step.InputProperties["UserName"] = samCompatibleName;
                step.InputProperties["UserDomain"] = domainFlatName;
                step.InputProperties["UserDomainDns"] = domainDnsName;
                step.InputProperties["User"] = userName;
                return Tracer.LogExit(true);
            }
            catch (Exception ex)
            {
                SetupTracer.Log(ex);
                // On this path a failure is both logged and shown to the user through ErrorDialog.
                ErrorDialog.DisplayError(ex);
                return Tracer.LogExit(false);
            }
        }
        /// <summary>
        /// This is the default dialog handler. It shows the dialog modally over the active window
        /// and reports the result through e.Applied, which the internal GetUserInput reads.
        /// </summary>
        private static void VMServices_OnDisplayDialog(object sender, DisplayDialogEventArgs e)
        {
            e.Applied = Dialog.DisplayDialog(ViewServices.ActiveWindow, e.DataContext, e.Title);
        }
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#Invoke(System.Delegate,System.Object[])")]
        private static void VMServices_OnDisplayError(object sender, DisplayErrorEventArgs e)
        {
            // Dispatcher.Invoke is synchronous, so the raising thread waits until DoIt has run on
            // the UI thread.
            VMServices.UIDispatcher.Invoke(new DisplayErrorDelegate(DoIt), new object[] { e });
        }

        private delegate void DisplayErrorDelegate(DisplayErrorEventArgs e);

        public static void DoIt(DisplayErrorEventArgs e)
        {
            ErrorDialog.DisplayError(e.Exception, e.Message, e.Title);
        }

    }
}
