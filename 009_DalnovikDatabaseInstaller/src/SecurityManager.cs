using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;
using Microsoft.SqlServer.Management.Smo;
using User = Microsoft.SqlServer.Management.Smo.User;

namespace Dalnovik.DatabaseInstaller
{
	/// <summary>
	/// Class that contains methods for managing securtiy settings of a reporting database
	/// </summary>
	internal static class SecurityManager
	{
		#region SecurityConfigurations
		/// <summary>
		/// Built on first read by AllSecurityConfigurations and reused afterwards; the
		/// check-then-assign is not locked, so concurrent first reads can each build a list and the
		/// last one written wins.
		/// </summary>
		private static List<DatabasePermission> _allSecurityConfigurations;
		/// <summary>
		/// Gets the Security configurations that we support
		/// </summary>
		internal static List<DatabasePermission> AllSecurityConfigurations
		{
			get
			{
				if (_allSecurityConfigurations == null)
				{
					// Each entry holds a reader group, a writer group, a table pattern and a view
					// pattern, in that order. The patterns are regular expressions:
					// "^soRep|^soPrincipal$" matches every soRep-prefixed name and only the exact
					// name soPrincipal.
					_allSecurityConfigurations = new List<DatabasePermission>() 
                    { 
                        new DatabasePermission(SecurityConfigurationTypes.Inventory, 
                            new SecurityGroup("Caltafen Inventory Report Users",
                                                "Inventory Report Users",
                                                "Inventory Report Users Role",
                                                "Members can read Caltafen Inventory Reports"),
                            new SecurityGroup("Caltafen Inventory Report Admins",
                                                       "Inventory Report Admins",
                                                       "Inventory Report Admins Role",
                                                       "Members can read and create Caltafen Inventory Reports"), "^soInv|^soRep|^soPrincipal$", "^soRepInv"),
                        new DatabasePermission(SecurityConfigurationTypes.Command, 
                            new SecurityGroup("Caltafen Report Users",
                                                       "Caltafen Report Users",
                                                       "Caltafen Report Users Role",
                                                       "Caltafen Command reporting users should be members of this group."),
                            new SecurityGroup("Caltafen Report Admins",
                                                       "Caltafen Report Admins",
                                                       "Caltafen Report Admins Role",
                                                       "Caltafen Command reporting administrators should be members of this group."), "^soCmd|^soRep|^soPrincipal$", "^soRepCmd|^soRepInvViewUsers$|^soRepInvViewComputers$"),
                        new DatabasePermission(SecurityConfigurationTypes.Sep, 
                            new SecurityGroup("Caltafen Endpoint Protection Report Users",
                                                       "Caltafen Endpoint Protection Report Users",
                                                       "Caltafen Endpoint Protection Report Users Role",
                                                       "Caltafen Endpoint Protection reporting users should be members of this group."),
                            new SecurityGroup("Caltafen Endpoint Protection Report Admins",
                                                       "Caltafen Endpoint Protection Report Admins",
                                                       "Caltafen Endpoint Protection Report Admins Role",
                                                       "Caltafen Endpoint Protection reporting administrators should be members of this group."), "^soSep|^soRep|^soPrincipal$", "^soRepSep|^soRepInvViewUsers$|^soRepInvViewComputers$")
                    };
				}

				return _allSecurityConfigurations;
			}

		}
		#endregion

		private static string CurrentDomainFlatName
		{
			get
			{
				// Resolves the domain of the user running the installer, not the domain of the SQL
				// Server host, so the two are assumed to be the same.
				var index = DomainIdentity.FromCurrentUser();
				return index.FlatName.Value;
			}
		}

		internal static DatabasePermission GetSecurityConfiguration(SecurityConfigurationTypes securityToApply)
		{
			Tracer.LogEntrance(securityToApply);

			// Returns null when no configuration carries the requested type; callers must handle
			// that case.
			var retVal = AllSecurityConfigurations.FirstOrDefault(conf => conf.Name == securityToApply);

			Tracer.LogExit(retVal);
			return retVal;
		}

