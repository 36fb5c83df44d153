/*
 * Grants a chosen user account rights to manage objects under one directory container. The user
 * comes from the UserName output property and the container's LDAP path from ManagementLevel, and
 * Execute acts only when both are present. SetPasswordResetPermissions adds the user to the local
 * built-in Administrators group if the user is not already a member. It then adds allow rules to
 * the container's DACL and commits them. Validate returns what the last Execute of this instance
 * achieved, so it is false before any Execute.
 */
using System;
using System.DirectoryServices;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model.Steps
{
	[StepCommand(StepType.SPRSecuritySettings)]
	public class SprSecuritySettingsCommand : StepBase
	{
		/// <summary>
		/// Set only by Execute and stored nowhere else, so a new instance starts with false.
		/// </summary>
		private bool _permissionsSet;

		public SprSecuritySettingsCommand(Component parentComponent, string path)
			: base(parentComponent, path)
		{
		}


		private UserIdentity User
		{
			get
			{
				try
				{
					// Built on each access; any failure to resolve the name yields null, which
					// makes Execute skip the work.
					var user = new UserIdentity(GetOutputProperty("UserName"));
					return user;
				}
				catch
				{
					return null;
				}
			}
		}

		private string ManagementLevel
		{
			get { return GetOutputProperty("ManagementLevel"); }
		}

		protected internal override void Execute()
		{
			Tracer.LogEntrance(User, ManagementLevel);

			var user = User;
			var ou = ManagementLevel;

			// Without a user or a container path the step does nothing, and _permissionsSet keeps
			// its value.
			if (user != null && !string.IsNullOrEmpty(ou))
			{
				_permissionsSet = SetPasswordResetPermissions(User, ManagementLevel);
			}
			Tracer.LogExit();
		}

		protected internal override bool Validate()
		{
			return _permissionsSet;
		}


		private static bool SetPasswordResetPermissions(UserIdentity user, string ouLdapPath)
		{
			Tracer.LogEntrance(user, ouLdapPath);
			bool status;
			try
			{
				var userSecId = new SecurityIdentifier(user.Sid.Value);

				// Add member to group
				var userName = user.SamCompatibleName.Value;
				var splitUserName = userName.Split('\\');

				var usersSecId =
					string.Format(CultureInfo.InvariantCulture, "WinNT://{0}/{1}", splitUserName[0], splitUserName[1]);
				// The Administrators group is found by its well-known SID and translated to its
				// account name, e.g. BUILTIN\Administrators. The part after the backslash names
				// the local group, so a localized group name works as well.
				var admSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
				var admManager = admSID.Translate(typeof (NTAccount)).Value;
				var splitAdmManager = admManager.Split('\\');

				var admGroupDE =
					new DirectoryEntry(
						string.Format(CultureInfo.InvariantCulture, "WinNT://{0}/{1},group", Environment.MachineName,
						              splitAdmManager[1]));
				using (admGroupDE)
				{
					// IsMember and add are ADSI group methods called late-bound; adding only when
					// the user is not yet a member lets a repeat run pass over an existing
					// membership.
					var isMember = (bool) admGroupDE.Invoke("IsMember", usersSecId);

					if (!isMember)
					{
						admGroupDE.Invoke("add", usersSecId);
						admGroupDE.CommitChanges();
					}

					admGroupDE.Close();
				}

				// Each rule below allows access, applies only to descendants of the container, and
				// is limited to child objects of the class given by inheritTypeGuid. Where a GUID
				// is passed before the inheritance argument, it narrows the rights to one object
				// type, property or extended right.
				var entryToSetPermissionOn = new DirectoryEntry(ouLdapPath);
				var securityGuid = new Guid("{BF967A84-0DE6-11D0-A285-00AA003049E2}");
			    var inheritTypeGuid = new Guid("{BF967ABA-0DE6-11D0-A285-00AA003049E2}");

				//Permission for CreateChild, DeleteChild
				var adRights = ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.DeleteChild;
				var thisRule = new ActiveDirectoryAccessRule(userSecId,
				                                             adRights, AccessControlType.Allow,
				                                             securityGuid, ActiveDirectorySecurityInheritance.Descendents, inheritTypeGuid);
				entryToSetPermissionOn.ObjectSecurity.AddAccessRule(thisRule);

				//Give permission to set password for users
				adRights = ActiveDirectoryRights.ExtendedRight;
				var resetPwordGuid = new Guid("00299570-246d-11d0-a768-00aa006e0529");
				thisRule = new ActiveDirectoryAccessRule(userSecId, adRights, AccessControlType.Allow, resetPwordGuid,
				                                         ActiveDirectorySecurityInheritance.Descendents, inheritTypeGuid);
				entryToSetPermissionOn.ObjectSecurity.AddAccessRule(thisRule);

				adRights = ActiveDirectoryRights.ReadProperty;
				var displayNameGuid = new Guid("{BF967A68-0DE6-11D0-A285-00AA003049E2}");
				thisRule = new ActiveDirectoryAccessRule(userSecId, adRights, AccessControlType.Allow, displayNameGuid,
				                                         ActiveDirectorySecurityInheritance.Descendents, inheritTypeGuid);
				entryToSetPermissionOn.ObjectSecurity.AddAccessRule(thisRule);

				adRights = ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty;
				var displayNameGuid1 = new Guid("{BF967A0A-0DE6-11D0-A285-00AA003049E2}");
				thisRule = new ActiveDirectoryAccessRule(userSecId, adRights, AccessControlType.Allow, displayNameGuid1,
				                                         ActiveDirectorySecurityInheritance.Descendents, inheritTypeGuid);
				entryToSetPermissionOn.ObjectSecurity.AddAccessRule(thisRule);

				adRights = ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty;
				var displayNameGuid2 = new Guid("{f0f8ffa3-1191-11d0-a060-00aa006c33ed}");
				thisRule = new ActiveDirectoryAccessRule(userSecId, adRights, AccessControlType.Allow, displayNameGuid2,
				                                         ActiveDirectorySecurityInheritance.Descendents, inheritTypeGuid);
				entryToSetPermissionOn.ObjectSecurity.AddAccessRule(thisRule);

				adRights = ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty;
				var displayNameGuid3 = new Guid("{28630EBF-41D5-11D1-A9C1-0000F80367C1}");
				thisRule = new ActiveDirectoryAccessRule(userSecId, adRights, AccessControlType.Allow, displayNameGuid3,
				                                         ActiveDirectorySecurityInheritance.Descendents, inheritTypeGuid);
				entryToSetPermissionOn.ObjectSecurity.AddAccessRule(thisRule);

				// Give permission to see children
				adRights = ActiveDirectoryRights.ListChildren;
				// No object type is given here, so ListChildren is not narrowed to one property or
				// child class.
				thisRule = new ActiveDirectoryAccessRule(userSecId, adRights, AccessControlType.Allow,
				                                         ActiveDirectorySecurityInheritance.Descendents, inheritTypeGuid);
				entryToSetPermissionOn.ObjectSecurity.AddAccessRule(thisRule);

				// Limits the write to the DACL, so CommitChanges does not also write the owner or
				// the system ACL of the security descriptor.
				entryToSetPermissionOn.Options.SecurityMasks = SecurityMasks.Dacl;
				entryToSetPermissionOn.CommitChanges();

				status = true;
			}
			catch (Exception ex)
			{
				// If the failure comes before CommitChanges, no rule is written, but a group
				// membership added above stays; the error is shown and false is returned.
				Tracer.LogExit(ex);
				VMServices.DisplayError(ex, "Failed to set AD Permissions");
				status = false;
			}
			Tracer.LogExit(status);
			return status;
		}
	}
}
