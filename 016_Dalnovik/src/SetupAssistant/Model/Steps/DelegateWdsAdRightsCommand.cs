/*
 * Grants a domain group the Active Directory permissions WDS needs on the object at the configured
 * LDAP path, and checks that they are present. Execute calls SetWdsAccessRights, which builds an
 * account from the computer's domain and GroupName, adds four property rules and one child-object
 * rule through the two helpers, and commits only the DACL. Validate translates the same account to
 * a SID, reads the object's explicit rules, and expects AccessRuleMatches to accept exactly five
 * of them. Both paths use GetManagementLevel, which returns null when no LDAP path is set; Execute
 * then shows a message and Validate returns false.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    [StepCommand(StepType.DelegateWdsAdRights)]
    public class DelegateWdsAdRightsCommand : StepBase
    {
        #region Constructors

        #region Constructor

        public DelegateWdsAdRightsCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        #endregion Constructor

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The rights mask for the four property rules. AccessRuleMatches compares it with
        /// equality, so a rule carrying extra rights does not match.
        /// </summary>
        private const ActiveDirectoryRights ReadWritePropertyRights
            = ActiveDirectoryRights.ReadProperty
              | ActiveDirectoryRights.WriteProperty;

        /// <summary>
        /// The same rights combination that AddCreateClassStoreObjectRights grants, compared with
        /// equality when validating.
        /// </summary>
        private const ActiveDirectoryRights CreateListDeleteChildrenRights
            = ActiveDirectoryRights.CreateChild
              | ActiveDirectoryRights.DeleteChild
              | ActiveDirectoryRights.ListChildren;

        public string GroupName
        {
            // The default group name is used when the step does not set "GroupName".
            get { return GetProperty("GroupName", "Domain Caltafen Deployment Servers"); }
        }

        #endregion Properties

        #region Methods

        protected internal override void Execute()
        {
            SetWdsAccessRights();
        }

        protected internal override bool Validate()
        {
            // Verify that the deployment servers group
            // has access rights to the Active Directory object
            // for the selected scope.
            try
            {
                var domainName = Domain.GetComputerDomain().Name;
                Tracer.Log("Domain name is '{0}'", domainName);
                // Translate throws IdentityNotMappedException when the group does not exist in the
                // domain; the handler below turns that into a false result.
                var groupSid = new NTAccount(domainName, GroupName).Translate(typeof(SecurityIdentifier));
                Tracer.Log("Domain Caltafen Deployment Servers SID is '{0}'", groupSid.Value);
                var entry = GetManagementLevel();

                if (entry != null)
                {
                    var accessRules = entry.ObjectSecurity
                        .GetAccessRules(true, false, typeof(SecurityIdentifier));
                    var dacls = accessRules
                        .Cast<ActiveDirectoryAccessRule>()
                        .Where(dacl => AccessRuleMatches(dacl, groupSid));
                    var count = dacls.Count();

                    // Five is the number of rules SetWdsAccessRights adds; any other count of
                    // matching rules fails validation.
                    return (count == 5);
                }
            }
            catch (IdentityNotMappedException)
            {
                return false;
            }

            return false;
        }

        #region Active Directory constants (expressed as System.Guid)

        /// <summary>
        /// Schema identifiers used as object and inherited-object types; SetWdsAccessRights and
        /// AccessRuleMatches rely on the same values, so a change must be made in both.
        /// </summary>
        private static readonly Guid NetbootMachineFilePathGuid = new Guid("3e978923-8c01-11d0-afda-00c04fd930c9");
        private static readonly Guid NetbootGuidGuid = new Guid("3e978921-8c01-11d0-afda-00c04fd930c9");
        private static readonly Guid NetbootMirrorDataFileGuid = new Guid("2df90d85-009f-11d2-aa4c-00c04fd7d83a");
        private static readonly Guid ComputerGuid = new Guid("bf967a86-0de6-11d0-a285-00aa003049e2");
        private static readonly Guid ClassStoreGuid = new Guid("bf967a84-0de6-11d0-a285-00aa003049e2");

        #endregion

        private static bool AccessRuleMatches(ActiveDirectoryAccessRule dacl, IdentityReference groupSid)
        {
            // A rule matches when it allows access for the group and either grants exactly
            // read/write property on one of the three attributes for computer descendants (or on
            // any attribute for ClassStore descendants), or grants create/delete/list of
            // ClassStore children on computer descendants. Inheritance type is checked only in the
            // second case.
            var accessRuleMatches =
                    dacl.IdentityReference.Value == groupSid.Value &&
                    dacl.AccessControlType == AccessControlType.Allow &&
                    (
                        dacl.ActiveDirectoryRights == ReadWritePropertyRights &&
                        (
                            (
                                dacl.InheritedObjectType == ComputerGuid &&
                                dacl.ObjectType == NetbootMachineFilePathGuid
                            ) ||
                            (
                                dacl.InheritedObjectType == ComputerGuid &&
                                dacl.ObjectType == NetbootGuidGuid
                            ) ||
                            (
                                dacl.InheritedObjectType == ComputerGuid &&
                                dacl.ObjectType == NetbootMirrorDataFileGuid
                            ) ||
                            (
                                dacl.InheritedObjectType == ClassStoreGuid
                            )
                        ) ||
                        (
                            dacl.ActiveDirectoryRights == CreateListDeleteChildrenRights &&
                            dacl.InheritedObjectType == ComputerGuid &&
                            dacl.ObjectType == ClassStoreGuid &&
                            dacl.InheritanceType == ActiveDirectorySecurityInheritance.Descendents
                        )
                    );
            return accessRuleMatches;
        }
        #region Properties

        private string LdapPath
        {
            get { return GetOutputProperty("LdapPath"); }
        }

        #endregion Properties

        private DirectoryEntry GetManagementLevel()
        {
            // A null or empty path means no scope is selected; both callers treat the null result
            // that way.
            if (string.IsNullOrEmpty(LdapPath))
            {
                return null;
            }

            // A new entry is created on each call, so the rules staged by SetWdsAccessRights live
            // only on the entry it holds until it commits.
            return new DirectoryEntry(LdapPath);
        }

        /// <summary>
        /// Registers the WDS active directory rights.
        /// </summary>
        private void SetWdsAccessRights()
        {
            try
            {
                var entry = GetManagementLevel();

                if (entry != null)
                {
                    var account = new NTAccount(Domain.GetComputerDomain().Name, GroupName);

                    // Assign the NetbootMachineFilePath property
                    AddObjectPropertyRights(account, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, NetbootMachineFilePathGuid, entry, ComputerGuid);
                    AddObjectPropertyRights(account, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, NetbootGuidGuid, entry, ComputerGuid);
                    AddObjectPropertyRights(account, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, NetbootMirrorDataFileGuid, entry, ComputerGuid);
                    // A null property GUID selects the rule without an object type, so read/write
                    // applies to all properties of ClassStore descendants.
                    AddObjectPropertyRights(account, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, null, entry, ClassStoreGuid);

                    // At last add the CreateChild
                    AddCreateClassStoreObjectRights(account, entry);

                    // Restricting the security masks to the DACL makes the commit write only the
                    // access rules, leaving owner and audit settings out.
                    entry.Options.SecurityMasks = SecurityMasks.Dacl;
                    // The rules added above exist only in memory on ObjectSecurity until this
                    // commit writes them to the directory.
                    entry.CommitChanges();
                }
                else
                {
                    VMServices.DisplayMessage("You have to select a Active Directory scope",
                                              "Select Active Directory scope");
                }
            }
            catch (Exception exception)
            {
                // Any failure is logged and shown but not rethrown, so Execute returns normally
                // and Validate then reports whether the rights are present.
                Tracer.LogExit(exception);
                VMServices.DisplayError(exception, "Failed to set WDS access rights");
            }
        }

        private static void AddCreateClassStoreObjectRights(IdentityReference account, DirectoryEntry entry)
        {
            // Lets the group create, delete and list ClassStore child objects under descendant
            // computer objects; Validate checks this rule with its Descendents inheritance.
            var ace = new ActiveDirectoryAccessRule(
                account,
                ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.DeleteChild | ActiveDirectoryRights.ListChildren,
                AccessControlType.Allow,
                ClassStoreGuid,
                ActiveDirectorySecurityInheritance.Descendents,
                ComputerGuid
                );
            entry.ObjectSecurity.AddAccessRule(ace);
        }

        private static void AddObjectPropertyRights(
            IdentityReference self,
            ActiveDirectoryRights adRights,
            Guid? propertyGuid,
            DirectoryEntry managementLevel,
            Guid inheritedObjectGuid)
        {
            ActiveDirectoryAccessRule ace;
            // With a GUID the rule is limited to that one property; without one it covers every
            // property of the inherited object type.
            if (propertyGuid.HasValue)
            {
                ace = new ActiveDirectoryAccessRule
                (
                    self,
                    adRights,
                    AccessControlType.Allow,
                    propertyGuid.Value,
                    ActiveDirectorySecurityInheritance.Descendents,
                    inheritedObjectGuid
                );
            }
            else
            {
                ace = new ActiveDirectoryAccessRule
                (
                    self,
                    adRights,
                    AccessControlType.Allow,
                    ActiveDirectorySecurityInheritance.Descendents,
                    inheritedObjectGuid
                );
            }
            managementLevel.ObjectSecurity.AddAccessRule(ace);
        }

        #endregion Methods
    }
}
