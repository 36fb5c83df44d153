/*
 * Sets up SQL Server and Windows security for reporting on a Caltafen database, using SMO, WMI and
 * directory searches. A lazily built list holds two permission setups, each pairing a reader and a
 * writer group with two name patterns. ConfigureReportingPermissions first makes sure the groups,
 * logins, users and roles exist. It then grants select, write or execute rights on tables, views
 * and stored procedures, reporting progress as it goes. Standalone servers get local Windows
 * groups, while clustered servers and domain controllers require domain groups that already exist.
 * ConfigureDatabasePermissions reuses the same login, user and role helpers for a single Windows
 * user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Management;
using Microsoft.SqlServer.Management.Smo;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.DatabaseInstaller
{
    #region SecurityManager

    internal static class SecurityManager
    {
        #region Static Properties

        /// <summary>
        /// Cache for AllSecurityConfigurations; it stays null until the property is first read.
        /// </summary>
        private static List<DatabasePermission> _allSecurityConfigurations;

        /// <summary>
        /// Builds the Inventory and Command setups once, on first access, and returns the same list
        /// instance on every later read.
        /// </summary>
        internal static List<DatabasePermission> AllSecurityConfigurations
        {
            get
            {
                if (_allSecurityConfigurations is null)
                {
                    _allSecurityConfigurations = new List<DatabasePermission>{
					new DatabasePermission(
						SecurityConfigurationTypes.Inventory, 
                        new SecurityGroup("Caltafen Inventory Report Users", "Inventory Report Users", "Inventory Report Users Role", "Members can read Caltafen Inventory Reports"),
                        new SecurityGroup("Caltafen Inventory Report Admins", "Inventory Report Admins", "Inventory Report Admins Role", "Members can read and create Caltafen Inventory Reports"),
                        @"^soInv|^soRep|^soPrincipal$", // All soInv% tables or starting with soRep% tables and soPrincipal table
                        @"^soRepInv"), // Inventory reporting stored procedures
                    new DatabasePermission(
                        SecurityConfigurationTypes.Command,
                        new SecurityGroup("Caltafen Report Users", "Caltafen Report Users", "Caltafen Report Users Role", "Caltafen Command reporting users should be members of this group."),
                        new SecurityGroup("Caltafen Report Admins", "Caltafen Report Admins", "Caltafen Report Admins Role", "Caltafen Command reporting administrators should be members of this group."),
                        @"^soCmd|^soRep|^soPrincipal$",
                        @"^soRepCmd|^soRepInvViewUsers$|^soRepInvViewComputers$")
                    };
                }
                return _allSecurityConfigurations;
            }
        }

        /// <summary>
        /// Scans every setup and returns the one whose Name equals the requested type. If several
        /// matched, the last would win, and a type with no entry, such as None, yields null.
        /// </summary>
        internal static DatabasePermission GetSecurityConfiguration(SecurityConfigurationTypes securityToApply)
        {
            Tracer.LogEntrance(securityToApply);
            DatabasePermission result = null;
            foreach (var allSecurityConfiguration in AllSecurityConfigurations)
            {
                if (allSecurityConfiguration.Name == securityToApply)
                {
                    result = allSecurityConfiguration;
                }
            }
            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Returns the requested setup plus every setup whose reader role already exists in the
        /// database, so running an install again re-applies security that was configured earlier.
        /// For example, asking for Inventory on a database that already has the Command reader role
        /// returns both entries in list order, while asking for None returns only setups already
        /// present.
        /// </summary>
        internal static List<DatabasePermission> GetExistingSecurityConfigurations(CaltafenDatabase database, SecurityConfigurationTypes securityToAdd)
        {
            Tracer.LogEntrance(database, securityToAdd);
            List<DatabasePermission> existingDbSecurityConfigurations = new List<DatabasePermission>();

            foreach (var allSecurityConfiguration in AllSecurityConfigurations)
            {
                if (allSecurityConfiguration.Name == securityToAdd || IsSecurityConfigured(database, allSecurityConfiguration))
                {
                    existingDbSecurityConfigurations.Add(allSecurityConfiguration);
                }
            }

            Tracer.LogExit(existingDbSecurityConfigurations);
            return existingDbSecurityConfigurations;
        }

        /// <summary>
        /// Treats a setup as configured when its reader group's role exists; the writer role is not
        /// checked.
        /// </summary>
        internal static bool IsSecurityConfigured(CaltafenDatabase database, DatabasePermission permissionGroup)
        {
            Tracer.LogEntrance(database, permissionGroup);
            bool securityIsConfigured = RoleExists(database.SqlDatabase, permissionGroup.ReaderGroup.RoleName);
            Tracer.LogExit(securityIsConfigured);
            return securityIsConfigured;
        }

        internal static bool RoleExists(Database database, string roleName)
        {
            Tracer.LogEntrance(database, roleName);
            bool roleExits = database.Roles.Contains(roleName);
            Tracer.LogExit(roleExits);
            return roleExits;
        }

        #endregion

        #region ConfigureReportDatabase

        /// <summary>
        /// Makes sure the security objects exist, then grants rights object by object. Progress
        /// starts at 0.1 and each of the three passes adds 0.3 spread evenly over its objects,
        /// reaching 1.0 when every collection is non-empty; with 20 tables, each table adds 0.015.
        /// Every object reports progress, with an empty message when nothing was granted.
        /// </summary>
        internal static void ConfigureReportingPermissions(CaltafenDatabase database, DatabasePermission permissionGroup, ProgressChanged progressChanged)
        {
            Tracer.LogEntrance(database, permissionGroup, progressChanged);
            double progressRatio = 0;
            progressRatio += 0.1;
            progressChanged("Creating groups and roles" + Environment.NewLine, progressRatio);
            ConfigureSqlSecurityArtifacts(database, permissionGroup);
            ObjectPermissionSet selectPermissionSet = GetSelectPermissionSet();
            ObjectPermissionSet selectAndWritePermissionSet = GetSelectAndWritePermissionSet();
            ObjectPermissionSet executePermissionSet = GetExecutePermissionSet();
            double progressStep = 0.3;
            // With no tables this division gives infinity, but the loop body then never runs, so
            // the ratio is unaffected.
            double progressCount = progressStep / database.SqlDatabase.Tables.Count;
            foreach (Table table in database.SqlDatabase.Tables)
            {
                string message = String.Empty;
                // On owned tables the writer role gets select, delete, insert and update, and the
                // reader role gets select only.
                if (permissionGroup.OwnsTable(table.Name))
                {
                    table.Grant(selectAndWritePermissionSet, permissionGroup.WriterGroup.RoleName);
                    table.Grant(selectPermissionSet, permissionGroup.ReaderGroup.RoleName);
                    table.Alter();
                    message = table.Name + Environment.NewLine;
                } 
                else if (table.Name == "soCaltafenProductDatabaseVersion")
                {
                    // The version table is made readable by the writer role even when the setup's
                    // patterns do not cover it.
                    table.Grant(selectPermissionSet, permissionGroup.WriterGroup.RoleName);
                    table.Alter();
                    message = table.Name + Environment.NewLine;
                }
                progressRatio += progressCount;
                progressChanged(message, progressRatio);
            }

            progressStep = 0.3;
            progressCount = progressStep / database.SqlDatabase.Views.Count;
            foreach (View view in database.SqlDatabase.Views)
            {
                string message = String.Empty;
                // On owned views both roles receive select only.
                if (permissionGroup.OwnsView(view.Name))
                {
                    view.Grant(selectPermissionSet, permissionGroup.WriterGroup.RoleName);
                    view.Grant(selectPermissionSet, permissionGroup.ReaderGroup.RoleName);
                    view.Alter();
                    message = view.Name + Environment.NewLine;
                }
                progressRatio += progressCount;
                progressChanged(message, progressRatio);
            }

            progressStep = 0.3;
            progressCount = progressStep / database.SqlDatabase.StoredProcedures.Count;
            foreach (StoredProcedure storedProcedure in database.SqlDatabase.StoredProcedures)
            {
                string message = String.Empty;
                // Procedure grants go by fixed name prefixes, not by the setup's patterns; get and
                // select procedures are executable by both roles.
                if (storedProcedure.Name.StartsWith("soRepGet") || storedProcedure.Name.StartsWith("soRepSelect"))
                {
                    message = storedProcedure.Name + Environment.NewLine;
                    storedProcedure.Grant(executePermissionSet, permissionGroup.WriterGroup.RoleName);
                    storedProcedure.Grant(executePermissionSet, permissionGroup.ReaderGroup.RoleName);
                    storedProcedure.Alter();
                } 
                else if (storedProcedure.Name.StartsWith("soRepDelete") || storedProcedure.Name.StartsWith("soRepInsertUpdate"))
                {
                    // Delete and insert-update procedures are executable by the writer role only.
                    message = storedProcedure.Name + Environment.NewLine;
                    storedProcedure.Grant(executePermissionSet, permissionGroup.WriterGroup.RoleName);
                    storedProcedure.Alter();
                }

                progressRatio += progressCount;
                progressChanged(message, progressRatio);
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Chooses between domain and local Windows groups, then creates a login, a database user
        /// and a role for each group of the setup.
        /// </summary>
        private static void ConfigureSqlSecurityArtifacts(CaltafenDatabase database, DatabasePermission permissionGroup)
        {
            string serverName = database.SqlServer.Information.NetName;
            string serverDomainName = SecurityManager.GetServerDomainName(serverName);
            Dictionary<string, string> domainGroups = null;
            // On clustered servers and domain controllers, groups are looked up in the directory
            // instead of being created on the server.
            if (database.SqlServer.Information.IsClustered || IsDomainController(serverName)) //do a AD group lookup
            {
                domainGroups = GetDomainGroups();
            }
            foreach (SecurityGroup securityGroup in permissionGroup.Groups)
            {
                string login;
                if (domainGroups != null)
                {
                    // Domain groups are never created here. A missing group stops configuration
                    // with an exception, leaving any groups handled before it in place.
                    if (!GroupListContainsGroup(domainGroups, securityGroup))
                    {
                        throw new Exception(string.Format("The Windows group '{0}' is not present in the domain. This group must be created manually before the permissions in the database can be configured.", securityGroup.Name));
                    }
                    // The login becomes DOMAIN\group, using the upper-case NetBIOS domain name;
                    // for local groups the server name is used instead.
                    login = string.Format("{0}\\{1}", serverDomainName, securityGroup.Name);
                }
                else
                {
                    SecurityManager.CreateWindowsGroup(serverName, securityGroup);
                    login = string.Format("{0}\\{1}", serverName, securityGroup.Name);
                }
                // The three database helpers each check for an existing object first, so repeated
                // runs do not fail on duplicates.
                SecurityManager.CreateDatabaseLogin(database.SqlServer, login, LoginType.WindowsGroup);
                SecurityManager.CreateDatabaseUser(database.SqlDatabase, securityGroup.SqlUserName, login);
                SecurityManager.CreateDatabaseRole(database.SqlDatabase, securityGroup.RoleName, login);
            }
        }

        private static ObjectPermissionSet GetExecutePermissionSet()
        {
            ObjectPermissionSet executePermissionSet = new ObjectPermissionSet();
            executePermissionSet.Add(ObjectPermission.Execute);
            return executePermissionSet;
        }

        /// <summary>
        /// Gives writers full data access on owned tables: select plus delete, insert and update.
        /// </summary>
        private static ObjectPermissionSet GetSelectAndWritePermissionSet()
        {
            ObjectPermissionSet selectAndWritePermissionSet = new ObjectPermissionSet();
            selectAndWritePermissionSet.Add(ObjectPermission.Select);
            selectAndWritePermissionSet.Add(ObjectPermission.Delete);
            selectAndWritePermissionSet.Add(ObjectPermission.Insert);
            selectAndWritePermissionSet.Add(ObjectPermission.Update);
            return selectAndWritePermissionSet;
        }

        private static ObjectPermissionSet GetSelectPermissionSet()
        {
            ObjectPermissionSet selectPermissionSet = new ObjectPermissionSet();
            selectPermissionSet.Add(ObjectPermission.Select);
            return selectPermissionSet;
        }

        #endregion ConfigureReportDatabase

        /// <summary>
        /// Gives a single Windows user a login, a database user named after the logon, and
        /// membership in the given role, each created only if missing.
        /// </summary>
        internal static void ConfigureDatabasePermissions(CaltafenDatabase database, string windowsLogon, string databaseRole)
        {
            Tracer.LogEntrance(database, windowsLogon, databaseRole);
            CreateDatabaseLogin(database.SqlServer, windowsLogon, LoginType.WindowsUser);
            CreateDatabaseUser(database.SqlDatabase, windowsLogon, windowsLogon);
            CreateDatabaseRole(database.SqlDatabase, databaseRole, windowsLogon);
            Tracer.LogExit();
        }

        #region Service wrappers
        /// <summary>
        /// Matches the group's Name as a dictionary key, so the comparison uses the dictionary's
        /// default case-sensitive comparer.
        /// </summary>
        private static bool GroupListContainsGroup(IDictionary<string, string> domainGroups, SecurityGroup group)
        {
            Tracer.LogEntrance(domainGroups, group);
            bool listContainsGroup = domainGroups.ContainsKey(group.Name);
            Tracer.LogExit(listContainsGroup);
            return listContainsGroup;
        }

        /// <summary>
        /// Reads Win32_ComputerSystem on the named computer over WMI and looks only at the first
        /// instance returned.
        /// </summary>
        internal static bool IsDomainController(string computerName)
        {
            Tracer.LogEntrance(computerName);
            bool isDomainController = false;
            ManagementClass mc = new ManagementClass(String.Format(@"\\{0}\Root\Cimv2:win32_ComputerSystem", computerName));
            foreach (ManagementObject mo in mc.GetInstances())
            {
                // DomainRole values 4 and 5 mean backup and primary domain controller, so any
                // value above 3 marks a domain controller.
                if ((ushort)mo.GetPropertyValue("DomainRole") > 3)
                {
                    isDomainController = true;
                    break;
                }
                break;
            }
            Tracer.LogExit(isDomainController);
            return isDomainController;
        }

        internal static void CreateWindowsGroup(string computerName, SecurityGroup group)
        {
            Tracer.LogEntrance(computerName, group);
            Dalnovik.Security.Management.CreateGroup(computerName, group.Name, group.Description);
            Tracer.LogExit();
        }

        /// <summary>
        /// Creates a login of the given type only when no login with that name exists; an existing
        /// login is left as it is, even if its type differs.
        /// </summary>
        internal static void CreateDatabaseLogin(Server sqlServer, string groupName, LoginType loginType)
        {
            Tracer.LogEntrance(sqlServer, groupName, loginType);
            if (!sqlServer.Logins.Contains(groupName))
            {
                if (Tracer.Enabled) { Tracer.Log("Login '{0}' does not exist in database. Creating login.", groupName); }
                Login login = new Login(sqlServer, groupName) { LoginType = loginType };
                login.Create();
                sqlServer.Alter();
            }
            Tracer.LogExit();
        }

        internal static void CreateDatabaseUser(Database database, string userName, string loginName)
        {
            Tracer.LogEntrance(database, userName, loginName);
            // Presence is decided by login, not by user name. Any user already mapped to the
            // login, under whatever name, counts, so no second user is created.
            if (!UserMappedToLogin(database, userName, loginName))
            {
                if (Tracer.Enabled) { Tracer.Log("User '{0}' does not exist in database. Creating user.", userName); }
                User user = new User(database, userName) { Login = loginName };
                user.Create();
                database.Alter();
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Searches all database users case-insensitively for one whose login matches.
        /// </summary>
        private static bool UserMappedToLogin(Database database, string userName, string loginName)
        {
            Tracer.LogEntrance(database, userName, loginName);
            bool userExists = false;
            foreach (User user in database.Users)
            {
                if (string.Compare(user.Login, loginName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    userExists = true;
                    break;
                }
            }
            Tracer.LogExit(userExists);
            return userExists;
        }

        /// <summary>
        /// Gets or creates the role, then adds the member unless it is already in the role or is
        /// the login behind the dbo user.
        /// </summary>
        internal static void CreateDatabaseRole(Database database, string roleName, string member)
        {
            Tracer.LogEntrance(database, roleName, member);
            // The role object is resolved before the existence check, so the same object serves
            // both the create path and the member add.
            DatabaseRole role = database.Roles.Contains(roleName) ? database.Roles[roleName] : new DatabaseRole(database, roleName);
            if (!database.Roles.Contains(roleName))
            {
                if (Tracer.Enabled) { Tracer.Log("Role '{0}' does not exist in database, Creating role.", roleName); }
                role.Create();
                role.Alter();
            }
            if (!RoleContainsMember(role, member) && !IsUserDatabaseOwner(role, member)) // Do not add new member if new member matches existing user or matches database owner
            {
                try
                {
                    if (Tracer.Enabled) { Tracer.Log("Adding member '{0}' to role '{1}'", member, roleName); }
                    // Role membership takes a database user name, so the login is first translated
                    // to the user mapped to it. A failure is traced and rethrown unchanged.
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
        /// Returns the name of the first user whose login matches the member case-insensitively, or
        /// the member string itself when none does. For example, login SERVER\Group mapped to user
        /// Group gives Group.
        /// </summary>
        private static string GetUserToMap(Database database, string member)
        {
            Tracer.LogEntrance(database, member);
            string userToMap = member;
            // Find user with login matching member name
            foreach (User user in database.Users)
            {
                if (String.Compare(user.Login, member, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    userToMap = user.Name;
                    break;
                }
            }
            Tracer.LogExit(userToMap);
            return userToMap;
        }

        private static bool IsUserDatabaseOwner(DatabaseRole role, string member)
        {
            Tracer.LogEntrance(role, member);
            bool userIsDatabaseOwner = false;
            // Compares the member with the dbo user's login using invariant-culture ignore-case,
            // unlike the ordinal comparisons elsewhere in this class.
            if ((String.Compare(role.Parent.Users["dbo"].Login, member, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                userIsDatabaseOwner = true;
            }
            Tracer.LogExit(userIsDatabaseOwner);
            return userIsDatabaseOwner;
        }

        /// <summary>
        /// A member counts as present when a role member is a user mapped to that login, or when a
        /// role member's name equals the member text itself. Both checks ignore case.
        /// </summary>
        private static bool RoleContainsMember(DatabaseRole role, string member)
        {
            Tracer.LogEntrance(role, member);
            bool memberBelongsToRole = false;
            foreach (string roleMemberName in role.EnumMembers())
            {
                // Role members that are not database users give null here and fall through to the
                // name check.
                User user = role.Parent.Users[roleMemberName];
                if (user != null)
                {
                    Tracer.Log("Checking if user {0} is mapped to login {1}", user.Name, member);
                    if (String.Compare(user.Login, member, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (Tracer.Enabled) { Tracer.Log("Found matching user '{0}'",user.Name); }
                        memberBelongsToRole = true;
                        break;
                    }
                }
                if (String.Compare(roleMemberName, member, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (Tracer.Enabled) { Tracer.Log("Found matching member '{0}'", member); }
                    memberBelongsToRole = true;
                    break;
                }
            }
            Tracer.LogExit(memberBelongsToRole);
            return memberBelongsToRole;
        }

        /// <summary>
        /// Collects the cn of every group object found by a directory search from the default
        /// search root, using that name as both key and value.
        /// </summary>
        public static Dictionary<string, string> GetDomainGroups()
        {
            Tracer.LogEntrance();
            var domainGroups = new Dictionary<string, string>();
            using (var groupSearcher = new DirectorySearcher("(objectCategory=group)"))
            {
                groupSearcher.PropertiesToLoad.Add("cn");
                // Setting a page size turns on paged searching, so results beyond the server's
                // per-query limit are still returned, 1000 at a time.
                groupSearcher.PageSize = 1000;
                foreach (SearchResult result in groupSearcher.FindAll())
                {
                    string cn = result.Properties["cn"][0].ToString();
                    // Assigning through the indexer lets a repeated cn overwrite the earlier entry
                    // instead of throwing.
                    domainGroups[cn] = cn;
                    Tracer.Log(cn);
                }
            }
            Tracer.LogExit(domainGroups);
            return domainGroups;
        }

        /// <summary>
        /// Takes the Domain value from the computer's first Win32_ComputerSystem instance, resolves
        /// it through DomainIdentity, and returns the flat name in upper case using the current
        /// culture.
        /// </summary>
        private static string GetServerDomainName(string computerName)
        {
            Tracer.LogEntrance(computerName);
            using (ManagementClass managementClass = new ManagementClass(String.Format(@"\\{0}\Root\Cimv2:win32_ComputerSystem", computerName)))
            {
                string netBiosDomainName = string.Empty;
                foreach (ManagementObject managementObject in managementClass.GetInstances())
                {
                    netBiosDomainName = managementObject.GetPropertyValue("Domain").ToString();
                    break;
                }
                DomainIdentity di = new DomainIdentity(netBiosDomainName);
                string domainName = di.FlatName.Value.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
                Tracer.LogExit(domainName);
                return domainName;
            }
        }
        #endregion
    }
    #endregion
}
