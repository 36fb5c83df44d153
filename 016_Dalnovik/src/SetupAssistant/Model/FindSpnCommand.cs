namespace Dalnovik.SetupAssistant.Model
{
    using System;
    using System.Data;
    using System.Globalization;
    using Dalnovik.Diagnostics;
    using Dalnovik.Identity;

    /// <devdoc>
    ///     Command class responsible for resolving service SPN bindings.
    /// </devdoc>
    [StepCommand(StepType.FindSpn)]
    public class FindSpnCommand : StepBase
    {
        /// <devdoc>
        ///     verifies if the computer is in domain
        /// </devdoc>
        private readonly bool _computerInDomain;

        /// <devdoc>
        ///     Initializes a new instance of the <see cref="FindSpnCommand" /> class.
        /// </devdoc>
        /// <param name="parentComponent">The parentComponent.</param>
        /// <param name="path">The path.</param>
        public FindSpnCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
            // The step only checks for an existing account, so the user gets no button to run it;
            // Execute does nothing.
            CommandExecutionAllowed = false;
            CommandButtonVisible = false;
            // Domain membership is read once at construction; every later lookup and the
            // validation rule depend on this cached value.
            _computerInDomain = SetupComputerIdentity.LocalComputerIsInDomain();
        }

        /// <summary>
        ///     Gets service class name property for find service account action.
        /// </summary>
        private String ServiceClassName
        {
            get { return GetInputProperty("ServiceClassName"); }
        }

        /// <summary>
        ///     Gets computer name property for find service account action.
        /// </summary>
        private String ComputerName
        {
            get
            {
                Tracer.LogEntrance();
                var result = GetOutputProperty("ComputerName");
                // Outside a domain the name is returned as given, since resolving a DNS name needs
                // a domain.
                if (!String.IsNullOrEmpty(result) && _computerInDomain)
                {
                    result = new ComputerIdentity(result).DnsName.Value;
                }
                return Tracer.LogExit(result);
            }
        }

        /// <summary>
        /// Gets a value indicating whether validation error should be displayed.
        /// </summary>
        protected override bool DisplayValidationError
        {
            get { return true; }
        }

        /// <summary>
        ///     Executing find service account SPN action.
        /// </summary>
        protected internal override void Execute()
        {
            // Do nothing. 
            // @Note:  "Find SPN" command defines output properties but those properties would be used in constructed lists.
        }

        /// <summary>
        ///     Validation if account account was founded.
        /// </summary>
        /// <returns><b>True</b> if service account founded, otherwise <b>false</b>.</returns>
        protected internal override bool Validate()
        {
            Tracer.LogEntrance();
            String serviceAccount = string.Empty;
            try
            {
                if (_computerInDomain)
                {
                    // Outside a domain no lookup runs and serviceAccount stays empty, which
                    // Validate then accepts.
                    serviceAccount = SpnManager.FindSpnRegisteredOnServiceAccount(ComputerName, ServiceClassName);
                }
            }
            catch (DuplicateSpnException)
            {
                // Several accounts holding the same SPN cannot be resolved here, so validation
                // stops with an error instead of returning false.
                throw new DuplicateNameException(
                    String.Format(CultureInfo.InvariantCulture,
                        "Found multiple Spn registered for computer {0} and service class {1}. Please contact support@vendor.example to resolve this issue.",
                        this.ComputerName, this.ServiceClassName));
            }
            Tracer.Log("Found service account: '" + serviceAccount + "'");
            
            // Failure is reported only inside a domain; on a computer outside a domain an empty
            // account still passes.
            if ((string.IsNullOrEmpty(serviceAccount)) && (_computerInDomain))
            {
                // If service account was not founded we should return negative result of operation.
                // @Note: Case for GPSI package sharing under LOCAL ADMIN  
                return Tracer.LogExit(false);
            }

            // If service account if founded we should define it as output property and return positive result of operation.
            InputProperties["ServiceAccount"] = serviceAccount;
            // Add account name for service unregistration. 

            if (!String.IsNullOrEmpty(serviceAccount))
            {
                 // SamAccountName is set only when an account was found, so consumers must allow
                 // for it being absent.
                 InputProperties["SamAccountName"] = new UserIdentity(serviceAccount).SamCompatibleName.Value;
            }
            
            return Tracer.LogExit(true);
        }
    }
}
