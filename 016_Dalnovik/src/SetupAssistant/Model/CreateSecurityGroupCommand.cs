/*
 * Creates a security group as a setup step, either in the domain or on the local machine, and
 * skips creation when a group with the same SAM account name is already found. Execute calls
 * CreateGroup, which checks for the group, picks a context through GetContextType, and then either
 * saves a new GroupPrincipal or passes the local flat name to
 * Dalnovik.Security.Management.CreateGroup. Validate uses the same existence lookup, so the step
 * counts as done whenever the group can be found in the chosen context.
 */
using System.DirectoryServices.AccountManagement;
using Dalnovik.Identity;
using Dalnovik.SetupAssistant.Model.Steps;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommand(StepType.CreateSecurityGroup)]
    internal sealed class CreateSecurityGroupCommand : StepBase
    {
        #region Constructors

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateSecurityGroupCommand" /> class.
        /// </summary>
        public CreateSecurityGroupCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        #endregion Constructor

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Specifies the name of the group.
        /// </summary>
        public string Name
        {
            get { return Properties["Name"]; }
            set { Properties["Name"] = value; }
        }

        /// <summary>
        /// Specifies the description to assign to the new group.
        /// </summary>
        public string Description
        {
            get
            {
                // The description is optional and is stored under "GroupDescription", not
                // "Description"; when that key is missing an empty string is returned instead of
                // indexing a missing key.
                if (!Properties.ContainsKey("GroupDescription"))
                {
                    return string.Empty;
                }
                return Properties["GroupDescription"];
            }
        }

        /// <summary>
        /// Specifies wether or not the security group to create should be a domain security group.
        /// Otherwise, a security group on the local machine is created.
        /// </summary>
        public bool DomainGroup
        {
            // Falls back to false when the step does not configure "DomainGroup".
            get { return GetProperty("DomainGroup", false); }
        }

        #endregion Properties

        #region Methods

        #region Overrides

        protected internal override void Execute()
        {
            CreateGroup();
        }

        #endregion Overrides

        private void CreateGroup()
        {
            // Checking first makes a repeated run a no-op instead of failing on a group that
            // already exists.
            if (!GroupExists())
            {
                var contextType = GetContextType();
                SetupTracer.Log("Context type: '{0}'", contextType);

                if (contextType == ContextType.Domain)
                {
                    var context = new PrincipalContext(contextType);
                    var tx = new GroupPrincipal(context, Name)
                        {
                            Description = Description
                        };
                    // Domain groups are always created with domain-local scope, whatever the
                    // configuration says.
                    tx.GroupScope = GroupScope.Local;
                    tx.Save();
                }
                else
                {
                    Dalnovik.Security.Management.CreateGroup(LocalComputerInformation.FlatName, Name, Description);
                }
            }
        }

        private ContextType GetContextType()
        {
            // Machine context is chosen only when the computer is not a domain controller and
            // DomainGroup is false. For example, a member server with DomainGroup false gets
            // Machine, while a domain controller with DomainGroup false still gets Domain.
            if (OperatingSystemInformation.FromLocal().IsDomainController == false && DomainGroup == false)
            {
                return ContextType.Machine;
            }
            return ContextType.Domain;
        }

        protected internal override bool Validate()
        {
            return GroupExists();
        }

        private bool GroupExists()
        {
            var contextType = GetContextType();
            // The group is looked up by SAM account name in a context built the same way as in
            // CreateGroup; a null result means no such group exists.
            var foundGroup = GroupPrincipal.FindByIdentity(
                new PrincipalContext(contextType),
                IdentityType.SamAccountName,
                Name);
            return foundGroup != null;
        }

        #endregion Methods
    }
}