		/// <summary>
		/// Gets the database security configurations that have been configured on the current Sql server/database.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="securityToAdd">The security that we intend to apply (we want to always return this as a valid security configuration).</param>
		/// <returns>A list of security configurations that have been applied to the current database.</returns>
		internal static List<DatabasePermission> GetExistingSecurityConfigurations(CaltafenDatabase database, SecurityConfigurationTypes securityToAdd)
		{
			Tracer.LogEntrance(database, securityToAdd);

			// The requested configuration is always included, even when its groups and roles do
			// not exist yet, so callers can apply it on this run.
			List<DatabasePermission> retVal = AllSecurityConfigurations.Where(conf => conf.Name == securityToAdd || IsSecurityConfigured(database, conf)).ToList();

			Tracer.LogExit(retVal);
			return retVal;
		}

		/// <summary>
		/// Determines whether [is security configured] [the specified database].
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="permissionGroup">The permission group.</param>
		/// <returns>
		///   <c>true</c> if [is security configured] [the specified database]; otherwise, <c>false</c>.
		/// </returns>
		internal static bool IsSecurityConfigured(CaltafenDatabase database, DatabasePermission permissionGroup)
		{
			Tracer.LogEntrance(database, permissionGroup);

			// A configuration counts as applied only when every one of its groups has both its
			// Windows group and its database role; one missing piece makes the whole configuration
			// report false.
			bool retVal = permissionGroup.Groups.All(group => WindowsGroupExists(database, group) &&
									   RoleExists(database.SqlDatabase, group.RoleName));

			Tracer.LogExit(retVal);
			return retVal;
		}

		/// <summary>
		/// Roles the exists.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="roleName">Name of the role.</param>
		/// <returns></returns>
		internal static bool RoleExists(Database database, string roleName)
		{
			Tracer.LogEntrance(database, roleName);

			bool retVal = database.Roles.Contains(roleName);

			Tracer.LogExit(retVal);
			return retVal;
		}

		/// <summary>
		/// Configures the reporting permissions.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="securityConfigurationType">Type of the security configuration.</param>
		/// <param name="progressChanged">The progress changed.</param>
		internal static void ConfigureReportingPermissions(CaltafenDatabase database, SecurityConfigurationTypes securityConfigurationType, ProgressChanged progressChanged)
		{
			// Single throws if the type matches no configuration or more than one, unlike
			// GetSecurityConfiguration, which returns null.
			DatabasePermission permissionGroup = AllSecurityConfigurations.Single(sc => sc.Name == securityConfigurationType);
			ConfigureReportingPermissions(database, permissionGroup, progressChanged);
		}

