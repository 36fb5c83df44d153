/*
 * Adds the service account named by the step's UserName output to the local Administrators group
 * and grants it rights on the local computer's directory object. Execute resolves the account,
 * runs the grant once and stores success in a flag. Validate only reports that flag, so it stays
 * false until Execute has succeeded. Failures are reported through VMServices.DisplayError instead
 * of being thrown.
 */
using System;
using System.DirectoryServices;
using System.Globalization;
using System.Security.Principal;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommandAttribute(StepType.AppDeploySecuritySettings)]
    public class AppDeploySecuritySettingsCommand : StepBase
    {
        /// <summary>
        /// Set only by Execute. It stays false when the account cannot be resolved or when granting
        /// fails.
        /// </summary>
        bool _permissionsSet;

        public AppDeploySecuritySettingsCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        /// <summary>
        /// Each read builds a new UserIdentity from the UserName output. Any exception while doing
        /// so yields null, which makes Execute skip the grant.
        /// </summary>
        private UserIdentity User
        {
            get
            {
                try
                {
                    var user = new UserIdentity(GetOutputProperty("UserName"));
                    return user;
                }
                catch
                {
                    return null;
                }
            }
        }

        #region Overrides of StepBase
        protected internal override void Execute()
        {
            Tracer.LogEntrance(User);
            if (User != null)
            {
                _permissionsSet = SetAppDeployPermissions(User);
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Reports the outcome of the last Execute rather than checking the current group
        /// membership or ACL.
        /// </summary>
        protected internal override bool Validate()
        {
            return _permissionsSet;
        }

        /// <summary>
        /// Returns true only when both the group change and the access rule were committed. Any
        /// exception is caught, displayed and turned into false.
        /// </summary>
        private static bool SetAppDeployPermissions(UserIdentity user)
        {
            Tracer.LogEntrance(user);
            bool result;
            try
            {
                var sid = new SecurityIdentifier(user.Sid.Value);
                var userName = user.SamCompatibleName.Value;
                var splittedUserName = userName.Split('\\');
                var userToAddToAdmins = string.Format(CultureInfo.InvariantCulture, "WinNT://{0}/{1}", splittedUserName[0], splittedUserName[1]);

                var sidBuiltInAdmin = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                // The group name comes from translating the well-known SID rather than from a
                // fixed string, so the local name of the group is used. "BUILTIN\Administrators"
                // gives "Administrators" after the split.
                var groupNameAdmin = sidBuiltInAdmin.Translate(typeof(NTAccount)).Value;
                var splittedGroupName = groupNameAdmin.Split('\\');
                
                using (var ntAdminDe = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "WinNT://{0}/{1},group", Environment.MachineName, splittedGroupName[1])))
                {
                    var isMember = (bool)ntAdminDe.Invoke("IsMember", userToAddToAdmins);

                    // The user is added only when not yet a member, so the step can be re-run
                    // without adding the user again.
                    if (!isMember)
                    {
                        ntAdminDe.Invoke("add", userToAddToAdmins);
                        ntAdminDe.CommitChanges();
                    }
                    ntAdminDe.Close();
                }

                using (var de = ComputerIdentity.FromLocal().GetDirectoryEntry())
                {
                    var userPrincipalNameGuid = new Guid("{BF967A86-0DE6-11D0-A285-00AA003049E2}");
                    var classGuid = new Guid("{28630EC1-41D5-11D1-A9C1-0000F80367C1}");
                    // Following the constructor's parameter order, classGuid is the object type
                    // the rights apply to and userPrincipalNameGuid is the inherited object type.
                    // Inheritance covers the computer object and its children.
                    var accessRule = new ActiveDirectoryAccessRule(sid, ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.DeleteChild | ActiveDirectoryRights.ListChildren, System.Security.AccessControl.AccessControlType.Allow, classGuid, ActiveDirectorySecurityInheritance.SelfAndChildren, userPrincipalNameGuid);
                    de.ObjectSecurity.AddAccessRule(accessRule);
                    // Restricting the mask to the DACL makes CommitChanges write only the
                    // discretionary ACL, not the owner, group or SACL.
                    de.Options.SecurityMasks = SecurityMasks.Dacl;
                    de.CommitChanges();
                }
                result = true;
            }
            catch (Exception ex)
            {
                Tracer.LogExit(ex);
                VMServices.DisplayError(ex, "Failed to set Permissions for service account");
                result = false;
            }
            Tracer.LogExit(result);
            return result;
        }

        #endregion
    }
}
