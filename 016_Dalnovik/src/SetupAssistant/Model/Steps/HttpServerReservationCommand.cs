/*
 * Grants or withdraws a user's right to an HTTP URL reservation through the HttpApi wrapper, as
 * one setup step. Url and UserName come from the step's Properties, and UserName can fall back to
 * an output property. Execute reads Action, which defaults to Add. Add sets an ACL that lets the
 * user generically execute on the URL, and Remove drops the reservation. Validate reads all
 * namespace ACLs and returns true only when the Url holds an allow entry for that user with
 * exactly GenericExecute rights, which is the shape CreateSecurityDescriptor builds.
 */
namespace Dalnovik.SetupAssistant.Model.Steps
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using Dalnovik.Diagnostics;
    using Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation;

    /// <summary>
    /// Command class responsible for reserving URLs on HTTP Server
    /// </summary>
    [StepCommand(StepType.HttpServerReservation)]
    internal class HttpServerReservationCommand : StepBase
    {
        private const string UserNameProperty = "UserName";

        #region CTOR

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpServerReservationCommand" /> class.
        /// </summary>
        /// <param name="parentComponent">The parentComponent.</param>
        /// <param name="path">The path.</param>
        public HttpServerReservationCommand(Model.Component parentComponent, string path)
            : base(parentComponent, path)
        {
            // Add is the default, so a step that never sets Action reserves the URL.
            Action = ReservationAction.Add;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or set action on http server reservation action.
        /// </summary>
        public ReservationAction Action { get; set; }

        /// <summary>
        /// Gets or sets HTTP server reservation url.
        /// </summary>
        public string Url 
        {
            get
            {
                var url = Properties["Url"];
                if (!url.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                {
                    url += "/";
                }
                return url;
            }
            set { Properties["Url"] = value; }
        }

        /// <summary>
        /// Gets or sets the user name of the HTTP server reservation.
        /// </summary>
        public string UserName
        {
            get
            {
                // The output property is used only when the step has no UserName entry of its own;
                // a stored value, even an empty one, takes precedence.
                if (!Properties.ContainsKey(UserNameProperty))
                {
                    return GetOutputProperty(UserNameProperty);
                }
                return Properties[UserNameProperty];
            }
            set { Properties[UserNameProperty] = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Executing add location to http server reservation action.
        /// </summary>
        protected internal override void Execute()
        {
            Tracer.LogEntrance();
            using (var httpServerApi = new HttpApi())
            {
                switch (Action)
                {
                    case ReservationAction.Add:
                        // The descriptor is built once, before the try, so the retry after a
                        // removal applies the same one.
                        var securityDescriptor = CreateSecurityDescriptor(UserName);
                        try
                        {
                            httpServerApi.SetHttpNamespaceAcl(Url, securityDescriptor);
                        }
                        catch (Win32Exception ex)
                        {
                            // An existing reservation is replaced by removing it and adding it
                            // again; other Win32 errors are rethrown.
                            if (ex.NativeErrorCode == (int)HttpApi.ERROR_ALREADY_EXISTS)
                            {
                                // Removing the reservation first lets the second Set replace it
                                // instead of failing again; an error from either call propagates.
                                httpServerApi.RemoveHttpNamespaceAcl(Url);
                                httpServerApi.SetHttpNamespaceAcl(Url, securityDescriptor);
                            }
                            else
                            {
                                throw;
                            }
                        }

                        break;
                    // Action values other than Add and Remove match no case, so the HttpApi
                    // instance is created and disposed with no change.
                    case ReservationAction.Remove:
                        httpServerApi.RemoveHttpNamespaceAcl(Url);
                        break;
                }
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Builds a descriptor whose DACL holds a single access-allowed entry that grants
        /// GenericExecute to the named account.
        /// </summary>
        private static SecurityDescriptor CreateSecurityDescriptor(string userName)
        {
            var securityIdentityRoot = SecurityIdentity.SecurityIdentityFromName(userName);

            var accessControlEntry = new AccessControlEntry(securityIdentityRoot)
                                     {
                                         AceType = AceType.AccessAllowed
                                     };
            accessControlEntry.Add(AceRights.GenericExecute);

            var securityDescriptorToReturn = new SecurityDescriptor();
            securityDescriptorToReturn.Dacl.Add(accessControlEntry);
            return securityDescriptorToReturn;
        }

        /// <summary>
        /// Validation if Url has right value.
        /// </summary>
        /// <returns><b>True</b> if <see cref="Url"/> has right value, otherwise <b>false</b>.</returns>
        protected internal override bool Validate()
        {
            Tracer.LogEntrance();

            var isValid = false;

            // With no user name there is nothing to match, so validation fails without querying
            // the server.
            if (!string.IsNullOrEmpty(UserName))
            {
                using (var httpServerApi = new HttpApi())
                {
                    var acls = httpServerApi.QueryHttpNamespaceAcls();
                    SecurityDescriptor securityDescriptor;
                    // The key looked up is the slash-terminated Url returned by the property
                    // getter.
                    if (acls.TryGetValue(Url, out securityDescriptor))
                    {
                        foreach (var accessControlEntry in securityDescriptor.Dacl)
                        {
                            // The account name is compared without regard to case, but the rights
                            // must equal GenericExecute exactly, so an entry that grants more
                            // rights does not count as valid.
                            if (string.Compare(accessControlEntry.AccountSid.Name, UserName, StringComparison.OrdinalIgnoreCase) == 0 && 
                                accessControlEntry.AceType == AceType.AccessAllowed && 
                                accessControlEntry.Rights == AceRights.GenericExecute)
                            {
                                isValid = true;
                                break;
                            }
                        }
                    }
                }
            }

            Tracer.LogExit(isValid);
            return isValid;
        }
        #endregion
    }
}