		/// <summary>
		/// Configures the reporting permissions.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="permissionGroup">The permission group.</param>
		/// <param name="progressChanged">The progress changed.</param>
		/// <exception cref="System.Exception">The Windows group '{0}' is not present in the domain. This group must be created manually before the permissions in the database can be configured.</exception>
		internal static void ConfigureReportingPermissions(CaltafenDatabase database, DatabasePermission permissionGroup, ProgressChanged progressChanged)
		{
			Tracer.LogEntrance(database, permissionGroup, progressChanged);

			double currentProgress = 0;
			// Progress runs from 0.1 after group setup, then up to 0.3 each for tables, views and
			// procedures, ending near 1.0.
			progressChanged("Creating groups and roles" + Environment.NewLine, currentProgress += 0.1);

			// Logins, users and roles must exist before the grants below, because each Grant names
			// a role as grantee.
			ConfigureSqlSecurityArtifacts(database, permissionGroup);

			ObjectPermissionSet readSet = GetSelectPermissionSet();
			ObjectPermissionSet writeSet = GetSelectAndWritePermissionSet();
			ObjectPermissionSet execSet = GetExecutePermissionSet();

			// Configure permissions on every table in the database
			double progressMax = 0.3;
			TableCollection tables = database.SqlDatabase.Tables;
			// With an empty collection this divides by zero and gives Infinity, not an exception;
			// the loop then never runs, so no step is reported.
			double iterationStep = progressMax / tables.Count;

			string groupSecured;
			foreach (Table table in tables)
			{
				// Reset on every pass so tables that are not secured report an empty string;
				// progress still advances for every table.
				groupSecured = "";

				if (permissionGroup.OwnsTable(table.Name))
				{
					// Writers get select, delete, insert and update on owned tables; readers get
					// select only.
					table.Grant(writeSet, permissionGroup.WriterGroup.RoleName);
					table.Grant(readSet, permissionGroup.ReaderGroup.RoleName);
					table.Alter();

					groupSecured = table.Name + Environment.NewLine;
				}
				else if (table.Name == "soCaltafenProductDatabaseVersion")
				{
					// Only the writer role gets read access to the version table; the reader role
					// gets nothing on it.
					table.Grant(readSet, permissionGroup.WriterGroup.RoleName);
					table.Alter();

					groupSecured = table.Name + Environment.NewLine;
				}


				progressChanged(groupSecured, currentProgress += iterationStep);
			}

			// Configure permissions on every view in the database
			progressMax = 0.3;
			ViewCollection views = database.SqlDatabase.Views;
			iterationStep = progressMax / views.Count;

			string viewSecured;
			foreach (View view in views)
			{
				viewSecured = string.Empty;

				if (permissionGroup.OwnsView(view.Name))
				{
					// Views are read-only for both roles; the write set is never applied to views.
					view.Grant(readSet, permissionGroup.WriterGroup.RoleName);
					view.Grant(readSet, permissionGroup.ReaderGroup.RoleName);
					view.Alter();

					viewSecured = view.Name + Environment.NewLine;
				}


				progressChanged(viewSecured, currentProgress += iterationStep);
			}

			// Configure permissions on every stored procedure in the database
			progressMax = 0.3;
			StoredProcedureCollection sprocs = database.SqlDatabase.StoredProcedures;
			iterationStep = progressMax / sprocs.Count;

			string sprocSecured;
			foreach (StoredProcedure sproc in sprocs)
			{
				sprocSecured = string.Empty;

				// Get and Select procedures can be run by both roles, while Delete and
				// InsertUpdate procedures can be run only by the writer role. These prefixes are
				// checked for every configuration, whatever its table and view patterns are.
				if (sproc.Name.StartsWith("soRepGet") || sproc.Name.StartsWith("soRepSelect"))
				{
					sprocSecured = sproc.Name + Environment.NewLine;

					sproc.Grant(execSet, permissionGroup.WriterGroup.RoleName);

					sproc.Grant(execSet, permissionGroup.ReaderGroup.RoleName);
					sproc.Alter();
				}
				else if (sproc.Name.StartsWith("soRepDelete") || sproc.Name.StartsWith("soRepInsertUpdate"))
				{
					sprocSecured = sproc.Name + Environment.NewLine;

					sproc.Grant(execSet, permissionGroup.WriterGroup.RoleName);

					sproc.Alter();
				}

				progressChanged(sprocSecured, currentProgress += iterationStep);
			}
			Tracer.LogExit();
		}

