/*
 * Registers a service principal name for the local computer under a service account, and checks
 * that registration. The account is read from the "ServiceAccount" output property, and the
 * ServiceAccount getter turns it into the account's user principal name. Execute passes that
 * principal name and the "ServiceClassName" input to SpnManager; when access is denied it logs the
 * error and writes an event-log warning instead of failing. Validate looks up where the SPN for
 * the local DNS name and service class is registered and requires an exact ordinal match with the
 * same principal name.
 */
using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.Diagnostics;
using System.Globalization;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;
using Dalnovik.SetupAssistant.Model.Steps;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommand(StepType.CreateSpn)]
    public class CreateSpnCommand : StepBase
    {
        #region Properties

        private string ServiceClassName
        {
            get { return GetInputProperty("ServiceClassName"); }
        }

        private string ServiceAccount
        {
            get
            {
                UserIdentity accountPrincipal;
                // Stays empty when no service account is configured, and that empty value is then
                // used by both Execute and Validate.
                var serviceAccount = string.Empty;

                // Find the account which the service is assigned to
                var account = GetOutputProperty("ServiceAccount");
                if (!string.IsNullOrEmpty(account))
                {
                    accountPrincipal = new UserIdentity(account);

                    try
                    {
                        // Reading the principal name raises Win32Exception when the account has
                        // none; this is turned into a message telling the user how to add a logon
                        // name.
                        serviceAccount = accountPrincipal.PrincipalName.Value;
                    }
                    catch (Win32Exception)
                    {
                        throw new InvalidNameFormatException(string.Format(CultureInfo.InvariantCulture, "The selected service account ({0}) does not have a 'user principal name'.{1}{1}Either open the Active Directory Users and Computers adminstration console and add a 'User logon name' in the 'Account' tab for '{0}', or select another user.", account, Environment.NewLine));
                    }
                }
                return serviceAccount;
            }
        }

        #endregion Properties

        #region Constructors

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateSpnCommand" /> class.
        /// </summary>
        /// <param name="parentComponent">The parent component.</param>
        /// <param name="path">The path.</param>
        public CreateSpnCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        #endregion Constructor

        #endregion Constructors

        #region Methods

        #region Overrides

        protected internal override void Execute()
        {
            try
            {
                SpnManager.RegisterLocalComputerForServiceAccount(new UserIdentity(ServiceAccount), ServiceClassName);
            }
            catch (UnauthorizedAccessException e)
            {
                // Access-denied errors are logged and reported as a warning only, so Execute
                // completes and Validate decides whether the SPN is in place.
                Tracer.Log(e);
                Logger.LogToEventLog(e.Message, EventLogEntryType.Warning, EventLogIds.InsufficientADAccessRights);
            }
        }

        protected internal override bool Validate()
        {
            // Validate that the service principal name is bound to the correct service
            var adsPath = SpnManager.FindSpnRegisteredOnServiceAccount(ComputerIdentity.FromLocal().DnsName.Value, ServiceClassName);

            // Fails when nothing is registered or when the lookup result differs from the
            // principal name, compared case-sensitively.
            if (string.IsNullOrEmpty(adsPath) || string.CompareOrdinal(adsPath, ServiceAccount)!=0)
            {
                return false;
            }

            return true;
        }

        #endregion Overrides

        #endregion Methods
    }
}