		private static void ConfigureSqlSecurityArtifacts(CaltafenDatabase database, DatabasePermission permissionGroup)
		{
			Tracer.LogEntrance(database, permissionGroup);

			// Configure permissions for each security group
			string flatName;
			foreach (SecurityGroup securityGroup in permissionGroup.Groups)
			{
				// Check that the windows group is present in the domain, create it if it's not there
				flatName = CheckOrCreateWindowsGroup(database, securityGroup);

				// Create SQL login and user
				CreateDatabaseLogin(database.SqlServer, flatName, LoginType.WindowsGroup);
				// The user takes its name from SqlUserName but is mapped to the qualified group
				// login, which is why role membership matches on the login rather than the name.
				CreateDatabaseUser(database.SqlDatabase, securityGroup.SqlUserName, flatName);

				//... and role for read access and mapping to sql user
				CreateDatabaseRole(database.SqlDatabase, securityGroup.RoleName, flatName);
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Determines whether [is domain group present] [the specified permission group].
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="securityGroup">The security group.</param>
		/// <returns>
		///   <c>true</c> if [is domain group present] [the specified permission group]; otherwise, <c>false</c>.
		/// </returns>
		private static bool WindowsGroupExists(DatabaseBase database, SecurityGroup securityGroup)
		{
			Tracer.LogEntrance(database, securityGroup);
			bool retVal;

			// Clustered instances and domain controllers have no usable local groups, so only the
			// domain is searched; any other server is checked for a group local to that machine.
			if (database.SqlServer.IsClustered || IsDomainController(database.ServerName))
				retVal = DomainGroupExists(securityGroup.Name);
			else
				retVal = Security.Management.GroupExists(securityGroup.Name, database.ServerName);


			return Tracer.LogExit(retVal);
		}

		/// <summary>
		/// Checks for the windows group exists in the domain. If not, it will create the group locally (if the computer is not a domain controller).
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="securityGroup">The security group.</param>
		/// <returns>The name of the windows group.</returns>
		/// <exception cref="System.Exception">The Windows group '{0}' is not present in the domain. This group must be created manually before the permissions in the database can be configured.</exception>
		private static string CheckOrCreateWindowsGroup(DatabaseBase database, SecurityGroup securityGroup)
		{
			Tracer.LogEntrance(database, securityGroup);
			string retVal;

			// Must use the same branch rule as WindowsGroupExists, or a configuration could be
			// created in one place and then looked up in the other.
			if (database.SqlServer.IsClustered || IsDomainController(database.ServerName))
			{
				// Domain groups are never created here; an administrator must create them
				// beforehand.
				if (DomainGroupExists(securityGroup.Name))
					retVal = string.Format("{0}\\{1}", CurrentDomainFlatName, securityGroup.Name);
				else
					throw new Exception(string.Format("The Windows group '{0}' is not present in the domain. This group must be created manually before the permissions in the database can be configured.", securityGroup.Name));
			}
			else
			{
				// Creates the group on the SQL Server host itself; ServerName is used as the
				// machine name for both the group and its qualified login.
				CreateWindowsGroup(database.ServerName, securityGroup);
				retVal = string.Format("{0}\\{1}", database.ServerName, securityGroup.Name);
			}

			Tracer.LogExit(retVal);
			return retVal;
		}

		#region SMO Wrapper methods
		/// <summary>
		/// Gets the execute permission set.
		/// </summary>
		/// <returns></returns>
		private static ObjectPermissionSet GetExecutePermissionSet()
		{
			var retVal = new ObjectPermissionSet();
			retVal.Add(ObjectPermission.Execute);
			return retVal;
		}
		/// <summary>
		/// Gets the select and write permission set.
		/// </summary>
		/// <returns></returns>
		private static ObjectPermissionSet GetSelectAndWritePermissionSet()
		{
			var retVal = new ObjectPermissionSet();
			retVal.Add(ObjectPermission.Select);
			retVal.Add(ObjectPermission.Delete);
			retVal.Add(ObjectPermission.Insert);
			retVal.Add(ObjectPermission.Update);
			return retVal;
		}
		/// <summary>
		/// Gets the select permission set.
		/// </summary>
		/// <returns></returns>
		private static ObjectPermissionSet GetSelectPermissionSet()
		{
			var retVal = new ObjectPermissionSet();
			retVal.Add(ObjectPermission.Select);
			return retVal;
		}

		/// <summary>
		/// Used when enabling an existing database
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="windowsLogon">The windows logon.</param>
		/// <param name="databaseRole">The database role.</param>
		internal static void ConfigureDatabasePermissions(CaltafenDatabase database, string windowsLogon, string databaseRole)
		{
			Tracer.LogEntrance(database, windowsLogon, databaseRole);

			// Create SQL login and user
			CreateDatabaseLogin(database.SqlServer, windowsLogon, LoginType.WindowsUser);
			// The logon is used as the user name, and the role member is resolved through the
			// login.
			CreateDatabaseUser(database.SqlDatabase, windowsLogon, windowsLogon);
			CreateDatabaseRole(database.SqlDatabase, databaseRole, windowsLogon);

			Tracer.LogExit();
		}
		/// <summary>
		/// Determines whether [is domain controller] [the specified computer name].
		/// </summary>
		/// <param name="computerName">Name of the computer.</param>
		/// <returns>
		/// 	<c>true</c> if [is domain controller] [the specified computer name]; otherwise, <c>false</c>.
		/// </returns>
		internal static bool IsDomainController(string computerName)
		{
			Tracer.LogEntrance(computerName);

			bool retVal = false;
			// Queries WMI on the target computer, which needs remote WMI access to that machine.
			var searchScope = new System.Management.ManagementClass(string.Format(@"\\{0}\Root\Cimv2:win32_ComputerSystem", computerName));
			foreach (System.Management.ManagementObject instance in searchScope.GetInstances())
			{
				// The DomainRole values 4 and 5 mark a domain controller; any value of 3 or below
				// means the loop exits with false. Only the first instance is checked.
				if ((ushort)instance.GetPropertyValue("DomainRole") <= 3) break;	//dc man = 4, dc primary = 5
				retVal = true;
				break;
			}

			Tracer.LogExit(retVal);
			return retVal;
		}

		/// <summary>
		/// Creates the windows group.
		/// </summary>
		/// <param name="computerName">Name of the computer.</param>
		/// <param name="group">The group.</param>
		internal static void CreateWindowsGroup(string computerName, SecurityGroup group)
		{
			Tracer.LogEntrance(computerName, group);

			Security.Management.CreateGroup(computerName, group.Name, group.Description);

			Tracer.LogExit();
		}

		/// <summary>
		/// Creates the database login.
		/// </summary>
		/// <param name="sqlServer">The sql server.</param>
		/// <param name="groupName">Name of the group.</param>
		/// <param name="loginType">Type of the login.</param>
		internal static void CreateDatabaseLogin(Server sqlServer, string groupName, LoginType loginType)
		{
			Tracer.LogEntrance(sqlServer, groupName, loginType);

			if (!sqlServer.Logins.Contains(groupName))
			{
				Tracer.Log("Login '{0}' does not exist in database. Creating login.",
								  groupName);

				var login = new Login(sqlServer, groupName) { LoginType = loginType };
				login.Create();
				// The Contains check makes this method idempotent: an existing login is left as it
				// is, whatever its type.
				sqlServer.Alter();
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Creates the database user.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="userName">Name of the user.</param>
		/// <param name="loginName">Name of the login.</param>
		internal static void CreateDatabaseUser(Database database, string userName, string loginName)
		{
			Tracer.LogEntrance(database, userName, loginName);

			// Matches on login, not user name, so an existing user mapped to the same login under
			// another name is reused and no duplicate is created.
			if (!UserMappedToLogin(database, userName, loginName))
			{
				Tracer.Log("User '{0}' does not exist in database. Creating user.", userName);
				var user = new User(database, userName) { Login = loginName };
				user.Create();
				database.Alter();
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Users the mapped to login.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="userName">Name of the user.</param>
		/// <param name="loginName">Name of the login.</param>
		/// <returns></returns>
		private static bool UserMappedToLogin(Database database, string userName, string loginName)
		{
			Tracer.LogEntrance(database, userName, loginName);

			bool retVal = database.Users.Cast<User>().Any(user => string.Equals(user.Login, loginName, StringComparison.OrdinalIgnoreCase));

			Tracer.LogExit(retVal);
			return retVal;
		}

		/// <summary>
		/// Creates the database role.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="roleName">Name of the role.</param>
		/// <param name="member">The member that needs to be added to the role (this could be a user in a role name as well).</param>
		internal static void CreateDatabaseRole(Database database, string roleName, string member)
		{
			Tracer.LogEntrance(database, roleName, member);

			var role = database.Roles.Contains(roleName) ? database.Roles[roleName] : new DatabaseRole(database, roleName);

			if (!database.Roles.Contains(roleName))
			{
				if (Tracer.Enabled)
					Tracer.Log("Role '{0}' does not exist in database, Creating role.", roleName);
				role.Create();
				role.Alter();
			}

			// The dbo user already holds every right, and adding it to a role would fail, so it is
			// skipped.
			if (!RoleContainsMember(role, member) && !IsUserDatabaseOwner(role, member))
			{
				try
				{
					if (Tracer.Enabled)
						Tracer.Log("Adding member '{0}' to role '{1}'", member, roleName);

					// Translates the login into the database user name, because AddMember expects
					// a user; if no user matches, the raw member string is passed through.
					role.AddMember(GetUserToMap(role.Parent, member));
				}
				catch (Exception ex)
				{
					Tracer.LogExit(ex);
					throw;
				}
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Gets the user to map.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="member">The member.</param>
		/// <returns></returns>
		private static string GetUserToMap(Database database, string member)
		{
			Tracer.LogEntrance(database, member);

			string retVal = member;
			foreach (User user in database.Users)
			{
				if (string.Compare(user.Login, member, StringComparison.OrdinalIgnoreCase) == 0)
				{
					retVal = user.Name;
					break;
				}
			}

			Tracer.LogExit(retVal);
			return retVal;
		}

		/// <summary>
		/// Determines whether [is user database owner] [the specified role].
		/// </summary>
		/// <param name="role">The role.</param>
		/// <param name="member">The member.</param>
		/// <returns>
		///   <c>true</c> if [is user database owner] [the specified role]; otherwise, <c>false</c>.
		/// </returns>
		private static bool IsUserDatabaseOwner(DatabaseRole role, string member)
		{
			Tracer.LogEntrance(role, member);

			// The indexer returns null when no dbo user is present, and reading Login would then
			// throw.
			bool retVal = string.Equals(role.Parent.Users["dbo"].Login, member, StringComparison.OrdinalIgnoreCase);

			Tracer.LogExit(retVal);
			return retVal;
		}

		/// <summary>
		/// Determines whether [role contains member] [the specified role], where member is a user or a user in a group member.
		/// </summary>
		/// <param name="role">The role.</param>
		/// <param name="member">The member.</param>
		/// <returns>
		///   <c>true</c> if [role contains member] [the specified role]; otherwise, <c>false</c>.
		/// </returns>
		private static bool RoleContainsMember(DatabaseRole role, string member)
		{
			Tracer.LogEntrance(role, member);

			bool retVal = false;
			User userInDatabase;

			foreach (string currentMember in role.EnumMembers())
			{
				// A role member may itself be a role rather than a user, in which case this lookup
				// returns null and only the name comparison below applies.
				userInDatabase = role.Parent.Users[currentMember];
				if (userInDatabase != null)
				{
					Tracer.Log("Checking if user {0} is mapped to login {1}", userInDatabase.Name, member);
					if (string.Compare(userInDatabase.Login, member, StringComparison.OrdinalIgnoreCase) == 0)
					{
						Tracer.Log("Found matching user '{0}'", userInDatabase.Name);
						retVal = true;
						break;
					}
				}

				// Fall back to security group
				if (string.Equals(currentMember, member, StringComparison.OrdinalIgnoreCase))
				{
					Tracer.Log("Found matching member '{0}'", member);
					retVal = true;
					break;
				}
			}


			Tracer.LogExit(retVal);
			return retVal;
		}

		#endregion


		private static bool DomainGroupExists(string groupName)
		{
			Tracer.LogEntrance(groupName);

			// Searches with a default DirectorySearcher, which uses the domain of the current
			// user, and matches on cn only, not on the account name.
			string query = String.Format("(&(objectCategory=group)(cn={0}))", EscapeLdapFilterValue(groupName));

			using (var searcher = new DirectorySearcher(query))
			{
				bool retVal = (searcher.FindOne() != null);

				return Tracer.LogExit(retVal);
			}
		}

		/// <summary>
		/// Escapes the characters that are special in LDAP filters, for example "a*(b)" becomes
		/// "a\2a\28b\29", so a group name cannot change the filter.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;

			var builder = new StringBuilder();
			foreach (char c in value)
			{
				switch (c)
				{
					case '\\': builder.Append(@"\5c"); break;
					case '*': builder.Append(@"\2a"); break;
					case '(': builder.Append(@"\28"); break;
					case ')': builder.Append(@"\29"); break;
					case '\0': builder.Append(@"\00"); break;
					default: builder.Append(c); break;
				}
			}
			return builder.ToString();
		}
	}
}
